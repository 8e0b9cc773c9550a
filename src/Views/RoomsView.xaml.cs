/*
 * Code-behind for the rooms view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class RoomsView : UserControl
{
    public RoomsView() { InitializeComponent(); }
}
