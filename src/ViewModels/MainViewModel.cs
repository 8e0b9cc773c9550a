/*
 * Runs the application shell. It builds a sidebar of navigation items filtered by the user's
 * permissions, swaps the page view model shown in the content area, and keeps the header's page
 * title, user name, role and initials in step with the stored license settings. Sidebar clicks and
 * child pages send a key into NavigateAsync. That method either toggles a collapsible group, opens
 * the info window, or creates a fresh page view model and loads it. The group keys and child key
 * sets are shared by CanAccess, NavigateAsync and SetGroupExpanded. InitializeAsync reads the
 * license state before it opens the first page.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.Views;

namespace RoomPilot.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly HotelDataService _dataService;
    private readonly UserAccount _currentUser;
    private readonly MobileAppServer? _mobileAppServer;
    private object? _currentViewModel;
    private const string BookingGroupKey = "BookingGroup";
    private const string HotelGroupKey = "Hotel";
    private const string RestaurantBarGroupKey = "RestaurantBar";
    private bool _hasValidLicense;
    /// <summary>
    /// Starts with the dashboard text so the header shows something before the first navigation
    /// sets the real page text.
    /// </summary>
    private string _pageTitle = LocalizationService.T("Page.Dashboard.Title");
    private string _pageSubtitle = LocalizationService.T("Page.Dashboard.Subtitle");
    /// <summary>
    /// Fallback name for a licensed demo user. RefreshLicenseStateAsync replaces it with the
    /// "license_name" setting when that setting is present.
    /// </summary>
    private string _licensedDisplayName = "RoomPilot Pro";

    public MainViewModel(HotelDataService dataService, UserAccount currentUser, MobileAppServer? mobileAppServer = null)
    {
        _dataService = dataService;
        _currentUser = currentUser;
        _mobileAppServer = mobileAppServer;
        // Sign-out is offered only to non-demo accounts. Whoever handles SignOutRequested decides
        // what signing out actually does.
        SignOutCommand = new RelayCommand(() => SignOutRequested?.Invoke(this, EventArgs.Empty), () => !IsDemoUser);
        // Parameters that are not strings are ignored. CanExecute rejects keys the user may not
        // open, including group keys that have no permitted child.
        NavigateCommand = new AsyncRelayCommand(async key =>
        {
            if (key is string navigationKey)
                await NavigateAsync(navigationKey);
        }, key => key is string navigationKey && CanAccess(navigationKey));

        // Filtering happens once, here. Forbidden pages and empty groups are dropped and never
        // come back, so a permission change needs a new MainViewModel.
        NavigationItems = new ObservableCollection<NavigationItem>(CreateNavigationItems().Where(item => CanAccess(item.Key)));
    }

    public event EventHandler? SignOutRequested;

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    public ICommand NavigateCommand { get; }

    public ICommand SignOutCommand { get; }

    public HotelDataService DataService => _dataService;

    public MobileAppServer? MobileAppServer => _mobileAppServer;

    public string DatabasePath => _dataService.DatabasePath;

    /// <summary>
    /// Evaluated on every read in the current culture. No change notification is raised for it in
    /// this class.
    /// </summary>
    public string HeaderDateText => DateTime.Now.ToString("dddd, dd. MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// A licensed demo user shows the license name. Anyone else shows DisplayName, or Username when
    /// DisplayName is blank.
    /// </summary>
    public string CurrentUserDisplayName =>
        _hasValidLicense && IsDemoUser
            ? _licensedDisplayName
            : string.IsNullOrWhiteSpace(_currentUser.DisplayName)
                ? _currentUser.Username
                : _currentUser.DisplayName;

    public string CurrentUserRoleName => _hasValidLicense && IsDemoUser ? "Vollversion" : _currentUser.RoleName;

    public string CurrentUserInitials => BuildInitials(CurrentUserDisplayName, _currentUser.Username);

    /// <summary>
    /// Both conditions must hold. CreateDemoUser sets Username to "demo" but leaves Id unset, so Id
    /// must still be 0 for that account to count.
    /// </summary>
    public bool IsDemoUser => _currentUser.Id == 0 && string.Equals(_currentUser.Username, "demo", StringComparison.OrdinalIgnoreCase);

    public bool IsDemoMode => IsDemoUser && !_hasValidLicense;

    public string ShellOfflineText => LocalizationService.T("Shell.Offline");

    public string ShellLocalText => LocalizationService.T("Shell.Local");

    public string ShellHotelModeText => LocalizationService.T("Shell.HotelMode");

    /// <summary>
    /// For the demo user, the sign-out slot shows a version label instead, because SignOutCommand
    /// is disabled for that account.
    /// </summary>
    public string ShellSignOutText =>
        IsDemoUser
            ? _hasValidLicense ? "Vollversion" : "Demo-Version"
            : LocalizationService.T("Shell.SignOut");

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public string PageTitle
    {
        get => _pageTitle;
        private set => SetProperty(ref _pageTitle, value);
    }

    public string PageSubtitle
    {
        get => _pageSubtitle;
        private set => SetProperty(ref _pageSubtitle, value);
    }

    /// <summary>
    /// Reads the license first so that the header and IsDemoMode are correct when the first page
    /// loads.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RefreshLicenseStateAsync();
        await NavigateAsync(GetFirstNavigableKey());
    }

    /// <summary>
    /// The license counts as valid only if "license_valid" exists, parses as a bool and is true.
    /// For example, "True" gives true, while "yes" or a missing entry gives false.
    /// SettingsViewModel receives this method so that license changes reach the header.
    /// </summary>
    public async Task RefreshLicenseStateAsync()
    {
        var settings = await _dataService.GetSettingsAsync();
        _hasValidLicense = settings.TryGetValue("license_valid", out var licenseValue)
                           && bool.TryParse(licenseValue, out var isValid)
                           && isValid;
        _licensedDisplayName = settings.TryGetValue("license_name", out var personalizedName) && !string.IsNullOrWhiteSpace(personalizedName)
            ? personalizedName.Trim()
            : "RoomPilot Pro";

        // These getters read plain fields, so their bindings update only through these explicit
        // notifications.
        OnPropertyChanged(nameof(CurrentUserDisplayName));
        OnPropertyChanged(nameof(CurrentUserRoleName));
        OnPropertyChanged(nameof(CurrentUserInitials));
        OnPropertyChanged(nameof(IsDemoMode));
        OnPropertyChanged(nameof(ShellSignOutText));
        // Asks WPF to re-query CanExecute, so controls bound to commands re-evaluate whether they
        // are enabled.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Group keys only toggle their group and return early, leaving the current page and selection
    /// unchanged. Group keys are matched case-insensitively, but page keys are matched exactly in
    /// the switches below.
    /// </summary>
    private async Task NavigateAsync(string key)
    {
        if (string.Equals(key, BookingGroupKey, StringComparison.OrdinalIgnoreCase))
        {
            ToggleGroup(BookingGroupKey);
            return;
        }

        if (string.Equals(key, HotelGroupKey, StringComparison.OrdinalIgnoreCase))
        {
            ToggleGroup(HotelGroupKey);
            return;
        }

        if (string.Equals(key, RestaurantBarGroupKey, StringComparison.OrdinalIgnoreCase))
        {
            ToggleGroup(RestaurantBarGroupKey);
            return;
        }

        // A forbidden key falls back to the first non-group sidebar entry, or to "Dashboard" when
        // there is none.
        if (!CanAccess(key))
            key = GetFirstNavigableKey();

        // Info opens a separate window and leaves the current page and selection untouched.
        if (key == "Info")
        {
            OpenInfoWindow();
            return;
        }

        // Expands the target's parent group so the selected child is visible. SetGroupExpanded
        // also collapses every other group.
        if (BookingChildKeys.Contains(key))
            SetGroupExpanded(BookingGroupKey, true);

        if (HotelChildKeys.Contains(key))
            SetGroupExpanded(HotelGroupKey, true);

        if (RestaurantBarChildKeys.Contains(key))
            SetGroupExpanded(RestaurantBarGroupKey, true);

        // Lets the outgoing page finish its work before it is replaced. If this throws, the
        // exception leaves NavigateAsync and the old page stays current.
        if (CurrentViewModel is IBeforeNavigationViewModel beforeNavigationViewModel)
            await beforeNavigationViewModel.BeforeNavigationAsync();

        // Selection uses an exact, case-sensitive key match, so only the page's own entry is
        // highlighted.
        foreach (var item in NavigationItems)
            item.IsSelected = item.Key == key;

        // Every navigation builds a new instance, so page state is not kept when the user returns
        // to a page. Unknown keys show the dashboard. Setup and Dashboard receive
        // NavigateFromChild so they can request navigation themselves.
        CurrentViewModel = key switch
        {
            "Setup" => new SetupViewModel(_dataService, NavigateFromChild),
            "Dashboard" => new DashboardViewModel(_dataService, NavigateFromChild),
            "Calendar" => new BookingCalendarViewModel(_dataService),
            "Bookings" => new BookingsViewModel(_dataService),
            "Guests" => new GuestsViewModel(_dataService),
            "Rooms" => new RoomsViewModel(_dataService),
            "CheckInOut" => new CheckInOutViewModel(_dataService),
            "Housekeeping" => new HousekeepingViewModel(_dataService),
            "Services" => new ServicesViewModel(_dataService),
            "RestaurantMenu" => new RestaurantMenuViewModel(_dataService),
            "RestaurantOrders" => new RestaurantOrdersViewModel(_dataService),
            "RoomService" => new RoomServiceOrdersViewModel(_dataService),
            "Payments" => new PaymentsViewModel(_dataService),
            "Invoices" => new InvoicesViewModel(_dataService),
            "Reports" => new ReportsViewModel(_dataService),
            "Settings" => new SettingsViewModel(_dataService, _mobileAppServer, RefreshLicenseStateAsync),
            _ => new DashboardViewModel(_dataService, NavigateFromChild)
        };

        var (titleKey, subtitleKey) = GetPageTextKeys(key);
        PageTitle = LocalizationService.T(titleKey);
        PageSubtitle = LocalizationService.T(subtitleKey);

        // Runs after the page and its titles are set, so the new page is already current while its
        // data loads.
        if (CurrentViewModel is ILoadableViewModel loadableViewModel)
            await loadableViewModel.LoadAsync();
    }

    /// <summary>
    /// A group is accessible when at least one of its children is permitted. Setup and Info are
    /// always allowed. Every other key must be granted by HasPermission under its own name.
    /// </summary>
    private bool CanAccess(string key)
    {
        if (string.Equals(key, BookingGroupKey, StringComparison.OrdinalIgnoreCase))
            return BookingChildKeys.Any(childKey => _currentUser.HasPermission(childKey));

        if (string.Equals(key, HotelGroupKey, StringComparison.OrdinalIgnoreCase))
            return HotelChildKeys.Any(childKey => _currentUser.HasPermission(childKey));

        if (string.Equals(key, RestaurantBarGroupKey, StringComparison.OrdinalIgnoreCase))
            return RestaurantBarChildKeys.Any(childKey => _currentUser.HasPermission(childKey));

        return key == "Setup" || key == "Info" || _currentUser.HasPermission(key);
    }

    /// <summary>
    /// Uses sidebar order. If Dashboard and Calendar were filtered out, the result can be a child
    /// such as "Rooms".
    /// </summary>
    private string GetFirstNavigableKey()
    {
        return NavigationItems.FirstOrDefault(item => !item.IsGroup)?.Key ?? "Dashboard";
    }

    /// <summary>
    /// These sets must list the same children that CreateNavigationItems assigns to each group.
    /// CanAccess and the expand logic rely on both agreeing.
    /// </summary>
    private static readonly HashSet<string> BookingChildKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bookings",
        "Guests",
        "CheckInOut",
        "Payments",
        "Invoices"
    };

    private static readonly HashSet<string> HotelChildKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Rooms",
        "Housekeeping",
        "Services",
        "Reports"
    };

    private static readonly HashSet<string> RestaurantBarChildKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "RestaurantMenu",
        "RestaurantOrders",
        "RoomService"
    };

    /// <summary>
    /// Does nothing when the group was filtered out of the sidebar.
    /// </summary>
    private void ToggleGroup(string groupKey)
    {
        var group = NavigationItems.FirstOrDefault(item => string.Equals(item.Key, groupKey, StringComparison.OrdinalIgnoreCase));
        if (group is null)
            return;

        SetGroupExpanded(groupKey, !group.IsExpanded);
    }

    /// <summary>
    /// Works like an accordion. Expanding one group collapses all others and hides their children.
    /// For example, opening Hotel while Booking is open hides Guests through Invoices and shows
    /// Rooms through Reports. Collapsing affects only the named group.
    /// </summary>
    private void SetGroupExpanded(string groupKey, bool expanded)
    {
        if (expanded)
        {
            foreach (var otherGroup in NavigationItems.Where(item => item.IsGroup && !string.Equals(item.Key, groupKey, StringComparison.OrdinalIgnoreCase)))
                otherGroup.IsExpanded = false;

            foreach (var otherChild in NavigationItems.Where(item => item.IsChild && !string.Equals(item.ParentKey, groupKey, StringComparison.OrdinalIgnoreCase)))
                otherChild.IsVisible = false;
        }

        var selectedGroup = NavigationItems.FirstOrDefault(item => string.Equals(item.Key, groupKey, StringComparison.OrdinalIgnoreCase));
        if (selectedGroup is not null)
            selectedGroup.IsExpanded = expanded;

        foreach (var child in NavigationItems.Where(item => string.Equals(item.ParentKey, groupKey, StringComparison.OrdinalIgnoreCase)))
            child.IsVisible = expanded;
    }

    /// <summary>
    /// The order here is the sidebar order, and each child follows its group. Children start hidden
    /// because NavigationItem makes them invisible until their group is expanded.
    /// </summary>
    private static IEnumerable<NavigationItem> CreateNavigationItems()
    {
        yield return new NavigationItem("Dashboard", LocalizationService.T("Nav.Dashboard"), "⌂", false);
        yield return new NavigationItem("Calendar", LocalizationService.T("Nav.Calendar"), "▦", false);
        yield return new NavigationItem(HotelGroupKey, LocalizationService.T("Nav.Hotel"), "H", true);
        yield return new NavigationItem("Rooms", LocalizationService.T("Nav.Rooms"), "▣", false, true, HotelGroupKey);
        yield return new NavigationItem("Housekeeping", LocalizationService.T("Nav.Housekeeping"), "✓", false, true, HotelGroupKey);
        yield return new NavigationItem("Services", LocalizationService.T("Nav.Services"), "+", false, true, HotelGroupKey);
        yield return new NavigationItem("Reports", LocalizationService.T("Nav.Reports"), "△", false, true, HotelGroupKey);
        yield return new NavigationItem(BookingGroupKey, LocalizationService.T("Nav.BookingGroup"), "B", true);
        yield return new NavigationItem("Guests", LocalizationService.T("Nav.Guests"), "◉", false, true, BookingGroupKey);
        yield return new NavigationItem("Bookings", LocalizationService.T("Nav.Bookings"), "◆", false, true, BookingGroupKey);
        yield return new NavigationItem("CheckInOut", LocalizationService.T("Nav.CheckInOut"), "↔", false, true, BookingGroupKey);
        yield return new NavigationItem("Payments", LocalizationService.T("Nav.Payments"), "€", false, true, BookingGroupKey);
        yield return new NavigationItem("Invoices", LocalizationService.T("Nav.Invoices"), "№", false, true, BookingGroupKey);
        yield return new NavigationItem(RestaurantBarGroupKey, LocalizationService.T("Nav.RestaurantBar"), "R", true);
        yield return new NavigationItem("RestaurantMenu", LocalizationService.T("Nav.RestaurantMenu"), "M", false, true, RestaurantBarGroupKey);
        yield return new NavigationItem("RestaurantOrders", LocalizationService.T("Nav.RestaurantOrders"), "B", false, true, RestaurantBarGroupKey);
        yield return new NavigationItem("RoomService", LocalizationService.T("Nav.RoomService"), "Z", false, true, RestaurantBarGroupKey);
        yield return new NavigationItem("Settings", LocalizationService.T("Nav.Settings"), "⚙", false);
        yield return new NavigationItem("Info", "Info", "i", false);
    }

    /// <summary>
    /// Dashboard and any unknown key share the dashboard texts, matching the default branch of the
    /// page switch in NavigateAsync.
    /// </summary>
    private static (string TitleKey, string SubtitleKey) GetPageTextKeys(string key)
    {
        return key switch
        {
            "Setup" => ("Page.Setup.Title", "Page.Setup.Subtitle"),
            "Calendar" => ("Page.Calendar.Title", "Page.Calendar.Subtitle"),
            "Bookings" => ("Page.Bookings.Title", "Page.Bookings.Subtitle"),
            "Guests" => ("Page.Guests.Title", "Page.Guests.Subtitle"),
            "Rooms" => ("Page.Rooms.Title", "Page.Rooms.Subtitle"),
            "CheckInOut" => ("Page.CheckInOut.Title", "Page.CheckInOut.Subtitle"),
            "Housekeeping" => ("Page.Housekeeping.Title", "Page.Housekeeping.Subtitle"),
            "Services" => ("Page.Services.Title", "Page.Services.Subtitle"),
            "RestaurantMenu" => ("Page.RestaurantMenu.Title", "Page.RestaurantMenu.Subtitle"),
            "RestaurantOrders" => ("Page.RestaurantOrders.Title", "Page.RestaurantOrders.Subtitle"),
            "RoomService" => ("Page.RoomService.Title", "Page.RoomService.Subtitle"),
            "Payments" => ("Page.Payments.Title", "Page.Payments.Subtitle"),
            "Invoices" => ("Page.Invoices.Title", "Page.Invoices.Subtitle"),
            "Reports" => ("Page.Reports.Title", "Page.Reports.Subtitle"),
            "Settings" => ("Page.Settings.Title", "Page.Settings.Subtitle"),
            _ => ("Page.Dashboard.Title", "Page.Dashboard.Subtitle")
        };
    }

    /// <summary>
    /// Sends child requests through the same command as sidebar clicks, so they arrive in
    /// NavigateAsync in the same way.
    /// </summary>
    private void NavigateFromChild(string key)
    {
        NavigateCommand.Execute(key);
    }

    /// <summary>
    /// Keeps a single info window: an existing one is brought to the front instead of opening a
    /// second.
    /// </summary>
    private static void OpenInfoWindow()
    {
        var existingWindow = Application.Current.Windows.OfType<InfoWindow>().FirstOrDefault();
        if (existingWindow is not null)
        {
            existingWindow.Activate();
            return;
        }

        // Prefers the active window as owner and falls back to the main window. An owned window
        // stays above its owner.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current.MainWindow;
        var window = new InfoWindow
        {
            DataContext = new InfoViewModel()
        };

        if (owner is not null && owner != window)
            window.Owner = owner;

        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Grants the all-access permission. IsDemoUser recognises this account by its username
    /// together with Id 0.
    /// </summary>
    public static UserAccount CreateDemoUser()
    {
        return new UserAccount
        {
            Username = "demo",
            DisplayName = "Demo",
            RoleName = "Demo-Version",
            IsActive = true,
            Permissions = { PermissionCatalog.AllAccessKey }
        };
    }

    /// <summary>
    /// Two or more words give the first letter of each of the first two, for example "Front Desk
    /// Team" gives "FD". A single word gives its first two letters, for example "Demo" gives "DE".
    /// A blank display name falls back to the username, and an empty username gives "".
    /// </summary>
    private static string BuildInitials(string displayName, string username)
    {
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();

        var value = parts.FirstOrDefault() ?? username;
        return value.Length <= 2
            ? value.ToUpperInvariant()
            : value[..2].ToUpperInvariant();
    }
}
