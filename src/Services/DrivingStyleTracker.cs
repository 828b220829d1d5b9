/*
 * Turns a time-ordered stream of telemetry snapshots into incident counts, timed conditions, fuel
 * used and peak readings, and derives 0–100 scores from them each time Current is read. Each
 * AddSample call compares the snapshot with the speed, steering, fuel, refuel flag and time that
 * the previous call stored, so samples must arrive in order. Reset clears everything and can seed
 * that baseline. Capture and Restore keep only the totals and the fuel baseline, so the first
 * sample after Restore adds no time and detects no speed or steering incident, but it does count
 * fuel.
 */
using System;

namespace Pelretia.Telemetry.Services;

/// <summary>Accumulates local driving-style metrics from each telemetry sample.</summary>
public sealed class DrivingStyleTracker
{
    private int _harshBrakeCount;
    private int _harshAccelerationCount;
    private int _harshSteeringCount;
    private int _refuelCount;
    private int _vehicleWarningCount;
    private double _drivingSeconds;
    private double _idleSeconds;
    private double _speedingSeconds;
    private double _engineOverRevSeconds;
    private double _cruiseControlSeconds;
    private double _fuelUsedLiters;
    private double _maximumEngineRpm;
    private double _maximumBrakeTemperature;
    /// <summary>
    /// Baseline from the previous sample; null means there is no baseline yet, which skips the
    /// speed, steering or fuel comparison.
    /// </summary>
    private double? _previousFuelLiters;
    private double? _previousSpeedKph;
    private double? _previousSteer;
    private bool _previousRefuel;
    private DateTimeOffset? _lastSampleAt;
    /// <summary>
    /// MinValue makes the first incident of each kind always clear the two-second cooldown.
    /// </summary>
    private DateTimeOffset _lastBrakeIncidentAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAccelerationIncidentAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSteeringIncidentAt = DateTimeOffset.MinValue;

    /// <summary>Snapshot of the metrics accumulated since the last <see cref="Reset"/>.</summary>
    public DrivingStyleMetrics Current => CalculateMetrics();

