using System.Windows;

namespace RoomPilot.Views;

public partial class GuestEditorWindow : Window
{
    public GuestEditorWindow(GuestEditorDialogModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    /// <summary>
    /// Focusing the button first makes a text box edited last (Enter pressed inside it) write its
    /// value back before the window closes. Cancel closes through IsCancel with DialogResult false.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ((UIElement)sender).Focus();
        DialogResult = true;
    }
}
