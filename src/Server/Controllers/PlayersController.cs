/*
 * Provides read-only player endpoints that hand the JSON string from PalDefenderService straight
 * to the client, either for the whole player list or for one player id taken from the route. An
 * HttpRequestException from the service becomes status 500 with code PD_API_ERROR and the
 * exception message.
 */
using Microsoft.AspNetCore.Mvc;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server.Controllers
{
    /// <summary>
    /// 玩家查询控制器
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class PlayersController : ControllerBase
    {
        private readonly PalDefenderService _pdService;

        public PlayersController(PalDefenderService pdService)
        {
            _pdService = pdService;
        }

        /// <summary>
        /// 获取全部玩家列表（含离线）
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                // The text is not parsed here, so whatever the service returns goes out labelled
                // application/json.
                var result = await _pdService.GetAllPlayersAsync();
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }

        /// <summary>
        /// 获取玩家详细信息
        /// </summary>
        [HttpGet("{playerId}")]
        public async Task<IActionResult> GetDetail(string playerId)
        {
            try
            {
                // The id is passed exactly as it appears in the route, with no format check.
                var result = await _pdService.GetPlayerDetailAsync(playerId);
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }
    }
}
