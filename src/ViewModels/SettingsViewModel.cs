/*
 * Backs the settings page by holding all stored settings in one dictionary and binding page fields
 * to it. Hotel fields edit that dictionary in memory and are written only by SaveSettingsAsync.
 * Invoice template fields live in a separate typed dictionary that LoadTemplate fills for the
 * selected template and SaveTemplateAsync writes back under per-template keys. Roles and users are
 * edited as editor items, saved one at a time and reloaded with the selection kept by id.
 * LoadAsync must run first, since every field reads from the loaded settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

/// <summary>
/// Settings page: hotel data, app connection, roles, users, licence, backup, invoice templates and
/// language.
/// </summary>
public sealed class SettingsViewModel : ModuleViewModelBase
{
    /// <summary>
    /// The keys SaveSettingsAsync writes; a hotel property whose key is missing here is shown and
    /// edited but never stored.
    /// </summary>
    private static readonly string[] HotelKeys =
        ["hotel_name", "hotel_address", "hotel_phone", "hotel_email", "tax_number", "vat_id", "room_tax_rate", "service_tax_rate", "booking_prefix", "invoice_prefix"];

    /// <summary>
    /// May be null, in which case the page reports the server as not started and shows no URLs or
    /// pairing code.
    /// </summary>
    private readonly MobileAppServer? _server;
    /// <summary>
    /// Awaited after a successful activation so that state held outside this page can follow the
    /// new licence.
    /// </summary>
    private readonly Func<Task> _refreshLicenseState;
    /// <summary>
    /// Replaced wholesale by LoadAsync; edits to hotel fields sit here until saved.
    /// </summary>
    private Dictionary<string, string> _settings = new();
    // Template values under the field names BuildInvoicePreviewDocument reads; bool, double or string.
    private readonly Dictionary<string, object> _template = new();
    private string _serverStatusText = string.Empty;
    private IReadOnlyList<string> _connectionUrls = [];
    private string _pairingCode = string.Empty;
    private RoleEditorItem? _selectedRole;
    private UserEditorItem? _selectedUser;
    private string _newPassword = string.Empty;
    private string _licenseStateText = string.Empty;
    private string _licenseKey = string.Empty;
    private string _backupPath = string.Empty;
    private string? _selectedTemplateName;
    private string _newTemplateName = string.Empty;
    /// <summary>
    /// Only a starting value; LoadAsync replaces it with the stored language or the current one.
    /// </summary>
    private string _selectedLanguageCode = "de-DE";

    public SettingsViewModel(HotelDataService dataService, MobileAppServer? mobileAppServer, Func<Task> refreshLicenseState) : base(dataService)
    {
        _server = mobileAppServer;
        _refreshLicenseState = refreshLicenseState;
        SaveSettingsCommand = new AsyncRelayCommand(() => RunAsync(SaveSettingsAsync, "Einstellungen gespeichert. Die Sprache gilt ab dem nächsten Start."));
        RegeneratePairingCodeCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // Without a server nothing is regenerated and the pairing code stays as shown.
            if (_server is not null)
                PairingCode = await _server.RegeneratePairingCodeAsync();
        }, "Neuer Kopplungscode erstellt."));
        NewRoleCommand = new RelayCommand(() =>
        {
            // A draft lists every permission area and exists only on the page until
            // SaveRoleCommand stores it.
            Roles.Add(RoleEditorItem.CreateDraft("Neue Rolle", PermissionCatalog.Areas));
            SelectedRole = Roles[^1];
        });
        SaveRoleCommand = new AsyncRelayCommand(() => RunAsync(SaveRoleAsync));
        DeleteRoleCommand = new AsyncRelayCommand(() => RunAsync(DeleteRoleAsync));
        NewUserCommand = new RelayCommand(() =>
        {
            // The same holds for users: the blank entry is selected for editing and stored only by
            // SaveUserCommand.
            Users.Add(new UserEditorItem());
            SelectedUser = Users[^1];
        });
        SaveUserCommand = new AsyncRelayCommand(() => RunAsync(SaveUserAsync));
        ActivateLicenseCommand = new AsyncRelayCommand(() => RunAsync(ActivateLicenseAsync, "Lizenz aktiviert."));
        // The path returned by the backup call is shown on the page.
        CreateBackupCommand = new AsyncRelayCommand(() => RunAsync(async () => BackupPath = await DataService.CreateBackupAsync(), "Backup erstellt."));
        AddTemplateCommand = new RelayCommand(AddTemplate);
        SaveTemplateCommand = new AsyncRelayCommand(() => RunAsync(SaveTemplateAsync));
    }

    public string HotelName { get => Setting("hotel_name"); set => SetSetting("hotel_name", value); }
    public string HotelAddress { get => Setting("hotel_address"); set => SetSetting("hotel_address", value); }
    public string HotelPhone { get => Setting("hotel_phone"); set => SetSetting("hotel_phone", value); }
    public string HotelEmail { get => Setting("hotel_email"); set => SetSetting("hotel_email", value); }
    public string TaxNumber { get => Setting("tax_number"); set => SetSetting("tax_number", value); }
    public string VatId { get => Setting("vat_id"); set => SetSetting("vat_id", value); }
    /// <summary>
    /// Defaults such as 7, 19, B and R are only display fallbacks while the key is absent from the
    /// loaded settings.
    /// </summary>
    public string RoomTaxRate { get => Setting("room_tax_rate", "7"); set => SetSetting("room_tax_rate", value); }
    public string ServiceTaxRate { get => Setting("service_tax_rate", "19"); set => SetSetting("service_tax_rate", value); }
    public string BookingPrefix { get => Setting("booking_prefix", "B"); set => SetSetting("booking_prefix", value); }
    public string InvoicePrefix { get => Setting("invoice_prefix", "R"); set => SetSetting("invoice_prefix", value); }

    public IReadOnlyList<LanguageOption> Languages => LocalizationService.SupportedLanguages;
    public string SelectedLanguageCode { get => _selectedLanguageCode; set => SetProperty(ref _selectedLanguageCode, value); }

    public string ServerStatusText { get => _serverStatusText; private set => SetProperty(ref _serverStatusText, value); }
    public IReadOnlyList<string> ConnectionUrls { get => _connectionUrls; private set => SetProperty(ref _connectionUrls, value); }
    public string PairingCode { get => _pairingCode; private set => SetProperty(ref _pairingCode, value); }

    public ObservableCollection<RoleEditorItem> Roles { get; } = [];
    public RoleEditorItem? SelectedRole { get => _selectedRole; set => SetProperty(ref _selectedRole, value); }
    public ObservableCollection<UserEditorItem> Users { get; } = [];
    public UserEditorItem? SelectedUser { get => _selectedUser; set => SetProperty(ref _selectedUser, value); }
    public string NewPassword { get => _newPassword; set => SetProperty(ref _newPassword, value); }

    public string LicenseStateText { get => _licenseStateText; private set => SetProperty(ref _licenseStateText, value); }
    public string LicenseKey { get => _licenseKey; set => SetProperty(ref _licenseKey, value); }
    public string BackupPath { get => _backupPath; private set => SetProperty(ref _backupPath, value); }

    public ObservableCollection<string> TemplateNames { get; } = [];
    public string NewTemplateName { get => _newTemplateName; set => SetProperty(ref _newTemplateName, value); }
    public string[] Formats => InvoiceTemplateStore.Formats;

    public string? SelectedTemplateName
    {
        get => _selectedTemplateName;
        set
        {
            // Loads only when the name actually changes; LoadAsync resets the backing field first
            // so that a reload still triggers it.
            if (SetProperty(ref _selectedTemplateName, value) && value is not null)
                LoadTemplate(value);
        }
    }

    public string InvoiceTemplateFormat
    {
        get => Text("format");
        set
        {
            Put("format", value);
            // The page width depends on the format, so both derived widths are re-announced;
            // stored positions are not recalculated.
            OnPropertyChanged(nameof(InvoicePreviewContentWidth));
            OnPropertyChanged(nameof(InvoicePreviewEffectiveItemsWidth));
        }
    }

    /// <summary>
    /// Both widths come from the page width of the current format; the items width also depends on
    /// InvoiceItemsLeft, whose setter re-announces it.
    /// </summary>
    public double InvoicePreviewContentWidth => InvoiceTemplateStore.GetContentWidth(InvoiceTemplateStore.GetPage(InvoiceTemplateFormat).Width);
    public double InvoicePreviewEffectiveItemsWidth => InvoiceTemplateStore.GetItemsWidth(InvoiceTemplateStore.GetPage(InvoiceTemplateFormat).Width, InvoiceItemsLeft);

    public string InvoiceLogoPath { get => Text("logo_path"); set => Put("logo_path", value); }
    public double InvoiceBaseFontSize { get => Number("base_font_size"); set => Put("base_font_size", value); }
    public string InvoiceCustomText { get => Text("custom_text"); set => Put("custom_text", value); }
    public string InvoiceCustomText2 { get => Text("custom_text_2"); set => Put("custom_text_2", value); }
    public string InvoiceCustomText3 { get => Text("custom_text_3"); set => Put("custom_text_3", value); }
    public string InvoiceFooterText { get => Text("footer_text"); set => Put("footer_text", value); }

    public bool InvoiceShowLogo { get => Flag("show_logo"); set => Put("show_logo", value); }
    public bool InvoiceShowSender { get => Flag("show_sender"); set => Put("show_sender", value); }
    public bool InvoiceShowRecipient { get => Flag("show_recipient"); set => Put("show_recipient", value); }
    public bool InvoiceShowMeta { get => Flag("show_meta"); set => Put("show_meta", value); }
    public bool InvoiceShowItems { get => Flag("show_items"); set => Put("show_items", value); }
    public bool InvoiceShowTotals { get => Flag("show_totals"); set => Put("show_totals", value); }
    public bool InvoiceShowCustom { get => Flag("show_custom"); set => Put("show_custom", value); }
    public bool InvoiceShowCustom2 { get => Flag("show_custom_2"); set => Put("show_custom_2", value); }
    public bool InvoiceShowCustom3 { get => Flag("show_custom_3"); set => Put("show_custom_3", value); }
    public bool InvoiceShowFooter { get => Flag("show_footer"); set => Put("show_footer", value); }

    public double InvoiceLogoLeft { get => Number("logo_left"); set => Put("logo_left", value); }
    public double InvoiceLogoTop { get => Number("logo_top"); set => Put("logo_top", value); }
    public double InvoiceSenderLeft { get => Number("sender_left"); set => Put("sender_left", value); }
    public double InvoiceSenderTop { get => Number("sender_top"); set => Put("sender_top", value); }
    public double InvoiceRecipientLeft { get => Number("recipient_left"); set => Put("recipient_left", value); }
    public double InvoiceRecipientTop { get => Number("recipient_top"); set => Put("recipient_top", value); }
    public double InvoiceMetaLeft { get => Number("meta_left"); set => Put("meta_left", value); }
    public double InvoiceMetaTop { get => Number("meta_top"); set => Put("meta_top", value); }
    public double InvoiceItemsLeft
    {
        get => Number("items_left");
        set
        {
            Put("items_left", value);
            OnPropertyChanged(nameof(InvoicePreviewEffectiveItemsWidth));
        }
    }
    public double InvoiceItemsTop { get => Number("items_top"); set => Put("items_top", value); }
    public double InvoiceTotalsLeft { get => Number("totals_left"); set => Put("totals_left", value); }
    public double InvoiceTotalsTop { get => Number("totals_top"); set => Put("totals_top", value); }
    public double InvoiceCustomLeft { get => Number("custom_left"); set => Put("custom_left", value); }
    public double InvoiceCustomTop { get => Number("custom_top"); set => Put("custom_top", value); }
    public double InvoiceCustom2Left { get => Number("custom_2_left"); set => Put("custom_2_left", value); }
    public double InvoiceCustom2Top { get => Number("custom_2_top"); set => Put("custom_2_top", value); }
    public double InvoiceCustom3Left { get => Number("custom_3_left"); set => Put("custom_3_left", value); }
    public double InvoiceCustom3Top { get => Number("custom_3_top"); set => Put("custom_3_top", value); }
    public double InvoiceFooterLeft { get => Number("footer_left"); set => Put("footer_left", value); }
    public double InvoiceFooterTop { get => Number("footer_top"); set => Put("footer_top", value); }

    public ICommand SaveSettingsCommand { get; }
    public ICommand RegeneratePairingCodeCommand { get; }
    public ICommand NewRoleCommand { get; }
    public ICommand SaveRoleCommand { get; }
    public ICommand DeleteRoleCommand { get; }
    public ICommand NewUserCommand { get; }
    public ICommand SaveUserCommand { get; }
    public ICommand ActivateLicenseCommand { get; }
    public ICommand CreateBackupCommand { get; }
    public ICommand AddTemplateCommand { get; }
    public ICommand SaveTemplateCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        _settings = await DataService.GetSettingsAsync();
        // Uses the stored language when present, otherwise LocalizationService.CurrentLanguage.
        SelectedLanguageCode = Setting("language", LocalizationService.CurrentLanguage);
        // An empty name raises a change for every property, so all hotel fields refresh at once.
        OnPropertyChanged(string.Empty);
        // Runs after the settings are replaced, so the licence text reflects the stored values.
        UpdateLicenseState();

        // Three cases: no server, a running server with its port, or a server that failed to start
        // with its error or a generic text.
        ServerStatusText = _server is null ? "Der App-Server wurde nicht gestartet."
            : _server.IsRunning ? $"Der App-Server läuft auf Port {_server.Port}."
            : $"Der App-Server läuft nicht: {_server.StartError ?? "unbekannter Fehler"}";
        if (_server is not null)
        {
            ConnectionUrls = _server.GetConnectionUrls();
            PairingCode = await _server.GetPairingCodeAsync();
        }

        // Keeps the previously selected role and user by id across the reload.
        await LoadRolesAsync(SelectedRole?.Id);
        await LoadUsersAsync(SelectedUser?.Id);

        Replace(TemplateNames, InvoiceTemplateStore.GetTemplateNames(_settings));
        _selectedTemplateName = null;
        // Chooses the template InvoiceTemplateStore marks as selected in the settings and loads
        // its fields through the setter.
        SelectedTemplateName = InvoiceTemplateStore.GetSelectedTemplateName(_settings);
    });

    private async Task SaveSettingsAsync()
    {
        // Each key is trimmed and saved separately, so a failure partway leaves the earlier keys
        // stored and the language unsaved.
        foreach (string key in HotelKeys)
            await DataService.SaveSettingAsync(key, Setting(key).Trim());
        await DataService.SaveSettingAsync("language", SelectedLanguageCode);
    }

    private async Task LoadRolesAsync(int? selectedId)
    {
        List<RoleDefinition> roles = await DataService.GetRolesAsync();
        // Each role is expanded against the full permission catalogue for editing.
        Replace(Roles, roles.Select(role => RoleEditorItem.FromDefinition(role, PermissionCatalog.Areas)));
        // Reselects by id, else the first role, else none.
        SelectedRole = Roles.FirstOrDefault(role => role.Id == selectedId) ?? Roles.FirstOrDefault();
    }

    private async Task LoadUsersAsync(int? selectedId)
    {
        List<UserAccount> users = await DataService.GetUsersAsync();
        Replace(Users, users.Select(UserEditorItem.FromAccount));
        SelectedUser = Users.FirstOrDefault(user => user.Id == selectedId) ?? Users.FirstOrDefault();
    }

    private async Task SaveRoleAsync()
    {
        if (SelectedRole is null)
            return;
        // The draft or edited item is turned into a definition; the reload reselects by that
        // definition's id and otherwise falls back to the first role.
        RoleDefinition role = SelectedRole.ToDefinition();
        await DataService.SaveRoleAsync(role);
        await LoadRolesAsync(role.Id);
        StatusMessage = "Rolle gespeichert.";
    }

    private async Task DeleteRoleAsync()
    {
        if (SelectedRole is null)
            return;
        // A draft was never stored; the service ignores its id 0 and the reload drops it.
        await DataService.DeleteRoleAsync(SelectedRole.Id);
        // With no id, the reload selects the first remaining role.
        await LoadRolesAsync(null);
        StatusMessage = "Rolle gelöscht.";
    }

    private async Task SaveUserAsync()
    {
        if (SelectedUser is null)
            return;
        // The role name is filled in from the loaded roles before conversion; a role id not among
        // them gives an empty name.
        SelectedUser.RoleName = Roles.FirstOrDefault(role => role.Id == SelectedUser.RoleId)?.Name ?? string.Empty;
        UserAccount account = SelectedUser.ToAccount();
        await DataService.SaveUserAsync(account, NewPassword);
        // Cleared only after a successful save, so a failed save keeps the typed password.
        NewPassword = string.Empty;
        await LoadUsersAsync(account.Id);
        StatusMessage = "Benutzer gespeichert.";
    }

    private async Task ActivateLicenseAsync()
    {
        // The key is trimmed before activation; a failed result becomes an exception carrying the
        // service's message, and nothing is stored in that case.
        LicenseActivationResult result = await ZalbeDexService.ActivateLicenseAsync(LicenseKey.Trim());
        if (!result.Success)
            throw new InvalidOperationException(result.Message);

        // Saving through SaveAsync also updates the local settings, so UpdateLicenseState below
        // already sees the new values.
        await SaveAsync("license_valid", "true");
        await SaveAsync("license_name", result.LicenseName);
        UpdateLicenseState();
        await _refreshLicenseState();
    }

    private void UpdateLicenseState()
    {
        // Licensed only when license_valid parses as a boolean true; bool.TryParse ignores case,
        // so True counts, while 1 or a missing key means demo.
        bool licensed = bool.TryParse(Setting("license_valid"), out bool valid) && valid;
        LicenseStateText = licensed
            ? $"Vollversion lizenziert für {Setting("license_name", "RoomPilot Pro")}"
            : "Demo-Version: keine gültige Lizenz aktiviert.";
    }

    private void AddTemplate()
    {
        string name = NewTemplateName.Trim();
        // Any earlier error is cleared before the check; names compare ignoring case, so Standard
        // is refused when standard already exists.
        ErrorMessage = null;
        if (name.Length == 0 || TemplateNames.Any(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorMessage = "Bitte einen neuen, noch nicht vergebenen Vorlagennamen eingeben.";
            return;
        }

        // The name is only added to the page list and is stored by SaveTemplateAsync. Selecting it
        // loads its fields, which fall back to defaults and legacy keys while nothing is stored
        // under the name.
        TemplateNames.Add(name);
        NewTemplateName = string.Empty;
        SelectedTemplateName = name;
    }

    private async Task SaveTemplateAsync()
    {
        if (SelectedTemplateName is null)
            return;
        foreach ((string field, object value) in _template)
        {
            // Values are written as text: bools as true or false, and doubles in invariant
            // culture, so 12.5 stays 12.5 under a German culture instead of 12,5.
            string text = value switch
            {
                bool flag => flag ? "true" : "false",
                double number => number.ToString(CultureInfo.InvariantCulture),
                _ => value as string ?? string.Empty
            };
            // SaveAsync keeps the local settings in step, so selecting the template again reads
            // what was just saved.
            await SaveAsync(InvoiceTemplateStore.TemplateKey(SelectedTemplateName, field), text);
        }

        // The name list and the editor's current template are stored after the fields, so a new
        // template becomes known only once its fields are written.
        await SaveAsync(InvoiceTemplateStore.TemplateNamesKey, InvoiceTemplateStore.SerializeTemplateNames(TemplateNames));
        await SaveAsync(InvoiceTemplateStore.EditorTemplateKey, SelectedTemplateName);
        StatusMessage = "Rechnungsvorlage gespeichert.";
    }

    /// <summary>
    /// Reads a template with the same fallbacks as BuildInvoicePreviewDocument, so the editor shows
    /// what the preview and export print.
    /// </summary>
    private void LoadTemplate(string name)
    {
        // Both helpers read this template's field from the loaded settings through
        // InvoiceTemplateStore, with a fallback and an optional legacy key; Num stores its result
        // straight into _template.
        string Value(string field, string fallback, string? legacy = null) => InvoiceTemplateStore.GetTemplateValue(_settings, name, field, fallback, legacy);
        void Num(string field, double fallback, string? legacy = null) => _template[field] = InvoiceTemplateStore.GetTemplateDouble(_settings, name, field, fallback, legacy);

        // The format is read first because the page height it selects sets the default positions
        // of the bottom blocks.
        string format = Value("format", InvoiceTemplateStore.FormatA4);
        double height = InvoiceTemplateStore.GetPage(format).Height;
        // Cleared after reading the format, which comes from _settings, so no field of the
        // previous template survives.
        _template.Clear();
        _template["format"] = format;
        _template["logo_path"] = Value("logo_path", string.Empty, "invoice_logo_path");
        _template["custom_text"] = Value("custom_text", "Vielen Dank für Ihr Vertrauen.");
        _template["custom_text_2"] = Value("custom_text_2", string.Empty);
        _template["custom_text_3"] = Value("custom_text_3", string.Empty);
        _template["footer_text"] = Value("footer_text", "{HotelName} · {HotelEmail} · {HotelPhone}");
        // Every block is shown by default except the second and third custom texts.
        foreach (string block in new[] { "logo", "sender", "recipient", "meta", "items", "totals", "custom", "custom_2", "custom_3", "footer" })
            _template[$"show_{block}"] = InvoiceTemplateStore.GetTemplateBool(_settings, name, $"show_{block}", block is not ("custom_2" or "custom_3"));
        Num("base_font_size", 14);
        Num("logo_left", 34, "invoice_logo_left");
        Num("logo_top", 28, "invoice_logo_top");
        Num("sender_left", 34, "invoice_sender_left");
        Num("sender_top", 120, "invoice_sender_top");
        Num("recipient_left", 34, "invoice_recipient_left");
        Num("recipient_top", 230, "invoice_recipient_top");
        Num("meta_left", 520, "invoice_meta_left");
        Num("meta_top", 180, "invoice_meta_top");
        Num("items_left", 34, "invoice_items_left");
        Num("items_top", 330, "invoice_items_top");
        Num("totals_left", 520, "invoice_totals_left");
        Num("totals_top", 760, "invoice_totals_top");
        Num("custom_left", 34);
        // Bottom blocks default to offsets from the page height, clamped at 0: a page 1000 high
        // puts custom at 870, custom 2 at 790, custom 3 at 710 and the footer at 937, while a page
        // 100 high puts custom at 0.
        Num("custom_top", Math.Max(0, height - 130));
        Num("custom_2_left", 34);
        Num("custom_2_top", Math.Max(0, height - 210));
        Num("custom_3_left", 34);
        Num("custom_3_top", Math.Max(0, height - 290));
        Num("footer_left", 34);
        Num("footer_top", Math.Max(0, height - 63));
        // Refreshes every template field and both derived widths after the bulk fill.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Stores a setting and keeps the local copy in step, so unsaved edits elsewhere on the page stay.
    /// </summary>
    private async Task SaveAsync(string key, string value)
    {
        await DataService.SaveSettingAsync(key, value);
        _settings[key] = value;
    }

    /// <summary>
    /// A present key returns its stored value even when empty; the fallback applies only to absent
    /// keys.
    /// </summary>
    private string Setting(string key, string fallback = "") => _settings.TryGetValue(key, out string? value) ? value : fallback;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each hotel property announces its
    /// own change.
    /// </summary>
    private void SetSetting(string key, string value, [CallerMemberName] string? propertyName = null)
    {
        _settings[key] = value;
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Missing fields read as an empty string, 0 or false; Flag is true only for a stored boolean
    /// true.
    /// </summary>
    private string Text(string field) => _template.GetValueOrDefault(field) as string ?? string.Empty;
    private double Number(string field) => _template.GetValueOrDefault(field) is double number ? number : 0;
    private bool Flag(string field) => _template.GetValueOrDefault(field) is true;

    /// <summary>
    /// Stores the value boxed as bool, double or string, the types SaveTemplateAsync converts, and
    /// announces the caller's property name.
    /// </summary>
    private void Put(string field, object value, [CallerMemberName] string? propertyName = null)
    {
        _template[field] = value;
        OnPropertyChanged(propertyName);
    }
}
