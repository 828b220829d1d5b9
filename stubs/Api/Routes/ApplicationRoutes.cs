// Stand-in for the company's backend API: applications to join a company ("applications": a user's
// application with its status). An accepted applicant joins the company as a driver on probation.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class ApplicationRoutes
{
    public static void MapApplications(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("applications/paged", (HttpContext context, string? companyId, int? page, int? pageSize) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            return Api.Paged(Api.Of("applications", companyId).OrderByDescending(item => item.T("createdAt")).ToList(), page, pageSize, item =>
            {
                var user = Api.Find("users", item.S("userId"));
                return item.With(("applicant", new JsonObject { ["id"] = user.S("id"), ["displayName"] = user.S("displayName"), ["avatarUrl"] = null, ["email"] = user.S("email") }));
            });
        });

        foreach (var (verb, status) in new[] { ("accept", "ACCEPTED"), ("reject", "REJECTED") })
            api.MapPost($"applications/{{id}}/{verb}", (HttpContext context, string id) =>
            {
                if (Api.Load(context, "applications", id, true, out var application, out _) is { } error) return error;
                if (application.S("status") != "SUBMITTED")
                    return Api.Fail(409, "Über diese Bewerbung wurde bereits entschieden.", "ALREADY_DECIDED");
                application["status"] = status;
                application["decidedAt"] = Api.Now();
                var companyId = application.S("companyId");
                if (status == "ACCEPTED" && !Api.Of("members", companyId).Any(member => member.S("userId") == application.S("userId")))
                    Api.Insert("members", "mem", new JsonObject
                    {
                        ["companyId"] = companyId, ["userId"] = application.S("userId"), ["status"] = "PROBATION", ["joinedAt"] = Api.Now(), ["title"] = "Fahrer",
                        ["roleIds"] = new JsonArray(Api.Of("roles", companyId).Where(role => role.S("systemKey") == "DRIVER").Select(role => (JsonNode?)role.S("id")).ToArray())
                    });
                return Api.Ok();
            });
    }
}
