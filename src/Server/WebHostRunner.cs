/*
 * Builds an ASP.NET Core host rooted at the program directory and bound to one port on every
 * interface. It registers the controllers, the two typed HTTP clients, one shared RCON service and
 * the announcement background service. Swagger is placed ahead of the API key middleware, and the
 * controllers come after it. The returned task runs until the host stops.
 */
using PalDefender.Management.Server.Middleware;
using PalDefender.Management.Server.Services;

namespace PalDefender.Management.Server
{
    /// <summary>
    /// 构建并运行管理端 Web 主机（WPF 外壳和无界面启动共用）
    /// </summary>
    public static class WebHostRunner
    {
        /// <summary>
        /// 返回运行主机的任务；args 为命令行配置，优先于 appsettings.json 和环境变量
        /// </summary>
        public static Task StartAsync(string[] args = null)
        {
            // 配置文件由 App.EnsureAppSettings 写在程序目录
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args ?? Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory
            });

            var port = builder.Configuration.GetValue("Management:Port", 5000);
            builder.WebHost.UseUrls($"http://*:{port}");

            // 入口程序集可能是 WPF 外壳，控制器所在程序集需显式加入
            builder.Services.AddControllers().AddApplicationPart(typeof(WebHostRunner).Assembly);
            builder.Services.AddHttpClient<PalDefenderService>();
            builder.Services.AddHttpClient<PalServerService>();
            // A singleton, so every request goes through the same RconService instance.
            builder.Services.AddSingleton<RconService>();
            builder.Services.AddHostedService<AnnouncementService>();
            // 多个控制器有同名 DTO（如 AnnounceRequest），用完整类名作架构 ID
            builder.Services.AddSwaggerGen(c => c.CustomSchemaIds(t => t.FullName.Replace('+', '.')));

            var app = builder.Build();
            // Swagger UI 在根路径，JSON 在 /swagger 下，都在密钥检查之前
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.RoutePrefix = "";
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "v1");
            });
            // Requests Swagger has not answered pass this key check before any controller sees
            // them.
            app.UseMiddleware<ApiKeyAuthMiddleware>();
            app.MapControllers();
            return app.RunAsync();
        }
    }
}
