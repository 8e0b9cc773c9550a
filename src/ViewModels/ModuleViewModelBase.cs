/*
 * Shared base for page view models. It holds the data service and exposes error and status text
 * for binding. RunAsync wraps an operation so that any exception becomes ErrorMessage instead of
 * propagating. When RequireFullVersionAsync is awaited inside a RunAsync action, its exception
 * stops the remaining steps and its message stays visible.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.Views;

namespace RoomPilot.ViewModels;

public abstract class ModuleViewModelBase : ObservableObject, ILoadableViewModel
{
    private string? _errorMessage;
    private string? _statusMessage;

    protected ModuleViewModelBase(HotelDataService dataService)
    {
        DataService = dataService;
    }

    protected HotelDataService DataService { get; }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Does nothing by default. MainViewModel awaits it after each navigation.
    /// </summary>
    public virtual Task LoadAsync() => Task.CompletedTask;

    /// <summary>
    /// Clears both messages first so old text does not linger. The success message is set only if
    /// the action completes and the message is not blank. On any exception, only ErrorMessage is
    /// set.
    /// </summary>
    protected async Task RunAsync(Func<Task> action, string? successMessage = null)
    {
        try
        {
            ErrorMessage = null;
            StatusMessage = null;
            await action();
            if (!string.IsNullOrWhiteSpace(successMessage))
            {
                StatusMessage = successMessage;
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Keeps the same collection instance so existing bindings stay attached. It clears the
    /// collection, then adds each item one at a time.
    /// </summary>
    protected static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// Opens a new preview window on every call. Its owner is the active window, with no
    /// main-window fallback.
    /// </summary>
    protected static void OpenInvoicePreview(InvoicePreviewDocument document, string title)
    {
        var owner = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive);
        var window = new InvoicePreviewWindow(document, title);
        if (owner != null && owner != window)
        {
            window.Owner = owner;
        }
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Returns quietly when the license is valid. Otherwise it shows the message as ErrorMessage
    /// and in a modal box, then throws so the caller's work stops.
    /// </summary>
    protected async Task RequireFullVersionAsync(string functionName, string blockedAction)
    {
        if (await DataService.HasValidLicenseAsync())
        {
            return;
        }

        var message = "Diese Funktion ist in der Demo-Version deaktiviert. " +
                      $"Für {functionName} ist eine gültige Lizenz der Vollversion erforderlich. " +
                      blockedAction;
        StatusMessage = null;
        ErrorMessage = message;
        MessageBox.Show(message, "Vollversion erforderlich", MessageBoxButton.OK, MessageBoxImage.Warning);
        throw new InvalidOperationException(message);
    }
}
