/*
 * Drives the first-run setup form. LoadAsync fills the hotel and numbering fields from stored
 * settings, while the room and service fields keep their built-in defaults. The complete command
 * saves each setting trimmed, creates a range of rooms, can seed a set of zero-priced services,
 * and then calls the navigation callback with "Dashboard". The steps run one after another, so if
 * one throws, the later ones do not run, and neither does navigation.
 */
using RoomPilot.Models;
using RoomPilot.Services;
using System.Windows.Input;

namespace RoomPilot.ViewModels;

public sealed class SetupViewModel : ModuleViewModelBase
{
    /// <summary>
    /// The owner supplies this callback, which receives the name of the view to show.
    /// </summary>
    private readonly Action<string> _navigate;
    private string _hotelName = string.Empty;
    private string _hotelAddress = string.Empty;
    private string _hotelPhone = string.Empty;
    private string _hotelEmail = string.Empty;
    private string _taxNumber = string.Empty;
    private string _vatId = string.Empty;
    /// <summary>
    /// Tax rates and prefixes are kept as text because they are saved as setting strings; LoadAsync
    /// replaces them with stored values.
    /// </summary>
    private string _roomTaxRate = "7";
    private string _serviceTaxRate = "19";
    private string _bookingPrefix = "B";
    private string _invoicePrefix = "R";
    /// <summary>
    /// The room defaults feed only CreateRoomRangeAsync and are not restored by LoadAsync.
    /// </summary>
    private int _roomCount = 10;
    private int _startRoomNumber = 101;
    private int _roomsPerFloor = 10;
    private RoomType _roomType = RoomType.Double;
    private int _capacityAdults = 2;
    private int _capacityChildren;
    private decimal _basePrice = 99m;
    private string _equipment = "WLAN, TV, Dusche";
    private bool _createDefaultServices = true;

    public SetupViewModel(HotelDataService dataService, Action<string> navigate) : base(dataService)
    {
        _navigate = navigate;
        // The lambda passes CompleteSetupAsync to RunAsync. AsyncRelayCommand reports itself
        // unavailable until that await ends.
        CompleteSetupCommand = new AsyncRelayCommand(async () => await this.RunAsync(CompleteSetupAsync));
    }

    public string HotelName { get => _hotelName; set => SetProperty(ref _hotelName, value); }
    public string HotelAddress { get => _hotelAddress; set => SetProperty(ref _hotelAddress, value); }
    public string HotelPhone { get => _hotelPhone; set => SetProperty(ref _hotelPhone, value); }
    public string HotelEmail { get => _hotelEmail; set => SetProperty(ref _hotelEmail, value); }
    public string TaxNumber { get => _taxNumber; set => SetProperty(ref _taxNumber, value); }
    public string VatId { get => _vatId; set => SetProperty(ref _vatId, value); }
    public string RoomTaxRate { get => _roomTaxRate; set => SetProperty(ref _roomTaxRate, value); }
    public string ServiceTaxRate { get => _serviceTaxRate; set => SetProperty(ref _serviceTaxRate, value); }
    public string BookingPrefix { get => _bookingPrefix; set => SetProperty(ref _bookingPrefix, value); }
    public string InvoicePrefix { get => _invoicePrefix; set => SetProperty(ref _invoicePrefix, value); }
    public int RoomCount { get => _roomCount; set => SetProperty(ref _roomCount, value); }
    public int StartRoomNumber { get => _startRoomNumber; set => SetProperty(ref _startRoomNumber, value); }
    public int RoomsPerFloor { get => _roomsPerFloor; set => SetProperty(ref _roomsPerFloor, value); }
    public RoomType RoomType { get => _roomType; set => SetProperty(ref _roomType, value); }
    public int CapacityAdults { get => _capacityAdults; set => SetProperty(ref _capacityAdults, value); }
    public int CapacityChildren { get => _capacityChildren; set => SetProperty(ref _capacityChildren, value); }
    public decimal BasePrice { get => _basePrice; set => SetProperty(ref _basePrice, value); }
    public string Equipment { get => _equipment; set => SetProperty(ref _equipment, value); }
    public bool CreateDefaultServices { get => _createDefaultServices; set => SetProperty(ref _createDefaultServices, value); }
    /// <summary>
    /// Holds every RoomType value, for a selection list bound to RoomType.
    /// </summary>
    public RoomType[] RoomTypes { get; } = Enum.GetValues<RoomType>();
    public ICommand CompleteSetupCommand { get; }

