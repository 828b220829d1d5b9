namespace Pelretia.Telemetry.Services;

/// <summary>
/// Reads the player's garage from the newest game save and sends it to the fleet.
/// </summary>
public sealed class ScsGarageSyncService(DesktopApiClient api, string documentsDirectory)
{
}
