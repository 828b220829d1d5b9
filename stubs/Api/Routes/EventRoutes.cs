// Stand-in for the company's backend API: the convoy events. Each event keeps its attendances
// ({userId, status, distanceKm, completedJobs, ...}); the list shows the caller's own.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class EventRoutes
{
    public static void MapEvents(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("events", (HttpContext context, string? companyId) =>
        {
            if (Api.Member(context, companyId) is null) return Api.Forbidden();
            var userId = Api.CurrentUser(context).S("id");
            return Api.Ok(Api.Of("events", companyId).OrderBy(item => item.T("startsAt")).Select(item =>
            {
                var mine = Attendances(item).FirstOrDefault(attendance => attendance.S("userId") == userId);
                return item.With(
                    ("confirmedParticipants", Attendances(item).Count(attendance => attendance.S("status") is "CONFIRMED" or "ATTENDED")),
                    ("myAttendance", mine.S("status")),
                    ("myDistanceKm", mine.D("distanceKm")),
                    ("myCompletedJobs", (int)mine.D("completedJobs")));
            }));
        });
    }

    public static IEnumerable<JsonObject> Attendances(JsonObject item) => item["attendances"]?.AsArray().OfType<JsonObject>() ?? [];
}
