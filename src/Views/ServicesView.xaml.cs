/*
 * Code-behind for the services view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class ServicesView : UserControl
{
    public ServicesView() { InitializeComponent(); }
}
