/*
 * Code-behind for the dashboard view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
