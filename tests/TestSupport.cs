using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Input;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;
using Pelretia.Telemetry.ViewModels;

namespace Pelretia.Telemetry.Tests;

/// <summary>
/// Answers the API client's requests from a route table keyed "METHOD path?query" and records
/// every request as "METHOD path?query" followed by its JSON body, if any.
/// </summary>
public sealed class FakeApi : HttpMessageHandler
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly Dictionary<string, Func<string?, object?>> _routes = new(StringComparer.Ordinal);

    public List<string> Requests { get; } = [];

    /// <summary>The bearer token of the latest request, or null when it carried none.</summary>
    public string? LastBearer { get; private set; }

    public FakeApi On(string route, object? response) => On(route, _ => response);

    public FakeApi On(string route, Func<string?, object?> respond)
    {
        _routes[route] = respond;
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var key = $"{request.Method} {request.RequestUri!.PathAndQuery.TrimStart('/')}";
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add(body is null ? key : $"{key} {body}");
        LastBearer = request.Headers.Authorization?.Parameter;
        if (!_routes.TryGetValue(key, out var respond))
            return Json(HttpStatusCode.NotFound, new { error = new { message = $"Keine Route: {key}", code = "NOT_FOUND" } });
        return respond(body) switch
        {
            HttpResponseMessage response => response,
            var result => Json(HttpStatusCode.OK, result ?? new { })
        };
    }

    public static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body, body.GetType(), options: Web) };
}

/// <summary>
/// A temporary data directory with the program's real settings and session stores.
/// </summary>
public sealed class TestData : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "pelretia-tests-" + Guid.NewGuid().ToString("N"));

    public TestData() => System.IO.Directory.CreateDirectory(Directory);

    public string PathOf(string name) => Path.Combine(Directory, name);

    public async Task<AppSettingsStore> SettingsAsync()
    {
        var settings = new AppSettingsStore(PathOf("settings.json"));
        await settings.UpdateAsync(current => current with { ApiBaseUrl = "http://api.test/" });
        return settings;
    }

    public AuthSessionStore Sessions() => new(new SecureTokenStore(PathOf("session.bin")));

    public DeviceCredentialStore Devices() => new(new SecureTokenStore(PathOf("device.bin")));

    /// <summary>The API's sign-in answer for usr_1, its tokens numbered n.</summary>
    public static object Tokens(int n) => new { accessToken = $"access-{n}", refreshToken = $"refresh-{n}", csrfToken = $"csrf-{n}", user = new { id = "usr_1", displayName = "Max Fahrer" } };

    /// <summary>A path in the repository, whose root is found upwards from the test output.</summary>
    public static string RepoPath(params string[] parts)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Pelretia.Telemetry.sln"))) root = root.Parent!;
        return Path.Combine([root.FullName, .. parts]);
    }

    /// <summary>A client signed in as usr_1 through the real login path.</summary>
    public async Task<DesktopApiClient> SignedInClientAsync(FakeApi api)
    {
        api.On("POST auth/desktop/login", Tokens(1));
        var client = new DesktopApiClient(await SettingsAsync(), Sessions(), api);
        await client.LoginAsync("max@example.com", "sicheres-passwort");
        return client;
    }

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}

public static class Pages
{
    /// <summary>A company context with cmp_1 selected, as the page tests' fake routes expect.</summary>
    public static CompanyContext Company() => new() { Selected = new CompanySummary("cmp_1", "Pelretia", "PEL", null, null, null, null, new CompanyCounts(2, 10)) };

    /// <summary>A member of cmp_1 in the shape of companies/{id}/members, with one role.</summary>
    public static object Member(string userId, string systemKey) => new
    {
        id = "mem_" + userId, status = "ACTIVE", user = new { id = userId, profile = new { displayName = "Max Fahrer" } },
        roles = new[] { new { role = new { id = "role_1", name = "Inhaber", systemKey, priority = 1 } } }
    };

    /// <summary>Runs a command as a click does and waits until the page is no longer busy.</summary>
    public static async Task Click(PageViewModel page, ICommand command, object? parameter = null)
    {
        command.Execute(parameter);
        await IdleAsync(page);
    }

    /// <summary>Waits at most ten seconds, so a page left busy fails the test instead of hanging it.</summary>
    public static async Task IdleAsync(PageViewModel page)
    {
        for (var i = 0; page.IsBusy && i < 1000; i++) await Task.Delay(10);
        Assert.False(page.IsBusy, $"{page.Title} bleibt beschäftigt.");
    }
}
