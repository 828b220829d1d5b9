namespace Pelretia.Telemetry.Services;

public sealed record DetectedGame(string Name, string ProcessName, nint WindowHandle);

public sealed record ScsGameInstallation(
    string Game,
    string PluginDirectory,
    bool Installed,
    bool IsCurrent,
    string? InstalledSha256,
    string? BundledSha256);

public sealed record ScsPluginRepairResult(int Total, int Updated, IReadOnlyList<string> Errors);

/// <summary>
/// Labels the game's job market value; the two external markets are World of Trucks.
/// </summary>
public static class ScsJobMarket
{
    public static bool IsWorldOfTrucks(string jobMarket) => jobMarket is "external_contracts" or "external_market";

    public static string DisplayName(string jobMarket) => jobMarket switch
    {
        "cargo_market" => "Frachtmarkt",
        "quick_job" => "Schnellauftrag",
        "freight_market" => "Frachtbörse",
        "external_contracts" => "World of Trucks · Vertrag",
        "external_market" => "World of Trucks · Frachtmarkt",
        _ => "SCS-Auftrag"
    };
}
