/*
 * Exposes POST endpoints under api/Punishment for kicking, banning and unbanning players and for
 * banning or unbanning IP addresses, each calling the injected PalDefenderService. Kick, ban and
 * the two IP actions return the service's string result unchanged as an application/json body, and
 * turn HttpRequestException into a 500 with code PAL_API_ERROR. The unban actions instead receive
 * a success flag and a message from the service and map them to 200 or 400.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PalDefender.Management.Server.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace PalDefender.Management.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PunishmentController : ControllerBase
{
    private readonly PalDefenderService _palDefenderService;

    public PunishmentController(PalDefenderService palDefenderService)
    {
        _palDefenderService = palDefenderService;
    }

    /// <summary>踢出玩家</summary>
    [HttpPost("kick/{playerId}")]
    public async Task<IActionResult> Kick(string playerId, [FromBody] KickRequest request)
    {
        try
        {
            // The returned string is not parsed; its shape is whatever the service produces.
            // Exception types other than HttpRequestException are not caught here and go to the
            // ASP.NET Core pipeline.
            var result = await _palDefenderService.KickPlayerAsync(playerId, request.Reason);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>封禁玩家</summary>
    [HttpPost("ban/{playerId}")]
    public async Task<IActionResult> Ban(string playerId, [FromBody] BanRequest request)
    {
        try
        {
            // request.BanIp is forwarded with the reason; because the request type defaults it to
            // false, only an explicit true in the body arrives as true.
            var result = await _palDefenderService.BanPlayerAsync(playerId, request.Reason, request.BanIp);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>解封玩家（智能解封，自动尝试所有方式）</summary>
    [HttpPost("unban/{userId}")]
    public async Task<IActionResult> Unban(string userId, [FromBody] UnbanRequest request)
    {
        try
        {
            // 始终使用智能解封，自动尝试Steam和EOS两种ID格式
            var (success, message, requiresRestart) = await _palDefenderService.SmartUnbanAsync(userId);
            if (success)
                return Ok(new { Status = "OK", Message = message, UsedAltId = requiresRestart });
            else
                return BadRequest(new { Code = "UNBAN_FAILED", Message = message });
        }
        catch (Exception e)
        {
            return StatusCode(500, new { Code = "ERROR", Message = e.Message });
        }
    }

    /// <summary>通过config.json解封玩家（直接删除封禁条目）</summary>
    [HttpPost("unban/config/{userId}")]
    public async Task<IActionResult> UnbanByConfig(string userId)
    {
        // There is no try block here or in SmartUnban, so exceptions thrown by the service are
        // left to the ASP.NET Core pipeline.
        var (success, message) = await _palDefenderService.UnbanByConfigAsync(userId);
        if (success)
            return Ok(new { Status = "OK", Message = message });
        else
            return BadRequest(new { Code = "UNBAN_FAILED", Message = message });
    }

    /// <summary>智能解封（自动尝试Steam和EOS两种ID格式）</summary>
    [HttpPost("unban/smart/{userId}")]
    public async Task<IActionResult> SmartUnban(string userId)
    {
        // Makes the same service call as Unban and uses the same 200/400 mapping, but takes no
        // request body.
        var (success, message, requiresRestart) = await _palDefenderService.SmartUnbanAsync(userId);
        if (success)
            return Ok(new { Status = "OK", Message = message, UsedAltId = requiresRestart });
        else
            return BadRequest(new { Code = "UNBAN_FAILED", Message = message });
    }

    /// <summary>封禁IP</summary>
    [HttpPost("banip/{ip}")]
    public async Task<IActionResult> BanIp(string ip, [FromBody] BanIpRequest request)
    {
        try
        {
            var result = await _palDefenderService.BanIpAsync(ip, request.Reason);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }

    /// <summary>解封IP</summary>
    [HttpPost("unbanip/{ip}")]
    public async Task<IActionResult> UnbanIp(string ip)
    {
        try
        {
            var result = await _palDefenderService.UnbanIpAsync(ip);
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PAL_API_ERROR", Message = e.Message });
        }
    }
}

/// <summary>
/// The request bodies default Reason to an empty string, so a JSON body without that property still
/// binds.
/// </summary>
public class KickRequest
{
    public string Reason { get; set; } = "";
}

public class BanRequest
{
    public string Reason { get; set; } = "";
    /// <summary>
    /// When the body omits BanIp it stays false.
    /// </summary>
    public bool BanIp { get; set; } = false;
}

public class UnbanRequest
{
    public string Reason { get; set; } = "";
}

public class BanIpRequest
{
    public string Reason { get; set; } = "";
}
