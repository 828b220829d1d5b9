/*
 * Fetches one career overview for the selected company on each refresh. The result is spread
 * across Profile, the achievement counter text, the leaderboard flag and two collections. Both
 * collections are emptied before the request starts. If no company is selected, every property is
 * reset and no request is made.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// Read-only career of the signed-in driver: level and XP, achievements and, when the company
/// allows it, the leaderboard.
/// </summary>
public sealed class CareerPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private CareerProfile? _profile;
    private string _achievementsText = string.Empty;
    private bool _leaderboardEnabled;

    public ObservableCollection<CareerAchievement> Achievements { get; } = [];
    public ObservableCollection<CareerLeaderboardItem> Leaderboard { get; } = [];

    public CareerPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Karriere", "Stufe, Erfolge und Bestenliste")
    {
        _api = api;
        _companyContext = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public CareerProfile? Profile { get => _profile; private set => SetProperty(ref _profile, value); }
    public string AchievementsText { get => _achievementsText; private set => SetProperty(ref _achievementsText, value); }
    public bool LeaderboardEnabled { get => _leaderboardEnabled; private set => SetProperty(ref _leaderboardEnabled, value); }

    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        // These are cleared before the await, so a failed request leaves both lists empty while
        // Profile keeps its earlier value.
        Achievements.Clear();
        Leaderboard.Clear();
        if (company is null)
        {
            Profile = null;
            AchievementsText = string.Empty;
            LeaderboardEnabled = false;
            return;
        }

        var overview = await _api.GetAsync<CareerOverview>($"career/overview?companyId={Uri.EscapeDataString(company.Id)}");
        Profile = overview.Profile;
        // Example: 3 unlocked out of 12 reads "3 von 12 Erfolgen freigeschaltet".
        AchievementsText = $"{overview.UnlockedAchievements} von {overview.TotalAchievements} Erfolgen freigeschaltet";
        LeaderboardEnabled = overview.LeaderboardEnabled;
        foreach (var achievement in overview.Achievements) Achievements.Add(achievement);
        // The leaderboard is filled with whatever the overview holds, whatever LeaderboardEnabled
        // says; the flag is kept as a separate property.
        foreach (var item in overview.Leaderboard) Leaderboard.Add(item);
    });
}
