/*
 * Tests how the give-pal routes choose their path. Plain pals go to PalDefender's give/pals route,
 * bosses go through RCON, and nicknamed pals and bosses whose RCON call fails go through a
 * template file. The fake PalDefender reads each template file when the paltemplate call arrives
 * and queues its JSON. This lets the tests check the file's content even though the server removes
 * the file afterwards.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;

namespace Server.Tests;

/// <summary>Jobs 6 and 7: GivePal's routing and the template file PalDefender reads while it handles the request.</summary>
public class GivePalTests
{
    private sealed record Setup(FakeApi Pd, HttpClient Client, string TemplateDir, ConcurrentQueue<JsonElement> Templates);

    private static async Task<Setup> StartAsync(params string[] settings)
    {
        var pd = await FakeApi.StartAsync();
        var dir = TestHost.TempDir();
        var templates = new ConcurrentQueue<JsonElement>();
        pd.Reply = call =>
        {
            // Any other call gets a plain success answer.
            if (!call.Path.StartsWith("/v1/pdapi/give/paltemplate/")) return (200, "{\"given\":true}");
            // Only the first template name in the body is read.
            var name = call.Body.Json().GetProperty("palTemplates")[0].GetString();
            templates.Enqueue(File.ReadAllText(Path.Combine(dir, name + ".json")).Json());
            return (200, "{\"template\":true}");
        };
        // PalTemplateDir is the same temporary folder the fake reads from.
        var client = await TestHost.StartAsync(settings.Concat(new[] { $"--PalDefender:BaseUrl={pd.Url}", $"--PalTemplateDir={dir}" }).ToArray());
        return new Setup(pd, client, dir, templates);
    }

    [Fact]
    public async Task EachKindOfPalTakesItsRoute()
    {
        var rcon = new FakeRcon { Answer = command => "Spawned \"BOSS_QueenBee\" for p1" };
        var s = await StartAsync(rcon.Settings());

        await s.Client.PostAsJsonAsync("api/items/givepal/p1", new { palId = "Foxparks", level = 10 });
        // palId and level go into the pals array unchanged.
        var pal = Assert.Single(s.Pd.Calls, c => c.Path == "/v1/pdapi/give/pals/p1").Body.Json().GetProperty("pals")[0];
        Assert.Equal("Foxparks", pal.GetProperty("palId").GetString());
        Assert.Equal(10, pal.GetProperty("level").GetInt32());

        // A nickname sends the pal through a template instead, with the nickname written as
        // Nickname.
        await s.Client.PostAsJsonAsync("api/items/givepal/p1", new { palId = "Foxparks", nickname = "Fox" });
        Assert.True(s.Templates.TryDequeue(out var custom));
        Assert.Equal("Fox", custom.GetProperty("Nickname").GetString());

        // For a boss, the suffix _2 is dropped and BOSS_ is prefixed: QueenBee_2 at level 50
        // becomes givepal p1 BOSS_QueenBee 50. The RCON answer comes back in the rcon field, and
        // no template is written.
        var boss = await s.Client.PostAsJsonAsync("api/items/givepal/p1", new { palId = "QueenBee_2", level = 50, isBoss = true });
        Assert.Equal(200, (int)boss.StatusCode);
        Assert.Equal("Spawned \"BOSS_QueenBee\" for p1", (await boss.Content.ReadAsStringAsync()).Json().GetProperty("rcon").GetString());
        Assert.Equal(new[] { "givepal p1 BOSS_QueenBee 50" }, rcon.Commands);
        Assert.Empty(s.Templates);
    }

    [Fact]
    public async Task BossFallsBackToATemplateWhenRconFails()
    {
        // A free port with nothing listening makes RCON fail, yet the route still answers 200 by
        // giving the boss as a template.
        var s = await StartAsync("--Rcon:Host=127.0.0.1", $"--Rcon:Port={TestHost.FreePort()}");
        var response = await s.Client.PostAsJsonAsync("api/items/givepal/p1", new { palId = "JetDragon", level = 50, isBoss = true });
        Assert.Equal(200, (int)response.StatusCode);
        Assert.True(s.Templates.TryDequeue(out var template));
        Assert.Equal("BOSS_JetDragon", template.GetProperty("PalID").GetString());
        Assert.Equal(50, template.GetProperty("Level").GetInt32());
        Assert.Equal(5, template.GetProperty("PartnerSkillLevel").GetInt32());
    }

    [Fact]
    public async Task TemplateMapsTheBossClampsValuesAndIsRemoved()
    {
        var s = await StartAsync();
        // Anubis_3 becomes Boss_Anubis on this route, written Boss_ rather than the BOSS_ of the
        // RCON path.
        var response = await s.Client.PostAsJsonAsync("api/items/givepaltemplate/p1", new
        {
            palId = "Anubis_3", level = 40, shiny = true, passives = new[] { "Brave", "Lucky" },
            enhancementLevel = 30, condensedLevel = 60, isBoss = true
        });
        Assert.Equal(200, (int)response.StatusCode);
        Assert.True(s.Templates.TryDequeue(out var t));
        Assert.Equal("Boss_Anubis", t.GetProperty("PalID").GetString());
        // The two passives come back in reverse order.
        Assert.Equal(new[] { "Lucky", "Brave" }, t.GetProperty("Passives").EnumerateArray().Select(p => p.GetString()));
        // The test expects 20 for soul attack and 50 condensed, below the 30 and 60 sent, and 30
        // for the melee attack IV.
        Assert.Equal(20, t.GetProperty("PalSouls").GetProperty("Attack").GetInt32());
        Assert.Equal(30, t.GetProperty("IVs").GetProperty("AttackMelee").GetInt32());
        Assert.Equal(50, t.GetProperty("CondensedPals").GetInt32());
        // The template file is removed once the give succeeds.
        Assert.Empty(Directory.GetFiles(s.TemplateDir));

        // When PalDefender refuses with 400, the route answers 500 carrying PalDefender's error
        // text. The file is removed all the same.
        s.Pd.Reply = _ => (400, "{\"Error\":\"no template\"}");
        var refused = await s.Client.PostAsJsonAsync("api/items/givepaltemplate/p1", new { palId = "Foxparks" });
        Assert.Equal(500, (int)refused.StatusCode);
        Assert.Contains("no template", await refused.Content.ReadAsStringAsync());
        Assert.Empty(Directory.GetFiles(s.TemplateDir));
    }
}
