/*
 * Checks the update routes against a real update folder placed beside the app. One test puts a
 * client file in the folder and expects both the file and a zip of it. The other leaves the folder
 * empty and expects 404s. Each test deletes the folder when it finishes.
 */
using System.IO.Compression;

namespace Server.Tests;

/// <summary>Job 18: client update files served from update/ beside the app. One class, so its tests never share the folder at once.</summary>
public class UpdateTests
{
    /// <summary>
    /// The app runs in the test process, so its base directory is the one the server reads update/
    /// from.
    /// </summary>
    private static readonly string UpdateDir = Path.Combine(AppContext.BaseDirectory, "update");

    [Fact]
    public async Task ClientAndZipAreServedFromTheUpdateFolder()
    {
        Directory.CreateDirectory(UpdateDir);
        File.WriteAllText(Path.Combine(UpdateDir, "palClient.exe"), "client bytes");
        try
        {
            var client = await TestHost.StartAsync();
            Assert.Equal(200, (int)(await client.GetAsync("api/update/version")).StatusCode);
            Assert.Equal("client bytes", await client.GetStringAsync("api/update/client"));
            // client-full streams a zip, and here it holds exactly the one file.
            using var zip = new ZipArchive(await client.GetStreamAsync("api/update/client-full"));
            Assert.Equal("palClient.exe", Assert.Single(zip.Entries).Name);
        }
        finally { Directory.Delete(UpdateDir, true); }
    }

    [Fact]
    public async Task AnEmptyUpdateFolderGives404()
    {
        // The folder exists but holds nothing. Both routes answer 404, and client-full also
        // returns a message text.
        Directory.CreateDirectory(UpdateDir);
        try
        {
            var client = await TestHost.StartAsync();
            Assert.Equal(404, (int)(await client.GetAsync("api/update/client")).StatusCode);
            var full = await client.GetAsync("api/update/client-full");
            Assert.Equal(404, (int)full.StatusCode);
            Assert.Contains("update 目录为空", await full.Content.ReadAsStringAsync());
        }
        finally { Directory.Delete(UpdateDir, true); }
    }
}
