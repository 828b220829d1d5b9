namespace Pelretia.Telemetry.Services;

/// <summary>
/// Adds or removes the program in the current user's Windows start-up entries.
/// </summary>
public sealed class AutostartService
{
    public void SetEnabled(bool enabled)
    {
    }
}
