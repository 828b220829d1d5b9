// Stand-in for the company's backend API: the drivers' rankings, the weekly challenge and the top
// transports, all computed on every read from the finished jobs of the calendar week, month or year.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class StatisticsRoutes
{
    private static readonly (string Id, string Label, string Unit)[] Categories =
        [("distance", "Kilometer", "km"), ("jobs", "Fahrten", "Fahrten"), ("income", "Einnahmen", "€")];

    public static void MapStatistics(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("statistics/rankings", (HttpContext context, string? companyId, string? period, string? category) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            if (Start(period) is not { } since || Categories.FirstOrDefault(item => item.Id == category) is not { Id: not null } chosen)
                return Api.Fail(400, "Unbekannter Zeitraum oder unbekannte Kategorie.", "VALIDATION_ERROR");
            var entries = Ranked(companyId!, since, DateTimeOffset.UtcNow, chosen.Id)
                .Select((driver, index) => new { rank = index + 1, driverId = driver.Member.S("id"), driverDisplay = Api.Name(driver.Member), value = driver.Value, unit = chosen.Unit })
                .ToList();
            return Api.Ok(new { period, category, since, generatedAt = Api.Now(), lastReset = (string?)null, entries, top3 = entries.Take(3) });
        });

        api.MapGet("statistics/challenge", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            var now = DateTimeOffset.UtcNow;
            var startsAt = Start("week")!.Value;
            var entries = Categories.ToDictionary(item => item.Id, item => Ranked(companyId!, startsAt, now, item.Id).Take(10).Select((driver, index) =>
            {
                var before = Value(Jobs(companyId!, driver.Member.S("id"), startsAt.AddDays(-7), startsAt), item.Id);
                return new
                {
                    rank = index + 1, driverId = driver.Member.S("id"), driverDisplay = Api.Name(driver.Member), value = driver.Value, unit = item.Unit,
                    claimCount = 0, deltaPercent = before == 0 ? 0 : Math.Round((driver.Value - before) * 100 / before, 1)
                };
            }).ToList());
            return Api.Ok(new
            {
                enabled = true, periodDays = 7, startsAt, endsAt = startsAt.AddDays(7), remainingSeconds = (int)(startsAt.AddDays(7) - now).TotalSeconds,
                generatedAt = now, aggregatorUrl = "", entriesPerCategory = 10, entries, claimed = new Dictionary<string, string[]>()
            });
        });

        api.MapGet("statistics/top-transports", (HttpContext context, string? companyId, string? period) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            if (Start(period) is not { } since) return Api.Fail(400, "Unbekannter Zeitraum.", "VALIDATION_ERROR");
            var now = DateTimeOffset.UtcNow;
            var categories = Categories.Select(item => new
            {
                id = item.Id, label = item.Label, unit = item.Unit,
                entries = Ranked(companyId!, since, now, item.Id).Select((driver, index) =>
                {
                    var jobs = Jobs(companyId!, driver.Member.S("id"), since, now);
                    var delivered = jobs.Count(job => job.S("status") != "ABORTED");
                    var hours = jobs.Sum(job => job.D("durationSeconds")) / 3600;
                    var distance = jobs.Sum(job => job.D("distanceKm"));
                    var before = Value(Jobs(companyId!, driver.Member.S("id"), since - (now - since), since), item.Id);
                    var risk = jobs.Count == 0 ? 0 : Math.Round(jobs.Average(job => job.D("damagePercent")) * 10, 1);
                    return new
                    {
                        rank = index + 1, driverId = driver.Member.S("id"), driverDisplay = Api.Name(driver.Member), value = driver.Value, unit = item.Unit,
                        jobCount = jobs.Count, deliveredJobs = delivered, cancelledJobs = jobs.Count - delivered,
                        onTimeJobs = jobs.Count(job => job.B("onTime")), lateJobs = jobs.Count(job => job["onTime"] is not null && !job.B("onTime")), earlyJobs = 0,
                        plannedDrivingHours = Math.Round(jobs.Sum(job => job.D("plannedDistanceKm")) / 70, 1), actualDrivingHours = Math.Round(hours, 1),
                        restHours = 0, pauseHours = 0, driverDistanceKm = distance, averageSpeedKph = hours == 0 ? 0 : Math.Round(distance / hours, 1),
                        maxSpeedKph = jobs.Max(job => job["summary"].D("maximumSpeedKph")), plannedDistanceKm = jobs.Sum(job => job.D("plannedDistanceKm")),
                        completionRate = Math.Round(delivered * 100m / jobs.Count, 1), riskScore = risk, riskLevel = risk >= 50 ? "HIGH" : risk >= 20 ? "MEDIUM" : "LOW",
                        directionKey = driver.Value > before ? "UP" : driver.Value < before ? "DOWN" : "SAME",
                        direction = driver.Value > before ? "steigend" : driver.Value < before ? "fallend" : "gleich",
                        scoreValue = driver.Value, scoreUnit = item.Unit, scoreLabel = item.Label
                    };
                }).ToList()
            });
            return Api.Ok(new { period, range = new { from = since, to = now }, generatedAt = now, lastReset = (string?)null, categories });
        });
    }

    /// <summary>Start of the current calendar week (Monday), month or year in UTC; null for another period.</summary>
    private static DateTimeOffset? Start(string? period)
    {
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        return period switch
        {
            "week" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            "month" => Api.MonthStart(null),
            "year" => new DateTimeOffset(today.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
            _ => null
        };
    }

    private static List<JsonObject> Jobs(string companyId, string? memberId, DateTimeOffset from, DateTimeOffset to) =>
        Api.Of("jobs", companyId).Where(job => job.S("memberId") == memberId && job.S("status") != "RECORDING" && job.T("endedAt") >= from && job.T("endedAt") < to).ToList();

    private static decimal Value(List<JsonObject> jobs, string category) => category switch
    {
        "distance" => jobs.Sum(job => job.D("distanceKm")),
        "jobs" => jobs.Count,
        _ => jobs.Sum(job => job.D("income"))
    };

    /// <summary>The company's drivers with at least one finished job in the range, best first.</summary>
    private static List<(JsonObject Member, decimal Value)> Ranked(string companyId, DateTimeOffset from, DateTimeOffset to, string category) =>
        Api.Of("members", companyId)
            .Select(member => (Member: member, Jobs: Jobs(companyId, member.S("id"), from, to)))
            .Where(driver => driver.Jobs.Count > 0)
            .Select(driver => (driver.Member, Value: Value(driver.Jobs, category)))
            .OrderByDescending(driver => driver.Value)
            .ToList();
}
