/*
 * Tests the RCON-backed game tool routes against a fake RCON server. It checks the command text
 * each route sends, the answer it returns, concurrent requests and a refused password.
 */
using System.Net.Http.Json;

namespace Server.Tests;

/// <summary>Job 14: RCON tools, and the RCON framing they rest on.</summary>
public class RconTests
{
    [Fact]
    public async Task ToolsSendFramedCommandsAndReturnTheAnswer()
    {
        var rcon = new FakeRcon();
        var client = await TestHost.StartAsync(rcon.Settings());

        var answer = (await client.PostAsJsonAsync("api/gametools/teleport/to-player", new { steamId = "steam_1" })).Content;
        // The fake's reply, done plus the command, comes back as message.
        Assert.Equal("done TeleportToPlayer steam_1", (await answer.ReadAsStringAsync()).Json().GetProperty("message").GetString());
        await client.PostAsJsonAsync("api/gametools/teleport/player-to-me", new { steamId = "steam_2" });
        await client.PostAsJsonAsync("api/gametools/kill", new { steamId = "steam_3", reason = "bye" });
        // kill sends Kick with the steam ID and the reason.
        Assert.Equal(new[] { "TeleportToPlayer steam_1", "TeleportToMe steam_2", "Kick steam_3 bye" }, rcon.Commands);

        // Requests that arrive together share the one connection, each reading its own answer.
        var together = Enumerable.Range(4, 8).Select(async i =>
            (await (await client.PostAsJsonAsync("api/gametools/kill", new { steamId = $"steam_{i}", reason = "" })).Content.ReadAsStringAsync()).Json().GetProperty("message").GetString());
        // Range(4, 8) gives steam_4 to steam_11; each of the eight answers must match its own
        // command within 20 s.
        Assert.Equal(Enumerable.Range(4, 8).Select(i => $"done Kick steam_{i}"), await Task.WhenAll(together).WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var rcon = new FakeRcon();
        var client = await TestHost.StartAsync(rcon.Settings("wrong"));
        var response = await client.PostAsJsonAsync("api/gametools/kill", new { steamId = "steam_3" });
        Assert.Equal(500, (int)response.StatusCode);
        Assert.Contains("RCON 认证失败", await response.Content.ReadAsStringAsync());
        // A wrong password gives 500 with an RCON authentication failure text, and no command
        // reaches the fake.
        Assert.Empty(rcon.Commands);
    }
}
