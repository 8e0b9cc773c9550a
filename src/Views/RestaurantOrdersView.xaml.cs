/*
 * Code-behind for the restaurant orders view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class RestaurantOrdersView : UserControl
{
    public RestaurantOrdersView()
    {
        InitializeComponent();
    }
}
