namespace Pelretia.Telemetry.ViewModels;

public sealed record NavigationItem(string Key, string Title, string Glyph, PageViewModel Page);

public sealed class NavigationGroup(
    string key,
    string title,
    string glyph,
    IReadOnlyList<NavigationItem> items,
    bool isExpanded,
    Action<NavigationGroup> expansionChanged) : ObservableObject
{
    bool _isExpanded = isExpanded;
    bool _isActive;

    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public IReadOnlyList<NavigationItem> Items { get; } = items;

    /// <summary>The callback runs only on a real change, never for the initial value.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value)) expansionChanged(this);
        }
    }

    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
}

public static class AutoRefreshPolicy
{
    /// <summary>
    /// A page's own interval when it has one; the dashboard reloads every 10 seconds, as its
    /// retry text promises. Null means the page refreshes only on request.
    /// </summary>
    public static TimeSpan? GetInterval(PageViewModel page) => page switch
    {
        IAutoRefreshPage autoRefresh => autoRefresh.AutoRefreshInterval,
        DashboardPageViewModel => TimeSpan.FromSeconds(10),
        _ => null
    };
}
