/*
 * Wraps a remote HTTP management API and a server RCON channel behind async methods that each
 * return the raw response text. Most methods build a small anonymous object, serialize it with
 * System.Text.Json, send it to a path under "v1/pdapi/" relative to the client's base address, and
 * throw HttpRequestException on a non-success status. Pal giving picks one of three routes: a
 * direct API call, a temporary JSON template file that the request names, or an RCON command
 * through RconService that falls back to the template route if it throws. Unbanning tries several
 * API paths in turn and then edits a ban-list JSON file named in configuration. The constructor
 * rewrites the injected HttpClient's base address and default headers, so every request depends on
 * it having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace PalDefender.Management.Server.Services
{
    /// <summary>
    /// Holds no mutable state of its own beyond the three injected dependencies, so each call is
    /// independent apart from the shared HttpClient configuration and files on disk.
    /// </summary>
    public class PalDefenderService
    {
        /// <summary>
        /// Every request path in this class is relative and resolves against the BaseAddress set in
        /// the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read once in the constructor for the URL and token, and again on each template or unban
        /// call for PalTemplateDir and BanListPath rather than cached.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only by the boss route of GivePalAsync, which calls ConnectAsync before each
        /// command it sends.
        /// </summary>
        private readonly RconService _rconService;

        public PalDefenderService(HttpClient httpClient, IConfiguration configuration, RconService rconService)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _rconService = rconService;

            // Falls back to a local loopback address when unset; a missing token becomes an empty
            // string, so the header is sent as "Bearer " with nothing after it.
            var baseUrl = configuration["PalDefender:BaseUrl"] ?? "http://127.0.0.1:17993";
            var token = configuration["PalDefender:Token"] ?? "";

            _httpClient.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            // Removes every default header already on the injected client, including any set
            // elsewhere, and keeps a second construction from adding a duplicate Authorization
            // value.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Returns the body unparsed; EnsureSuccessStatusCode turns any non-2xx status into an
        /// HttpRequestException before the body is read.
        /// </summary>
        public async Task<string> GetVersionAsync()
        {
            var response = await _httpClient.GetAsync("v1/pdapi/version");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GetPlayersAsync()
        {
            var response = await _httpClient.GetAsync("v1/pdapi/players");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Sends the same request as GetPlayersAsync; there is no separate "all players" endpoint
        /// here.
        /// </summary>
        public async Task<string> GetAllPlayersAsync()
        {
            return await GetPlayersAsync();
        }

        public async Task<string> BroadcastAsync(string message)
        {
            // Default serializer options keep member names as written, so the body is
            // {"message":"..."} with a lowercase key.
            var payload = new { message };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("v1/pdapi/Broadcast", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// All three fields are always sent; type is "PlayerChat" unless the caller passes another
        /// value.
        /// </summary>
        public async Task<string> SendPlayerMessageAsync(string userId, string message, string type = "PlayerChat")
        {
            var payload = new { userId, message, type };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("v1/pdapi/SendPlayerMessage", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GetPlayerDetailAsync(string playerId)
        {
            // The id is interpolated into the path with no URL encoding, so it must already be
            // valid as a single path segment.
            var response = await _httpClient.GetAsync($"v1/pdapi/player/{playerId}");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> KickPlayerAsync(string playerId, string reason)
        {
            // Kick sends the text under the key "reason", unlike BanPlayerAsync, which sends it
            // under "message".
            var payload = new { reason };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/kick/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> BanPlayerAsync(string playerId, string reason, bool banIp)
        {
            // The reason is renamed to "message" in the body and travels with the banIp flag, e.g.
            // {"message":"spam","banIp":true}.
            var payload = new { message = reason, banIp };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/ban/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> BanIpAsync(string ip, string reason)
        {
            var payload = new { reason };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The address goes into the path verbatim, so an IPv6 address or one with a port must
            // already be path-safe.
            var response = await _httpClient.PostAsync($"v1/pdapi/banip/{ip}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> UnbanIpAsync(string ip)
        {
            // A null content posts with no body; the address in the path is the only input.
            var response = await _httpClient.PostAsync($"v1/pdapi/unbanip/{ip}", null);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // ===== 物品发放 =====
        public async Task<string> GiveItemAsync(string playerId, string itemId, int count)
        {
            // Wraps the single item in a one-element "items" array so it shares the endpoint and
            // body shape of GiveItemsAsync.
            var payload = new { items = new[] { new { itemId, count } } };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/give/items/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GiveItemsAsync(string playerId, IEnumerable<(string itemId, int count)> items)
        {
            // The sequence is enumerated once into an array; an empty sequence still posts
            // {"items":[]}.
            var payload = new { items = items.Select(i => new { itemId = i.itemId, count = i.count }).ToArray() };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/give/items/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // ===== 帕鲁发放 =====
        public async Task<string> GivePalAsync(string playerId, string palId, int level, bool shiny, string nickname,
            int enhancementLevel = 0, int condensedLevel = 0, bool isBoss = false)
        {
            // Decision table: a boss with any custom attribute goes to the template route; a plain
            // boss goes through RCON with a template fallback; a customized non-boss goes to the
            // template route; a plain non-boss uses the give/pals API. Any true shiny, non-empty
            // nickname, or enhancement or condensed level above zero counts as custom.
            if (isBoss)
            {
                // 只有当Boss有定制属性时，才使用模板方式发放
                if (shiny || !string.IsNullOrEmpty(nickname) || enhancementLevel > 0 || condensedLevel > 0)
                {
                    Console.WriteLine($"[GivePal] Boss+定制属性，使用模板方式发放");
                    // Passes null passives, so the template's passive list holds at most the
                    // "Lucky" entry that shiny adds.
                    return await GivePalTemplateAsync(playerId, palId, level, shiny, nickname, null,
                        enhancementLevel, condensedLevel, isBoss: true);
                }
                else
                {
                    // 舞台型Boss无定制属性，通过RCON发放
                    var bossCode = GetBossCode(palId);
                    Console.WriteLine($"[GivePal] Boss通过RCON发放: {palId} -> {bossCode}, 玩家: {playerId}, 等级: {level}");
                    try
                    {
                        // The RCON command is space-separated, so a space or control character in
                        // either value would split or corrupt its arguments. The exception thrown
                        // here is caught below, which sends such input to the template fallback
                        // instead of reaching the caller.
                        if (playerId.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
                            bossCode.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                            throw new ArgumentException("玩家ID或Boss代码包含非法字符");

                        await _rconService.ConnectAsync();
                        // Example: player "abc", palId "JetDragon", level 50 gives "givepal abc
                        // BOSS_JetDragon 50".
                        var rconCmd = $"givepal {playerId} {bossCode} {level}";
                        var rconRet = await _rconService.SendCommandAsync(rconCmd);
                        Console.WriteLine($"[GivePal] RCON响应: {rconRet}");
                        // Builds the JSON by hand but serializes the RCON reply, so quotes and
                        // newlines in it are escaped. Any reply text counts as success; only an
                        // exception leads to the fallback.
                        return $"{{\"success\":true,\"message\":\"Boss帕鲁发放成功\",\"rcon\":{JsonSerializer.Serialize(rconRet)}}}";
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GivePal] RCON发放失败: {ex.Message}，回退到模板方式");
                        // The fallback sends the boss with no customization, which matches this
                        // branch's inputs. Exceptions from the template route, such as a missing
                        // PalTemplateDir, are not caught here and reach the caller.
                        return await GivePalTemplateAsync(playerId, palId, level, false, "", null, 0, 0, isBoss: true);
                    }
                }
            }

            // ===== 普通帕鲁发放 =====
            if (shiny || !string.IsNullOrEmpty(nickname) || enhancementLevel > 0 || condensedLevel > 0)
            {
                // Non-boss with custom attributes: the template route is the only one here that
                // carries shiny, nickname, souls or condensed values.
                return await GivePalTemplateAsync(playerId, palId, level, shiny, nickname, null,
                    enhancementLevel, condensedLevel, isBoss: false);
            }

            // 普通帕鲁无定制属性，使用 API 直接发放
            var payload = new { pals = new[] { new { palId, level } } };
            // The body is {"pals":[{"palId":...,"level":...}]}; no shiny, nickname or other
            // attribute goes through this route.
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var baseResponse = await _httpClient.PostAsync($"v1/pdapi/give/pals/{playerId}", content);
            baseResponse.EnsureSuccessStatusCode();
            return await baseResponse.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Resolves an RCON boss code in four steps: ids already starting with one of the four
        /// prefixes pass through, a small case-insensitive table is checked, a numeric suffix is
        /// stripped and the table checked again, and otherwise "BOSS_" is prepended. The prefix
        /// test is case-sensitive, so "boss_Garm" fails it and becomes "BOSS_boss_Garm".
        /// </summary>
        private string GetBossCode(string palId)
        {
            if (palId.StartsWith("BOSS_") ||
                palId.StartsWith("PREDATOR_") ||
                palId.StartsWith("RAID_") ||
                palId.StartsWith("GYM_"))
            {
                return palId;
            }

            // Rebuilt on every call; OrdinalIgnoreCase makes "jetdragon" match "JetDragon". This
            // table is separate from, and much smaller than, the one in GivePalTemplateAsync.
            var bossCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["JetDragon"] = "BOSS_JetDragon",
                ["QueenBee"] = "BOSS_QueenBee",
                ["ElecPanda"] = "BOSS_ElecPanda",
                ["BlackCentaur"] = "BOSS_BlackCentaur",
                ["IceHorse"] = "BOSS_IceHorse",
                ["SaintCentaur"] = "BOSS_SaintCentaur",
                ["Garm"] = "BOSS_Garm",
                ["KingBahamut"] = "BOSS_KingBahamut",
                ["BlackMetalDragon"] = "BOSS_BlackMetalDragon",
                ["PoseidonOrca"] = "BOSS_PoseidonOrca"
            };

            if (bossCodes.TryGetValue(palId, out var bossCode))
                return bossCode;

            // Requires the underscore past index 0 and an integer after it. Example: "Garm_10"
            // strips to "Garm" and returns "BOSS_Garm"; "Foo_3" strips to "Foo", misses the table
            // and falls through to "BOSS_Foo_3"; "_5" is not stripped.
            var lastUnderscore = palId.LastIndexOf('_');
            if (lastUnderscore > 0 && int.TryParse(palId.Substring(lastUnderscore + 1), out _))
            {
                var baseId = palId.Substring(0, lastUnderscore);
                if (bossCodes.TryGetValue(baseId, out var matchedCode))
                    return matchedCode;
            }

            // Unknown ids always get the prefix, e.g. "Foo" becomes "BOSS_Foo".
            return $"BOSS_{palId}";
        }

        // ===== 模板方式发放帕鲁（支持定制属性） =====
        public async Task<string> GivePalTemplateAsync(string playerId, string palId, int level, bool shiny,
            string nickname, string[] passives, int enhancementLevel = 0, int condensedLevel = 0, bool isBoss = false)
        {
            // An empty or missing setting throws a plain Exception with a Chinese message, before
            // any file or request work; callers see it unchanged.
            var templateDir = _configuration["PalTemplateDir"] ?? "";
            if (string.IsNullOrEmpty(templateDir))
                throw new Exception("未配置 PalTemplateDir 路径，请在 appsettings.json 中设置模板目录");

            // Creates the directory, including missing parents, on first use, so only a setting is
            // needed, not an existing folder.
            if (!Directory.Exists(templateDir))
                Directory.CreateDirectory(templateDir);

            // Maps a base pal id to the template id used for bosses. Lookup is case-insensitive,
            // so key casing such as "Blueplatypus" does not matter. Values are not all "BOSS_"
            // plus the key: some use "RAID_" or "GYM_", "Anubis" maps to "Boss_Anubis", and
            // "YakushimaBoss001" maps to itself.
            var templateBossCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Alpaca"] = "BOSS_Alpaca",
                ["AmaterasuWolf"] = "BOSS_AmaterasuWolf",
                ["AmaterasuWolf_Dark"] = "BOSS_AmaterasuWolf_Dark",
                ["Anubis"] = "Boss_Anubis",
                ["ArmorWoodlouse"] = "BOSS_ArmorWoodlouse",
                ["BadCatgirl"] = "BOSS_BadCatgirl",
                ["Baphomet"] = "BOSS_Baphomet",
                ["Baphomet_Dark"] = "BOSS_Baphomet_Dark",
                ["Bastet"] = "BOSS_Bastet",
                ["Bastet_Ice"] = "BOSS_Bastet_Ice",
                ["BeardedDragon"] = "BOSS_BeardedDragon",
                ["BerryGoat"] = "BOSS_BerryGoat",
                ["BerryGoat_Dark"] = "BOSS_BerryGoat_Dark",
                ["BirdDragon"] = "BOSS_BirdDragon",
                ["BirdDragon_Ice"] = "BOSS_BirdDragon_Ice",
                ["BlackCentaur"] = "BOSS_BlackCentaur",
                ["BlackFurDragon"] = "BOSS_BlackFurDragon",
                ["BlackGriffon"] = "BOSS_BlackGriffon",
                ["BlackMetalDragon"] = "BOSS_BlackMetalDragon",
                ["BlackPuppy"] = "BOSS_BlackPuppy",
                ["BlackPuppy_Ice"] = "BOSS_BlackPuppy_Ice",
                ["BlueberryFairy"] = "BOSS_BlueberryFairy",
                ["BlueDragon"] = "BOSS_BlueDragon",
                ["BlueDragon_Ice"] = "BOSS_BlueDragon_Ice",
                ["Blueplatypus"] = "BOSS_BluePlatypus",
                ["BluePlatypus_Fire"] = "BOSS_BluePlatypus_Fire",
                ["BlueSkyDragon"] = "GYM_BlueSkyDragon",
                ["BlueThunderHorse"] = "BOSS_BlueThunderHorse",
                ["BlueWoolRabbit"] = "BOSS_BlueWoolRabbit",
                ["Boar"] = "BOSS_Boar",
                ["BrownRabbit"] = "BOSS_BrownRabbit",
                ["CactusDoll"] = "BOSS_CactusDoll",
                ["CactusDoll_Dark"] = "BOSS_CactusDoll_Dark",
                ["CandleGhost"] = "BOSS_CandleGhost",
                ["CandleWitch"] = "BOSS_CandleWitch",
                ["CaptainPenguin"] = "BOSS_CaptainPenguin",
                ["CaptainPenguin_Black"] = "BOSS_CaptainPenguin_Black",
                ["Carbunclo"] = "BOSS_Carbunclo",
                ["CatBat"] = "BOSS_CatBat",
                ["CatMage"] = "BOSS_CatMage",
                ["CatMage_Fire"] = "BOSS_CatMage_Fire",
                ["CatVampire"] = "BOSS_CatVampire",
                ["ChickenPal"] = "BOSS_ChickenPal",
                ["ClioneTwins"] = "BOSS_ClioneTwins",
                ["CloverFairy"] = "BOSS_CloverFairy",
                ["ClownRabbit"] = "BOSS_ClownRabbit",
                ["ColorfulBird"] = "BOSS_ColorfulBird",
                ["CowPal"] = "BOSS_CowPal",
                ["CubeTurtle"] = "BOSS_CubeTurtle",
                ["CubeTurtle_Neutral"] = "BOSS_CubeTurtle_Neutral",
                ["CuteButterfly"] = "BOSS_CuteButterfly",
                ["CuteFox"] = "BOSS_CuteFox",
                ["CuteMole"] = "BOSS_CuteMole",
                ["CuteOrca"] = "BOSS_CuteOrca",
                ["DandelionGirl"] = "BOSS_DandelionGirl",
                ["DarkAlien"] = "BOSS_DarkAlien",
                ["DarkCrow"] = "BOSS_DarkCrow",
                ["DarkFlameFox"] = "BOSS_DarkFlameFox",
                ["DarkMechaDragon"] = "BOSS_DarkMechaDragon",
                ["DarkMutant"] = "BOSS_DarkMutant",
                ["DarkScorpion"] = "BOSS_DarkScorpion",
                ["DarkScorpion_Ground"] = "BOSS_DarkScorpion_Ground",
                ["Deer"] = "BOSS_Deer",
                ["Deer_Ground"] = "BOSS_Deer_Ground",
                ["DomeArmorDragon"] = "BOSS_DomeArmorDragon",
                ["DreamDemon"] = "BOSS_DreamDemon",
                ["DrillGame"] = "BOSS_DrillGame",
                ["Eagle"] = "BOSS_Eagle",
                ["ElecCat"] = "BOSS_ElecCat",
                ["ElecLion"] = "BOSS_ElecLion",
                ["ElecLizard"] = "BOSS_ElecLizard",
                ["ElecPanda"] = "BOSS_ElecPanda",
                ["ElecPomeranian"] = "BOSS_ElecPomeranian",
                ["ElecSnail"] = "BOSS_ElecSnail",
                ["ElecSnail_Fire"] = "BOSS_ElecSnail_Fire",
                ["ElecSnail_Ground"] = "BOSS_ElecSnail_Ground",
                ["FairyDragon"] = "BOSS_FairyDragon",
                ["FairyDragon_Water"] = "BOSS_FairyDragon_Water",
                ["FeatherOstrich"] = "BOSS_FeatherOstrich",
                ["FengyunDeeper"] = "BOSS_FengyunDeeper",
                ["FengyunDeeper_Electric"] = "BOSS_FengyunDeeper_Electric",
                ["FireKirin"] = "BOSS_FireKirin",
                ["FireKirin_Dark"] = "BOSS_FireKirin_Dark",
                ["FlameBambi"] = "BOSS_FlameBambi",
                ["FlameBuffalo"] = "BOSS_FlameBuffalo",
                ["FlowerDinosaur"] = "BOSS_FlowerDinosaur",
                ["FlowerDinosaur_Electric"] = "BOSS_FlowerDinosaur_Electric",
                ["FlowerDoll"] = "BOSS_FlowerDoll",
                ["FlowerDoll_Fire"] = "BOSS_FlowerDoll_Fire",
                ["FlowerPrince"] = "BOSS_FlowerPrince",
                ["FlowerRabbit"] = "BOSS_FlowerRabbit",
                ["FluffyBird"] = "BOSS_FluffyBird",
                ["FlyingManta"] = "BOSS_FlyingManta",
                ["FlyingManta_Thunder"] = "BOSS_FlyingManta_Thunder",
                ["FoxExorcist"] = "BOSS_FoxExorcist",
                ["FoxMage"] = "BOSS_FoxMage",
                ["FoxMage_Dark"] = "BOSS_FoxMage_Dark",
                ["FrozenBear"] = "BOSS_FrozenBear",
                ["Ganesha"] = "BOSS_Ganesha",
                ["Garm"] = "BOSS_Garm",
                ["GhostAnglerfish"] = "BOSS_GhostAnglerfish",
                ["GhostAnglerfish_Fire"] = "BOSS_GhostAnglerfish_Fire",
                ["GhostBeast"] = "BOSS_GhostBeast",
                ["GhostBlackCat"] = "BOSS_GhostBlackCat",
                ["GhostDragon"] = "BOSS_GhostDragon",
                ["GhostDragon_Fire"] = "BOSS_GhostDragon_Fire",
                ["GhostRabbit"] = "BOSS_GhostRabbit",
                ["GhostRabbit_Grass"] = "BOSS_GhostRabbit_Grass",
                ["GoldenHorse"] = "BOSS_GoldenHorse",
                ["Gorilla"] = "BOSS_Gorilla",
                ["Gorilla_Ground"] = "BOSS_Gorilla_Ground",
                ["GrassDragon"] = "BOSS_GrassDragon",
                ["GrassGolem"] = "BOSS_GrassGolem",
                ["GrassGolem_Dark"] = "BOSS_GrassGolem_Dark",
                ["GrassMammoth"] = "BOSS_GrassMammoth",
                ["GrassMammoth_Ice"] = "BOSS_GrassMammoth_Ice",
                ["GrassMinotaur"] = "BOSS_GrassMinotaur",
                ["GrassMinotaur_Ice"] = "BOSS_GrassMinotaur_Ice",
                ["GrassPanda"] = "BOSS_GrassPanda",
                ["GrassPanda_Electric"] = "BOSS_GrassPanda_Electric",
                ["GrassRabbitMan"] = "BOSS_GrassRabbitMan",
                ["GrimGirl"] = "BOSS_GrimGirl",
                ["GuardianDog"] = "BOSS_GuardianDog",
                ["HadesBird"] = "BOSS_HadesBird",
                ["HadesBird_Electric"] = "BOSS_HadesBird_Electric",
                ["HawkBird"] = "BOSS_HawkBird",
                ["Hedgehog"] = "BOSS_Hedgehog",
                ["Hedgehog_Ice"] = "BOSS_Hedgehog_Ice",
                ["HerculesBeetle"] = "BOSS_HerculesBeetle",
                ["HerculesBeetle_Ground"] = "BOSS_HerculesBeetle_Ground",
                ["HoodGhost"] = "BOSS_HoodGhost",
                ["Horus"] = "BOSS_Horus",
                ["Horus_Water"] = "BOSS_Horus_Water",
                ["IceCrocodile"] = "BOSS_IceCrocodile",
                ["IceDeer"] = "BOSS_IceDeer",
                ["IceFox"] = "BOSS_IceFox",
                ["IceHorse"] = "BOSS_IceHorse",
                ["IceHorse_Dark"] = "BOSS_IceHorse_Dark",
                ["IceNarwhal"] = "BOSS_IceNarwhal",
                ["IceNarwhal_Fire"] = "BOSS_IceNarwhal_Fire",
                ["IceSeal"] = "BOSS_IceSeal",
                ["IceSeal_Ground"] = "BOSS_IceSeal_Ground",
                ["IceVeilDragon"] = "BOSS_IceVeilDragon",
                ["IceWitch"] = "BOSS_IceWitch",
                ["JellyfishFairy"] = "BOSS_JellyfishFairy",
                ["JellyfishGhost"] = "BOSS_JellyfishGhost",
                ["JetDragon"] = "BOSS_JetDragon",
                ["KabukiMan"] = "BOSS_KabukiMan",
                ["Kelpie"] = "BOSS_Kelpie",
                ["Kelpie_Fire"] = "BOSS_Kelpie_Fire",
                ["KendoFrog"] = "BOSS_KendoFrog",
                ["KendoFrog_Dark"] = "BOSS_KendoFrog_Dark",
                ["KingAlpaca"] = "BOSS_KingAlpaca",
                ["KingAlpaca_Ice"] = "BOSS_KingAlpaca_Ice",
                ["KingBahamut"] = "BOSS_KingBahamut",
                ["KingBahamut_Dragon"] = "RAID_KingBahamut_Dragon",
                ["KingCrab"] = "BOSS_KingCrab",
                ["KingSunfish"] = "BOSS_KingSunfish",
                ["KingSunfish_Thunder"] = "BOSS_KingSunfish_Thunder",
                ["KingWhale"] = "BOSS_KingWhale",
                ["Kirin"] = "BOSS_Kirin",
                ["Kirin_Ice"] = "BOSS_Kirin_Ice",
                ["Kitsunebi"] = "BOSS_Kitsunebi",
                ["Kitsunebi_Ice"] = "BOSS_Kitsunebi_Ice",
                ["LanternButler"] = "BOSS_LanternButler",
                ["LavaGirl"] = "BOSS_LavaGirl",
                ["LazyCatfish"] = "BOSS_LazyCatfish",
                ["LazyCatfish_Gold"] = "BOSS_LazyCatfish_Gold",
                ["LazyDragon"] = "BOSS_LazyDragon",
                ["LazyDragon_Electric"] = "BOSS_LazyDragon_Electric",
                ["LeafBird"] = "BOSS_LeafBird",
                ["LeafMomonga"] = "BOSS_LeafMomonga",
                ["LeafPrincess"] = "BOSS_LeafPrincess",
                ["LegendDeer"] = "BOSS_LegendDeer",
                ["LilyQueen"] = "BOSS_LilyQueen",
                ["LilyQueen_Dark"] = "BOSS_LilyQueen_Dark",
                ["LittleBriarRose"] = "BOSS_LittleBriarRose",
                ["LizardMan"] = "BOSS_LizardMan",
                ["LizardMan_Fire"] = "BOSS_LizardMan_Fire",
                ["LongCat"] = "BOSS_LongCat",
                ["LotusDragon"] = "BOSS_LotusDragon",
                ["Manticore"] = "BOSS_Manticore",
                ["Manticore_Dark"] = "BOSS_Manticore_Dark",
                ["MedjedBird"] = "BOSS_MedjedBird",
                ["MexicanSalamander"] = "BOSS_MexicanSalamander",
                ["MimicDog"] = "BOSS_MimicDog",
                ["Monkey"] = "BOSS_Monkey",
                ["Monkey_Fire"] = "BOSS_Monkey_Fire",
                ["Monkey_Ice"] = "BOSS_Monkey_Ice",
                ["MonochromeMushroom"] = "BOSS_MonochromeMushroom",
                ["MonochromeQueen"] = "BOSS_MonochromeQueen",
                ["MoonChild"] = "BOSS_MoonChild",
                ["MoonQueen"] = "BOSS_MoonQueen",
                ["MopBaby"] = "BOSS_MopBaby",
                ["MopKing"] = "BOSS_MopKing",
                ["Mothman"] = "BOSS_Mothman",
                ["MummyPal"] = "BOSS_MummyPal",
                ["MushroomDragon"] = "BOSS_MushroomDragon",
                ["MushroomDragon_Dark"] = "BOSS_MushroomDragon_Dark",
                ["MushroomLady"] = "BOSS_MushroomLady",
                ["Mutant"] = "BOSS_Mutant",
                ["MysteryMask"] = "BOSS_MysteryMask",
                ["NaughtyCat"] = "BOSS_NaughtyCat",
                ["NegativeKoala"] = "BOSS_NegativeKoala",
                ["NegativeOctopus"] = "BOSS_NegativeOctopus",
                ["NegativeOctopus_Neutral"] = "BOSS_NegativeOctopus_Neutral",
                ["NightBlueHorse"] = "BOSS_NightBlueHorse",
                ["NightBlueHorse_Neutral"] = "BOSS_NightBlueHorse_Neutral",
                ["NightFox"] = "BOSS_NightFox",
                ["NightLady"] = "RAID_NightLady",
                ["NightLady_Dark"] = "RAID_NightLady_Dark",
                ["OctopusGirl"] = "BOSS_OctopusGirl",
                ["OctopusGirl_Neutral"] = "BOSS_OctopusGirl_Neutral",
                ["OniGhostGirl"] = "BOSS_OniGhostGirl",
                ["PandaGirl"] = "BOSS_PandaGirl",
                ["Penguin"] = "BOSS_Penguin",
                ["Penguin_Electric"] = "BOSS_Penguin_Electric",
                ["PinkCat"] = "BOSS_PinkCat",
                ["PinkKangaroo"] = "BOSS_PinkKangaroo",
                ["PinkLizard"] = "BOSS_PinkLizard",
                ["PinkRabbit"] = "BOSS_PinkRabbit",
                ["PinkRabbit_Grass"] = "BOSS_PinkRabbit_Grass",
                ["PlantSlime"] = "BOSS_PlantSlime",
                ["Plesiosaur"] = "BOSS_Plesiosaur",
                ["PoseidonOrca"] = "BOSS_PoseidonOrca",
                ["PurpleSpider"] = "BOSS_PurpleSpider",
                ["QueenBee"] = "BOSS_QueenBee",
                ["RaijinDaughter"] = "BOSS_RaijinDaughter",
                ["RaijinDaughter_Water"] = "BOSS_RaijinDaughter_Water",
                ["RedArmorBird"] = "BOSS_RedArmorBird",
                ["RedFlowerBird"] = "BOSS_RedFlowerBird",
                ["RobinHood"] = "BOSS_RobinHood",
                ["RobinHood_Ground"] = "BOSS_RobinHood_Ground",
                ["RockBeast"] = "BOSS_RockBeast",
                ["RockBeast_Ice"] = "BOSS_RockBeast_Ice",
                ["RockCheetah"] = "BOSS_RockCheetah",
                ["Ronin"] = "BOSS_Ronin",
                ["Ronin_Dark"] = "BOSS_Ronin_Dark",
                ["SaintCentaur"] = "BOSS_SaintCentaur",
                ["SakuraSaurus"] = "BOSS_SakuraSaurus",
                ["SakuraSaurus_Water"] = "BOSS_SakuraSaurus_Water",
                ["SamuraiDog"] = "BOSS_SamuraiDog",
                ["ScorpionMan"] = "BOSS_ScorpionMan",
                ["ScorpionMan_Electric"] = "BOSS_ScorpionMan_Electric",
                ["Sekhmet"] = "BOSS_Sekhmet",
                ["Serpent"] = "BOSS_Serpent",
                ["Serpent_Ground"] = "BOSS_Serpent_Ground",
                ["SharkKid"] = "BOSS_SharkKid",
                ["SharkKid_Fire"] = "BOSS_SharkKid_Fire",
                ["SheepBall"] = "BOSS_SheepBall",
                ["SifuDog"] = "BOSS_SifuDog",
                ["SkyDragon"] = "BOSS_SkyDragon",
                ["SkyDragon_Grass"] = "BOSS_SkyDragon_Grass",
                ["SleeveRabbit"] = "BOSS_SleeveRabbit",
                ["SmallArmadillo"] = "BOSS_SmallArmadillo",
                ["SmallYeti"] = "BOSS_SmallYeti",
                ["SnakeGirl"] = "BOSS_SnakeGirl",
                ["SnakeQueen"] = "BOSS_SnakeQueen",
                ["SnowPeafowl"] = "BOSS_SnowPeafowl",
                ["SnowTigerBeastman"] = "BOSS_SnowTigerBeastman",
                ["SoldierBee"] = "BOSS_SoldierBee",
                ["Strawhatcat"] = "BOSS_StrawHatCat",
                ["StuffedShark"] = "BOSS_StuffedShark",
                ["StuffedShark_Fire"] = "BOSS_StuffedShark_Fire",
                ["SumoDog"] = "BOSS_SumoDog",
                ["Suzaku"] = "BOSS_Suzaku",
                ["Suzaku_Water"] = "BOSS_Suzaku_Water",
                ["SweetsSheep"] = "BOSS_SweetsSheep",
                ["SweetsSheep_Ground"] = "BOSS_SweetsSheep_Ground",
                ["SwordCutlassfish"] = "BOSS_SwordCutlassfish",
                ["SwordCutlassfish_Fire"] = "BOSS_SwordCutlassfish_Fire",
                ["TentacleTurtle"] = "BOSS_TentacleTurtle",
                ["TentacleTurtle_Ground"] = "BOSS_TentacleTurtle_Ground",
                ["ThiefBird"] = "BOSS_ThiefBird",
                ["ThunderBird"] = "BOSS_ThunderBird",
                ["ThunderBird_Ice"] = "BOSS_ThunderBird_Ice",
                ["ThunderDog"] = "BOSS_ThunderDog",
                ["ThunderDog_Ice"] = "BOSS_ThunderDog_Ice",
                ["ThunderDragonMan"] = "BOSS_ThunderDragonMan",
                ["ThunderFluffyBird"] = "BOSS_ThunderFluffyBird",
                ["TropicalOstrich"] = "BOSS_TropicalOstrich",
                ["Umihebi"] = "BOSS_Umihebi",
                ["Umihebi_Fire"] = "BOSS_Umihebi_Fire",
                ["VenusFlytrap"] = "BOSS_VenusFlytrap",
                ["VioletFairy"] = "BOSS_VioletFairy",
                ["VolcanicMonster"] = "BOSS_VolcanicMonster",
                ["VolcanicMonster_Ice"] = "BOSS_VolcanicMonster_Ice",
                ["VolcanicTurtle"] = "BOSS_VolcanicTurtle",
                ["VolcanoDragon"] = "BOSS_VolcanoDragon",
                ["VolcanoDragon_Ice"] = "BOSS_VolcanoDragon_Ice",
                ["WaterLizard"] = "BOSS_WaterLizard",
                ["WeaselDragon"] = "BOSS_WeaselDragon",
                ["WeaselDragon_Fire"] = "BOSS_WeaselDragon_Fire",
                ["Werewolf"] = "BOSS_Werewolf",
                ["Werewolf_Ice"] = "BOSS_Werewolf_Ice",
                ["WhiteAlienDragon"] = "BOSS_WhiteAlienDragon",
                ["WhiteDeer"] = "BOSS_WhiteDeer",
                ["WhiteDeer_Dark"] = "BOSS_WhiteDeer_Dark",
                ["WhiteMoth"] = "BOSS_WhiteMoth",
                ["WhiteMoth_Neutral"] = "BOSS_WhiteMoth_Neutral",
                ["WhiteShieldDragon"] = "BOSS_WhiteShieldDragon",
                ["WhiteTiger"] = "BOSS_WhiteTiger",
                ["WhiteTiger_Ground"] = "BOSS_WhiteTiger_Ground",
                ["WindChimes"] = "BOSS_WindChimes",
                ["WindChimes_Ice"] = "BOSS_WindChimes_Ice",
                ["WingGolem"] = "BOSS_WingGolem",
                ["WingGolem_Fire"] = "BOSS_WingGolem_Fire",
                ["WizardOwl"] = "BOSS_WizardOwl",
                ["WoolFox"] = "BOSS_WoolFox",
                ["WorldTreeDragon"] = "GYM_WorldTreeDragon",
                ["YakushimaBoss001"] = "YakushimaBoss001",
                ["YakushimaBoss001_Green"] = "RAID_YakushimaBoss001_Green",
                ["YakushimaBoss002"] = "RAID_YakushimaBoss002",
                ["YakushimaBoss002_2"] = "RAID_YakushimaBoss002_2",
                ["Yeti"] = "BOSS_Yeti",
                ["Yeti_Grass"] = "BOSS_Yeti_Grass"
            };

            // Non-boss ids are sent exactly as given; only the boss branch below can replace the
            // id.
            string actualPalId = palId;
            if (isBoss)
            {
                // Same case-sensitive prefix passthrough as GetBossCode, so already-resolved ids
                // such as "RAID_NightLady" are kept.
                if (palId.StartsWith("BOSS_") ||
                    palId.StartsWith("PREDATOR_") ||
                    palId.StartsWith("RAID_") ||
                    palId.StartsWith("GYM_"))
                {
                    actualPalId = palId;
                }
                else if (templateBossCodes.TryGetValue(palId, out var bossCode))
                {
                    actualPalId = bossCode;
                }
                else
                {
                    // Strips a numeric suffix and retries the table, e.g. "Kirin_Ice_2" becomes
                    // "Kirin_Ice" and then "BOSS_Kirin_Ice". Unlike GetBossCode there is no final
                    // "BOSS_" fallback: an id that matches nothing, such as "Foo", is kept
                    // unchanged.
                    var lastUnderscore = palId.LastIndexOf('_');
                    string baseId = palId;
                    if (lastUnderscore > 0 && int.TryParse(palId.Substring(lastUnderscore + 1), out _))
                    {
                        baseId = palId.Substring(0, lastUnderscore);
                        if (templateBossCodes.TryGetValue(baseId, out var matchedCode))
                        {
                            actualPalId = matchedCode;
                        }
                    }
                }

                Console.WriteLine($"[GivePalTemplate] Boss替换: 原始ID={palId}, 替换后={actualPalId}");
            }

            // PalID, Level and Shiny are always written; every other key below is added only when
            // its input calls for it, so the file omits keys rather than writing defaults.
            var templateData = new Dictionary<string, object>
            {
                ["PalID"] = actualPalId,
                ["Level"] = level,
                ["Shiny"] = shiny,
            };
            // An empty or null nickname leaves the key out entirely rather than writing an empty
            // name.
            if (!string.IsNullOrEmpty(nickname)) templateData["Nickname"] = nickname;

            // "Lucky" goes first when shiny, then caller passives in order with case-sensitive
            // duplicates dropped. Example: shiny with ["Lucky","X","X"] yields ["Lucky","X"].
            var passivesList = new List<string>();
            if (shiny) passivesList.Add("Lucky");
            if (passives != null)
            {
                foreach (var p in passives)
                {
                    if (!passivesList.Contains(p)) passivesList.Add(p);
                }
            }
            // The key is omitted when the list is empty, i.e. not shiny and no passives given.
            if (passivesList.Count > 0) templateData["Passives"] = passivesList.ToArray();

            if (isBoss)
            {
                // Every boss sent through a template gets partner skill level 5, whatever the
                // other inputs.
                templateData["PartnerSkillLevel"] = 5;
            }

            // One input drives both blocks with different caps. Example: enhancementLevel 30 gives
            // souls of 20 and IVs of 30; 150 gives 20 and 100. Zero or negative skips both, so the
            // lower clamp bound never applies.
            if (enhancementLevel > 0)
            {
                int soulLevel = Math.Clamp(enhancementLevel, 0, 20);
                templateData["PalSouls"] = new Dictionary<string, int>
                {
                    ["Health"] = soulLevel,
                    ["Attack"] = soulLevel,
                    ["Defense"] = soulLevel,
                    ["CraftSpeed"] = soulLevel
                };
                int ivValue = Math.Clamp(enhancementLevel, 0, 100);
                templateData["IVs"] = new Dictionary<string, int>
                {
                    ["Health"] = ivValue,
                    ["AttackMelee"] = ivValue,
                    ["AttackShot"] = ivValue,
                    ["Defense"] = ivValue
                };
            }

            if (condensedLevel > 0)
            {
                // Capped at 50, so 80 becomes 50; zero or negative leaves the key out.
                int condensedPals = Math.Clamp(condensedLevel, 0, 50);
                templateData["CondensedPals"] = condensedPals;
            }

            // The "N" format gives 32 hex digits with no hyphens, a fresh name per call, so
            // concurrent calls do not overwrite each other's files. The name is sent without the
            // ".json" extension.
            string tempName = $"temp_{Guid.NewGuid():N}";
            string tempFile = Path.Combine(templateDir, tempName + ".json");
            string json = JsonSerializer.Serialize(templateData, new JsonSerializerOptions { WriteIndented = true });

            Console.WriteLine($"[GivePalTemplate] 生成模板文件: {tempFile}");
            Console.WriteLine($"[GivePalTemplate] 模板内容: {json}");
            // The file is written before the request because the request names the template rather
            // than carrying its content.
            await File.WriteAllTextAsync(tempFile, json);

            try
            {
                // The body is {"palTemplates":["temp_..."]}, a one-element array holding the file
                // name without its extension.
                var payload = new { palTemplates = new[] { tempName } };
                string payloadJson = JsonSerializer.Serialize(payload);
                Console.WriteLine($"[GivePalTemplate] 请求: {payloadJson}");

                var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"v1/pdapi/give/paltemplate/{playerId}", content);
                // The body is read before checking the status so a failure's response text can be
                // put into the exception message, which EnsureSuccessStatusCode would not include.
                string ret = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[GivePalTemplate] 响应状态: {(int)response.StatusCode}, 内容: {ret}");
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"PalDefender返回 {(int)response.StatusCode}: {ret}");
                return ret;
            }
            finally
            {
                // Runs on success and on failure, so the temporary file is removed either way.
                // Deletion errors are swallowed so they do not replace the returned text or the
                // original exception.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                        Console.WriteLine($"[GivePalTemplate] 已清理临时文件: {tempFile}");
                    }
                }
                catch { }
            }
        }

        public async Task<string> GivePalEggAsync(string playerId, string eggId, string palId, int level)
        {
            // One egg per call, sent as a one-element "palEggs" array with the egg id, the pal
            // inside it and its level.
            var payload = new { palEggs = new[] { new { eggId, palId, level } } };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/give/paleggs/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GiveProgressionAsync(string playerId, int exp)
        {
            // Sends only exp; techPoints and lifmunks are absent from the body rather than zero.
            var payload = new { exp };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/give/progression/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GiveProgressionAsync(string playerId, int exp, int techPoints, int lifmunks)
        {
            // Same endpoint as the one-argument overload, with all three values always present
            // even when zero.
            var payload = new { exp, techPoints, lifmunks };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"v1/pdapi/give/progression/{playerId}", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> SetPlayerLevelAsync(string playerId, int targetLevel)
        {
            // Converts a level to a fixed 1000 exp per level and sends it through the exp-only
            // overload, e.g. level 50 sends exp 50000. In the default unchecked context a level
            // above 2147483 overflows int and wraps to a negative value.
            int exp = targetLevel * 1000;
            return await GiveProgressionAsync(playerId, exp);
        }

        /// <summary>
        /// Removes a player from the ban-list file named by BanListPath and rewrites the file. It
        /// never throws: every failure, including parse errors, becomes a false result with a
        /// message.
        /// </summary>
        public async Task<(bool success, string message)> UnbanByConfigAsync(string userId)
        {
            try
            {
                var banListPath = _configuration["BanListPath"] ?? "";
                // A blank setting and a missing file give the same failure; with a blank setting
                // the message ends with an empty path.
                if (string.IsNullOrEmpty(banListPath) || !File.Exists(banListPath))
                    return (false, "封禁配置文件不存在：" + banListPath);

                var json = await File.ReadAllTextAsync(banListPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // The root must be an object with a "UserEntries" array; a root that is not an
                // object makes TryGetProperty throw, which the outer catch turns into a failure.
                if (!root.TryGetProperty("UserEntries", out var entries) || entries.ValueKind != JsonValueKind.Array)
                    return (false, "配置文件格式错误，找不到 UserEntries");

                var remaining = new List<JsonElement>();
                bool found = false;
                foreach (var entry in entries.EnumerateArray())
                {
                    // Exact, case-sensitive match, and every matching entry is dropped, so
                    // duplicates are all removed. Entries without "UserId" are kept; a non-string
                    // "UserId" makes GetString throw, which ends in the catch.
                    if (entry.TryGetProperty("UserId", out var uid) && uid.GetString() == userId)
                    {
                        found = true;
                        continue;
                    }
                    remaining.Add(entry);
                }

                if (!found)
                    return (false, "玩家 " + userId + " 不在封禁列表中");

                // Copies every root property back in its original order, replacing only
                // "UserEntries". Deserializing to object yields JsonElement values, so other
                // properties keep their content; only the formatting changes.
                var newData = new Dictionary<string, object>();
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name == "UserEntries")
                        newData[prop.Name] = remaining.Select(e => JsonSerializer.Deserialize<object>(e.GetRawText())!).ToList();
                    else
                        newData[prop.Name] = JsonSerializer.Deserialize<object>(prop.Value.GetRawText())!;
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                var newJson = JsonSerializer.Serialize(newData, options);
                // Overwrites the file in place with indented JSON; changes made to it between the
                // read and this write are lost.
                await File.WriteAllTextAsync(banListPath, newJson);

                return (true, "已从配置文件移除封禁记录：" + userId);
            }
            catch (Exception ex)
            {
                return (false, "修改配置文件失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Tries four API paths in order and returns on the first 2xx with requiresRestart false.
        /// Exceptions and non-success responses move on to the next path; if none succeed, it falls
        /// back to editing the ban-list file and reports that a restart is needed.
        /// </summary>
        public async Task<(bool success, string message, bool requiresRestart)> SmartUnbanAsync(string userId)
        {
            // Each inner array holds one path, and only path[0] is read below.
            string[][] apiPaths = new[]
            {
                new[] { "v1/pdapi/unban/" + userId },
                new[] { "v1/pdapi/unban" },
                new[] { "v1/pdapi/punishment/unban/" + userId },
                new[] { "v1/pdapi/punishment/unban" },
            };

            foreach (var path in apiPaths)
            {
                try
                {
                    HttpResponseMessage resp;
                    // Chooses the call style by whether the path embeds the id: those get a
                    // body-less POST, the rest a JSON body. An empty userId is contained in every
                    // string, so all four paths are then posted with no body; the same happens
                    // when the id is a substring of the bare path, e.g. "unban".
                    if (path[0].Contains(userId))
                    {
                        resp = await _httpClient.PostAsync(path[0], null);
                    }
                    else
                    {
                        // Sends the same id under three key spellings, "userId", "userID" and
                        // "name".
                        var payload = new Dictionary<string, string> { ["userId"] = userId, ["userID"] = userId, ["name"] = userId };
                        var json = JsonSerializer.Serialize(payload);
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        resp = await _httpClient.PostAsync(path[0], content);
                    }
                    if (resp.IsSuccessStatusCode)
                        return (true, "API解封成功（路径：" + path[0] + "），无需重启", false);
                }
                catch { }
            }

            // Reached only after all four API attempts fail; their status codes and errors are not
            // kept.
            var (ok, msg) = await UnbanByConfigAsync(userId);
            if (ok)
                return (true, msg + "（需重启 PalDefender 或服务器生效）", true);

            // On total failure, only the file step's message is returned.
            return (false, msg, false);
        }
    }
}
