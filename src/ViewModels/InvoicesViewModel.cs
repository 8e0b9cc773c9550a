/*
 * Backs the invoice screen: it loads settings, non-cancelled bookings and all invoices, then
 * filters, sorts and pages the invoices in memory into the bound Invoices collection. Every
 * filter, sort or page change funnels into ApplyInvoiceFilters, which rebuilds the visible page
 * and tries to keep the previously selected invoice id selected. Selecting an invoice also selects
 * its booking, and InvoiceDifference compares their amounts. The create, save, update and cancel
 * commands call the data service, then reload through LoadAsync; the last three re-select the
 * edited invoice by id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class InvoicesViewModel : ModuleViewModelBase
{
    private Booking? _selectedBooking;
    private Invoice? _selectedInvoice;
    /// <summary>
    /// Zero-based; ApplyInvoiceFilters clamps it to the last page whenever the filtered count
    /// shrinks.
    /// </summary>
    private int _invoicePageIndex;
    private int _invoiceTotalCount;
    /// <summary>
    /// Unfiltered source list; Invoices only ever holds one sorted, filtered page of it.
    /// </summary>
    private readonly List<Invoice> _allInvoices = [];
    /// <summary>
    /// Built from non-cancelled bookings only, so invoices of cancelled bookings find no entry for
    /// search or booking-number sorting.
    /// </summary>
    private readonly Dictionary<int, Booking> _invoiceBookingLookup = [];
    private string _invoiceSearchText = string.Empty;
    /// <summary>
    /// These string values must equal the entries of the option arrays below, because the matching
    /// and sorting switches compare against them literally.
    /// </summary>
    private string _invoicePeriodFilter = "Alles";
    private string _invoiceSortField = "Datum";
    private string _invoiceSortDirection = "Absteigend";
    private string _invoiceStatusFilter = "Alles";
    private string _selectedInvoiceTemplateName = InvoiceTemplateStore.DefaultTemplateName;
    private int _invoicePageSize = 100;

    public ObservableCollection<Invoice> Invoices { get; } = [];
    public ObservableCollection<Booking> Bookings { get; } = [];
    public InvoiceStatus[] InvoiceStatuses { get; } = Enum.GetValues<InvoiceStatus>();
    public string[] InvoicePeriodFilters { get; } = ["Alles", "Woche", "Monat", "Jahr"];
    public string[] InvoiceSortFields { get; } = ["Datum", "Rechnung", "Buchung", "Gast"];
    public string[] SortDirections { get; } = ["Absteigend", "Aufsteigend"];
    public string[] InvoiceStatusFilters { get; } = ["Alles", "Bezahlt", "Teilweise bezahlt"];
    public int[] PageSizeOptions { get; } = [25, 50, 100, 250, 500];
    public ObservableCollection<string> InvoiceTemplateNames { get; } = [];
    public InvoicesViewModel(HotelDataService dataService) : base(dataService)
    {
        // RequireFullVersionAsync is awaited before any data call. Nothing happens without a
        // selected booking; the new invoice appears only after the full reload.
        CreateInvoiceCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { await RequireFullVersionAsync("das Erstellen von Rechnungen", "Die Rechnung wurde nicht erstellt."); if (SelectedBooking is not null) { await DataService.CreateInvoiceAsync(SelectedBooking.Id); await LoadAsync(); StatusMessage = "Rechnung erstellt."; } }); });
        // The id is kept before LoadAsync so the same invoice can be looked up in the reloaded
        // page; if filters or paging now exclude it, the selection becomes null.
        SaveInvoiceCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { await RequireFullVersionAsync("das Speichern von Rechnungen", "Die Rechnung wurde nicht gespeichert."); if (SelectedInvoice is not null) { var selectedInvoiceId = SelectedInvoice.Id; await DataService.SaveInvoiceAsync(SelectedInvoice); await LoadAsync(); SelectedInvoice = Invoices.FirstOrDefault(invoice => invoice.Id == selectedInvoiceId); StatusMessage = "Rechnung gespeichert."; } }); });
        UpdateInvoiceFromBookingCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { await RequireFullVersionAsync("das Aktualisieren von Rechnungsbeträgen", "Die Beträge wurden nicht aktualisiert."); if (SelectedInvoice is not null) { var selectedInvoiceId = SelectedInvoice.Id; await DataService.UpdateInvoiceFromBookingAsync(SelectedInvoice.Id); await LoadAsync(); SelectedInvoice = Invoices.FirstOrDefault(invoice => invoice.Id == selectedInvoiceId); StatusMessage = "Rechnung aus aktueller Buchung aktualisiert."; } }); });
        // Runs only for a persisted invoice (Id > 0) and only after the user answers Yes in the
        // confirmation box.
        CancelInvoiceCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { await RequireFullVersionAsync("das Stornieren von Rechnungen", "Die Rechnung wurde nicht storniert."); if (SelectedInvoice?.Id > 0 && MessageBox.Show("Diese Rechnung wirklich stornieren?", "Rechnung stornieren", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) { var selectedInvoiceId = SelectedInvoice.Id; await DataService.CancelInvoiceAsync(SelectedInvoice.Id); await LoadAsync(); SelectedInvoice = Invoices.FirstOrDefault(invoice => invoice.Id == selectedInvoiceId); StatusMessage = "Rechnung storniert."; } }); });
        // The chosen template is stored as the export setting first. The exported file path is
        // then passed into the preview document before the preview window opens. Without a
        // selected invoice an InvalidOperationException is thrown inside RunAsync.
        ExportInvoiceCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { if (SelectedInvoice is null) throw new InvalidOperationException("Bitte zuerst eine Rechnung auswählen."); await DataService.SaveSettingAsync(InvoiceTemplateStore.ExportTemplateKey, SelectedInvoiceTemplateName); var path = await DataService.ExportInvoiceHtmlAsync(SelectedInvoice.Id, SelectedInvoiceTemplateName); var preview = await DataService.BuildInvoicePreviewDocumentAsync(SelectedInvoice.Id, SelectedInvoiceTemplateName, path); StatusMessage = $"Rechnung erstellt: {path}"; OpenInvoicePreview(preview, "Rechnungsvorschau"); }); });
        // Both paging commands bound-check the index themselves, so extra clicks at either end are
        // ignored.
        PreviousInvoicePageCommand = new RelayCommand(() => { if (_invoicePageIndex <= 0) return; _invoicePageIndex--; ApplyInvoiceFilters(SelectedInvoice?.Id); });
        NextInvoicePageCommand = new RelayCommand(() => { if (_invoicePageIndex >= InvoiceTotalPages - 1) return; _invoicePageIndex++; ApplyInvoiceFilters(SelectedInvoice?.Id); });
    }

    public ICommand CreateInvoiceCommand { get; }
    public ICommand SaveInvoiceCommand { get; }
    public ICommand UpdateInvoiceFromBookingCommand { get; }
    public ICommand CancelInvoiceCommand { get; }
    public ICommand ExportInvoiceCommand { get; }
    public ICommand PreviousInvoicePageCommand { get; }
    public ICommand NextInvoicePageCommand { get; }
    /// <summary>
    /// Never below 1, even with zero results. Example: 101 invoices at page size 100 gives
    /// ceil(1.01) = 2 pages; 0 invoices gives 1.
    /// </summary>
    public int InvoiceTotalPages => Math.Max(1, (int)Math.Ceiling(InvoiceTotalCount / (double)Math.Max(1, InvoicePageSize)));
    public string InvoicePageText => InvoiceTotalCount == 0 ? "Keine Datensätze" : $"Seite {_invoicePageIndex + 1} / {InvoiceTotalPages} · {InvoiceTotalCount} Datensätze";
    public bool CanGoPreviousInvoicePage => _invoicePageIndex > 0;
    public bool CanGoNextInvoicePage => _invoicePageIndex < InvoiceTotalPages - 1;
    public string SelectedInvoiceTemplateName
    {
        get => _selectedInvoiceTemplateName;
        set
        {
            // Each change is persisted without awaiting, including the assignment made during
            // LoadAsync when the stored name differs.
            if (SetProperty(ref _selectedInvoiceTemplateName, value)) _ = DataService.SaveSettingAsync(InvoiceTemplateStore.ExportTemplateKey, value);
        }
    }

    public Booking? SelectedBooking
    {
        get => _selectedBooking;
        set
        {
            if (SetProperty(ref _selectedBooking, value))
            {
                OnPropertyChanged(nameof(SelectedInvoiceBooking));
                OnPropertyChanged(nameof(InvoiceDifference));
            }
        }
    }

    public Invoice? SelectedInvoice
    {
        get => _selectedInvoice;
        set
        {
            if (SetProperty(ref _selectedInvoice, value))
            {
                // Follows the invoice to its booking; if that booking is cancelled, and so absent
                // from Bookings, SelectedBooking becomes null. Clearing the invoice leaves
                // SelectedBooking untouched.
                if (value is not null) SelectedBooking = Bookings.FirstOrDefault(booking => booking.Id == value.BookingId);
                OnPropertyChanged(nameof(SelectedInvoiceBooking));
                OnPropertyChanged(nameof(InvoiceDifference));
            }
        }
    }

    /// <summary>
    /// Looked up on each read rather than stored, so it always reflects the current SelectedInvoice
    /// and Bookings.
    /// </summary>
    public Booking? SelectedInvoiceBooking => SelectedInvoice is null ? null : Bookings.FirstOrDefault(booking => booking.Id == SelectedInvoice.BookingId);

    /// <summary>
    /// Booking total minus invoice gross; for example 500 − 450 = 50 means the booking now exceeds
    /// the invoice by 50. Zero when either side is missing.
    /// </summary>
    public decimal InvoiceDifference => SelectedInvoice is null || SelectedInvoiceBooking is null
        ? 0
        : SelectedInvoiceBooking.TotalAmount - SelectedInvoice.GrossAmount;

    public string InvoiceSearchText
    {
        get => _invoiceSearchText;
        set
        {
            if (!SetProperty(ref _invoiceSearchText, value))
            {
                return;
            }

            // Narrowing filters restart at the first page; the sort setters below keep the current
            // page index.
            _invoicePageIndex = 0;
            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public string InvoicePeriodFilter
    {
        get => _invoicePeriodFilter;
        set
        {
            if (!SetProperty(ref _invoicePeriodFilter, value))
            {
                return;
            }

            _invoicePageIndex = 0;
            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public string InvoiceSortField
    {
        get => _invoiceSortField;
        set
        {
            if (!SetProperty(ref _invoiceSortField, value))
            {
                return;
            }

            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public string InvoiceSortDirection
    {
        get => _invoiceSortDirection;
        set
        {
            if (!SetProperty(ref _invoiceSortDirection, value))
            {
                return;
            }

            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public string InvoiceStatusFilter
    {
        get => _invoiceStatusFilter;
        set
        {
            if (!SetProperty(ref _invoiceStatusFilter, value))
            {
                return;
            }

            _invoicePageIndex = 0;
            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public int InvoicePageSize
    {
        get => _invoicePageSize;
        set
        {
            if (!SetProperty(ref _invoicePageSize, value))
            {
                return;
            }

            _invoicePageIndex = 0;
            ApplyInvoiceFilters(SelectedInvoice?.Id);
        }
    }

    public int InvoiceTotalCount
    {
        get => _invoiceTotalCount;
        private set
        {
            if (!SetProperty(ref _invoiceTotalCount, value))
            {
                return;
            }

            // Paging notifications fire only when the count actually changes; ApplyInvoiceFilters
            // raises them again for index-only changes.
            OnInvoicePagingChanged();
        }
    }

    public override async Task LoadAsync()
    {
        // Both ids are captured first because the reload replaces both collections and resets the
        // selections.
        var selectedInvoiceId = SelectedInvoice?.Id;
        var selectedBookingId = SelectedBooking?.Id;
        var settings = await DataService.GetSettingsAsync();
        Replace(InvoiceTemplateNames, InvoiceTemplateStore.GetTemplateNames(settings));
        SelectedInvoiceTemplateName = InvoiceTemplateStore.GetSelectedTemplateName(settings, InvoiceTemplateStore.ExportTemplateKey);
        // Cancelled bookings are dropped from both the picker list and the lookup.
        var bookings = (await DataService.GetBookingsAsync()).Where(b => b.Status != BookingStatus.Cancelled).ToList();
        Replace(Bookings, bookings);

        _invoiceBookingLookup.Clear();
        foreach (var booking in bookings)
        {
            _invoiceBookingLookup[booking.Id] = booking;
        }

        _allInvoices.Clear();
        _allInvoices.AddRange(await DataService.GetInvoicesAsync());
        ApplyInvoiceFilters(selectedInvoiceId);
        // ApplyInvoiceFilters already restored the selection; it is resolved here again the same
        // way: the previous id if it is on the page, otherwise the first row.
        SelectedInvoice = selectedInvoiceId is > 0 ? Invoices.FirstOrDefault(invoice => invoice.Id == selectedInvoiceId.Value) ?? Invoices.FirstOrDefault() : Invoices.FirstOrDefault();
        // Setting SelectedInvoice just moved SelectedBooking to the invoice's booking; this
        // overrides it with the previous booking if it still exists, then the invoice's booking,
        // then the first booking.
        SelectedBooking = selectedBookingId is > 0 ? Bookings.FirstOrDefault(booking => booking.Id == selectedBookingId.Value) ?? SelectedInvoiceBooking ?? Bookings.FirstOrDefault() : SelectedInvoiceBooking ?? Bookings.FirstOrDefault();
    }

    /// <summary>
    /// Pipeline: filter by search, period and status, sort, count, clamp the page index, then slice
    /// the page. The order matters, because the clamp needs the new count before Skip runs.
    /// </summary>
    private void ApplyInvoiceFilters(int? selectedInvoiceId = null)
    {
        var query = (InvoiceSearchText ?? string.Empty).Trim();
        var filtered = _allInvoices
            .Where(invoice => InvoiceMatches(invoice, query))
            .Where(invoice => InvoicePeriodMatches(invoice, InvoicePeriodFilter))
            .Where(invoice => InvoiceStatusMatches(invoice, InvoiceStatusFilter))
            .ToList();

        filtered = SortInvoices(filtered);
        InvoiceTotalCount = filtered.Count;

        // Example: on page index 3 a search leaves 120 results at size 100, giving 2 pages, so the
        // index becomes 1. With zero results the index becomes 0.
        if (_invoicePageIndex >= InvoiceTotalPages)
        {
            _invoicePageIndex = InvoiceTotalPages - 1;
        }

        var pagedInvoices = filtered
            .Skip(_invoicePageIndex * InvoicePageSize)
            .Take(InvoicePageSize)
            .ToList();

        Replace(Invoices, pagedInvoices);
        // Falls back to the first row, or to null on an empty page, when the remembered id is not
        // on this page.
        SelectedInvoice = selectedInvoiceId is > 0
            ? Invoices.FirstOrDefault(invoice => invoice.Id == selectedInvoiceId.Value) ?? Invoices.FirstOrDefault()
            : Invoices.FirstOrDefault();
        // Raised unconditionally because the page index may have changed while the count stayed
        // the same.
        OnInvoicePagingChanged();
    }

    private bool InvoiceMatches(Invoice invoice, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // A missing booking yields null, which DashboardSearch.Contains treats as no match.
        var booking = _invoiceBookingLookup.TryGetValue(invoice.BookingId, out var matchedBooking) ? matchedBooking : null;

        return DashboardSearch.Contains(invoice.InvoiceNumber, query)
            || DashboardSearch.Contains(invoice.GuestName, query)
            || DashboardSearch.Contains(booking?.BookingNumber, query)
            || DashboardSearch.Contains(booking?.RoomNumber, query)
            || DashboardSearch.DateMatches(invoice.InvoiceDate, query)
            || DashboardSearch.DateMatches(invoice.CreatedAt, query);
    }

    /// <summary>
    /// Compares calendar dates against today. The week runs from Monday through Sunday, so the
    /// range is [Monday, Monday + 7). Any unknown filter, including "Alles", matches all.
    /// </summary>
    private static bool InvoicePeriodMatches(Invoice invoice, string filter)
    {
        var today = DateTime.Today;
        return filter switch
        {
            "Woche" => invoice.InvoiceDate.Date >= StartOfWeek(today) && invoice.InvoiceDate.Date < StartOfWeek(today).AddDays(7),
            "Monat" => invoice.InvoiceDate.Year == today.Year && invoice.InvoiceDate.Month == today.Month,
            "Jahr" => invoice.InvoiceDate.Year == today.Year,
            _ => true
        };
    }

    private static bool InvoiceStatusMatches(Invoice invoice, string filter) => filter switch
    {
        "Bezahlt" => invoice.Status == InvoiceStatus.Paid,
        "Teilweise bezahlt" => invoice.Status == InvoiceStatus.PartiallyPaid,
        _ => true
    };

    /// <summary>
    /// Only exactly "Absteigend" sorts descending. An unknown sort field falls back to date order.
    /// Except when sorting by invoice number, ties break by invoice number in the same direction.
    /// </summary>
    private List<Invoice> SortInvoices(List<Invoice> invoices)
    {
        var descending = InvoiceSortDirection == "Absteigend";

        IOrderedEnumerable<Invoice> ordered = InvoiceSortField switch
        {
            "Rechnung" => descending ? invoices.OrderByDescending(invoice => invoice.InvoiceNumber) : invoices.OrderBy(invoice => invoice.InvoiceNumber),
            "Buchung" => descending ? invoices.OrderByDescending(invoice => BookingNumberFor(invoice)).ThenByDescending(invoice => invoice.InvoiceNumber) : invoices.OrderBy(invoice => BookingNumberFor(invoice)).ThenBy(invoice => invoice.InvoiceNumber),
            "Gast" => descending ? invoices.OrderByDescending(invoice => invoice.GuestName).ThenByDescending(invoice => invoice.InvoiceNumber) : invoices.OrderBy(invoice => invoice.GuestName).ThenBy(invoice => invoice.InvoiceNumber),
            _ => descending ? invoices.OrderByDescending(invoice => invoice.InvoiceDate).ThenByDescending(invoice => invoice.InvoiceNumber) : invoices.OrderBy(invoice => invoice.InvoiceDate).ThenBy(invoice => invoice.InvoiceNumber)
        };

        return ordered.ToList();
    }

    /// <summary>
    /// Missing bookings sort as an empty string, so such invoices come first in ascending order.
    /// </summary>
    private string BookingNumberFor(Invoice invoice) =>
        _invoiceBookingLookup.TryGetValue(invoice.BookingId, out var booking) ? booking.BookingNumber : string.Empty;

    /// <summary>
    /// Monday-based week start. Example: Sunday (0) gives diff −1, then +7 = 6 days back to Monday;
    /// Wednesday (3) gives diff 2.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date)
    {
        var diff = (int)date.DayOfWeek - (int)DayOfWeek.Monday;
        if (diff < 0)
        {
            diff += 7;
        }

        return date.Date.AddDays(-diff);
    }

    /// <summary>
    /// Raises every property derived from the count or the page index, so paging controls and the
    /// page text refresh together.
    /// </summary>
    private void OnInvoicePagingChanged()
    {
        OnPropertyChanged(nameof(InvoiceTotalPages));
        OnPropertyChanged(nameof(InvoicePageText));
        OnPropertyChanged(nameof(CanGoPreviousInvoicePage));
        OnPropertyChanged(nameof(CanGoNextInvoicePage));
    }
}
