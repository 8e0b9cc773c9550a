/*
 * Code-behind for the check-in and check-out view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class CheckInOutView : UserControl
{
    public CheckInOutView() { InitializeComponent(); }
}
