/*
 * Keeps the signed-in session across restarts: AuthSessionStore serializes an AuthSession to JSON
 * and hands the text to a SecureTokenStore, then reads it back the same way.
 */
using System.Text.Json;
using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

public sealed record AuthResponse(string AccessToken, string RefreshToken, string CsrfToken, ApiUser User);

public sealed record AuthSession(string AccessToken, string RefreshToken, string CsrfToken, ApiUser User);

/// <summary>
/// The desktop session as JSON inside a protected token file.
/// </summary>
public sealed class AuthSessionStore(SecureTokenStore store)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// No stored text gives null instead of an exception; malformed JSON still throws JsonException
    /// from the deserializer.
    /// </summary>
    public async Task<AuthSession?> ReadAsync(CancellationToken cancellationToken = default) =>
        await store.ReadAsync(cancellationToken) is { } json ? JsonSerializer.Deserialize<AuthSession>(json, JsonOptions) : null;

    public Task SaveAsync(AuthSession session, CancellationToken cancellationToken = default) =>
        store.SaveAsync(JsonSerializer.Serialize(session, JsonOptions), cancellationToken);

    public void Delete() => store.Delete();
}
