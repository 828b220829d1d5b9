// Stand-in for the company's backend API: the plausibility audit of the drivers' vehicle limits.
// Each row of the seed's "vehicleLimits" table keeps a driver's first reported (initial) and latest
// (observed) limits; the allowed limits are the observed ones once there are any, else the initial.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class AuditRoutes
{
    public static void MapAudit(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("audit/vehicle-limits", (HttpContext context, string? companyId) => Api.Manager(context, companyId) is null
            ? Api.Forbidden()
            : Api.Ok(Api.Of("vehicleLimits", companyId).Select(row =>
            {
                var allowed = row["observed"] as JsonObject ?? row["initial"] as JsonObject;
                return new
                {
                    driverId = row.S("memberId"),
                    driverDisplay = Api.Name(Api.Find("members", row.S("memberId"))),
                    limits = allowed?["limits"],
                    brand = allowed.S("brand"),
                    model = allowed.S("model"),
                    allowedSource = allowed is null ? null : row["observed"] is JsonObject ? "OBSERVED" : "INITIAL",
                    observed = row["observed"],
                    initial = row["initial"]
                };
            })));
    }
}
