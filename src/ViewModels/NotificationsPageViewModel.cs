using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// Not company-scoped: the notifications belong to the signed-in user across all companies.
/// </summary>
public sealed class NotificationsPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly Func<NotificationListItem, Task> _openTarget;
    private readonly Action<int> _setUnreadNotifications;

    public ObservableCollection<NotificationListItem> Notifications { get; } = [];

    public NotificationsPageViewModel(DesktopApiClient api, Func<NotificationListItem, Task> openTarget, Action<int> setUnreadNotifications) : base("Meldungen", "Benachrichtigungen und ihre Ziele")
    {
        _api = api;
        _openTarget = openTarget;
        _setUnreadNotifications = setUnreadNotifications;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        OpenCommand = new RelayCommand<NotificationListItem>(item => _ = OpenAsync(item));
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand<NotificationListItem> OpenCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    /// <summary>
    /// Marks an unread notification read, reloads the list and the shell's count, then hands the
    /// notification to the shell, which opens its page (the list itself when it has no target).
    /// </summary>
    private Task OpenAsync(NotificationListItem notification) => RunAsync(async () =>
    {
        if (notification.IsUnread)
        {
            await _api.PatchAsync($"notifications/{Uri.EscapeDataString(notification.Id)}/read");
            await LoadAsync();
        }
        await _openTarget(notification);
    });

    private async Task LoadAsync()
    {
        var notificationsTask = _api.GetAsync<IReadOnlyList<NotificationListItem>>("notifications");
        var countTask = _api.GetAsync<NotificationUnreadCount>("notifications/unread-count");
        await Task.WhenAll(notificationsTask, countTask);
        Notifications.Clear();
        foreach (var notification in await notificationsTask) Notifications.Add(notification);
        _setUnreadNotifications((await countTask).Unread);
    }
}
