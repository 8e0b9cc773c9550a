/*
 * Drives a payments screen. It keeps a cache of the non-cancelled bookings and an index of
 * payments grouped by booking, then filters, sorts and pages that cache into Bookings, and shows
 * the selected booking's payments in Payments. Selecting a booking resets the editor and loads
 * that booking's payments. Selecting a payment copies its values into the editor fields, and
 * saving either updates that payment or adds a new one. After a save or a removal,
 * ReloadBookingsAsync rebuilds the cache, LoadPaymentsAsync refreshes the list and the editor
 * resets. Changing the filter, sort or page size re-runs ApplyPaymentFilters over the cache
 * without calling the data service.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class PaymentsViewModel : ModuleViewModelBase
{
    /// <summary>
    /// ApplyPaymentFilters reads only this cache, and only ReloadBookingsAsync refills it, so the
    /// filters see nothing newer than the last reload.
    /// </summary>
    private readonly List<Booking> _allBookings = new();
    /// <summary>
    /// Used only to match the search text against payment dates; a booking with no payments has no
    /// key here.
    /// </summary>
    private readonly Dictionary<int, List<Payment>> _paymentsByBookingId = new();
    private Booking? _selectedBooking;
    private Payment? _selectedPayment;
    private decimal _amount;
    private PaymentMethod _paymentMethod;
    private DateTime _paymentDate = DateTime.Today;
    private string? _paymentNote;
    private string _paymentSearchText = string.Empty;
    private string _paymentStatusFilter = "Alles";
    private string _paymentSortDirection = "Absteigend";
    private int _paymentPageSize = 100;
    /// <summary>
    /// Zero-based index of the current page; ApplyPaymentFilters clamps it when filtering leaves
    /// fewer pages.
    /// </summary>
    private int _paymentPageIndex;
    private int _paymentTotalCount;

    public PaymentsViewModel(HotelDataService dataService) : base(dataService)
    {
        NewPaymentCommand = new RelayCommand(StartNewPayment);
        SavePaymentCommand = new AsyncRelayCommand(async () => await RunAsync(SavePaymentAsync));
        RemovePaymentCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            // Runs before the selection check, so it is reached even when no stored payment is
            // selected.
            await RequireFullVersionAsync("das Ändern von Zahlungen", "Die Zahlung wurde nicht geändert.");
            // A payment that was never stored (Id 0 or below), or a declined dialog, leaves
            // everything unchanged.
            if (SelectedPayment is null || SelectedPayment.Id <= 0 ||
                MessageBox.Show("Diese Zahlung wirklich entfernen?", "Zahlung entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The booking id is captured before cancelling so that the reload can select the same
            // booking again.
            var bookingId = SelectedPayment.BookingId;
            await DataService.CancelPaymentAsync(SelectedPayment.Id);
            // ReloadBookingsAsync may change the selection, and a change starts its own payment
            // load; the explicit LoadPaymentsAsync then refreshes the list for whichever booking
            // ended up selected.
            await ReloadBookingsAsync(bookingId);
            await LoadPaymentsAsync();
            StartNewPayment();
            StatusMessage = "Zahlung entfernt.";
        }));
        PreviousPaymentPageCommand = new RelayCommand(() =>
        {
            // Filters are re-run with the current booking id; if that booking is not on the new
            // page, the first row of that page is selected instead.
            if (_paymentPageIndex <= 0) return;
            _paymentPageIndex--;
            ApplyPaymentFilters(SelectedBooking?.Id);
        });
        NextPaymentPageCommand = new RelayCommand(() =>
        {
            // PaymentTotalPages is never below 1, so with zero records this command does nothing.
            if (_paymentPageIndex >= PaymentTotalPages - 1) return;
            _paymentPageIndex++;
            ApplyPaymentFilters(SelectedBooking?.Id);
        });
    }

    public ObservableCollection<Booking> Bookings { get; } = [];
    public ObservableCollection<Payment> Payments { get; } = [];
    public PaymentMethod[] PaymentMethods { get; } = Enum.GetValues<PaymentMethod>();
    public string[] PaymentStatusFilters { get; } = ["Alles", "Bezahlt", "Teilweise bezahlt", "Offen"];
    public string[] SortDirections { get; } = ["Absteigend", "Aufsteigend"];
    public int[] PageSizeOptions { get; } = [25, 50, 100, 250, 500];
    public ICommand NewPaymentCommand { get; }
    public ICommand SavePaymentCommand { get; }
    public ICommand RemovePaymentCommand { get; }
    public ICommand PreviousPaymentPageCommand { get; }
    public ICommand NextPaymentPageCommand { get; }

    public string PaymentEditorTitle => IsEditingPayment ? "Zahlung korrigieren" : "Zahlung erfassen";
    public string PaymentSaveButtonText => IsEditingPayment ? "Korrektur speichern" : "Zahlung speichern";
    public bool IsEditingPayment => SelectedPayment?.Id > 0;
    /// <summary>
    /// For example, 230 records at 100 per page give ceil(2.3) = 3 pages, and 0 records still give
    /// 1 page. The inner Max keeps a page size of 0 from dividing by zero.
    /// </summary>
    public int PaymentTotalPages => Math.Max(1, (int)Math.Ceiling(PaymentTotalCount / (double)Math.Max(1, PaymentPageSize)));
    public string PaymentPageText => PaymentTotalCount == 0
        ? "Keine Datensätze"
        : $"Seite {_paymentPageIndex + 1} / {PaymentTotalPages} · {PaymentTotalCount} Datensätze";
    public bool CanGoPreviousPaymentPage => _paymentPageIndex > 0;
    public bool CanGoNextPaymentPage => _paymentPageIndex < PaymentTotalPages - 1;

    public Booking? SelectedBooking
    {
        get => _selectedBooking;
        set
        {
            // Changing the booking resets the editor before its payments arrive. The load is not
            // awaited, so its result lands after the setter returns; a failure is shown.
            if (SetProperty(ref _selectedBooking, value))
            {
                StartNewPayment();
                _ = RunAsync(LoadPaymentsAsync);
            }
        }
    }

    public Payment? SelectedPayment
    {
        get => _selectedPayment;
        set
        {
            if (SetProperty(ref _selectedPayment, value))
            {
                // A null selection keeps the editor values; StartNewPayment overwrites them itself
                // after clearing the selection.
                if (value is not null)
                {
                    Amount = value.Amount;
                    PaymentMethod = value.PaymentMethod;
                    PaymentDate = value.PaymentDate;
                    PaymentNote = value.Notes;
                }

                // These properties are computed from SelectedPayment and raise no notifications of
                // their own, so they are raised here.
                OnPropertyChanged(nameof(IsEditingPayment));
                OnPropertyChanged(nameof(PaymentEditorTitle));
                OnPropertyChanged(nameof(PaymentSaveButtonText));
            }
        }
    }

    public decimal Amount { get => _amount; set => SetProperty(ref _amount, value); }
    public PaymentMethod PaymentMethod { get => _paymentMethod; set => SetProperty(ref _paymentMethod, value); }
    public DateTime PaymentDate { get => _paymentDate; set => SetProperty(ref _paymentDate, value); }
    public string? PaymentNote { get => _paymentNote; set => SetProperty(ref _paymentNote, value); }

    public string PaymentSearchText
    {
        get => _paymentSearchText;
        set
        {
            if (SetProperty(ref _paymentSearchText, value))
            {
                // A new search starts again from the first page of results.
                _paymentPageIndex = 0;
                ApplyPaymentFilters(SelectedBooking?.Id);
            }
        }
    }

    public string PaymentStatusFilter
    {
        get => _paymentStatusFilter;
        set
        {
            if (SetProperty(ref _paymentStatusFilter, value))
            {
                _paymentPageIndex = 0;
                ApplyPaymentFilters(SelectedBooking?.Id);
            }
        }
    }

    public string PaymentSortDirection
    {
        get => _paymentSortDirection;
        set
        {
            // Sorting keeps the current page index, unlike search, status and page-size changes,
            // which reset it.
            if (SetProperty(ref _paymentSortDirection, value))
                ApplyPaymentFilters(SelectedBooking?.Id);
        }
    }

    public int PaymentPageSize
    {
        get => _paymentPageSize;
        set
        {
            if (SetProperty(ref _paymentPageSize, value))
            {
                _paymentPageIndex = 0;
                ApplyPaymentFilters(SelectedBooking?.Id);
            }
        }
    }

    public int PaymentTotalCount
    {
        get => _paymentTotalCount;
        private set
        {
            // Notifies only when the count changes; ApplyPaymentFilters notifies again because the
            // index can move while the count stays the same.
            if (SetProperty(ref _paymentTotalCount, value))
                OnPaymentPagingChanged();
        }
    }

    public override async Task LoadAsync()
    {
        // Passing the current id keeps the selection across a reload while that booking is still
        // on the current page.
        await ReloadBookingsAsync(SelectedBooking?.Id);
        await LoadPaymentsAsync();
    }

    private async Task SavePaymentAsync()
    {
        await RequireFullVersionAsync("das Speichern von Zahlungen", "Die Zahlung wurde nicht gespeichert.");
        if (SelectedBooking is null) throw new InvalidOperationException("Bitte zuerst eine Buchung auswählen.");
        // A rejected amount throws before any call to the data service, so nothing is stored.
        if (Amount <= 0) throw new InvalidOperationException("Eine Zahlung mit 0,00 € darf nicht gespeichert werden.");

        // An Id above 0 means the payment is already stored. The selected object is changed in
        // place and then sent to UpdatePaymentAsync.
        if (SelectedPayment?.Id > 0)
        {
            SelectedPayment.Amount = Amount;
            SelectedPayment.PaymentMethod = PaymentMethod;
            SelectedPayment.PaymentDate = PaymentDate;
            SelectedPayment.Notes = PaymentNote;
            await DataService.UpdatePaymentAsync(SelectedPayment);
            StatusMessage = "Zahlung korrigiert.";
        }
        else
        {
            await DataService.AddPaymentAsync(new Payment
            {
                BookingId = SelectedBooking.Id,
                Amount = Amount,
                PaymentMethod = PaymentMethod,
                PaymentDate = PaymentDate,
                Notes = PaymentNote
            });
            StatusMessage = "Zahlung erfasst.";
        }

        await ReloadBookingsAsync(SelectedBooking.Id);
        await LoadPaymentsAsync();
        StartNewPayment();
    }

    private async Task ReloadBookingsAsync(int? selectedBookingId)
    {
        _allBookings.Clear();
        // Cancelled bookings are dropped here, so they never appear on any page.
        _allBookings.AddRange((await DataService.GetBookingsAsync()).Where(b => b.Status != BookingStatus.Cancelled));
        _paymentsByBookingId.Clear();
        // A single call fetches the payments of every booking to build the search index.
        foreach (var payment in await DataService.GetPaymentsAsync(null))
        {
            if (!_paymentsByBookingId.TryGetValue(payment.BookingId, out var payments))
            {
                payments = [];
                _paymentsByBookingId[payment.BookingId] = payments;
            }
            payments.Add(payment);
        }

        ApplyPaymentFilters(selectedBookingId);
    }

    /// <summary>
    /// Reloads only the selected booking's payments; with no booking selected it passes null, which
    /// is the same argument ReloadBookingsAsync uses to fetch payments for every booking.
    /// </summary>
    // Payments that arrive after another booking was selected are dropped; that booking's own load fills the list.
    private async Task LoadPaymentsAsync() { var booking = SelectedBooking; var payments = await DataService.GetPaymentsAsync(booking?.Id); if (booking == SelectedBooking) Replace(Payments, payments); }

    private void StartNewPayment()
    {
        SelectedPayment = null;
        // The amount is prefilled with the outstanding balance: a balance of 120.50 gives 120.50.
        // A zero or negative balance gives 0, which SavePaymentAsync rejects until the amount is
        // changed.
        Amount = SelectedBooking?.Balance > 0 ? SelectedBooking.Balance : 0;
        PaymentMethod = PaymentMethod.Cash;
        PaymentDate = DateTime.Today;
        PaymentNote = null;
    }

    private void ApplyPaymentFilters(int? selectedBookingId = null)
    {
        // A null search text is treated as empty.
        var query = (PaymentSearchText ?? string.Empty).Trim();
        var filtered = _allBookings
            .Where(booking => PaymentSearchMatches(booking, query))
            .Where(booking => PaymentStatusMatches(booking, PaymentStatusFilter))
            .ToList();

        // Any value other than "Aufsteigend" sorts descending. Equal booking numbers are ordered
        // by guest name ascending in both directions.
        filtered = PaymentSortDirection == "Aufsteigend"
            ? filtered
                .OrderBy(booking => booking.BookingNumber)
                .ThenBy(booking => booking.GuestName)
                .ToList()
            : filtered
                .OrderByDescending(booking => booking.BookingNumber)
                .ThenBy(booking => booking.GuestName)
                .ToList();

        PaymentTotalCount = filtered.Count;
        // With 230 results at 100 per page there are 3 pages, so a stale index of 4 becomes 2.
        if (_paymentPageIndex >= PaymentTotalPages)
            _paymentPageIndex = PaymentTotalPages - 1;

        // Page index 2 at size 100 skips 200 rows and takes up to 100.
        Replace(Bookings, filtered.Skip(_paymentPageIndex * PaymentPageSize).Take(PaymentPageSize));
        // A positive id is looked up only on the current page, and the first row is used if it is
        // not there. With no id, the first booking with a positive balance is preferred, then the
        // first row. An empty page selects null. The setter resets the editor and loads payments
        // only when the value actually changes.
        SelectedBooking = selectedBookingId.HasValue && selectedBookingId.Value > 0
            ? Bookings.FirstOrDefault(booking => booking.Id == selectedBookingId.Value)
                ?? Bookings.FirstOrDefault()
            : Bookings.FirstOrDefault(booking => booking.Balance > 0)
                ?? Bookings.FirstOrDefault();
        // Raised here in every case because the page index may have been clamped while
        // PaymentTotalCount stayed the same.
        OnPaymentPagingChanged();
    }

    private static bool PaymentStatusMatches(Booking booking, string filter)
    {
        // Overpaid counts as paid and RefundOpen counts as open. Any other filter string,
        // including "Alles", matches every booking.
        return filter switch
        {
            "Bezahlt" => booking.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Overpaid,
            "Teilweise bezahlt" => booking.PaymentStatus == PaymentStatus.PartiallyPaid,
            "Offen" => booking.PaymentStatus is PaymentStatus.Open or PaymentStatus.RefundOpen,
            _ => true
        };
    }

    private bool PaymentSearchMatches(Booking booking, string query)
    {
        // A booking matches on its own fields first; otherwise on the payment date or creation
        // date of any of its cached payments.
        if (DashboardSearch.BookingMatches(booking, query)) return true;
        if (!_paymentsByBookingId.TryGetValue(booking.Id, out var payments)) return false;
        return payments.Any(payment => DashboardSearch.DateMatches(payment.PaymentDate, query) || DashboardSearch.DateMatches(payment.CreatedAt, query));
    }

    /// <summary>
    /// Raises every property derived from the count, the page size or the page index.
    /// </summary>
    private void OnPaymentPagingChanged()
    {
        OnPropertyChanged(nameof(PaymentTotalPages));
        OnPropertyChanged(nameof(PaymentPageText));
        OnPropertyChanged(nameof(CanGoPreviousPaymentPage));
        OnPropertyChanged(nameof(CanGoNextPaymentPage));
    }
}
