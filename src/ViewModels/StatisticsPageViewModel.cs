/*
 * Fetches rankings, challenge status and top transports for the selected company in three parallel
 * requests, using the period and category the pickers currently hold. The ranking is exposed as a
 * property, while challenge and transport data sit in plain fields. RaiseTexts must therefore be
 * called after each change to update the two texts derived from them. With no company picked,
 * everything is reset and the texts fall back to their placeholders.
 */
using System.Collections.ObjectModel;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// Read-only rankings of the company's drivers for a period and category, the running challenge
/// and the top transports. Changing a picker does not reload; the user presses refresh.
/// </summary>
public sealed class StatisticsPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    /// <summary>
    /// Defaults are keys from Periods and Categories below.
    /// </summary>
    private string _selectedPeriod = "month";
    private string _selectedCategory = "distance";
    private RankingList? _ranking;
    private RankingChallengeStatus? _challenge;
    private TopTransportCategoryList? _topTransports;

    public ObservableCollection<RankingEntry> Rankings { get; } = [];
    public ObservableCollection<RankingChallengeEntry> ChallengeEntries { get; } = [];
    public ObservableCollection<TopTransportCategory> TopTransportCategories { get; } = [];

    // Key/label pairs: the key goes to the server, the label is shown.
    public IReadOnlyList<KeyValuePair<string, string>> Periods { get; } =
        [new("week", "Woche"), new("month", "Monat"), new("year", "Jahr")];

    public IReadOnlyList<KeyValuePair<string, string>> Categories { get; } =
        [new("distance", "Kilometer"), new("jobs", "Fahrten"), new("income", "Einnahmen")];

    public StatisticsPageViewModel(DesktopApiClient api, CompanyContext companyContext) : base("Statistiken", "Ranglisten, Challenge und Top-Transporte")
    {
        _api = api;
        _companyContext = companyContext;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public string SelectedPeriod { get => _selectedPeriod; set => SetProperty(ref _selectedPeriod, value); }
    public string SelectedCategory { get => _selectedCategory; set => SetProperty(ref _selectedCategory, value); }
    public RankingList? Ranking { get => _ranking; private set => SetProperty(ref _ranking, value); }

    /// <summary>
    /// Example: an enabled challenge of 7 days with an end time shows "7 Tage · endet " plus that
    /// time in local short format; without an end it shows only "7 Tage"; a disabled or unloaded
    /// challenge shows the no-challenge text.
    /// </summary>
    public string ChallengeText => _challenge is not { Enabled: true } challenge
        ? "Keine Challenge aktiv"
        : challenge.EndsAt is { } endsAt
            ? $"{challenge.PeriodDays} Tage · endet {endsAt.LocalDateTime:g}"
            : $"{challenge.PeriodDays} Tage";

    /// <summary>
    /// Shows the range of the top transports as local short dates, or a dash before anything is
    /// loaded.
    /// </summary>
    public string RangeText => _topTransports is { Range: { } range }
        ? $"{range.From.LocalDateTime:d} – {range.To.LocalDateTime:d}"
        : "—";

    public AsyncRelayCommand RefreshCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            Ranking = null;
            // These fields bypass SetProperty, so nothing is raised until RaiseTexts below.
            _challenge = null;
            _topTransports = null;
            Rankings.Clear();
            ChallengeEntries.Clear();
            TopTransportCategories.Clear();
            RaiseTexts();
            return;
        }

        var companyId = Uri.EscapeDataString(company.Id);
        var period = Uri.EscapeDataString(SelectedPeriod);
        // The category is kept unescaped because it is also the dictionary key for the challenge
        // entries below; only the URL copy is escaped.
        var category = SelectedCategory;
        var rankingTask = _api.GetAsync<RankingList>($"statistics/rankings?companyId={companyId}&period={period}&category={Uri.EscapeDataString(category)}");
        var challengeTask = _api.GetAsync<RankingChallengeStatus>($"statistics/challenge?companyId={companyId}");
        var topTask = _api.GetAsync<TopTransportCategoryList>($"statistics/top-transports?companyId={companyId}&period={period}");
        // If any request fails, WhenAll throws before the assignments below, so the page keeps its
        // previous data and RunAsync shows the error.
        await Task.WhenAll(rankingTask, challengeTask, topTask);

        Ranking = await rankingTask;
        _challenge = await challengeTask;
        _topTransports = await topTask;
        Replace(Rankings, Ranking.Entries);
        // The challenge keeps one list per category; a category without one shows none.
        Replace(ChallengeEntries, _challenge.Entries?.GetValueOrDefault(category) ?? []);
        Replace(TopTransportCategories, _topTransports.Categories);
        RaiseTexts();
    }

    private void RaiseTexts()
    {
        OnPropertyChanged(nameof(ChallengeText));
        OnPropertyChanged(nameof(RangeText));
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}
