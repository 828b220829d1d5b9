/*
 * Backs the settings page. The constructor and RefreshAsync copy the stored AppSettingsStore
 * values into editable fields, and SaveAsync writes them back in one update. The page also scans
 * and repairs the SCS game plugins, checks for an app update, and downloads and launches it with a
 * progress window. It can link or revoke a TruckersMP ID through DesktopApiClient and can start an
 * uninstaller. Two fields tie the commands together: _availableUpdate decides whether
 * InstallUpdateCommand can run, so a check must come first, and _updateCancellation is set only
 * while a download runs and gates CancelUpdateCommand.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class SettingsPageViewModel : PageViewModel
{
    private readonly AppSettingsStore _settings;
    private readonly AutostartService _autostart;
    private readonly ScsPluginInstallationService _plugins;
    private readonly UpdateService _updates;
    private readonly DesktopApiClient _api;
    private readonly GameDetectionService _games;
    private readonly TelemetryCoordinator _telemetry;
    /// <summary>
    /// Editable copies of the stored settings. Changing them updates only this view model; the
    /// store changes only when SaveAsync or ToggleOverlayAsync runs.
    /// </summary>
    private string _apiBaseUrl;
    private bool _startWithWindows;
    private bool _minimizeToTray;
    private bool _desktopNotificationsEnabled;
    private bool _notifyContracts;
    private bool _notifySafetyAlerts;
    private bool _notifyConvoys;
    private bool _notifyCompanyChanges;
    private bool _notificationQuietHoursEnabled;
    private string _notificationQuietHoursStart;
    private string _notificationQuietHoursEnd;
    private string _language;
    private bool _overlayEnabled;
    private string _overlayPosition;
    /// <summary>
    /// Opacity and refresh rate are kept as text so the page can bind them to free text input.
    /// SaveAsync parses them back to integers.
    /// </summary>
    private string _overlayOpacity;
    private string _overlaySize;
    private string _overlayRefreshRate;
    private string? _successMessage;
    private string? _pluginMessage;
    /// <summary>
    /// Start values for the update panel, shown before any check or download has run.
    /// </summary>
    private string _updateStatus = "Noch nicht geprüft";
    private bool _isUpdateDownloading;
    private double _updateProgressPercent;
    private string _updateProgressLabel = "0 %";
    private string _updatePhase = "Update wird vorbereitet";
    private string _updateTargetVersion = AppInfo.CurrentVersion;
    /// <summary>
    /// Non-null only while DownloadUpdateAsync is running. CancelUpdateCommand uses it both to
    /// cancel and to decide whether it can execute.
    /// </summary>
    private CancellationTokenSource? _updateCancellation;
    /// <summary>
    /// Set by CheckUpdateAsync and TryInstallAutomaticUpdateAsync; null means no newer version is
    /// known, which disables InstallUpdateCommand.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    /// <summary>
    /// Holds the open progress window so that ShowUpdateProgressWindow does not open a second one.
    /// It is cleared when the window closes.
    /// </summary>
    private UpdateProgressWindow? _updateProgressWindow;
    private string _truckersMpId = string.Empty;
    private string _truckersMpStatus = "Nicht verknüpft";

    /// <summary>
    /// The 24 whole-hour choices "00:00" through "23:00" for the quiet-hours start and end pickers.
    /// </summary>
    public IReadOnlyList<string> QuietHourOptions { get; } = Enumerable.Range(0, 24)
        .Select(hour => $"{hour:00}:00")
        .ToArray();

    /// <summary>
    /// Rebuilt from scratch by every ScanPlugins call, so bound views see a Clear followed by one
    /// Add per installation.
    /// </summary>
    public ObservableCollection<ScsGameInstallation> ScsGames { get; } = [];

    /// <summary>
    /// Seeds the fields directly rather than through the property setters, so no change
    /// notifications fire during construction. It then creates the commands and runs a first plugin
    /// scan, so ScsGames is filled before the page is first refreshed.
    /// </summary>
    public SettingsPageViewModel(
        AppSettingsStore settings,
        AutostartService autostart,
        ScsPluginInstallationService plugins,
        UpdateService updates,
        DesktopApiClient api,
        GameDetectionService games,
        TelemetryCoordinator telemetry
    )
        : base("Einstellungen", "Server, Benachrichtigungen, Anzeige und Windows-Integration")
    {
        _settings = settings;
        _autostart = autostart;
        _plugins = plugins;
        _updates = updates;
        _api = api;
        _games = games;
        _telemetry = telemetry;
        _apiBaseUrl = settings.Current.ApiBaseUrl;
        _startWithWindows = settings.Current.StartWithWindows;
        _minimizeToTray = settings.Current.MinimizeToTray;
        _desktopNotificationsEnabled = settings.Current.DesktopNotificationsEnabled;
        _notifyContracts = settings.Current.NotifyContracts;
        _notifySafetyAlerts = settings.Current.NotifySafetyAlerts;
        _notifyConvoys = settings.Current.NotifyConvoys;
        _notifyCompanyChanges = settings.Current.NotifyCompanyChanges;
        _notificationQuietHoursEnabled = settings.Current.NotificationQuietHoursEnabled;
        _notificationQuietHoursStart = settings.Current.NotificationQuietHoursStart;
        _notificationQuietHoursEnd = settings.Current.NotificationQuietHoursEnd;
        _language = settings.Current.Language;
        _overlayEnabled = settings.Current.OverlayEnabled;
        _overlayPosition = settings.Current.OverlayPosition;
        // ToString on the stored integers gives the text the user edits; SaveAsync parses it back
        // with int.TryParse.
        _overlayOpacity = settings.Current.OverlayOpacityPercent.ToString();
        _overlaySize = settings.Current.OverlaySize;
        _overlayRefreshRate = settings.Current.OverlayRefreshMilliseconds.ToString();
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        ToggleOverlayCommand = new AsyncRelayCommand(ToggleOverlayAsync);
        ScanPluginsCommand = new RelayCommand<object?>(_ => ScanPlugins());
        InstallPluginCommand = new RelayCommand<ScsGameInstallation?>(InstallPlugin);
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateAsync);
        // Stays disabled until an update check finds a newer version. Callers that change
        // _availableUpdate must call RaiseCanExecuteChanged.
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync, () => _availableUpdate is not null);
        // Cancelling the token makes DownloadUpdateAsync end with OperationCanceledException,
        // which InstallUpdateAsync turns into a status message.
        CancelUpdateCommand = new RelayCommand<object?>(_ => _updateCancellation?.Cancel(), _ =>
            _updateCancellation is not null);
        UninstallCommand = new RelayCommand<object?>(_ => LaunchUninstaller());
        ConnectTruckersMpCommand = new AsyncRelayCommand(ConnectTruckersMpAsync);
        RevokeTruckersMpCommand = new AsyncRelayCommand(RevokeTruckersMpAsync);
        ScanPlugins();
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set => SetProperty(ref _apiBaseUrl, value);
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetProperty(ref _startWithWindows, value);
    }

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set => SetProperty(ref _minimizeToTray, value);
    }

    public bool DesktopNotificationsEnabled
    {
        get => _desktopNotificationsEnabled;
        set => SetProperty(ref _desktopNotificationsEnabled, value);
    }

    public bool NotifyContracts
    {
        get => _notifyContracts;
        set => SetProperty(ref _notifyContracts, value);
    }

    public bool NotifySafetyAlerts
    {
        get => _notifySafetyAlerts;
        set => SetProperty(ref _notifySafetyAlerts, value);
    }

    public bool NotifyConvoys
    {
        get => _notifyConvoys;
        set => SetProperty(ref _notifyConvoys, value);
    }

    public bool NotifyCompanyChanges
    {
        get => _notifyCompanyChanges;
        set => SetProperty(ref _notifyCompanyChanges, value);
    }

    public bool NotificationQuietHoursEnabled
    {
        get => _notificationQuietHoursEnabled;
        set => SetProperty(ref _notificationQuietHoursEnabled, value);
    }

    public string NotificationQuietHoursStart
    {
        get => _notificationQuietHoursStart;
        set => SetProperty(ref _notificationQuietHoursStart, value);
    }

    public string NotificationQuietHoursEnd
    {
        get => _notificationQuietHoursEnd;
        set => SetProperty(ref _notificationQuietHoursEnd, value);
    }

    public string Language
    {
        get => _language;
        set => SetProperty(ref _language, value);
    }

    public bool OverlayEnabled
    {
        get => _overlayEnabled;
        set
        {
            // SetProperty reports whether the value changed; when it did not, the dependent status
            // properties need no notification.
            if (!SetProperty(ref _overlayEnabled, value)) return;

            // The three status properties are computed from OverlayEnabled and have no setters, so
            // their change has to be announced here by hand.
            OnPropertyChanged(nameof(OverlayStatusLabel));
            OnPropertyChanged(nameof(OverlayStatusDetail));
            OnPropertyChanged(nameof(OverlayStatusColor));
        }
    }

    public string OverlayStatusLabel => OverlayEnabled
        ? "Overlay aktiviert"
        : "Overlay deaktiviert";

    public string OverlayStatusDetail => OverlayEnabled
        ? "Das Display erscheint automatisch, sobald Telemetriedaten verfügbar sind."
        : "Das In-Game-Display bleibt vollständig ausgeblendet.";

    public string OverlayStatusColor => OverlayEnabled ? "#42D77D" : "#8D939C";

    public string OverlayPosition
    {
        get => _overlayPosition;
        set => SetProperty(ref _overlayPosition, value);
    }

    public string OverlayOpacity
    {
        get => _overlayOpacity;
        set => SetProperty(ref _overlayOpacity, value);
    }

    public string OverlaySize
    {
        get => _overlaySize;
        set => SetProperty(ref _overlaySize, value);
    }

    public string OverlayRefreshRate
    {
        get => _overlayRefreshRate;
        set => SetProperty(ref _overlayRefreshRate, value);
    }

    public string? SuccessMessage
    {
        get => _successMessage;
        private set => SetProperty(ref _successMessage, value);
    }

    public string? PluginMessage
    {
        get => _pluginMessage;
        private set => SetProperty(ref _pluginMessage, value);
    }

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    public bool IsUpdateDownloading
    {
        get => _isUpdateDownloading;
        private set => SetProperty(ref _isUpdateDownloading, value);
    }

    public double UpdateProgressPercent
    {
        get => _updateProgressPercent;
        private set => SetProperty(ref _updateProgressPercent, value);
    }

    public string UpdateProgressLabel
    {
        get => _updateProgressLabel;
        private set => SetProperty(ref _updateProgressLabel, value);
    }

    public string UpdatePhase
    {
        get => _updatePhase;
        private set => SetProperty(ref _updatePhase, value);
    }

    public string UpdateTargetVersion
    {
        get => _updateTargetVersion;
        private set => SetProperty(ref _updateTargetVersion, value);
    }

    public string TruckersMpId
    {
        get => _truckersMpId;
        set => SetProperty(ref _truckersMpId, value);
    }

    public string TruckersMpStatus
    {
        get => _truckersMpStatus;
        private set => SetProperty(ref _truckersMpStatus, value);
    }

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ToggleOverlayCommand { get; }
    public RelayCommand<object?> ScanPluginsCommand { get; }
    public RelayCommand<ScsGameInstallation?> InstallPluginCommand { get; }
    public AsyncRelayCommand CheckUpdateCommand { get; }
    public AsyncRelayCommand InstallUpdateCommand { get; }
    public RelayCommand<object?> CancelUpdateCommand { get; }
    public RelayCommand<object?> UninstallCommand { get; }
    public AsyncRelayCommand ConnectTruckersMpCommand { get; }
    public AsyncRelayCommand RevokeTruckersMpCommand { get; }

    /// <summary>
    /// Discards any unsaved edits by reloading every field from the store through the setters, so
    /// bound controls update. It then rescans plugins and reloads the TruckersMP link. Only
    /// DesktopApiException is caught while loading that link; any other failure leaves this method.
    /// </summary>
    public override async Task RefreshAsync()
    {
        ApiBaseUrl = _settings.Current.ApiBaseUrl;
        StartWithWindows = _settings.Current.StartWithWindows;
        MinimizeToTray = _settings.Current.MinimizeToTray;
        DesktopNotificationsEnabled = _settings.Current.DesktopNotificationsEnabled;
        NotifyContracts = _settings.Current.NotifyContracts;
        NotifySafetyAlerts = _settings.Current.NotifySafetyAlerts;
        NotifyConvoys = _settings.Current.NotifyConvoys;
        NotifyCompanyChanges = _settings.Current.NotifyCompanyChanges;
        NotificationQuietHoursEnabled = _settings.Current.NotificationQuietHoursEnabled;
        NotificationQuietHoursStart = _settings.Current.NotificationQuietHoursStart;
        NotificationQuietHoursEnd = _settings.Current.NotificationQuietHoursEnd;
        Language = _settings.Current.Language;
        OverlayEnabled = _settings.Current.OverlayEnabled;
        OverlayPosition = _settings.Current.OverlayPosition;
        OverlayOpacity = _settings.Current.OverlayOpacityPercent.ToString();
        OverlaySize = _settings.Current.OverlaySize;
        OverlayRefreshRate = _settings.Current.OverlayRefreshMilliseconds.ToString();
        ScanPlugins();
        await LoadTruckersMpAsync();
    }

    /// <summary>
    /// Runs inside RunAsync. Clearing SuccessMessage first means an earlier success text is not
    /// left on screen if this save fails.
    /// </summary>
    private Task SaveAsync() => RunAsync(async () =>
    {
        SuccessMessage = null;
        // Text that does not parse falls back to fixed values: for example, an opacity of "abc" is
        // saved as 92 and an empty refresh rate as 500. A value that does parse is saved
        // unchanged, with no range check here.
        var opacity = int.TryParse(OverlayOpacity, out var parsedOpacity) ? parsedOpacity : 92;
        var refreshRate = int.TryParse(OverlayRefreshRate, out var parsedRefreshRate)
            ? parsedRefreshRate
            : 500;

        // The record copy keeps any stored setting not listed here and replaces those that are.
        // ApiBaseUrl is saved trimmed, but the field still shows the untrimmed text until the next
        // refresh.
        await _settings.UpdateAsync(current => current with
        {
            ApiBaseUrl = ApiBaseUrl.Trim(),
            StartWithWindows = StartWithWindows,
            MinimizeToTray = MinimizeToTray,
            DesktopNotificationsEnabled = DesktopNotificationsEnabled,
            NotifyContracts = NotifyContracts,
            NotifySafetyAlerts = NotifySafetyAlerts,
            NotifyConvoys = NotifyConvoys,
            NotifyCompanyChanges = NotifyCompanyChanges,
            NotificationQuietHoursEnabled = NotificationQuietHoursEnabled,
            NotificationQuietHoursStart = NotificationQuietHoursStart,
            NotificationQuietHoursEnd = NotificationQuietHoursEnd,
            Language = Language,
            OverlayEnabled = OverlayEnabled,
            OverlayPosition = OverlayPosition,
            OverlayOpacityPercent = opacity,
            OverlaySize = OverlaySize,
            OverlayRefreshMilliseconds = refreshRate
        });
        // Autostart is applied only after the store update has finished; if UpdateAsync throws,
        // autostart stays as it was and no success message appears.
        _autostart.SetEnabled(StartWithWindows);
        SuccessMessage = "Einstellungen gespeichert. Benachrichtigungen und In-Game-Display wurden aktualisiert.";
    });

    /// <summary>
    /// Saves only OverlayEnabled. Other edits on the page stay unsaved in the store, so a later
    /// SaveAsync is still needed for them.
    /// </summary>
    private Task ToggleOverlayAsync() => RunAsync(async () =>
    {
        SuccessMessage = null;
        await _settings.UpdateAsync(current => current with { OverlayEnabled = OverlayEnabled });
        // Reads the flag back from the store so the checkbox shows the value that was actually
        // saved.
        OverlayEnabled = _settings.Current.OverlayEnabled;
        SuccessMessage = OverlayEnabled
            ? "In-Game-Display aktiviert. Es erscheint bei verfügbaren Telemetriedaten automatisch."
            : "In-Game-Display deaktiviert.";
    });

    /// <summary>
    /// Runs synchronously and also reads the running-game and pipe state, so its message reflects
    /// the moment of the scan.
    /// </summary>
    private void ScanPlugins()
    {
        ScsGames.Clear();
        foreach (var installation in _plugins.Discover()) ScsGames.Add(installation);

        // The first matching case wins. No installations found, then any plugin not current, then
        // a detected game with no pipe connection, and otherwise all is well. For example, with
        // one outdated plugin and the game running, the outdated-plugin text is shown.
        PluginMessage = ScsGames.Count == 0
            ? "Keine Steam-Installation von ETS2 oder ATS gefunden."
            : ScsGames.Any(game => !game.IsCurrent)
                ? "Mindestens ein Plugin fehlt oder ist veraltet und kann repariert werden."
                : _games.Detect() is not null && !_telemetry.Status.PipeConnected
                    ? "Das Spiel läuft, aber das Plugin sendet noch keine Daten. ETS2/ATS und TruckersMP vollständig neu starten."
                : "Alle erkannten SCS-Plugins sind installiert und aktuell.";
    }

    /// <summary>
    /// Errors are caught here and shown in ErrorMessage instead of going through RunAsync.
    /// </summary>
    private void InstallPlugin(ScsGameInstallation? installation)
    {
        if (installation is null) return;
        ErrorMessage = null;

        try
        {
            _plugins.Install(installation);
            // The rescan sets its own PluginMessage, which the next statement replaces with a
            // result message for this installation.
            ScanPlugins();
            // A detected running game changes the text, because the plugin only takes effect after
            // that game is restarted.
            PluginMessage = _games.Detect() is null
                ? $"SCS-Telemetrie für {installation.Game} installiert und geprüft."
                : $"SCS-Telemetrie für {installation.Game} repariert. Das laufende Spiel muss jetzt vollständig neu gestartet werden.";
        }
        catch (Exception exception)
        {
            ErrorMessage = $"Plugin-Installation fehlgeschlagen: {exception.Message}";
        }
    }

    /// <summary>
    /// Manifest is read with ! only when IsAvailable is true, so a missing manifest is expected
    /// only when no update exists.
    /// </summary>
    private Task CheckUpdateAsync() => RunAsync(async () =>
    {
        var result = await _updates.CheckAsync();
        _availableUpdate = result.IsAvailable ? result.Manifest : null;
        UpdateStatus = result.IsAvailable
            ? $"Version {result.Manifest!.Version} ist verfügbar."
            : $"PELRETIA Dispatch {result.CurrentVersion} ist aktuell.";
        // Re-evaluates the install button now that _availableUpdate may have changed.
        InstallUpdateCommand.RaiseCanExecuteChanged();
    });

    private Task InstallUpdateAsync() => RunAsync(async () =>
    {
        // Guards against the command running after _availableUpdate was cleared by a later check.
        if (_availableUpdate is null) return;

        try
        {
            // "--updated" is passed as the restart arguments for the downloaded installer. The
            // automatic path passes the caller's arguments instead.
            await DownloadUpdateAsync(_availableUpdate, ["--updated"]);
        }
        catch (OperationCanceledException)
        {
            // A cancelled download only updates the status and keeps the app running. Other
            // exceptions leave this lambda and go to RunAsync.
            UpdateStatus = "Update-Download wurde abgebrochen.";
            return;
        }
        UpdateStatus = "Update wird installiert. PELRETIA Dispatch startet danach neu.";
        // The app shuts down only after DownloadAndLaunchAsync has returned, that is, after the
        // installer has been launched.
        Application.Current.Shutdown();
    });

    /// <summary>
    /// Manages IsBusy itself instead of using RunAsync. It returns true only when the installer was
    /// launched and does not shut the app down; that is left to the caller. Any exception,
    /// cancellation included, gives false and a neutral status, and ErrorMessage is not set.
    /// </summary>
    public async Task<bool> TryInstallAutomaticUpdateAsync(IReadOnlyList<string> restartArguments)
    {
        // If another command is busy, it gives up at once without checking for updates.
        if (IsBusy) return false;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            UpdateStatus = "Suche automatisch nach Updates …";
            var result = await _updates.CheckAsync();
            _availableUpdate = result.IsAvailable ? result.Manifest : null;
            InstallUpdateCommand.RaiseCanExecuteChanged();

            if (!result.IsAvailable)
            {
                UpdateStatus = $"PELRETIA Dispatch {result.CurrentVersion} ist aktuell.";
                return false;
            }

            // On success the progress window stays open, because DownloadUpdateAsync closes it
            // only when the installer did not start.
            await DownloadUpdateAsync(result.Manifest!, restartArguments);
            UpdateStatus = "Update wird installiert. PELRETIA Dispatch startet danach neu.";
            return true;
        }
        catch
        {
            UpdateStatus = "Updateprüfung derzeit nicht möglich – PELRETIA Dispatch läuft normal weiter.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by the manual and automatic update paths. It resets the progress display, opens the
    /// window, and lets any exception from the download pass to the caller after cleanup.
    /// </summary>
    private async Task DownloadUpdateAsync(
        UpdateManifest manifest,
        IReadOnlyList<string> restartArguments)
    {
        // The source is disposed when the method ends, so the finally block must remove it from
        // _updateCancellation before anything can cancel it again.
        using var cancellation = new CancellationTokenSource();
        _updateCancellation = cancellation;
        IsUpdateDownloading = true;
        UpdateProgressPercent = 0;
        UpdateProgressLabel = "0 %";
        UpdatePhase = "Update wird vorbereitet";
        UpdateTargetVersion = manifest.Version;
        // Enables the cancel button now that _updateCancellation is set.
        CancelUpdateCommand.RaiseCanExecuteChanged();
        ShowUpdateProgressWindow();
        // Tells the finally block whether to close the progress window. It becomes true only after
        // DownloadAndLaunchAsync returns normally.
        var installerLaunched = false;

        // A Progress<T> created on the UI thread runs its callback through the
        // SynchronizationContext it captured, so these property updates happen on that thread.
        var progress = new Progress<UpdateDownloadProgress>(update =>
        {
            UpdatePhase = update.Message;
            if (update.Percent is { } percent)
            {
                // When a percent is present, TotalBytes is dereferenced with !.Value, so this branch
                // relies on the progress report giving a total whenever it gives a percent.
                UpdateProgressPercent = percent;
                UpdateProgressLabel =
                    $"{percent} % · {FormatMegabytes(update.BytesReceived)} / {FormatMegabytes(update.TotalBytes!.Value)}";
                UpdateStatus =
                    $"{update.Message}: {percent}% " +
                    $"({FormatMegabytes(update.BytesReceived)} / {FormatMegabytes(update.TotalBytes.Value)})";
            }
            else
            {
                // Without a percent, only the bytes received so far are shown;
                // UpdateProgressPercent keeps its last value.
                UpdateProgressLabel = FormatMegabytes(update.BytesReceived);
                UpdateStatus = $"{update.Message}: {FormatMegabytes(update.BytesReceived)}";
            }
        });

        try
        {
            await _updates.DownloadAndLaunchAsync(manifest, restartArguments, cancellation.Token, progress);
            // Set before the final texts, so even if a later statement throws, the window is not
            // closed.
            installerLaunched = true;
            UpdateProgressPercent = 100;
            UpdateProgressLabel = "100 % · Download und Signatur geprüft";
            UpdatePhase = "Installation wird gestartet";
            UpdateStatus = "Der Windows Installer übernimmt jetzt die Installation.";
        }
        finally
        {
            // Clears the field only if it still points at this download's source, so a newer
            // download's source is not overwritten.
            if (ReferenceEquals(_updateCancellation, cancellation))
                _updateCancellation = null;
            IsUpdateDownloading = false;
            CancelUpdateCommand.RaiseCanExecuteChanged();
            // On failure or cancellation the window is closed. After a successful launch it stays
            // open, showing the final state.
            if (!installerLaunched) CloseUpdateProgressWindow();
        }
    }

    /// <summary>
    /// Uses 1,048,576 bytes per MB with one decimal, using the current culture's separator. For
    /// example, 5,242,880 bytes gives "5.0 MB" and 1,572,864 gives "1.5 MB".
    /// </summary>
    private static string FormatMegabytes(long bytes)
        => $"{bytes / 1_048_576.0:0.0} MB";

    /// <summary>
    /// Does nothing without a WPF application or when a window is already loaded, so repeated
    /// downloads reuse one window.
    /// </summary>
    private void ShowUpdateProgressWindow()
    {
        if (Application.Current is null || _updateProgressWindow?.IsLoaded == true)
            return;

        var window = new UpdateProgressWindow { DataContext = this };
        // The main window becomes the owner only while it is visible.
        if (Application.Current.MainWindow is { IsVisible: true } mainWindow)
            window.Owner = mainWindow;

        // Clears the field only if it still refers to this window, so closing an old window does
        // not drop a newer one.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_updateProgressWindow, window))
                _updateProgressWindow = null;
        };

        _updateProgressWindow = window;
        window.Show();
        window.Activate();
    }

    private void CloseUpdateProgressWindow()
    {
        // The field is cleared before Close, so the Closed handler finds a different reference and
        // leaves it alone.
        var window = _updateProgressWindow;
        _updateProgressWindow = null;
        if (window?.IsLoaded == true)
            window.Close();
    }

    /// <summary>
    /// Shuts the app down only after a process has started. Any failure along the way, including a
    /// missing host path, ends in ErrorMessage instead.
    /// </summary>
    private void LaunchUninstaller()
    {
        ErrorMessage = null;

        try
        {
            var uninstaller = Path.Combine(AppContext.BaseDirectory, "uninstall.exe");
            // If uninstall.exe is not next to the app, the running executable is started again
            // with "--uninstall".
            var uninstallerUsesCurrentHost = !File.Exists(uninstaller);
            var startInfo = new ProcessStartInfo(
                uninstallerUsesCurrentHost
                    ? Environment.ProcessPath ?? throw new InvalidOperationException(
                        "Das Deinstallationsprogramm wurde nicht gefunden.")
                    : uninstaller)
            {
                UseShellExecute = true
            };
            // Only the fallback path passes an argument; uninstall.exe is started with none.
            if (uninstallerUsesCurrentHost)
                startInfo.ArgumentList.Add("--uninstall");

            // Process.Start returns null when no new process was started, which is treated as a
            // failure here.
            if (Process.Start(startInfo) is null)
                throw new InvalidOperationException(
                    "Das Deinstallationsprogramm konnte nicht gestartet werden.");

            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            ErrorMessage = $"Deinstallation konnte nicht gestartet werden: {exception.Message}";
        }
    }

    /// <summary>
    /// Posts the trimmed ID and shows the state the server returns.
    /// </summary>
    private Task ConnectTruckersMpAsync() => RunAsync(async () =>
    {
        var result = await _api.PostAsync<TruckersMpConnection>(
            "truckersmp/connection",
            new { truckersMpId = TruckersMpId.Trim() });
        ApplyTruckersMp(result);
    });

    /// <summary>
    /// After the delete, the ID and status are reset locally without reading a reply; if the delete
    /// throws, they stay as they were.
    /// </summary>
    private Task RevokeTruckersMpAsync() => RunAsync(async () =>
    {
        await _api.DeleteAsync("truckersmp/connection");
        TruckersMpId = string.Empty;
        TruckersMpStatus = "Verknüpfung widerrufen";
    });

    /// <summary>
    /// Used by RefreshAsync. Errors from the API client show their message as the link status
    /// instead of failing the refresh.
    /// </summary>
    private async Task LoadTruckersMpAsync()
    {
        try
        {
            var result = await _api.GetAsync<TruckersMpConnection>("truckersmp/connection");
            ApplyTruckersMp(result);
        }
        catch (DesktopApiException exception)
        {
            TruckersMpStatus = exception.Message;
        }
    }

    /// <summary>
    /// A null ID from the server keeps what the user typed. Any status other than the four known
    /// values, null included, shows "Nicht verknüpft".
    /// </summary>
    private void ApplyTruckersMp(TruckersMpConnection connection)
    {
        TruckersMpId = connection.TruckersMpId ?? TruckersMpId;
        TruckersMpStatus = connection.Status switch
        {
            "PENDING" => "Verknüpfung wird automatisch abgeschlossen",
            "VERIFIED" => "Verifiziert",
            "REJECTED" => "Abgelehnt",
            "REVOKED" => "Widerrufen",
            _ => "Nicht verknüpft"
        };
    }
}
