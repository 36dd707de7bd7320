/*
 * Helpers for the tests: they start the real app in-process on a free loopback port and return a
 * client that already carries the API key. Two loopback fakes stand in for the upstream services.
 * FakeApi is an HTTP server that records each request, and FakeRcon speaks RCON framing over TCP.
 * Tests point the app at a fake by passing that fake's URL or Settings() as extra command-line
 * settings.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using PalDefender.Management.Server;

namespace Server.Tests;

/// <summary>Starts the app through WebHostRunner, as Program.cs does, with settings given as command-line arguments.</summary>
public static class TestHost
{
    public const string ApiKey = "test-key";

    /// <summary>
    /// Parses the text and returns the root element, so a test can chain into a property.
    /// </summary>
    public static JsonElement Json(this string text) => JsonDocument.Parse(text).RootElement;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Binding port 0 makes the OS pick an unused port. The listener is stopped right away so that
    /// the app or a fake can bind the same port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Returns a client for the running app that sends the right X-API-Key.</summary>
    public static async Task<HttpClient> StartAsync(params string[] settings)
    {
        var port = FreePort();
        // Caller settings are appended after these defaults, and the later value for a key wins.
        // For example, "--Management:ApiKey=" replaces test-key.
        var args = new[] { $"--Management:Port={port}", $"--Management:ApiKey={ApiKey}", "--Logging:LogLevel:Default=Warning" };
        // The host is not awaited here; it keeps running in the background while the loop below
        // polls it.
        var run = WebHostRunner.StartAsync(args.Concat(settings).ToArray());
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
        for (var i = 0; ; i++)
        {
            // If startup failed, awaiting the task rethrows the real exception instead of letting
            // the loop poll until it times out.
            if (run.IsFaulted) await run;
            // Any HTTP answer means the app is listening. Connection failures are retried every
            // 100 ms until i reaches 100, about ten seconds, and after that the filter lets the
            // exception escape.
            try { await client.GetAsync("swagger/v1/swagger.json"); return client; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
    }
}

/// <summary>A loopback HTTP server standing for PalDefender's or the game server's REST API: records each request, answers with Reply.</summary>
public sealed class FakeApi
{
    public record Call(string Method, string Path, string Body, string Auth);

    private readonly List<Call> _calls = new();
    /// <summary>
    /// The default reply; a test can swap it at any time to change later answers.
    /// </summary>
    public Func<Call, (int Status, string Body)> Reply = call => (200, "{\"ok\":true}");
    public string Url { get; private set; } = "";

    /// <summary>
    /// Returns a snapshot taken under the lock, because request handlers append to the list on
    /// other threads.
    /// </summary>
    public Call[] Calls { get { lock (_calls) return _calls.ToArray(); } }

    public static async Task<FakeApi> StartAsync()
    {
        var fake = new FakeApi { Url = $"http://127.0.0.1:{TestHost.FreePort()}" };
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(fake.Url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Run(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            // Auth is the empty string when the request has no Authorization header.
            var call = new Call(ctx.Request.Method, ctx.Request.Path, body, ctx.Request.Headers.Authorization.ToString());
            lock (fake._calls) fake._calls.Add(call);
            // The call is recorded before Reply runs, so requests answered with errors are still
            // listed.
            var (status, text) = fake.Reply(call);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(text);
        });
        await app.StartAsync();
        return fake;
    }
}

/// <summary>A loopback RCON server: checks each packet's framing, records the commands, answers auth with the request's id or -1 on a wrong password.</summary>
public sealed class FakeRcon
{
    public const string Password = "rcon-pass";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<string> Commands = new();
    public Func<string, string> Answer = command => "done " + command;

    public FakeRcon()
    {
        _listener.Start();
        // The accept loop runs forever and does not await ServeAsync, so several connections are
        // served at once.
        _ = Task.Run(async () =>
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        });
    }

    /// <summary>
    /// Passing a different password lets a test force the -1 auth reply.
    /// </summary>
    public string[] Settings(string password = Password) =>
        new[] { "--Rcon:Host=127.0.0.1", $"--Rcon:Port={((IPEndPoint)_listener.LocalEndpoint).Port}", $"--Rcon:Password={password}" };

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var head = new byte[4];
        // The loop ends once the peer closes and fewer than four header bytes come back.
        while (await stream.ReadAtLeastAsync(head, 4, false) == 4)
        {
            // The prefix counts id, type, body and the two closing nulls.
            var packet = new byte[BitConverter.ToInt32(head)];
            await stream.ReadExactlyAsync(packet);
            // If either closing null is missing, the connection is dropped without a reply.
            if (packet[^1] != 0 || packet[^2] != 0) return;
            int id = BitConverter.ToInt32(packet, 0), type = BitConverter.ToInt32(packet, 4);
            // The body skips the 8 bytes of id and type and the 2 trailing nulls. A 14-byte packet
            // therefore has a 4-byte body.
            var body = Encoding.UTF8.GetString(packet, 8, packet.Length - 10);
            if (type == 2) Commands.Enqueue(body);
            // Type 3 is auth, and it gets a type 2 reply carrying the id or -1. Any other type
            // gets a type 0 reply with Answer's text.
            await stream.WriteAsync(type == 3 ? Packet(body == Password ? id : -1, 2, "") : Packet(id, 0, Answer(body)));
        }
    }

    private static byte[] Packet(int id, int type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        // The prefix is 10 plus the body length (id 4, type 4, nulls 2), so the body "ok" gives
        // 12.
        return BitConverter.GetBytes(10 + bytes.Length).Concat(BitConverter.GetBytes(id)).Concat(BitConverter.GetBytes(type))
            .Concat(bytes).Concat(new byte[2]).ToArray();
    }
}
