/*
 * Sends game commands to a mod by appending text lines to a file whose path comes from the
 * configuration key AdminCommandsMod:RemoteCommandFile. ExecuteCommand checks the command and
 * creates the file and its folder if needed. It then appends the command plus a newline and
 * returns 200 without waiting for the game. The fly, settime, god, spectate and announce endpoints
 * only build a command string and pass it to ExecuteCommand. WaitForResultAsync polls a second
 * configured result file for a reply. Both paths are read through IConfiguration on each access
 * rather than cached.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace PalDefender.Management.Server.Controllers
{
    [ApiController]
    [Route("api/remote")]
    public class RemoteCommandController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Both properties turn a missing key into an empty string, which the callers treat as not
        /// configured.
        /// </summary>
        private string CommandFilePath => _configuration["AdminCommandsMod:RemoteCommandFile"] ?? "";
        private string ResultFilePath => _configuration["AdminCommandsMod:RemoteResultFile"] ?? "";

        public RemoteCommandController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [HttpPost("execute")]
        public async Task<IActionResult> ExecuteCommand([FromBody] CommandRequest req)
        {
            if (string.IsNullOrEmpty(req.Command))
                return BadRequest("命令不能为空");

            var cmdPath = CommandFilePath;
            if (string.IsNullOrEmpty(cmdPath))
                return StatusCode(500, "未配置 AdminCommandsMod:RemoteCommandFile 路径，请在设置中配置 AdminCommands 插件路径");

            try
            {
                var dir = Path.GetDirectoryName(cmdPath);
                // A bare file name has no directory part, so GetDirectoryName returns an empty
                // string and no folder is created; the file then resolves against the working
                // directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // File.Create returns an open FileStream, and closing it at once releases the
                // handle before the append opens the file.
                if (!System.IO.File.Exists(cmdPath))
                    System.IO.File.Create(cmdPath).Close();

                // Each request adds one line ending in a newline; this code never truncates the
                // file, so successive commands stack up as successive lines.
                await System.IO.File.AppendAllTextAsync(cmdPath, req.Command + "\n");
                // Success means only that the line was written; the mod's result is not awaited.
                return Ok(new { status = true, command = req.Command, message = "命令已发送到 AdminCommands 插件，请在游戏中查看效果" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { status = false, message = "写入命令文件失败: " + ex.Message, path = cmdPath });
            }
        }

        [HttpPost("fly")]
        public Task<IActionResult> ToggleFly([FromBody] FlyRequest req)
        {
            // Example: PlayerName "Player1" with Enable true gives "fly Player1 enable".
            string cmd = "fly " + req.PlayerName + " " + (req.Enable ? "enable" : "disable");
            return ExecuteCommand(new CommandRequest { Command = cmd });
        }

        [HttpPost("settime")]
        public Task<IActionResult> SetTime([FromBody] SetTimeRequest req)
        {
            // An hour outside 0–23 is rejected before anything is written: 24 returns 400, while
            // 23 becomes "settime 23".
            if (req.Hour < 0 || req.Hour > 23)
                return Task.FromResult<IActionResult>(BadRequest("时间必须在 0-23 之间"));
            string cmd = $"settime {req.Hour}";
            return ExecuteCommand(new CommandRequest { Command = cmd });
        }

        [HttpPost("god")]
        public Task<IActionResult> ToggleGod([FromBody] FlyRequest req)
        {
            // god uses on/off for the flag, where fly uses enable/disable.
            string cmd = "god " + req.PlayerName + " " + (req.Enable ? "on" : "off");
            return ExecuteCommand(new CommandRequest { Command = cmd });
        }

        [HttpPost("spectate")]
        public Task<IActionResult> ToggleSpectate([FromBody] PlayerRequest req)
        {
            string cmd = "spectate " + req.PlayerName;
            return ExecuteCommand(new CommandRequest { Command = cmd });
        }

        [HttpPost("announce")]
        public Task<IActionResult> Announce([FromBody] AnnounceRequest req)
        {
            // Whitespace-only messages are rejected as well as empty ones.
            if (string.IsNullOrWhiteSpace(req.Message))
                return Task.FromResult<IActionResult>(BadRequest("公告内容不能为空"));
            string cmd = "announce " + req.Message;
            return ExecuteCommand(new CommandRequest { Command = cmd });
        }

        private async Task<string> WaitForResultAsync()
        {
            // When the result path is missing or the file does not exist, a fixed notice is
            // returned at once without polling.
            if (string.IsNullOrEmpty(ResultFilePath) || !System.IO.File.Exists(ResultFilePath))
                return "命令已发送（未获取到执行结果，可能 Mod 未安装或未启动）";

            // The file is emptied first so that only text written after this point counts as a
            // result; a failed clear is ignored.
            try { System.IO.File.WriteAllText(ResultFilePath, ""); } catch { }

            // 30 polls at 100 ms give roughly three seconds before the timeout notice. Read
            // errors, such as the file being held by its writer, are swallowed and polling
            // continues.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(100);
                try
                {
                    string result = await System.IO.File.ReadAllTextAsync(ResultFilePath);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
                catch { }
            }
            return "命令已发送（执行超时，Mod 可能未响应）";
        }

        public class CommandRequest { public string Command { get; set; } = ""; }
        public class FlyRequest { public string PlayerName { get; set; } = ""; public bool Enable { get; set; } }
        public class SetTimeRequest { public int Hour { get; set; } }
        public class PlayerRequest { public string PlayerName { get; set; } = ""; }
        public class AnnounceRequest { public string Message { get; set; } = ""; }
    }
}
