// Stand-in for the company's backend API: the shell's routes (companies and members, notifications,
// TruckersMP) and the health checks of the diagnostics page.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class ShellRoutes
{
    public static void MapShell(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("companies", (HttpContext context) => Api.Ok(Api.Rows("companies")
            .Where(company => Api.Member(context, company.S("id")) is not null)
            .Select(Summary)));

        // Company data is edited by its owner and management only, as the client's company page offers it.
        api.MapPatch("companies/{companyId}", (HttpContext context, string companyId, JsonObject body) =>
        {
            if (Api.Member(context, companyId) is not { } me || !Api.HasRole(me, "OWNER", "MANAGEMENT")) return Api.Forbidden();
            if (string.IsNullOrWhiteSpace(body.S("name"))) return Api.Fail(400, "Bitte einen Firmennamen eingeben.", "VALIDATION_ERROR");
            var company = Api.Find("companies", companyId)!;
            company.Copy(body, "name", "tag", "logoUrl", "accentColor", "truckersmpVtcId");
            return Api.Ok(Summary(company));
        });

        // A new company gets an owner and a driver role; its creator becomes its owner.
        api.MapPost("companies", (HttpContext context, JsonObject body) =>
        {
            var name = body.S("name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Api.Fail(400, "Bitte einen Firmennamen eingeben.", "VALIDATION_ERROR");
            var company = Api.Insert("companies", "cmp", new JsonObject
            {
                ["name"] = name, ["tag"] = body.S("tag"), ["slug"] = string.Join('-', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)),
                ["logoUrl"] = null, ["accentColor"] = null, ["truckersmpVtcId"] = null, ["currency"] = "EUR"
            });
            var owner = Api.Insert("roles", "rol", new JsonObject { ["companyId"] = company.S("id"), ["name"] = "Inhaber", ["systemKey"] = "OWNER", ["priority"] = 100 });
            Api.Insert("roles", "rol", new JsonObject { ["companyId"] = company.S("id"), ["name"] = "Fahrer", ["systemKey"] = "DRIVER", ["priority"] = 10 });
            Api.Insert("members", "mem", new JsonObject
            {
                ["companyId"] = company.S("id"), ["userId"] = Api.CurrentUser(context).S("id"), ["status"] = "ACTIVE", ["joinedAt"] = Api.Now(), ["title"] = "Inhaber", ["roleIds"] = new JsonArray(owner.S("id"))
            });
            return Api.Ok(Summary(company));
        });

        api.MapGet("companies/{companyId}/members", (HttpContext context, string companyId) => Api.Member(context, companyId) is null
            ? Api.Forbidden()
            : Api.Ok(Api.Of("members", companyId).Select(member => new
            {
                id = member.S("id"),
                status = member.S("status"),
                joinedAt = member.S("joinedAt"),
                title = member.S("title"),
                user = new { id = member.S("userId"), profile = new { displayName = Api.Name(member), avatarUrl = (string?)null } },
                roles = Api.Roles(member).Select(role => new { role })
            })));

        api.MapGet("notifications", (HttpContext context) => Api.Ok(Notifications(context).OrderByDescending(item => item.T("createdAt")).Take(50)));
        api.MapGet("notifications/unread-count", (HttpContext context) => Api.Ok(new { unread = Notifications(context).Count(item => item["readAt"] is null) }));
        api.MapPatch("notifications/{id}/read", (HttpContext context, string id) =>
        {
            if (Notifications(context).FirstOrDefault(item => item.S("id") == id) is not { } notification) return Api.NotFound();
            notification["readAt"] ??= Api.Now();
            return Api.Ok();
        });

        // The server list stands in for the TruckersMP API, which the backend caches.
        app.MapGet("truckersmp/servers", () => Api.Ok(Api.Db["truckersmp"]));

        // TruckersMP itself can't be asked here, so a new link counts as verified from the next read
        // on, as the client's "wird automatisch abgeschlossen" promises.
        api.MapGet("truckersmp/connection", (HttpContext context) =>
        {
            if (Link(context) is not { } link) return Api.Ok(new { status = "NONE" });
            if (link.S("status") == "PENDING")
            {
                link["status"] = "VERIFIED";
                link["lastSyncedAt"] = Api.Now();
            }
            return Api.Ok(link);
        });
        api.MapPost("truckersmp/connection", (HttpContext context, JsonObject body) =>
        {
            var userId = Api.CurrentUser(context).S("id");
            var truckersMpId = body.S("truckersMpId")?.Trim();
            if (string.IsNullOrEmpty(truckersMpId) || !truckersMpId.All(char.IsAsciiDigit))
                return Api.Fail(400, "Bitte eine gültige TruckersMP-ID (nur Ziffern) eingeben.", "INVALID_TRUCKERSMP_ID");
            if (Api.Rows("truckersmpLinks").Any(link => link.S("truckersmpId") == truckersMpId && link.S("status") != "REVOKED" && link.S("userId") != userId))
                return Api.Fail(409, "Diese TruckersMP-ID ist bereits mit einem anderen Konto verknüpft.", "TRUCKERSMP_ID_TAKEN");
            var link = Link(context) ?? Api.Insert("truckersmpLinks", "tmp", new JsonObject { ["userId"] = userId });
            link["truckersmpId"] = truckersMpId;
            link["status"] = "PENDING";
            return Api.Ok(link);
        });
        api.MapDelete("truckersmp/connection", (HttpContext context) =>
        {
            if (Link(context) is not { } link) return Api.NotFound();
            link["status"] = "REVOKED";
            return Api.Ok();
        });

        app.MapGet("health/dispatch", () => Api.Ok(new
        {
            status = "ok",
            requiredSchema = "dispatch-schema-2025-01",
            checks = new { templates = "ok", audit = "ok", liveDispatch = "ok" }
        }));
        app.MapGet("health/ready", () => Api.Ok(new { status = "ok", apiVersion = Api.Version, checks = new { database = "up", cache = "up" } }));
    }

    private static JsonObject Summary(JsonObject company)
    {
        var item = company.With(("_count", new JsonObject
        {
            ["members"] = Api.Of("members", company.S("id")).Count(),
            ["jobs"] = Api.Of("jobs", company.S("id")).Count()
        }));
        item.Remove("controlling");
        return item;
    }

    private static IEnumerable<JsonObject> Notifications(HttpContext context)
    {
        var userId = Api.CurrentUser(context).S("id");
        return Api.Rows("notifications").Where(item => item.S("userId") == userId);
    }

    private static JsonObject? Link(HttpContext context)
    {
        var userId = Api.CurrentUser(context).S("id");
        return Api.Rows("truckersmpLinks").FirstOrDefault(link => link.S("userId") == userId);
    }
}
