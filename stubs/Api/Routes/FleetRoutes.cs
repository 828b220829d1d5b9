// Stand-in for the company's backend API: the fleet. Vehicles live in "assets" (shared with the
// workshop); live state, service flags, the summary and the maintenance history (completed workshop
// orders) are computed on every read. The garage sync matches a driver's game trucks to the rows it
// created before, adds new ones and marks the ones no longer in the save.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class FleetRoutes
{
    private static readonly string[] AssetFields =
        ["assetType", "internalNumber", "name", "licensePlate", "status", "odometerKm", "manufacturer", "model", "nextServiceAtKm", "assignedMemberId", "notes"];

    public static void MapFleet(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("fleet/overview", (HttpContext context, string? companyId) =>
            Api.Member(context, companyId) is { } me ? Api.Ok(Overview(companyId!, me)) : Api.Forbidden());

        api.MapPost("fleet/assets", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (Invalid(body) is { } error) return error;
            var asset = new JsonObject { ["companyId"] = companyId, ["source"] = "MANUAL" };
            asset.Copy(body, AssetFields);
            return Api.Ok(Api.Insert("assets", body.S("assetType") == "TRAILER" ? "trl" : "veh", asset));
        });

        api.MapPatch("fleet/assets/{id}", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "assets", id, true, out var asset, out _) is { } error) return error;
            if (Invalid(body) is { } invalid) return invalid;
            asset.Copy(body, AssetFields);
            return Api.Ok(asset);
        });

        api.MapPost("fleet/garage-sync", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var game = body.S("game");
            var profileId = body.S("profileId");
            var mine = Api.Of("assets", companyId)
                .Where(asset => asset.S("source") == "GAME_SYNC" && asset.S("syncOwnerMemberId") == me.S("id") && asset.S("game") == game && asset.S("gameProfileId") == profileId)
                .ToList();
            var seen = new HashSet<string?>();
            int created = 0, updated = 0, missing = 0;
            foreach (var vehicle in body["vehicles"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                var id = vehicle.S("gameVehicleId");
                seen.Add(id);
                var asset = mine.FirstOrDefault(row => row.S("gameVehicleId") == id);
                if (asset is null)
                {
                    created++;
                    asset = Api.Insert("assets", "veh", new JsonObject
                    {
                        ["companyId"] = companyId, ["assetType"] = "TRUCK", ["status"] = "AVAILABLE", ["source"] = "GAME_SYNC",
                        ["internalNumber"] = $"SPIEL {Api.Of("assets", companyId).Count(row => row.S("source") == "GAME_SYNC") + 1:00}",
                        ["name"] = $"{vehicle.S("manufacturer")} {vehicle.S("model")}".Trim(), ["game"] = game, ["gameProfileId"] = profileId,
                        ["gameVehicleId"] = id, ["syncOwnerMemberId"] = me.S("id"), ["assignedMemberId"] = me.S("id")
                    });
                }
                else updated++;
                asset.Copy(vehicle, "gameModelId", "manufacturer", "model", "licensePlate", "odometerKm", "garageLocation");
                asset["lastSyncedAt"] = Api.Now();
                asset["syncMissingAt"] = null;
            }
            foreach (var asset in mine.Where(row => !seen.Contains(row.S("gameVehicleId")) && row["syncMissingAt"] is null))
            {
                missing++;
                asset["syncMissingAt"] = Api.Now();
            }
            return Api.Ok(new { created, updated, missing });
        });
    }

    private static IResult? Invalid(JsonObject body) =>
        string.IsNullOrWhiteSpace(body.S("internalNumber")) || string.IsNullOrWhiteSpace(body.S("name"))
            ? Api.Fail(400, "Interne Nummer und Name sind Pflichtfelder.", "VALIDATION_ERROR")
            : body.S("assetType") is not ("TRUCK" or "TRAILER")
                ? Api.Fail(400, "Unbekannte Fahrzeugart.", "VALIDATION_ERROR")
                : null;

    private static object Overview(string companyId, JsonObject me)
    {
        var recording = Api.Of("jobs", companyId).Where(job => job.S("status") == "RECORDING").ToList();
        var assets = Api.Of("assets", companyId).Select(asset =>
        {
            var job = recording.FirstOrDefault(row => row.S("vehicleId") == asset.S("id"));
            var driver = Api.Find("members", job.S("memberId"));
            return asset.With(
                ("source", asset.S("source") ?? "MANUAL"),
                ("assignedDriver", asset.S("assignedMemberId") is null ? null : Api.Name(Api.Find("members", asset.S("assignedMemberId")))),
                ("syncOwner", asset.S("syncOwnerMemberId") is null ? null : Api.Name(Api.Find("members", asset.S("syncOwnerMemberId")))),
                ("serviceDue", asset.S("status") == "DAMAGED" || asset.Dn("nextServiceAtKm") is { } next && asset.D("odometerKm") >= next),
                ("isLive", job is not null),
                ("liveDriverMemberId", driver.S("id")),
                ("liveDriver", driver is null ? null : Api.Name(driver)),
                ("liveJobId", job.S("id")),
                ("liveSince", job.S("startedAt")),
                ("liveLastSeenAt", job.S("lastTelemetryAt")));
        }).ToList();
        var maintenance = Api.Of("workshopOrders", companyId)
            .Where(order => order.S("status") == "COMPLETED")
            .OrderByDescending(order => order.T("completedAt"))
            .Select(order =>
            {
                var asset = Api.Find("assets", order.S("assetId"));
                return new
                {
                    id = order.S("id"), assetId = order.S("assetId"), assetType = order.S("assetType"),
                    assetLabel = $"{asset.S("internalNumber")} · {asset.S("name")}", performedAt = order.S("completedAt"),
                    odometerKm = order.Dn("odometerKm"), description = order.S("title"), cost = order.Dn("actualCost")
                };
            });
        return new
        {
            canManage = Api.CanManage(me),
            summary = new
            {
                total = assets.Count,
                trucks = assets.Count(asset => asset.S("assetType") == "TRUCK"),
                trailers = assets.Count(asset => asset.S("assetType") == "TRAILER"),
                available = assets.Count(asset => asset.S("status") == "AVAILABLE" && !asset.B("isLive")),
                inUse = assets.Count(asset => asset.S("status") == "IN_USE" || asset.B("isLive")),
                attention = assets.Count(asset => asset.S("status") is "MAINTENANCE" or "DAMAGED" || asset.B("serviceDue")),
                totalValue = assets.Sum(asset => asset.Dn("residualValue") ?? asset.D("purchasePrice"))
            },
            assets,
            members = Api.ActiveMembers(companyId)
                .Select(member => new { id = member.S("id"), displayName = Api.Name(member) }),
            maintenance
        };
    }
}
