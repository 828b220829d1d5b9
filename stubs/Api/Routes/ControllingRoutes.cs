// Stand-in for the company's backend API: controlling. The month's figures are computed from the
// finished jobs, the company's cost settings ("controlling" on the company row), the finished
// workshop orders and the posted payroll runs.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class ControllingRoutes
{
    private static readonly string[] Amounts = ["fuelPricePerLiter", "monthlyRevenueTarget", "monthlyExpenseBudget", "monthlyProfitTarget", "monthlyPayroll", "monthlyInsurance", "monthlyLeasing", "monthlyTaxes", "monthlyOtherCosts"];
    private static readonly string[] RecurringCosts = ["monthlyPayroll", "monthlyInsurance", "monthlyLeasing", "monthlyTaxes", "monthlyOtherCosts"];

    public static void MapControlling(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("controlling/overview", (HttpContext context, string? companyId, string? month) =>
            Api.Member(context, companyId) is { } me ? Api.Ok(Overview(companyId!, Api.MonthStart(month), me)) : Api.Forbidden());

        api.MapPatch("controlling/settings", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (Amounts.Any(key => body.D(key) < 0)) return Api.Fail(400, "Kosten und Ziele dürfen nicht negativ sein.", "INVALID_SETTINGS");
            var config = Config(companyId!);
            config.Copy(body, [.. Amounts, "maintenanceAutoBlock"]);
            return Api.Ok(config);
        });
    }

    private static JsonObject Config(string companyId) => (JsonObject)(Api.Find("companies", companyId)!["controlling"] ??= new JsonObject());

    private static decimal PerKm(decimal amount, decimal kilometers) => kilometers > 0 ? Math.Round(amount / kilometers, 2) : 0;

    private static object Goal(decimal current, decimal target, bool budget) => new
    {
        current,
        target,
        progressPercent = target > 0 ? Math.Round(current / target * 100, 1) : 0,
        reached = !budget && target > 0 && current >= target,
        exceeded = budget && target > 0 && current > target
    };

    private static object Overview(string companyId, DateTimeOffset start, JsonObject me)
    {
        var month = Api.Month(start);
        var config = Config(companyId);
        var fuelPrice = config.D("fuelPricePerLiter");
        var recurring = RecurringCosts.Sum(key => config.D(key));
        decimal JobCost(JsonObject job) => Math.Round(job.D("fuelLiters") * fuelPrice + job.D("costs") + job.D("fineCost") + job.D("cancellationPenalty"), 2);

        // Fixed costs count for months that have begun; workshop bills and posted payroll in the
        // month they were booked.
        (decimal Revenue, decimal Expenses, decimal Distance, int Jobs) Totals(string key)
        {
            var jobs = Api.DoneJobs(companyId, key).ToList();
            var workshop = Api.Of("workshopOrders", companyId).Where(order => order.S("status") == "COMPLETED" && Api.Month(order.T("completedAt")) == key).Sum(order => order.D("actualCost"));
            var payroll = Api.Of("payrollRuns", companyId).Where(run => run.S("period") == key && run.S("status") == "POSTED").Sum(run => run.D("totalNet"));
            var fixedCosts = string.CompareOrdinal(key, Api.Month(DateTimeOffset.UtcNow)) <= 0 ? recurring : 0;
            return (jobs.Sum(job => job.D("income")), jobs.Sum(JobCost) + workshop + payroll + fixedCosts, jobs.Sum(job => job.D("distanceKm")), jobs.Count);
        }

        var (revenue, expenses, distance, count) = Totals(month);
        var profit = revenue - expenses;
        var monthJobs = Api.DoneJobs(companyId, month).OrderByDescending(job => job.T("endedAt")).ToList();
        var fuelLiters = monthJobs.Sum(job => job.D("fuelLiters"));
        var monthSeconds = (decimal)(start.AddMonths(1) - start).TotalSeconds;
        var autoBlock = config.B("maintenanceAutoBlock");
        var trucks = Api.Of("assets", companyId).Where(asset => asset.S("assetType") == "TRUCK" && asset.S("status") != "RETIRED").ToList();

        var vehicles = trucks.Select(asset =>
        {
            var jobs = monthJobs.Where(job => job.S("vehicleId") == asset.S("id")).ToList();
            var (income, cost, kilometers, seconds) = (jobs.Sum(job => job.D("income")), jobs.Sum(JobCost), jobs.Sum(job => job.D("distanceKm")), jobs.Sum(job => job.D("durationSeconds")));
            return new
            {
                id = asset.S("id"),
                internalNumber = asset.S("internalNumber"),
                name = asset.S("name"),
                status = asset.S("status"),
                jobs = jobs.Count,
                distanceKm = kilometers,
                durationSeconds = (int)seconds,
                revenue = income,
                expenses = cost,
                serviceDue = asset.Dn("nextServiceAtKm") <= asset.D("odometerKm"),
                profit = income - cost,
                costPerKm = PerKm(cost, kilometers),
                utilizationPercent = Math.Round(seconds / monthSeconds * 100, 1)
            };
        }).ToList();

        var budget = config.D("monthlyExpenseBudget");
        var alerts = new List<object>();
        if (budget > 0 && expenses > budget)
            alerts.Add(new { severity = "CRITICAL", title = "Budget überschritten", message = $"Die Ausgaben liegen bei {Math.Round(expenses / budget * 100)} % des Budgets." });
        else if (budget > 0 && expenses >= budget * 0.8m)
            alerts.Add(new { severity = "WARNING", title = "Budget", message = $"Die Ausgaben liegen bei {Math.Round(expenses / budget * 100)} % des Budgets." });
        if (profit < 0)
            alerts.Add(new { severity = "CRITICAL", title = "Verlust", message = "Der Monat schließt bisher mit Verlust ab." });
        foreach (var vehicle in vehicles.Where(vehicle => vehicle.serviceDue))
            alerts.Add(new { severity = "WARNING", title = "Wartung fällig", message = $"{vehicle.internalNumber} hat das Serviceintervall erreicht." });

        return new
        {
            period = new { key = month, label = Api.MonthLabel(start) },
            currency = Api.Find("companies", companyId).S("currency") ?? "EUR",
            canManage = Api.CanManage(me),
            config,
            summary = new
            {
                revenue,
                expenses,
                profit,
                completedJobs = count,
                distanceKm = distance,
                costPerKm = PerKm(expenses, distance),
                profitPerKm = PerKm(profit, distance),
                fuelLiters,
                fuelCost = Math.Round(fuelLiters * fuelPrice, 2),
                averageFleetUtilizationPercent = vehicles.Count > 0 ? Math.Round(vehicles.Average(vehicle => vehicle.utilizationPercent), 1) : 0
            },
            goals = new
            {
                revenue = Goal(revenue, config.D("monthlyRevenueTarget"), false),
                expenses = Goal(expenses, budget, true),
                profit = Goal(profit, config.D("monthlyProfitTarget"), false)
            },
            alerts,
            drivers = monthJobs.GroupBy(job => job.S("memberId")).Select(group =>
            {
                var (income, cost, kilometers) = (group.Sum(job => job.D("income")), group.Sum(JobCost), group.Sum(job => job.D("distanceKm")));
                return new
                {
                    id = group.Key,
                    displayName = Api.Name(Api.Find("members", group.Key)),
                    jobs = group.Count(),
                    distanceKm = kilometers,
                    fuelLiters = group.Sum(job => job.D("fuelLiters")),
                    revenue = income,
                    expenses = cost,
                    profit = income - cost,
                    costPerKm = PerKm(cost, kilometers),
                    profitPerKm = PerKm(income - cost, kilometers)
                };
            }),
            vehicles,
            jobs = monthJobs.Select(job => new
            {
                id = job.S("id"),
                route = $"{job.S("sourceCity")} → {job.S("destinationCity")}",
                cargoName = job.S("cargoName"),
                driver = Api.Name(Api.Find("members", job.S("memberId"))),
                vehicle = Api.Find("assets", job.S("vehicleId")).S("internalNumber") ?? "—",
                endedAt = job.T("endedAt"),
                distanceKm = job.D("distanceKm"),
                fuelLiters = job.D("fuelLiters"),
                revenue = job.D("income"),
                expenses = JobCost(job),
                profit = job.D("income") - JobCost(job),
                costPerKm = PerKm(JobCost(job), job.D("distanceKm"))
            }),
            trends = Enumerable.Range(-5, 6).Select(offset => start.AddMonths(offset)).Select(trend =>
            {
                var totals = Totals(Api.Month(trend));
                return new
                {
                    key = Api.Month(trend),
                    label = Api.MonthLabel(trend, shortName: true),
                    revenue = totals.Revenue,
                    expenses = totals.Expenses,
                    profit = totals.Revenue - totals.Expenses,
                    distanceKm = totals.Distance,
                    jobs = totals.Jobs
                };
            }),
            recurringCosts = new { total = recurring, appliedMonth = string.CompareOrdinal(month, Api.Month(DateTimeOffset.UtcNow)) <= 0 ? month : null },
            maintenancePolicy = new { autoBlockEnabled = autoBlock, blockedNow = autoBlock ? trucks.Count(asset => asset.S("status") == "MAINTENANCE") : 0 }
        };
    }
}
