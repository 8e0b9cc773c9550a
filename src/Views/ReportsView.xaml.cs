/*
 * Code-behind for the reports view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class ReportsView : UserControl
{
    public ReportsView() { InitializeComponent(); }
}
