// Stand-in for the company's backend API: the drivers' careers. XP, level, achievements and the
// leaderboard are computed on every read from each member's finished jobs: 50 XP a job plus one
// per 10 km, and an achievement's reward once its target is reached.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class CareerRoutes
{
    private static readonly (string Key, string Title, string Description, string Icon, int RewardXp, string Metric, decimal Target, string Unit)[] Achievements =
    [
        ("FIRST_JOB", "Erste Fahrt", "Schließe deine erste Fahrt ab.", "truck", 50, "jobs", 1, "Fahrten"),
        ("FIRST_1000_KM", "Erste 1.000 km", "Fahre 1.000 km.", "road", 100, "kilometers", 1000, "km"),
        ("KM_10000", "Vielfahrer", "Fahre 10.000 km.", "road", 300, "kilometers", 10000, "km"),
        ("DAMAGE_FREE_10", "Sorgfältig", "Liefere 10 Fahrten ohne Schaden.", "shield", 200, "damageFreeJobs", 10, "Fahrten"),
        ("CONTRACTS_5", "Verlässlich", "Liefere 5 Aufträge der Disposition.", "clipboard", 150, "contractDeliveries", 5, "Aufträge")
    ];

    public static void MapCareer(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("career/overview", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var board = Api.ActiveMembers(companyId)
                .Select(Career).OrderByDescending(career => career.Xp).ToList();
            var mine = board.First(career => career.Member.S("id") == me.S("id"));
            var achievements = Achievements.Select((item, index) =>
            {
                var current = mine.Metrics[item.Metric];
                return new
                {
                    id = $"ach_{index + 1}", key = item.Key, title = item.Title, description = item.Description, icon = item.Icon, rewardXp = item.RewardXp,
                    earned = current >= item.Target, awardedAt = (string?)null, current = Math.Min(current, item.Target), target = item.Target,
                    percent = Math.Round(Math.Min(current, item.Target) * 100 / item.Target, 1), unit = item.Unit
                };
            }).ToList();
            var level = Level(mine.Xp);
            return Api.Ok(new
            {
                profile = new
                {
                    memberId = me.S("id"), displayName = Api.Name(me), level, title = Title(level), currentXp = mine.Xp,
                    currentLevelXp = LevelXp(level), nextLevelXp = LevelXp(level + 1), xpIntoLevel = mine.Xp - LevelXp(level),
                    xpForNextLevel = LevelXp(level + 1) - LevelXp(level),
                    percent = Math.Round((mine.Xp - LevelXp(level)) * 100m / (LevelXp(level + 1) - LevelXp(level)), 1),
                    operationalXp = mine.Xp - mine.AchievementXp, achievementXp = mine.AchievementXp, rank = board.IndexOf(mine) + 1,
                    metrics = mine.Metrics
                },
                achievements,
                unlockedAchievements = achievements.Count(item => item.earned),
                totalAchievements = achievements.Count,
                leaderboardEnabled = true,
                leaderboard = board.Select((career, index) => new
                {
                    rank = index + 1, memberId = career.Member.S("id"), displayName = Api.Name(career.Member), xp = career.Xp,
                    level = Level(career.Xp), title = Title(Level(career.Xp)), jobs = (int)career.Metrics["jobs"], kilometers = career.Metrics["kilometers"]
                }),
                generatedAt = Api.Now()
            });
        });
    }

    private static (JsonObject Member, Dictionary<string, decimal> Metrics, int Xp, int AchievementXp) Career(JsonObject member)
    {
        var jobs = Api.Of("jobs", member.S("companyId")).Where(job => job.S("memberId") == member.S("id") && job.S("status") is not ("RECORDING" or "ABORTED")).ToList();
        var metrics = new Dictionary<string, decimal>
        {
            ["jobs"] = jobs.Count,
            ["kilometers"] = jobs.Sum(job => job.D("distanceKm")),
            ["cargoWeightKg"] = jobs.Sum(job => job.D("cargoWeightKg")),
            ["damageFreeJobs"] = jobs.Count(job => job.D("damagePercent") == 0),
            ["fineFreeJobs"] = jobs.Count(job => job.D("fineCost") == 0),
            ["maxDistanceKm"] = jobs.Select(job => job.D("distanceKm")).DefaultIfEmpty().Max(),
            ["maxCargoWeightKg"] = jobs.Select(job => job.D("cargoWeightKg")).DefaultIfEmpty().Max(),
            ["contractDeliveries"] = jobs.Count(job => job.S("assignmentId") is not null)
        };
        var achievementXp = Achievements.Where(item => metrics[item.Metric] >= item.Target).Sum(item => item.RewardXp);
        return (member, metrics, (int)(jobs.Count * 50 + metrics["kilometers"] / 10) + achievementXp, achievementXp);
    }

    /// <summary>Level n starts at 500·n·(n−1) XP: 0, 1000, 3000, 6000, …</summary>
    private static int LevelXp(int level) => 500 * level * (level - 1);

    private static int Level(int xp)
    {
        var level = 1;
        while (LevelXp(level + 1) <= xp) level++;
        return level;
    }

    private static string Title(int level) => level switch { < 3 => "Einsteiger", < 6 => "Fernfahrer", _ => "Profi" };
}
