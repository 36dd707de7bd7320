/*
 * Calls every server-management route against a FakeApi that stands in for the game server's REST
 * API, then checks what arrived there. Each route is matched to the upstream method and path. The
 * test also checks the Basic credentials, how body fields are renamed, and that a failed upstream
 * call becomes an error here.
 */
using System.Net.Http.Json;
using System.Text;

namespace Server.Tests;

/// <summary>Job 12: game server control through its REST API.</summary>
public class ServerManageTests
{
    [Fact]
    public async Task EachRouteReachesTheRestApiWithBasicAuth()
    {
        var pal = await FakeApi.StartAsync();
        // Echoing the path lets the info call's response prove which upstream URL the app
        // requested.
        pal.Reply = call => (200, "{\"seen\":\"" + call.Path + "\"}");
        var client = await TestHost.StartAsync($"--PalServer:BaseUrl={pal.Url}", "--PalServer:AdminPassword=secret");

        Assert.Equal("/v1/api/info", (await client.GetStringAsync("api/servermanage/info")).Json().GetProperty("seen").GetString());
        await client.PostAsync("api/servermanage/save", null);
        await client.PostAsJsonAsync("api/servermanage/announce", new { message = "hello" });
        await client.PostAsJsonAsync("api/servermanage/shutdown", new { waitTime = 30, message = "bye" });
        await client.PostAsync("api/servermanage/stop", null);
        await client.PostAsJsonAsync("api/servermanage/unban", new { userId = "steam_9" });

        var calls = pal.Calls;
        Assert.Equal(new[] { "GET /v1/api/info", "POST /v1/api/save", "POST /v1/api/announce", "POST /v1/api/shutdown", "POST /v1/api/stop", "POST /v1/api/unban" },
            calls.Select(c => c.Method + " " + c.Path));
        // The user name is always admin, and the password comes from PalServer:AdminPassword.
        Assert.All(calls, c => Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), c.Auth));
        Assert.Equal("hello", calls[2].Body.Json().GetProperty("message").GetString());
        // Upstream field names are lower case, so waitTime arrives as waittime.
        Assert.Equal(30, calls[3].Body.Json().GetProperty("waittime").GetInt32());
        Assert.Equal("steam_9", calls[5].Body.Json().GetProperty("userid").GetString());

        pal.Reply = _ => (401, "");
        // An upstream 401 is not passed through: the app answers 500.
        Assert.Equal(500, (int)(await client.PostAsync("api/servermanage/save", null)).StatusCode);
    }
}
