// Stand-in for the backend's sign-in: accounts, and desktop sessions with access, refresh and CSRF
// tokens. Sessions live in memory only, so a restart of the stand-in signs everybody out.
using System.Security.Cryptography;
using System.Text;

namespace Pelretia.Telemetry.Stubs.Backend;

public static class AuthRoutes
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly Dictionary<string, Session> Sessions = new();
    // An access token stays valid after a later refresh until it expires, because the client
    // retries each request with the token of its own refresh.
    private static readonly Dictionary<string, (string SessionId, DateTimeOffset Expires)> AccessTokens = new();

    public static string? UserIdOf(string accessToken) =>
        AccessTokens.TryGetValue(accessToken, out var access) && access.Expires > DateTimeOffset.UtcNow && Sessions.TryGetValue(access.SessionId, out var session)
            ? session.UserId
            : null;

    public static void MapAuth(this WebApplication app)
    {
        app.MapPost("auth/register", (JsonObject body) =>
        {
            var email = body.S("email")?.Trim() ?? string.Empty;
            if (FindByEmail(email) is not null)
                return Api.Fail(409, "Für diese E-Mail-Adresse gibt es bereits ein Konto.", "EMAIL_TAKEN");
            Api.Insert("users", "usr", new JsonObject { ["email"] = email, ["passwordHash"] = Hash(body.S("password")), ["displayName"] = body.S("displayName")?.Trim() });
            return Api.Ok(new { message = "Registrierung erfolgreich." });
        });

        app.MapPost("auth/desktop/login", (JsonObject body) =>
            FindByEmail(body.S("email")?.Trim()) is { } user && user.S("passwordHash") == Hash(body.S("password"))
                ? Issue(Guid.NewGuid().ToString("N"), user)
                : Api.Fail(401, "E-Mail-Adresse oder Passwort ist falsch.", "INVALID_CREDENTIALS"));

        // Only a session's newest refresh token is accepted; each refresh replaces all tokens.
        app.MapPost("auth/desktop/refresh", (JsonObject body) =>
        {
            var (sessionId, session) = Sessions.FirstOrDefault(pair => pair.Value.RefreshToken == body.S("refreshToken"));
            return session is not null && session.CsrfToken == body.S("csrfToken") && Api.Find("users", session.UserId) is { } user
                ? Issue(sessionId, user)
                : Api.Fail(401, "Die Sitzung ist abgelaufen. Bitte erneut anmelden.", "SESSION_EXPIRED");
        });

        app.MapPost("auth/desktop/logout", (JsonObject body) =>
        {
            var sessionId = Sessions.FirstOrDefault(pair => pair.Value.RefreshToken == body.S("refreshToken")).Key;
            if (sessionId is not null)
            {
                Sessions.Remove(sessionId);
                foreach (var token in AccessTokens.Where(pair => pair.Value.SessionId == sessionId).Select(pair => pair.Key).ToList())
                    AccessTokens.Remove(token);
            }
            return Api.Ok();
        });
    }

    private static JsonObject? FindByEmail(string? email) =>
        Api.Rows("users").FirstOrDefault(user => string.Equals(user.S("email"), email, StringComparison.OrdinalIgnoreCase));

    private static IResult Issue(string sessionId, JsonObject user)
    {
        var session = Sessions[sessionId] = new Session(user.S("id")!, Token(), Token());
        var accessToken = Token();
        AccessTokens[accessToken] = (sessionId, DateTimeOffset.UtcNow + AccessLifetime);
        return Api.Ok(new
        {
            accessToken,
            refreshToken = session.RefreshToken,
            csrfToken = session.CsrfToken,
            user = new { id = user.S("id"), email = user.S("email"), displayName = user.S("displayName") }
        });
    }

    private static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    private static string Hash(string? password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));

    private sealed record Session(string UserId, string RefreshToken, string CsrfToken);
}
