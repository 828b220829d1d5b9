/*
 * Turns game telemetry snapshots, upload status and dispatch assignment details into German
 * display strings for an overlay. Update, UpdateStatus and UpdateAssignment each write their own
 * group of properties, and none has to run before another. Warning and AssignmentTitle are built
 * from fields that different methods set, so each method stores its part and then calls
 * RefreshWarning or RefreshAssignmentTitle. The combined text therefore reflects the latest input
 * from every source, whichever method ran last. ApplySettings sets only Scale.
 */
using System.Globalization;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class OverlayViewModel : ObservableObject
{
    /// <summary>
    /// Initial values are placeholder texts shown until the matching update method first runs.
    /// </summary>
    string _status = "ETS2 · AKTIVER AUFTRAG";
    string _cargo = "Keine Ladung";
    string _cargoDetails = "—";
    string _route = "—  →  —";
    string _companies = "Warte auf Auftragsdaten";
    string _remainingDistance = "— km";
    string _remainingTime = "—";
    string _cargoCondition = "—";
    string _payout = "—";
    string _connectionStatus = "SERVER WIRD GEPRÜFT";
    string _connectionColor = "#C89B3C";
    string _speed = "0 km/h";
    string _speedLimit = "—";
    string _nextStep = "Auftrag übernehmen";
    string _deadline = "Keine Frist geladen";
    string _assignmentTitle = "SCS-Auftrag";
    /// <summary>
    /// Null means no dispatch assignment, so the title falls back to the one taken from telemetry.
    /// </summary>
    string? _dispatchAssignmentTitle;
    string _warning = string.Empty;
    /// <summary>
    /// The three warning parts are set by different methods and kept apart so one update never
    /// erases another's warning; RefreshWarning merges them.
    /// </summary>
    string _drivingWarning = string.Empty;
    string _syncWarning = string.Empty;
    string _detectionWarning = string.Empty;
    /// <summary>
    /// Title derived from the job market of the latest snapshot, used whenever no dispatch title is
    /// set.
    /// </summary>
    string _telemetryAssignmentTitle = "SCS-Auftrag";
    double _scale = 1;

    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Cargo { get => _cargo; private set => SetProperty(ref _cargo, value); }
    public string CargoDetails { get => _cargoDetails; private set => SetProperty(ref _cargoDetails, value); }
    public string Route { get => _route; private set => SetProperty(ref _route, value); }
    public string Companies { get => _companies; private set => SetProperty(ref _companies, value); }
    public string RemainingDistance { get => _remainingDistance; private set => SetProperty(ref _remainingDistance, value); }
    public string RemainingTime { get => _remainingTime; private set => SetProperty(ref _remainingTime, value); }
    public string CargoCondition { get => _cargoCondition; private set => SetProperty(ref _cargoCondition, value); }
    public string Payout { get => _payout; private set => SetProperty(ref _payout, value); }
    public string ConnectionStatus { get => _connectionStatus; private set => SetProperty(ref _connectionStatus, value); }
    public string ConnectionColor { get => _connectionColor; private set => SetProperty(ref _connectionColor, value); }
    public string Speed { get => _speed; private set => SetProperty(ref _speed, value); }
    public string SpeedLimit { get => _speedLimit; private set => SetProperty(ref _speedLimit, value); }
    public string NextStep { get => _nextStep; private set => SetProperty(ref _nextStep, value); }
    public string Deadline { get => _deadline; private set => SetProperty(ref _deadline, value); }
    public string AssignmentTitle { get => _assignmentTitle; private set => SetProperty(ref _assignmentTitle, value); }
    public string Warning { get => _warning; private set => SetProperty(ref _warning, value); }
    public double Scale { get => _scale; private set => SetProperty(ref _scale, value); }

    public void ApplySettings(AppSettings settings)
    {
        // The discard arm also catches null and unknown sizes, so "Compact" gives 0.85 and
        // anything unrecognised gives 1.0.
        Scale = settings.OverlaySize switch
        {
            "Compact" => 0.85,
            "Large" => 1.15,
            _ => 1.0
        };
    }

    public void Update(ScsTelemetrySnapshot snapshot)
    {
        var worldOfTrucks = ScsJobMarket.IsWorldOfTrucks(snapshot.JobMarket);
        // A paused game takes precedence over the World of Trucks label.
        Status = snapshot.Paused
            ? snapshot.Game + " · AUFTRAG PAUSIERT"
            : worldOfTrucks
                ? snapshot.Game + " · WORLD OF TRUCKS"
                : snapshot.Game + " · AKTIVER AUFTRAG";
        // Only the telemetry source is stored here; the refresh lets a dispatch title, if present,
        // keep priority.
        _telemetryAssignmentTitle = ScsJobMarket.DisplayName(snapshot.JobMarket);
        RefreshAssignmentTitle();
        Cargo = DisplayOrFallback(snapshot.CargoName, "Unbekannte Ladung");
        CargoDetails = BuildCargoDetails(snapshot);
        Route = DisplayOrFallback(snapshot.SourceCity, "Start") + "  →  " + DisplayOrFallback(snapshot.DestinationCity, "Ziel");
        Companies = DisplayOrFallback(snapshot.SourceCompany, "Abholung") + "  ·  " + DisplayOrFallback(snapshot.DestinationCompany, "Lieferung");
        // A distance of zero or less means navigation has no route yet.
        RemainingDistance = snapshot.NavigationDistanceKm > 0 ? $"{snapshot.NavigationDistanceKm:N0} km" : "Route wird berechnet";
        var eta = RealisticEtaCalculator.Estimate(snapshot);
        RemainingTime = eta is null ? "—" : RealisticEtaCalculator.FormatDurationWindow(eta);
        // CargoDamage is a fraction, so 0.123 is shown as 12.3%, and the clamp keeps out-of-range
        // values within 0 to 100.
        CargoCondition = $"{Math.Clamp(snapshot.CargoDamage * 100, 0, 100):0.0}% Schaden";
        Payout = snapshot.Income > 0 ? snapshot.Income.ToString("N0", CultureInfo.CurrentCulture) + " €" : "—";
        Speed = $"{Math.Max(0, snapshot.SpeedKph):N0} km/h";
        SpeedLimit = snapshot.SpeedLimitKph > 0 ? $"{snapshot.SpeedLimitKph:N0} km/h" : "unbekannt";
        // Zero distance fails the range test, so an uncomputed route still yields "Zum Ziel
        // fahren" rather than the delivery hint.
        NextStep = snapshot.Paused
            ? "Fahrt fortsetzen"
            : snapshot.NavigationDistanceKm is > 0 and <= 3
                ? "Lieferstelle anfahren"
                : "Zum Ziel fahren";
        // Speeding is flagged only with a known limit and more than 5 km/h over it, so 86 at 80
        // warns and 85 does not. It outranks the cargo warning at 5 % damage or more, so only one
        // driving warning shows at a time.
        _drivingWarning = snapshot.SpeedLimitKph > 0 && snapshot.SpeedKph > snapshot.SpeedLimitKph + 5
            ? $"Tempo beachten: {snapshot.SpeedKph:N0} bei {snapshot.SpeedLimitKph:N0} km/h"
            : snapshot.CargoDamage >= 0.05
                ? $"Frachtzustand kritisch: {snapshot.CargoDamage * 100:0.0}% Schaden"
                : string.Empty;
        _detectionWarning = snapshot.DetectionFallbackUsed
            ? "Externer Auftrag über Metadaten erkannt"
            : string.Empty;
        RefreshWarning();
    }

    public void UpdateStatus(TelemetryRuntimeStatus status)
    {
        var localError = status.TelemetryError;
        // LastError counts as a server error only when there is no local telemetry error; a
        // synchronization error always does.
        var serverError = status.SynchronizationError ?? (localError is null ? status.LastError : null);
        // Red for any error, amber while events are pending, green otherwise.
        ConnectionColor = localError is not null || serverError is not null
            ? "#E35D6A"
            : status.PendingEvents > 0 ? "#E7B94D" : "#42D77D";
        // Checked in priority order: local error, server error, upload in progress, pending
        // backlog, then connected, with or without the last upload time.
        ConnectionStatus = localError is not null
            ? "LOKALE TELEMETRIE GESTÖRT"
            : serverError is not null
                ? "UPLOAD GESTÖRT · " + status.PendingEvents + " LOKAL GESPEICHERT"
                : status.IsSynchronizing
                    ? "UPLOAD LÄUFT · " + status.PendingEvents + " WARTEND"
                    : status.PendingEvents > 0
                        ? status.PendingEvents + " WARTEND · AUTOMATISCHE ÜBERTRAGUNG"
                        : status.LastUploadAt is null
                            ? "SERVER VERBUNDEN · LOKAL BEREIT"
                            : "SERVER VERBUNDEN · SYNCHRON " + status.LastUploadAt.Value.ToString("t");
        // The backlog warning needs more than 100 pending events, so exactly 100 yields no
        // warning.
        _syncWarning = localError is not null
            ? "Lokale Telemetrie gestört – Plugin und Spiel prüfen"
            : serverError is not null
                ? "Server-Upload gestört – Daten bleiben lokal gesichert"
                : status.PendingEvents > 100
                    ? $"Upload-Rückstand: {status.PendingEvents} Ereignisse"
                    : string.Empty;
        RefreshWarning();
    }

    public void UpdateAssignment(ActiveContractDetails? assignment)
    {
        // A null assignment clears the dispatch title so the telemetry title shows again.
        _dispatchAssignmentTitle = assignment?.Contract.Title;
        RefreshAssignmentTitle();
        // The due time is converted to local time and shown in the culture's short date and time
        // pattern "g".
        Deadline = assignment is null
            ? "Keine Dispositionsfrist"
            : assignment.Contract.DueAt.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Weight is shown only when positive, and the trailer name is appended only when it is not
    /// blank.
    /// </summary>
    static string BuildCargoDetails(ScsTelemetrySnapshot snapshot)
    {
        var weight = snapshot.CargoWeightKg > 0
            ? snapshot.CargoWeightKg.ToString("N0", CultureInfo.CurrentCulture) + " kg"
            : "Gewicht unbekannt";
        return string.IsNullOrWhiteSpace(snapshot.TrailerName)
            ? weight
            : weight + " · " + snapshot.TrailerName;
    }

    /// <summary>
    /// Blank or whitespace-only values also get the fallback.
    /// </summary>
    static string DisplayOrFallback(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Empty parts are dropped and the rest joined in fixed order (driving, detection, sync),
    /// giving an empty Warning when none is set.
    /// </summary>
    void RefreshWarning()
        => Warning = string.Join(
            " · ",
            new[] { _drivingWarning, _detectionWarning, _syncWarning }
                .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// A dispatch assignment title always wins over the telemetry-derived one.
    /// </summary>
    void RefreshAssignmentTitle()
        => AssignmentTitle = _dispatchAssignmentTitle ?? _telemetryAssignmentTitle;
}
