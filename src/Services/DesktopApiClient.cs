/*
 * Wraps an HttpClient for a JSON web API and keeps a bearer-token session for it. Every public
 * call goes through SendRawAsync, which builds the URI from the current base URL setting, adds the
 * access token when the call is authenticated, and turns transport failures and non-success
 * statuses into DesktopApiException. On a 401 from an authenticated call it runs RefreshAsync,
 * serialized by a semaphore, and then retries once with refreshing turned off. The session lives
 * in _session and is saved through the session store on login and refresh and deleted when it is
 * cleared. RestoreAsync or LoginAsync must succeed first, or authenticated calls throw with status
 * 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Services;

public sealed class DesktopApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for request bodies and
    /// responses alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets only one refresh run at a time; a second caller that also got a 401 waits, then runs
    /// its own refresh with whatever session is current.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly AppSettingsStore _settings;
    private readonly AuthSessionStore _sessionStore;
    /// <summary>
    /// Null means signed out; IsAuthenticated, User and the bearer header all read this field.
    /// </summary>
    private AuthSession? _session;

    public DesktopApiClient(AppSettingsStore settings, AuthSessionStore sessionStore) : this(settings, sessionStore, new HttpClientHandler())
    {
    }

    /// <summary>
    /// Accepts any message handler; the HttpClient built on it is owned here and disposed in
    /// Dispose.
    /// </summary>
    internal DesktopApiClient(AppSettingsStore settings, AuthSessionStore sessionStore, HttpMessageHandler handler)
    {
        _settings = settings;
        _sessionStore = sessionStore;
        // A request that exceeds the 15-second timeout surfaces as a TIMEOUT exception in
        // SendRawAsync. HTTP/2 is tried first, with lower versions allowed.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"PELRETIA-Dispatch/{AppInfo.CurrentVersion} (Windows)");
    }

    public bool IsAuthenticated => _session is not null;
    public ApiUser? User => _session?.User;

    /// <summary>
    /// Validates the stored session by refreshing it. Any exception, including one from
    /// cancellation, deletes the stored session and returns false.
    /// </summary>
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _session = await _sessionStore.ReadAsync(cancellationToken);
            if (_session is null) return false;
            return await RefreshAsync(cancellationToken);
        }
        catch
        {
            ClearSession();
            return false;
        }
    }

    /// <summary>
    /// Login is sent without a token. The returned tokens become the session and are saved before
    /// the user is returned.
    /// </summary>
    public async Task<ApiUser> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(HttpMethod.Post, "auth/desktop/login", new { email, password, deviceName = Environment.MachineName }, false, cancellationToken);
        var auth = await DeserializeAsync<AuthResponse>(response, cancellationToken);
        _session = new AuthSession(auth.AccessToken, auth.RefreshToken, auth.CsrfToken, auth.User);
        await _sessionStore.SaveAsync(_session, cancellationToken);
        return auth.User;
    }

    public Task<RegisterResponse> RegisterAsync(string email, string password, string displayName, CancellationToken cancellationToken = default)
        => SendAsync<RegisterResponse>(HttpMethod.Post, "auth/register", new { email, password, displayName }, false, cancellationToken);

    /// <summary>
    /// Clears the session locally before contacting the server, so logout takes effect even when
    /// that call fails. Its errors are ignored, and no request is sent when there was no session.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        ClearSession();
        if (session is null) return;
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, "auth/desktop/logout", new { refreshToken = session.RefreshToken }, false, cancellationToken);
        }
        catch
        {
        }
    }

    public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, path, null, true, cancellationToken);

    public Task<T> GetPublicAsync<T>(string path, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, path, null, false, cancellationToken);

    /// <summary>An unauthenticated GET whose body the caller streams (a download); the caller disposes it.</summary>
    public Task<HttpResponseMessage> GetPublicResponseAsync(string path, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Get, path, null, false, cancellationToken);

    public Task<T> PostAsync<T>(string path, object? body, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, path, body, true, cancellationToken);

    public Task<T> PatchAsync<T>(string path, object body, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Patch, path, body, true, cancellationToken);

    public Task<T> PutAsync<T>(string path, object? body, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Put, path, body, true, cancellationToken);

    /// <summary>
    /// The response is disposed without being read, but error statuses still throw.
    /// </summary>
    public async Task PatchAsync(string path, object? body = null, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(HttpMethod.Patch, path, body, true, cancellationToken);
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(HttpMethod.Delete, path, null, true, cancellationToken);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _refreshLock.Dispose();
    }

    /// <summary>
    /// The response is disposed once the body has been deserialized, so T must not depend on the
    /// stream.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated, CancellationToken cancellationToken)
    {
        using var response = await SendRawAsync(method, path, body, authenticated, cancellationToken);
        return await DeserializeAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// allowRefresh is false for the retry and for the refresh call itself. This caps each call at
    /// one refresh and keeps RefreshAsync from recursing into itself.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, bool authenticated, CancellationToken cancellationToken, bool allowRefresh = true)
    {
        // A new request is built on every call because a sent HttpRequestMessage cannot be sent
        // again. The retry serializes the body again from the same object.
        using var request = new HttpRequestMessage(method, BuildUri(path));
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
        if (authenticated)
        {
            if (_session is null) throw new DesktopApiException("Keine aktive Sitzung.", 401);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        }

        HttpResponseMessage response;
        try
        {
            // Returns as soon as the headers arrive, so a returned response still holds its unread
            // body and must stay undisposed until the caller reads it.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException)
        {
            throw new DesktopApiException("Der PELRETIA-Server ist nicht erreichbar.", code: "NETWORK_ERROR");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that does not come from the caller's token comes from the client
            // timeout. Caller cancellation passes through unchanged.
            throw new DesktopApiException("Die Serveranfrage hat zu lange gedauert.", code: "TIMEOUT");
        }

        // Example: an expired access token gets a 401, the refresh succeeds, and the request is
        // sent once more with new tokens. A second 401 then falls through to the generic error
        // path. If the refresh fails, RefreshAsync has already cleared the session.
        if (authenticated && allowRefresh && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            if (await RefreshAsync(cancellationToken))
                return await SendRawAsync(method, path, body, true, cancellationToken, false);
            throw new DesktopApiException("Die Sitzung ist abgelaufen. Bitte erneut anmelden.", 401, "SESSION_EXPIRED");
        }

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before disposal, because disposing discards the content.
            var error = await ReadErrorAsync(response, cancellationToken);
            response.Dispose();
            throw error;
        }
        return response;
    }

    private async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        // Waiting on the lock sits outside the try, so a cancelled wait throws without releasing a
        // slot it never took.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (_session is null) return false;
            // Sent unauthenticated and without retry. A 401 here throws straight into the catch
            // below.
            using var response = await SendRawAsync(HttpMethod.Post, "auth/desktop/refresh", new { refreshToken = _session.RefreshToken, csrfToken = _session.CsrfToken }, false, cancellationToken, false);
            var auth = await DeserializeAsync<AuthResponse>(response, cancellationToken);
            // All three tokens are replaced, because the server may rotate the refresh token.
            _session = new AuthSession(auth.AccessToken, auth.RefreshToken, auth.CsrfToken, auth.User);
            await _sessionStore.SaveAsync(_session, cancellationToken);
            return true;
        }
        // A cancelled caller is no failed refresh: the session stays and the cancellation goes on.
        catch when (!cancellationToken.IsCancellationRequested)
        {
            ClearSession();
            return false;
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// The base URL is read on every call, so changed settings apply at once. Example: a base
    /// ending in "/api" gets a trailing slash, and "/jobs" loses its leading one, giving
    /// ".../api/jobs". Without the added slash, resolving the relative path would replace the "api"
    /// segment.
    /// </summary>
    private Uri BuildUri(string path) => new(new Uri(_settings.Current.ApiBaseUrl.EndsWith('/') ? _settings.Current.ApiBaseUrl : _settings.Current.ApiBaseUrl + "/"), path.TrimStart('/'));

    private static async Task<T> DeserializeAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A literal JSON null deserializes to null and is reported as an empty answer.
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
            ?? throw new DesktopApiException("Der Server hat eine leere Antwort gesendet.");
    }

    /// <summary>
    /// Expects a body shaped like {"error":{"message":...,"code":...}}. A body that is no JSON, or
    /// JSON without "error" or "message", falls back to the status-only message.
    /// </summary>
    private static async Task<DesktopApiException> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var error = document.RootElement.GetProperty("error");
            // The message falls back to a generic text when it is null, and "code" is optional.
            return new DesktopApiException(error.GetProperty("message").GetString() ?? "Die Anfrage wurde abgelehnt.", (int)response.StatusCode, error.TryGetProperty("code", out var code) ? code.GetString() : null);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException)
        {
            return new DesktopApiException($"Der Server antwortete mit HTTP {(int)response.StatusCode}.", (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Clears both the in-memory session and its persisted copy.
    /// </summary>
    private void ClearSession() { _session = null; _sessionStore.Delete(); }
}

/// <summary>
/// StatusCode is null for network, timeout and empty-body errors. Code carries either the server's
/// code or a client-side one such as NETWORK_ERROR.
/// </summary>
public sealed class DesktopApiException(string message, int? statusCode = null, string? code = null) : Exception(message)
{
    public int? StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
}
