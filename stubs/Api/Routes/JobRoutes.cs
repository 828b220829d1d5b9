// Stand-in for the company's backend API: the recorded jobs, their reviews and the live map. A job's
// timeline is its rows in "telemetryEvents" (uploaded by the client, a few seeded), and its route is
// the positions those events carry; a review is kept in the job row's "reviews".
namespace Pelretia.Telemetry.Stubs.Backend;

public static class JobRoutes
{
    private static readonly Dictionary<string, string> ReviewedStatus = new() { ["APPROVED"] = "APPROVED", ["REJECTED"] = "REJECTED", ["NEEDS_CHANGES"] = "UNDER_REVIEW" };

    public static void MapJobs(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("jobs/paged", (HttpContext context, string? companyId, int? page, int? pageSize) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            return Api.Paged(Api.Of("jobs", companyId).OrderByDescending(job => job.T("startedAt")).ToList(), page, pageSize, Job);
        });

        api.MapGet("jobs/{id}", (HttpContext context, string id) =>
        {
            if (Api.Load(context, "jobs", id, false, out var job, out var me) is { } error) return error;
            var route = Route(id).ToList();
            return Api.Ok(new
            {
                job = Job(job),
                routePoints = route.Select(item => new { sequence = (int)item.D("sequence"), recordedAt = item.S("occurredAt"), x = item.D("x"), y = item.D("y"), z = item.D("z"), speedKph = (decimal?)null, fuelLiters = (decimal?)null, damage = (decimal?)null }),
                routePointCount = route.Count,
                events = Events(id),
                canReview = Api.CanManage(me) && job.S("status") is "COMPLETED" or "UNDER_REVIEW",
                generatedAt = Api.Now()
            });
        });

