using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

public sealed class NotificationsPageViewModel(DesktopApiClient api, Func<NotificationListItem, Task> openTarget, Action<int> setUnreadNotifications) : PageViewModel("Meldungen", "Benachrichtigungen und ihre Ziele")
{
    public override Task RefreshAsync() => Task.CompletedTask;
}
