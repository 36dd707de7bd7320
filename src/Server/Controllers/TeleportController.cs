/*
 * Teleports players by writing goto, bring or tpto command lines to the same configured command
 * file the remote command endpoints use, then waiting briefly for a reply in the configured result
 * file. Each action checks its names, builds the command, and calls WriteRemoteCommandAsync and
 * then WaitForResultAsync in that order. It returns 200 with the reply text or a fixed notice. Any
 * exception, including a missing command-file setting, becomes a 500 with code TELEPORT_ERROR.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PalDefender.Management.Server.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace PalDefender.Management.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class TeleportController : ControllerBase
{
    private readonly RconService _rconService;
    private readonly PalDefenderService _pdService;
    private readonly IConfiguration _configuration;
    private string CommandFilePath => _configuration["AdminCommandsMod:RemoteCommandFile"] ?? "";
    private string ResultFilePath => _configuration["AdminCommandsMod:RemoteResultFile"] ?? "";

    public TeleportController(RconService rconService, PalDefenderService pdService, IConfiguration configuration)
    {
        _rconService = rconService;
        _pdService = pdService;
        _configuration = configuration;
    }

    /// <summary>玩家传送到目标玩家身边</summary>
    [HttpPost("to-player")]
    public async Task<IActionResult> TeleportToPlayer([FromBody] TeleportRequest request)
    {
        try
        {
            // Both names are required; an empty or missing one returns 400 before anything is
            // written.
            if (string.IsNullOrEmpty(request.PlayerName) || string.IsNullOrEmpty(request.AdminName))
                return BadRequest(new { Code = "BAD_REQUEST", Message = "需要玩家名和管理员名" });

            // Example: PlayerName "P1" and AdminName "Admin" give "goto P1 Admin".
            var cmd = $"goto {request.PlayerName} {request.AdminName}";
            await WriteRemoteCommandAsync(cmd);
            var result = await WaitForResultAsync();
            return Ok(new { Status = true, Message = result });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Code = "TELEPORT_ERROR", Message = ex.Message });
        }
    }

    /// <summary>将玩家拉到自己身边</summary>
    [HttpPost("player-to-me")]
    public async Task<IActionResult> TeleportPlayerToMe([FromBody] TeleportRequest request)
    {
        try
        {
            if (string.IsNullOrEmpty(request.PlayerName) || string.IsNullOrEmpty(request.AdminName))
                return BadRequest(new { Code = "BAD_REQUEST", Message = "需要玩家名和管理员名" });

            // The arguments come in the same order as goto; only the command word differs.
            var cmd = $"bring {request.PlayerName} {request.AdminName}";
            await WriteRemoteCommandAsync(cmd);
            var result = await WaitForResultAsync();
            return Ok(new { Status = true, Message = result });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Code = "TELEPORT_ERROR", Message = ex.Message });
        }
    }

    /// <summary>传送玩家到指定坐标</summary>
    [HttpPost("coords")]
    public async Task<IActionResult> TeleportToCoords([FromBody] TeleportCoordsRequest request)
    {
        try
        {
            if (string.IsNullOrEmpty(request.PlayerName))
                return BadRequest(new { Code = "NO_PLAYER", Message = "请指定玩家名" });

            // Invariant formatting keeps "." as the decimal separator whatever the server culture,
            // so X = 1.5 is written as "1.5", not "1,5".
            var cmd = FormattableString.Invariant($"tpto {request.PlayerName} {request.X} {request.Y} {request.Z}");
            await WriteRemoteCommandAsync(cmd);
            var result = await WaitForResultAsync();
            // The requested coordinates are echoed back whether or not the mod replied.
            return Ok(new { Status = true, Message = result, Position = new { X = request.X, Y = request.Y, Z = request.Z } });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Code = "TELEPORT_ERROR", Message = ex.Message });
        }
    }

    private async Task WriteRemoteCommandAsync(string cmd)
    {
        // A missing path throws here, and each action's catch turns that into a 500.
        if (string.IsNullOrEmpty(CommandFilePath))
            throw new Exception("未配置 AdminCommandsMod:RemoteCommandFile 路径");
        var dir = Path.GetDirectoryName(CommandFilePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // 先清空结果文件再写命令，Mod 很快写回的结果不会被清掉
        if (System.IO.File.Exists(ResultFilePath)) { try { System.IO.File.WriteAllText(ResultFilePath, ""); } catch { } }
        // AppendAllTextAsync creates a missing command file itself, so no separate create step is
        // needed.
        await System.IO.File.AppendAllTextAsync(CommandFilePath, cmd + "\n");
    }

    private async Task<string> WaitForResultAsync()
    {
        // The path is read once, so every poll in this call reads the same file.
        var resultFile = ResultFilePath;
        if (string.IsNullOrEmpty(resultFile) || !System.IO.File.Exists(resultFile))
            return "命令已发送（未获取到执行结果，可能 Mod 未安装或未启动）";

        // 30 polls at 100 ms give about three seconds. Any non-empty content ends the wait and is
        // returned as is, and read errors are swallowed between polls.
        for (int i = 0; i < 30; i++)
        {
            await Task.Delay(100);
            try
            {
                string result = await System.IO.File.ReadAllTextAsync(resultFile);
                if (!string.IsNullOrEmpty(result))
                    return result;
            }
            catch { }
        }
        return "命令已发送（执行超时，Mod 可能未响应）";
    }
}

public class TeleportRequest
{
    public string PlayerName { get; set; } = "";
    public string AdminName { get; set; } = "";
}

public class TeleportCoordsRequest
{
    public string PlayerName { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
