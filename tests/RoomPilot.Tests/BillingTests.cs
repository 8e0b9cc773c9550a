/*
 * Exercises HotelDataService billing end to end on a fresh TestDatabase: payments and the balance
 * and payment status they drive, invoices built from a booking's stays and services,
 * template-driven HTML export and preview, and the revenue report with its CSV export. Each test
 * books rooms through the TestDatabase helper, then works only through Data, and reads balances
 * back via BalanceAsync. Expected amounts are gross prices with tax included, and formatted text
 * is compared against German culture output.
 */
using System.Globalization;
using System.Net;
using RoomPilot.Models;
using RoomPilot.Services;
using Xunit;

namespace RoomPilot.Tests;

public sealed class BillingTests
{
    /// <summary>
    /// Expected currency strings are built with de-DE so they match the German formatting the
    /// assertions expect, comma decimals and euro sign, whatever culture the test runner uses.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test starts on its own empty
    /// database; the invoice number ending in 0001 relies on that.
    /// </summary>
    private readonly TestDatabase _database = new();

    private HotelDataService Data => _database.Service;

    [Fact]
    public async Task PaymentIsAddedCorrectedAndRemovedWithTheBookingFollowing()
    {
        // Two nights at 100 give the room charge of 200 that all payment assertions count against.
        var booking = await _database.BookAsync("101", DateTime.Today, 2, 100m);

        var payment = new Payment { BookingId = booking.Id, Amount = 50m, PaymentMethod = PaymentMethod.CreditCard, Reference = "TX-1" };
        await Data.AddPaymentAsync(payment);
        // 200 charged minus 50 paid leaves 150 open, which counts as partially paid.
        Assert.Equal((150m, PaymentStatus.PartiallyPaid), await BalanceAsync(booking.Id));

        // The same Payment object is changed and saved again; the update must keep method and
        // reference while the amount becomes 200.
        payment.Amount = 200m;
        await Data.UpdatePaymentAsync(payment);
        var saved = Assert.Single(await Data.GetPaymentsAsync(booking.Id));
        Assert.Equal((200m, PaymentMethod.CreditCard, "TX-1"), (saved.Amount, saved.PaymentMethod, saved.Reference));
        // Paying the full 200 leaves a zero balance and the status Paid.
        Assert.Equal((0m, PaymentStatus.Paid), await BalanceAsync(booking.Id));

        // Cancelling removes the payment from the list and restores the full 200 as open.
        await Data.CancelPaymentAsync(payment.Id);
        Assert.Empty(await Data.GetPaymentsAsync(null));
        Assert.Equal((200m, PaymentStatus.Open), await BalanceAsync(booking.Id));
    }

    [Fact]
    public async Task InvoiceIsCreatedFromBookingUpdatedAfterANewServiceAndCancelled()
    {
        var booking = await _database.BookAsync("101", DateTime.Today, 2, 100m);
        // Two breakfasts at 15 with 19 % tax add 30 gross next to the 200 room charge at 7 %.
        await AddServiceAsync(booking.Id, "Frühstück", 15m, 19m, 2);
        // Paying 100 of the 230 gross is why the invoice starts as partially paid.
        await Data.AddPaymentAsync(new Payment { BookingId = booking.Id, Amount = 100m });

        var invoice = await Data.CreateInvoiceAsync(booking.Id);

        // The number combines R, the current year and a running counter, here the first invoice of
        // a fresh database; guest name and address come from the booking's guest.
        Assert.Equal(($"R{DateTime.Today.Year}-0001", DateTime.Today, "Erika Muster", InvoiceStatus.PartiallyPaid),
            (invoice.InvoiceNumber, invoice.InvoiceDate, invoice.GuestName, invoice.Status));
        Assert.Equal(string.Join(Environment.NewLine, "Hauptstr. 1", "12345 Berlin", "Deutschland"), invoice.GuestAddress);
        // 200 € at 7 % and 30 € at 19 %: net 186,92 + 25,21.
        Assert.Equal((212.13m, 17.87m, 230m), (invoice.NetAmount, invoice.TaxAmount, invoice.GrossAmount));
        // An empty path is passed because no file has been exported yet.
        var preview = await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName, "");
        Assert.Equal(["Übernachtung Zimmer 101 (2 Nächte)", "Frühstück"], preview.InvoiceItems.Select(line => line.Description));
        // The stay line shows the night count as quantity and the nightly rate, not the 200 total,
        // as unit price.
        Assert.Equal(("2", 100m.ToString("C", German), "7%"), (preview.InvoiceItems[0].QuantityText, preview.InvoiceItems[0].UnitPriceText, preview.InvoiceItems[0].TaxText));

