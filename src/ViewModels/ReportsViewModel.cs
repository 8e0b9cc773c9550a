/*
 * Binds a report date range and export folder, loads a summary for that range from the shared data
 * service, and exports the same range as CSV, showing the export call's returned text in the
 * status message.
 */
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class ReportsViewModel : ModuleViewModelBase
{
    /// <summary>
    /// Starts at day one of the current month, so the default range covers this month up to today.
    /// </summary>
    private DateTime _fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _toDate = DateTime.Today;
    private ReportSummary _summary = new();
    private string _exportFolder = AppPaths.BackupDirectory;

    public ReportsViewModel(HotelDataService dataService) : base(dataService)
    {
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // The status message is set only after the export call has returned.
        ExportCsvCommand = new AsyncRelayCommand(async () => { await RunAsync(async () => { StatusMessage = "CSV exportiert: " + await DataService.ExportReportCsvAsync(FromDate, ToDate, ExportFolder); }); });
    }

    public DateTime FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value); }

    public DateTime ToDate { get => _toDate; set => SetProperty(ref _toDate, value); }

    public ReportSummary Summary { get => _summary; set => SetProperty(ref _summary, value); }

    public string ExportFolder { get => _exportFolder; set => SetProperty(ref _exportFolder, value); }

    public ICommand RefreshCommand { get; }

    public ICommand ExportCsvCommand { get; }

    public override async Task LoadAsync()
    {
        // Reads FromDate and ToDate at call time, so changed dates apply on the next refresh.
        Summary = await DataService.GetReportSummaryAsync(FromDate, ToDate);
    }
}
