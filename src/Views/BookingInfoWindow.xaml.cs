/*
 * Displays one Booking by binding it as the DataContext, and its close button simply closes the
 * window.
 */
using System.Windows;
using RoomPilot.Models;

namespace RoomPilot.Views;

public partial class BookingInfoWindow : Window
{
    public BookingInfoWindow(Booking booking)
    {
        InitializeComponent();
        DataContext = booking;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
