/*
 * Keeps several invoice templates in flat string settings: a pipe-separated list of names under
 * one key, and each template's fields under keys built from a normalized form of its name. Readers
 * parse the name list and pick a selected template, falling back to the first listed name. Typed
 * field reads fall back first to an optional legacy key and then to a caller default. Format
 * strings map to fixed page sizes and a receipt check, and the older format names are still
 * accepted.
 */
using System.Globalization;
using System.Text;

namespace RoomPilot.Services;

public static class InvoiceTemplateStore
{
    public const string FormatA4 = "DIN A4 Hochformat";
    public const string FormatA4Landscape = "DIN A4 Querformat";
    public const string FormatA5 = "DIN A5 Hochformat";
    public const string FormatA5Landscape = "DIN A5 Querformat";
    public const string FormatA6 = "DIN A6 Quittung Hochformat";
    public const string FormatA6Landscape = "DIN A6 Quittung Querformat";
    public const string LegacyFormatA4 = "DIN A4 hochkant";
    public const string LegacyFormatA5 = "DIN A5 hochkant";
    public const string LegacyFormatA6 = "DIN A6 Quittung";
    public const string DefaultTemplateName = "Standard A4";
    public const string TemplateNamesKey = "invoice_template_names";
    public const string EditorTemplateKey = "invoice_template_selected";
    public const string ExportTemplateKey = "invoice_export_template";
    /// <summary>
    /// Only the current names are listed here; GetPage and IsReceiptFormat also accept the legacy
    /// constants.
    /// </summary>
    public static readonly string[] Formats = [FormatA4, FormatA4Landscape, FormatA5, FormatA5Landscape, FormatA6, FormatA6Landscape];

    public static List<string> GetTemplateNames(IReadOnlyDictionary<string, string> settings)
    {
        // A missing or blank setting yields a one-item list, so callers can take element 0 without
        // checking the count.
        if (!settings.TryGetValue(TemplateNamesKey, out var raw) || string.IsNullOrWhiteSpace(raw))
            return [DefaultTemplateName];

        // Example: " Main | main||Small " gives ["Main", "Small"]; the case-insensitive Distinct
        // keeps the first spelling it meets.
        var templates = raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A value such as "| |" passes the blank check above but splits into nothing, so the
        // default is needed a second time here.
        return templates.Count == 0 ? [DefaultTemplateName] : templates;
    }

    /// <summary>
    /// Applies the same blank and case-insensitive duplicate filtering as GetTemplateNames, but
    /// names are joined untrimmed; the reader trims them.
    /// </summary>
    public static string SerializeTemplateNames(IEnumerable<string> names)
        => string.Join("|", names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase));

    public static string GetSelectedTemplateName(IReadOnlyDictionary<string, string> settings, string key = EditorTemplateKey)
    {
        var names = GetTemplateNames(settings);
        // The stored selection is returned only if it matches a listed name ignoring case; a
        // missing or stale selection yields the first listed name. The key parameter lets the
        // editor and export selections share this logic.
        return settings.TryGetValue(key, out var selected) && names.Any(name => string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
            ? selected
            : names[0];
    }

    /// <summary>
    /// Example: "Standard A4" with field "format" gives "invoice_template_standard_a4_format";
    /// names that differ only in case or punctuation share the same keys.
    /// </summary>
    public static string TemplateKey(string templateName, string field)
        => $"invoice_template_{NormalizeTemplateName(templateName)}_{field}";

    public static string GetTemplateValue(IReadOnlyDictionary<string, string> settings, string templateName, string field, string fallback = "", string? legacyKey = null)
    {
        // A present per-template key wins even when its value is empty; the legacy key is read
        // only when that key is absent.
        if (settings.TryGetValue(TemplateKey(templateName, field), out var value))
            return value;
        return legacyKey != null && settings.TryGetValue(legacyKey, out var legacy) ? legacy : fallback;
    }

    public static double GetTemplateDouble(IReadOnlyDictionary<string, string> settings, string templateName, string field, double fallback, string? legacyKey = null)
    {
        // An empty string is passed as the default so that a missing value fails the parse and
        // yields the fallback. Invariant culture makes "12.5" parse alike under any UI culture.
        // Math.Round rounds half to even, so "12.5" gives 12 and "13.5" gives 14.
        return double.TryParse(GetTemplateValue(settings, templateName, field, "", legacyKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? Math.Round(value)
            : fallback;
    }

    public static bool GetTemplateBool(IReadOnlyDictionary<string, string> settings, string templateName, string field, bool fallback, string? legacyKey = null)
    {
        // bool.TryParse accepts "true" or "false" in any case; any other text, or a missing value,
        // gives the fallback.
        return bool.TryParse(GetTemplateValue(settings, templateName, field, "", legacyKey), out var value) ? value : fallback;
    }

    public static (double Width, double Height, string Label) GetPage(string format)
    {
        // Any unmatched format, the legacy A4 name included, ends at portrait A4. Each landscape
        // entry swaps the width and height of its portrait entry.
        return format switch
        {
            FormatA4Landscape => (1123, 794, "A4 landscape"),
            FormatA5 or LegacyFormatA5 => (559, 794, "A5"),
            FormatA5Landscape => (794, 559, "A5 landscape"),
            LegacyFormatA6 or FormatA6 => (397, 559, "A6"),
            FormatA6Landscape => (559, 397, "A6 landscape"),
            _ => (794, 1123, "A4")
        };
    }

    /// <summary>
    /// The page width less the 34-unit margin the default layout keeps on each side.
    /// </summary>
    public static double GetContentWidth(double pageWidth) => pageWidth - 68;

    /// <summary>
    /// The room right of the items block up to the right margin, so the table never runs off the page.
    /// </summary>
    public static double GetItemsWidth(double pageWidth, double itemsLeft) => Math.Max(0, pageWidth - itemsLeft - 34);

    /// <summary>
    /// Any format containing "Quittung", in any case, counts as a receipt. Format must not be null,
    /// because Contains is called on it.
    /// </summary>
    public static bool IsReceiptFormat(string format)
        => string.Equals(format, FormatA6, StringComparison.OrdinalIgnoreCase)
           || string.Equals(format, FormatA6Landscape, StringComparison.OrdinalIgnoreCase)
           || string.Equals(format, LegacyFormatA6, StringComparison.OrdinalIgnoreCase)
           || format.Contains("Quittung", StringComparison.OrdinalIgnoreCase);

    public static string NormalizeTemplateName(string templateName)
    {
        // Blank names map to the default template name and so share its field keys.
        var safe = string.IsNullOrWhiteSpace(templateName) ? DefaultTemplateName : templateName.Trim();
        var builder = new StringBuilder(safe.Length);
        foreach (var character in safe.ToLowerInvariant())
        {
            // Each run of other characters becomes one underscore, and leading ones are dropped
            // while the builder is empty. Example: " My Invoice (A5)! " builds "my_invoice_a5_"
            // and is trimmed to "my_invoice_a5".
            if (char.IsLetterOrDigit(character))
                builder.Append(character);
            else if (builder.Length > 0 && builder[^1] != '_')
                builder.Append('_');
        }

        var normalized = builder.ToString().Trim('_');
        // A name with no letters or digits, such as "---", becomes "standard". The default name
        // itself normalizes to "standard_a4", so the two do not collide.
        return normalized.Length == 0 ? "standard" : normalized;
    }
}