    /// <summary>
    /// Adds one telemetry sample and returns any incident that crossed a conservative threshold.
    /// The time between samples is capped at two seconds and paused samples add no time, so pauses do not inflate driving time.
    /// </summary>
    public DrivingIncident? AddSample(ScsTelemetrySnapshot snapshot, DateTimeOffset now)
    {
        // With no earlier sample the interval is 0; otherwise it is clamped to 0–2 s, so a clock
        // that moves backwards gives 0 and a 10 s gap adds only 2 s.
        var elapsedSeconds = _lastSampleAt is { } last
            ? Math.Clamp((now - last).TotalSeconds, 0, 2)
            : 0;
        DrivingIncident? incident = null;

        // Requiring a positive interval also prevents the division by zero in the acceleration and
        // steering rates below.
        if (elapsedSeconds > 0 && !snapshot.Paused)
        {
            // Above 1 kph counts as driving; a stationary truck counts as idle only with the
            // engine on, and adds nothing otherwise.
            if (snapshot.SpeedKph > 1)
                _drivingSeconds += elapsedSeconds;
            else if (snapshot.EngineEnabled)
                _idleSeconds += elapsedSeconds;

            // A limit of 0 or less is treated as unknown; with a limit of 80, 86 kph counts as
            // speeding and 85 does not.
            if (snapshot.SpeedLimitKph > 0 && snapshot.SpeedKph > snapshot.SpeedLimitKph + 5)
                _speedingSeconds += elapsedSeconds;

            // With a maximum of 2500 rpm, time at 2250 rpm or more counts as over-revving.
            if (snapshot.EngineRpmMax > 0 && snapshot.EngineRpm >= snapshot.EngineRpmMax * 0.9)
                _engineOverRevSeconds += elapsedSeconds;

            if (snapshot.CruiseControlEnabled && snapshot.SpeedKph > 10)
                _cruiseControlSeconds += elapsedSeconds;

            if (_previousSpeedKph is { } previousSpeed)
            {
                // Converts the change in kph to m/s and divides by the interval: 90 to 80 kph over
                // 0.5 s gives about -5.56 m/s², which is harsh braking if the brake input is at
                // least 0.35.
                var accelerationMps2 = ((snapshot.SpeedKph - previousSpeed) / 3.6) / elapsedSeconds;
                // Braking is tested first, so one sample yields at most one of braking or
                // acceleration, and each kind has its own two-second cooldown.
                if (accelerationMps2 <= -3.5 && snapshot.UserBrake >= 0.35
                    && now - _lastBrakeIncidentAt >= TimeSpan.FromSeconds(2))
                {
                    _harshBrakeCount++;
                    _lastBrakeIncidentAt = now;
                    incident = DrivingIncident.HarshBrake;
                }
                else if (accelerationMps2 >= 2.5 && snapshot.UserThrottle >= 0.50
                         && now - _lastAccelerationIncidentAt >= TimeSpan.FromSeconds(2))
                {
                    _harshAccelerationCount++;
                    _lastAccelerationIncidentAt = now;
                    incident = DrivingIncident.HarshAcceleration;
                }
            }

            // The steering rate is the input change per second, so a change of 0.3 over 0.1 s
            // gives 3.0 and crosses 1.8, but only at 35 kph or more.
            if (_previousSteer is { } previousSteer && snapshot.SpeedKph >= 35
                && Math.Abs(snapshot.UserSteer - previousSteer) / elapsedSeconds >= 1.8
                && now - _lastSteeringIncidentAt >= TimeSpan.FromSeconds(2))
            {
                _harshSteeringCount++;
                _lastSteeringIncidentAt = now;
                // Steering is still counted, but a braking or acceleration incident from the same
                // sample is the one returned.
                incident ??= DrivingIncident.HarshSteering;
            }
        }

        // Fuel is compared even for paused samples or a zero interval; only drops above 0 and up
        // to 5 liters count, so refuelling and large jumps add nothing.
        if (_previousFuelLiters is { } previousFuel)
        {
            var consumed = previousFuel - snapshot.FuelLiters;
            if (consumed > 0 && consumed <= 5)
                _fuelUsedLiters += consumed;
        }

        // Counts only the sample where the refuel flag turns on, so one refuel held over many
        // samples counts once.
        if (snapshot.Refuel && !_previousRefuel)
            _refuelCount++;
        _maximumEngineRpm = Math.Max(_maximumEngineRpm, snapshot.EngineRpm);
        _maximumBrakeTemperature = Math.Max(_maximumBrakeTemperature, snapshot.BrakeTemperature);
        // The baselines update on every call, including paused ones, so the next rate is measured
        // from this sample.
        _previousFuelLiters = snapshot.FuelLiters;
        _previousSpeedKph = snapshot.SpeedKph;
        _previousSteer = snapshot.UserSteer;
        _previousRefuel = snapshot.Refuel;
        _lastSampleAt = now;
        return incident;
    }

    /// <summary>Counts one vehicle warning.</summary>
    public void RegisterVehicleWarning() => _vehicleWarningCount++;

    /// <summary>Clears every counter and optionally seeds the transition baseline from <paramref name="snapshot"/>.</summary>
    public void Reset(ScsTelemetrySnapshot? snapshot = null, DateTimeOffset? now = null)
    {
        _harshBrakeCount = 0;
        _harshAccelerationCount = 0;
        _harshSteeringCount = 0;
        _refuelCount = 0;
        _vehicleWarningCount = 0;
        _drivingSeconds = 0;
        _idleSeconds = 0;
        _speedingSeconds = 0;
        _engineOverRevSeconds = 0;
        _cruiseControlSeconds = 0;
        _fuelUsedLiters = 0;
        // When a snapshot is given, its readings become the starting peaks and baselines, so the
        // first sample after it can already detect incidents.
        _maximumEngineRpm = snapshot?.EngineRpm ?? 0;
        _maximumBrakeTemperature = snapshot?.BrakeTemperature ?? 0;
        _previousFuelLiters = snapshot?.FuelLiters;
        _previousSpeedKph = snapshot?.SpeedKph;
        _previousSteer = snapshot?.UserSteer;
        _previousRefuel = snapshot?.Refuel ?? false;
        // Without now, the next sample adds no time and detects no incidents, even when a snapshot
        // was given.
        _lastSampleAt = now;
        _lastBrakeIncidentAt = DateTimeOffset.MinValue;
        _lastAccelerationIncidentAt = DateTimeOffset.MinValue;
        _lastSteeringIncidentAt = DateTimeOffset.MinValue;
    }

    /// <summary>Captures the accumulated counters and the fuel baseline so they survive process restarts.</summary>
    public DrivingStyleTrackerState Capture() => new(
        _harshBrakeCount,
        _harshAccelerationCount,
        _harshSteeringCount,
        _refuelCount,
        _vehicleWarningCount,
        _drivingSeconds,
        _idleSeconds,
        _speedingSeconds,
        _engineOverRevSeconds,
        _cruiseControlSeconds,
        _fuelUsedLiters,
        _maximumEngineRpm,
        _maximumBrakeTemperature,
        _previousFuelLiters);

