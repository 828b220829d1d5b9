/*
 * Decides whether a notification list item should appear as a desktop notification. The master
 * switch and quiet hours are checked first. The item's type string is then mapped to one of four
 * categories, each with its own setting, and a type that maps to no category is never shown.
 */
using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

public static class DesktopNotificationPolicy
{
    public static bool ShouldShow(AppSettings settings, NotificationListItem notification, DateTimeOffset localNow)
    {
        // localNow.DateTime drops the offset, so quiet hours are compared with the wall-clock time
        // exactly as passed in.
        if (!settings.DesktopNotificationsEnabled || IsQuietTime(settings, TimeOnly.FromDateTime(localNow.DateTime)))
            return false;

        return GetCategory(notification) switch
        {
            DesktopNotificationCategory.Contracts => settings.NotifyContracts,
            DesktopNotificationCategory.Safety => settings.NotifySafetyAlerts,
            DesktopNotificationCategory.Convoys => settings.NotifyConvoys,
            DesktopNotificationCategory.Company => settings.NotifyCompanyChanges,
            _ => false
        };
    }

    /// <summary>
    /// Types are compared as exact ordinal strings, then checked for the COMPANY_MEMBER_ prefix.
    /// NEWS_PUBLISHED counts only when its title starts with the given word, ignoring case.
    /// </summary>
    public static DesktopNotificationCategory? GetCategory(NotificationListItem notification) => notification.Type switch
    {
        "DRIVER_SIGNAL_LOST" or "JOB_DAMAGE_ALERT" or "TELEMETRY_ERROR" or "WORKSHOP_ORDER_REPORTED" or "WORKSHOP_DUE" => DesktopNotificationCategory.Safety,
        "CONTRACT_ASSIGNED" or "DISPATCH_PLAN_UPDATED" or "JOB_REVIEWED" => DesktopNotificationCategory.Contracts,
        "EVENT_CREATED" or "EVENT_REMINDER" or "EVENT_EVALUATED" => DesktopNotificationCategory.Convoys,
        "APPLICATION_ACCEPTED" or "COMPANY_INVITATION" or "COMPANY_INVITE" or "MEMBER_ROLE_CHANGED" or "ROLE_CHANGED" or "WORKSHOP_ORDER_STATUS" => DesktopNotificationCategory.Company,
        var type when type.StartsWith("COMPANY_MEMBER_", StringComparison.Ordinal) => DesktopNotificationCategory.Company,
        "NEWS_PUBLISHED" when notification.Title.StartsWith("Wichtige", StringComparison.OrdinalIgnoreCase) => DesktopNotificationCategory.Company,
        _ => null
    };

    public static bool IsQuietTime(AppSettings settings, TimeOnly localTime)
    {
        // Requires strict "HH:mm" times; either time failing to parse, or equal start and end,
        // means no quiet hours.
        if (!settings.NotificationQuietHoursEnabled ||
            !TimeOnly.TryParseExact(settings.NotificationQuietHoursStart, "HH:mm", out var start) ||
            !TimeOnly.TryParseExact(settings.NotificationQuietHoursEnd, "HH:mm", out var end) ||
            start == end)
            return false;

        // The start time is inclusive and the end time exclusive. Example: 22:00–06:00 wraps past
        // midnight, so 23:30 and 05:59 are quiet but 06:00 is not. With 13:00–14:00, only 13:00 up
        // to 13:59 is quiet.
        return start < end ? localTime >= start && localTime < end : localTime >= start || localTime < end;
    }
}
