/*
 * Turns the game's remaining navigation time and distance into a real-world arrival estimate with
 * a lower and upper bound, and formats that range as clock times or durations. Estimate divides
 * game seconds by time scales and pads the result. The record's arrival methods and the two
 * formatters read only its seconds fields.
 */
namespace Pelretia.Telemetry.Services;

public sealed record RealisticEtaEstimate(
    int ExpectedSeconds,
    int MinimumSeconds,
    int MaximumSeconds,
    double CurrentGameTimeScale)
{
    public DateTimeOffset ExpectedArrival(DateTimeOffset now) => now.AddSeconds(ExpectedSeconds);
    public DateTimeOffset EarliestArrival(DateTimeOffset now) => now.AddSeconds(MinimumSeconds);
    public DateTimeOffset LatestArrival(DateTimeOffset now) => now.AddSeconds(MaximumSeconds);
}

public static class RealisticEtaCalculator
{
    /// <summary>
    /// Game seconds per real second. A road scale is picked per game when no usable scale is
    /// reported, and UrbanTimeScale prices the final stretch of long routes.
    /// </summary>
    private const double UrbanTimeScale = 3.0;
    private const double Ets2RoadTimeScale = 19.0;
    private const double AtsRoadTimeScale = 20.0;
    private const double TerminalGameSeconds = 600.0;

    public static RealisticEtaEstimate? Estimate(ScsTelemetrySnapshot snapshot) =>
        Estimate(
            snapshot.Game,
            snapshot.NavigationTimeSeconds,
            snapshot.NavigationDistanceKm,
            snapshot.LocalTimeScale);

    public static RealisticEtaEstimate? Estimate(
        string game,
        double navigationTimeSeconds,
        double remainingDistanceKm,
        double localTimeScale)
    {
        // Zero distance is accepted, but a non-finite value, a non-positive time or a negative
        // distance yields null.
        if (!double.IsFinite(navigationTimeSeconds)
            || !double.IsFinite(remainingDistanceKm)
            || navigationTimeSeconds <= 0
            || remainingDistanceKm < 0) return null;

        var roadScale = game.Equals("ATS", StringComparison.OrdinalIgnoreCase)
            ? AtsRoadTimeScale
            : Ets2RoadTimeScale;
        // A NaN, infinite or below-1 scale falls back to the road scale, and scales above 30 are
        // capped at 30.
        var reportedScale = double.IsFinite(localTimeScale) && localTimeScale >= 1.0
            ? Math.Clamp(localTimeScale, 1.0, 30.0)
            : roadScale;
        double expectedSeconds;

        // Up to 20 km, or up to 1800 game seconds, the whole time is divided by the reported scale
        // alone.
        if (remainingDistanceKm <= 20.0 || navigationTimeSeconds <= TerminalGameSeconds * 3.0)
        {
            expectedSeconds = navigationTimeSeconds / reportedScale;
        }
        else
        {
            var remainingGameSeconds = navigationTimeSeconds;
            expectedSeconds = 0.0;
            // A scale below 10 counts as a town scale: the first 12% (at most 600 game seconds)
            // runs at it, and the road part then uses the game's road scale instead.
            if (reportedScale < 10.0)
            {
                var startAllowance = Math.Min(TerminalGameSeconds, remainingGameSeconds * 0.12);
                expectedSeconds += startAllowance / reportedScale;
                remainingGameSeconds -= startAllowance;
            }

            // Example: ETS2 at scale 19 with 36000 game seconds gives a 600 s terminal, so
            // 35400/19 + 600/3 ≈ 2063.2.
            var terminalAllowance = Math.Min(TerminalGameSeconds, remainingGameSeconds * 0.12);
            var roadGameSeconds = remainingGameSeconds - terminalAllowance;
            var effectiveRoadScale = reportedScale >= 10.0 ? reportedScale : roadScale;
            expectedSeconds += roadGameSeconds / effectiveRoadScale + terminalAllowance / UrbanTimeScale;
        }

        // Continuing the example: 2063.2 × 1.05 + 45 ≈ 2211.3 seconds.
        expectedSeconds = expectedSeconds * 1.05 + 45.0;
        var variabilityRatio = remainingDistanceKm >= 300.0 ? 0.12
            : remainingDistanceKm >= 80.0 ? 0.15
            : 0.20;
        if (reportedScale < 10.0 && remainingDistanceKm > 20.0)
        {
            variabilityRatio += 0.03;
        }

        // Continuing at 500 km, the ratio is 0.12, so the spread is ≈ 265.4 (clamped to 90–600),
        // giving 2211, 1946 and 2477 seconds.
        var variability = Math.Clamp(expectedSeconds * variabilityRatio, 90.0, 600.0);
        return new RealisticEtaEstimate(
            ToWholeSeconds(expectedSeconds),
            ToWholeSeconds(Math.Max(60.0, expectedSeconds - variability)),
            ToWholeSeconds(expectedSeconds + variability),
            reportedScale);
    }

    /// <summary>
    /// The times are converted to the machine's local zone. A window within today shows only clock
    /// times, one on another single day adds that day's name, and one crossing midnight names both
    /// days.
    /// </summary>
    public static string FormatArrivalWindow(RealisticEtaEstimate estimate, DateTimeOffset now)
    {
        var earliest = estimate.EarliestArrival(now).ToLocalTime();
        var latest = estimate.LatestArrival(now).ToLocalTime();
        var today = now.ToLocalTime();
        if (earliest.Date == today.Date && latest.Date == today.Date)
            return $"{earliest:HH:mm}–{latest:HH:mm} Uhr";
        if (earliest.Date == latest.Date)
            return $"{earliest:ddd, HH:mm}–{latest:HH:mm}";
        return $"{earliest:ddd, HH:mm}–{latest:ddd, HH:mm}";
    }

    public static string FormatDurationWindow(RealisticEtaEstimate estimate)
    {
        var low = RoundedMinutes(estimate.MinimumSeconds);
        var high = RoundedMinutes(estimate.MaximumSeconds);
        // Under 60 rounded minutes, the output is a plain minute range. Otherwise each end is
        // formatted as hours, e.g. 5400 s becomes "1 h 30 min".
        if (high < 60) return $"{low}–{high} min";
        return $"{FormatDurationPoint(estimate.MinimumSeconds)}–{FormatDurationPoint(estimate.MaximumSeconds)}";
    }

    private static string FormatDurationPoint(int seconds)
    {
        var minutes = RoundedMinutes(seconds);
        if (minutes < 60) return $"{minutes} min";
        var hours = minutes / 60;
        var rest = minutes % 60;
        return rest == 0 ? $"{hours} h" : $"{hours} h {rest:00} min";
    }

    private static int ToWholeSeconds(double seconds) =>
        (int)Math.Clamp(Math.Round(seconds), 1.0, 31_536_000.0);

    /// <summary>
    /// Math.Round rounds half to even, so 150 s gives 2 minutes. The result is never below 1.
    /// </summary>
    private static int RoundedMinutes(int seconds) =>
        Math.Max(1, (int)Math.Round(seconds / 60.0));
}
