/*
 * Drives a room-by-day booking calendar grid in three view modes: week, month and year. In week
 * mode the number of days is a multiple of seven that fits the viewport width. Navigation commands
 * shift or realign StartDate and then call LoadAsync. LoadAsync rebuilds the day headers and
 * fetches the room rows for exactly those periods from the data service. Clicking a cell that
 * carries a booking id loads that booking, shows a one-line summary and opens a modal info window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.Views;

namespace RoomPilot.ViewModels;

public sealed class BookingCalendarViewModel : ModuleViewModelBase
{
    /// <summary>
    /// Width of the room-name column, subtracted from the viewport before counting how many day
    /// cells fit.
    /// </summary>
    private const double CalendarRoomColumnWidth = 180;
    private const double WeekCellWidth = 108;
    /// <summary>
    /// Week mode shows between one and five whole weeks.
    /// </summary>
    private const int MinWeekDays = 7, MaxWeekDays = 35;
    private static readonly System.Globalization.CultureInfo GermanCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    private CalendarViewMode _viewMode;
    private DateTime _startDate = DateTime.Today;
    private int _visibleWeekDays = MinWeekDays;
    private string? _selectedCellText;

    public BookingCalendarViewModel(HotelDataService dataService) : base(dataService)
    {
        // Previous and Next move by one period of the current mode; LoadAsync then realigns the
        // result.
        PreviousCommand = new AsyncRelayCommand(async () => { StartDate = ShiftStartDate(-1); await LoadAsync(); });
        NextCommand = new AsyncRelayCommand(async () => { StartDate = ShiftStartDate(1); await LoadAsync(); });
        TodayCommand = new AsyncRelayCommand(async () => { StartDate = AlignStartDate(DateTime.Today); await LoadAsync(); });
        // The parameter must be a string naming a CalendarViewMode member, otherwise nothing
        // happens. StartDate is realigned under the new mode before loading, so a Wednesday
        // becomes the first of its month in month view.
        SetViewModeCommand = new AsyncRelayCommand(async mode => { if (mode is string text && Enum.TryParse<CalendarViewMode>(text, out var viewMode)) { ViewMode = viewMode; StartDate = AlignStartDate(StartDate); await LoadAsync(); } });
        CellCommand = new AsyncRelayCommand(async cell => await RunAsync(async () => await OpenCalendarBookingAsync(cell)));
    }

    public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }
    /// <summary>
    /// The dependent properties are computed from ViewMode, so each one is notified explicitly when
    /// the mode actually changes.
    /// </summary>
    public CalendarViewMode ViewMode { get => _viewMode; private set { if (SetProperty(ref _viewMode, value)) { OnPropertyChanged(nameof(CellWidth)); OnPropertyChanged(nameof(ShowCellLabels)); OnPropertyChanged(nameof(ViewModeText)); OnPropertyChanged(nameof(PeriodText)); } } }
    public double CellWidth => ViewMode switch
    {
        CalendarViewMode.Month => 54,
        CalendarViewMode.Year => 26,
        _ => WeekCellWidth
    };
    public bool ShowCellLabels => ViewMode != CalendarViewMode.Year;
    public ObservableCollection<CalendarPeriod> PeriodHeaders { get; } = new();
    public ObservableCollection<CalendarRoomRow> Rows { get; } = new();
    public string ViewModeText => ViewMode switch
    {
        CalendarViewMode.Month => "Monat",
        CalendarViewMode.Year => "Jahr",
        _ => _visibleWeekDays == 7 ? "Woche" : $"{_visibleWeekDays / 7} Wochen"
    };
    public string PeriodText => ViewMode switch
    {
        CalendarViewMode.Month => StartDate.ToString("MMMM yyyy", GermanCulture),
        CalendarViewMode.Year => StartDate.ToString("yyyy", GermanCulture),
        _ => $"{StartDate:dd.MM.yyyy} bis {StartDate.AddDays(_visibleWeekDays - 1):dd.MM.yyyy}"
    };
    public string? SelectedCellText { get => _selectedCellText; set => SetProperty(ref _selectedCellText, value); }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand TodayCommand { get; }
    public ICommand SetViewModeCommand { get; }
    public ICommand CellCommand { get; }

    public void SetCalendarViewportWidth(double width)
    {
        // Width 1000 gives floor(820 / 108) = 7 days, i.e. one week. Width 100 gives 0, raised to
        // one week. Width 5000 gives 44 days, rounded down to 42 and clamped to 35.
        int rawDays = (int)Math.Floor(Math.Max(0, width - CalendarRoomColumnWidth) / WeekCellWidth);
        int newDays = Math.Clamp(Math.Max(1, rawDays / 7) * 7, MinWeekDays, MaxWeekDays);
        if (_visibleWeekDays == newDays) return;
        _visibleWeekDays = newDays;
        OnPropertyChanged(nameof(ViewModeText));
        OnPropertyChanged(nameof(PeriodText));
        // Only week view depends on the visible day count; the load is not awaited because this
        // runs from a resize handler, and RunAsync shows its failure.
        if (ViewMode == CalendarViewMode.Week) _ = RunAsync(LoadAsync);
    }

    public override async Task LoadAsync()
    {
        // Aligning here covers every caller, including the initial load.
        StartDate = AlignStartDate(StartDate);
        var periods = BuildPeriods();
        // The headers are replaced before the await, so the check after it can tell whether a
        // newer load has run since.
        Replace(PeriodHeaders, periods);
        var rows = await DataService.GetCalendarRoomsAsync(periods);
        // A load overtaken by a newer one keeps its rows, so the rows always fit the headers shown.
        if (!PeriodHeaders.SequenceEqual(periods)) return;
        Replace(Rows, rows);
        OnPropertyChanged(nameof(PeriodText));
    }

    /// <summary>
    /// In week mode the step equals the visible day count, so with 14 days Next moves two weeks.
    /// </summary>
    private DateTime ShiftStartDate(int direction) => ViewMode switch
    {
        CalendarViewMode.Month => StartDate.AddMonths(direction),
        CalendarViewMode.Year => StartDate.AddYears(direction),
        _ => StartDate.AddDays(_visibleWeekDays * direction)
    };

    private DateTime AlignStartDate(DateTime date)
    {
        date = date.Date;
        return ViewMode switch
        {
            CalendarViewMode.Month => new DateTime(date.Year, date.Month, 1),
            CalendarViewMode.Year => new DateTime(date.Year, 1, 1),
            _ => date.AddDays(-(((int)date.DayOfWeek + 6) % 7))
        };
    }

    private List<CalendarPeriod> BuildPeriods() => ViewMode switch
    {
        CalendarViewMode.Month => BuildDayPeriods(StartDate, DateTime.DaysInMonth(StartDate.Year, StartDate.Month), false),
        CalendarViewMode.Year => BuildDayPeriods(StartDate, (StartDate.AddYears(1) - StartDate).Days, true),
        _ => BuildDayPeriods(StartDate, _visibleWeekDays, false)
    };

    /// <summary>
    /// Builds one period per calendar day, ending at the next midnight. With compact year labels,
    /// only the first of each month gets a month name and year; every other day stays unlabelled.
    /// </summary>
    private static List<CalendarPeriod> BuildDayPeriods(DateTime startDate, int days, bool compactYearLabels)
        => Enumerable.Range(0, days).Select(offset =>
        {
            var day = startDate.Date.AddDays(offset);
            bool monthStart = day.Day == 1;
            return new CalendarPeriod
            {
                StartDate = day,
                EndDate = day.AddDays(1),
                PrimaryLabel = compactYearLabels
                    ? monthStart ? day.ToString("MMM", GermanCulture) : string.Empty
                    : day.ToString("ddd", GermanCulture),
                SecondaryLabel = compactYearLabels
                    ? monthStart ? day.ToString("yyyy", GermanCulture) : string.Empty
                    : day.ToString("dd.MM.", GermanCulture),
                IsMonthStart = monthStart,
                IsWeekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
            };
        }).ToList();

    private async Task OpenCalendarBookingAsync(object? cell)
    {
        // Ignores any parameter that is not a CalendarCell, and any cell without a booking id.
        if (cell is not CalendarCell { BookingId: { } bookingId }) return;
        var booking = await DataService.GetBookingAsync(bookingId);
        if (booking == null)
        {
            SelectedCellText = "Die Buchung wurde nicht gefunden.";
            return;
        }
        SelectedCellText = $"{booking.CheckinDate.ToString("dd.MM.yyyy", GermanCulture)} bis {booking.CheckoutDate.ToString("dd.MM.yyyy", GermanCulture)}: {booking.BookingNumber} {booking.GuestName}";
        // The owner is whichever window is currently active, or null if none is. ShowDialog blocks
        // until the info window closes.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
        new BookingInfoWindow(booking) { Owner = owner }.ShowDialog();
    }
}
