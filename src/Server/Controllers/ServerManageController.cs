/*
 * Exposes api/ServerManage endpoints for server info, world save, broadcast, shutdown, forced stop
 * and unban, each a thin call into the injected PalServerService. Every action returns the
 * service's string unchanged with an application/json content type. HttpRequestException becomes a
 * 500 with code PAL_API_ERROR, and other exception types propagate to the pipeline.
 */
using Microsoft.AspNetCore.Mvc;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ServerManageController : ControllerBase
{
    private readonly PalServerService _serverService;

    public ServerManageController(PalServerService serverService)
    {
        _serverService = serverService;
    }

    /// <summary>获取服务器信息（包括版本号）</summary>
    [HttpGet("info")]
    public async Task<IActionResult> GetInfo()
    {
        try
        {
            var result = await _serverService.GetServerInfoAsync();
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>保存游戏世界</summary>
    [HttpPost("save")]
    public async Task<IActionResult> SaveWorld()
    {
        try
        {
            var result = await _serverService.SaveWorldAsync();
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>服务器广播公告</summary>
    [HttpPost("announce")]
    public async Task<IActionResult> Announce([FromBody] AnnounceRequest request)
    {
        try
        {
            var result = await _serverService.AnnounceAsync(request.Message);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>关闭服务器</summary>
    [HttpPost("shutdown")]
    public async Task<IActionResult> Shutdown([FromBody] ShutdownRequest request)
    {
        try
        {
            // When the body omits WaitTime or Message, ShutdownRequest supplies 10 and a fixed
            // notice; an explicit 0 is passed through as 0.
            var result = await _serverService.ShutdownAsync(request.WaitTime, request.Message);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>强制停止服务器</summary>
    [HttpPost("stop")]
    public async Task<IActionResult> Stop()
    {
        try
        {
            // Takes no body, so unlike shutdown no wait time or message is sent.
            var result = await _serverService.StopAsync();
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>REST API解封玩家</summary>
    [HttpPost("unban")]
    public async Task<IActionResult> UnbanPlayer([FromBody] ServerUnbanRequest request)
    {
        try
        {
            // UserId falls back to an empty string when absent, and this action passes it on as
            // given.
            var result = await _serverService.UnbanPlayerAsync(request.UserId);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }
}

/// <summary>
/// This AnnounceRequest lives at namespace level. RemoteCommandController declares its own nested
/// AnnounceRequest, and inside that controller the nested type takes precedence, so the two do not
/// clash.
/// </summary>
public class AnnounceRequest
{
    public string Message { get; set; } = "";
}

public class ShutdownRequest
{
    public int WaitTime { get; set; } = 10;
    public string Message { get; set; } = "服务器即将关闭";
}

public class ServerUnbanRequest
{
    public string UserId { get; set; } = "";
}
