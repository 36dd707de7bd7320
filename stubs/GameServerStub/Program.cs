// Stand-in for the game server side, which cannot be had on these machines: the PalDefender mod's
// REST API, the game server's own REST API, its RCON port and the AdminCommands mod's command file.
// It is not a game server: it answers from what it receives and from stubs/players.json, and prints
// every call. It reads the same settings as src/Server; stubs/run.sh starts it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var cfg = builder.Configuration;
var pdPort = new Uri(cfg["PalDefender:BaseUrl"] ?? "http://127.0.0.1:17993").Port;
var palPort = new Uri(cfg["PalServer:BaseUrl"] ?? "http://127.0.0.1:8212").Port;
builder.WebHost.UseUrls($"http://127.0.0.1:{pdPort}", $"http://127.0.0.1:{palPort}");
var app = builder.Build();

// Read on every request, so that editing the file makes a player join or leave.
const string playersFile = "stubs/players.json";
JsonArray Players() => JsonNode.Parse(File.ReadAllText(playersFile))!.AsArray();
JsonNode? FindPlayer(string id) =>
    Players().FirstOrDefault(p => new[] { "PlayerUID", "UserId", "Name" }.Any(k => (string?)p![k] == id));
var bannedUsers = new ConcurrentDictionary<string, string>();
var bannedIps = new ConcurrentDictionary<string, string>();

app.Use(async (ctx, next) =>
{
    ctx.Request.EnableBuffering();
    var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    ctx.Request.Body.Position = 0;
    Console.WriteLine($"[HTTP :{ctx.Connection.LocalPort}] {ctx.Request.Method} {ctx.Request.Path} {body}");
    await next(ctx);
});

RouteGroupBuilder Api(string prefix, int port, string authorization) =>
    app.MapGroup(prefix).RequireHost($"*:{port}").AddEndpointFilter(async (ctx, next) =>
        ctx.HttpContext.Request.Headers.Authorization == authorization
            ? await next(ctx)
            : Results.Json(new { Error = "unauthorized" }, statusCode: 401));

// PalDefender REST API
var pd = Api("v1/pdapi", pdPort, "Bearer " + cfg["PalDefender:Token"]);
pd.MapGet("version", () => new { Version = "stand-in " + typeof(Program).Assembly.GetName().Version });
pd.MapGet("players", () => new { Players = Players() });
pd.MapGet("player/{id}", (string id) =>
    FindPlayer(id) is { } p ? Results.Ok(p) : Results.NotFound(new { Error = "no player " + id }));
pd.MapPost("kick/{id}", (string id, JsonObject body) =>
    new { Kicked = id, Name = (string?)FindPlayer(id)?["Name"], Reason = body["reason"] });
pd.MapPost("ban/{id}", (string id, JsonObject body) =>
{
    bannedUsers[id] = (string?)body["message"] ?? "";
    return new { Banned = id, Name = (string?)FindPlayer(id)?["Name"], Message = body["message"], BanIp = body["banIp"] };
});
pd.MapPost("unban/{userId}", (string userId) => bannedUsers.TryRemove(userId, out _)
    ? Results.Ok(new { Unbanned = userId })
    : Results.NotFound(new { Error = userId + " is not banned" }));
pd.MapPost("banip/{ip}", (string ip, JsonObject body) =>
{
    bannedIps[ip] = (string?)body["reason"] ?? "";
    return new { BannedIp = ip, Reason = body["reason"] };
});
pd.MapPost("unbanip/{ip}", (string ip) => new { UnbannedIp = ip, WasBanned = bannedIps.TryRemove(ip, out _) });
pd.MapPost("Broadcast", (JsonObject body) => new { Broadcast = body["message"] });
pd.MapPost("SendPlayerMessage", (JsonObject body) =>
    new { To = body["userId"], Message = body["message"], Type = body["type"] });
pd.MapPost("give/items/{id}", (string id, JsonObject body) =>
    new { Player = id, Items = body["items"], Count = body["items"]?.AsArray().Count ?? 0 });
pd.MapPost("give/pals/{id}", (string id, JsonObject body) =>
    new { Player = id, Pals = body["pals"], Count = body["pals"]?.AsArray().Count ?? 0 });
pd.MapPost("give/progression/{id}", (string id, JsonObject body) =>
    new { Player = id, Exp = body["exp"], TechPoints = body["techPoints"], Lifmunks = body["lifmunks"] });
