/*
 * Exposes HTTP endpoints that run game admin actions through three routes. Most commands are
 * written as text lines to a command file named in configuration, with answers read back from a
 * result file by SendAdminCommandAsync. Teleport-to-player, teleport-to-me and kill go through
 * RconService, and player position is read from PalDefenderService's player list. Endpoints other
 * than the hour check wrap their outcome in an object with success and message fields, and answer
 * status 500 with the exception message when a call throws.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server.Controllers
{
    /// <summary>
    /// 游戏工具控制器
    /// 提供 RCON 快捷命令和 Pal Server API 扩展功能
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class GameToolsController : ControllerBase
    {
        private readonly RconService _rconService;
        private readonly PalDefenderService _pdService;
        private readonly IConfiguration _configuration;

        public GameToolsController(
            RconService rconService, 
            PalDefenderService pdService,
            IConfiguration configuration)
        {
            _rconService = rconService;
            _pdService = pdService;
            _configuration = configuration;
        }
        /// <summary>
        /// Both paths come from the AdminCommandsMod configuration section, and a missing key
        /// yields an empty string. SendAdminCommandAsync treats an empty command path as not
        /// configured and an empty result path as having no result file.
        /// </summary>
        private string CommandFilePath => _configuration["AdminCommandsMod:RemoteCommandFile"] ?? "";
        private string ResultFilePath => _configuration["AdminCommandsMod:RemoteResultFile"] ?? "";

        /// <summary>
        /// 发送AdminCommands命令并等待结果
        /// </summary>
        private async Task<string> SendAdminCommandAsync(string command, int timeoutMs = 5000)
        {
            // Commands travel by file: one line is appended to the command file. When a result
            // file exists, it is cleared before the write and polled after it. Every outcome,
            // including caught exceptions, comes back as a returned string.
            if (string.IsNullOrEmpty(CommandFilePath))
                return "未配置AdminCommands路径";

            try
            {
                // 命令按行写入，去掉换行以免注入额外命令
                command = command.Replace("\r", " ").Replace("\n", " ");

                // 确保目录存在
                var dir = Path.GetDirectoryName(CommandFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 先清空结果文件
                if (!string.IsNullOrEmpty(ResultFilePath) && System.IO.File.Exists(ResultFilePath))
                {
                    // Emptying the result file first lets the poll below tell a fresh answer apart
                    // from earlier content.
                    try { System.IO.File.WriteAllText(ResultFilePath, ""); } 
                    catch { /* 清空失败也继续 */ }
                }

                // 写入命令
                await System.IO.File.AppendAllTextAsync(CommandFilePath, command + "\n");

                // 如果有结果文件，等待并读取
                if (!string.IsNullOrEmpty(ResultFilePath) && System.IO.File.Exists(ResultFilePath))
                {
                    // The result file is polled only if it already exists at this point. With the
                    // default 5000 ms and a 200 ms delay per pass, the file is read about 25 times
                    // before the timeout message is returned.
                    var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
                    while (DateTime.Now < deadline)
                    {
                        await Task.Delay(200);
                        try
                        {
                            var result = await System.IO.File.ReadAllTextAsync(ResultFilePath);
                            if (!string.IsNullOrEmpty(result))
                            {
                                return result.Trim();
                            }
                        }
                        catch { /* 读取失败继续等待 */ }
                    }
                    return "命令已发送（执行超时）";
                }

                return "命令已发送（未配置结果文件）";
            }
            catch (Exception ex)
            {
                // Errors from creating the directory or appending the command end here as text, so
                // callers receive them inside a normal result.
                return $"发送失败: {ex.Message}";
            }
        }

        #region 时间控制

        /// <summary>
        /// 设置世界时间
        /// </summary>
        [HttpPost("time/{hour}")]
        public async Task<IActionResult> SetTime(int hour)
        {
            // The range is inclusive: 0 and 23 pass, while -1 or 24 get status 400 with a plain
            // text message.
            if (hour < 0 || hour > 23)
            {
                return BadRequest("时间必须在 0-23 之间");
            }

            try
            {
                // For hour 6 the line written to the command file is "settime 6".
                var result = await SendAdminCommandAsync($"settime {hour}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 玩家操作

        /// <summary>
        /// 获取玩家坐标（通过PalDefender API）
        /// </summary>
        [HttpGet("pos/{playerName}")]
        public async Task<IActionResult> GetPlayerPos(string playerName)
        {
            try
            {
                var playerListJson = await _pdService.GetPlayersAsync();
                // The player list is expected as JSON with a Players array. Text that is not valid
                // JSON makes Parse throw, and the request ends in the 500 branch.
                using var doc = JsonDocument.Parse(playerListJson);

                if (doc.RootElement.TryGetProperty("Players", out var players))
                {
                    foreach (var p in players.EnumerateArray())
                    {
                        // A missing or null Name reads as an empty string. Matching ignores case,
                        // so "alice" finds "Alice", and the first match in the array wins.
                        var name = p.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
                        if (name.Equals(playerName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Each axis is looked up on WorldLocation separately and falls back to
                            // 0 when WorldLocation or that axis is absent. A non-numeric value
                            // makes GetSingle throw into the 500 branch.
                            var x = p.TryGetProperty("WorldLocation", out var loc) && loc.TryGetProperty("x", out var lx) ? lx.GetSingle() : 0;
                            var y = p.TryGetProperty("WorldLocation", out var loc2) && loc2.TryGetProperty("y", out var ly) ? ly.GetSingle() : 0;
                            var z = p.TryGetProperty("WorldLocation", out var loc3) && loc3.TryGetProperty("z", out var lz) ? lz.GetSingle() : 0;
                            var status = p.TryGetProperty("Status", out var s) ? s.GetString() ?? "Unknown" : "Unknown";
                            // The message rounds coordinates to two decimals, e.g. 1234.567 shows
                            // as X=1234.57, while coords carries the unrounded floats.
                            return Ok(new { success = true, message = $"玩家: {name}, 状态: {status}, 坐标: X={x:F2}, Y={y:F2}, Z={z:F2}", name, status, coords = new { x, y, z } });
                        }
                    }
                    // A missing player, like a list without Players, still answers HTTP 200 with
                    // success false.
                    return Ok(new { success = false, message = $"未找到玩家: {playerName}" });
                }
                return Ok(new { success = false, message = "无法获取玩家列表" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = $"获取坐标失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 飞行模式
        /// </summary>
        [HttpPost("fly")]
        public async Task<IActionResult> ToggleFly([FromBody] FlyRequest req)
        {
            try
            {
                // Enable true gives "fly <name> enable", and false gives "fly <name> disable".
                var result = await SendAdminCommandAsync($"fly {req.PlayerName} {(req.Enable ? "enable" : "disable")}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 观战模式
        /// </summary>
        [HttpPost("spectate")]
        public async Task<IActionResult> ToggleSpectate([FromBody] PlayerRequest req)
        {
            try
            {
                // Only the player name is sent; this request carries no on or off flag.
                var result = await SendAdminCommandAsync($"spectate {req.PlayerName}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 无敌模式
        /// </summary>
        [HttpPost("godmode")]
        public async Task<IActionResult> ToggleGodMode([FromBody] FlyRequest req)
        {
            try
            {
                // Reuses FlyRequest for its Enable flag, but the words differ: the line is "god
                // <name> on" or "god <name> off".
                var result = await SendAdminCommandAsync($"god {req.PlayerName} {(req.Enable ? "on" : "off")}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 公告

        /// <summary>
        /// 发送全服公告
        /// </summary>
        [HttpPost("announce")]
        public async Task<IActionResult> Announce([FromBody] AnnounceRequest req)
        {
            try
            {
                // The message is placed after "announce " as given. Line breaks inside it become
                // spaces in SendAdminCommandAsync, so the whole announcement stays on one command
                // line.
                var result = await SendAdminCommandAsync($"announce {req.Message}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 传送

        /// <summary>
        /// 传送玩家到另一个玩家位置
        /// </summary>
        [HttpPost("teleport/to-player")]
        public async Task<IActionResult> TeleportToPlayer([FromBody] TeleportRequest req)
        {
            try
            {
                // Goes over RCON rather than the command file. RconService connects and
                // authenticates first if no connection is open, sends "TeleportToPlayer <SteamId>"
                // and returns the body of the reply packet.
                var result = await _rconService.TeleportToPlayerAsync(req.SteamId);
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 传送玩家到指定位置(传送到自己位置)
        /// </summary>
        [HttpPost("teleport/player-to-me")]
        public async Task<IActionResult> TeleportPlayerToMe([FromBody] TeleportRequest req)
        {
            try
            {
                // Sent as the raw RCON line "TeleportToMe <SteamId>", and the reply packet body
                // becomes the message.
                var result = await _rconService.SendCommandAsync($"TeleportToMe {req.SteamId}");
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 传送玩家到指定坐标（使用AdminCommands tpto）
        /// </summary>
        [HttpPost("teleport/coords")]
        public async Task<IActionResult> TeleportToCoords([FromBody] CoordsTeleportRequest req)
        {
            try
            {
                // The coordinates are formatted with the invariant culture, so decimals keep their point.
                var cmd = FormattableString.Invariant($"tpto {req.PlayerName} {req.X} {req.Y} {req.Z}");
                // Example: player Bob with X 100.5, Y -20, Z 3 yields the line "tpto Bob 100.5 -20
                // 3".
                var result = await SendAdminCommandAsync(cmd);
                // The coords echo the request values; they are not read back from the game.
                return Ok(new { success = true, message = result, coords = new { x = req.X, y = req.Y, z = req.Z } });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 强制/杀

        /// <summary>
        /// 强制杀死玩家（踢出）
        /// </summary>
        [HttpPost("kill")]
        public async Task<IActionResult> KillPlayer([FromBody] KillPlayerRequest req)
        {
            try
            {
                // RconService turns this into a Kick command. With the DTO's default reason the
                // line is "Kick <SteamId> 管理员操作", and an explicit empty reason sends "Kick
                // <SteamId>" alone.
                var result = await _rconService.KillPlayerAsync(req.SteamId, req.Reason);
                return Ok(new { success = true, message = result });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region DTOs

        /// <summary>
        /// A missing SteamId binds as an empty string and is still sent to RCON.
        /// </summary>
        public class TeleportRequest
        {
            public string SteamId { get; set; } = "";
        }

        public class CoordsTeleportRequest
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public string PlayerName { get; set; } = "";
        }

        public class KillPlayerRequest
        {
            public string SteamId { get; set; } = "";
            /// <summary>
            /// Used only when the body leaves Reason out; an explicit empty string kicks without a
            /// reason.
            /// </summary>
            public string Reason { get; set; } = "管理员操作";
        }

        /// <summary>
        /// Shared by the fly and godmode endpoints. Enable defaults to false, so an omitted flag
        /// turns the mode off.
        /// </summary>
        public class FlyRequest
        {
            public bool Enable { get; set; }
            public string PlayerName { get; set; } = "";
        }

        public class PlayerRequest
        {
            public string PlayerName { get; set; } = "";
        }

        public class AnnounceRequest
        {
            public string Message { get; set; } = "";
        }

        #endregion
    }
}
