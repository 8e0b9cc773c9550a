using System.Windows;
using System.Windows.Controls;
using System.IO;
using RoomPilot.Models;
using System.Diagnostics;
using System;
using System.Windows.Media.Effects;

namespace RoomPilot.Views;

public partial class InvoicePreviewWindow : Window
{
    public InvoicePreviewWindow(InvoicePreviewDocument document, string title)
    {
        // Document and PreviewTitle are set before InitializeComponent so XAML bindings see them
        // on first load.
        Document = document;
        PreviewTitle = title;
        Title = title;
        InitializeComponent();
        DataContext = this;
    }

    public InvoicePreviewDocument Document { get; }

    public string PreviewTitle { get; }

    /// <summary>
    /// Never null, so bindings and the existence check get an empty string instead.
    /// </summary>
    public string FilePath => Document.FilePath ?? string.Empty;

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                // PrintVisual prints the canvas as laid out on screen; the invoice number becomes
                // the print job's description in the queue.
                dialog.PrintVisual(InvoicePageCanvas, Document.InvoiceNumber);
            }
        }
        catch (Exception ex)
        {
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

        // UseShellExecute is required so the default program for .html opens the file; without it,
        // .NET tries to run the HTML file as an executable and fails.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FilePath) { UseShellExecute = true });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
