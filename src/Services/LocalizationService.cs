/*
 * Loads UI strings from per-language JSON files in a Languages folder beside the executable and
 * serves them by key, with German kept as a second, fallback table. SetCulture picks a supported
 * code, applies it to the thread cultures and refills both tables. T looks a key up in the current
 * table, then the fallback table, and otherwise returns the key itself. LocExtension lets XAML
 * call T.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using RoomPilot.Models;

namespace RoomPilot.Services;

public static class LocalizationService
{
    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new("de-DE", "Deutsch"),
        new("en-US", "English"),
        new("tr-TR", "Türkçe"),
        new("el-GR", "Ελληνικά"),
        new("it-IT", "Italiano"),
        new("fr-FR", "Français"),
        new("es-ES", "Español"),
        new("pt-PT", "Português"),
        new("ar-SA", "العربية"),
        new("pl-PL", "Polski"),
        new("nl-NL", "Nederlands"),
        new("hr-HR", "Hrvatski"),
        new("ro-RO", "Română"),
        new("bg-BG", "Български"),
        new("cs-CZ", "Čeština"),
        new("da-DK", "Dansk"),
        new("sv-SE", "Svenska"),
        new("no-NO", "Norsk")
    ];

    /// <summary>
    /// Both tables are shared static state refilled by SetCulture; before the first call, T returns
    /// every key unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> FallbackTexts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> CurrentTexts = new(StringComparer.OrdinalIgnoreCase);
    private static string _currentLanguage = "de-DE";

    public static string CurrentLanguage => _currentLanguage;

    public static void SetCulture(string languageCode, bool updateFrameworkLanguage = false)
    {
        // An unsupported code falls back to "de-DE"; a matching code is kept with the caller's
        // casing.
        var safeCode = SupportedLanguages.Any(language => string.Equals(language.Code, languageCode, StringComparison.OrdinalIgnoreCase))
            ? languageCode
            : "de-DE";
        _currentLanguage = safeCode;

        var culture = System.Globalization.CultureInfo.GetCultureInfo(safeCode);
        // The Default settings apply to threads started later; the two Current assignments below
        // apply to the calling thread.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;

        // German is reloaded on every call, so when it is also the current language both tables
        // hold the same entries.
        LoadLanguageFile("de-DE", FallbackTexts);
        LoadLanguageFile(safeCode, CurrentTexts);

        // WPF allows this metadata override only once per type, so a second call with true throws.
        if (updateFrameworkLanguage)
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    public static string T(string key)
    {
        // A blank value in the current language counts as missing, so the German text is shown
        // instead.
        if (CurrentTexts.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        // A key found in neither table is shown as its raw key.
        return FallbackTexts.TryGetValue(key, out var fallback) ? fallback : key;
    }

    private static void LoadLanguageFile(string languageCode, Dictionary<string, string> target)
    {
        // Clearing first means a missing or broken file leaves an empty table, not the previous
        // language's entries.
        target.Clear();
        var path = Path.Combine(AppContext.BaseDirectory, "Languages", $"{languageCode}.json");
        if (!File.Exists(path))
            return;

        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            if (loaded == null)
                return;
            foreach (var entry in loaded)
                target[entry.Key] = entry.Value;
        }
        catch (JsonException)
        {
            // Malformed JSON leaves the table empty; other errors, such as file read failures, are
            // not caught and reach SetCulture's caller.
            target.Clear();
        }
    }
}

/// <summary>
/// Resolves the text once, when XAML creates the element; later SetCulture calls do not change text
/// already shown.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// An empty key gives an empty string rather than going through the key fallback in T.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        string.IsNullOrWhiteSpace(Key) ? string.Empty : LocalizationService.T(Key);
}
