using System.Net.Sockets;
using System.Text;

namespace PalDefender.Management.Server.Services
{
    /// <summary>
    /// RCON 客户端（Source Engine RCON 协议）
    /// Pal Server RCON 端口: 25575（默认）
    /// </summary>
    public class RconService : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _password;
        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        private int _packetId = 1;
        private readonly object _lock = new();
        // 连接、认证和每条命令的收发共用这把锁，并发请求不会交错使用同一连接
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public RconService(IConfiguration configuration)
        {
            _host = configuration["Rcon:Host"] ?? "127.0.0.1";
            // A missing or non-numeric port falls back to 25575.
            _port = int.TryParse(configuration["Rcon:Port"], out var port) ? port : 25575;
            _password = configuration["Rcon:Password"] ?? "";
        }

        /// <summary>
        /// 连接到 RCON 服务器
        /// </summary>
        public async Task ConnectAsync()
        {
            await _sendLock.WaitAsync();
            try
            {
                // Each connect closes the old client, then creates a new client and stream.
                _tcpClient?.Close();
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(_host, _port);
                _stream = _tcpClient.GetStream();
                
                // 发送认证包
                var authPacket = BuildPacket(0, 3, _password);
                await _stream.WriteAsync(authPacket);
                
                // 读取认证响应
                var (responseId, _) = await ReadPacketAsync();
                // The server answers a failed login with packet id -1, and a missing or short reply
                // reads as -1 too. Any other id counts as authenticated.
                if (responseId == -1)
                {
                    // 关闭连接，下一条命令会重新连接并认证
                    _tcpClient.Close();
                    throw new Exception("RCON 认证失败：密码错误");
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// 发送 RCON 命令并获取响应
        /// </summary>
        public async Task<string> SendCommandAsync(string command)
        {
            // The lock makes the connected check and the reconnect happen as one step. The async
            // connect is blocked on here because await is not allowed inside a lock.
            lock (_lock)
            {
                if (_tcpClient == null || !_tcpClient.Connected)
                {
                    ConnectAsync().GetAwaiter().GetResult();
                }
            }

            await _sendLock.WaitAsync();
            try
            {
                // Ids start at 1 and count up per command. Type 2 runs the command.
                var packet = BuildPacket(_packetId++, 2, command); // type 2 = SERVERDATA_EXECCOMMAND
                await _stream!.WriteAsync(packet);
                
                // Only the first response packet is read. Its id is ignored and its body is returned.
                var (_, responseBody) = await ReadPacketAsync();
                return responseBody;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// 传送到玩家位置 (TeleportToPlayer SteamId)
        /// </summary>
        public async Task<string> TeleportToPlayerAsync(string steamId)
        {
            return await SendCommandAsync($"TeleportToPlayer {steamId}");
        }

        /// <summary>
        /// 传送到玩家位置 (TeleportToPlayer SteamId)，坐标参数未使用
        /// </summary>
        public async Task<string> TeleportPlayerToCoordsAsync(string steamId, float x, float y, float z)
        {
            return await SendCommandAsync($"TeleportToPlayer {steamId}");
        }

        /// <summary>
        /// 全服广播 (Broadcast MessageContent)
        /// </summary>
        public async Task<string> BroadcastAsync(string message)
        {
            return await SendCommandAsync($"Broadcast {message}");
        }

        /// <summary>
        /// 保存世界 (Save)
        /// </summary>
        public async Task<string> SaveAsync()
        {
            return await SendCommandAsync("Save");
        }

        /// <summary>
        /// 踢出玩家 (Kick SteamId)
        /// </summary>
        public async Task<string> KickPlayerAsync(string steamId, string reason = "")
        {
            // When the reason is empty, the command is sent without a trailing argument.
            if (string.IsNullOrEmpty(reason))
            {
                return await SendCommandAsync($"Kick {steamId}");
            }
            return await SendCommandAsync($"Kick {steamId} {reason}");
        }

        /// <summary>
        /// 获取玩家位置 (getpos playername)
        /// </summary>
        public async Task<string> GetPlayerPosAsync(string playerName)
        {
            return await SendCommandAsync($"getpos {playerName}");
        }

        /// <summary>
        /// 无敌模式 (godmode playername on/off)
        /// </summary>
        public async Task<string> ToggleGodModeAsync(string playerName, bool enable)
        {
            return await SendCommandAsync($"godmode {playerName} {(enable ? "on" : "off")}");
        }

        /// <summary>
        /// 观战模式 (spectate playername)
        /// </summary>
        public async Task<string> ToggleSpectateAsync(string playerName)
        {
            return await SendCommandAsync($"spectate {playerName}");
        }

        /// <summary>
        /// 飞行模式 (!fly playername enable/disable)
        /// </summary>
        public async Task<string> ToggleFlyAsync(string playerName, bool enable)
        {
            return await SendCommandAsync($"!fly {playerName} {(enable ? "enable" : "disable")}");
        }

        /// <summary>
        /// 设置世界时间 (!settime 0-23)
        /// </summary>
        public async Task<string> SetTimeAsync(int hour)
        {
            return await SendCommandAsync($"!settime {hour}");
        }

        /// <summary>
        /// 杀玩家 (Kick SteamId reason)
        /// </summary>
        public async Task<string> KillPlayerAsync(string steamId, string reason = "管理员操作")
        {
            // Pal Server 没有直接的 Kill 命令，使用 Kick 代替
            if (string.IsNullOrEmpty(reason))
            {
                return await SendCommandAsync($"Kick {steamId}");
            }
            return await SendCommandAsync($"Kick {steamId} {reason}");
        }

        /// <summary>
        /// 传送玩家到指定坐标 (tp playername x y z)
        /// </summary>
        public async Task<string> TeleportPlayerToCoordsV2Async(string playerName, float x, float y, float z)
        {
            // The float values are formatted with the invariant culture, so decimals keep their point.
            return await SendCommandAsync(FormattableString.Invariant($"tp {playerName} {x} {y} {z}"));
        }

        /// <summary>
        /// 读取 RCON 包
        /// </summary>
        private (int id, string body) ReadPacket()
        {
            var sizeBuffer = new byte[4];
            var bytesRead = _stream!.Read(sizeBuffer, 0, 4);
            // A short read of the length prefix returns id 0 and an empty body instead of
            // throwing.
            if (bytesRead < 4) return (0, "");
            
            // The length prefix counts id + type + body + 2 nulls. It does not count the 4 prefix
            // bytes themselves.
            var size = BitConverter.ToInt32(sizeBuffer, 0);
            var packetBuffer = new byte[size];
            bytesRead = _stream.Read(packetBuffer, 0, size);
            if (bytesRead < size) return (0, "");
            
            var id = BitConverter.ToInt32(packetBuffer, 0);
            // The body starts after id and type, at offset 8. Its length is size minus 8 header
            // bytes minus 2 trailing nulls. For example, size 14 gives a 4-byte body.
            var body = Encoding.UTF8.GetString(packetBuffer, 8, size - 10);
            
            return (id, body);
        }

        private async Task<(int id, string body)> ReadPacketAsync()
        {
            var sizeBuffer = new byte[4];
            var bytesRead = await _stream!.ReadAsync(sizeBuffer, 0, 4);
            if (bytesRead < 4) return (-1, "");
            
            var size = BitConverter.ToInt32(sizeBuffer, 0);
            var packetBuffer = new byte[size];
            var total = 0;
            // A stream read can return fewer bytes than asked for, so the loop keeps reading until
            // the whole packet is in. A read of 0 means the stream ended.
            while (total < size)
            {
                var read = await _stream.ReadAsync(packetBuffer, total, size - total);
                if (read == 0) break;
                total += read;
            }
            if (total < size) return (-1, "");
            
            var id = BitConverter.ToInt32(packetBuffer, 0);
            var body = Encoding.UTF8.GetString(packetBuffer, 8, size - 10);
            
            return (id, body);
        }

        /// <summary>
        /// 构建 RCON 数据包
        /// 格式: [size(4 bytes)][id(4 bytes)][type(4 bytes)][body][null][null]
        /// </summary>
        private byte[] BuildPacket(int id, int type, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            // For the body "Save" (4 bytes), size is 14 and the whole packet is 18 bytes.
            var size = 4 + 4 + bodyBytes.Length + 2; // id + type + body + 2 nulls
            
            var packet = new byte[4 + size];
            BitConverter.GetBytes(size).CopyTo(packet, 0);
            BitConverter.GetBytes(id).CopyTo(packet, 4);
            BitConverter.GetBytes(type).CopyTo(packet, 8);
            // The two null terminators are the last two bytes. They stay zero because a new byte
            // array starts zeroed.
            bodyBytes.CopyTo(packet, 12);
            
            return packet;
        }

        public void Dispose()
        {
            _stream?.Close();
            _tcpClient?.Close();
        }
    }
}
