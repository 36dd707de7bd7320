/*
 * Tests the routes that drive the AdminCommands mod through two files: each route appends one
 * command line to the command file and returns, as its message, what then appears in the result
 * file. StartMod plays the mod in a temporary folder. It hands back the command path and the two
 * settings that point the server at both files, so each test starts its own mod before its own
 * host. The culture test sits in a collection of its own, since it changes the default culture of
 * the whole process.
 */
using System.Globalization;
using System.Net.Http.Json;

namespace Server.Tests;

/// <summary>Jobs 13, 16 and 17: lines written to the AdminCommands command file, answers read from its result file.</summary>
public class AdminCommandsTests
{
    /// <summary>Plays the mod: answers the newest line of the command file in the result file.</summary>
    internal static (string Commands, string[] Settings) StartMod()
    {
        var dir = TestHost.TempDir();
        string commands = Path.Combine(dir, "cmd.txt"), results = Path.Combine(dir, "result.txt");
        File.WriteAllText(commands, "");
        File.WriteAllText(results, "");
        // Runs for the rest of the test process, polling every 50 ms; several lines that arrive
        // between two polls get a single answer, for the newest one.
        _ = Task.Run(async () =>
        {
            var seen = 0;
            while (true)
            {
                await Task.Delay(50);
                var lines = File.ReadAllLines(commands);
                if (lines.Length == seen) continue;
                // A game tick later, as the mod would.
                await Task.Delay(300);
                // Assigning seen and indexing happen in one step: with three lines, seen becomes 3
                // and lines[2] is answered. The answer lands about 300 ms after the line, so a
                // route that read the result file at once would get the old text rather than "ran
                // ...".
                File.WriteAllText(results, "ran " + lines[(seen = lines.Length) - 1]);
            }
        });
        // These two settings name both files on the command line of the host under test.
        return (commands, new[] { $"--AdminCommandsMod:RemoteCommandFile={commands}", $"--AdminCommandsMod:RemoteResultFile={results}" });
    }

    /// <summary>
    /// Reads the message field of a JSON response body.
    /// </summary>
    private static async Task<string> Message(HttpResponseMessage response) =>
        (await response.Content.ReadAsStringAsync()).Json().GetProperty("message").GetString();

    [Fact]
    public async Task GameToolsWriteALineAndReturnTheModsAnswer()
    {
        var (commands, settings) = StartMod();
        var client = await TestHost.StartAsync(settings);
        // Hour 6 becomes the line settime 6, and the route returns the mod's answer to it.
        Assert.Equal("ran settime 6", await Message(await client.PostAsync("api/gametools/time/6", null)));
        Assert.Equal("ran fly Alice enable", await Message(await client.PostAsJsonAsync("api/gametools/fly", new { playerName = "Alice", enable = true })));
        await client.PostAsJsonAsync("api/gametools/spectate", new { playerName = "Alice" });
        await client.PostAsJsonAsync("api/gametools/godmode", new { playerName = "Alice" });
        await client.PostAsJsonAsync("api/gametools/announce", new { message = "hi" });
        await client.PostAsJsonAsync("api/gametools/teleport/coords", new { playerName = "Alice", x = 1, y = 2, z = 3 });
        // One line per awaited request, in request order; godmode sent without enable writes off.
        Assert.Equal(new[] { "settime 6", "fly Alice enable", "spectate Alice", "god Alice off", "announce hi", "tpto Alice 1 2 3" }, File.ReadAllLines(commands));
    }

    [Fact]
    public async Task RemoteCommandsAreAppendedToTheCommandFile()
    {
        var (commands, settings) = StartMod();
        var client = await TestHost.StartAsync(settings);
        // The raw command is written unchanged.
        var executed = await client.PostAsJsonAsync("api/remote/execute", new { command = "heal Alice" });
        Assert.Equal(200, (int)executed.StatusCode);
        await client.PostAsJsonAsync("api/remote/fly", new { playerName = "Alice", enable = true });
        await client.PostAsJsonAsync("api/remote/settime", new { hour = 23 });
        // Unlike godmode in the previous test, enable true gives on here.
        await client.PostAsJsonAsync("api/remote/god", new { playerName = "Alice", enable = true });
        await client.PostAsJsonAsync("api/remote/spectate", new { playerName = "Alice" });
        await client.PostAsJsonAsync("api/remote/announce", new { message = "hi" });
        Assert.Equal(new[] { "heal Alice", "fly Alice enable", "settime 23", "god Alice on", "spectate Alice", "announce hi" }, File.ReadAllLines(commands));
    }

