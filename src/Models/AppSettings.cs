/*
 * The user's saved preferences as an immutable record that AppSettingsStore reads from and writes
 * to one JSON file. A property missing from the file keeps the initializer default shown here, so
 * a file written before that property existed still loads with usable values.
 */
namespace Pelretia.Telemetry.Models;

/// <summary>
/// The user's saved settings; change them with `with` through AppSettingsStore.UpdateAsync.
/// </summary>
public sealed record AppSettings
{
    public string ApiBaseUrl { get; init; } = "http://127.0.0.1:5080/";
    public bool TelemetryConsent { get; init; }
    public bool StartWithWindows { get; init; }
    public bool MinimizeToTray { get; init; } = true;
    public bool DesktopNotificationsEnabled { get; init; } = true;
    public bool NotifyContracts { get; init; } = true;
    public bool NotifySafetyAlerts { get; init; } = true;
    public bool NotifyConvoys { get; init; } = true;
    public bool NotifyCompanyChanges { get; init; } = true;
    public bool NotificationQuietHoursEnabled { get; init; }
    public string NotificationQuietHoursStart { get; init; } = "22:00";
    public string NotificationQuietHoursEnd { get; init; } = "07:00";
    public string Language { get; init; } = "de";
    public bool OverlayEnabled { get; init; } = true;
    public string OverlayPosition { get; init; } = "TopRight";
    public int OverlayOpacityPercent { get; init; } = 92;
    public string OverlaySize { get; init; } = "Normal";
    public int OverlayRefreshMilliseconds { get; init; } = 500;
    public bool SidebarCollapsed { get; init; }
    /// <summary>
    /// Nullable, so a file without this property loads as null rather than as an empty list.
    /// </summary>
    public IReadOnlyList<string>? ExpandedSidebarGroups { get; init; }
    /// <summary>
    /// Null when no company choice has been saved.
    /// </summary>
    public string? SelectedCompanyId { get; init; }
}