    public override async Task LoadAsync()
    {
        // Missing keys fall back to the same defaults as the field initializers; for example, no
        // room_tax_rate key gives "7".
        Dictionary<string, string> settings = await DataService.GetSettingsAsync();
        HotelName = Get(settings, "hotel_name");
        HotelAddress = Get(settings, "hotel_address");
        HotelPhone = Get(settings, "hotel_phone");
        HotelEmail = Get(settings, "hotel_email");
        TaxNumber = Get(settings, "tax_number");
        VatId = Get(settings, "vat_id");
        RoomTaxRate = Get(settings, "room_tax_rate", "7");
        ServiceTaxRate = Get(settings, "service_tax_rate", "19");
        BookingPrefix = Get(settings, "booking_prefix", "B");
        InvoicePrefix = Get(settings, "invoice_prefix", "R");
    }

    private async Task CompleteSetupAsync()
    {
        // The hotel name is the only required input. A blank or whitespace name throws before
        // anything is saved.
        if (string.IsNullOrWhiteSpace(HotelName))
        {
            throw new InvalidOperationException("Der Hotelname ist erforderlich.");
        }

        // Settings are saved one call at a time, so a failure partway through leaves the earlier
        // keys already stored.
        await DataService.SaveSettingAsync("hotel_name", HotelName.Trim());
        await DataService.SaveSettingAsync("hotel_address", HotelAddress.Trim());
        await DataService.SaveSettingAsync("hotel_phone", HotelPhone.Trim());
        await DataService.SaveSettingAsync("hotel_email", HotelEmail.Trim());
        await DataService.SaveSettingAsync("tax_number", TaxNumber.Trim());
        await DataService.SaveSettingAsync("vat_id", VatId.Trim());
        await DataService.SaveSettingAsync("room_tax_rate", RoomTaxRate.Trim());
        await DataService.SaveSettingAsync("service_tax_rate", ServiceTaxRate.Trim());
        await DataService.SaveSettingAsync("booking_prefix", BookingPrefix.Trim());
        await DataService.SaveSettingAsync("invoice_prefix", InvoicePrefix.Trim());
        await DataService.CreateRoomRangeAsync(RoomCount, StartRoomNumber, RoomsPerFloor, RoomType, CapacityAdults, CapacityChildren, BasePrice, Equipment);

        if (CreateDefaultServices)
        {
            await CreateDefaultServicesAsync();
        }

        // Navigation happens only after every save above has finished without throwing.
        _navigate("Dashboard");
    }

    private async Task CreateDefaultServicesAsync()
    {
        // Seeding is skipped when any service already exists, so running setup twice does not add
        // the defaults again.
        IReadOnlyList<ServiceItem> existing = await DataService.GetServicesAsync(false);
        if (existing.Count > 0)
        {
            return;
        }

        // decimal.TryParse uses the current culture, so whether a comma or a dot is read as the
        // decimal separator depends on that culture. Text that does not parse, such as "abc",
        // gives 19.
        decimal tax = decimal.TryParse(ServiceTaxRate, out decimal parsed) ? parsed : 19m;
        // Every default has price 0 and shares the parsed service tax rate.
        ServiceItem[] defaults =
        [
            new() { Name = "Frühstück", Description = "Frühstück pro Person", Price = 0m, TaxRate = tax },
            new() { Name = "Parkplatz", Description = "Parkplatz pro Nacht", Price = 0m, TaxRate = tax },
            new() { Name = "Haustier", Description = "Haustierpauschale", Price = 0m, TaxRate = tax },
            new() { Name = "Minibar", Description = "Minibar-Verbrauch", Price = 0m, TaxRate = tax },
            new() { Name = "Zusatzbett", Description = "Zusatzbett pro Nacht", Price = 0m, TaxRate = tax },
            new() { Name = "Late Check-out", Description = "Später Check-out", Price = 0m, TaxRate = tax },
            new() { Name = "Sonstige Leistung", Description = "Manuelle Zusatzleistung", Price = 0m, TaxRate = tax }
        ];

        foreach (ServiceItem service in defaults)
        {
            // Each service is saved in its own call, in array order.
            await DataService.SaveServiceAsync(service);
        }
    }

    /// <summary>
    /// A key that is present with an empty value returns that empty value; only an absent key uses
    /// the fallback.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> settings, string key, string fallback = "")
        => settings.TryGetValue(key, out string? value) ? value : fallback;
}
