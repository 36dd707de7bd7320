using System.Net;
using System.Net.Sockets;
using PalDefender.Management.Server;

namespace Server.Tests;

/// <summary>Starts the app through WebHostRunner, as Program.cs does, with settings given as command-line arguments.</summary>
public static class TestHost
{
    public const string ApiKey = "test-key";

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
        var args = new[] { $"--Management:Port={port}", $"--Management:ApiKey={ApiKey}", "--Logging:LogLevel:Default=Warning" };
        var run = WebHostRunner.StartAsync(args.Concat(settings).ToArray());
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
        for (var i = 0; ; i++)
        {
            if (run.IsFaulted) await run;
            try { await client.GetAsync("swagger/v1/swagger.json"); return client; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
    }
}
