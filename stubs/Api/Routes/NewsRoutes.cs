// Stand-in for the company's backend API: the company news, newest first, with the author's name
// taken from the member who wrote it. The rows come from the seed's "news" table.
namespace Pelretia.Telemetry.Stubs.Backend;

public static class NewsRoutes
{
    public static void MapNews(this WebApplication app)
    {
        var api = app.Authed();

        api.MapGet("news", (HttpContext context, string? companyId) => Api.Member(context, companyId) is null
            ? Api.Forbidden()
            : Api.Ok(Api.Of("news", companyId)
                .Where(item => item.T("publishedAt") <= DateTimeOffset.UtcNow)
                .OrderByDescending(item => item.T("publishedAt"))
                .Select(item => item.With(("author", Api.Find("members", item.S("authorMemberId")) is { } author ? Api.Name(author) : null)))));
    }
}
