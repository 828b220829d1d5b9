namespace Pelretia.Telemetry.Services;

public static class AppInfo
{
    /// <summary>Three parts, like the minimum client version the API reports, so they compare alike.</summary>
    public static string CurrentVersion => "1.20.2";
}
