/*
 * Handles billing and reporting for the hotel data service: payments, invoices and their lines,
 * HTML export and preview of invoices, and the period report with its CSV export. Each method here
 * opens its own connection, so the calls share no connection. An invoice is created from a
 * booking, and ReplaceInvoiceLinesAsync then derives its lines, totals and status from that
 * booking; UpdateInvoiceFromBookingAsync repeats this later. Export and preview both read the
 * invoice, its lines and the settings, and the same template fields decide what each one shows.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    public async Task<List<Payment>> GetPaymentsAsync(int? bookingId)
    {
        var payments = new List<Payment>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Cancelled payments are always left out. A null bookingId makes the first test true for
        // every row, so all payments come back; otherwise only that booking's payments do. Rows
        // are ordered by payment date, then by id.
        command.CommandText = "SELECT * FROM payments WHERE is_cancelled = 0 AND ($booking_id IS NULL OR booking_id = $booking_id) ORDER BY payment_date, id";
        Add(command, "$booking_id", bookingId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            payments.Add(new Payment
            {
                Id = ReadInt(reader, "id"),
                BookingId = ReadInt(reader, "booking_id"),
                Amount = ReadDecimal(reader, "amount"),
                PaymentMethod = ReadEnum<PaymentMethod>(reader, "payment_method"),
                PaymentDate = ReadDate(reader, "payment_date") ?? default,
                Reference = ReadText(reader, "reference"),
                Notes = ReadText(reader, "notes"),
                CreatedAt = ReadDate(reader, "created_at") ?? default
            });
        }

        return payments;
    }

    public async Task AddPaymentAsync(Payment payment)
    {
        await using var connection = await OpenConnectionAsync();
        // The value ExecuteAsync returns is stored as the payment's Id, so afterwards the caller's
        // object holds the new key.
        payment.Id = await ExecuteAsync(connection, """
INSERT INTO payments(booking_id, amount, payment_method, payment_date, reference, notes, created_at)
VALUES($booking_id, $amount, $method, $date, $reference, $notes, $now)
""", PaymentValues(payment));
    }

    public async Task UpdatePaymentAsync(Payment payment)
    {
        await using var connection = await OpenConnectionAsync();
        // Only amount, method, date, reference and notes are written, matched by payment.Id. The
        // booking and the creation time stay unchanged.
        await ExecuteAsync(connection, """
UPDATE payments SET amount = $amount, payment_method = $method, payment_date = $date, reference = $reference, notes = $notes
WHERE id = $id
""", PaymentValues(payment));
    }

    /// <summary>
    /// Payments are only marked, never deleted, so a removed payment stays traceable.
    /// </summary>
    public async Task CancelPaymentAsync(int paymentId)
    {
        await using var connection = await OpenConnectionAsync();
        // A cancelled payment drops out of GetPaymentsAsync and out of PaymentsReceived in the
        // report, because both filter on is_cancelled = 0.
        await ExecuteAsync(connection, "UPDATE payments SET is_cancelled = 1 WHERE id = $id", ("$id", paymentId));
    }

    /// <summary>
    /// A null id lists every invoice, newest invoice date first.
    /// </summary>
    public Task<List<Invoice>> GetInvoicesAsync() => QueryInvoicesAsync(null);

    public async Task<Invoice> CreateInvoiceAsync(int bookingId)
    {
        // A missing booking fails before anything is written. A missing guest is allowed and gives
        // an empty address.
        var booking = await GetBookingAsync(bookingId) ?? throw new InvalidOperationException("Die Buchung wurde nicht gefunden.");
        var guest = await GetGuestAsync(booking.GuestId);
        // The prefix is the invoice_prefix setting (R if unset), then the four-digit current year,
        // then a dash. It is passed to NextNumberAsync to form the number.
        var prefix = GetSetting(await GetSettingsAsync(), "invoice_prefix", "R") + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) + "-";
        int invoiceId;
        await using (var connection = await OpenConnectionAsync())
        {
            // The header is inserted with status Open and no amounts. ReplaceInvoiceLinesAsync
            // then writes the lines, totals and final status on a separate connection.
            invoiceId = await ExecuteAsync(connection, """
INSERT INTO invoices(invoice_number, booking_id, invoice_date, guest_name, guest_address, status, created_at, updated_at)
VALUES($number, $booking_id, $date, $guest_name, $guest_address, $status, $now, $now)
""", ("$number", await NextNumberAsync(connection, "invoices", "invoice_number", prefix)), ("$booking_id", bookingId),
                ("$date", DateText(DateTime.Today)), ("$guest_name", booking.GuestName),
                ("$guest_address", guest is null ? string.Empty : JoinAddressLines($"{guest.Street}\n{guest.PostalCode} {guest.City}\n{guest.Country}")),
                ("$status", InvoiceStatus.Open), ("$now", InstantText(DateTime.Now)));
        }

        await ReplaceInvoiceLinesAsync(invoiceId, booking);
        // Reloads the invoice so the returned object carries the totals and status just computed.
        return await GetInvoiceAsync(invoiceId);
    }

    public async Task SaveInvoiceAsync(Invoice invoice)
    {
        await using var connection = await OpenConnectionAsync();
        // Writes only header fields; amounts and lines are untouched. A status set here is
        // replaced by the next UpdateInvoiceFromBookingAsync unless it is Cancelled.
        await ExecuteAsync(connection, """
UPDATE invoices SET invoice_date = $date, guest_name = $guest_name, guest_address = $guest_address, status = $status, notes = $notes, updated_at = $now
WHERE id = $id
""", ("$id", invoice.Id), ("$date", DateText(invoice.InvoiceDate)), ("$guest_name", invoice.GuestName), ("$guest_address", invoice.GuestAddress),
            ("$status", invoice.Status), ("$notes", invoice.Notes), ("$now", InstantText(DateTime.Now)));
    }

    /// <summary>
    /// Rebuilds the lines from the booking as it is now, so prices, nights or services changed
    /// since creation replace the old lines.
    /// </summary>
    public async Task UpdateInvoiceFromBookingAsync(int invoiceId)
    {
        var invoice = await GetInvoiceAsync(invoiceId);
        var booking = await GetBookingAsync(invoice.BookingId) ?? throw new InvalidOperationException("Die Buchung wurde nicht gefunden.");
        await ReplaceInvoiceLinesAsync(invoiceId, booking);
    }

    public async Task CancelInvoiceAsync(int invoiceId)
    {
        await using var connection = await OpenConnectionAsync();
        // Only the status changes; lines and totals stay, and later rebuilds keep the Cancelled
        // status.
        await ExecuteAsync(connection, "UPDATE invoices SET status = $status, updated_at = $now WHERE id = $id",
            ("$id", invoiceId), ("$status", InvoiceStatus.Cancelled), ("$now", InstantText(DateTime.Now)));
    }

    public async Task<string> ExportInvoiceHtmlAsync(int invoiceId, string templateName)
    {
        var invoice = await GetInvoiceAsync(invoiceId);
        var html = BuildInvoiceHtml(invoice, await GetInvoiceItemsForExportAsync(invoiceId), await GetSettingsAsync(), templateName);
        // A prefix such as "RE/" must not turn the invoice number into a sub folder.
        var path = Path.Combine(AppPaths.InvoiceDirectory, string.Concat(invoice.InvoiceNumber.Split(Path.GetInvalidFileNameChars())) + ".html");
        // Writes into AppPaths.InvoiceDirectory and overwrites an earlier export of the same
        // invoice number.
        await File.WriteAllTextAsync(path, html);
        return path;
    }

    /// <summary>
    /// Uses the same inputs as the HTML export, so the preview and the file agree on lines,
    /// settings and template.
    /// </summary>
    public async Task<InvoicePreviewDocument> BuildInvoicePreviewDocumentAsync(int invoiceId, string templateName, string filePath)
    {
        var invoice = await GetInvoiceAsync(invoiceId);
        return BuildInvoicePreviewDocument(invoice, await GetInvoiceItemsForExportAsync(invoiceId), await GetSettingsAsync(), templateName, filePath);
    }

    /// <summary>
    /// The range is inclusive of both dates. Room-charged restaurant orders count once, as restaurant
    /// revenue, not again through their copies in booking_services.
    /// </summary>
    public async Task<ReportSummary> GetReportSummaryAsync(DateTime from, DateTime to)
    {
        // start is the first day at midnight and end is the day after to, so every query tests >=
        // start and < end. Example: a range covering one 31-day month gives days = 31.
        var start = from.Date;
        var end = to.Date.AddDays(1);
        var days = (end - start).Days;
        var bookings = await GetBookingsAsync();
        // Cancelled bookings are dropped from nights, room revenue and BookingCount. No-shows and
        // all other statuses stay in.
        var stays = bookings.Where(b => b.Status != BookingStatus.Cancelled).ToList();
        // Clips each stay to the range and counts the nights that remain, never fewer than 0.
        // Example: a stay from two days before the range end to three days after it counts 2
        // nights; a stay wholly outside the range counts 0.
        int NightsInRange(Booking b) => Math.Max(0, ((b.CheckoutDate.Date < end ? b.CheckoutDate.Date : end) - (b.CheckinDate.Date > start ? b.CheckinDate.Date : start)).Days);
        bool ArrivesInRange(Booking b) => b.CheckinDate.Date >= start && b.CheckinDate.Date < end;
        var nightsSold = stays.Sum(NightsInRange);

        await using var connection = await OpenConnectionAsync();
        // All sums share this connection and one parameter set, and each statement uses only the
        // names it contains. Every sum is rounded to two places.
        async Task<decimal> SumAsync(string sql) => Math.Round(await GetScalarDecimalAsync(connection, sql,
            ("$from", DateText(start)), ("$end", DateText(end)), ("$cancelled", RestaurantOrderStatus.Cancelled), ("$cancelled_booking", BookingStatus.Cancelled)), 2);
        // Occupancy is measured against the rooms active now, not those active during the range.
        var activeRooms = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM rooms WHERE is_active = 1");
        // RoomRevenue is clipped nights times nightly price and is not rounded here; the CSV
        // rounds it when printing. ServiceRevenue skips lines that came from restaurant orders.
        // SumOpenBalances receives every booking, not only those in the range. Occupancy is nights
        // sold over active rooms times days: 62 nights with 10 rooms over 31 days gives 20.0.
        // BookingCount and CancellationCount count arrivals inside the range.
        return new ReportSummary
        {
            FromDate = start,
            ToDate = to.Date,
            RoomRevenue = stays.Sum(b => NightsInRange(b) * b.NightlyPrice),
            // Like their nights, services of cancelled bookings are never charged.
            ServiceRevenue = await SumAsync("""
SELECT SUM(quantity * unit_price) FROM booking_services
WHERE restaurant_order_id IS NULL AND created_at >= $from AND created_at < $end
  AND booking_id NOT IN (SELECT id FROM bookings WHERE status = $cancelled_booking)
"""),
            RestaurantRevenue = await SumAsync("""
SELECT SUM(i.quantity * i.unit_price) FROM restaurant_order_items i JOIN restaurant_orders o ON o.id = i.order_id
WHERE o.status <> $cancelled AND o.created_at >= $from AND o.created_at < $end
"""),
            PaymentsReceived = await SumAsync("SELECT SUM(amount) FROM payments WHERE is_cancelled = 0 AND payment_date >= $from AND payment_date < $end"),
            OpenBalances = SumOpenBalances(bookings),
            NightsSold = nightsSold,
            OccupancyPercent = activeRooms == 0 || days <= 0 ? 0 : Math.Round(nightsSold * 100m / (activeRooms * days), 1),
            BookingCount = stays.Count(ArrivesInRange),
            CancellationCount = bookings.Count(b => b.Status == BookingStatus.Cancelled && ArrivesInRange(b))
        };
    }

    public async Task<string> ExportReportCsvAsync(DateTime from, DateTime to, string folder)
    {
        // Labels are German and numbers use de-DE formatting with comma decimals. The semicolon
        // separator keeps the comma inside amounts from splitting a field.
        var summary = await GetReportSummaryAsync(from, to);
        var culture = CultureInfo.GetCultureInfo("de-DE");
        string Amount(decimal value) => value.ToString("0.00", culture);
        string[] lines =
        [
            "Kennzahl;Wert",
            "Von;" + summary.FromDate.ToString("dd.MM.yyyy", culture),
            "Bis;" + summary.ToDate.ToString("dd.MM.yyyy", culture),
            "Zimmerumsatz;" + Amount(summary.RoomRevenue),
            "Leistungsumsatz;" + Amount(summary.ServiceRevenue),
            "Restaurantumsatz;" + Amount(summary.RestaurantRevenue),
            "Gesamtumsatz;" + Amount(summary.TotalRevenue),
            "Zahlungseingänge;" + Amount(summary.PaymentsReceived),
            "Offene Salden;" + Amount(summary.OpenBalances),
            "Verkaufte Nächte;" + summary.NightsSold.ToString(culture),
            "Auslastung %;" + summary.OccupancyPercent.ToString("0.0", culture),
            "Buchungen;" + summary.BookingCount.ToString(culture),
            "Stornierungen;" + summary.CancellationCount.ToString(culture)
        ];
        // The folder is created if it is missing. The file name carries both dates, so exporting
        // the same range again overwrites the file.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"roompilot-bericht-{summary.FromDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-{summary.ToDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.csv");
        // With the byte order mark, Excel reads the umlauts in the labels correctly.
        await File.WriteAllLinesAsync(path, lines, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// One parameter set shared by AddPaymentAsync and UpdatePaymentAsync; each statement uses only
    /// the names it contains.
    /// </summary>
    private static (string, object?)[] PaymentValues(Payment payment) =>
    [
        ("$id", payment.Id), ("$booking_id", payment.BookingId), ("$amount", payment.Amount), ("$method", payment.PaymentMethod),
        ("$date", DateText(payment.PaymentDate)), ("$reference", payment.Reference), ("$notes", payment.Notes), ("$now", InstantText(DateTime.Now))
    ];

    /// <summary>
    /// Throws when no invoice has that id, so callers never get null.
    /// </summary>
    private async Task<Invoice> GetInvoiceAsync(int invoiceId)
        => (await QueryInvoicesAsync(invoiceId)).FirstOrDefault() ?? throw new InvalidOperationException("Die Rechnung wurde nicht gefunden.");

    private async Task<List<Invoice>> QueryInvoicesAsync(int? invoiceId)
    {
        var invoices = new List<Invoice>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Uses the same null test as GetPaymentsAsync: a null id returns every invoice, sorted by
        // newest invoice date, then highest id.
        command.CommandText = "SELECT * FROM invoices WHERE $id IS NULL OR id = $id ORDER BY invoice_date DESC, id DESC";
        Add(command, "$id", invoiceId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            invoices.Add(new Invoice
            {
                Id = ReadInt(reader, "id"),
                InvoiceNumber = ReadText(reader, "invoice_number"),
                BookingId = ReadInt(reader, "booking_id"),
                InvoiceDate = ReadDate(reader, "invoice_date") ?? default,
                GuestName = ReadText(reader, "guest_name"),
                GuestAddress = ReadText(reader, "guest_address"),
                NetAmount = ReadDecimal(reader, "net_amount"),
                TaxAmount = ReadDecimal(reader, "tax_amount"),
                GrossAmount = ReadDecimal(reader, "gross_amount"),
                Status = ReadEnum<InvoiceStatus>(reader, "status"),
                Notes = ReadText(reader, "notes"),
                CreatedAt = ReadDate(reader, "created_at") ?? default
            });
        }

        return invoices;
    }

    /// <summary>
    /// Rebuilds the invoice's lines and totals from the booking as it is now: one line for the
    /// nights at room_tax_rate, one per booking service at its own rate. Prices are gross, so net
    /// is taken out of each line's gross. A cancelled invoice keeps its status.
    /// </summary>
    private async Task ReplaceInvoiceLinesAsync(int invoiceId, Booking booking)
    {
        // A comma is turned into a point before parsing, so both 7,5 and 7.5 give 7.5; text that
        // still fails to parse gives 7.
        var roomTaxText = GetSetting(await GetSettingsAsync(), "room_tax_rate", "7").Replace(',', '.');
        var roomTaxRate = decimal.TryParse(roomTaxText, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : 7m;
        // The quantity is the booking's Nights, so a zero-night booking still gets a nights line
        // with amount 0.
        var lines = new List<(string Description, decimal Quantity, decimal UnitPrice, decimal TaxRate)>
        {
            ($"Übernachtung Zimmer {booking.RoomNumber} ({booking.Nights} Nächte)", booking.Nights, booking.NightlyPrice, roomTaxRate)
        };
        // Each booking service becomes a line with its own name, quantity, price and tax rate.
        lines.AddRange((await GetBookingServicesAsync(booking.Id)).Select(service => (service.Name, service.Quantity, service.UnitPrice, service.TaxRate)));
        // Overpaid counts as Paid; RefundOpen and Open both give Open.
        var status = booking.PaymentStatus switch
        {
            PaymentStatus.Paid or PaymentStatus.Overpaid => InvoiceStatus.Paid,
            PaymentStatus.PartiallyPaid => InvoiceStatus.PartiallyPaid,
            _ => InvoiceStatus.Open
        };

        await using var connection = await OpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();
        // Old lines are removed first, so repeated rebuilds never stack duplicates.
        await ExecuteAsync(connection, "DELETE FROM invoice_items WHERE invoice_id = $id", ("$id", invoiceId));
        decimal net = 0, tax = 0, gross = 0;
        foreach (var (description, quantity, unitPrice, taxRate) in lines)
        {
            // Each line is rounded once at gross, net is taken out of that gross at the line's
            // rate, and tax is the rest. Net plus tax therefore equals gross on every line and in
            // the totals. Example: 107.00 at 7% gives net 100.00 and tax 7.00; 10.00 at 19% gives
            // net 8.40 and tax 1.60.
            var lineGross = Math.Round(quantity * unitPrice, 2);
            var lineNet = Math.Round(lineGross / (1 + taxRate / 100), 2);
            await ExecuteAsync(connection, """
INSERT INTO invoice_items(invoice_id, description, quantity, unit_price, tax_rate, net_amount, tax_amount, gross_amount)
VALUES($id, $description, $quantity, $unit_price, $tax_rate, $net, $tax, $gross)
""", ("$id", invoiceId), ("$description", description), ("$quantity", quantity), ("$unit_price", unitPrice), ("$tax_rate", taxRate),
                ("$net", lineNet), ("$tax", lineGross - lineNet), ("$gross", lineGross));
            (net, tax, gross) = (net + lineNet, tax + lineGross - lineNet, gross + lineGross);
        }

        await ExecuteAsync(connection, """
UPDATE invoices SET net_amount = $net, tax_amount = $tax, gross_amount = $gross,
  status = CASE WHEN status = $cancelled THEN status ELSE $status END, updated_at = $now
WHERE id = $id
""", ("$id", invoiceId), ("$net", net), ("$tax", tax), ("$gross", gross), ("$cancelled", InvoiceStatus.Cancelled), ("$status", status),
            ("$now", InstantText(DateTime.Now)));
        transaction.Commit();
    }

    /// <summary>
    /// The HTML twin of the preview: the same template settings decide which blocks and columns
    /// show, with the same titles and tokens; the layout flows instead of using the positions.
    /// </summary>
    private static string BuildInvoiceHtml(Invoice invoice, List<InvoiceLineData> items, Dictionary<string, string> settings, string templateName)
    {
        // Amounts use the de-DE currency format, for example 1.234,50 €. Quantities drop trailing
        // zeros, so 2.50 prints as 2,5.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        // Value and Show read per-template fields with the given fallback. For a receipt format
        // the fallbacks hide the title, status, item title, table header and recipient address
        // unless the template turns them on.
        string Value(string field, string fallback) => InvoiceTemplateStore.GetTemplateValue(settings, templateName, field, fallback);
        bool Show(string field, bool fallback) => InvoiceTemplateStore.GetTemplateBool(settings, templateName, field, fallback);
        // Every inserted text passes through Encode, which escapes HTML and turns line breaks into
        // <br>, so multi-line addresses keep their lines.
        static string Encode(string text) => WebUtility.HtmlEncode(text).ReplaceLineEndings("<br>");
        string Money(decimal value) => Encode(value.ToString("C", culture));
        var hotelName = GetSetting(settings, "hotel_name", "RoomPilot Pro");
        var hotelEmail = GetSetting(settings, "hotel_email");
        var hotelPhone = GetSetting(settings, "hotel_phone");
        var format = Value("format", InvoiceTemplateStore.FormatA4);
        var page = InvoiceTemplateStore.GetPage(format);
        var receipt = InvoiceTemplateStore.IsReceiptFormat(format);
        var title = receipt ? "QUITTUNG" : "Rechnung";
        var baseFontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, "base_font_size", 14);

        var html = new StringBuilder();
        // Interpolated with the invariant culture so the font size and width print with a decimal
        // point, which CSS requires. The double braces leave the CSS braces literal.
        html.Append(CultureInfo.InvariantCulture, $$"""
<!DOCTYPE html>
<html lang="de"><head><meta charset="utf-8"><title>{{Encode(title)}} {{Encode(invoice.InvoiceNumber)}}</title>
<style>@page { size: {{page.Label}}; margin: 12mm; } body { font-family: "Segoe UI", Arial, sans-serif; font-size: {{baseFontSize}}px; max-width: {{page.Width}}px; margin: 0 auto; }
section { margin-bottom: 1.5em; } table { width: 100%; border-collapse: collapse; } th, td { padding: 4px; text-align: left; } .num { text-align: right; } .totals { width: auto; margin-left: auto; }</style>
</head><body>

""");
        // A logo path that does not exist on disk leaves the logo out without an error.
        var logoPath = InvoiceTemplateStore.GetTemplateValue(settings, templateName, "logo_path", string.Empty, "invoice_logo_path");
        if (Show("show_logo", true) && File.Exists(logoPath))
        {
            // Embedded, so the logo also prints from the web page, which cannot reach local files.
            var type = Path.GetExtension(logoPath).TrimStart('.').ToLowerInvariant() is "jpg" or "jpeg" ? "jpeg" : "png";
            // Any extension other than jpg or jpeg is labelled png.
            html.Append($"<section><img src=\"data:image/{type};base64,{Convert.ToBase64String(File.ReadAllBytes(logoPath))}\" alt=\"Logo\" style=\"max-height: 82px\"></section>\n");
        }

        if (Show("show_sender", true))
        {
            var address = Show("sender_show_address", true) ? ComposeHotelAddress(settings) : "";
            // An empty email or phone is skipped and empty lines are dropped, so a hotel with no
            // contact data shows just its name.
            var contact = Show("sender_show_contact", true) ? string.Join(" · ", new[] { hotelEmail, hotelPhone }.Where(value => !string.IsNullOrWhiteSpace(value))) : "";
            html.Append($"<section class=\"sender\">{string.Join("<br>", new[] { $"<strong>{Encode(hotelName)}</strong>", Encode(address), Encode(contact) }.Where(line => line.Length > 0))}</section>\n");
        }

        if (Show("show_recipient", true))
        {
            html.Append($"<section class=\"recipient\">{Encode(invoice.GuestName)}");
            if (Show("recipient_show_address", !receipt)) html.Append("<br>" + Encode(JoinAddressLines(invoice.GuestAddress)));
            html.Append("</section>\n");
        }

        if (Show("show_meta", true))
        {
            html.Append("<section class=\"meta\">");
            if (Show("meta_show_title", !receipt)) html.Append($"<h1>{Encode(title)}</h1>");
            if (Show("meta_show_number", true)) html.Append($"<div>Nummer: {Encode(invoice.InvoiceNumber)}</div>");
            if (Show("meta_show_date", true)) html.Append($"<div>Datum: {Encode(invoice.InvoiceDate.ToString("dd.MM.yyyy", culture))}</div>");
            if (Show("meta_show_status", !receipt)) html.Append($"<div>Status: {Encode(DisplayNames.For(invoice.Status))}</div>");
            html.Append("</section>\n");
        }

        if (Show("show_items", true))
        {
            // The description column is always visible and the others follow their switches. Every
            // column after the first is right-aligned through the num class.
            var columns = new (bool Visible, string Header, Func<InvoiceLineData, string> Text)[]
            {
                (true, "Beschreibung", item => Encode(item.Description)),
                (Show("items_show_quantity", true), "Menge", item => Encode(item.Quantity.ToString("0.##", culture))),
                (Show("items_show_unit_price", true), "Einzelpreis", item => Money(item.UnitPrice)),
                (Show("items_show_tax", true), "MwSt.", item => Encode(item.TaxRate.ToString("0.##", culture) + "%")),
                (Show("items_show_gross", true), "Betrag", item => Money(item.Gross))
            }.Where(column => column.Visible).ToList();
            html.Append("<section class=\"items\">");
            if (Show("items_show_title", !receipt)) html.Append("<h2>Leistungen</h2>");
            html.Append("<table>");
            if (Show("items_show_header", !receipt)) html.Append("<thead><tr>" + string.Concat(columns.Select((column, index) => $"<th{(index > 0 ? " class=\"num\"" : "")}>{column.Header}</th>")) + "</tr></thead>");
            foreach (var item in items)
            {
                html.Append("<tr>" + string.Concat(columns.Select((column, index) => $"<td{(index > 0 ? " class=\"num\"" : "")}>{column.Text(item)}</td>")) + "</tr>");
            }

            html.Append("</table></section>\n");
        }

        if (Show("show_totals", true))
        {
            html.Append("<section><table class=\"totals\">");
            if (Show("totals_show_net", true)) html.Append($"<tr><td>Netto</td><td class=\"num\">{Money(invoice.NetAmount)}</td></tr>");
            if (Show("totals_show_tax", true)) html.Append($"<tr><td>MwSt.</td><td class=\"num\">{Money(invoice.TaxAmount)}</td></tr>");
            if (Show("totals_show_gross", true)) html.Append($"<tr><th>Gesamtbetrag</th><th class=\"num\">{Money(invoice.GrossAmount)}</th></tr>");
            html.Append("</table></section>\n");
        }

        // Only the first custom text has a default text, and it shows unless switched off. The
        // other two stay hidden unless enabled. Any text that is blank after token replacement is
        // skipped.
        foreach (var (field, showField, fallbackText, shownByDefault) in new[]
        {
            ("custom_text", "show_custom", "Vielen Dank für Ihr Vertrauen.", true),
            ("custom_text_2", "show_custom_2", "", false),
            ("custom_text_3", "show_custom_3", "", false)
        })
        {
            var text = ApplyInvoiceTokens(Value(field, fallbackText), hotelName, hotelEmail, hotelPhone, invoice);
            if (!Show(showField, shownByDefault) || string.IsNullOrWhiteSpace(text)) continue;
            // Size falls back to the base font size, and bold stays off unless the template sets
            // it.
            var fontSize = InvoiceTemplateStore.GetTemplateDouble(settings, templateName, field + "_font_size", baseFontSize);
            var weight = Show(field + "_bold", false) ? "bold" : "normal";
            html.Append(CultureInfo.InvariantCulture, $"<section style=\"font-size: {fontSize}px; font-weight: {weight}\">{Encode(text)}</section>\n");
        }

        if (Show("show_footer", true))
        {
            // The default footer joins hotel name, email and phone with middle dots; a token for
            // an empty setting becomes empty text.
            var footer = ApplyInvoiceTokens(Value("footer_text", "{HotelName} · {HotelEmail} · {HotelPhone}"), hotelName, hotelEmail, hotelPhone, invoice);
            html.Append($"<footer>{Encode(footer)}</footer>\n");
        }

        html.Append("</body></html>\n");
        return html.ToString();
    }

    /// <summary>
    /// Plain string replacement of seven placeholders. Unknown braces stay as written, and the date
    /// and amount use de-DE format.
    /// </summary>
    private static string ApplyInvoiceTokens(string text, string hotelName, string hotelEmail, string hotelPhone, Invoice invoice)
    {
        var culture = CultureInfo.GetCultureInfo("de-DE");
        return text
            .Replace("{HotelName}", hotelName)
            .Replace("{HotelEmail}", hotelEmail)
            .Replace("{HotelPhone}", hotelPhone)
            .Replace("{InvoiceNumber}", invoice.InvoiceNumber)
            .Replace("{InvoiceDate}", invoice.InvoiceDate.ToString("dd.MM.yyyy", culture))
            .Replace("{GuestName}", invoice.GuestName)
            .Replace("{GrossAmount}", invoice.GrossAmount.ToString("C", culture));
    }

    private static string ComposeHotelAddress(Dictionary<string, string> settings) => JoinAddressLines(GetSetting(settings, "hotel_address"));

    /// <summary>
    /// Gives the preview the same one-part-per-line addresses as the HTML export.
    /// </summary>
    private static void NormalizeInvoiceAddressBlocks(InvoicePreviewDocument document)
    {
        document.InvoicePreviewHotelAddress = JoinAddressLines(document.InvoicePreviewHotelAddress);
        document.GuestAddressText = JoinAddressLines(document.GuestAddressText);
    }

    /// <summary>
    /// One address part a line: "Hauptstr. 1, 12345 Berlin" becomes two lines; blank parts drop out.
    /// </summary>
    private static string JoinAddressLines(string text)
        => string.Join(Environment.NewLine, text.Split([',', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
}