        // One parking at 10 gross with 19 % adds net 8,40 and tax 1,60, so after refreshing, the
        // invoice holds 220,53 net, 19,47 tax and 240 gross.
        await AddServiceAsync(booking.Id, "Parken", 10m, 19m, 1);
        await Data.UpdateInvoiceFromBookingAsync(invoice.Id);
        var updated = Assert.Single(await Data.GetInvoicesAsync());
        Assert.Equal((220.53m, 19.47m, 240m), (updated.NetAmount, updated.TaxAmount, updated.GrossAmount));

        await Data.CancelInvoiceAsync(invoice.Id);
        // Refreshing a cancelled invoice must not reopen it; its status stays Cancelled.
        await Data.UpdateInvoiceFromBookingAsync(invoice.Id);
        Assert.Equal(InvoiceStatus.Cancelled, Assert.Single(await Data.GetInvoicesAsync()).Status);
    }

    [Fact]
    public async Task ExportedHtmlAndPreviewFollowTheTemplateSettings()
    {
        var booking = await _database.BookAsync("101", DateTime.Today, 1, 80m);
        var invoice = await Data.CreateInvoiceAsync(booking.Id);
        // The address has a trailing comma, an empty part and a leading space; the checks below
        // expect only the two trimmed, non-empty parts.
        await Data.SaveSettingAsync("hotel_address", "Seeweg 3,\n 54321 Seestadt, ,");
        // Totals are turned off for the default template only; the Quittung template checked later
        // still shows them.
        await Data.SaveSettingAsync(InvoiceTemplateStore.TemplateKey(InvoiceTemplateStore.DefaultTemplateName, "show_totals"), "false");

        var path = await Data.ExportInvoiceHtmlAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName);
        // Passing the exported path makes the preview carry the same HTML as the written file.
        var preview = await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName, path);

        var html = await File.ReadAllTextAsync(path);
        Assert.Equal(Path.Combine(AppPaths.InvoiceDirectory, invoice.InvoiceNumber + ".html"), path);
        Assert.Equal(html, preview.HtmlContent);
        // Decoding first lets the text checks below match umlauts and plain characters however the
        // HTML escapes them.
        html = WebUtility.HtmlDecode(html);
        Assert.Contains("Übernachtung Zimmer 101 (1 Nächte)", html);
        // In the HTML the address parts are joined with a br tag, in the preview text with a
        // newline.
        Assert.Contains("Seeweg 3<br>54321 Seestadt", html);
        Assert.DoesNotContain("Gesamtbetrag", html);
        Assert.Equal(("Rechnung", false, true), (preview.InvoiceTitle, preview.InvoiceShowTotals, preview.InvoiceShowItems));
        Assert.Equal("Seeweg 3" + Environment.NewLine + "54321 Seestadt", preview.InvoicePreviewHotelAddress);

        // Only the format of the Quittung template is saved; its title and visible totals are not
        // set here.
        await Data.SaveSettingAsync(InvoiceTemplateStore.TemplateKey("Quittung", "format"), InvoiceTemplateStore.FormatA6);
        var receipt = await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, "Quittung", path);
        Assert.Equal(("QUITTUNG", true), (receipt.InvoiceTitle, receipt.InvoiceShowTotals));
        Assert.Contains("<title>QUITTUNG", receipt.HtmlContent);
        Assert.Contains("Gesamtbetrag", receipt.HtmlContent);
    }

    [Fact]
    public async Task ReportSummarisesARangeWithStaysAndOneWithout()
    {
        var today = DateTime.Today;
        var booking = await _database.BookAsync("101", today.AddDays(-1), 3, 100m);
        // Room 102 gets a stay and a parking service and is then cancelled, so none of its 80 may
        // reach revenue or open balances; it only raises the cancellation count.
        var cancelled = await _database.BookAsync("102", today, 1, 70m);
        await AddServiceAsync(cancelled.Id, "Parken", 10m, 19m, 1);
        await Data.CancelBookingAsync(cancelled.Id);
        await AddServiceAsync(booking.Id, "Frühstück", 15m, 19m, 2);
        await Data.AddPaymentAsync(new Payment { BookingId = booking.Id, Amount = 100m });
        // A restaurant order paid directly adds 12,50 to restaurant revenue but nothing to any
        // booking balance.
        await Data.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.Restaurant, SettlementType = RestaurantSettlementType.DirectPayment, TableNumber = "5",
            Items = [new RestaurantOrderItem { Name = "Pizza", Quantity = 1, UnitPrice = 12.5m, TaxRate = 19m }]
        });
        // A room-service order charged to the room adds 20 both to restaurant revenue and to
        // booking 101's open balance.
        await Data.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = RestaurantOrderType.RoomService, SettlementType = RestaurantSettlementType.RoomCharge, BookingId = booking.Id,
            Items = [new RestaurantOrderItem { Name = "Wein", Quantity = 2, UnitPrice = 10m, TaxRate = 19m }]
        });

        // The range runs from yesterday to five days ahead, seven days in all, and covers all
        // three nights of booking 101.
        var week = await Data.GetReportSummaryAsync(today.AddDays(-1), today.AddDays(5));
        // Room 300, services 30, restaurant 12,50 plus 20 gives a total of 362,50; only the 100
        // payment counts as received.
        Assert.Equal((300m, 30m, 32.5m, 362.5m, 100m), (week.RoomRevenue, week.ServiceRevenue, week.RestaurantRevenue, week.TotalRevenue, week.PaymentsReceived));
        // 3 nights of 2 rooms × 7 days; 300 + 30 + 20 room charge − 100 paid still open.
        Assert.Equal((250m, 3, 21.4m, 1, 1), (week.OpenBalances, week.NightsSold, week.OccupancyPercent, week.BookingCount, week.CancellationCount));

        // A far-future range has no stays, so revenue, nights and occupancy come out zero, while
        // open balances still show 250 because they do not depend on the range.
        var later = await Data.GetReportSummaryAsync(today.AddDays(100), today.AddDays(106));
        Assert.Equal((0m, 0, 0m, 0, 0, 250m), (later.TotalRevenue, later.NightsSold, later.OccupancyPercent, later.BookingCount, later.CancellationCount, later.OpenBalances));

        // The CSV is semicolon-separated with German decimal commas and is written to the test
        // database's own folder.
        var csv = await File.ReadAllLinesAsync(await Data.ExportReportCsvAsync(today.AddDays(-1), today.AddDays(5), _database.Folder));
        Assert.Equal("Kennzahl;Wert", csv[0]);
        Assert.Contains("Zimmerumsatz;300,00", csv);
        Assert.Contains("Restaurantumsatz;32,50", csv);
        Assert.Contains("Verkaufte Nächte;3", csv);
        Assert.Contains("Auslastung %;21,4", csv);
    }

    // Open, PartiallyPaid and Paid are taken by the payment test above.
    [Theory]
    [InlineData(250, false, -50, PaymentStatus.Overpaid)]
    [InlineData(50, true, -50, PaymentStatus.RefundOpen)]
    public async Task PaymentStatusFollowsThePaidAmount(int paid, bool cancelBooking, int balance, PaymentStatus expected)
    {
        // The charge is again 200, so paying 250 leaves minus 50, overpaid; paying 50 on a
        // cancelled booking leaves minus 50 to refund.
        var booking = await _database.BookAsync("101", DateTime.Today, 2, 100m);
        await Data.AddPaymentAsync(new Payment { BookingId = booking.Id, Amount = paid });

        if (cancelBooking)
        {
            await Data.CancelBookingAsync(booking.Id);
        }

        // The int balance converts implicitly to decimal, so both tuples compare as the same type.
        Assert.Equal((balance, expected), await BalanceAsync(booking.Id));
    }

    [Fact]
    public async Task TokensAreFilledInCustomAndFooterTexts()
    {
        var booking = await _database.BookAsync("101", DateTime.Today, 1, 80m);
        var invoice = await Data.CreateInvoiceAsync(booking.Id);
        // The ampersand checks that the HTML escapes it as an entity while the preview text keeps
        // it raw.
        await Data.SaveSettingAsync("hotel_name", "Hotel Linde & Co");
        await Data.SaveSettingAsync("hotel_email", "info@linde.example");
        await Data.SaveSettingAsync("hotel_phone", "0123 456");
        // Braced tokens are replaced with invoice and hotel data; the date appears as dd.MM.yyyy
        // and the gross amount in German currency format.
        await Data.SaveSettingAsync(InvoiceTemplateStore.TemplateKey(InvoiceTemplateStore.DefaultTemplateName, "custom_text"), "Danke, {GuestName}! {InvoiceNumber} vom {InvoiceDate}");
        await Data.SaveSettingAsync(InvoiceTemplateStore.TemplateKey(InvoiceTemplateStore.DefaultTemplateName, "footer_text"), "{HotelName} · {HotelEmail} · {HotelPhone} · {GrossAmount}");

        var preview = await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName, "");

        Assert.Equal($"Danke, Erika Muster! {invoice.InvoiceNumber} vom {DateTime.Today:dd.MM.yyyy}", preview.InvoiceCustomText);
        Assert.Equal($"Hotel Linde & Co · info@linde.example · 0123 456 · {80m.ToString("C", German)}", preview.InvoiceFooterText);
        Assert.Contains("Hotel Linde &amp; Co", preview.HtmlContent);
        Assert.Contains(preview.InvoiceCustomText, WebUtility.HtmlDecode(preview.HtmlContent));
        Assert.Contains(preview.InvoiceFooterText, WebUtility.HtmlDecode(preview.HtmlContent));
    }

    [Fact]
    public async Task TemplateValuesFallBackToLegacyKeys()
    {
        var booking = await _database.BookAsync("101", DateTime.Today, 1, 80m);
        var invoice = await Data.CreateInvoiceAsync(booking.Id);
        // Only the older key without a template prefix is set, and the preview falls back to it.
        await Data.SaveSettingAsync("invoice_items_left", "50");
        Assert.Equal(50, (await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName, "")).InvoiceItemsLeft);

        // Once the template-specific key exists it takes precedence over the legacy key.
        await Data.SaveSettingAsync(InvoiceTemplateStore.TemplateKey(InvoiceTemplateStore.DefaultTemplateName, "items_left"), "80");
        Assert.Equal(80, (await Data.BuildInvoicePreviewDocumentAsync(invoice.Id, InvoiceTemplateStore.DefaultTemplateName, "")).InvoiceItemsLeft);
    }

    private async Task AddServiceAsync(int bookingId, string name, decimal price, decimal taxRate, decimal quantity)
    {
        // The service is saved first so that it exists before it is attached to the booking with
        // its quantity.
        var service = new ServiceItem { Name = name, Price = price, TaxRate = taxRate };
        await Data.SaveServiceAsync(service);
        await Data.AddBookingServiceAsync(bookingId, service, quantity);
    }

    private async Task<(decimal Balance, PaymentStatus Status)> BalanceAsync(int bookingId)
    {
        // The booking must exist; the null-forgiving operator turns a missing one into a
        // NullReferenceException that fails the test.
        var booking = await Data.GetBookingAsync(bookingId);
        return (booking!.Balance, booking.PaymentStatus);
    }
}