    /// <summary>Restores a captured state, replacing negative or non-finite values with safe defaults.</summary>
    public void Restore(DrivingStyleTrackerState? state)
    {
        // Reset runs first, so a null state leaves an empty tracker and the speed, steering and
        // time baselines are always cleared.
        Reset();
        if (state is null)
            return;

        _harshBrakeCount = Math.Max(0, state.HarshBrakeCount);
        _harshAccelerationCount = Math.Max(0, state.HarshAccelerationCount);
        _harshSteeringCount = Math.Max(0, state.HarshSteeringCount);
        _refuelCount = Math.Max(0, state.RefuelCount);
        _vehicleWarningCount = Math.Max(0, state.VehicleWarningCount);
        _drivingSeconds = NormalizePositive(state.DrivingSeconds);
        _idleSeconds = NormalizePositive(state.IdleSeconds);
        _speedingSeconds = NormalizePositive(state.SpeedingSeconds);
        _engineOverRevSeconds = NormalizePositive(state.EngineOverRevSeconds);
        _cruiseControlSeconds = NormalizePositive(state.CruiseControlSeconds);
        _fuelUsedLiters = NormalizePositive(state.FuelUsedLiters);
        _maximumEngineRpm = NormalizePositive(state.MaximumEngineRpm);
        _maximumBrakeTemperature = NormalizePositive(state.MaximumBrakeTemperature);
        // A negative or non-finite fuel baseline becomes null, so the first sample after Restore
        // skips the fuel comparison.
        _previousFuelLiters = state.PreviousFuelLiters is { } fuel && double.IsFinite(fuel) && fuel >= 0
            ? fuel
            : null;
    }

    private DrivingStyleMetrics CalculateMetrics()
    {
        var tripSeconds = _drivingSeconds + _idleSeconds;
        var idleRatio = tripSeconds > 0 ? _idleSeconds / tripSeconds : 0;
        var cruiseRatio = _drivingSeconds > 0 ? _cruiseControlSeconds / _drivingSeconds : 0;
        // Each score subtracts weighted deductions from 100: 2 harsh brakes, 1 harsh steer, 100 s
        // of speeding and 1 warning deduct 8 + 3 + 5 + 2 = 18, giving 82.
        var comfort = Score(_harshBrakeCount * 4.0 + _harshSteeringCount * 3.0 + _speedingSeconds / 20.0
                           + _vehicleWarningCount * 2.0);
        var eco = Score(_harshAccelerationCount * 3.0 + _idleSeconds / 30.0 + _engineOverRevSeconds / 12.0);
        var safety = Score(_harshBrakeCount * 4.0 + _harshAccelerationCount * 2.0 + _harshSteeringCount * 3.0);
        // If cruise control covers less than a quarter of driving time, 1 point is deducted per
        // 600 s of driving, up to 8.
        var efficiency = Score(idleRatio * 35.0 + _speedingSeconds / 60.0
                             + (cruiseRatio >= 0.25 ? 0 : Math.Min(8.0, _drivingSeconds / 600.0)));
        // Math.Round uses round-half-to-even by default, so an average of 82.5 gives 82.
        var overall = (int)Math.Round((comfort + eco + safety + efficiency) / 4.0);

        return new DrivingStyleMetrics(
            _harshBrakeCount,
            _harshAccelerationCount,
            _harshSteeringCount,
            _refuelCount,
            _vehicleWarningCount,
            (int)Math.Round(_drivingSeconds),
            (int)Math.Round(_idleSeconds),
            (int)Math.Round(_speedingSeconds),
            (int)Math.Round(_engineOverRevSeconds),
            (int)Math.Round(_cruiseControlSeconds),
            Math.Round(_fuelUsedLiters, 3),
            Math.Round(_maximumEngineRpm, 1),
            Math.Round(_maximumBrakeTemperature, 1),
            comfort,
            eco,
            safety,
            efficiency,
            overall);
    }

    /// <summary>
    /// Clamping keeps every score within 0–100, so a deduction of 120 gives 0.
    /// </summary>
    private static int Score(double deduction) => (int)Math.Round(Math.Clamp(100 - deduction, 0, 100));
    private static double NormalizePositive(double value) =>
        double.IsFinite(value) ? Math.Max(0, value) : 0;
}
