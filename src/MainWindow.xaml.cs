/*
 * Keeps the SignOutRequested handler attached to whichever MainViewModel is currently the
 * DataContext. On sign-out, the window asks App to resolve a user, then either closes itself or
 * replaces its DataContext with a new view model that reuses the previous data service and mobile
 * app server.
 */
using System.Windows;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.ViewModels;

namespace RoomPilot;

public partial class MainWindow : Window
{
    private MainViewModel? _attachedViewModel;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += MainWindow_DataContextChanged;
    }

    private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A null DataContext, or one that is not a MainViewModel, detaches the handler and leaves
        // none attached.
        AttachViewModel(e.NewValue as MainViewModel);
    }

    private void AttachViewModel(MainViewModel? viewModel)
    {
        // Unsubscribing first stops a replaced view model from still triggering sign-out on this
        // window.
        if (_attachedViewModel is not null)
        {
            _attachedViewModel.SignOutRequested -= ViewModel_SignOutRequested;
        }

        _attachedViewModel = viewModel;
        if (_attachedViewModel is not null)
        {
            _attachedViewModel.SignOutRequested += ViewModel_SignOutRequested;
        }
    }

    private async void ViewModel_SignOutRequested(object? sender, EventArgs e)
    {
        await SignOutAsync();
    }

    private async Task SignOutAsync()
    {
        if (_attachedViewModel is null)
        {
            return;
        }

        HotelDataService dataService = _attachedViewModel.DataService;
        UserAccount? signedInUser = await App.ResolveStartupUserAsync(dataService, this);
        if (signedInUser is null)
        {
            Close();
            return;
        }

        MainViewModel nextViewModel = new(dataService, signedInUser, _attachedViewModel.MobileAppServer);
        // Assigning DataContext raises DataContextChanged, which moves the subscription onto
        // nextViewModel.
        DataContext = nextViewModel;
        Show();
        Activate();
        await nextViewModel.InitializeAsync();
    }
}