pd.MapPost("give/paltemplate/{id}", (string id, JsonObject body) =>
{
    // Each template is opened now, while the request is handled, as the mod does.
    var given = new JsonArray();
    foreach (var name in body["palTemplates"]?.AsArray() ?? new JsonArray())
    {
        var file = Path.Combine(cfg["PalTemplateDir"] ?? "", name + ".json");
        if (!File.Exists(file))
            return Results.BadRequest(new { Error = "no template " + name });
        given.Add(JsonNode.Parse(File.ReadAllText(file)));
    }
    return Results.Ok(new { Player = id, Pals = given, Count = given.Count });
});

// The game server's REST API
var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + cfg["PalServer:AdminPassword"]));
var pal = Api("v1/api", palPort, "Basic " + basic);
pal.MapGet("info", () => new
{
    Version = "stand-in",
    ServerName = "stand-in",
    Online = Players().Count(p => (string?)p!["Status"] == "Online")
});
pal.MapPost("save", () => new { Saved = DateTime.Now });
pal.MapPost("announce", (JsonObject body) => new { Announced = body["message"] });
pal.MapPost("shutdown", (JsonObject body) => new { ShutdownIn = body["waittime"], Message = body["message"] });
pal.MapPost("stop", () => new { Stopped = DateTime.Now });
pal.MapPost("unban", (JsonObject body) => new { Unbanned = body["userid"] });

// RCON: [size][id][type][body][0][0]; auth is type 3, a command type 2.
var rcon = new TcpListener(IPAddress.Loopback, int.TryParse(cfg["Rcon:Port"], out var rconPort) ? rconPort : 25575);
rcon.Start();
_ = Task.Run(async () =>
{
    while (true)
        _ = ServeRconAsync(await rcon.AcceptTcpClientAsync());
});

async Task ServeRconAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var head = new byte[4];
    var authed = false;
    try
    {
        while (await stream.ReadAtLeastAsync(head, 4, false) == 4)
        {
            var packet = new byte[BitConverter.ToInt32(head)];
            await stream.ReadExactlyAsync(packet);
            int id = BitConverter.ToInt32(packet, 0), type = BitConverter.ToInt32(packet, 4);
            var body = Encoding.UTF8.GetString(packet, 8, packet.Length - 10);
            Console.WriteLine($"[RCON] type {type} {(type == 3 ? "(password)" : body)}");
            if (type == 3)
            {
                authed = body == (cfg["Rcon:Password"] ?? "");
                // This sends only the type 2 auth reply. A Source RCON server first sends an empty
                // type 0 packet and then the type 2 reply.
                await stream.WriteAsync(RconPacket(authed ? id : -1, 2, ""));
            }
            else if (authed)
                await stream.WriteAsync(RconPacket(id, 0, "stand-in executed: " + body));
            else
                break;
        }
    }
    catch (IOException) { }
}

static byte[] RconPacket(int id, int type, string body)
{
    var bytes = Encoding.UTF8.GetBytes(body);
    var packet = new byte[14 + bytes.Length];
    BitConverter.GetBytes(10 + bytes.Length).CopyTo(packet, 0);
    BitConverter.GetBytes(id).CopyTo(packet, 4);
    BitConverter.GetBytes(type).CopyTo(packet, 8);
    bytes.CopyTo(packet, 12);
    return packet;
}

// AdminCommands mod: each new line of the command file is answered in the result file.
var commandFile = cfg["AdminCommandsMod:RemoteCommandFile"];
var resultFile = cfg["AdminCommandsMod:RemoteResultFile"];
if (!string.IsNullOrEmpty(commandFile) && !string.IsNullOrEmpty(resultFile))
{
    File.WriteAllText(commandFile, "");
    File.WriteAllText(resultFile, "");
    _ = Task.Run(async () =>
    {
        long offset = 0;
        while (true)
        {
            await Task.Delay(200);
            using var file = new FileStream(commandFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            if (file.Length < offset) offset = 0;
            file.Position = offset;
            var text = await new StreamReader(file).ReadToEndAsync();
            var end = text.LastIndexOf('\n');
            if (end < 0) continue;
            offset += Encoding.UTF8.GetByteCount(text[..(end + 1)]);
            foreach (var line in text[..end].Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine($"[AdminCommands] {line}");
                File.WriteAllText(resultFile, "stand-in AdminCommands executed: " + line.Trim());
            }
        }
    });
}

Console.WriteLine($"stand-in: PalDefender :{pdPort}, game server REST :{palPort}, RCON :{((IPEndPoint)rcon.LocalEndpoint).Port}");
app.Run();
