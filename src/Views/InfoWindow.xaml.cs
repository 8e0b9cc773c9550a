/*
 * Code-behind for an information dialog whose only button handler closes the window.
 */
using System.Windows;

namespace RoomPilot.Views;

public partial class InfoWindow : Window
{
    public InfoWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