        api.MapPost("jobs/{id}/reviews", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "jobs", id, true, out var job, out var me) is { } error) return error;
            if (body.S("status") is not { } status || !ReviewedStatus.TryGetValue(status, out var jobStatus))
                return Api.Fail(400, "Unbekanntes Prüfergebnis.", "VALIDATION_ERROR");
            if (job.S("status") is not ("COMPLETED" or "UNDER_REVIEW"))
                return Api.Fail(409, "Diese Fahrt kann nicht (mehr) geprüft werden.", "INVALID_STATUS");
            var review = new JsonObject { ["id"] = Api.NewId("rev"), ["status"] = status, ["note"] = body.S("note") ?? string.Empty, ["createdAt"] = Api.Now(), ["reviewerName"] = Api.Name(me) };
            ((JsonArray)(job["reviews"] ??= new JsonArray())).Add(review);
            job["status"] = jobStatus;
            if (Api.Find("members", job.S("memberId")) is { } driver)
                Api.Notify(driver, "JOB_REVIEWED", "Fahrt geprüft", $"Deine Fahrt {job.S("sourceCity")} → {job.S("destinationCity")} wurde geprüft.", "/jobs",
                    new { companyId = job.S("companyId"), jobId = id });
            return Api.Ok(review.DeepClone());
        });

        // The live map: one marker per job being recorded; its id is the job's id.
        api.MapGet("dispatch/live", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            var now = DateTimeOffset.UtcNow;
            var drivers = Api.Of("jobs", companyId).Where(job => job.S("status") == "RECORDING").Select(job =>
            {
                var age = (int)(now - (job.T("lastTelemetryAt") ?? job.T("startedAt") ?? now)).TotalSeconds;
                var live = age > 600 ? ("CONNECTION_STALE", "Signal verloren") : age > 120 ? ("TELEMETRY_DELAY", "Signal verzögert") : ("DRIVING", "Unterwegs");
                var alerts = new List<string>();
                if (age > 120) alerts.Add(live.Item1);
                if (job.T("startedAt") < now.AddHours(-12)) alerts.Add("LONG_RUNNING");
                if (job.S("assignmentId") is null) alerts.Add("UNASSIGNED_JOB");
                var detail = Job(job);
                return detail.With(
                    ("connectionAgeSeconds", age), ("alerts", JsonSerializer.SerializeToNode(alerts)), ("isRecording", true),
                    ("liveStatus", live.Item1), ("statusLabel", live.Item2),
                    ("drivenDistanceKm", job.Dn("plannedDistanceKm") - job.Dn("remainingDistanceKm")),
                    ("liveRoute", JsonSerializer.SerializeToNode(Route(job.S("id")).Select(item => new { recordedAt = item.S("occurredAt"), x = item.D("x"), z = item.D("z"), speedKph = (decimal?)null }))),
                    ("maximumDamagePercent", detail.D("cargoDamagePercent")));
            }).ToList();
            var members = Api.ActiveMembers(companyId).Count();
            var active = drivers.Where(driver => driver.S("liveStatus") == "DRIVING").Select(driver => driver["driver"].S("id")).Distinct().Count();
            return Api.Ok(new
            {
                drivers,
                recordingJobs = drivers.Count,
                activeDrivers = active,
                staleDrivers = drivers.Count(driver => driver.S("liveStatus") == "CONNECTION_STALE"),
                longRunningJobs = drivers.Count(driver => driver["alerts"]!.AsArray().Any(alert => (string?)alert == "LONG_RUNNING")),
                unassignedJobs = drivers.Count(driver => driver["contractAssignment"] is null),
                alerts = drivers.Sum(driver => driver["alerts"]!.AsArray().Count),
                generatedAt = now,
                companyDrivers = members,
                offlineDrivers = Math.Max(0, members - drivers.Select(driver => driver["driver"].S("id")).Distinct().Count())
            });
        });
    }

    /// <summary>
    /// The job row in the client's trip shape. Route costs add up toll, ferry and train in "costs";
    /// an uploaded job keeps the client's end summary (distance, damage, driving metrics) in "summary".
    /// </summary>
    public static JsonObject Job(JsonObject job)
    {
        var id = job.S("id");
        var summary = job["summary"];
        var metrics = (summary?["metrics"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        var events = Events(id).ToList();
        metrics["sampleCount"] = Route(id).Count();
        metrics["pauseCount"] = events.Count(item => item.S("eventType") == "JOB_PAUSED");
        metrics["speedingSeconds"] = (int)metrics.D("speedingSeconds");
        metrics["positionJumpCount"] = events.Count(item => item.S("eventType") == "POSITION_JUMP");
        metrics["missingIntervalCount"] = 0;
        metrics["anomalySignals"] = new JsonArray();
        metrics["computedAt"] = job.S("endedAt") ?? job.S("lastTelemetryAt") ?? job.S("startedAt");
        var member = Api.Find("members", job.S("memberId"));
        var device = Api.Find("devices", job.S("deviceId"));
        var contract = Api.Of("contracts", job.S("companyId")).FirstOrDefault(item => ContractRoutes.Assignments(item).Any(assignment => assignment.S("id") == job.S("assignmentId")));
        decimal? Percent(string key) => summary.Dn(key) * 100;
        return job.With(
            ("riskLevel", job.S("riskLevel") ?? "NONE"),
            ("game", job.S("game") ?? "ETS2"),
            ("jobMarket", job.S("jobMarket") ?? (job.S("sourceLabel") == "World of Trucks" ? "external_contracts" : "freight_market")),
            ("truckName", job.S("truckName") ?? Api.Find("assets", job.S("vehicleId")).S("name")),
            ("drivenDistanceKm", job.Dn("distanceKm")),
            ("averageSpeedKph", summary.Dn("averageSpeedKph") ?? (job.D("durationSeconds") > 0 ? (decimal?)Math.Round(job.D("distanceKm") / job.D("durationSeconds") * 3600, 1) : null)),
            ("maximumSpeedKph", summary.Dn("maximumSpeedKph")),
            ("fuelConsumedLiters", job.Dn("fuelLiters")),
            ("tollCost", job.D("costs") - job.D("ferryCost") - job.D("trainCost")),
            ("truckDamagePercent", Percent("truckDamage")),
            ("trailerDamagePercent", Percent("trailerDamage")),
            ("cargoDamagePercent", job.Dn("damagePercent")),
            ("driver", new JsonObject { ["id"] = member.S("id"), ["displayName"] = Api.Name(member) }),
            ("device", new JsonObject { ["id"] = device.S("id") ?? string.Empty, ["name"] = device.S("deviceName") ?? "Unbekanntes Gerät" }),
            ("contractAssignment", contract is null ? null : ContractRoutes.Assigned(contract, ContractRoutes.Assignments(contract).First(item => item.S("id") == job.S("assignmentId")))),
            ("summary", metrics),
            ("reviews", job["reviews"]?.DeepClone() ?? new JsonArray()));
    }

    private static IEnumerable<JsonObject> Events(string? jobId) => Api.Rows("telemetryEvents").Where(item => item.S("jobId") == jobId).OrderBy(item => item.D("sequence"));
    private static IEnumerable<JsonObject> Route(string? jobId) => Events(jobId).Where(item => item["x"] is not null && item["z"] is not null);
}
