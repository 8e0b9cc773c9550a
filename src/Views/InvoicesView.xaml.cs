/*
 * Code-behind for the invoices view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView() { InitializeComponent(); }
}
