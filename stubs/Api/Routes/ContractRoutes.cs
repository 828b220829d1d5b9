// Stand-in for the company's backend API: contracts with their driver assignments, comments and
// templates. Assignments live inside their contract ("assignments"); a job links to one through
// its "assignmentId".
namespace Pelretia.Telemetry.Stubs.Backend;

public static class ContractRoutes
{
    private static readonly string[] ContractFields = ["title", "description", "sourceCity", "destinationCity", "cargoName", "cargoNames", "plannedDistanceKm", "reward", "cargoMass", "validFrom", "validUntil"];
    private static readonly string[] TemplateFields = ["name", "title", "description", "sourceCity", "destinationCity", "cargoName", "plannedDistanceKm", "reward", "dueInDays"];

    public static void MapContracts(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("contracts/paged", (HttpContext context, string? companyId, int? page, int? pageSize) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            return Api.Paged(Api.Of("contracts", companyId).OrderByDescending(contract => contract.T("createdAt")).ToList(), page, pageSize, contract => Item(contract, me));
        });

        api.MapPost("contracts", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is not { } me) return Api.Forbidden();
            var driver = body.S("assignedMemberId") is { } memberId ? Driver(companyId, memberId) : null;
            if (body.S("assignedMemberId") is not null && driver is null) return Api.NotFound();
            var contract = new JsonObject { ["companyId"] = companyId, ["status"] = "OPEN", ["createdAt"] = Api.Now(), ["createdBy"] = me.S("id"), ["assignments"] = new JsonArray() };
            contract.Copy(body, ContractFields);
            Api.Insert("contracts", "ctr", contract);
            if (driver is not null) Assign(contract, driver);
            return Api.Ok(contract);
        });

        api.MapPost("contracts/{id}/assign", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "contracts", id, true, out var contract, out _) is { } error) return error;
            if (Driver(contract.S("companyId"), body.S("driverMemberId")) is not { } driver) return Api.NotFound();
            if (contract.S("status") is not ("OPEN" or "ACTIVE"))
                return Api.Fail(409, "Der Auftrag ist bereits abgeschlossen oder storniert.", "CONTRACT_CLOSED");
            if (Assignments(contract).Any(assignment => assignment.S("memberId") == driver.S("id") && assignment.S("status") is "ASSIGNED" or "ACCEPTED" or "IN_PROGRESS"))
                return Api.Fail(409, "Der Fahrer hat diesen Auftrag bereits.", "ALREADY_ASSIGNED");
            Assign(contract, driver);
            return Api.Ok(contract);
        });

        foreach (var (answer, status) in new[] { ("accept", "ACCEPTED"), ("reject", "REJECTED") })
            api.MapPost($"contracts/{{id}}/{answer}", (HttpContext context, string id) =>
            {
                if (Api.Load(context, "contracts", id, false, out var contract, out var me) is { } error) return error;
                if (Assignments(contract).LastOrDefault(assignment => assignment.S("memberId") == me.S("id") && assignment.S("status") == "ASSIGNED") is not { } mine)
                    return Api.Fail(409, "Für dich liegt bei diesem Auftrag keine offene Zuweisung vor.", "NO_OPEN_ASSIGNMENT");
                mine["status"] = status;
                mine["respondedAt"] = Api.Now();
                if (status == "ACCEPTED" && contract.S("status") == "OPEN") contract["status"] = "ACTIVE";
                return Api.Ok();
            });

        // The in-game overlay's contract: the caller's accepted or running assignment that is due first.
        api.MapGet("contracts/active", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is not { } me) return Api.Forbidden();
            var active = Api.Of("contracts", companyId)
                .SelectMany(contract => Assignments(contract).Where(item => item.S("memberId") == me.S("id") && item.S("status") is "ACCEPTED" or "IN_PROGRESS").Select(item => Assigned(contract, item)))
                .MinBy(item => item["contract"].T("dueAt"));
            return active is null ? Api.Fail(404, "Du hast keinen angenommenen Auftrag.", "NO_ACTIVE_CONTRACT") : Api.Ok(active);
        });

        api.MapPatch("contracts/{id}/status", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "contracts", id, true, out var contract, out _) is { } error) return error;
            if (body.S("status") != "CANCELLED" || contract.S("status") is not ("OPEN" or "ACTIVE"))
                return Api.Fail(409, "Nur offene oder laufende Aufträge können storniert werden.", "INVALID_STATUS");
            contract["status"] = "CANCELLED";
            foreach (var assignment in Assignments(contract).Where(assignment => assignment.S("status") is "ASSIGNED" or "ACCEPTED"))
                assignment["status"] = "CANCELLED";
            return Api.Ok();
        });

        // Internal notes are shown to the company's managers and to their author only.
        api.MapGet("contracts/{id}/comments", (HttpContext context, string id) =>
        {
            if (Api.Load(context, "contracts", id, false, out _, out var me) is { } error) return error;
            return Api.Ok(Api.Rows("comments")
                .Where(comment => comment.S("contractId") == id && (!comment.B("isInternal") || Api.CanManage(me) || comment.S("authorId") == me.S("id")))
                .OrderBy(comment => comment.T("createdAt")));
        });

        api.MapPost("contracts/{id}/comments", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "contracts", id, false, out _, out var me) is { } error) return error;
            if (string.IsNullOrWhiteSpace(body.S("body"))) return Api.Fail(400, "Der Kommentar ist leer.", "EMPTY_COMMENT");
            return Api.Ok(Api.Insert("comments", "cmt", new JsonObject
            {
                ["contractId"] = id, ["body"] = body.S("body")!.Trim(), ["isInternal"] = body.B("isInternal"),
                ["createdAt"] = Api.Now(), ["authorId"] = me.S("id"), ["authorName"] = Api.Name(me)
            }));
        });

        api.MapGet("contracts/templates", (HttpContext context, string? companyId) => Api.Member(context, companyId) is null
            ? Api.Forbidden()
            : Api.Ok(Api.Of("templates", companyId).OrderBy(template => template.S("name"))));

        api.MapPost("contracts/templates", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            var template = new JsonObject { ["companyId"] = companyId };
            template.Copy(body, TemplateFields);
            return Api.Ok(Api.Insert("templates", "tpl", template));
        });

        api.MapDelete("contracts/templates/{id}", (HttpContext context, string id) =>
        {
            if (Api.Load(context, "templates", id, true, out var template, out _) is { } error) return error;
            Api.Table("templates").Remove(template);
            return Api.Ok();
        });
    }

    public static IEnumerable<JsonObject> Assignments(JsonObject contract) => contract["assignments"]?.AsArray().OfType<JsonObject>() ?? [];

    /// <summary>An assignment with its contract, as job rows and the overlay show it.</summary>
    public static JsonObject Assigned(JsonObject contract, JsonObject assignment) => new()
    {
        ["id"] = assignment.S("id"), ["status"] = assignment.S("status"),
        ["contract"] = new JsonObject { ["id"] = contract.S("id"), ["title"] = contract.S("title"), ["dueAt"] = assignment.S("plannedDueAt") ?? contract.S("validUntil") }
    };

    private static JsonObject? Driver(string? companyId, string? memberId) =>
        Api.ActiveMembers(companyId).FirstOrDefault(member => member.S("id") == memberId);

    /// <summary>A new assignment starts with the contract's validity as its plan; the driver is notified.</summary>
    private static void Assign(JsonObject contract, JsonObject driver)
    {
        contract["assignments"]!.AsArray().Add(new JsonObject
        {
            ["id"] = Api.NewId("asg"), ["memberId"] = driver.S("id"), ["status"] = "ASSIGNED", ["assignedAt"] = Api.Now(),
            ["plannedStartAt"] = contract.S("validFrom") ?? Api.Now(), ["plannedDueAt"] = contract.S("validUntil") ?? Api.Now(), ["priority"] = 50
        });
        Api.Notify(driver, "CONTRACT_ASSIGNED", "Neuer Auftrag", $"Dir wurde der Auftrag „{contract.S("title")}“ zugewiesen.", "/contracts",
            new { companyId = contract.S("companyId"), contractId = contract.S("id") });
    }

    private static JsonObject Item(JsonObject contract, JsonObject me)
    {
        var item = contract.With();
        foreach (var assignment in Assignments(item))
        {
            assignment["member"] = new JsonObject { ["id"] = assignment.S("memberId"), ["displayName"] = Api.Name(Api.Find("members", assignment.S("memberId"))) };
            assignment["job"] = Api.Rows("jobs").FirstOrDefault(job => job.S("assignmentId") == assignment.S("id")) is not { } job ? null : new JsonObject
            {
                ["id"] = job.S("id"), ["status"] = job.S("status"), ["currentSpeedKph"] = job.Dn("currentSpeedKph"),
                ["remainingDistanceKm"] = job.Dn("remainingDistanceKm"), ["lastTelemetryAt"] = job.S("lastTelemetryAt"), ["riskLevel"] = job.S("riskLevel")
            };
        }
        item["currentUserAssignmentStatus"] = Assignments(item).LastOrDefault(assignment => assignment.S("memberId") == me.S("id")).S("status");
        item["_count"] = new JsonObject { ["assignments"] = Assignments(item).Count() };
        return item;
    }
}
