/*
 * Runs a fixed series of health checks on the public API, the local game and plugin setup, the
 * telemetry link and the offline event queue, and packs the results into a zip support bundle
 * together with trimmed, redacted log files. RunAsync adds one DiagnosticCheck per area to a list,
 * builds a German summary from the statuses, and returns a DiagnosticReport that also carries the
 * queue summary. CreateSupportBundleAsync takes such a report, writes it as JSON, then adds a
 * notes text and, when present, the newest update log, the crash log and the game logs. Each log
 * passes through ReadTailAsync and then Redact before it is written, so the archive holds only the
 * tail of each file, with profile paths, key values, e-mail addresses and token-like strings
 * masked.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelretia.Telemetry.Services;

public sealed class SystemDiagnosticsService
{
    private readonly DesktopApiClient _api;
    private readonly AppSettingsStore _settings;
    private readonly OfflineEventStore _outbox;
    private readonly GameDetectionService _games;
    private readonly ScsPluginInstallationService _plugins;
    private readonly TelemetryCoordinator _telemetry;
    private readonly UpdateService _updates;
    /// <summary>
    /// Base folder for local state: RunAsync looks here for active-job.json, and the bundle reads
    /// updates/install-*.log and last-crash.log from it and falls back to it when no desktop folder
    /// exists.
    /// </summary>
    private readonly string _dataDirectory;

    public SystemDiagnosticsService(
        DesktopApiClient api,
        AppSettingsStore settings,
        OfflineEventStore outbox,
        GameDetectionService games,
        ScsPluginInstallationService plugins,
        TelemetryCoordinator telemetry,
        UpdateService updates,
        string dataDirectory)
    {
        _api = api;
        _settings = settings;
        _outbox = outbox;
        _games = games;
        _plugins = plugins;
        _telemetry = telemetry;
        _updates = updates;
        _dataDirectory = dataDirectory;
    }

    /// <summary>
    /// Each remote check sits in its own try block, so a failing endpoint becomes a FEHLER entry
    /// and the later checks still run. Cancellation is excluded from every catch filter and ends
    /// the whole run. The local steps for plugins, game detection and the outbox have no try block,
    /// so an exception from them ends RunAsync.
    /// </summary>
    public async Task<DiagnosticReport> RunAsync(CancellationToken cancellationToken = default)
    {
        var checks = new List<DiagnosticCheck>();
        ApiCompatibilityInfo? apiCompatibility = null;

        try
        {
            // The result is kept outside the try block because the capability check further down
            // uses it. If this call or either ParseVersion throws, the variable stays null and
            // that check is skipped.
            apiCompatibility = await _updates.GetApiCompatibilityAsync(cancellationToken);
            var clientVersion = ParseVersion(AppInfo.CurrentVersion);
            var requiredVersion = ParseVersion(apiCompatibility.MinimumClientVersion);
            // System.Version compares component by component: client 1.10.0 against a minimum of
            // 1.9.2 is compatible, because 10 > 9 in the minor part even though "1.10" sorts
            // before "1.9" as text.
            var compatible = clientVersion >= requiredVersion;
            checks.Add(new DiagnosticCheck(
                "Client / API",
                compatible ? "OK" : "FEHLER",
                compatible
                    ? $"Client {AppInfo.CurrentVersion} · API {apiCompatibility.ApiVersion}"
                    : $"Client {AppInfo.CurrentVersion} ist älter als mindestens {apiCompatibility.MinimumClientVersion}.",
                compatible));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            checks.Add(new DiagnosticCheck("Client / API", "FEHLER", exception.Message, false));
        }

        try
        {
            var dispatch = await _api.GetPublicAsync<DispatchHealthStatus>("health/dispatch", cancellationToken);
            // Any status other than a case-insensitive "ok" gives MIGRATION, which means the
            // server lacks the schema named in RequiredSchema.
            var ready = dispatch.Status.Equals("ok", StringComparison.OrdinalIgnoreCase);
            checks.Add(new DiagnosticCheck(
                "Dispositionsschema",
                ready ? "OK" : "MIGRATION",
                ready
                    ? $"{dispatch.RequiredSchema} · Vorlagen, Audit und Live-Disposition bereit."
                    : $"{dispatch.RequiredSchema} fehlt. SQL-Update vor dem API-Update importieren.",
                ready));
            // The HTTPS entry is added only when the dispatch request succeeded. If that request
            // throws, the report holds the dispatch FEHLER entry and no HTTPS entry.
            checks.Add(new DiagnosticCheck(
                "HTTPS / Reverse Proxy",
                "OK",
                "Die öffentliche API wurde über die konfigurierte HTTPS-Adresse erreicht.",
                true));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            checks.Add(new DiagnosticCheck("Dispositionsschema", "FEHLER", exception.Message, false));
        }

        try
        {
            var ready = await _api.GetPublicAsync<ApiReadyStatus>("health/ready", cancellationToken);
            // A missing "database" or "cache" key is shown as "unbekannt". For the database this
            // also makes the check unhealthy, because health requires the exact value "up".
            var database = ready.Checks.TryGetValue("database", out var databaseStatus) ? databaseStatus : "unbekannt";
            var cache = ready.Checks.TryGetValue("cache", out var cacheStatus) ? cacheStatus : "unbekannt";
            // The cache status appears in the detail text only and never changes the health
            // result.
            var healthy = ready.Status.Equals("ok", StringComparison.OrdinalIgnoreCase)
                && database.Equals("up", StringComparison.OrdinalIgnoreCase);
            checks.Add(new DiagnosticCheck(
                "Server und Datenbank",
                healthy ? "OK" : "FEHLER",
                $"API: {ready.Status} · Datenbank: {database} · Cache: {cache}",
                healthy));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            checks.Add(new DiagnosticCheck("Server und Datenbank", "FEHLER", exception.Message, false));
        }

        var installations = _plugins.Discover();
        var installedCount = installations.Count(installation => installation.Installed);
        var currentCount = installations.Count(installation => installation.IsCurrent);
        // At least one installation must be found and every one of them must be current. Example:
        // 2 found, 2 installed, 1 current gives WARNUNG with "2 installiert, 1 aktuell, 2
        // erkannt". Zero installations also gives WARNUNG, with its own message.
        var pluginHealthy = installations.Count > 0 && currentCount == installations.Count;
        checks.Add(new DiagnosticCheck(
            "SCS-Telemetrie-Plugin",
            pluginHealthy ? "OK" : "WARNUNG",
            installations.Count == 0
                ? "Keine Steam-Installation von ETS2 oder ATS gefunden."
                : pluginHealthy
                    ? $"{currentCount} von {installations.Count} erkannten Installationen "
                        + "sind eingerichtet und aktuell."
                    : $"{installedCount} installiert, {currentCount} aktuell, "
                        + $"{installations.Count} erkannt. Die automatische Reparatur "
                        + "wird beim nächsten Clientstart erneut ausgeführt.",
            pluginHealthy));

        var game = _games.Detect();
        // A game that is not running is normal, so this check is healthy in both branches and only
        // its status text changes.
        checks.Add(new DiagnosticCheck(
            "Spielerkennung",
            game is null ? "BEREIT" : "OK",
            game?.Name ?? "ETS2/ATS läuft momentan nicht – das ist außerhalb einer Fahrt normal.",
            true));

        // The detected game name, or null, decides the branch in BuildTelemetryCheck, so the pipe
        // state and any error matter only while a game runs.
        checks.Add(BuildTelemetryCheck(game?.Name, _telemetry.Status.PipeConnected, _telemetry.TelemetryError));

        // Only the presence of this file changes the wording. The check itself is always OK and
        // healthy.
        var safeJobRestore = File.Exists(Path.Combine(_dataDirectory, "active-job.json"));
        checks.Add(new DiagnosticCheck(
            "Client-Stabilität",
            "OK",
            safeJobRestore
                ? "Software-Grafikmodus und UI-Watchdog aktiv; die laufende Fahrt ist gegen einen Client-Neustart abgesichert."
                : "Software-Grafikmodus, UI-Watchdog und begrenzte automatische Absturz-Wiederherstellung sind aktiv.",
            true));

        // The same summary is passed to the synchronization check and stored in the report, so the
        // two always agree.
        var queue = await _outbox.GetSummaryAsync(cancellationToken);
        checks.Add(BuildSynchronizationCheck(queue, _telemetry.SynchronizationError, DateTimeOffset.UtcNow));

        if (apiCompatibility is not null)
        {
            // All four capability names must appear with exact, case-sensitive matching. If even
            // one is missing, the check gives WARNUNG.
            var monitoring = apiCompatibility.Capabilities.Contains(
                    "portable-telemetry-signatures",
                    StringComparer.Ordinal)
                && apiCompatibility.Capabilities.Contains("diagnostic-health", StringComparer.Ordinal)
                && apiCompatibility.Capabilities.Contains("live-fleet-map", StringComparer.Ordinal)
                && apiCompatibility.Capabilities.Contains("fleet-signal-alerts", StringComparer.Ordinal);
            checks.Add(new DiagnosticCheck(
                "API-Funktionen",
                monitoring ? "OK" : "WARNUNG",
                monitoring
                    ? "Signatur-, Diagnose-, Flottenkarten- und Alarmfunktionen verfügbar."
                    : "Die API meldet nicht alle Funktionen dieser Clientversion.",
                monitoring));
        }

        // Only the literal statuses "FEHLER" and "WARNUNG" are counted. "MIGRATION", "AKTIV" and
        // "BEREIT" never raise the error or hint count, even when their check has IsHealthy false.
        var errors = checks.Count(check => check.Status == "FEHLER");
        var warnings = checks.Count(check => check.Status == "WARNUNG");
        // Errors take precedence: one FEHLER and three WARNUNG entries give "1 Fehler erkannt",
        // and the warnings are not mentioned.
        var summary = errors > 0
            ? $"{errors} Fehler erkannt"
            : warnings > 0
                ? $"{warnings} Hinweis(e), keine kritischen Fehler"
                : "Alle geprüften Komponenten sind betriebsbereit";

        return new DiagnosticReport(
            DateTimeOffset.Now,
            AppInfo.CurrentVersion,
            _settings.Current.ApiBaseUrl,
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            summary,
            checks,
            queue);
    }

    /// <summary>
    /// The branches are checked in a fixed order: no running game, then a reported error, then the
    /// pipe state. So with no game the result is BEREIT even if an error text is set, and an error
    /// outranks a disconnected pipe.
    /// </summary>
    internal static DiagnosticCheck BuildTelemetryCheck(
        string? gameName,
        bool pipeConnected,
        string? telemetryError)
    {
        if (gameName is null)
        {
            return new DiagnosticCheck(
                "Telemetrie",
                "BEREIT",
                "Wartet auf den nächsten Spielstart.",
                true);
        }

        if (telemetryError is not null)
        {
            return new DiagnosticCheck("Telemetrie", "FEHLER", telemetryError, false);
        }

        if (!pipeConnected)
        {
            return new DiagnosticCheck(
                "Telemetrie",
                "WARNUNG",
                $"{gameName} läuft, aber das SCS-Plugin stellt keine Daten bereit. "
                    + "Spiel und TruckersMP vollständig beenden und anschließend neu starten.",
                false);
        }

        return new DiagnosticCheck(
            "Telemetrie",
            "OK",
            "SCS-Datenquelle verbunden.",
            true);
    }

    internal static DiagnosticCheck BuildSynchronizationCheck(
        OfflineQueueSummary queue,
        string? synchronizationError,
        DateTimeOffset now)
    {
        // A queue without a timestamp for its oldest event counts as zero age, so only the
        // 500-event limit can make it stale.
        var oldestAge = queue.OldestEventAt is null ? TimeSpan.Zero : now - queue.OldestEventAt.Value;
        // Stale means 500 or more events, or an oldest event at least one hour old. Example: 12
        // events, the oldest 90 minutes old, gives WARNUNG with IsHealthy false. 12 events 10
        // minutes old with no error give AKTIV and healthy.
        var stale = queue.Count >= 500 || oldestAge >= TimeSpan.FromHours(1);
        // A transmission error replaces every queue detail in the text, but the queue counts still
        // decide staleness.
        var detail = synchronizationError is not null
            ? $"Letzter Übertragungsfehler: {synchronizationError}"
            : queue.Count == 0
                ? "Keine Telemetrieereignisse warten auf Übertragung."
                : queue.OldestEventAt is null
                    ? $"{queue.Count} Ereignisse warten; der Client überträgt sie automatisch."
                    : $"{queue.Count} Ereignisse warten seit {FormatAge(oldestAge)} " +
                        $"(ältestes: {queue.OldestEventAt.Value.LocalDateTime:g}).";

        return new DiagnosticCheck(
            "Synchronisierung",
            stale || synchronizationError is not null ? "WARNUNG" : queue.Count == 0 ? "OK" : "AKTIV",
            detail,
            !stale && synchronizationError is null);
    }

    public async Task<string> CreateSupportBundleAsync(
        DiagnosticReport report,
        CancellationToken cancellationToken = default)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
        {
            desktop = _dataDirectory;
        }

        // The file name has one-second resolution. FileMode.CreateNew throws IOException if a
        // bundle with the same name already exists, instead of overwriting it.
        var filePath = Path.Combine(desktop, $"PELRETIA-Dispatch-Support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        await using var stream = new FileStream(
            filePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous);
        // Using declarations dispose in reverse order, so the archive is disposed first and writes
        // its central directory into the still open stream before the stream closes. leaveOpen
        // keeps the archive from closing the stream itself.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

        await WriteEntryAsync(
            archive,
            "diagnose.json",
            JsonSerializer.Serialize(report, JsonOptions),
            cancellationToken);

        await WriteEntryAsync(
            archive,
            "hinweise.txt",
            """
            PELRETIA Dispatch Supportpaket
            =========================
            Dieses Paket enthält Systemstatus, Versionen und eine Zusammenfassung des
            Offline-Puffers. Zugangstoken, Passwörter und Telemetrie-Nutzdaten werden
            nicht exportiert. Eventuell enthaltene Installations- und Absturzprotokolle
            werden vor dem Export automatisch bereinigt.
            """,
            cancellationToken);

        var updateDirectory = Path.Combine(_dataDirectory, "updates");
        if (Directory.Exists(updateDirectory))
        {
            // When several install logs exist, only the one with the newest last-write time is
            // included.
            var latestLog = Directory
                .EnumerateFiles(updateDirectory, "install-*.log")
                .Select(file => new FileInfo(file))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latestLog is not null)
            {
                // Only the last 200,000 characters are kept, and they are redacted before being
                // written under a different entry name.
                var content = await ReadTailAsync(latestLog.FullName, 200_000, cancellationToken);
                await WriteEntryAsync(archive, "letztes-update-bereinigt.log", Redact(content), cancellationToken);
            }
        }

        var crashReport = Path.Combine(_dataDirectory, "last-crash.log");
        if (File.Exists(crashReport))
        {
            var content = await ReadTailAsync(crashReport, 200_000, cancellationToken);
            await WriteEntryAsync(archive, "letzter-absturz-bereinigt.log", Redact(content), cancellationToken);
        }

        await AddGameLogsAsync(archive, cancellationToken);

        return filePath;
    }

    /// <summary>
    /// Looks for game.log.txt under each game's folder in the user's Documents directory and adds
    /// each file that exists under its own entry. Files that are missing are skipped, and with no
    /// Documents path no game logs are added.
    /// </summary>
    private static async Task AddGameLogsAsync(ZipArchive archive, CancellationToken cancellationToken)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            return;
        }

        var logs = new[]
        {
            (Folder: "Euro Truck Simulator 2", EntryName: "ets2-game-bereinigt.log"),
            (Folder: "American Truck Simulator", EntryName: "ats-game-bereinigt.log")
        };

        foreach (var log in logs)
        {
            var source = Path.Combine(documents, log.Folder, "game.log.txt");
            if (!File.Exists(source))
            {
                continue;
            }

            var content = await ReadTailAsync(source, 250_000, cancellationToken);
            await WriteEntryAsync(archive, log.EntryName, Redact(content), cancellationToken);
        }
    }

    /// <summary>
    /// An unparsable version throws here, and the catch around the compatibility check turns it
    /// into a FEHLER entry that carries this message.
    /// </summary>
    private static Version ParseVersion(string value)
    {
        if (!Version.TryParse(value, out var version))
        {
            throw new InvalidOperationException($"Ungültige Versionsnummer: {value}");
        }

        return version;
    }

    /// <summary>
    /// The largest unit comes first and the remainder follows. Examples: 1 day 5 h 30 min gives "1
    /// Tag(en) und 5 Stunde(n)"; 2 h 15 min gives "2 Stunde(n) und 15 Minute(n)"; 30 seconds gives
    /// "1 Minute(n)" because of the lower bound of 1.
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age.TotalDays >= 1)
        {
            return $"{(int)age.TotalDays} Tag(en) und {age.Hours} Stunde(n)";
        }

        if (age.TotalHours >= 1)
        {
            return $"{(int)age.TotalHours} Stunde(n) und {age.Minutes} Minute(n)";
        }

        return $"{Math.Max(1, age.Minutes)} Minute(n)";
    }

    private static async Task WriteEntryAsync(
        ZipArchive archive,
        string name,
        string content,
        CancellationToken cancellationToken)
    {
        // In Create mode a ZipArchive allows only one open entry stream at a time. Both streams
        // here are disposed when this method returns, so the next entry can be created safely.
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        // UTF-8 without a byte order mark. The writer is disposed before the entry stream, which
        // flushes its buffered text into the entry.
        await using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }

    private static async Task<string> ReadTailAsync(
        string path,
        int maximumCharacters,
        CancellationToken cancellationToken)
    {
        // ReadWrite sharing lets the file be read while its writer, such as the running game, keeps
        // it open.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The whole file is read into memory and trimmed afterwards. Example: a 300,000-character
        // log with a limit of 200,000 keeps characters 100,000 onward, the newest part.
        using var reader = new StreamReader(file);
        var content = await reader.ReadToEndAsync(cancellationToken);
        return content.Length <= maximumCharacters
            ? content
            : content[^maximumCharacters..];
    }

    /// <summary>
    /// The replacements run in order: the user's profile path, matched without regard to case, then
    /// values after password, token, secret or authorization keys, then e-mail addresses, then
    /// three dot-separated base64url-style segments that start with eyJ.
    /// </summary>
    private static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // The key and its separator are kept, and the value runs up to whitespace or a semicolon.
        // Example: "token: abc123;" becomes "token: [REDACTED];".
        text = Regex.Replace(
            text,
            @"(?i)\b(password|token|secret|authorization)\b(\s*[:=]\s*)([^\s;]+)",
            "$1$2[REDACTED]");
        text = Regex.Replace(
            text,
            @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
            "[EMAIL-REDACTED]");
        return Regex.Replace(
            text,
            @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b",
            "[TOKEN-REDACTED]");
    }

    /// <summary>
    /// The web defaults write camelCase property names. Indented output keeps diagnose.json
    /// readable in the bundle.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
