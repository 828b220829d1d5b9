// Stand-in for the company's backend API: the state and helpers every route file shares. The state is
// the seed file's JSON tree; each top-level array is a table whose rows carry an "id" and, when they
// belong to a company, a "companyId".
using System.Text.RegularExpressions;

namespace Pelretia.Telemetry.Stubs.Backend;

public static class Api
{
    public const string Version = "1.20.0";
    public static readonly SemaphoreSlim Gate = new(1, 1);
    public static JsonObject Db { get; private set; } = new();

    private static readonly Regex RelativeTime = new(@"^now(?:([+-]\d+)([dhmM]))*$");
    private static readonly string[] MonthNames = ["Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember"];

    /// <summary>
    /// Seed times are written relative to the start ("now-2d+8h", units d, h, m and M for months),
    /// so the pages always show current rows.
    /// </summary>
    public static void Load(string path)
    {
        Db = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Resolve(Db, DateTimeOffset.UtcNow);
    }

    public static JsonArray Table(string name) => (JsonArray)(Db[name] ??= new JsonArray());
    public static IEnumerable<JsonObject> Rows(string table) => Table(table).OfType<JsonObject>();
    public static IEnumerable<JsonObject> Of(string table, string? companyId) => Rows(table).Where(row => companyId is not null && row.S("companyId") == companyId);
    public static JsonObject? Find(string table, string? id) => id is null ? null : Rows(table).FirstOrDefault(row => row.S("id") == id);

    public static JsonObject Insert(string table, string prefix, JsonObject row)
    {
        row["id"] = NewId(prefix);
        Table(table).Add(row);
        return row;
    }

