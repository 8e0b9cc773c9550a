/*
 * Code-behind for the payments view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class PaymentsView : UserControl
{
    public PaymentsView() { InitializeComponent(); }
}
