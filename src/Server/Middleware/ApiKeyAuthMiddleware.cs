using Microsoft.AspNetCore.Http;

namespace PalDefender.Management.Server.Middleware
{
    /// <summary>
    /// API 密钥认证中间件
    /// 所有 /api/* 端点需要在请求头中携带 X-API-Key
    /// </summary>
    public class ApiKeyAuthMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _configuration;

        public ApiKeyAuthMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _configuration = configuration;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Swagger UI 和静态资源不需要认证
            if (context.Request.Path.StartsWithSegments("/swagger") ||
                context.Request.Path == "/" ||
                context.Request.Path == "/index.html")
            {
                await _next(context);
                return;
            }

            // 检查 API 密钥
            if (!context.Request.Headers.TryGetValue("X-API-Key", out var extractedApiKey))
            {
                // A missing header gives 401. A header with a wrong value gives 403.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"code\":\"MISSING_API_KEY\",\"message\":\"缺少访问密钥\"}");
                return;
            }

            var configApiKey = _configuration["Management:ApiKey"] ?? "";
            // Both sides are trimmed and then compared exactly, so "abc " matches "abc" but "ABC"
            // does not. An unset key lets no request in.
            if (string.IsNullOrWhiteSpace(configApiKey) || !string.Equals(extractedApiKey.ToString().Trim(), configApiKey.Trim(), StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"code\":\"INVALID_API_KEY\",\"message\":\"访问密钥无效\"}");
                return;
            }

            await _next(context);
        }
    }
}
