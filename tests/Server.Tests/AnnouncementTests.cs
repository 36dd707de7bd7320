/*
 * Tests the announcement service's two timed jobs against a fake PalDefender API, waiting in real
 * time. One job rotates broadcasts and the other welcomes players who come online.
 */
namespace Server.Tests;

/// <summary>Job 19: scheduled announcements. The interval is whole minutes, so this waits for real.</summary>
public class BroadcastTests
{
    [Fact]
    public async Task MessagesAreBroadcastInTurnEveryInterval()
    {
        var pd = await FakeApi.StartAsync();
        await TestHost.StartAsync($"--PalDefender:BaseUrl={pd.Url}", "--Announcement:IntervalMinutes=1",
            "--Announcement:Messages:0=first", "--Announcement:Messages:1=second");

        var started = DateTime.Now;
        while (pd.Calls.Count(c => c.Path == "/v1/pdapi/Broadcast") < 2 && DateTime.Now - started < TimeSpan.FromSeconds(150))
            await Task.Delay(500);
        // With a one-minute interval, the second broadcast lands near 120 s. The 110 s floor fails
        // if the first message went out at start rather than after one interval.
        Assert.InRange(DateTime.Now - started, TimeSpan.FromSeconds(110), TimeSpan.FromSeconds(150));
        Assert.Equal(new[] { "first", "second" },
            pd.Calls.Where(c => c.Path == "/v1/pdapi/Broadcast").Select(c => c.Body.Json().GetProperty("message").GetString()));
    }
}

/// <summary>Job 20: the welcome message for each player who comes online, polled every 15 s.</summary>
public class WelcomeTests
{
    private const string Alice = "{\"Name\":\"Alice\",\"PlayerUID\":\"a1\",\"UserId\":\"steam_a\",\"Status\":\"Online\",\"IP\":\"1.2.3.4\"}";
    private const string Bob = "{\"Name\":\"Bob\",\"PlayerUID\":\"b1\",\"UserId\":\"steam_b\",\"Status\":\"Online\",\"IP\":\"1.2.3.5\"}";

    [Fact]
    public async Task ANewcomerIsWelcomedOnceAndThoseOnlineAtStartAreNot()
    {
        var pd = await FakeApi.StartAsync();
        var players = "{\"Players\":[" + Alice + "]}";
        // The lambda reads players when each call arrives, so reassigning it below changes what
        // later polls see.
        pd.Reply = call => (200, call.Path == "/v1/pdapi/players" ? players : "{}");
        await TestHost.StartAsync($"--PalDefender:BaseUrl={pd.Url}", "--Announcement:WelcomeMessage=Welcome {player}!");
        // Waits up to 10 s for the first poll, so the one-player list is the one taken at start.
        for (var i = 0; i < 100 && !pd.Calls.Any(c => c.Path == "/v1/pdapi/players"); i++) await Task.Delay(100);

        players = "{\"Players\":[" + Alice + "," + Bob + "]}";
        // 33 s allows two 15 s polls, and Single then proves exactly one welcome was sent.
        await Task.Delay(TimeSpan.FromSeconds(33));
        var welcome = Assert.Single(pd.Calls, c => c.Path == "/v1/pdapi/SendPlayerMessage").Body.Json();
        // The message is addressed by UserId, and {player} is replaced by the Name.
        Assert.Equal("steam_b", welcome.GetProperty("userId").GetString());
        Assert.Equal("Welcome Bob!", welcome.GetProperty("message").GetString());
    }
}
