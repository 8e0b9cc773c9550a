/*
 * Sign-in dialog that checks the entered credentials against HotelDataService and exposes the
 * matched account through User.
 */
using System.Windows;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.Views;

public partial class SignInWindow : Window
{
    private readonly HotelDataService _dataService;

    public SignInWindow(HotelDataService dataService)
    {
        _dataService = dataService;
        InitializeComponent();
        // Focus is set after loading because the box cannot take focus before the window is shown.
        Loaded += (_, _) => UsernameBox.Focus();
    }

    public UserAccount? User { get; private set; }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await so a second click cannot start a parallel
        // sign-in.
        SignInButton.IsEnabled = false;
        // The username is trimmed but the password is passed exactly as typed.
        User = await _dataService.AuthenticateAsync(UsernameBox.Text.Trim(), PasswordBox.Password);
        SignInButton.IsEnabled = true;
        if (User is null)
        {
            ErrorText.Text = "Benutzername oder Passwort ist falsch.";
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // Setting DialogResult closes a window opened with ShowDialog; the caller then reads User.
        DialogResult = true;
    }
}
