/*
 * Rebuilds an invoice's layout on a fixed-size canvas from an InvoicePreviewDocument, and lets the
 * user print that canvas, open the invoice's HTML file with the system's default handler, or close
 * the window. The constructor stores the document, then DrawDocument adds one element per enabled
 * block, positioned by the block's stored canvas coordinates. Tables go through AddTable, and
 * every text element, including table cells, goes through AddText. Printing sends the canvas
 * exactly as drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using RoomPilot.Models;
using RoomPilot.Services;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace RoomPilot.Views;

public partial class InvoicePreviewWindow : Window
{
    public InvoicePreviewWindow(InvoicePreviewDocument document, string title)
    {
        Document = document;
        PreviewTitle = title;
        Title = title;
        // InitializeComponent must run before DrawDocument, because it creates InvoicePageCanvas,
        // which DrawDocument fills. DataContext is set last, so bindings in the window's markup
        // can read this window's properties.
        InitializeComponent();
        DrawDocument();
        DataContext = this;
    }

    public InvoicePreviewDocument Document { get; }

    public string PreviewTitle { get; }

    /// <summary>
    /// A missing path becomes an empty string, so the whitespace check in OpenExternalButton_Click
    /// rejects it.
    /// </summary>
    public string FilePath => Document.FilePath ?? string.Empty;

    /// <summary>
    /// Draws every block the template shows at its stored position, with the same texts as the
    /// exported HTML; printing prints this canvas.
    /// </summary>
    private void DrawDocument()
    {
        var d = Document;
        // The base font size also sets vertical spacing between lines of a block. For example,
        // with size 12 the sender's address starts 16.8 units below the hotel name.
        var size = d.InvoiceBaseFontSize;
        InvoicePageCanvas.Width = d.InvoiceCanvasWidth;
        InvoicePageCanvas.Height = d.InvoiceCanvasHeight;
        // A logo file that does not exist is skipped without an error. Path.GetFullPath turns a
        // relative path into an absolute one, because this Uri constructor rejects relative paths.
        if (d.InvoiceShowLogo && File.Exists(d.InvoiceLogoPath))
        {
            var logo = new Image { Source = new BitmapImage(new Uri(Path.GetFullPath(d.InvoiceLogoPath))), Width = d.InvoiceLogoWidth, Height = d.InvoiceLogoHeight };
            Canvas.SetLeft(logo, d.InvoiceLogoLeft);
            Canvas.SetTop(logo, d.InvoiceLogoTop);
            InvoicePageCanvas.Children.Add(logo);
        }
        if (d.InvoiceShowSender)
        {
            AddText(InvoicePageCanvas, d.HotelName, size, true, d.InvoiceSenderLeft, d.InvoiceSenderTop);
            // Lines drops the parts switched off here, so a hidden address or contact leaves no
            // blank line.
            AddText(InvoicePageCanvas, Lines(d.InvoiceSenderShowAddress ? d.InvoicePreviewHotelAddress : null, d.InvoiceSenderShowContact ? d.InvoicePreviewHotelContact : null), size, false, d.InvoiceSenderLeft, d.InvoiceSenderTop + size * 1.4);
        }
        if (d.InvoiceShowRecipient) AddText(InvoicePageCanvas, Lines(d.GuestName, d.InvoiceRecipientShowAddress ? d.GuestAddressText : null), size, false, d.InvoiceRecipientLeft, d.InvoiceRecipientTop);
        if (d.InvoiceShowMeta)
        {
            var top = d.InvoiceMetaTop;
            // The title is drawn at 1.6 times the base size, and the lines below it start 2.4
            // sizes lower. With size 10, the title is 16 high and the number, date and status
            // start 24 below it.
            if (d.InvoiceMetaShowTitle) { AddText(InvoicePageCanvas, d.InvoiceTitle, size * 1.6, true, d.InvoiceMetaLeft, top); top += size * 2.4; }
            AddText(InvoicePageCanvas, Lines(d.InvoiceMetaShowNumber ? $"Nummer: {d.InvoiceNumber}" : null, d.InvoiceMetaShowDate ? $"Datum: {d.InvoiceDateText}" : null, d.InvoiceMetaShowStatus ? $"Status: {d.InvoiceStatusText}" : null), size, false, d.InvoiceMetaLeft, top);
        }
        if (d.InvoiceShowItems)
        {
            var top = d.InvoiceItemsTop;
            // The heading uses 1.2 times the base size, and the table starts 2 sizes below it.
            if (d.InvoiceItemsShowTitle) { AddText(InvoicePageCanvas, "Leistungen", size * 1.2, true, d.InvoiceItemsLeft, top); top += size * 2; }
            // The description column is always kept, and the others depend on template flags. The
            // quantity column uses the compact text whenever the unit-price column is also shown.
            var columns = new (bool Show, string Header, Func<InvoicePreviewLine, string> Text)[]
            {
                (true, "Beschreibung", line => line.Description),
                (d.InvoiceItemsShowQuantity, "Menge", line => d.InvoiceItemsShowUnitPrice ? line.CompactQuantityText : line.QuantityText),
                (d.InvoiceItemsShowUnitPrice, "Einzelpreis", line => line.UnitPriceText),
                (d.InvoiceItemsShowTax, "MwSt.", line => line.TaxText),
                (d.InvoiceItemsShowGross, "Betrag", line => line.GrossText)
            }.Where(column => column.Show).ToList();
            // Item rows are not bold. The header row, if enabled, goes in at index 0 and is marked
            // bold.
            var rows = d.InvoiceItems.Select(line => (columns.Select(column => column.Text(line)).ToArray(), false)).ToList();
            if (d.InvoiceItemsShowHeader) rows.Insert(0, (columns.Select(column => column.Header).ToArray(), true));
            // As wide as the template editor shows the block.
            AddTable(rows, d.InvoiceItemsLeft, top, InvoiceTemplateStore.GetItemsWidth(d.InvoiceCanvasWidth, d.InvoiceItemsLeft));
        }
        if (d.InvoiceShowTotals)
        {
            var rows = new List<(string[], bool)>();
            if (d.InvoiceTotalsShowNet) rows.Add((["Netto", d.NetText], false));
            if (d.InvoiceTotalsShowTax) rows.Add((["MwSt.", d.TaxText], false));
            if (d.InvoiceTotalsShowGross) rows.Add((["Gesamtbetrag", d.GrossText], true));
            // A NaN width lets the grid size itself to its content. Only the gross row is bold.
            AddTable(rows, d.InvoiceTotalsLeft, d.InvoiceTotalsTop, double.NaN);
        }
        // Free texts and footer get the editor's block width, so their wrapping takes effect.
        var contentWidth = InvoiceTemplateStore.GetContentWidth(d.InvoiceCanvasWidth);
        if (d.InvoiceShowCustom) AddText(InvoicePageCanvas, d.InvoiceCustomText, d.InvoiceCustomTextFontSize, d.InvoiceCustomTextBold, d.InvoiceCustomLeft, d.InvoiceCustomTop).Width = contentWidth;
        if (d.InvoiceShowCustom2) AddText(InvoicePageCanvas, d.InvoiceCustomText2, d.InvoiceCustomText2FontSize, d.InvoiceCustomText2Bold, d.InvoiceCustom2Left, d.InvoiceCustom2Top).Width = contentWidth;
        if (d.InvoiceShowCustom3) AddText(InvoicePageCanvas, d.InvoiceCustomText3, d.InvoiceCustomText3FontSize, d.InvoiceCustomText3Bold, d.InvoiceCustom3Left, d.InvoiceCustom3Top).Width = contentWidth;
        if (d.InvoiceShowFooter) AddText(InvoicePageCanvas, d.InvoiceFooterText, size * 0.85, false, d.InvoiceFooterLeft, d.InvoiceFooterTop).Width = contentWidth;
    }

    /// <summary>
    /// Blank and null entries are removed before joining. Lines("A", null, " ", "B") gives "A\nB",
    /// and all-empty input gives an empty string.
    /// </summary>
    private static string Lines(params string?[] lines) => string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));

    /// <summary>
    /// A grid keeps the columns aligned; the first column takes the free width, the others are
    /// right-aligned like the amounts in the HTML.
    /// </summary>
    private void AddTable(List<(string[] Cells, bool Bold)> rows, double left, double top, double width)
    {
        var grid = new Grid { Width = width };
        // The column count is the length of the longest row. DefaultIfEmpty makes an empty row
        // list give zero columns, where Max would throw.
        for (var column = 0; column < rows.Select(row => row.Cells.Length).DefaultIfEmpty().Max(); column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        foreach (var (cells, bold) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each cell goes into the row just added, so the row index is Count - 1.
            for (var column = 0; column < cells.Length; column++)
            {
                // The Canvas.Left and Canvas.Top values AddText sets have no effect inside a Grid.
                // The cell is placed only by Grid.SetRow and Grid.SetColumn.
                var text = AddText(grid, cells[column], Document.InvoiceBaseFontSize, bold, 0, 0);
                // Every column after the first is separated from the one before by 16 units, and
                // every row gets 2 units above and below.
                text.Margin = new Thickness(column == 0 ? 0 : 16, 2, 0, 2);
                text.TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right;
                Grid.SetRow(text, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(text, column);
            }
        }
        Canvas.SetLeft(grid, left);
        Canvas.SetTop(grid, top);
        InvoicePageCanvas.Children.Add(grid);
    }

    private static TextBlock AddText(Panel panel, string text, double fontSize, bool bold, double left, double top)
    {
        // Wrapping only happens when the block gets a limited width, as the free texts and footer
        // do.
        var block = new TextBlock { Text = text, FontSize = fontSize, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        Canvas.SetLeft(block, left);
        Canvas.SetTop(block, top);
        panel.Children.Add(block);
        return block;
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                // The invoice number is passed as the print job's description.
                dialog.PrintVisual(InvoicePageCanvas, Document.InvoiceNumber);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the dialog or from printing is reported in a warning box instead
            // of propagating.
            MessageBox.Show(this, $"Der Druckdialog konnte nicht geöffnet werden:\n{ex.Message}", "Drucken", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenExternalButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
        {
            MessageBox.Show(this, "Die HTML-Datei zu dieser Rechnung wurde nicht gefunden.", "Im Browser öffnen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // UseShellExecute hands the file to the shell, which opens it with the application
        // associated with its file type.
        Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
