/*
 * Checks how the app guards its API with the X-API-Key header while leaving the Swagger pages
 * open. A missing header gets 401 MISSING_API_KEY. A header with the wrong value gets 403
 * INVALID_API_KEY.
 */
namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task ApiNeedsKeyWhileSwaggerUiAnswersWithout()
    {
        var client = await TestHost.StartAsync();
        // TestHost adds the key by default, so it is removed here to test the missing case.
        client.DefaultRequestHeaders.Remove("X-API-Key");

        var api = await client.GetAsync("api/players");
        Assert.Equal(401, (int)api.StatusCode);
        Assert.Contains("MISSING_API_KEY", await api.Content.ReadAsStringAsync());

        // The empty path serves the Swagger UI, and it needs no key.
        var ui = await client.GetAsync("");
        Assert.Equal(200, (int)ui.StatusCode);
        Assert.Contains("swagger-ui", await ui.Content.ReadAsStringAsync());
        Assert.Equal(200, (int)(await client.GetAsync("swagger/v1/swagger.json")).StatusCode);
    }
}

public class ApiKeyTests
{
    [Fact]
    public async Task OnlyTheConfiguredKeyPassesExactly()
    {
        var client = await TestHost.StartAsync();
        Assert.Equal(200, (int)(await client.GetAsync("api/update/version")).StatusCode);

        // Upper-casing the key shows the match is case-sensitive. An empty value is still a
        // present header, so it gets 403 and not the 401 for a missing one.
        foreach (var wrong in new[] { TestHost.ApiKey.ToUpperInvariant(), "" })
        {
            client.DefaultRequestHeaders.Remove("X-API-Key");
            client.DefaultRequestHeaders.Add("X-API-Key", wrong);
            var response = await client.GetAsync("api/update/version");
            Assert.Equal(403, (int)response.StatusCode);
            Assert.Contains("INVALID_API_KEY", await response.Content.ReadAsStringAsync());
        }

        // A later argument overrides TestHost's key. So even with no key configured, an empty
        // header does not pass.
        var unset = await TestHost.StartAsync("--Management:ApiKey=");
        unset.DefaultRequestHeaders.Remove("X-API-Key");
        unset.DefaultRequestHeaders.Add("X-API-Key", "");
        Assert.Equal(403, (int)(await unset.GetAsync("api/update/version")).StatusCode);
    }
}
