/*
 * Runs as a background task that first records who is already online, then drives two loops at the
 * same time. One loop broadcasts configured messages in turn at a fixed minute interval. The other
 * polls the player list every 15 seconds and sends a welcome message to each PlayerUID that newly
 * appears. Both loops resolve PalDefenderService from a fresh DI scope on every pass and share
 * ParsePlayers to read the player-list JSON. The _onlinePlayers dictionary carries state from the
 * startup record into the welcome loop, so that record must finish before the loops start.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PalDefender.Management.Server.Services
{
    public class AnnouncementService : BackgroundService
    {
        /// <summary>
        /// Held so that PalDefenderService can be resolved inside a short-lived scope each time it
        /// is needed, rather than kept for this service's whole lifetime.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AnnouncementService> _logger;
        // 在线玩家集合（保存PlayerUID）
        private readonly ConcurrentDictionary<string, string> _onlinePlayers = new(); // Key=PlayerUID, Value=Name

        public AnnouncementService(IServiceProvider serviceProvider, IConfiguration configuration, ILogger<AnnouncementService> logger)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("公告服务已启动");

            // 初始化在线玩家列表（避免启动时全员收到欢迎语）
            await InitOnlinePlayersAsync();

            // 启动两个任务：1.循环公告 2.欢迎语检测
            var broadcastTask = RunBroadcastLoopAsync(stoppingToken);
            var welcomeTask = RunWelcomeLoopAsync(stoppingToken);

            // WhenAll ends only after both loops return. A loop with no configuration returns at
            // once, and the other loop keeps running on its own.
            await Task.WhenAll(broadcastTask, welcomeTask);
        }

        // 初始化在线玩家列表
        private async Task InitOnlinePlayersAsync()
        {
            try
            {
                // If anything here fails, including a parse error, the dictionary stays empty.
                // Every player online at the first welcome poll would then be welcomed.
                using var scope = _serviceProvider.CreateScope();
                var pdService = scope.ServiceProvider.GetRequiredService<PalDefenderService>();

                var playersJson = await pdService.GetPlayersAsync();
                var players = ParsePlayers(playersJson);
                foreach (var (name, uid, userId, isOnline) in players)
                {
                    if (!string.IsNullOrEmpty(uid) && isOnline)
                    {
                        _onlinePlayers[uid] = name;
                    }
                }
                _logger.LogInformation($"初始化在线玩家：{_onlinePlayers.Count} 人");
            }
            catch (Exception ex)
            {
                _logger.LogError("初始化在线玩家失败：" + ex.Message);
            }
        }

        // 循环公告任务
        private async Task RunBroadcastLoopAsync(CancellationToken stoppingToken)
        {
            var intervalStr = _configuration["Announcement:IntervalMinutes"] ?? "10";
            // A missing, non-numeric, zero or negative setting falls back to 10 minutes. For
            // example, "abc" or "-5" both give 10.
            if (!int.TryParse(intervalStr, out var intervalMinutes) || intervalMinutes <= 0)
            {
                intervalMinutes = 10;
            }

            // The Messages section is bound as a string array. When it is absent or empty, the
            // broadcast loop ends without sending anything.
            var messages = _configuration.GetSection("Announcement:Messages").Get<string[]>() ?? Array.Empty<string>();
            if (messages.Length == 0)
            {
                _logger.LogInformation("未配置循环公告消息，跳过");
                return;
            }

            int index = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the send, so the first announcement goes out one
                    // interval after start. Cancelling during the delay throws
                    // TaskCanceledException, which ends the loop.
                    await Task.Delay(TimeSpan.FromMinutes(intervalMinutes), stoppingToken);

                    // The modulo makes the messages repeat in order. With three messages, the
                    // indexes sent are 0, 1, 2, 0, 1 and so on.
                    var msg = messages[index % messages.Length];
                    index++;

                    using var scope = _serviceProvider.CreateScope();
                    var pdService = scope.ServiceProvider.GetRequiredService<PalDefenderService>();
                    await pdService.BroadcastAsync(msg);
                    _logger.LogInformation($"循环公告已发送：{msg}");
                }
                catch (TaskCanceledException) { break; }
                catch (Exception ex)
                {
                    // The index was already advanced before the broadcast. A failed message is
                    // therefore not retried, and the next pass sends the following one.
                    _logger.LogError("发送循环公告失败：" + ex.Message);
                }
            }
        }

        // 欢迎语检测任务
        private async Task RunWelcomeLoopAsync(CancellationToken stoppingToken)
        {
            // A missing or empty welcome message disables the welcome loop entirely. The broadcast
            // loop is unaffected.
            var welcomeMsg = _configuration["Announcement:WelcomeMessage"] ?? "";
            if (string.IsNullOrEmpty(welcomeMsg))
            {
                _logger.LogInformation("未配置进服欢迎语，跳过");
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The first poll happens 15 seconds after start, not at once.
                    await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); // 每15秒检测一次

                    using var scope = _serviceProvider.CreateScope();
                    var pdService = scope.ServiceProvider.GetRequiredService<PalDefenderService>();

                    // 获取最新在线玩家
                    var playersJson = await pdService.GetPlayersAsync();
                    var players = ParsePlayers(playersJson);
                    foreach (var (name, uid, userId, isOnline) in players)
                    {
                        // Entries with an empty PlayerUID are never tracked or welcomed, even when
                        // online.
                        if (!string.IsNullOrEmpty(uid) && isOnline)
                        {
                            // 检查是否是新玩家（之前不在线）
                            var isNewPlayer = !_onlinePlayers.ContainsKey(uid);
                            // 更新在线列表
                            _onlinePlayers[uid] = name;
                            if (isNewPlayer)
                            {
                                // 发送欢迎语
                                var personalizedMsg = welcomeMsg.Replace("{player}", name);
                                // Each send failure is caught per player, so the rest of the list
                                // is still handled. The player was already added to
                                // _onlinePlayers, so the welcome is not retried. The {player}
                                // placeholder has already been replaced with the name.
                                try
                                {
                                    // Players are tracked by PlayerUID, but the message is
                                    // addressed by UserId.
                                    await pdService.SendPlayerMessageAsync(userId, personalizedMsg, "PlayerChat");
                                    _logger.LogInformation($"欢迎语已发送给 {name}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError($"发送欢迎语失败：" + ex.Message);
                                }
                            }
                        }
                    }

                    // 移除离线玩家
                    var onlineUids = players.Where(p => p.IsOnline && !string.IsNullOrEmpty(p.PlayerUID))
                        .Select(p => p.PlayerUID)
                        .ToHashSet();
                    // Any tracked UID not in the latest online set is dropped, so a player who
                    // leaves and rejoins between polls gets a fresh welcome. If the player list
                    // call fails or returns unparsable JSON, the catch below skips this poll and
                    // the tracked players stay.
                    foreach (var uid in _onlinePlayers.Keys.ToList())
                    {
                        if (!onlineUids.Contains(uid))
                        {
                            _onlinePlayers.TryRemove(uid, out _);
                        }
                    }
                }
                catch (TaskCanceledException) { break; }
                catch (Exception ex)
                {
                    // This also catches the InvalidDataException from ParsePlayers and failures
                    // from GetPlayersAsync. The poll is logged and skipped.
                    _logger.LogError("欢迎语检测失败：" + ex.Message);
                }
            }
        }

        // 解析玩家列表（提取每个玩家的名称、PlayerUID、UserId及在线状态）
        private List<(string Name, string PlayerUID, string UserId, bool IsOnline)> ParsePlayers(string json)
        {
            // Returns one tuple per array element, in array order. A root object with no Players
            // array gives an empty list. The welcome loop then treats this as nobody online and
            // drops every tracked player.
            var result = new List<(string, string, string, bool)>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Players", out var playersArr) && playersArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in playersArr.EnumerateArray())
                    {
                        // A missing or null field becomes "". A field that is not a string makes
                        // GetString throw, which the catch below rethrows.
                        var name = p.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
                        var uid = p.TryGetProperty("PlayerUID", out var u) ? u.GetString() ?? "" : "";
                        var userId = p.TryGetProperty("UserId", out var e) ? e.GetString() ?? "" : "";
                        var status = p.TryGetProperty("Status", out var s) ? s.GetString() ?? "" : "";
                        var ip = p.TryGetProperty("IP", out var i) ? i.GetString() ?? "" : "";
                        // A player counts as online only when Status is exactly "Online"
                        // (case-sensitive) and IP is non-empty. For example, Status "Online" with
                        // IP "" counts as offline.
                        bool isOnline = status == "Online" && !string.IsNullOrEmpty(ip);
                        result.Add((name, uid, userId, isOnline));
                    }
                }
            }
            catch (Exception ex)
            {
                // 无法解析的列表不等于无人在线，交给调用方跳过本轮
                throw new InvalidDataException("玩家列表解析失败：" + ex.Message, ex);
            }
            return result;
        }
    }
}
