/*
 * Provides one GET endpoint, api/Server/version, which returns the string from
 * PalDefenderService.GetVersionAsync as application/json. An HttpRequestException becomes a 500
 * with code PD_API_ERROR, and its message is appended to a fixed prefix.
 */
using Microsoft.AspNetCore.Mvc;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ServerController : ControllerBase
{
    private readonly PalDefenderService _pdService;

    public ServerController(PalDefenderService pdService)
    {
        _pdService = pdService;
    }

    /// <summary>获取PalDefender版本</summary>
    [HttpGet("version")]
    public async Task<IActionResult> GetVersion()
    {
        try
        {
            var result = await _pdService.GetVersionAsync();
            return Content(result, "application/json");
        }
        catch (HttpRequestException e)
        {
            return StatusCode(500, new { Code = "PD_API_ERROR", Message = "PalDefender接口调用失败: " + e.Message });
        }
    }
}
