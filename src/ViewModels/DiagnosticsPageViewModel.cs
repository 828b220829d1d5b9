/*
 * Runs the system diagnostics on demand and lists the resulting checks with a summary and a
 * timestamp, and it can write a support bundle from the last report. The report is kept in _report
 * so that the bundle reuses it. If export is used before any run, it runs the diagnostics first
 * and fills the page the same way RefreshAsync does.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class DiagnosticsPageViewModel : PageViewModel
{
    private readonly SystemDiagnosticsService _diagnostics;
    /// <summary>
    /// Last diagnostic run; null until RefreshAsync or an export has run once.
    /// </summary>
    private DiagnosticReport? _report;
    private string? _supportBundlePath;
    private string _summary = "Noch nicht geprüft";
    private string _lastRun = "Noch keine Diagnose";

    public DiagnosticsPageViewModel(SystemDiagnosticsService diagnostics)
        : base("Systemdiagnose", "API, Datenbank, SCS-Plugin und Synchronisierung prüfen")
    {
        _diagnostics = diagnostics;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ExportSupportBundleCommand = new AsyncRelayCommand(ExportSupportBundleAsync);
    }

    public ObservableCollection<DiagnosticCheck> Checks { get; } = [];
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public string LastRun { get => _lastRun; private set => SetProperty(ref _lastRun, value); }
    public string? SupportBundlePath { get => _supportBundlePath; private set => SetProperty(ref _supportBundlePath, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ExportSupportBundleCommand { get; }

    public override Task RefreshAsync()
    {
        return RunAsync(async () =>
        {
            _report = await _diagnostics.RunAsync();
            Checks.Clear();
            foreach (var check in _report.Checks)
            {
                Checks.Add(check);
            }

            Summary = _report.Summary;
            // The g format prints short date and time in the current culture.
            LastRun = $"Geprüft am {_report.CreatedAt:g}";
        });
    }

    private Task ExportSupportBundleAsync()
    {
        return RunAsync(async () =>
        {
            if (_report is null)
            {
                _report = await _diagnostics.RunAsync();
                Checks.Clear();
                foreach (var check in _report.Checks)
                {
                    Checks.Add(check);
                }

                Summary = _report.Summary;
                LastRun = $"Geprüft am {_report.CreatedAt:g}";
            }

            // The bundle is built from the stored report, which may come from an earlier run
            // rather than a fresh one.
            SupportBundlePath = await _diagnostics.CreateSupportBundleAsync(_report);
        });
    }
}
