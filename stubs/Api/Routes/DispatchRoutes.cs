// Stand-in for the company's backend API: the dispatch board. The board is built on every read from
// the contracts' assignments, the jobs, the members and the fleet, so plans and links show at once.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class DispatchRoutes
{
    public static void MapDispatch(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("dispatch/board", (HttpContext context, string? companyId) =>
            Api.Member(context, companyId) is { } me ? Api.Ok(Board(companyId!, me)) : Api.Forbidden());

        api.MapPatch("dispatch/contracts/{id}/plan", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "contracts", id, true, out var contract, out _) is { } error) return error;
            var companyId = contract.S("companyId");
            if (ContractRoutes.Assignments(contract).FirstOrDefault(item => item.S("id") == body.S("assignmentId")) is not { } assignment
                || Api.Of("members", companyId).FirstOrDefault(member => member.S("id") == body.S("driverId")) is not { } driver)
                return Api.NotFound();
            if (Api.Of("assets", companyId).FirstOrDefault(asset => asset.S("id") == body.S("vehicleId")) is { } vehicle && vehicle.S("status") == "MAINTENANCE"
                && Api.Find("companies", companyId)?["controlling"].B("maintenanceAutoBlock") == true)
                return Api.Fail(409, "Das Fahrzeug ist in der Werkstatt und für die Disposition gesperrt.", "VEHICLE_BLOCKED");
            // A new driver has to answer the assignment again.
            if (assignment.S("memberId") != driver.S("id"))
            {
                assignment["memberId"] = driver.S("id");
                assignment["status"] = "ASSIGNED";
            }
            assignment.Copy(body, "vehicleId", "trailerId", "plannedStartAt", "plannedDueAt", "dispatcherNote", "priority");
            Api.Notify(driver, "DISPATCH_PLAN_UPDATED", "Einsatzplan aktualisiert", $"Dein Einsatz für „{contract.S("title")}“ wurde geplant.", "/dispatch",
                new { companyId, contractId = id });
            return Api.Ok();
        });

        // Links a free drive recorded in the game to a contract assignment of the same driver.
        api.MapPatch("dispatch/jobs/{id}/link", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "jobs", id, true, out var job, out _) is { } error) return error;
            var contract = Api.Of("contracts", job.S("companyId")).FirstOrDefault(item => ContractRoutes.Assignments(item).Any(assignment => assignment.S("id") == body.S("assignmentId")));
            if (contract is null) return Api.NotFound();
            var assignment = ContractRoutes.Assignments(contract).First(item => item.S("id") == body.S("assignmentId"));
            if (assignment.S("memberId") != job.S("memberId"))
                return Api.Fail(409, "Die Fahrt gehört zu einem anderen Fahrer als der Auftrag.", "DRIVER_MISMATCH");
            if (job.S("assignmentId") is not null || Api.Rows("jobs").Any(other => other.S("assignmentId") == assignment.S("id")))
                return Api.Fail(409, "Fahrt oder Auftrag ist bereits verknüpft.", "ALREADY_LINKED");
            job["assignmentId"] = assignment.S("id");
            assignment["status"] = job.S("status") == "RECORDING" ? "IN_PROGRESS" : "COMPLETED";
            if (contract.S("status") == "OPEN") contract["status"] = "ACTIVE";
            return Api.Ok();
        });
    }

    private static object Board(string companyId, JsonObject me)
    {
        var now = DateTimeOffset.UtcNow;
        var jobs = Api.Of("jobs", companyId).ToList();
        var assets = Api.Of("assets", companyId).Where(asset => asset.S("status") != "RETIRED").ToList();
        var members = Api.ActiveMembers(companyId).ToList();
        var contracts = Api.Of("contracts", companyId).Where(contract => contract.S("status") != "CANCELLED").ToList();

        object? Driver(string? memberId) => members.FirstOrDefault(member => member.S("id") == memberId) is not { } member ? null : new
        {
            id = member.S("id"),
            label = Api.Name(member),
            detail = member.S("title") ?? "Fahrer",
            status = jobs.Any(job => job.S("memberId") == memberId && job.S("status") == "RECORDING") ? "IN_USE"
                : Api.Of("absences", companyId).Any(absence => absence.S("memberId") == memberId && absence.S("status") == "APPROVED" && absence.T("startsAt") <= now && absence.T("endsAt") >= now) ? "ABSENT"
                : "AVAILABLE",
            memberId
        };
        object? Asset(string? assetId) => assets.FirstOrDefault(asset => asset.S("id") == assetId) is not { } asset ? null : new
        {
            id = asset.S("id"),
            label = $"{asset.S("internalNumber")} · {asset.S("name")}",
            detail = asset.S("licensePlate") ?? "—",
            status = asset.S("status")
        };

        (string Lane, object Card) Card(string id, JsonObject? contract, JsonObject? assignment, JsonObject? job)
        {
            var running = job?.S("status") == "RECORDING";
            var done = assignment?.S("status") == "COMPLETED" || job is not null && !running;
            var due = assignment.T("plannedDueAt") ?? job.T("startedAt")?.AddHours(8) ?? now;
            var vehicleId = assignment?.S("vehicleId") ?? job?.S("vehicleId");
            var alerts = new List<(string Code, string Severity, string Message)>();
            if (running && job.T("lastTelemetryAt") < now.AddMinutes(-2))
                alerts.Add(("TELEMETRY_DELAY", "WARNING", "Telemetriesignal verzögert"));
            if (!done && due < now)
                alerts.Add(("OVERDUE", "CRITICAL", "Lieferfrist überschritten"));
            if (!done && assets.FirstOrDefault(asset => asset.S("id") == vehicleId)?.S("status") is "MAINTENANCE" or "DAMAGED")
                alerts.Add(("VEHICLE_UNAVAILABLE", "WARNING", "Geplantes Fahrzeug ist in der Werkstatt"));
            var severity = alerts.Any(alert => alert.Severity == "CRITICAL") ? "CRITICAL" : alerts.Count > 0 ? "WARNING" : "NONE";
            var lane = done ? "completed" : severity == "CRITICAL" ? "attention" : running ? "underway" : assignment?.S("status") == "ACCEPTED" ? "ready" : "planned";
            var remaining = job.Dn("remainingDistanceKm");
            var distance = contract.Dn("plannedDistanceKm") ?? job.D("plannedDistanceKm");
            return (lane, new
            {
                id,
                contractId = contract.S("id"),
                assignmentId = assignment.S("id"),
                lane = lane.ToUpperInvariant(),
                title = contract.S("title") ?? "Freie Fahrt",
                sourceCity = contract.S("sourceCity") ?? job.S("sourceCity"),
                destinationCity = contract.S("destinationCity") ?? job.S("destinationCity"),
                cargoName = contract.S("cargoName") ?? job.S("cargoName"),
                priority = (int)assignment.D("priority"),
                status = assignment.S("status") ?? job.S("status"),
                plannedStartAt = assignment.T("plannedStartAt") ?? job.T("startedAt") ?? now,
                plannedDueAt = due,
                dispatcherNote = assignment.S("dispatcherNote"),
                driver = Driver(assignment.S("memberId") ?? job.S("memberId")),
                vehicle = Asset(vehicleId),
                trailer = Asset(assignment.S("trailerId")),
                job = job is null ? null : new
                {
                    id = job.S("id"),
                    status = job.S("status"),
                    currentSpeedKph = job.Dn("currentSpeedKph"),
                    remainingDistanceKm = remaining,
                    lastTelemetryAt = job.T("lastTelemetryAt"),
                    progressPercent = !running ? 100 : distance > 0 && remaining is { } left ? (int)Math.Clamp((distance - left) / distance * 100, 0, 100) : 0
                },
                alerts = alerts.Select(alert => new { code = alert.Code, severity = alert.Severity, message = alert.Message }),
                alertSeverity = severity,
                // A plain estimate at 70 km/h average; the stand-in has no route data.
                etaAt = running && remaining is { } rest ? now.AddHours((double)(rest / 70m)) : (DateTimeOffset?)null,
                jobId = job.S("id"),
                isFreeDrive = contract is null,
                sourceLabel = job.S("sourceLabel")
            });
        }

        var cards = new List<(string Lane, object Card)>();
        foreach (var contract in contracts)
            foreach (var assignment in ContractRoutes.Assignments(contract).Where(item => item.S("status") is "ASSIGNED" or "ACCEPTED" or "IN_PROGRESS" or "COMPLETED"))
            {
                var job = jobs.FirstOrDefault(item => item.S("assignmentId") == assignment.S("id"));
                // The completed lane keeps the last week only.
                if (assignment.S("status") == "COMPLETED" && (job.T("endedAt") ?? now) < now.AddDays(-7)) continue;
                cards.Add(Card(assignment.S("id")!, contract, assignment, job));
            }
        foreach (var job in jobs.Where(item => item.S("status") == "RECORDING" && item.S("assignmentId") is null))
            cards.Add(Card(job.S("id")!, null, null, job));

        IEnumerable<object> Lane(string lane) => cards.Where(card => card.Lane == lane).Select(card => card.Card);
        return new
        {
            summary = new
            {
                openContracts = contracts.Count(contract => contract.S("status") == "OPEN"),
                planned = Lane("planned").Count(),
                ready = Lane("ready").Count(),
                underway = Lane("underway").Count(),
                attention = Lane("attention").Count(),
                completed = Lane("completed").Count(),
                activeDrivers = jobs.Where(job => job.S("status") == "RECORDING").Select(job => job.S("memberId")).Distinct().Count(),
                availableVehicles = assets.Count(asset => asset.S("assetType") == "TRUCK" && asset.S("status") == "AVAILABLE")
            },
            lanes = new { planned = Lane("planned"), ready = Lane("ready"), underway = Lane("underway"), attention = Lane("attention"), completed = Lane("completed") },
            resources = new
            {
                drivers = members.Select(member => Driver(member.S("id"))),
                vehicles = assets.Where(asset => asset.S("assetType") == "TRUCK").Select(asset => Asset(asset.S("id"))),
                trailers = assets.Where(asset => asset.S("assetType") == "TRAILER").Select(asset => Asset(asset.S("id"))),
                linkTargets = contracts.Where(contract => contract.S("status") is "OPEN" or "ACTIVE").SelectMany(contract => ContractRoutes.Assignments(contract)
                    .Where(assignment => assignment.S("status") is "ASSIGNED" or "ACCEPTED" && !jobs.Any(job => job.S("assignmentId") == assignment.S("id")))
                    .Select(assignment => new
                    {
                        id = assignment.S("id"),
                        label = contract.S("title"),
                        detail = $"{contract.S("sourceCity")} → {contract.S("destinationCity")}",
                        status = assignment.S("status"),
                        memberId = assignment.S("memberId")
                    }))
            },
            canManage = Api.CanManage(me),
            generatedAt = now
        };
    }
}
