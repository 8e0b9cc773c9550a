/*
 * Loads an invoice's stored line items and turns an invoice, its items, the settings dictionary
 * and a template name into a preview document that holds both rendered HTML and the individual
 * layout values. The item query returns rows as InvoiceLineData, the same list type the builder
 * takes. The builder reads each layout value through InvoiceTemplateStore using the template name
 * and a default; some lookups also pass a second key name. After the document is filled, the
 * address blocks are normalized and one formatted preview line is added per item. All money, date
 * and number text uses German culture.
 */
using System.Globalization;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    private async Task<List<InvoiceLineData>> GetInvoiceItemsForExportAsync(int invoiceId)
    {
        // When the invoice has no items, the loop never runs and this empty list is returned, not
        // null.
        var items = new List<InvoiceLineData>();
        // The connection, command and reader are disposed with await using when the method
        // returns, so nothing stays open after the list is built.
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Sorting by id gives a stable item order, which the preview and the HTML then keep.
        command.CommandText = @"SELECT description, quantity, unit_price, tax_rate, gross_amount
FROM invoice_items
WHERE invoice_id = $invoice_id
ORDER BY id";
        // The invoice id is bound as the $invoice_id parameter, not built into the SQL text.
        Add(command, "$invoice_id", invoiceId);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Columns are read by name, so the SELECT list must keep these column names.
            items.Add(new InvoiceLineData(
                ReadText(reader, "description"),
                ReadDecimal(reader, "quantity"),
                ReadDecimal(reader, "unit_price"),
                ReadDecimal(reader, "tax_rate"),
                ReadDecimal(reader, "gross_amount")));
        }

        return items;
    }

    private static InvoicePreviewDocument BuildInvoicePreviewDocument(
        Invoice invoice,
        List<InvoiceLineData> items,
        Dictionary<string, string> settings,
        string templateName,
        string filePath)
    {
        // German culture is fixed here, so the output does not depend on the machine's culture:
        // 119m with "C" gives "119,00 €" and a date gives "05.03.2024"-style day.month.year text.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        // "RoomPilot Pro" is passed as the fallback name when the hotel_name setting gives none.
        var hotelName = GetSetting(settings, "hotel_name", "RoomPilot Pro");
        var hotelAddress = ComposeHotelAddress(settings);
        var hotelEmail = GetSetting(settings, "hotel_email");
        var hotelPhone = GetSetting(settings, "hotel_phone");
        // The format drives both the canvas size and the receipt flag; A4 is the fallback when the
        // template sets no format.
        var format = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "format", InvoiceTemplateStore.FormatA4);
        // Page height feeds several default positions below: for a page 842 high, the footer
        // defaults to 842 - 63 = 779 and the first custom text to 842 - 130 = 712.
        var page = InvoiceTemplateStore.GetPage(format);
        // For receipt formats the title becomes "QUITTUNG", and the defaults for the meta title,
        // meta status, recipient address, items title and items header flip to hidden; a template
        // can still set each one explicitly.
        var receiptFormat = InvoiceTemplateStore.IsReceiptFormat(format);
        // The base font size, 14 by default, is also the default size for all three custom texts.
        var baseFontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "base_font_size", 14);
        var itemsLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "items_left", 34, "invoice_items_left");
        // Math.Max keeps the default from going negative on a page shorter than 63; such a page
        // gives 0.
        var footerTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "footer_top", Math.Max(0, page.Height - 63));
        var customText = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "custom_text", "Vielen Dank für Ihr Vertrauen.");
        var customText2 = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "custom_text_2", string.Empty);
        var customText3 = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "custom_text_3", string.Empty);
        // The default footer holds {HotelName}, {HotelEmail} and {HotelPhone} tokens that
        // ApplyInvoiceTokens fills in further down.
        var footerText = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "footer_text", "{HotelName} · {HotelEmail} · {HotelPhone}");
        // Read once because it sets both the unit price column flag and the compact quantity text
        // of every line.
        var itemsShowUnitPrice = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_unit_price", true);
        // HtmlContent is built by BuildInvoiceHtml from the same invoice, items, settings and
        // template, so the HTML and these preview fields come from one set of inputs.
        var document = new InvoicePreviewDocument
        {
            FilePath = filePath,
            HtmlContent = BuildInvoiceHtml(invoice, items, settings, templateName),
            TemplateName = templateName,
            InvoiceTemplateFormat = format,
            InvoiceCanvasWidth = page.Width,
            InvoiceCanvasHeight = page.Height,
            InvoiceLogoPath = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "logo_path", string.Empty, "invoice_logo_path"),
            HotelName = hotelName,
            InvoicePreviewHotelAddress = hotelAddress,
            InvoicePreviewHotelContact = string.Join(" · ", new[] { hotelEmail, hotelPhone }.Where(value => !string.IsNullOrWhiteSpace(value))),
            GuestName = invoice.GuestName,
            GuestAddressText = invoice.GuestAddress,
            InvoiceTitle = receiptFormat ? "QUITTUNG" : "Rechnung",
            InvoiceNumber = invoice.InvoiceNumber,
            InvoiceDateText = invoice.InvoiceDate.ToString("dd.MM.yyyy", culture),
            InvoiceStatusText = DisplayNames.For(invoice.Status),
            NetText = invoice.NetAmount.ToString("C", culture),
            TaxText = invoice.TaxAmount.ToString("C", culture),
            GrossText = invoice.GrossAmount.ToString("C", culture),
            InvoiceShowLogo = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_logo", true),
            InvoiceShowSender = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_sender", true),
            InvoiceShowRecipient = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_recipient", true),
            InvoiceShowMeta = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_meta", true),
            InvoiceShowItems = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_items", true),
            InvoiceShowTotals = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_totals", true),
            InvoiceShowCustom = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_custom", true),
            InvoiceShowCustom2 = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_custom_2", false),
            InvoiceShowCustom3 = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_custom_3", false),
            InvoiceShowFooter = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "show_footer", true),
            InvoiceMetaShowTitle = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "meta_show_title", !receiptFormat),
            InvoiceMetaShowNumber = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "meta_show_number", true),
            InvoiceMetaShowDate = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "meta_show_date", true),
            InvoiceMetaShowStatus = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "meta_show_status", !receiptFormat),
            InvoiceRecipientShowAddress = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "recipient_show_address", !receiptFormat),
            InvoiceSenderShowAddress = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "sender_show_address", true),
            InvoiceSenderShowContact = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "sender_show_contact", true),
            InvoiceItemsShowTitle = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_title", !receiptFormat),
            InvoiceItemsShowHeader = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_header", !receiptFormat),
            InvoiceItemsShowQuantity = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_quantity", true),
            InvoiceItemsShowUnitPrice = itemsShowUnitPrice,
            InvoiceItemsShowTax = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_tax", true),
            InvoiceItemsShowGross = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "items_show_gross", true),
            InvoiceTotalsShowNet = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "totals_show_net", true),
            InvoiceTotalsShowTax = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "totals_show_tax", true),
            InvoiceTotalsShowGross = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "totals_show_gross", true),
            InvoiceBaseFontSize = baseFontSize,
            InvoiceLogoLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "logo_left", 34, "invoice_logo_left"),
            InvoiceLogoTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "logo_top", 28, "invoice_logo_top"),
            InvoiceLogoWidth = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "logo_width", 190),
            InvoiceLogoHeight = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "logo_height", 82),
            InvoiceSenderLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "sender_left", 34, "invoice_sender_left"),
            InvoiceSenderTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "sender_top", 120, "invoice_sender_top"),
            InvoiceRecipientLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "recipient_left", 34, "invoice_recipient_left"),
            InvoiceRecipientTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "recipient_top", 230, "invoice_recipient_top"),
            InvoiceMetaLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "meta_left", 520, "invoice_meta_left"),
            InvoiceMetaTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "meta_top", 180, "invoice_meta_top"),
            InvoiceItemsLeft = itemsLeft,
            InvoiceItemsTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "items_top", 330, "invoice_items_top"),
            InvoiceTotalsLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "totals_left", 520, "invoice_totals_left"),
            InvoiceTotalsTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "totals_top", 760, "invoice_totals_top"),
            InvoiceCustomText = ApplyInvoiceTokens(customText, hotelName, hotelEmail, hotelPhone, invoice),
            InvoiceCustomLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_left", 34),
            InvoiceCustomTop = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_top", Math.Max(0, page.Height - 130)),
            InvoiceCustomTextBold = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "custom_text_bold", false),
            InvoiceCustomTextFontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_text_font_size", baseFontSize),
            InvoiceCustomText2 = ApplyInvoiceTokens(customText2, hotelName, hotelEmail, hotelPhone, invoice),
            InvoiceCustom2Left = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_2_left", 34),
            InvoiceCustom2Top = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_2_top", Math.Max(0, page.Height - 210)),
            InvoiceCustomText2Bold = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "custom_text_2_bold", false),
            InvoiceCustomText2FontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_text_2_font_size", baseFontSize),
            InvoiceCustomText3 = ApplyInvoiceTokens(customText3, hotelName, hotelEmail, hotelPhone, invoice),
            InvoiceCustom3Left = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_3_left", 34),
            InvoiceCustom3Top = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_3_top", Math.Max(0, page.Height - 290)),
            InvoiceCustomText3Bold = InvoiceTemplateStore.GetTemplateBool(settings, templateName, "custom_text_3_bold", false),
            InvoiceCustomText3FontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "custom_text_3_font_size", baseFontSize),
            InvoiceFooterText = ApplyInvoiceTokens(footerText, hotelName, hotelEmail, hotelPhone, invoice),
            InvoiceFooterLeft = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "footer_left", 34),
            InvoiceFooterTop = footerTop
        };
        // Runs on the filled document, after the initializer and before the item lines are added.
        NormalizeInvoiceAddressBlocks(document);

        // Adds one preview line per item in list order; an empty list leaves InvoiceItems with
        // nothing added.
        foreach (var item in items)
        {
            // "0.##" drops trailing zeros and keeps at most two decimals: 2 gives "2", 2.5 gives
            // "2,5" and 1.333 gives "1,33" with the German comma.
            var quantityText = item.Quantity.ToString("0.##", culture);
            // With unit prices shown, the compact quantity gets an " x" suffix ("2 x"), which
            // reads as a multiplier before the price; without unit prices it is just "2". The tax
            // rate uses the same "0.##" format plus a percent sign, so 19 gives "19%" and 7.5
            // gives "7,5%".
            document.InvoiceItems.Add(new InvoicePreviewLine
            {
                Description = item.Description,
                QuantityText = quantityText,
                CompactQuantityText = itemsShowUnitPrice ? quantityText + " x" : quantityText,
                UnitPriceText = item.UnitPrice.ToString("C", culture),
                TaxText = item.TaxRate.ToString("0.##", culture) + "%",
                GrossText = item.Gross.ToString("C", culture)
            });
        }

        // The caller gets the finished document with HTML, layout values and item lines all set.
        return document;
    }
}
