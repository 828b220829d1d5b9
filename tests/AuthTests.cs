using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignInStoresTheSessionAndSendsTheBearer()
    {
        using var data = new TestData();
        var api = new FakeApi().On("GET companies", Array.Empty<object>());
        var client = await data.SignedInClientAsync(api);

        await client.GetAsync<object[]>("companies");

        Assert.Equal("usr_1", client.User!.Id);
        Assert.Equal("access-1", (await data.Sessions().ReadAsync())!.AccessToken);
    }
}
