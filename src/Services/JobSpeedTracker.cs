/*
 * Tracks average and peak speed from samples, skipping paused or non-finite readings and clamping
 * the rest to 0–500 kph. Capture saves total, count and peak; Restore reloads them, zeroing
 * invalid values.
 */
namespace Pelretia.Telemetry.Services;

public sealed class JobSpeedTracker
{
    public const double MaximumTelemetrySpeedKph = 500;

    private double _speedTotal;
    private long _sampleCount;

    /// <summary>
    /// Yields 0 with no samples; samples 40 and 60 give 100 / 2 = 50.
    /// </summary>
    public double AverageSpeedKph => _sampleCount == 0 ? 0.0 : _speedTotal / _sampleCount;
    public double MaximumSpeedKph { get; private set; }

    public void AddSample(double speedKph, bool paused)
    {
        if (paused || !double.IsFinite(speedKph))
        {
            return;
        }

        // A reading of 620 counts as 500, and -3 counts as 0.
        var sample = Math.Clamp(speedKph, 0.0, MaximumTelemetrySpeedKph);
        _speedTotal += sample;
        _sampleCount++;
        MaximumSpeedKph = Math.Max(MaximumSpeedKph, sample);
    }

    public void Reset()
    {
        _speedTotal = 0.0;
        _sampleCount = 0;
        MaximumSpeedKph = 0.0;
    }

    public JobSpeedTrackerState Capture()
        => new(_speedTotal, _sampleCount, MaximumSpeedKph);

    public void Restore(JobSpeedTrackerState state)
    {
        _speedTotal = double.IsFinite(state.SpeedTotal) && state.SpeedTotal >= 0.0
            ? state.SpeedTotal
            : 0.0;
        _sampleCount = Math.Max(0, state.SampleCount);
        MaximumSpeedKph = double.IsFinite(state.MaximumSpeedKph)
            ? Math.Clamp(state.MaximumSpeedKph, 0.0, MaximumTelemetrySpeedKph)
            : 0.0;

        // With no samples, a restored total is dropped.
        if (_sampleCount == 0)
        {
            _speedTotal = 0.0;
        }
    }
}
