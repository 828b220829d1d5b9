using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;
using Pelretia.Telemetry.Views;

namespace Pelretia.Telemetry;

/// <summary>
/// Composes the services and the shell, opens the main window and the in-game overlay, and handles
/// the start arguments the Settings page relaunches the program with.
/// </summary>
public partial class App : Application
{
    // Faults on the UI thread are logged and survived this many times; after that the program ends.
    private const int MaximumRecoveredCrashes = 3;
    private string _dataDirectory = string.Empty;
    private int _recoveredCrashes;
    private object? _loggedException;
    private ShellViewModel? _shell;
    private OverlayController? _overlay;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelretia.Telemetry");
        if (e.Args.Contains("--uninstall"))
        {
            Uninstall();
            return;
        }

        Directory.CreateDirectory(_dataDirectory);
        // Software rendering keeps the window stable next to the game's full-screen graphics; the
        // diagnostics page reports it as active.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrashLog(args.ExceptionObject);

        var settings = new AppSettingsStore(DataFile("settings.json"));
        var api = new DesktopApiClient(settings, new AuthSessionStore(new SecureTokenStore(DataFile("session.bin"))));
        var companyContext = new CompanyContext();
        var games = new GameDetectionService();
        var outbox = new OfflineEventStore(DataFile("outbox.db"));
        var telemetry = new TelemetryCoordinator(
            settings, api, outbox, new DeviceCredentialStore(new SecureTokenStore(DataFile("device.bin"))), companyContext, _dataDirectory);
        var plugins = new ScsPluginInstallationService();
        var updates = new UpdateService(api, _dataDirectory);
        var diagnostics = new SystemDiagnosticsService(api, settings, outbox, games, plugins, telemetry, updates, _dataDirectory);
        var garageSync = new ScsGarageSyncService(api, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // The diagnostics page promises that outdated plugins are repaired at the next client start;
        // it runs before the Settings page scans them.
        plugins.RepairOutdated();
        _shell = new ShellViewModel(
            api, settings, companyContext, games, outbox, new AutostartService(), telemetry, plugins, updates, diagnostics, garageSync);
        MainWindow = new MainWindow(_shell);
        MainWindow.Show();
        _overlay = new OverlayController(settings, telemetry, api, companyContext);
        await _shell.InitializeAsync();
        // Started after the session and the companies are loaded, so a job already running in the
        // game is recorded for the signed-in driver and the selected company.
        telemetry.Start();
        // Right after an update the check is skipped, so a release the installer did not apply
        // cannot restart the program in a loop.
        if (!e.Args.Contains("--updated") && await _shell.Settings.TryInstallAutomaticUpdateAsync(["--updated"]))
            Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _overlay?.Dispose();
        _shell?.Dispose();
        base.OnExit(e);
    }

    private string DataFile(string name) => Path.Combine(_dataDirectory, name);

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog(e.Exception);
        // A fault before the main window exists ends the program instead of leaving it running
        // without a window.
        e.Handled = MainWindow is not null && ++_recoveredCrashes <= MaximumRecoveredCrashes;
    }

    private void WriteCrashLog(object exception)
    {
        // A UI fault that is not survived reaches the domain handler too; it is logged once.
        if (ReferenceEquals(Interlocked.Exchange(ref _loggedException, exception), exception)) return;
        try
        {
            File.AppendAllText(
                DataFile("last-crash.log"),
                $"{DateTimeOffset.Now:O} · Windows Client {AppInfo.CurrentVersion}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // A crash log that cannot be written must not hide the original fault.
        }
    }

    /// <summary>
    /// Removes what the program set up: its autostart entry and its data folder. The old process
    /// may still be closing its files, so the folder is tried a few times.
    /// </summary>
    private void Uninstall()
    {
        new AutostartService().SetEnabled(false);
        for (var attempt = 1; Directory.Exists(_dataDirectory); attempt++)
        {
            try
            {
                Directory.Delete(_dataDirectory, recursive: true);
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(1000);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show($"Der Datenordner {_dataDirectory} konnte nicht entfernt werden: {exception.Message}", "PELRETIA Dispatch");
                break;
            }
        }

        Shutdown();
    }
}
