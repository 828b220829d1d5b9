// Stand-in for the company's backend API: the desktop client's telemetry. A device registers its
// key once per user; uploaded events are checked against that key and kept in "telemetryEvents"
// (the rows of a job's timeline), and they keep the company's job row: JOB_STARTED opens a
// RECORDING job, costs add up, JOB_DELIVERED completes it (on time when the game clock has not passed
// the job's deadline) and JOB_CANCELLED aborts it with its penalty.
using System.Security.Cryptography;
using System.Text;

namespace Pelretia.Telemetry.Stubs.Backend;

public static class TelemetryRoutes
{
    public static void MapTelemetry(this WebApplication app)
    {
        var api = app.Authed();

        api.MapPost("telemetry/devices", (HttpContext context, JsonObject body) =>
        {
            var userId = Api.CurrentUser(context).S("id");
            if (body.S("deviceKey") is not { Length: > 0 } key) return Api.Fail(400, "Der Geräteschlüssel fehlt.", "VALIDATION_ERROR");
            // The key derives from the installation and the user, so registering again finds the device.
            var device = Api.Rows("devices").FirstOrDefault(row => row.S("userId") == userId && row.S("deviceKey") == key)
                ?? Api.Insert("devices", "dev", new JsonObject { ["userId"] = userId, ["deviceKey"] = key, ["registeredAt"] = Api.Now() });
            device.Copy(body, "deviceName", "clientVersion");
            return Api.Ok(new { userId, deviceId = device.S("id"), registeredAt = device.S("registeredAt") });
        });

        api.MapPost("telemetry/events", (HttpContext context, JsonObject body) =>
        {
            var userId = Api.CurrentUser(context).S("id");
            if (Api.Find("devices", body.S("deviceId")) is not { } device || device.S("userId") != userId)
                return Api.Fail(403, "Dieses Gerät ist für dich nicht registriert.", "DEVICE_UNKNOWN");
            var key = Encoding.UTF8.GetBytes(device.S("deviceKey")!);
            var acknowledged = new List<string>();
            foreach (var item in body["events"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                if (item.S("id") is not { } id || item.S("payload") is not { } text) continue;
                acknowledged.Add(id);
                // A resent event is acknowledged again but kept once.
                if (Api.Find("telemetryEvents", id) is not null) continue;
                var payload = JsonNode.Parse(text)!.AsObject();
                var details = payload["details"];
                var type = payload.S("eventType");
                Api.Table("telemetryEvents").Add(new JsonObject
                {
                    ["id"] = id, ["jobId"] = payload.S("jobId"), ["sequence"] = payload.D("sequence"), ["eventType"] = type,
                    ["occurredAt"] = payload.S("occurredAt"), ["receivedAt"] = Api.Now(), ["riskLevel"] = "NONE",
                    ["signatureValid"] = item.S("signature") == Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text))),
                    ["details"] = Describe(type, details), ["x"] = payload.D("x"), ["y"] = payload.D("y"), ["z"] = payload.D("z")
                });
                Record(context, payload, type, details, device.S("id"));
            }
            return Api.Ok(new { acknowledged });
        });
    }

    private static string Describe(string? type, JsonNode? details) => type switch
    {
        "JOB_STARTED" => $"{details.S("sourceCity")} → {details.S("destinationCity")}",
        "FINE" => $"{details.D("fineCost"):N0} € · {details.S("fineOffence")}",
        "TOLL" => $"{details.D("tollCost"):N0} €",
        "FERRY" => $"{details.D("ferryCost"):N0} €",
        "TRAIN" => $"{details.D("trainCost"):N0} €",
        "REFUEL" => $"{details.D("refuelAmountLiters"):N0} l",
        "VEHICLE_WARNING" => details.S("message") ?? string.Empty,
        "JOB_DELIVERED" => $"{details.D("deliveredRevenue"):N0} € · {details.D("deliveredDistanceKm"):N0} km",
        "JOB_CANCELLED" => $"Abbruchstrafe {details.D("cancellationPenalty"):N0} €",
        _ => string.Empty
    };

    /// <summary>Keeps the job row of the event's job; jobs of drivers outside the company stay event-only.</summary>
    private static void Record(HttpContext context, JsonObject payload, string? type, JsonNode? details, string? deviceId)
    {
        var job = Api.Find("jobs", payload.S("jobId"));
        if (type == "JOB_STARTED" && job is null && Api.Member(context, payload.S("companyId")) is { } member)
        {
            var row = new JsonObject
            {
                ["id"] = payload.S("jobId"), ["companyId"] = member.S("companyId"), ["memberId"] = member.S("id"), ["vehicleId"] = null,
                ["assignmentId"] = null, ["status"] = "RECORDING", ["sourceCity"] = details.S("sourceCity"),
                ["destinationCity"] = details.S("destinationCity"), ["cargoName"] = details.S("cargoName"), ["startedAt"] = payload.S("occurredAt"),
                ["plannedDistanceKm"] = details.D("plannedDistanceKm"), ["riskLevel"] = "NONE", ["lastTelemetryAt"] = payload.S("occurredAt"),
                ["sourceLabel"] = null, ["costs"] = 0, ["fineCost"] = 0, ["game"] = payload.S("game"), ["deviceId"] = deviceId
            };
            row.Copy(details!.AsObject(), "jobMarket", "sourceCompany", "destinationCompany", "cargoWeightKg", "truckName", "trailerName", "clientVersion", "deliveryTimeMinutes");
            Api.Table("jobs").Add(row);
            return;
        }
        if (job is null || job.S("status") != "RECORDING") return;
        job["lastTelemetryAt"] = payload.S("occurredAt");
        if (type == "FINE") job["fineCost"] = job.D("fineCost") + details.D("fineCost");
        if (type is "TOLL" or "FERRY" or "TRAIN")
        {
            var key = type.ToLowerInvariant() + "Cost";
            job[key] = job.D(key) + details.D(key);
            job["costs"] = job.D("costs") + details.D(key);
        }
        if (type is not ("JOB_DELIVERED" or "JOB_CANCELLED")) return;
        var summary = details?["summary"];
        job["status"] = type == "JOB_DELIVERED" ? "COMPLETED" : "ABORTED";
        job["endedAt"] = payload.S("occurredAt");
        job["distanceKm"] = summary.D("drivenDistanceKm");
        job["durationSeconds"] = Math.Round(summary.D("durationSeconds"));
        job["fuelLiters"] = summary?["metrics"].D("fuelUsedLiters") ?? 0;
        job["income"] = details.D("deliveredRevenue");
        job["damagePercent"] = Math.Round(summary.D("cargoDamage") * 100, 1);
        job["cancellationPenalty"] = details.D("cancellationPenalty");
        // Both are the game's clock in minutes: the deadline from the job's start, the time of delivery.
        job["onTime"] = type == "JOB_DELIVERED" && details.D("gameTimeMinutes") <= job.D("deliveryTimeMinutes");
        job["summary"] = summary?.DeepClone();
    }
}
