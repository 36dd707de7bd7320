/*
 * Maps item, pal, progression and level endpoints onto PalDefenderService, one service call per
 * request, with the player id from the route and the other values from the JSON body. Each service
 * result string is returned unchanged as an application/json body, so the service's text decides
 * what the client sees. Only HttpRequestException is caught; it becomes status 500 with code
 * PD_API_ERROR and the exception message, while other exception types pass out of these actions.
 * The request classes at the end supply defaults for fields the body omits.
 */
using Microsoft.AspNetCore.Mvc;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server.Controllers
{
    /// <summary>
    /// 物品管理控制器
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ItemsController : ControllerBase
    {
        private readonly PalDefenderService _pdService;

        public ItemsController(PalDefenderService pdService)
        {
            _pdService = pdService;
        }

        /// <summary>
        /// 给予玩家物品
        /// </summary>
        [HttpPost("give/{playerId}")]
        public async Task<IActionResult> GiveItem(string playerId, [FromBody] GiveItemRequest request)
        {
            try
            {
                // Omitting count gives Count 1. ItemId defaults to an empty string and is passed
                // on without checks here.
                var result = await _pdService.GiveItemAsync(playerId, request.ItemId, request.Count);
                // The result is not parsed or validated before it is sent as JSON.
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }

        /// <summary>
        /// 给予玩家帕鲁
        /// </summary>
        [HttpPost("givepal/{playerId}")]
        public async Task<IActionResult> GivePal(string playerId, [FromBody] GivePalRequest request)
        {
            try
            {
                // Arguments are positional, so their order must match GivePalAsync: level, shiny
                // flag and nickname, then enhancement level, condensed level and boss flag.
                var result = await _pdService.GivePalAsync(
                    playerId, 
                    request.PalId, 
                    request.Level, 
                    request.Shiny, 
                    request.Nickname,
                    request.EnhancementLevel,
                    request.CondensedLevel,
                    request.IsBoss
                );
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }

        /// <summary>
        /// 模板化创建帕鲁
        /// </summary>
        [HttpPost("givepaltemplate/{playerId}")]
        public async Task<IActionResult> GivePalTemplate(string playerId, [FromBody] GivePalTemplateRequest request)
        {
            try
            {
                // Same order as the plain GivePal call, with Passives inserted between Nickname
                // and EnhancementLevel.
                var result = await _pdService.GivePalTemplateAsync(
                    playerId, 
                    request.PalId, 
                    request.Level, 
                    request.Shiny, 
                    request.Nickname,
                    request.Passives,
                    request.EnhancementLevel,
                    request.CondensedLevel,
                    request.IsBoss
                );
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }

        /// <summary>
        /// 给予玩家进度（经验、科技点、陆夫币）
        /// </summary>
        [HttpPost("giveprogression/{playerId}")]
        public async Task<IActionResult> GiveProgression(string playerId, [FromBody] GiveProgressionRequest request)
        {
            try
            {
                // Omitted fields reach the service as 0; a body holding only exp 500 sends 500, 0,
                // 0.
                var result = await _pdService.GiveProgressionAsync(playerId, request.Exp, request.TechPoints, request.Lifmunks);
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }

        /// <summary>
        /// 设置玩家等级
        /// </summary>
        [HttpPost("setlevel/{playerId}")]
        public async Task<IActionResult> SetPlayerLevel(string playerId, [FromBody] SetLevelRequest request)
        {
            try
            {
                // TargetLevel falls back to 1 when the body has no such field.
                var result = await _pdService.SetPlayerLevelAsync(playerId, request.TargetLevel);
                return Content(result, "application/json");
            }
            catch (HttpRequestException ex)
            {
                return StatusCode(500, new { code = "PD_API_ERROR", message = ex.Message });
            }
        }
    }

    /// <summary>
    /// Defaults apply when a property is absent from the JSON body; a body with only an item id
    /// binds Count 1.
    /// </summary>
    public class GiveItemRequest
    {
        public string ItemId { get; set; } = string.Empty;
        public int Count { get; set; } = 1;
    }

    /// <summary>
    /// With only palId in the body this binds level 1, not shiny, an empty nickname, enhancement
    /// and condensed level 0, and not a boss.
    /// </summary>
    public class GivePalRequest
    {
        public string PalId { get; set; } = string.Empty;
        public int Level { get; set; } = 1;
        public bool Shiny { get; set; } = false;
        public string Nickname { get; set; } = string.Empty;
        public int EnhancementLevel { get; set; } = 0;
        public int CondensedLevel { get; set; } = 0;
        public bool IsBoss { get; set; } = false;
    }

    public class GivePalTemplateRequest
    {
        public string PalId { get; set; } = string.Empty;
        public int Level { get; set; } = 1;
        public bool Shiny { get; set; } = false;
        public string Nickname { get; set; } = string.Empty;
        /// <summary>
        /// An omitted passive list binds as an empty array rather than null.
        /// </summary>
        public string[] Passives { get; set; } = Array.Empty<string>();
        public int EnhancementLevel { get; set; } = 0;
        public int CondensedLevel { get; set; } = 0;
        public bool IsBoss { get; set; } = false;
    }

    public class GiveProgressionRequest
    {
        public int Exp { get; set; } = 0;
        public int TechPoints { get; set; } = 0;
        public int Lifmunks { get; set; } = 0;
    }

    public class SetLevelRequest
    {
        public int TargetLevel { get; set; } = 1;
    }
}
