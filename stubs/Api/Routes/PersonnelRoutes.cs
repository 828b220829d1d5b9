// Stand-in for the company's backend API: personnel (compensation plans, monthly payroll runs,
// absences). A payroll run is computed from each member's plan and finished jobs of the month; it can
// be regenerated while it is a draft, then approved and posted once.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class PersonnelRoutes
{
    private static readonly string[] PlanFields = ["model", "fixedMonthly", "perJob", "perKm", "damageFreeBonus", "onTimeBonus", "economyBonus", "economyThresholdLPer100Km", "deductFines", "damageDeductionPerPercent", "rejectedJobDeduction", "isActive"];

    public static void MapPersonnel(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("personnel/overview", (HttpContext context, string? companyId, string? period) =>
            Api.Member(context, companyId) is { } me ? Api.Ok(Overview(companyId!, Api.MonthStart(period), me)) : Api.Forbidden());

        api.MapPut("personnel/plans/{memberId}", (HttpContext context, string memberId, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (!Api.Of("members", companyId).Any(member => member.S("id") == memberId)) return Api.NotFound();
            var plan = Plan(companyId!, memberId);
            if (plan.Parent is null) Api.Table("plans").Add(plan);
            plan.Copy(body, PlanFields);
            return Api.Ok(plan);
        });

        api.MapPost("personnel/payroll/generate", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is not { } me) return Api.Forbidden();
            var period = Api.Month(Api.MonthStart(body.S("period")));
            var previous = Api.Of("payrollRuns", companyId).FirstOrDefault(run => run.S("period") == period);
            if (previous is not null && previous.S("status") != "DRAFT")
                return Api.Fail(409, "Die Abrechnung dieses Monats ist bereits freigegeben.", "PAYROLL_LOCKED");
            if (previous is not null) Api.Table("payrollRuns").Remove(previous);
            return Api.Ok(Api.Insert("payrollRuns", "run", Generate(companyId!, period, me)));
        });

        foreach (var (step, from, to, stamp) in new[] { ("approve", "DRAFT", "APPROVED", "approved"), ("post", "APPROVED", "POSTED", "posted") })
            api.MapPost($"personnel/payroll/{{id}}/{step}", (HttpContext context, string id) =>
            {
                if (Api.Load(context, "payrollRuns", id, true, out var run, out var me) is { } error) return error;
                if (!CanApprove(me)) return Api.Forbidden();
                if (run.S("status") != from)
                    return Api.Fail(409, step == "approve" ? "Nur ein Entwurf kann freigegeben werden." : "Nur eine freigegebene Abrechnung kann gebucht werden.", "PAYROLL_STATUS");
                run["status"] = to;
                run[$"{stamp}At"] = Api.Now();
                run[$"{stamp}By"] = Api.Name(me);
                return Api.Ok(run);
            });

        // Members enter their own absences for confirmation; a manager's entry counts as confirmed.
        // The client sends the member id under the name driverUserId, so a user id is taken too.
        api.MapPost("personnel/absences", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var driverId = body.S("driverUserId");
            if (Api.Of("members", companyId).FirstOrDefault(member => member.S("id") == driverId || member.S("userId") == driverId) is not { } member) return Api.NotFound();
            if (member != me && !Api.CanManage(me)) return Api.Forbidden();
            if (body.T("to") < body.T("from")) return Api.Fail(400, "Das Ende der Abwesenheit liegt vor dem Beginn.", "INVALID_RANGE");
            return Api.Ok(Api.Insert("absences", "abs", new JsonObject
            {
                ["companyId"] = companyId, ["memberId"] = member.S("id"), ["type"] = body.S("type"), ["status"] = Api.CanManage(me) ? "APPROVED" : "PLANNED",
                ["startsAt"] = body.S("from"), ["endsAt"] = body.S("to"), ["note"] = body.S("note") ?? string.Empty
            }));
        });

        api.MapPatch("personnel/absences/{id}", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "absences", id, false, out var absence, out var me) is { } error) return error;
            var status = body.S("status");
            if (!(Api.CanManage(me) || status == "CANCELLED" && absence.S("memberId") == me.S("id"))) return Api.Forbidden();
            if (absence.S("status") == "CANCELLED" || status is not ("APPROVED" or "CANCELLED"))
                return Api.Fail(409, "Dieser Statuswechsel ist nicht möglich.", "INVALID_STATUS");
            absence["status"] = status;
            return Api.Ok(absence);
        });
    }

    private static bool CanApprove(JsonObject member) => Api.HasRole(member, "OWNER", "MANAGEMENT");

    /// <summary>The member's stored plan, or an inactive default one that is not stored yet.</summary>
    private static JsonObject Plan(string companyId, string memberId) =>
        Api.Of("plans", companyId).FirstOrDefault(plan => plan.S("memberId") == memberId)
        ?? new JsonObject { ["companyId"] = companyId, ["memberId"] = memberId, ["model"] = "PER_KM", ["economyThresholdLPer100Km"] = 35, ["isActive"] = false };

    /// <summary>
    /// Counts of damage-free, on-time and economic jobs and the three scores (0–100): safety is the
    /// share of jobs without damage or fine, economy the share under the consumption threshold,
    /// performance the mean of both with the on-time share.
    /// </summary>
    private static (int DamageFree, int OnTime, int Economic, decimal Safety, decimal Economy, decimal Performance) Rate(List<JsonObject> jobs, decimal threshold)
    {
        var damageFree = jobs.Count(job => job.D("damagePercent") == 0);
        var onTime = jobs.Count(job => job.B("onTime"));
        var economic = jobs.Count(job => job.D("distanceKm") > 0 && job.D("fuelLiters") / job.D("distanceKm") * 100 <= threshold);
        decimal Share(int part) => jobs.Count > 0 ? Math.Round(100m * part / jobs.Count, 1) : 0;
        var safety = Share(jobs.Count(job => job.D("damagePercent") == 0 && job.D("fineCost") == 0));
        return (damageFree, onTime, economic, safety, Share(economic), Math.Round((safety + Share(economic) + Share(onTime)) / 3, 1));
    }

    private static JsonObject Generate(string companyId, string period, JsonObject me)
    {
        var items = new JsonArray();
        foreach (var member in Api.ActiveMembers(companyId))
        {
            var plan = Plan(companyId, member.S("id")!);
            if (!plan.B("isActive")) continue;
            var jobs = Api.DoneJobs(companyId, period).Where(job => job.S("memberId") == member.S("id")).ToList();
            var rejected = Api.Of("contracts", companyId).SelectMany(ContractRoutes.Assignments)
                .Count(assignment => assignment.S("memberId") == member.S("id") && assignment.S("status") == "REJECTED" && Api.Month(assignment.T("respondedAt")) == period);
            var model = plan.S("model");
            var kilometers = jobs.Sum(job => job.D("distanceKm"));
            var threshold = plan.D("economyThresholdLPer100Km");
            var rating = Rate(jobs, threshold);
            var fixedAmount = model is "FIXED" or "HYBRID" ? plan.D("fixedMonthly") : 0;
            var jobAmount = model is "PER_JOB" or "HYBRID" ? plan.D("perJob") * jobs.Count : 0;
            var kilometerAmount = model is "PER_KM" or "HYBRID" ? Math.Round(plan.D("perKm") * kilometers, 2) : 0;
            var (damageFreeBonus, onTimeBonus, economyBonus) = (plan.D("damageFreeBonus") * rating.DamageFree, plan.D("onTimeBonus") * rating.OnTime, plan.D("economyBonus") * rating.Economic);
            var fines = plan.B("deductFines") ? jobs.Sum(job => job.D("fineCost")) : 0;
            var damage = Math.Round(plan.D("damageDeductionPerPercent") * jobs.Sum(job => job.D("damagePercent")), 2);
            var rejectedAmount = plan.D("rejectedJobDeduction") * rejected;
            var gross = fixedAmount + jobAmount + kilometerAmount + damageFreeBonus + onTimeBonus + economyBonus;
            items.Add(JsonSerializer.SerializeToNode(new
            {
                id = Api.NewId("pi"),
                memberId = member.S("id"),
                displayName = Api.Name(member),
                compensationModel = model,
                completedJobs = jobs.Count,
                rejectedJobs = rejected,
                distanceKm = kilometers,
                fixedAmount,
                jobAmount,
                kilometerAmount,
                damageFreeBonusAmount = damageFreeBonus,
                onTimeBonusAmount = onTimeBonus,
                economyBonusAmount = economyBonus,
                fineDeductionAmount = fines,
                damageDeductionAmount = damage,
                rejectedDeductionAmount = rejectedAmount,
                grossAmount = gross,
                deductionAmount = fines + damage + rejectedAmount,
                netAmount = Math.Max(0, gross - fines - damage - rejectedAmount),
                safetyScore = rating.Safety,
                economyScore = rating.Economy,
                performanceScore = rating.Performance,
                breakdown = new
                {
                    damageFreeJobs = rating.DamageFree,
                    onTimeJobs = rating.OnTime,
                    economicJobs = rating.Economic,
                    averageConsumption = kilometers > 0 ? Math.Round(jobs.Sum(job => job.D("fuelLiters")) / kilometers * 100, 1) : 0,
                    economyThresholdLPer100Km = threshold
                }
            }));
        }
        var rows = items.OfType<JsonObject>().ToList();
        return new JsonObject
        {
            ["companyId"] = companyId, ["period"] = period, ["status"] = "DRAFT", ["currency"] = Api.Find("companies", companyId).S("currency") ?? "EUR",
            ["totalGross"] = rows.Sum(item => item.D("grossAmount")),
            ["totalBonuses"] = rows.Sum(item => item.D("damageFreeBonusAmount") + item.D("onTimeBonusAmount") + item.D("economyBonusAmount")),
            ["totalDeductions"] = rows.Sum(item => item.D("deductionAmount")),
            ["totalNet"] = rows.Sum(item => item.D("netAmount")),
            ["approvedAt"] = null, ["postedAt"] = null, ["generatedBy"] = Api.Name(me), ["approvedBy"] = null, ["postedBy"] = null,
            ["items"] = items
        };
    }

    private static object Overview(string companyId, DateTimeOffset start, JsonObject me)
    {
        var period = Api.Month(start);
        var viewAll = Api.CanManage(me);
        bool Visible(string? memberId) => viewAll || memberId == me.S("id");
        var members = Api.Of("members", companyId).Where(member => member.S("status") is "ACTIVE" or "PROBATION" or "SUSPENDED" && Visible(member.S("id"))).ToList();
        var run = Api.Of("payrollRuns", companyId).FirstOrDefault(item => item.S("period") == period);
        var jobs = Api.DoneJobs(companyId, period).ToList();
        return new
        {
            period = new { key = period, label = Api.MonthLabel(start) },
            currency = Api.Find("companies", companyId).S("currency") ?? "EUR",
            canViewAll = viewAll,
            canManage = viewAll,
            canApprove = CanApprove(me),
            ownMemberId = me.S("id"),
            plans = members.Select(member => Plan(companyId, member.S("id")!).With(
                ("displayName", Api.Name(member)), ("memberStatus", member.S("status")), ("title", member.S("title") ?? "Fahrer"))),
            run = run?.With(("items", new JsonArray(run["items"]!.AsArray().OfType<JsonObject>().Where(item => Visible(item.S("memberId"))).Select(item => item.DeepClone()).ToArray()))),
            // The ranking compares the whole company, so drivers see it too.
            ranking = Api.Of("members", companyId).Select(member => (Member: member, Jobs: jobs.Where(job => job.S("memberId") == member.S("id")).ToList()))
                .Where(entry => entry.Jobs.Count > 0)
                .Select(entry => (entry.Member, entry.Jobs, Rating: Rate(entry.Jobs, Plan(companyId, entry.Member.S("id")!).D("economyThresholdLPer100Km"))))
                .OrderByDescending(entry => entry.Rating.Performance)
                .Select((entry, index) => new
                {
                    rank = index + 1,
                    memberId = entry.Member.S("id"),
                    displayName = Api.Name(entry.Member),
                    completedJobs = entry.Jobs.Count,
                    distanceKm = entry.Jobs.Sum(job => job.D("distanceKm")),
                    safetyScore = entry.Rating.Safety,
                    economyScore = entry.Rating.Economy,
                    performanceScore = entry.Rating.Performance
                }),
            absences = Api.Of("absences", companyId)
                .Where(absence => Visible(absence.S("memberId")) && absence.T("endsAt") >= start && absence.T("startsAt") < start.AddMonths(1))
                .OrderBy(absence => absence.T("startsAt"))
                .Select(absence => absence.With(("displayName", Api.Name(Api.Find("members", absence.S("memberId"))))))
        };
    }
}