    public static string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}"[..(prefix.Length + 11)];
    public static string Now() => DateTimeOffset.UtcNow.ToString("O");

    // Readers that give null (or 0, false) for missing keys, so a sparse seed row still reads.
    public static string? S(this JsonNode? node, string key) => node?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    public static decimal? Dn(this JsonNode? node, string key) => node?[key] is JsonValue value && decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
    public static decimal D(this JsonNode? node, string key) => node.Dn(key) ?? 0;
    public static bool B(this JsonNode? node, string key) => node?[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
    public static DateTimeOffset? T(this JsonNode? node, string key) => DateTimeOffset.TryParse(node.S(key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time) ? time : null;

    /// <summary>Copies the keys the body carries (null included) onto the row.</summary>
    public static void Copy(this JsonObject row, JsonObject body, params string[] keys)
    {
        foreach (var key in keys)
            if (body.TryGetPropertyValue(key, out var value)) row[key] = value?.DeepClone();
    }

    /// <summary>A copy of the row with computed fields added, for a response.</summary>
    public static JsonObject With(this JsonObject row, params (string Key, JsonNode? Value)[] fields)
    {
        var copy = (JsonObject)row.DeepClone();
        foreach (var (key, value) in fields) copy[key] = value;
        return copy;
    }

    public static IResult Ok(object? value = null) => Results.Json(value ?? new JsonObject());
    public static IResult Fail(int status, string message, string code) => Results.Json(new { error = new { message, code } }, statusCode: status);
    public static IResult Forbidden() => Fail(403, "Dafür fehlt dir in dieser Firma die Berechtigung.", "FORBIDDEN");
    public static IResult NotFound() => Fail(404, "Der Eintrag wurde nicht gefunden.", "NOT_FOUND");

    /// <summary>One page of the rows in the client's PagedResult shape; 30 rows a page unless asked, at most 100.</summary>
    public static IResult Paged(IReadOnlyList<JsonObject> rows, int? page, int? pageSize, Func<JsonObject, JsonObject> item)
    {
        var size = Math.Clamp(pageSize ?? 30, 1, 100);
        var current = Math.Max(1, page ?? 1);
        return Ok(new { items = rows.Skip((current - 1) * size).Take(size).Select(item), total = rows.Count, page = current, pageSize = size, totalPages = (rows.Count + size - 1) / size });
    }

    /// <summary>
    /// A route group whose routes answer 401 without a valid bearer token, which sends the client
    /// down its refresh path.
    /// </summary>
    public static RouteGroupBuilder Authed(this WebApplication app) => app.MapGroup("").AddEndpointFilter(async (context, next) =>
        CurrentUser(context.HttpContext) is null ? Fail(401, "Nicht angemeldet oder Sitzung abgelaufen.", "UNAUTHORIZED") : await next(context));

    public static JsonObject? CurrentUser(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Find("users", AuthRoutes.UserIdOf(header[7..].Trim())) : null;
    }

    /// <summary>The company's members who count as active: a member on probation drives and signs in like any other.</summary>
    public static IEnumerable<JsonObject> ActiveMembers(string? companyId) => Of("members", companyId).Where(member => member.S("status") is "ACTIVE" or "PROBATION");

    /// <summary>The caller's active membership in the company, or null.</summary>
    public static JsonObject? Member(HttpContext context, string? companyId)
    {
        var userId = CurrentUser(context).S("id");
        return ActiveMembers(companyId).FirstOrDefault(member => member.S("userId") == userId);
    }

    /// <summary>The caller's membership when it may manage the company (as the client's CanManage), or null.</summary>
    public static JsonObject? Manager(HttpContext context, string? companyId) => Member(context, companyId) is { } member && CanManage(member) ? member : null;
    public static bool CanManage(JsonObject member) => HasRole(member, "OWNER", "MANAGEMENT", "DISPATCH");
    public static bool HasRole(JsonObject member, params string[] systemKeys) => Roles(member).Any(role => systemKeys.Contains(role.S("systemKey")));
    public static IEnumerable<JsonObject> Roles(JsonObject member) => (member["roleIds"]?.AsArray() ?? new JsonArray()).Select(id => Find("roles", (string?)id)).OfType<JsonObject>();
    public static string Name(JsonObject? member) => Find("users", member.S("userId")).S("displayName") ?? "—";

    /// <summary>
    /// Loads a company's row by id together with the caller's membership (or manager membership)
    /// in that company; on failure returns the error to answer with.
    /// </summary>
    public static IResult? Load(HttpContext context, string table, string? id, bool manage, out JsonObject row, out JsonObject member)
    {
        row = Find(table, id)!;
        member = (row is null ? null : manage ? Manager(context, row.S("companyId")) : Member(context, row.S("companyId")))!;
        return row is null ? NotFound() : member is null ? Forbidden() : null;
    }

    public static void Notify(JsonObject member, string type, string title, string body, string actionUrl, object metadata) =>
        Insert("notifications", "ntf", new JsonObject
        {
            ["userId"] = member.S("userId"), ["type"] = type, ["title"] = title, ["body"] = body, ["actionUrl"] = actionUrl,
            ["metadata"] = JsonSerializer.SerializeToNode(metadata), ["readAt"] = null, ["createdAt"] = Now()
        });

    /// <summary>Finished jobs of the company whose end falls into the month ("yyyy-MM", UTC).</summary>
    public static IEnumerable<JsonObject> DoneJobs(string? companyId, string month) =>
        Of("jobs", companyId).Where(job => job.S("status") != "RECORDING" && Month(job.T("endedAt")) == month);

    public static string Month(DateTimeOffset? time) => time?.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>Start of the month "yyyy-MM" in UTC; the current month when the key is not valid.</summary>
    public static DateTimeOffset MonthStart(string? key) => DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
        ? new DateTimeOffset(month, TimeSpan.Zero)
        : new DateTimeOffset(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero);
    public static string MonthLabel(DateTimeOffset start, bool shortName = false) => $"{(shortName ? MonthNames[start.Month - 1][..3] : MonthNames[start.Month - 1])} {start.Year}";

    private static void Resolve(JsonNode? node, DateTimeOffset now)
    {
        if (node is JsonObject row)
            foreach (var key in row.Select(property => property.Key).ToList())
                if (Relative(row[key], now) is { } time) row[key] = time; else Resolve(row[key], now);
        else if (node is JsonArray list)
            for (var i = 0; i < list.Count; i++)
                if (Relative(list[i], now) is { } time) list[i] = time; else Resolve(list[i], now);
    }

    private static string? Relative(JsonNode? node, DateTimeOffset time)
    {
        var match = node is JsonValue value && value.TryGetValue<string>(out var text) ? RelativeTime.Match(text) : Match.Empty;
        if (!match.Success) return null;
        for (var i = 0; i < match.Groups[1].Captures.Count; i++)
        {
            var amount = int.Parse(match.Groups[1].Captures[i].Value, CultureInfo.InvariantCulture);
            time = match.Groups[2].Captures[i].Value switch
            {
                "d" => time.AddDays(amount),
                "h" => time.AddHours(amount),
                "m" => time.AddMinutes(amount),
                _ => time.AddMonths(amount)
            };
        }
        return time.ToString("O");
    }
}
