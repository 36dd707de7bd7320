/*
 * Serves client update data from an update folder under the application base directory: a version
 * report, the single palClient.exe, or the whole folder packed as a zip. Nothing is cached; each
 * request reads version data or files from disk again.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using System.IO.Compression;

namespace PalDefender.Management.Server.Controllers
{
    [ApiController]
    [Route("api/update")]
    public class UpdateController : ControllerBase
    {
        [HttpGet("version")]
        public IActionResult GetVersion()
        {
            // The server's ProductVersion falls back to 1.0.0 when it is null. clientVersion falls
            // back to the server version when palClient.exe is absent or has no product version.
            var serverVersion = FileVersionInfo.GetVersionInfo(typeof(UpdateController).Assembly.Location).ProductVersion ?? "1.0.0";
            var updateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "palClient.exe");
            string? clientVersion = null;
            if (System.IO.File.Exists(updateFile))
            {
                clientVersion = FileVersionInfo.GetVersionInfo(updateFile).ProductVersion;
            }

            return Ok(new
            {
                serverVersion = serverVersion,
                clientVersion = clientVersion ?? serverVersion,
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
        }

        [HttpGet("client")]
        public IActionResult DownloadClient()
        {
            var updateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "palClient.exe");
            if (!System.IO.File.Exists(updateFile))
                return NotFound(new { message = "未找到客户端更新文件，请将最新 palClient.exe 放到服务端 update 目录下" });

            // The whole file is loaded into memory before it is sent.
            var fileBytes = System.IO.File.ReadAllBytes(updateFile);
            return File(fileBytes, "application/octet-stream", "palClient.exe");
        }

        [HttpGet("client-full")]
        public IActionResult DownloadClientFull()
        {
            var updateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
            if (!Directory.Exists(updateDir))
                return NotFound(new { message = "未找到 update 目录" });

            // Only top-level files are counted, while CreateFromDirectory also packs subfolders,
            // so a folder holding only subfolders is reported as empty.
            var files = Directory.GetFiles(updateDir, "*.*", SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
                return NotFound(new { message = "update 目录为空" });

            // A timestamp plus a GUID gives each request its own temp file name, so concurrent
            // downloads do not collide.
            var tempZip = Path.Combine(Path.GetTempPath(), $"palClient_update_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.zip");
            ZipFile.CreateFromDirectory(updateDir, tempZip);

            var fileBytes = System.IO.File.ReadAllBytes(tempZip);
            // The bytes are already in memory, so the temp zip can be deleted before the response
            // is sent.
            System.IO.File.Delete(tempZip);

            return File(fileBytes, "application/zip", "palClient_update.zip");
        }
    }
}
