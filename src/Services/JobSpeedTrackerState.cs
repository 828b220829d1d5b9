/*
 * Immutable record holding a speed total, sample count and maximum speed.
 */
namespace Pelretia.Telemetry.Services;

public sealed record JobSpeedTrackerState(
    double SpeedTotal,
    long SampleCount,
    double MaximumSpeedKph);
