using System.Windows;
using System.Windows.Threading;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;

namespace Pelretia.Telemetry.Views;

/// <summary>
/// Runs the in-game display: it is shown while the overlay is enabled and the game reports a job,
/// is fed from the telemetry events at the configured refresh rate, and shows the driver's active
/// dispatch contract while a job runs.
/// </summary>
public sealed class OverlayController : IDisposable
{
    private const double ScreenMargin = 16;
    private static readonly TimeSpan AssignmentRefreshInterval = TimeSpan.FromMinutes(1);
    private readonly AppSettingsStore _settings;
    private readonly TelemetryCoordinator _telemetry;
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private readonly OverlayViewModel _overlay = new();
    private readonly OverlayWindow _window;
    private readonly DispatcherTimer _timer = new();
    private AppSettings? _appliedSettings;
    private ScsTelemetrySnapshot? _pendingSnapshot;
    private int _statusChanged = 1;
    private DateTimeOffset? _assignmentLoadedAt;
    private bool _isLoadingAssignment;

    public OverlayController(AppSettingsStore settings, TelemetryCoordinator telemetry, DesktopApiClient api, CompanyContext companyContext)
    {
        (_settings, _telemetry, _api, _companyContext) = (settings, telemetry, api, companyContext);
        _window = new OverlayWindow { DataContext = _overlay };
        _window.SizeChanged += (_, _) => Place();
        _telemetry.SnapshotChanged += OnSnapshotChanged;
        _telemetry.StatusChanged += OnStatusChanged;
        _timer.Tick += OnTick;
        ApplySettings();
        _timer.Start();
    }

    /// <summary>
    /// The window itself is closed by the application's shutdown, before this runs.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _telemetry.SnapshotChanged -= OnSnapshotChanged;
        _telemetry.StatusChanged -= OnStatusChanged;
    }

    // Both events may arrive on the telemetry thread; they only keep the newest state, which the
    // timer applies on the dispatcher at the configured rate.
    private void OnSnapshotChanged(object? sender, TelemetrySnapshotChangedEventArgs e) => _pendingSnapshot = e.Snapshot;

    private void OnStatusChanged(object? sender, EventArgs e) => Interlocked.Exchange(ref _statusChanged, 1);

    private async void OnTick(object? sender, EventArgs e)
    {
        // AppSettingsStore replaces Current on every save and has no change event, so a new
        // instance is how a saved change is noticed.
        if (!ReferenceEquals(_appliedSettings, _settings.Current)) ApplySettings();
        if (Interlocked.Exchange(ref _pendingSnapshot, null) is { } snapshot) _overlay.Update(snapshot);
        if (Interlocked.Exchange(ref _statusChanged, 0) == 1) _overlay.UpdateStatus(_telemetry.Status);

        // CurrentSnapshot turns null when the plugin disconnects, which hides the display too.
        var visible = _settings.Current.OverlayEnabled && _telemetry.CurrentSnapshot is { OnJob: true };
        if (visible && !_window.IsVisible) _window.Show();
        else if (!visible && _window.IsVisible) _window.Hide();

        if (!visible)
        {
            // The next job loads its contract at once.
            if (_assignmentLoadedAt is not null) _overlay.UpdateAssignment(null);
            _assignmentLoadedAt = null;
        }
        else if (!_isLoadingAssignment && !(DateTimeOffset.UtcNow - _assignmentLoadedAt < AssignmentRefreshInterval))
        {
            await LoadAssignmentAsync();
        }
    }

    private async Task LoadAssignmentAsync()
    {
        _isLoadingAssignment = true;
        try
        {
            var company = _companyContext.Selected;
            _overlay.UpdateAssignment(company is null
                ? null
                : await _api.GetAsync<ActiveContractDetails>($"contracts/active?companyId={Uri.EscapeDataString(company.Id)}"));
        }
        catch (DesktopApiException exception) when (exception.StatusCode == 404)
        {
            // No accepted contract: the display falls back to the game's job market title.
            _overlay.UpdateAssignment(null);
        }
        catch (Exception)
        {
            // Offline, signed out or a bad reply: the last known contract stays until the next try.
        }
        finally
        {
            _isLoadingAssignment = false;
            _assignmentLoadedAt = DateTimeOffset.UtcNow;
        }
    }

    private void ApplySettings()
    {
        var settings = _appliedSettings = _settings.Current;
        _overlay.ApplySettings(settings);
        _window.Opacity = settings.OverlayOpacityPercent / 100.0;
        // A DispatcherTimer rejects negative intervals, and the stored rate has no range check.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(50, settings.OverlayRefreshMilliseconds));
        Place();
    }

    /// <summary>
    /// Positions are named by corner ("TopLeft", "TopRight", "BottomLeft", "BottomRight") on the
    /// primary screen's work area; anything else is the top right corner.
    /// </summary>
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        var position = _appliedSettings?.OverlayPosition ?? string.Empty;
        _window.Left = position.EndsWith("Left") ? area.Left + ScreenMargin : area.Right - _window.ActualWidth - ScreenMargin;
        _window.Top = position.StartsWith("Bottom") ? area.Bottom - _window.ActualHeight - ScreenMargin : area.Top + ScreenMargin;
    }
}
