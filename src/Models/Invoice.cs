/*
 * Holds invoice data in three shapes: the stored invoice header, the line data used for export,
 * and preview models whose fields are already formatted text. The billing service fills Invoice
 * from the invoices table and derives its amounts from the lines. InvoiceLineData feeds
 * BuildInvoiceHtml, and InvoicePreviewDocument carries the template switches and positions the
 * preview draws.
 */
namespace RoomPilot.Models;

public sealed class Invoice
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public int BookingId { get; set; }
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public string GuestName { get; set; } = string.Empty;
    /// <summary>
    /// GuestAddress is multi-line text; CreateInvoiceAsync builds it with one address part per
    /// line.
    /// </summary>
    public string GuestAddress { get; set; } = string.Empty;
    /// <summary>
    /// These totals are recomputed by ReplaceInvoiceLinesAsync as sums of the rounded line amounts.
    /// SaveInvoiceAsync writes none of the three, so editing them here is not persisted.
    /// </summary>
    public decimal NetAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrossAmount { get; set; }
    public InvoiceStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string StatusText => DisplayNames.For(Status);
}

/// <summary>
/// Gross is the line total including tax. BuildInvoiceHtml prints it in the Betrag column, next to
/// the description, quantity, unit price and rate.
/// </summary>
public sealed record InvoiceLineData(string Description, decimal Quantity, decimal UnitPrice, decimal TaxRate, decimal Gross);

/// <summary>
/// Every field holds finished display text, so the preview binds it without formatting anything
/// itself.
/// </summary>
public sealed class InvoicePreviewLine
{
    public string Description { get; set; } = string.Empty;
    public string QuantityText { get; set; } = string.Empty;
    public string CompactQuantityText { get; set; } = string.Empty;
    public string UnitPriceText { get; set; } = string.Empty;
    public string TaxText { get; set; } = string.Empty;
    public string GrossText { get; set; } = string.Empty;
}

/// <summary>
/// Everything the preview window draws: texts, which blocks and columns show, and where.
/// </summary>
public sealed class InvoicePreviewDocument
{
    public string? FilePath { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string InvoiceTemplateFormat { get; set; } = string.Empty;
    /// <summary>
    /// Page size for the chosen InvoiceTemplateFormat; the Left and Top pairs below give each
    /// block's place on that page.
    /// </summary>
    public double InvoiceCanvasWidth { get; set; }
    public double InvoiceCanvasHeight { get; set; }
    public string InvoiceLogoPath { get; set; } = string.Empty;
    public string HotelName { get; set; } = string.Empty;
    public string InvoicePreviewHotelAddress { get; set; } = string.Empty;
    public string InvoicePreviewHotelContact { get; set; } = string.Empty;
    public string GuestName { get; set; } = string.Empty;
    public string GuestAddressText { get; set; } = string.Empty;
    public string InvoiceTitle { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public string InvoiceDateText { get; set; } = string.Empty;
    public string InvoiceStatusText { get; set; } = string.Empty;
    public string NetText { get; set; } = string.Empty;
    public string TaxText { get; set; } = string.Empty;
    public string GrossText { get; set; } = string.Empty;
    /// <summary>
    /// The InvoiceShow flags switch whole blocks on or off. The Meta, Recipient, Sender, Items and
    /// Totals flags further down switch parts inside a block. BuildInvoiceHtml reads the same
    /// template fields for its HTML output.
    /// </summary>
    public bool InvoiceShowLogo { get; set; }
    public bool InvoiceShowSender { get; set; }
    public bool InvoiceShowRecipient { get; set; }
    public bool InvoiceShowMeta { get; set; }
    public bool InvoiceShowItems { get; set; }
    public bool InvoiceShowTotals { get; set; }
    public bool InvoiceShowCustom { get; set; }
    public bool InvoiceShowCustom2 { get; set; }
    public bool InvoiceShowCustom3 { get; set; }
    public bool InvoiceShowFooter { get; set; }
    public bool InvoiceMetaShowTitle { get; set; }
    public bool InvoiceMetaShowNumber { get; set; }
    public bool InvoiceMetaShowDate { get; set; }
    public bool InvoiceMetaShowStatus { get; set; }
    public bool InvoiceRecipientShowAddress { get; set; }
    public bool InvoiceSenderShowAddress { get; set; }
    public bool InvoiceSenderShowContact { get; set; }
    public bool InvoiceItemsShowTitle { get; set; }
    public bool InvoiceItemsShowHeader { get; set; }
    public bool InvoiceItemsShowQuantity { get; set; }
    public bool InvoiceItemsShowUnitPrice { get; set; }
    public bool InvoiceItemsShowTax { get; set; }
    public bool InvoiceItemsShowGross { get; set; }
    public bool InvoiceTotalsShowNet { get; set; }
    public bool InvoiceTotalsShowTax { get; set; }
    public bool InvoiceTotalsShowGross { get; set; }
    /// <summary>
    /// Default text size. In the HTML export each custom text falls back to this size when the
    /// template gives it none.
    /// </summary>
    public double InvoiceBaseFontSize { get; set; }
    public double InvoiceLogoLeft { get; set; }
    public double InvoiceLogoTop { get; set; }
    public double InvoiceLogoWidth { get; set; }
    public double InvoiceLogoHeight { get; set; }
    public double InvoiceSenderLeft { get; set; }
    public double InvoiceSenderTop { get; set; }
    public double InvoiceRecipientLeft { get; set; }
    public double InvoiceRecipientTop { get; set; }
    public double InvoiceMetaLeft { get; set; }
    public double InvoiceMetaTop { get; set; }
    public double InvoiceItemsLeft { get; set; }
    public double InvoiceItemsTop { get; set; }
    public double InvoiceTotalsLeft { get; set; }
    public double InvoiceTotalsTop { get; set; }
    /// <summary>
    /// Three free texts, each with the same position, bold and size fields. In the HTML export they
    /// pass through ApplyInvoiceTokens, which replaces placeholders such as {HotelName}.
    /// </summary>
    public string InvoiceCustomText { get; set; } = string.Empty;
    public double InvoiceCustomLeft { get; set; }
    public double InvoiceCustomTop { get; set; }
    public bool InvoiceCustomTextBold { get; set; }
    public double InvoiceCustomTextFontSize { get; set; }
    public string InvoiceCustomText2 { get; set; } = string.Empty;
    public double InvoiceCustom2Left { get; set; }
    public double InvoiceCustom2Top { get; set; }
    public bool InvoiceCustomText2Bold { get; set; }
    public double InvoiceCustomText2FontSize { get; set; }
    public string InvoiceCustomText3 { get; set; } = string.Empty;
    public double InvoiceCustom3Left { get; set; }
    public double InvoiceCustom3Top { get; set; }
    public bool InvoiceCustomText3Bold { get; set; }
    public double InvoiceCustomText3FontSize { get; set; }
    public string InvoiceFooterText { get; set; } = string.Empty;
    public double InvoiceFooterLeft { get; set; }
    public double InvoiceFooterTop { get; set; }
    /// <summary>
    /// The list is get-only and starts empty, so lines are added to it rather than assigned.
    /// </summary>
    public List<InvoicePreviewLine> InvoiceItems { get; } = [];
}
