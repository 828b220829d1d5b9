// Stand-in for the company's backend API: the workshop (orders, maintenance schedules, vehicle
// deadlines). Due states, costs and summary are computed on every read; starting and finishing an
// order moves the vehicle in and out of the workshop.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class WorkshopRoutes
{
    public static void MapWorkshop(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("workshop/overview", (HttpContext context, string? companyId) =>
            Api.Member(context, companyId) is { } me ? Api.Ok(Overview(companyId!, me)) : Api.Forbidden());

        // Drivers may report damage or repair needs; only managers plan dates.
        api.MapPost("workshop/orders", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var manage = Api.CanManage(me);
            if (!manage && body.S("type") is not ("DAMAGE" or "REPAIR"))
                return Api.Fail(403, "Fahrer können nur Schäden oder Reparaturbedarf melden.", "FORBIDDEN");
            if (Asset(companyId, body.S("assetId")) is null) return Api.NotFound();
            var order = new JsonObject
            {
                ["companyId"] = companyId, ["scheduleId"] = null, ["workshopName"] = null, ["estimatedCost"] = null, ["actualCost"] = null, ["plannedAt"] = null,
                ["dueAt"] = null, ["startedAt"] = null, ["completedAt"] = null, ["reportedAt"] = Api.Now(), ["reportedBy"] = Api.Name(me)
            };
            order.Copy(body, "assetType", "assetId", "scheduleId", "type", "priority", "title", "description", "workshopName", "odometerKm", "estimatedCost");
            if (manage) order.Copy(body, "plannedAt", "dueAt");
            order["status"] = order.S("plannedAt") is null ? "REPORTED" : "PLANNED";
            Api.Insert("workshopOrders", "wo", order);
            if (!manage)
                foreach (var manager in Api.ActiveMembers(companyId).Where(Api.CanManage))
                    Api.Notify(manager, "WORKSHOP_ORDER_REPORTED", "Neue Werkstattmeldung", $"{Api.Name(me)}: {order.S("title")}", "/workshop", new { companyId, orderId = order.S("id") });
            return Api.Ok(order);
        });

        // The body either edits the order or carries a status change.
        api.MapPatch("workshop/orders/{id}", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "workshopOrders", id, true, out var order, out _) is { } error) return error;
            var status = body.S("status");
            if (status is null)
            {
                order.Copy(body, "priority", "title", "description", "workshopName", "odometerKm", "estimatedCost", "actualCost", "plannedAt", "dueAt");
                if (order.S("status") == "REPORTED" && order.S("plannedAt") is not null) order["status"] = "PLANNED";
                return Api.Ok(order);
            }
            var previous = order.S("status");
            if (previous is "COMPLETED" or "CANCELLED" || status is not ("IN_PROGRESS" or "COMPLETED" or "CANCELLED"))
                return Api.Fail(409, "Dieser Statuswechsel ist nicht möglich.", "INVALID_STATUS");
            order["status"] = status;
            foreach (var key in new[] { "actualCost", "odometerKm" })
                if (body[key] is { } value) order[key] = value.DeepClone();
            var asset = Api.Find("assets", order.S("assetId"));
            if (asset is not null && order.D("odometerKm") > asset.D("odometerKm")) asset["odometerKm"] = order.D("odometerKm");
            if (status == "IN_PROGRESS")
            {
                order["startedAt"] = Api.Now();
                if (asset is not null) asset["status"] = "MAINTENANCE";
            }
            else if (previous == "IN_PROGRESS" && asset is not null) asset["status"] = "AVAILABLE";
            if (status == "COMPLETED")
            {
                order["completedAt"] = Api.Now();
                // A finished maintenance order moves its schedule on by the schedule's intervals.
                if (Api.Find("schedules", order.S("scheduleId")) is { } schedule)
                {
                    schedule["lastCompletedAt"] = Api.Now();
                    if (schedule.Dn("intervalMonths") is { } months) schedule["nextDueAt"] = DateTimeOffset.UtcNow.AddMonths((int)months).ToString("O");
                    if (schedule.Dn("intervalKm") is { } kilometers) schedule["nextDueOdometerKm"] = asset.D("odometerKm") + kilometers;
                }
            }
            return Api.Ok(order);
        });

        api.MapPost("workshop/schedules", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (Asset(companyId, body.S("assetId")) is not { } asset) return Api.NotFound();
            var schedule = new JsonObject
            {
                ["companyId"] = companyId, ["isActive"] = true, ["lastCompletedAt"] = null,
                ["nextDueOdometerKm"] = body.Dn("nextDueKm") ?? asset.D("odometerKm") + body.Dn("intervalKm")
            };
            schedule.Copy(body, "assetType", "assetId", "title", "intervalKm", "intervalMonths", "nextDueAt", "notes");
            return Api.Ok(Api.Insert("schedules", "ws", schedule));
        });

        api.MapPatch("workshop/schedules/{id}", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "schedules", id, true, out var schedule, out _) is { } error) return error;
            schedule.Copy(body, "isActive");
            return Api.Ok(schedule);
        });

        api.MapPost("workshop/deadlines", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (Asset(companyId, body.S("assetId")) is null) return Api.NotFound();
            var deadline = new JsonObject { ["companyId"] = companyId, ["status"] = "ACTIVE", ["completedAt"] = null };
            deadline.Copy(body, "assetType", "assetId", "type", "title", "dueAt", "reminderDays", "notes");
            return Api.Ok(Api.Insert("deadlines", "wd", deadline));
        });

        api.MapPatch("workshop/deadlines/{id}", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "deadlines", id, true, out var deadline, out _) is { } error) return error;
            if (deadline.S("status") != "ACTIVE" || body.S("status") is not ("COMPLETED" or "CANCELLED"))
                return Api.Fail(409, "Nur offene Termine können erledigt oder storniert werden.", "INVALID_STATUS");
            deadline["status"] = body.S("status");
            if (body.S("status") == "COMPLETED") deadline["completedAt"] = Api.Now();
            return Api.Ok(deadline);
        });
    }

    private static JsonObject? Asset(string? companyId, string? assetId) => Api.Of("assets", companyId).FirstOrDefault(asset => asset.S("id") == assetId);

    private static string Label(string? assetId) => Api.Find("assets", assetId) is { } asset ? $"{asset.S("internalNumber")} · {asset.S("name")}" : "—";

    private static string DueState(DateTimeOffset? due, decimal soonDays, DateTimeOffset now) =>
        due < now ? "OVERDUE" : due < now.AddDays((double)soonDays) ? "DUE_SOON" : "ON_TRACK";

    private static object Overview(string companyId, JsonObject me)
    {
        var now = DateTimeOffset.UtcNow;
        var orders = Api.Of("workshopOrders", companyId).OrderByDescending(order => order.T("reportedAt")).Select(order => order.With(
            ("assetLabel", Label(order.S("assetId"))),
            ("scheduleTitle", Api.Find("schedules", order.S("scheduleId")).S("title")),
            ("dueState", order.S("status") is "COMPLETED" or "CANCELLED" ? "INACTIVE" : DueState(order.T("dueAt"), 7, now)))).ToList();
        var schedules = Api.Of("schedules", companyId).Select(schedule =>
        {
            var odometer = Api.Find("assets", schedule.S("assetId")).D("odometerKm");
            var remaining = schedule.Dn("nextDueOdometerKm") - odometer;
            var state = !schedule.B("isActive") ? "INACTIVE" : remaining <= 0 ? "OVERDUE" : DueState(schedule.T("nextDueAt"), 30, now);
            if (state == "ON_TRACK" && remaining < 2500) state = "DUE_SOON";
            return schedule.With(("assetLabel", Label(schedule.S("assetId"))), ("currentOdometerKm", odometer), ("distanceRemainingKm", remaining), ("dueState", state));
        }).ToList();
        var deadlines = Api.Of("deadlines", companyId).OrderBy(deadline => deadline.T("dueAt")).Select(deadline => deadline.With(
            ("assetLabel", Label(deadline.S("assetId"))),
            ("dueState", deadline.S("status") != "ACTIVE" ? "INACTIVE" : DueState(deadline.T("dueAt"), deadline.D("reminderDays"), now)))).ToList();
        var dated = orders.Concat(schedules).Concat(deadlines).ToList();
        var completed = orders.Where(order => order.S("status") == "COMPLETED").ToList();
        return new
        {
            canManage = Api.CanManage(me),
            currency = Api.Find("companies", companyId).S("currency") ?? "EUR",
            summary = new
            {
                open = orders.Count(order => order.S("status") is "REPORTED" or "PLANNED"),
                inWorkshop = orders.Count(order => order.S("status") == "IN_PROGRESS"),
                overdue = dated.Count(item => item.S("dueState") == "OVERDUE"),
                dueSoon = dated.Count(item => item.S("dueState") == "DUE_SOON"),
                monthlyCost = completed.Where(order => Api.Month(order.T("completedAt")) == Api.Month(now)).Sum(order => order.D("actualCost")),
                totalCost = completed.Sum(order => order.D("actualCost"))
            },
            assets = Api.Of("assets", companyId).Where(asset => asset.S("status") != "RETIRED").Select(asset => new
            {
                assetType = asset.S("assetType"),
                id = asset.S("id"),
                label = Label(asset.S("id")),
                odometerKm = asset.D("odometerKm"),
                status = asset.S("status"),
                assignedMemberId = asset.S("assignedMemberId")
            }),
            orders,
            schedules,
            deadlines,
            costLeaders = completed.GroupBy(order => order.S("assetId")).Select(group => new
            {
                assetId = group.Key,
                assetLabel = Label(group.Key),
                totalCost = group.Sum(order => order.D("actualCost")),
                orders = group.Count()
            }).OrderByDescending(leader => leader.totalCost).Take(5)
        };
    }
}
