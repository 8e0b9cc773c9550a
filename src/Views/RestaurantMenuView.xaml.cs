/*
 * Code-behind for the restaurant menu view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class RestaurantMenuView : UserControl
{
    public RestaurantMenuView() { InitializeComponent(); }
}
