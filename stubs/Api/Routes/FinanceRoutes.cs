// Stand-in for the company's backend API: the company account. The bookings are derived on every
// read from the finished jobs (income, fuel at the company's diesel price, route costs, fines,
// cancellation penalties), the completed workshop orders and the posted payroll runs; a reversal is
// stored in "financeTransactions" as a STORNO booking that points at the booking it reverses, which
// then reads as REVERSED.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class FinanceRoutes
{
    public static void MapFinance(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("finance/overview", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var bookings = Bookings(companyId!);
            var months = Enumerable.Range(0, 6).Select(offset => Api.MonthStart(null).AddMonths(-offset)).Select(start =>
            {
                var inMonth = bookings.Where(row => Api.Month(row.T("createdAt")) == Api.Month(start)).ToList();
                return new { key = Api.Month(start), label = Api.MonthLabel(start, shortName: true), income = Sum(inMonth, "CREDIT"), expenses = Sum(inMonth, "DEBIT") };
            });
            var expenses = Sum(bookings, "DEBIT");
            return Api.Ok(new
            {
                summary = new
                {
                    currency = Api.Find("companies", companyId).S("currency") ?? "EUR",
                    balance = Sum(bookings, "CREDIT") - expenses,
                    income = Sum(bookings, "CREDIT"),
                    expenses,
                    fines = bookings.Where(row => row.S("category") == "FINE").Sum(row => row.D("amount")),
                    isSimulation = false
                },
                canManage = Api.CanManage(me),
                transactions = bookings.OrderByDescending(row => row.T("createdAt")),
                months,
                expenseCategories = bookings.Where(row => row.S("direction") == "DEBIT" && row.S("category") != "STORNO")
                    .GroupBy(row => row.S("category"))
                    .Select(group => new
                    {
                        category = group.Key,
                        amount = group.Sum(row => row.D("amount")),
                        sharePercent = expenses == 0 ? 0 : Math.Round(group.Sum(row => row.D("amount")) * 100 / expenses, 1)
                    })
                    .OrderByDescending(item => item.amount)
            });
        });

        api.MapPost("finance/transactions/{id}/reverse", (HttpContext context, string id, string? companyId) =>
        {
            if (Api.Manager(context, companyId) is not { } me) return Api.Forbidden();
            if (Bookings(companyId!).FirstOrDefault(row => row.S("id") == id) is not { } booking) return Api.NotFound();
            if (booking.S("status") != "POSTED" || booking.S("category") == "STORNO")
                return Api.Fail(409, "Nur gebuchte Buchungen lassen sich stornieren.", "INVALID_STATUS");
            var now = Api.Now();
            return Api.Ok(Api.Insert("financeTransactions", "tx", new JsonObject
            {
                ["companyId"] = companyId, ["reverses"] = id, ["direction"] = booking.S("direction") == "CREDIT" ? "DEBIT" : "CREDIT",
                ["status"] = "POSTED", ["amount"] = booking.D("amount"), ["category"] = "STORNO", ["description"] = "Storno: " + booking.S("description"),
                ["receiptRef"] = "STORNO-" + id, ["postedAt"] = now, ["createdAt"] = now, ["jobId"] = booking.S("jobId"), ["author"] = Api.Name(me)
            }));
        });
    }

    private static decimal Sum(IEnumerable<JsonObject> bookings, string direction) =>
        bookings.Where(row => row.S("direction") == direction).Sum(row => row.D("amount"));

    private static List<JsonObject> Bookings(string companyId)
    {
        var fuelPrice = Api.Find("companies", companyId)?["controlling"].D("fuelPricePerLiter") ?? 0;
        var derived = new List<JsonObject>();
        foreach (var job in Api.Of("jobs", companyId).Where(job => job.S("status") != "RECORDING" && job.T("endedAt") is not null))
        {
            var route = $"{job.S("sourceCity")} → {job.S("destinationCity")}";
            derived.Add(Booking($"tx_{job.S("id")}_in", "CREDIT", job.D("income"), "JOB_INCOME", $"{job.S("cargoName")} {route}", job, "System"));
            derived.Add(Booking($"tx_{job.S("id")}_fuel", "DEBIT", Math.Round(job.D("fuelLiters") * fuelPrice, 2), "FUEL", "Diesel " + route, job, "System"));
            derived.Add(Booking($"tx_{job.S("id")}_route", "DEBIT", job.D("costs"), "TOLL", "Maut und Fähren " + route, job, "System"));
            derived.Add(Booking($"tx_{job.S("id")}_fine", "DEBIT", job.D("fineCost"), "FINE", "Bußgeld " + route, job, "System"));
            derived.Add(Booking($"tx_{job.S("id")}_penalty", "DEBIT", job.D("cancellationPenalty"), "PENALTY", "Abbruchstrafe " + route, job, "System"));
        }
        foreach (var order in Api.Of("workshopOrders", companyId).Where(order => order.S("status") == "COMPLETED"))
            derived.Add(Booking($"tx_{order.S("id")}", "DEBIT", order.D("actualCost"), "MAINTENANCE", "Werkstatt: " + order.S("title"), null, order.S("workshopName") ?? "Werkstatt", order.S("completedAt")));
        foreach (var run in Api.Of("payrollRuns", companyId).Where(run => run.S("status") == "POSTED"))
            derived.Add(Booking($"tx_{run.S("id")}", "DEBIT", run.D("totalNet"), "PAYROLL", "Fahrerabrechnung " + run.S("period"), null, run.S("postedBy") ?? "System", run.S("postedAt")));
        var stored = Api.Of("financeTransactions", companyId).ToList();
        var reversed = stored.Select(row => row.S("reverses")).ToHashSet();
        foreach (var row in derived.Where(row => reversed.Contains(row.S("id")))) row["status"] = "REVERSED";
        return derived.Where(row => row.D("amount") > 0).Concat(stored).ToList();
    }

    /// <summary>A job's booking is dated when the job ended, any other at the given time.</summary>
    private static JsonObject Booking(string id, string direction, decimal amount, string category, string description, JsonObject? job, string author, string? at = null) => new()
    {
        ["id"] = id, ["direction"] = direction, ["status"] = "POSTED", ["amount"] = amount, ["category"] = category, ["description"] = description,
        ["receiptRef"] = job is null ? id.ToUpperInvariant() : "JOB-" + job.S("id"), ["postedAt"] = at ?? job.S("endedAt"), ["createdAt"] = at ?? job.S("endedAt"),
        ["jobId"] = job.S("id"), ["author"] = author
    };
}