    [Fact]
    public async Task TeleportWritesTheCommandAndReadsTheResult()
    {
        var (commands, settings) = StartMod();
        var client = await TestHost.StartAsync(settings);
        // to-player writes goto and player-to-me writes bring, each followed by the player name,
        // then the admin name.
        Assert.Equal("ran goto Alice Admin", await Message(await client.PostAsJsonAsync("api/teleport/to-player", new { playerName = "Alice", adminName = "Admin" })));
        Assert.Equal("ran bring Alice Admin", await Message(await client.PostAsJsonAsync("api/teleport/player-to-me", new { playerName = "Alice", adminName = "Admin" })));
        // Whole numbers print without a fraction: 1.5, 2 and 3 become 1.5 2 3.
        Assert.Equal("ran tpto Alice 1.5 2 3", await Message(await client.PostAsJsonAsync("api/teleport/coords", new { playerName = "Alice", x = 1.5, y = 2, z = 3 })));
        // Without adminName the route answers 400 and writes nothing, so the file holds only the
        // three lines above.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("api/teleport/to-player", new { playerName = "Alice" })).StatusCode);
        Assert.Equal(3, File.ReadAllLines(commands).Length);
    }

    [Fact]
    public async Task HoursOutside0To23AreRefusedBeforeAnyLine()
    {
        var (commands, settings) = StartMod();
        var client = await TestHost.StartAsync(settings);
        // 24 and -1 are both refused with 400, and the empty file shows the check happens before
        // any write.
        Assert.Equal(400, (int)(await client.PostAsync("api/gametools/time/24", null)).StatusCode);
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("api/remote/settime", new { hour = -1 })).StatusCode);
        Assert.Empty(File.ReadAllLines(commands));
    }

    [Fact]
    public async Task AMissingCommandFilePathIsReported()
    {
        // No settings name the files here. The game tools route reports this in its message, while
        // the remote and teleport routes answer 500.
        var client = await TestHost.StartAsync();
        Assert.Equal("未配置AdminCommands路径", await Message(await client.PostAsync("api/gametools/time/6", null)));
        Assert.Equal(500, (int)(await client.PostAsJsonAsync("api/remote/execute", new { command = "heal" })).StatusCode);
        Assert.Equal(500, (int)(await client.PostAsJsonAsync("api/teleport/coords", new { playerName = "Alice" })).StatusCode);
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition("culture", DisableParallelization = true)]
public class CultureCollection { }

/// <summary>Jobs 13 and 17 on a server whose culture writes decimals with a comma; it runs alone, as the culture is the process's.</summary>
[Collection("culture")]
public class CommaCultureTests
{
    [Fact]
    public async Task CoordinatesKeepTheirDecimalPoint()
    {
        var (commands, settings) = AdminCommandsTests.StartMod();
        var client = await TestHost.StartAsync(settings);
        // InvariantCulture is read-only, so a clone is changed instead; only its decimal separator
        // differs.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // Set after the host has started, so only the two requests run under the comma culture;
        // finally restores the default even if a request throws.
        CultureInfo.DefaultThreadCurrentCulture = comma;
        try
        {
            await client.PostAsJsonAsync("api/gametools/teleport/coords", new { playerName = "Alice", x = 1.5, y = 2, z = 3 });
            await client.PostAsJsonAsync("api/teleport/coords", new { playerName = "Alice", x = 1.5, y = 2, z = 3 });
        }
        finally { CultureInfo.DefaultThreadCurrentCulture = null; }
        // Both routes must write 1.5, not 1,5.
        Assert.Equal(new[] { "tpto Alice 1.5 2 3", "tpto Alice 1.5 2 3" }, File.ReadAllLines(commands));
    }
}
