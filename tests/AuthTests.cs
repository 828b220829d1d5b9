/*
 * Checks how the API client keeps its session, each test against a FakeApi that answers by method
 * and path, with the files held by TestData. The tests cover several paths: sign-in storing and
 * sending the token, a 401 leading to one refresh and one retry, a refresh that fails or is
 * cancelled, sign-out, restoring a stored session, and a stored file that cannot be read. Results
 * are read in three places: the client's state, the requests and bearer the fake saw, and the
 * session store.
 */
using System.Net;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignInStoresTheSessionAndSendsTheBearer()
    {
        using var data = new TestData();
        // An empty company list is enough, because the test only looks at the session and the
        // Authorization header.
        var api = new FakeApi().On("GET companies", Array.Empty<object>());
        var client = await data.SignedInClientAsync(api);

        await client.GetAsync<object[]>("companies");

        // All three values come from the first token set given at sign-in, so the stored session
        // and the sent bearer must agree.
        Assert.Equal("usr_1", client.User!.Id);
        Assert.Equal("access-1", api.LastBearer);
        Assert.Equal("access-1", (await data.Sessions().ReadAsync())!.AccessToken);
    }

    [Fact]
    public async Task A401RefreshesOnceRetriesAndPersistsTheNewTokens()
    {
        using var data = new TestData();
        var calls = 0;
        var api = new FakeApi()
            .On("GET companies", _ => ++calls == 1 ? FakeApi.Json(HttpStatusCode.Unauthorized, new { error = new { message = "abgelaufen" } }) : Array.Empty<object>())
            .On("POST auth/desktop/refresh", TestData.Tokens(2));
        var client = await data.SignedInClientAsync(api);

        await client.GetAsync<object[]>("companies");

        // The exact string also fixes the JSON property order and shows that the CSRF token
        // travels with the refresh token.
        Assert.Contains("POST auth/desktop/refresh {\"refreshToken\":\"refresh-1\",\"csrfToken\":\"csrf-1\"}", api.Requests);
        Assert.Equal(2, calls);
        Assert.Equal("access-2", api.LastBearer);
        // The store now holds the rotated refresh token from the second token set, not only the
        // new access token.
        Assert.Equal("refresh-2", (await data.Sessions().ReadAsync())!.RefreshToken);
    }

    [Fact]
    public async Task AFailedRefreshDropsTheSessionEverywhere()
    {
        using var data = new TestData();
        // Every companies call answers 401 and no refresh answer is set up here; the test expects
        // SESSION_EXPIRED, a signed-out client and an empty store.
        var api = new FakeApi().On("GET companies", FakeApi.Json(HttpStatusCode.Unauthorized, new { error = new { message = "abgelaufen" } }));
        var client = await data.SignedInClientAsync(api);

        var error = await Assert.ThrowsAsync<DesktopApiException>(() => client.GetAsync<object[]>("companies"));

        Assert.Equal("SESSION_EXPIRED", error.Code);
        Assert.False(client.IsAuthenticated);
        Assert.Null(await data.Sessions().ReadAsync());
    }

    [Fact]
    public async Task ACancelledRefreshKeepsTheSession()
    {
        using var data = new TestData();
        using var cancellation = new CancellationTokenSource();
        var api = new FakeApi()
            .On("GET companies", FakeApi.Json(HttpStatusCode.Unauthorized, new { error = new { message = "abgelaufen" } }))
            .On("POST auth/desktop/refresh", _ => { cancellation.Cancel(); return TestData.Tokens(2); });
        var client = await data.SignedInClientAsync(api);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync<object[]>("companies", cancellation.Token));

        Assert.True(client.IsAuthenticated);
        // The store still holds refresh-1: neither the second token set nor a cleared session was
        // written.
        Assert.Equal("refresh-1", (await data.Sessions().ReadAsync())!.RefreshToken);
    }

    [Fact]
    public async Task SignOutClearsLocallyAndRevokesTheRefreshToken()
    {
        using var data = new TestData();
        var api = new FakeApi().On("POST auth/desktop/logout", new { });
        var client = await data.SignedInClientAsync(api);

        await client.LogoutAsync();

        Assert.False(client.IsAuthenticated);
        Assert.Null(await data.Sessions().ReadAsync());
        // The refresh token goes in the logout body, so the server can revoke it while the local
        // session is cleared.
        Assert.Contains("POST auth/desktop/logout {\"refreshToken\":\"refresh-1\"}", api.Requests);
    }

    [Fact]
    public async Task AStoredSessionIsRestoredOnlyThroughARefresh()
    {
        using var data = new TestData();
        // This first client only writes the session file and is then dropped.
        await data.SignedInClientAsync(new FakeApi());
        var api = new FakeApi().On("POST auth/desktop/refresh", TestData.Tokens(3));
        // A new client on the same settings and session store acts like the program after a
        // restart.
        var restarted = new DesktopApiClient(await data.SettingsAsync(), data.Sessions(), api);

        Assert.True(await restarted.RestoreAsync());
        Assert.Equal("Max Fahrer", restarted.User!.DisplayName);
        // The stored access token becomes access-3, which shows that the restore went through the
        // refresh route.
        Assert.Equal("access-3", (await data.Sessions().ReadAsync())!.AccessToken);
    }

    [Fact]
    public async Task AnUnreadableStoredSessionIsDroppedAtRestore()
    {
        using var data = new TestData();
        // The file holds bytes the store never wrote, so reading the session cannot succeed.
        await File.WriteAllBytesAsync(data.PathOf("session.bin"), new byte[64]);
        var api = new FakeApi();

        Assert.False(await new DesktopApiClient(await data.SettingsAsync(), data.Sessions(), api).RestoreAsync());
        Assert.False(File.Exists(data.PathOf("session.bin")));
        // A session that cannot be read causes no refresh request at all, and the file is deleted.
        Assert.Empty(api.Requests);
    }
}
