/*
 * Code-behind for the bookings view; it only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class BookingsView : UserControl
{
    public BookingsView()
    {
        InitializeComponent();
    }
}
