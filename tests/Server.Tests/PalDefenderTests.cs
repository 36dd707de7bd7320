using System.Net.Http.Json;
using System.Text.Json;

namespace Server.Tests;

/// <summary>Jobs 3 to 11 and 15: routes forwarded to PalDefender's REST API.</summary>
public class PalDefenderTests
{
    private static async Task<(FakeApi Pd, HttpClient Client)> StartAsync(params string[] settings)
    {
        var pd = await FakeApi.StartAsync();
        var client = await TestHost.StartAsync(settings.Append($"--PalDefender:BaseUrl={pd.Url}").Append("--PalDefender:Token=pd-token").ToArray());
        return (pd, client);
    }

    [Fact]
    public async Task ProgressionSendsExpTechPointsAndLifmunks()
    {
        var (pd, client) = await StartAsync();
        var response = await client.PostAsJsonAsync("api/items/giveprogression/p1", new { exp = 100, techPoints = 5, lifmunks = 2 });
        Assert.Equal(200, (int)response.StatusCode);
        var call = Assert.Single(pd.Calls, c => c.Path == "/v1/pdapi/give/progression/p1");
        using var body = JsonDocument.Parse(call.Body);
        Assert.Equal(100, body.RootElement.GetProperty("exp").GetInt32());
        Assert.Equal(5, body.RootElement.GetProperty("techPoints").GetInt32());
        Assert.Equal(2, body.RootElement.GetProperty("lifmunks").GetInt32());
        Assert.Equal("Bearer pd-token", call.Auth);
    }
}
