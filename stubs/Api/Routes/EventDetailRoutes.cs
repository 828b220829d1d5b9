// Stand-in for the company's backend API: one convoy with its attendances, a driver's reply to it
// and creating a convoy (the list itself is in EventRoutes). A reply is kept as the caller's
// attendance until the convoy has been evaluated.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class EventDetailRoutes
{
    public static void MapEventDetails(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("events/{id}", (HttpContext context, string id) =>
        {
            if (Api.Load(context, "events", id, false, out var item, out _) is { } error) return error;
            return Api.Ok(item.With(("attendances", new JsonArray(EventRoutes.Attendances(item)
                .Select(attendance => (JsonNode)attendance.With(("displayName", Api.Name(attendance))))
                .ToArray()))));
        });

        api.MapPut("events/{id}/attendance", (HttpContext context, string id, JsonObject body) =>
        {
            if (Api.Load(context, "events", id, false, out var item, out var me) is { } error) return error;
            if (body.S("status") is not ("CONFIRMED" or "UNSURE" or "DECLINED"))
                return Api.Fail(400, "Unbekannte Rückmeldung.", "VALIDATION_ERROR");
            if (item.S("evaluationCompletedAt") is not null)
                return Api.Fail(409, "Der Konvoi ist bereits ausgewertet.", "EVENT_EVALUATED");
            var attendance = EventRoutes.Attendances(item).FirstOrDefault(row => row.S("userId") == me.S("userId"));
            if (attendance is null)
            {
                attendance = new JsonObject
                {
                    ["id"] = Api.NewId("att"), ["userId"] = me.S("userId"), ["distanceKm"] = 0, ["completedJobs"] = 0,
                    ["maximumDamagePercent"] = null, ["evaluatedAt"] = null
                };
                ((JsonArray)(item["attendances"] ??= new JsonArray())).Add(attendance);
            }
            attendance["status"] = body.S("status");
            return Api.Ok(attendance);
        });

        api.MapPost("events", (HttpContext context, string? companyId, JsonObject body) =>
        {
            if (Api.Manager(context, companyId) is null) return Api.Forbidden();
            if (string.IsNullOrWhiteSpace(body.S("name")) || body.T("startsAt") is null)
                return Api.Fail(400, "Name und Startzeit sind Pflichtfelder.", "VALIDATION_ERROR");
            var item = new JsonObject
            {
                ["companyId"] = companyId, ["meetupLocation"] = null, ["meetupAt"] = null, ["endsAt"] = null, ["requiredDlcs"] = new JsonArray(),
                ["rulesMarkdown"] = null, ["voiceUrl"] = null, ["evaluationCompletedAt"] = null, ["source"] = "LOCAL", ["attendances"] = new JsonArray()
            };
            item.Copy(body, "name", "description", "game", "server", "departure", "destination", "startsAt", "maximumParticipants");
            return Api.Ok(Api.Insert("events", "evt", item));
        });
    }
}
