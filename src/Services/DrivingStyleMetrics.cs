namespace Pelretia.Telemetry.Services;

/// <summary>
/// Positional in the order DrivingStyleTracker builds it: counts, rounded seconds, fuel and
/// maxima, then the comfort, eco, safety, efficiency (planning) and overall scores.
/// </summary>
public sealed record DrivingStyleMetrics(
    int HarshBrakeCount,
    int HarshAccelerationCount,
    int HarshSteeringCount,
    int RefuelCount,
    int VehicleWarningCount,
    int DrivingSeconds,
    int IdleSeconds,
    int SpeedingSeconds,
    int EngineOverRevSeconds,
    int CruiseControlSeconds,
    double FuelUsedLiters,
    double MaximumEngineRpm,
    double MaximumBrakeTemperature,
    int ComfortScore,
    int EcoScore,
    int SafetyScore,
    int EfficiencyScore,
    int OverallScore);

public sealed record DrivingStyleTrackerState(
    int HarshBrakeCount,
    int HarshAccelerationCount,
    int HarshSteeringCount,
    int RefuelCount,
    int VehicleWarningCount,
    double DrivingSeconds,
    double IdleSeconds,
    double SpeedingSeconds,
    double EngineOverRevSeconds,
    double CruiseControlSeconds,
    double FuelUsedLiters,
    double MaximumEngineRpm,
    double MaximumBrakeTemperature,
    double? PreviousFuelLiters);
