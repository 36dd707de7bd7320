/*
 * Wraps the game server's REST API over one injected HttpClient. The constructor sets the base
 * address and a Basic Authorization header once, so every later request carries both. Each method
 * sends one GET or POST to a relative v1/api path and calls EnsureSuccessStatusCode, so a non-2xx
 * reply throws HttpRequestException. Otherwise it returns the raw response body as a string.
 * Request bodies are anonymous objects serialized to JSON, with property names sent as written.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PalDefender.Management.Server.Services
{
    /// <summary>
    /// Pal Server REST API 客户端
    /// 文档: https://docs.palworldgame.com/settings-and-operation/rest-api/
    /// </summary>
    public class PalServerService
    {
        private readonly HttpClient _httpClient;

        public PalServerService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            
            var baseUrl = configuration["PalServer:BaseUrl"] ?? "http://127.0.0.1:8212";
            var adminPassword = configuration["PalServer:AdminPassword"] ?? "";
            
            // Basic Auth: username=admin, password=AdminPassword
            var authBytes = Encoding.UTF8.GetBytes($"admin:{adminPassword}");
            var basicAuth = Convert.ToBase64String(authBytes);
            
            // This sets the header on the injected client's DefaultRequestHeaders, so it applies
            // to every request sent through that client.
            _httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Basic", basicAuth);
            _httpClient.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        }

        /// <summary>
        /// GET /v1/api/info - 获取服务器信息
        /// </summary>
        public async Task<string> GetServerInfoAsync()
        {
            var response = await _httpClient.GetAsync("v1/api/info");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// POST /v1/api/save - 保存世界
        /// </summary>
        public async Task<string> SaveWorldAsync()
        {
            // Null content sends the POST with no body.
            var response = await _httpClient.PostAsync("v1/api/save", null);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// POST /v1/api/announce - 全服广播
        /// 请求体: { "message": "公告内容" }
        /// </summary>
        public async Task<string> AnnounceAsync(string message)
        {
            var body = new { message = message };
            // For message "hi" this produces {"message":"hi"}.
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync("v1/api/announce", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// POST /v1/api/shutdown - 停机（优雅关机）
        /// 请求体: { "waittime": 30, "message": "关机前消息" }
        /// </summary>
        public async Task<string> ShutdownAsync(int waitTime, string message)
        {
            var body = new { waittime = waitTime, message = message };
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync("v1/api/shutdown", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// POST /v1/api/stop - 强制停止（立即终止进程）
        /// </summary>
        public async Task<string> StopAsync()
        {
            var response = await _httpClient.PostAsync("v1/api/stop", null);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// POST /v1/api/unban - 解除玩家封禁
        /// 请求体: { "userid": "steam_xxx" }
        /// </summary>
        public async Task<string> UnbanPlayerAsync(string userId)
        {
            // userId is sent as given; any prefix has to be part of the value already.
            var body = new { userid = userId };
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync("v1/api/unban", content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
