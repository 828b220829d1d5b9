/*
 * Derives driver-facing warnings and a 0-100 score from one telemetry snapshot. Evaluate checks
 * the lamp flags in a fixed order, critical ones before the rest. It then adds at most one wear
 * entry, for the single most worn part. HealthScore calls Evaluate again but leaves out that wear
 * entry, because it subtracts the worst wear itself. Both use WorstWear, so the warning and the
 * score always refer to the same part.
 */
namespace Pelretia.Telemetry.Services;

public sealed record VehicleWarning(string Code, string Severity, string Message);

/// <summary>
/// Turns the truck's warning lamps and wear into warnings, most important first, and a health
/// score from 0 to 100.
/// </summary>
public static class VehicleHealthEvaluator
{
    /// <summary>
    /// Wear is a fraction from 0 to 1, so 0.2 means 20 %; because the check uses &gt;=, a wear of
    /// exactly 0.2 already warns.
    /// </summary>
    const double WearWarningThreshold = 0.2;

    public static IReadOnlyList<VehicleWarning> Evaluate(ScsTelemetrySnapshot snapshot)
    {
        var warnings = new List<VehicleWarning>();
        if (snapshot.AirPressureEmergency) warnings.Add(new("AIR_PRESSURE_EMERGENCY", "CRITICAL", "Luftdruck kritisch: Notbremsung droht"));
        if (snapshot.OilPressureWarning) warnings.Add(new("OIL_PRESSURE", "CRITICAL", "Öldruck zu niedrig"));
        if (snapshot.WaterTemperatureWarning) warnings.Add(new("WATER_TEMPERATURE", "CRITICAL", "Kühlwassertemperatur zu hoch"));
        if (snapshot.AirPressureWarning) warnings.Add(new("AIR_PRESSURE", "WARNING", "Luftdruck niedrig"));
        if (snapshot.BatteryVoltageWarning) warnings.Add(new("BATTERY_VOLTAGE", "WARNING", "Batteriespannung niedrig"));
        if (snapshot.FuelWarning) warnings.Add(new("FUEL_LOW", "WARNING", "Kraftstoff fast leer"));
        if (snapshot.AdBlueWarning) warnings.Add(new("ADBLUE_LOW", "WARNING", "AdBlue fast leer"));
        var (code, part, wear) = WorstWear(snapshot);
        // Example: transmission wear 0.234 is the worst, so the message reads "Verschleiß
        // Getriebe: 23 %" with the percentage rounded by N0.
        if (wear >= WearWarningThreshold) warnings.Add(new(code, "WARNING", $"Verschleiß {part}: {wear * 100:N0} %"));
        return warnings;
    }

    /// <summary>
    /// The worst wear takes its share off 100; a critical lamp costs 25 points, any other 10.
    /// </summary>
    public static int HealthScore(ScsTelemetrySnapshot snapshot)
    {
        // Every wear code starts with WEAR_ and no lamp code does, so this prefix filter leaves
        // only lamp warnings; the wear is subtracted on its own below.
        var lamps = Evaluate(snapshot).Where(warning => !warning.Code.StartsWith("WEAR_", StringComparison.Ordinal))
            .Sum(warning => warning.Severity == "CRITICAL" ? 25 : 10);
        // Example: wear 0.3, a critical oil lamp and a fuel warning give 100 - 30 - 25 - 10 = 35.
        // With wear 0.5 and three critical lamps the result would be -25, and the clamp lifts it
        // to 0.
        return (int)Math.Round(Math.Clamp(100 - WorstWear(snapshot).Wear * 100 - lamps, 0, 100));
    }

    /// <summary>
    /// MaxBy keeps the first of equal maxima, so ties go to the earlier entry (engine before
    /// transmission). If every wear is 0, engine is returned with 0, which stays below the
    /// threshold.
    /// </summary>
    static (string Code, string Part, double Wear) WorstWear(ScsTelemetrySnapshot snapshot) => new[]
    {
        ("WEAR_ENGINE", "Motor", snapshot.WearEngine),
        ("WEAR_TRANSMISSION", "Getriebe", snapshot.WearTransmission),
        ("WEAR_CABIN", "Kabine", snapshot.WearCabin),
        ("WEAR_CHASSIS", "Fahrgestell", snapshot.WearChassis),
        ("WEAR_WHEELS", "Räder", snapshot.WearWheels)
    }.MaxBy(item => item.Item3);
}
