/*
 * Tests routes that forward to PalDefender's REST API. Against a fake, it checks the path each
 * route calls, the body it sends, the Bearer token and how upstream failures map to the response.
 * The unban tests also cover the ban list file, which the server edits when every API route fails
 * or when asked to edit it directly. Each test starts its own fake and host, with the token fixed
 * to pd-token.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Server.Tests;

/// <summary>Jobs 3 to 11 and 15: routes forwarded to PalDefender's REST API.</summary>
public class PalDefenderTests
{
    private static async Task<(FakeApi Pd, HttpClient Client)> StartAsync(params string[] settings)
    {
        var pd = await FakeApi.StartAsync();
        // The fake's URL and the token are appended after any settings a test passes.
        var client = await TestHost.StartAsync(settings.Append($"--PalDefender:BaseUrl={pd.Url}").Append("--PalDefender:Token=pd-token").ToArray());
        return (pd, client);
    }

    /// <summary>
    /// Fails unless exactly one call went to the path, and returns that call.
    /// </summary>
    private static FakeApi.Call Sent(FakeApi pd, string path) => Assert.Single(pd.Calls, c => c.Path == path);

    [Fact]
    public async Task VersionIsPassedThroughAndUpstreamErrorsBecome500()
    {
        var (pd, client) = await StartAsync();
        pd.Reply = _ => (200, "{\"Version\":\"1.2.3\"}");
        Assert.Equal("1.2.3", (await client.GetStringAsync("api/server/version")).Json().GetProperty("Version").GetString());
        // The token travels as Bearer pd-token.
        Assert.Equal("Bearer pd-token", Sent(pd, "/v1/pdapi/version").Auth);

        pd.Reply = _ => (500, "{}");
        var failed = await client.GetAsync("api/server/version");
        Assert.Equal(500, (int)failed.StatusCode);
        // An upstream 500 turns into a 500 whose body names PD_API_ERROR.
        Assert.Contains("PD_API_ERROR", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PlayersAndOnePlayerAreFetched()
    {
        var (pd, client) = await StartAsync();
        pd.Reply = call => (200, call.Path == "/v1/pdapi/players" ? "{\"Players\":[{\"Name\":\"Alice\"}]}" : "{\"Name\":\"Bob\"}");
        Assert.Equal("Alice", (await client.GetStringAsync("api/players")).Json().GetProperty("Players")[0].GetProperty("Name").GetString());
        Assert.Equal("Bob", (await client.GetStringAsync("api/players/uid7")).Json().GetProperty("Name").GetString());
        // api/players/uid7 maps to the singular player/uid7 path.
        Sent(pd, "/v1/pdapi/player/uid7");
    }

    [Fact]
    public async Task GiveItemSendsItemAndCount()
    {
        var (pd, client) = await StartAsync();
        Assert.Equal(200, (int)(await client.PostAsJsonAsync("api/items/give/p1", new { itemId = "PalSphere", count = 5 })).StatusCode);
        // The item goes into an items array with itemId and count.
        var item = Sent(pd, "/v1/pdapi/give/items/p1").Body.Json().GetProperty("items")[0];
        Assert.Equal("PalSphere", item.GetProperty("itemId").GetString());
        Assert.Equal(5, item.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task ProgressionSendsExpTechPointsAndLifmunks()
    {
        var (pd, client) = await StartAsync();
        var response = await client.PostAsJsonAsync("api/items/giveprogression/p1", new { exp = 100, techPoints = 5, lifmunks = 2 });
        Assert.Equal(200, (int)response.StatusCode);
        var body = Sent(pd, "/v1/pdapi/give/progression/p1").Body.Json();
        Assert.Equal(100, body.GetProperty("exp").GetInt32());
        Assert.Equal(5, body.GetProperty("techPoints").GetInt32());
        Assert.Equal(2, body.GetProperty("lifmunks").GetInt32());

        await client.PostAsJsonAsync("api/items/setlevel/p2", new { targetLevel = 50 });
        // setlevel with targetLevel 50 is sent as 50000 exp on the progression route.
        Assert.Equal(50000, Sent(pd, "/v1/pdapi/give/progression/p2").Body.Json().GetProperty("exp").GetInt32());
    }

    [Fact]
    public async Task KickAndBanSendTheReason()
    {
        var (pd, client) = await StartAsync();
        await client.PostAsJsonAsync("api/punishment/kick/p1", new { reason = "afk" });
        // Kick keeps the field name reason.
        Assert.Equal("afk", Sent(pd, "/v1/pdapi/kick/p1").Body.Json().GetProperty("reason").GetString());

        await client.PostAsJsonAsync("api/punishment/ban/p2", new { reason = "cheat", banIp = true });
        var ban = Sent(pd, "/v1/pdapi/ban/p2").Body.Json();
        // Ban sends the reason as message and passes banIp on.
        Assert.Equal("cheat", ban.GetProperty("message").GetString());
        Assert.True(ban.GetProperty("banIp").GetBoolean());
    }

    [Fact]
    public async Task IpBanAndUnban()
    {
        var (pd, client) = await StartAsync();
        await client.PostAsJsonAsync("api/punishment/banip/10.0.0.9", new { reason = "spam" });
        Assert.Equal("spam", Sent(pd, "/v1/pdapi/banip/10.0.0.9").Body.Json().GetProperty("reason").GetString());
        // unbanip needs no body and returns 200 when PalDefender accepts it.
        Assert.Equal(200, (int)(await client.PostAsync("api/punishment/unbanip/10.0.0.9", null)).StatusCode);
        Sent(pd, "/v1/pdapi/unbanip/10.0.0.9");
    }

    [Fact]
    public async Task PlayerPositionIsFoundByNameWithoutCase()
    {
        var (pd, client) = await StartAsync();
        pd.Reply = _ => (200, "{\"Players\":[{\"Name\":\"Alice\",\"Status\":\"Online\",\"WorldLocation\":{\"x\":1.5,\"y\":-2,\"z\":300}}]}");
        // A lowercase name still finds the player. GetStringAsync throws on a failed status, so
        // the unknown name below must come back as 200 with success false.
        var found = (await client.GetStringAsync("api/gametools/pos/alice")).Json();
        Assert.True(found.GetProperty("success").GetBoolean());
        Assert.Equal(300, found.GetProperty("coords").GetProperty("z").GetSingle());
        Assert.False((await client.GetStringAsync("api/gametools/pos/bob")).Json().GetProperty("success").GetBoolean());
    }

    private static string BanFile()
    {
        var path = Path.Combine(TestHost.TempDir(), "ban.json");
        // Version 3 and three users, of which only u2 has a reason.
        File.WriteAllText(path, "{\"Version\":3,\"UserEntries\":[{\"UserId\":\"u1\"},{\"UserId\":\"u2\",\"Reason\":\"x\"},{\"UserId\":\"u3\"}]}");
        return path;
    }

    [Fact]
    public async Task UnbanTriesEveryRouteThenFallsBackToTheBanFile()
    {
        var banFile = BanFile();
        var (pd, client) = await StartAsync($"--BanListPath={banFile}");
        // Every unban path answers 404, so the server walks all four routes before falling back to
        // the file.
        pd.Reply = call => (call.Path.Contains("unban") ? 404 : 200, "{}");

        var response = await client.PostAsJsonAsync("api/punishment/unban/u2", new { });
        Assert.Equal(200, (int)response.StatusCode);
        Assert.True((await response.Content.ReadAsStringAsync()).Json().GetProperty("usedAltId").GetBoolean());
        // The order is id in the path, then id in the body, then the same two under punishment/.
        Assert.Equal(new[] { "/v1/pdapi/unban/u2", "/v1/pdapi/unban", "/v1/pdapi/punishment/unban/u2", "/v1/pdapi/punishment/unban" },
            pd.Calls.Where(c => c.Path.Contains("unban")).Select(c => c.Path));
        // The body form names the field userID.
        Assert.Equal("u2", pd.Calls.Single(c => c.Path == "/v1/pdapi/unban").Body.Json().GetProperty("userID").GetString());
        // After the routes fail, u2 is removed from the ban file and usedAltId is true.
        Assert.DoesNotContain("u2", File.ReadAllText(banFile));

        pd.Reply = _ => (200, "{}");
        var viaApi = await client.PostAsync("api/punishment/unban/smart/u1", null);
        // When the first route succeeds, usedAltId is false and the file still holds u1.
        Assert.False((await viaApi.Content.ReadAsStringAsync()).Json().GetProperty("usedAltId").GetBoolean());
        Assert.Contains("u1", File.ReadAllText(banFile));
    }

    [Fact]
    public async Task UnbanByConfigKeepsTheRestAndRefusesAnUnknownUser()
    {
        var banFile = BanFile();
        var (pd, client) = await StartAsync($"--BanListPath={banFile}");

        // The config route edits only the file. Version stays 3, u1 and u3 keep their order, and
        // no unban call reaches PalDefender.
        Assert.Equal(200, (int)(await client.PostAsync("api/punishment/unban/config/u2", null)).StatusCode);
        var file = File.ReadAllText(banFile).Json();
        Assert.Equal(3, file.GetProperty("Version").GetInt32());
        Assert.Equal(new[] { "u1", "u3" }, file.GetProperty("UserEntries").EnumerateArray().Select(e => e.GetProperty("UserId").GetString()));
        Assert.DoesNotContain(pd.Calls, c => c.Path.Contains("unban"));

        var unknown = await client.PostAsync("api/punishment/unban/config/nobody", null);
        // A user not in the file gives 400 with UNBAN_FAILED.
        Assert.Equal(400, (int)unknown.StatusCode);
        Assert.Contains("UNBAN_FAILED", await unknown.Content.ReadAsStringAsync());
    }
}
