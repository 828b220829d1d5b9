/*
 * Drives the live-drive page: it listens to a telemetry coordinator's status and snapshot events,
 * moves that work onto the WPF dispatcher, and turns each snapshot into display texts, color codes
 * and a short rolling list of drive events. Event handlers, which may run on any thread, only
 * store the newest snapshot and set a flag, so at most one dispatcher callback per kind is queued
 * and a burst of events collapses into one UI update with the latest data. ApplySnapshot either
 * resets job tracking when there is no active job, or rebuilds route, progress, ETA, vehicle,
 * damage and warning values and then calls CaptureEvents. CaptureEvents compares against the
 * previous-state fields so that it logs only changes. RefreshAsync and the consent toggle pull
 * state on demand, and Dispose detaches both handlers and stops already queued callbacks from
 * applying anything.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class LivePageViewModel : PageViewModel, IDisposable
{
    private readonly GameDetectionService _games;
    private readonly OfflineEventStore _outbox;
    private readonly AppSettingsStore _settings;
    private readonly TelemetryCoordinator _telemetry;
    /// <summary>
    /// These initial texts are shown until the first refresh or telemetry event replaces them; the
    /// idle branch of ApplySnapshot writes several of them back.
    /// </summary>
    private string _gameStatus = "Kein Spiel erkannt";
    private int _pendingEvents;
    private bool _telemetryConsent;
    private string _telemetryStatus = "Bereit";
    private string _bridgeStatus = "Warte auf SCS-Plugin";
    private string? _lastTelemetryError;
    private string _lastUpload = "Noch keine Übertragung";
    private string _synchronizationDetail = "Keine ausstehenden Telemetriedaten";
    private bool _isSynchronizing;
    private string _jobSourceStatus = "Kein aktiver Auftrag";
    private string _jobDetectionDetail = "Warte auf Auftragsdaten";
    private bool _hasActiveJob;
    private string _liveStateLabel = "BEREIT";
    private string _route = "Noch keine aktive Route";
    private string _companies = "Warte auf einen Auftrag aus ETS2 oder ATS";
    private string _cargo = "Keine Fracht";
    private string _cargoDetails = "Frachtinformationen erscheinen nach dem Auftragsstart";
    private string _remainingDistance = "— km";
    private string _plannedDistance = "— km";
    private string _drivenDistance = "— km";
    private string _remainingTime = "—";
    private string _eta = "—";
    private string _etaHint = "Echtzeit-Prognose wird nach dem Auftragsstart berechnet";
    private string _driveDuration = "—";
    private string _speed = "0";
    private string _speedLimit = "—";
    private string _speedColor = "#F4F5F6";
    /// <summary>
    /// Numeric counterparts of the speed texts, clamped in ApplySnapshot, kept beside the formatted
    /// strings so bindings can use a number.
    /// </summary>
    private double _speedKph;
    private double _speedLimitKph;
    private string _fuel = "— l";
    private string _fuelRange = "— km";
    private string _fuelConsumption = "— l/100 km";
    private string _adBlue = "— l";
    private string _engineRpm = "0";
    private string _gear = "N";
    private string _cruiseControl = "Aus";
    private string _vehicleHealth = "100 / 100";
    private string _vehicleHealthDetail = "Keine Fahrzeugwarnung";
    private string _vehicleHealthColor = "#42D77D";
    private string _drivingScore = "100";
    private string _drivingScoreDetail = "Fahrstil wird lokal ausgewertet";
    private string _drivingScoreColor = "#42D77D";
    private string _truckDamage = "0,0 %";
    private string _trailerDamage = "0,0 %";
    private string _cargoDamage = "0,0 %";
    private string _damageColor = "#42D77D";
    private string _income = "—";
    private string _connectionLabel = "LOKAL BEREIT";
    private string _connectionColor = "#F4A62A";
    private string _nextStep = "Auftrag übernehmen";
    private string _warning = string.Empty;
    private bool _hasWarning;
    private bool _isPaused;
    private double _progressPercentage;
    private string _progressText = "Fortschritt wird nach dem Auftragsstart berechnet";
    /// <summary>
    /// Key built from game, cities and cargo; when it changes, a new job is assumed and the route
    /// total, the event list and the previous-state fields are reset.
    /// </summary>
    private string? _jobIdentity;
    /// <summary>
    /// Largest route length seen for the current job; it only grows until the job identity changes
    /// or the job ends, so progress does not jump backwards when the navigation distance shrinks.
    /// </summary>
    private double _routeTotalDistanceKm;
    /// <summary>
    /// Values from the last applied snapshot, used by CaptureEvents to log an event only when a
    /// flag turns true, a counter rises or the warning code changes.
    /// </summary>
    private bool _previousFined;
    private bool _previousTollgate;
    private bool _previousFerry;
    private bool _previousTrain;
    private int _previousHarshBrakeCount;
    private int _previousHarshAccelerationCount;
    private int _previousHarshSteeringCount;
    private string? _previousVehicleWarningCode;
    /// <summary>
    /// Newest snapshot from the coordinator; each event overwrites it, and the queued dispatcher
    /// callback reads it, so only the latest snapshot is ever applied.
    /// </summary>
    private ScsTelemetrySnapshot? _pendingSnapshot;
    /// <summary>
    /// 0 means no dispatcher callback is queued, 1 means one is; they are switched with
    /// Interlocked.Exchange so only one caller wins the 0-to-1 change.
    /// </summary>
    private int _snapshotDispatchScheduled;
    private int _statusDispatchScheduled;
    /// <summary>
    /// Set by Dispose; queued callbacks and new events check it before touching the view model.
    /// </summary>
    private bool _disposed;

    public LivePageViewModel(
        GameDetectionService games,
        OfflineEventStore outbox,
        AppSettingsStore settings,
        TelemetryCoordinator telemetry)
        : base("Live-Fahrt", "Dein Auftrag, deine Route und alle wichtigen Fahrwerte in Echtzeit")
    {
        _games = games;
        _outbox = outbox;
        _settings = settings;
        _telemetry = telemetry;
        // Consent is seeded from settings so the consent labels are right before the first
        // refresh.
        _telemetryConsent = settings.Current.TelemetryConsent;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ToggleConsentCommand = new AsyncRelayCommand(ToggleConsentAsync);
        // Both handlers stay attached until Dispose removes them.
        _telemetry.StatusChanged += OnTelemetryStatusChanged;
        _telemetry.SnapshotChanged += OnTelemetrySnapshotChanged;
    }

    /// <summary>
    /// Newest entry first, capped at six entries by AddEvent.
    /// </summary>
    public ObservableCollection<LiveDriveEvent> RecentEvents { get; } = [];

    public string GameStatus { get => _gameStatus; private set => SetProperty(ref _gameStatus, value); }
    public int PendingEvents { get => _pendingEvents; private set => SetProperty(ref _pendingEvents, value); }
    /// <summary>
    /// The consent labels are computed properties with no backing field, so the setter raises their
    /// change notifications itself, and only when the value actually changed.
    /// </summary>
    public bool TelemetryConsent
    {
        get => _telemetryConsent;
        private set
        {
            if (SetProperty(ref _telemetryConsent, value))
            {
                OnPropertyChanged(nameof(ConsentLabel));
                OnPropertyChanged(nameof(ConsentButtonLabel));
            }
        }
    }

    public string ConsentLabel => TelemetryConsent ? "Aufzeichnung ist freigegeben" : "Aufzeichnung ist pausiert";
    public string ConsentButtonLabel => TelemetryConsent ? "Aufzeichnung pausieren" : "Aufzeichnung aktivieren";
    public string TelemetryStatus { get => _telemetryStatus; private set => SetProperty(ref _telemetryStatus, value); }
    public string BridgeStatus { get => _bridgeStatus; private set => SetProperty(ref _bridgeStatus, value); }
    public string? LastTelemetryError { get => _lastTelemetryError; private set => SetProperty(ref _lastTelemetryError, value); }
    public string LastUpload { get => _lastUpload; private set => SetProperty(ref _lastUpload, value); }
    public string SynchronizationDetail { get => _synchronizationDetail; private set => SetProperty(ref _synchronizationDetail, value); }
    public bool IsSynchronizing { get => _isSynchronizing; private set => SetProperty(ref _isSynchronizing, value); }
    public string JobSourceStatus { get => _jobSourceStatus; private set => SetProperty(ref _jobSourceStatus, value); }
    public string JobDetectionDetail { get => _jobDetectionDetail; private set => SetProperty(ref _jobDetectionDetail, value); }
    /// <summary>
    /// HasNoActiveJob is derived, so its change notification is raised here whenever HasActiveJob
    /// changes.
    /// </summary>
    public bool HasActiveJob { get => _hasActiveJob; private set { if (SetProperty(ref _hasActiveJob, value)) OnPropertyChanged(nameof(HasNoActiveJob)); } }
    public bool HasNoActiveJob => !HasActiveJob;
    public string LiveStateLabel { get => _liveStateLabel; private set => SetProperty(ref _liveStateLabel, value); }
    public string Route { get => _route; private set => SetProperty(ref _route, value); }
    public string Companies { get => _companies; private set => SetProperty(ref _companies, value); }
    public string Cargo { get => _cargo; private set => SetProperty(ref _cargo, value); }
    public string CargoDetails { get => _cargoDetails; private set => SetProperty(ref _cargoDetails, value); }
    public string RemainingDistance { get => _remainingDistance; private set => SetProperty(ref _remainingDistance, value); }
    public string PlannedDistance { get => _plannedDistance; private set => SetProperty(ref _plannedDistance, value); }
    public string DrivenDistance { get => _drivenDistance; private set => SetProperty(ref _drivenDistance, value); }
    public string RemainingTime { get => _remainingTime; private set => SetProperty(ref _remainingTime, value); }
    public string Eta { get => _eta; private set => SetProperty(ref _eta, value); }
    public string EtaHint { get => _etaHint; private set => SetProperty(ref _etaHint, value); }
    public string DriveDuration { get => _driveDuration; private set => SetProperty(ref _driveDuration, value); }
    public string Speed { get => _speed; private set => SetProperty(ref _speed, value); }
    public string SpeedLimit { get => _speedLimit; private set => SetProperty(ref _speedLimit, value); }
    public string SpeedColor { get => _speedColor; private set => SetProperty(ref _speedColor, value); }
    public double SpeedKph { get => _speedKph; private set => SetProperty(ref _speedKph, value); }
    public double SpeedLimitKph { get => _speedLimitKph; private set => SetProperty(ref _speedLimitKph, value); }
    public string Fuel { get => _fuel; private set => SetProperty(ref _fuel, value); }
    public string FuelRange { get => _fuelRange; private set => SetProperty(ref _fuelRange, value); }
    public string FuelConsumption { get => _fuelConsumption; private set => SetProperty(ref _fuelConsumption, value); }
    public string AdBlue { get => _adBlue; private set => SetProperty(ref _adBlue, value); }
    public string EngineRpm { get => _engineRpm; private set => SetProperty(ref _engineRpm, value); }
    public string Gear { get => _gear; private set => SetProperty(ref _gear, value); }
    public string CruiseControl { get => _cruiseControl; private set => SetProperty(ref _cruiseControl, value); }
    public string VehicleHealth { get => _vehicleHealth; private set => SetProperty(ref _vehicleHealth, value); }
    public string VehicleHealthDetail { get => _vehicleHealthDetail; private set => SetProperty(ref _vehicleHealthDetail, value); }
    public string VehicleHealthColor { get => _vehicleHealthColor; private set => SetProperty(ref _vehicleHealthColor, value); }
    public string DrivingScore { get => _drivingScore; private set => SetProperty(ref _drivingScore, value); }
    public string DrivingScoreDetail { get => _drivingScoreDetail; private set => SetProperty(ref _drivingScoreDetail, value); }
    public string DrivingScoreColor { get => _drivingScoreColor; private set => SetProperty(ref _drivingScoreColor, value); }
    public string TruckDamage { get => _truckDamage; private set => SetProperty(ref _truckDamage, value); }
    public string TrailerDamage { get => _trailerDamage; private set => SetProperty(ref _trailerDamage, value); }
    public string CargoDamage { get => _cargoDamage; private set => SetProperty(ref _cargoDamage, value); }
    public string DamageColor { get => _damageColor; private set => SetProperty(ref _damageColor, value); }
    public string Income { get => _income; private set => SetProperty(ref _income, value); }
    public string ConnectionLabel { get => _connectionLabel; private set => SetProperty(ref _connectionLabel, value); }
    public string ConnectionColor { get => _connectionColor; private set => SetProperty(ref _connectionColor, value); }
    public string NextStep { get => _nextStep; private set => SetProperty(ref _nextStep, value); }
    public string Warning { get => _warning; private set => SetProperty(ref _warning, value); }
    public bool HasWarning { get => _hasWarning; private set => SetProperty(ref _hasWarning, value); }
    public bool IsPaused { get => _isPaused; private set => SetProperty(ref _isPaused, value); }
    public double ProgressPercentage { get => _progressPercentage; private set => SetProperty(ref _progressPercentage, value); }
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleConsentCommand { get; }

    /// <summary>
    /// Runs through the base RunAsync: detects the game, re-reads consent, applies the
    /// coordinator's current snapshot and then asks the outbox for a queue summary.
    /// </summary>
    public override Task RefreshAsync()
    {
        return RunAsync(async () =>
        {
            var game = _games.Detect();
            GameStatus = game?.Name ?? "Kein Spiel erkannt";
            TelemetryConsent = _settings.Current.TelemetryConsent;
            UpdateRuntimeStatus();
            ApplySnapshot(_telemetry.CurrentSnapshot);

            var queueSummary = await _outbox.GetSummaryAsync();
            // The outbox count overwrites the PendingEvents value that UpdateRuntimeStatus set
            // just before.
            PendingEvents = queueSummary.Count;
            if (queueSummary.Count > 0)
            {
                // The detail text is rewritten only when events are queued and an oldest timestamp
                // exists; otherwise the text from UpdateRuntimeStatus stays. Example: oldest event
                // 90 minutes ago gives an age of "1 h 30 min".
                if (queueSummary.OldestEventAt is { } oldestEvent)
                {
                    var age = DateTimeOffset.UtcNow - oldestEvent;
                    SynchronizationDetail = $"{queueSummary.Count} Ereignisse warten seit {FormatAge(age)}; " +
                        "die Übertragung wird automatisch fortgesetzt.";
                }
            }
        });
    }

    /// <summary>
    /// Stores the inverse of the current consent through the settings store, then reads the stored
    /// value back instead of assuming it, tells the coordinator and refreshes the status texts.
    /// </summary>
    private async Task ToggleConsentAsync()
    {
        await _settings.UpdateAsync(current => current with
        {
            TelemetryConsent = !TelemetryConsent
        });
        TelemetryConsent = _settings.Current.TelemetryConsent;
        _telemetry.NotifyConsentChanged();
        UpdateRuntimeStatus();
    }

    /// <summary>
    /// Interlocked.Exchange returns the old flag, so when a callback is already queued this call
    /// returns early; that callback reads the status fresh, so nothing is lost.
    /// </summary>
    private void OnTelemetryStatusChanged(object? sender, EventArgs eventArgs)
    {
        if (_disposed || Interlocked.Exchange(ref _statusDispatchScheduled, 1) != 0)
        {
            return;
        }

        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The flag is cleared before the update runs, so a status change arriving during the
            // update queues a new callback instead of being dropped.
            Interlocked.Exchange(ref _statusDispatchScheduled, 0);
            if (!_disposed)
            {
                UpdateRuntimeStatus();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The snapshot is stored before scheduling, so a callback queued by an earlier event still
    /// applies this newer snapshot.
    /// </summary>
    private void OnTelemetrySnapshotChanged(object? sender, TelemetrySnapshotChangedEventArgs eventArgs)
    {
        _pendingSnapshot = eventArgs.Snapshot;
        ScheduleSnapshotUpdate();
    }

    /// <summary>
    /// Same coalescing as the status handler: only the caller that switches the flag from 0 to 1
    /// queues a background dispatcher callback.
    /// </summary>
    private void ScheduleSnapshotUpdate()
    {
        if (_disposed || Interlocked.Exchange(ref _snapshotDispatchScheduled, 1) != 0)
        {
            return;
        }

        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Clearing the flag first lets a snapshot that arrives while ApplySnapshot runs
            // schedule one more pass.
            Interlocked.Exchange(ref _snapshotDispatchScheduled, 0);
            if (!_disposed)
            {
                ApplySnapshot(_pendingSnapshot);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Called from the dispatcher callback and from RefreshAsync; it writes properties and
    /// RecentEvents, so it must run on the UI thread.
    /// </summary>
    private void ApplySnapshot(ScsTelemetrySnapshot? snapshot)
    {
        // Null means no telemetry has arrived; a snapshot that is not on a job means the game is
        // connected but idle. Both clear job tracking so the next job starts fresh, while route,
        // cargo, fuel and damage texts keep their last values.
        if (snapshot is null || !snapshot.OnJob)
        {
            HasActiveJob = false;
            IsPaused = false;
            Warning = string.Empty;
            HasWarning = false;
            _jobIdentity = null;
            _routeTotalDistanceKm = 0;
            _previousFined = _previousTollgate = _previousFerry = _previousTrain = false;
            _previousHarshBrakeCount = _previousHarshAccelerationCount = _previousHarshSteeringCount = 0;
            _previousVehicleWarningCode = null;
            RemainingTime = "—";
            Eta = "—";
            EtaHint = "Echtzeit-Prognose wird nach dem Auftragsstart berechnet";
            LiveStateLabel = snapshot is null ? "TELEMETRIE WIRD ERWARTET" : "BEREIT FÜR DEN NÄCHSTEN AUFTRAG";
            JobSourceStatus = "Kein aktiver Auftrag";
            JobDetectionDetail = snapshot is null ? "Keine SCS-Telemetrie" : "SCS verbunden · warte auf Auftrag";
            NextStep = snapshot is null ? "Spiel starten" : "Auftrag übernehmen";
            Speed = "0";
            SpeedLimit = "—";
            SpeedColor = "#F4F5F6";
            SpeedKph = 0;
            SpeedLimitKph = 0;
            return;
        }

        HasActiveJob = true;
        IsPaused = snapshot.Paused;
        GameStatus = snapshot.Game;
        LiveStateLabel = snapshot.Paused ? "FAHRT PAUSIERT" : "LIVE · FAHRT AKTIV";
        // The detection detail tells whether the job came from a direct job-market signal or from
        // the fallback that uses route data.
        JobSourceStatus = ScsJobMarket.DisplayName(snapshot.JobMarket);
        JobDetectionDetail = snapshot.DetectionFallbackUsed
            ? "Externer Auftrag sicher über Routendaten erkannt"
            : $"Direktes SCS-Signal · {snapshot.JobMarket}";
        // Example: same cities but a different cargo name gives a different key and is treated as
        // a new job; the comparison is ordinal.
        var identity = string.Join('|', snapshot.Game, snapshot.SourceCity, snapshot.DestinationCity, snapshot.CargoName);
        if (!string.Equals(_jobIdentity, identity, StringComparison.Ordinal))
        {
            _jobIdentity = identity;
            // The starting total takes the larger of planned and navigation distance.
            _routeTotalDistanceKm = Math.Max(snapshot.PlannedDistanceKm, snapshot.NavigationDistanceKm);
            RecentEvents.Clear();
            AddEvent("\uE768", "Fahrt gestartet", $"{Display(snapshot.SourceCity, "Start")} → {Display(snapshot.DestinationCity, "Ziel")}");
            _previousFined = _previousTollgate = _previousFerry = _previousTrain = false;
            _previousHarshBrakeCount = _previousHarshAccelerationCount = _previousHarshSteeringCount = 0;
            _previousVehicleWarningCode = null;
        }

        // Every snapshot may raise the total further but never lowers it within a job.
        _routeTotalDistanceKm = Math.Max(
            _routeTotalDistanceKm,
            Math.Max(snapshot.PlannedDistanceKm, snapshot.NavigationDistanceKm));

        Route = $"{Display(snapshot.SourceCity, "Start")}  →  {Display(snapshot.DestinationCity, "Ziel")}";
        Companies = $"{Display(snapshot.SourceCompany, "Abholung")}  ·  {Display(snapshot.DestinationCompany, "Lieferung")}";
        Cargo = Display(snapshot.CargoName, "Unbekannte Fracht");
        // A weight of zero or less is shown as still being determined, and the trailer name is
        // added only when present.
        var weight = snapshot.CargoWeightKg <= 0 ? "Gewicht wird ermittelt" : $"{snapshot.CargoWeightKg:N0} kg";
        CargoDetails = string.IsNullOrWhiteSpace(snapshot.TrailerName) ? weight : $"{weight} · {snapshot.TrailerName}";

        // Example: total 500 km and 120 km remaining give 380 km driven and 76 % progress.
        // Negative remaining distance is clamped to 0 and shown as destination reached, and a
        // total of 0 gives 0 % with placeholder texts.
        var remaining = Math.Max(0, snapshot.NavigationDistanceKm);
        var total = Math.Max(_routeTotalDistanceKm, remaining);
        var driven = Math.Max(0, total - remaining);
        ProgressPercentage = total > 0 ? Math.Clamp(driven / total * 100, 0, 100) : 0;
        RemainingDistance = remaining > 0 ? $"{remaining:N0} km" : "Ziel erreicht";
        PlannedDistance = total > 0 ? $"{total:N0} km" : "— km";
        DrivenDistance = total > 0 ? $"{driven:N0} km" : "— km";
        ProgressText = total > 0
            ? $"{ProgressPercentage:N0} % · {driven:N0} von {total:N0} km"
            : "Streckenfortschritt wird ermittelt";
        // The current time is captured once so the arrival window is formatted against the same
        // moment the estimate was made.
        var estimateNow = DateTimeOffset.Now;
        var eta = RealisticEtaCalculator.Estimate(snapshot);
        RemainingTime = eta is null ? "—" : RealisticEtaCalculator.FormatDurationWindow(eta);
        Eta = eta is null ? "—" : RealisticEtaCalculator.FormatArrivalWindow(eta, estimateNow);
        EtaHint = eta is null
            ? "SCS-Navigationszeit wird noch ermittelt"
            : snapshot.Paused
                ? "Fahrt pausiert · die Ankunft verschiebt sich bis zur Fortsetzung"
                : "Echte Restzeit · Stadt-, Fernstraßen- und Lieferpuffer berücksichtigt";
        // The drive time counts from the coordinator's job start time; without one it shows a
        // running placeholder.
        DriveDuration = _telemetry.CurrentJobStartedAt is { } started
            ? FormatDuration((DateTimeOffset.UtcNow - started).TotalSeconds)
            : "läuft";
        // The speed text is clamped only at zero, while the numeric copies are clamped to 0–500
        // and 0–300.
        Speed = $"{Math.Max(0, snapshot.SpeedKph):N0}";
        SpeedLimit = snapshot.SpeedLimitKph > 0 ? $"{snapshot.SpeedLimitKph:N0}" : "—";
        SpeedKph = Math.Clamp(snapshot.SpeedKph, 0, 500);
        SpeedLimitKph = Math.Clamp(snapshot.SpeedLimitKph, 0, 300);
        // Overspeed needs a known limit and more than 5 km/h above it: at limit 80, 85 km/h is not
        // overspeed and 86 km/h is.
        var isOverspeed = snapshot.SpeedLimitKph > 0 && snapshot.SpeedKph > snapshot.SpeedLimitKph + 5;
        SpeedColor = isOverspeed ? "#FF5969" : "#F4F5F6";
        Fuel = snapshot.FuelLiters > 0 ? $"{snapshot.FuelLiters:N0} l" : "— l";
        FuelRange = snapshot.FuelRangeKm > 0 ? $"{snapshot.FuelRangeKm:N0} km" : "— km";
        FuelConsumption = snapshot.FuelAverageConsumptionLitersPer100Km > 0
            ? $"{snapshot.FuelAverageConsumptionLitersPer100Km:N1} l/100 km"
            : "— l/100 km";
        AdBlue = snapshot.AdBlueLiters > 0 ? $"{snapshot.AdBlueLiters:N0} l" : "— l";
        EngineRpm = $"{snapshot.EngineRpm:N0}";
        // Positive dashboard gears show as D plus number, negative ones as R plus the absolute
        // value (-2 gives "R2"), and zero as N.
        Gear = snapshot.GearDashboard > 0 ? $"D{snapshot.GearDashboard}" : snapshot.GearDashboard < 0 ? $"R{Math.Abs(snapshot.GearDashboard)}" : "N";
        CruiseControl = snapshot.CruiseControlEnabled ? "Aktiv" : "Aus";
        // Only the first warning is shown in the detail; health 85 and above, 65 to 84, and below
        // 65 select the three colors, so 84 gets the middle one.
        var warnings = VehicleHealthEvaluator.Evaluate(snapshot);
        var health = VehicleHealthEvaluator.HealthScore(snapshot);
        var firstWarning = warnings.FirstOrDefault();
        VehicleHealth = $"{health} / 100";
        VehicleHealthDetail = firstWarning?.Message ?? "Motordaten und Verschleiß im Sollbereich";
        VehicleHealthColor = health >= 85 ? "#42D77D" : health >= 65 ? "#F4A62A" : "#FF5969";

        // Score bands are 90+, 75+, 60+ and the rest; a score of 74 lands in the third band.
        var driving = _telemetry.CurrentDrivingMetrics;
        DrivingScore = driving.OverallScore.ToString(CultureInfo.CurrentCulture);
        DrivingScoreColor = driving.OverallScore switch
        {
            >= 90 => "#42D77D",
            >= 75 => "#5FB8F5",
            >= 60 => "#F4A62A",
            _ => "#FF5969"
        };
        DrivingScoreDetail = $"Sicherheit {driving.SafetyScore} · Öko {driving.EcoScore} · Komfort {driving.ComfortScore}";

        // Damage values are fractions scaled to percent and clamped to 0–100; 0.034 becomes 3.4
        // with one decimal in the current culture's number format.
        TruckDamage = $"{Math.Clamp(snapshot.TruckDamage * 100, 0, 100):N1} %";
        TrailerDamage = $"{Math.Clamp(snapshot.TrailerDamage * 100, 0, 100):N1} %";
        CargoDamage = $"{Math.Clamp(snapshot.CargoDamage * 100, 0, 100):N1} %";
        // The color follows the worst of the three fractions: 0.05 or more, anything above zero,
        // or none at all.
        var damage = Math.Max(snapshot.TruckDamage, Math.Max(snapshot.TrailerDamage, snapshot.CargoDamage));
        DamageColor = damage >= 0.05 ? "#FF5969" : damage > 0 ? "#F4A62A" : "#42D77D";
        Income = snapshot.Income > 0 ? $"{snapshot.Income:N0} €" : "—";
        // Paused wins; otherwise the delivery hint appears only within 3 km of the goal but not at
        // zero, so 2.5 km remaining shows it.
        NextStep = snapshot.Paused
            ? "Fahrt fortsetzen"
            : remaining > 0 && remaining <= 3
                ? "Lieferstelle anfahren"
                : "Route zum Ziel folgen";
        // First match wins: critical vehicle warning, overspeed, cargo damage of 5 % or more,
        // pause, then fallback detection; otherwise no warning.
        Warning = firstWarning?.Severity == "CRITICAL"
            ? firstWarning.Message
            : isOverspeed
                ? $"Tempolimit überschritten: {snapshot.SpeedKph:N0} statt {snapshot.SpeedLimitKph:N0} km/h"
                : snapshot.CargoDamage >= 0.05
                    ? $"Frachtzustand kritisch: {snapshot.CargoDamage * 100:N1} % Schaden"
                    : snapshot.Paused
                        ? "Die Fahrt ist aktuell pausiert."
                        : snapshot.DetectionFallbackUsed
                            ? "Externer Auftrag wurde über Routendaten erkannt."
                            : string.Empty;
        HasWarning = Warning.Length > 0;
        // Event capture runs last so it still sees the previous-state fields from the last
        // snapshot before it overwrites them.
        CaptureEvents(snapshot);
    }

    /// <summary>
    /// Fine, toll, ferry and train events are logged only when a flag changes from false to true,
    /// so a flag that stays set over many snapshots logs once.
    /// </summary>
    private void CaptureEvents(ScsTelemetrySnapshot snapshot)
    {
        if (snapshot.Fined && !_previousFined)
        {
            AddEvent("\uE7BA", "Strafe erhalten", snapshot.FineCost > 0 ? $"{snapshot.FineCost:N0} €" : "Bußgeld registriert");
        }

        if (snapshot.Tollgate && !_previousTollgate)
        {
            AddEvent("\uE8AB", "Mautstelle passiert", snapshot.TollCost > 0 ? $"{snapshot.TollCost:N0} €" : "Maut registriert");
        }

        if (snapshot.Ferry && !_previousFerry)
        {
            AddEvent("\uE7E3", "Fähre genutzt", snapshot.FerryCost > 0 ? $"{snapshot.FerryCost:N0} €" : "Überfahrt registriert");
        }

        if (snapshot.Train && !_previousTrain)
        {
            AddEvent("\uEB4D", "Zug genutzt", snapshot.TrainCost > 0 ? $"{snapshot.TrainCost:N0} €" : "Zugfahrt registriert");
        }

        // Harsh-driving counters come from the coordinator's metrics; a rise of 3 between two
        // snapshots still logs a single event.
        var metrics = _telemetry.CurrentDrivingMetrics;
        if (metrics.HarshBrakeCount > _previousHarshBrakeCount)
        {
            AddEvent("\uE7BA", "Starke Bremsung", "In der Fahrstilbewertung berücksichtigt");
        }
        if (metrics.HarshAccelerationCount > _previousHarshAccelerationCount)
        {
            AddEvent("\uE945", "Starke Beschleunigung", "In der Öko-Bewertung berücksichtigt");
        }
        if (metrics.HarshSteeringCount > _previousHarshSteeringCount)
        {
            AddEvent("\uE7C1", "Hektische Lenkbewegung", "In Sicherheit und Komfort berücksichtigt");
        }

        // The warning is logged when the first warning's code differs from the last seen one; a
        // persisting warning logs once, while one that clears and returns logs again.
        var firstWarning = VehicleHealthEvaluator.Evaluate(snapshot).FirstOrDefault();
        if (firstWarning is not null && !firstWarning.Code.Equals(_previousVehicleWarningCode, StringComparison.Ordinal))
        {
            AddEvent("\uE7BA", "Fahrzeugwarnung", firstWarning.Message);
        }

        // The previous-state fields are updated after all checks so every comparison above uses
        // the values from the last snapshot.
        _previousFined = snapshot.Fined;
        _previousTollgate = snapshot.Tollgate;
        _previousFerry = snapshot.Ferry;
        _previousTrain = snapshot.Train;
        _previousHarshBrakeCount = metrics.HarshBrakeCount;
        _previousHarshAccelerationCount = metrics.HarshAccelerationCount;
        _previousHarshSteeringCount = metrics.HarshSteeringCount;
        _previousVehicleWarningCode = firstWarning?.Code;
    }

    /// <summary>
    /// New events go to the front and the oldest are removed beyond six; the timestamp uses local
    /// time.
    /// </summary>
    private void AddEvent(string glyph, string title, string detail)
    {
        RecentEvents.Insert(0, new LiveDriveEvent(glyph, title, detail, DateTimeOffset.Now));
        while (RecentEvents.Count > 6)
        {
            RecentEvents.RemoveAt(RecentEvents.Count - 1);
        }
    }

    /// <summary>
    /// Pulls the coordinator's status into texts and colors. A general LastError counts as an
    /// upload error only when no telemetry error is present, and LastTelemetryError prefers the
    /// telemetry error.
    /// </summary>
    private void UpdateRuntimeStatus()
    {
        var status = _telemetry.Status;
        var telemetryError = status.TelemetryError;
        var synchronizationError = status.SynchronizationError
            ?? (telemetryError is null ? status.LastError : null);
        PendingEvents = status.PendingEvents;
        TelemetryStatus = status.Message;
        BridgeStatus = status.PipeConnected ? "SCS-Plugin verbunden" : "Warte auf SCS-Plugin";
        LastTelemetryError = telemetryError ?? synchronizationError;
        IsSynchronizing = status.IsSynchronizing;
        LastUpload = status.LastUploadAt is { } uploadedAt ? $"Zuletzt {uploadedAt:t}" : "Noch keine Übertragung";
        SynchronizationDetail = synchronizationError is not null
            ? $"Übertragungsfehler: {synchronizationError}"
            : status.PendingEvents == 0
                ? "Alle Fahrtdaten wurden bestätigt"
                : status.IsSynchronizing
                    ? $"{status.PendingEvents} warten · {status.LastBatchUploaded} werden übertragen"
                    : $"{status.PendingEvents} Fahrtereignisse warten auf Übertragung";
        // Any error gives the error color, queued events the pending color, and otherwise the
        // connected color.
        ConnectionColor = telemetryError is not null || synchronizationError is not null
            ? "#FF5969"
            : status.PendingEvents > 0 ? "#F4A62A" : "#42D77D";
        // Label precedence: telemetry error, upload error with the local count, active
        // synchronization, waiting events, then connected.
        ConnectionLabel = telemetryError is not null
            ? "LOKALE TELEMETRIE GESTÖRT"
            : synchronizationError is not null
                ? $"UPLOAD GESTÖRT · {status.PendingEvents} LOKAL GESPEICHERT"
                : status.IsSynchronizing
                    ? $"SYNCHRONISIERT · {status.PendingEvents} WARTEND"
                    : status.PendingEvents > 0 ? $"{status.PendingEvents} WARTEND" : "SERVER VERBUNDEN";
    }

    /// <summary>
    /// The flag is set before unsubscribing, so dispatcher callbacks that are already queued skip
    /// their work.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _telemetry.StatusChanged -= OnTelemetryStatusChanged;
        _telemetry.SnapshotChanged -= OnTelemetrySnapshotChanged;
    }

    /// <summary>
    /// Negative input is clamped to zero; under an hour at least "1 min" is shown (20 s gives "1
    /// min"), and 3725 s gives "1 h 02 min".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var duration = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours} h {duration.Minutes:00} min"
            : $"{Math.Max(1, duration.Minutes)} min";
    }

    /// <summary>
    /// Same format as FormatDuration but with no clamp; a negative age falls into the minutes
    /// branch and shows "1 min".
    /// </summary>
    private static string FormatAge(TimeSpan age) =>
        age.TotalHours >= 1
            ? $"{(int)age.TotalHours} h {age.Minutes:00} min"
            : $"{Math.Max(1, age.Minutes)} min";

    /// <summary>
    /// Returns the fallback for null, empty or whitespace-only values.
    /// </summary>
    private static string Display(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
