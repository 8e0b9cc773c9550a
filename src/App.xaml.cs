using System.Windows;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.ViewModels;
using RoomPilot.Views;

namespace RoomPilot;

public partial class App : Application
{
    private MobileAppServer? _server;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        HotelDataService dataService = new(AppPaths.DatabasePath);
        await dataService.InitializeAsync();
        Dictionary<string, string> settings = await dataService.GetSettingsAsync();
        // Only once per process: SetCulture overrides the framework language metadata.
        LocalizationService.SetCulture(settings.TryGetValue("language", out string? language) ? language : "de-DE", true);

        _server = new MobileAppServer(dataService);
        // A port that can't be bound is not fatal: the server keeps StartError for the Settings page.
        await _server.StartAsync();

        MainWindow mainWindow = new();
        UserAccount? user = await ResolveStartupUserAsync(dataService, mainWindow);
        if (user is null)
        {
            Shutdown();
            return;
        }

        // ShutdownMode stays explicit until here, so closing the sign-in window before the main
        // window exists does not end the app.
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainViewModel viewModel = new(dataService, user, _server);
        mainWindow.DataContext = viewModel;
        mainWindow.Show();
        await viewModel.InitializeAsync();
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("hotel_name")))
        {
            viewModel.NavigateCommand.Execute("Setup");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Run off the UI thread so the server's awaits cannot wait for the blocked dispatcher.
        if (_server is not null)
        {
            Task.Run(async () => await _server.DisposeAsync()).Wait();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// The demo user while no active account exists; otherwise the sign-in window, null when it is
    /// cancelled.
    /// </summary>
    public static async Task<UserAccount?> ResolveStartupUserAsync(HotelDataService dataService, Window owner)
    {
        if (!await dataService.HasActiveUserAsync())
        {
            return MainViewModel.CreateDemoUser();
        }

        SignInWindow window = new(dataService);
        // A window that was never shown cannot be an owner (at startup the main window is not up yet).
        if (owner.IsVisible)
        {
            window.Owner = owner;
        }

        return window.ShowDialog() == true ? window.User : null;
    }
}
