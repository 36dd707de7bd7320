/*
 * Starts the WPF host process. It hooks handlers for unhandled exceptions on the UI dispatcher and
 * on the app domain. It then writes a default appsettings.json next to the executable if none
 * exists, and calls WebHostRunner.StartAsync without awaiting it. Every exception reaching these
 * handlers, and any startup failure, is appended to error.log in the same base directory. A
 * startup failure also shows a message box. The settings file is written before StartAsync is
 * called, so it already exists when that call runs.
 */
using System.Windows;
using System.Text;
using System.IO;
using System;
using PalDefender.Management.Server;

namespace PalDefender.Management.Serve
{
    public partial class App : Application
    {
        /// <summary>
        /// The handlers are attached before base.OnStartup and the try block, so exceptions raised
        /// during the rest of startup reach WriteErrorLog.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // 全局异常捕获
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);
            // Only exceptions thrown synchronously by EnsureAppSettings or by the StartAsync call
            // itself reach this catch.
            try
            {
                // 先确保 appsettings.json 存在（默认配置）
                EnsureAppSettings();

                WebHostRunner.StartAsync();
            }
            catch (Exception ex)
            {
                WriteErrorLog("启动失败", ex);
                MessageBox.Show($"启动失败：{ex.Message}\n\n详情请查看 error.log", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            WriteErrorLog("UI线程异常", e.Exception);
            // Marking the exception handled keeps the dispatcher from ending the application once
            // the log entry is written.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // skipped without logging. This event does not stop the process from terminating.
            if (e.ExceptionObject is Exception ex)
            {
                WriteErrorLog("非UI线程异常", ex);
            }
        }

        private void WriteErrorLog(string title, Exception ex)
        {
            // Any failure while logging is swallowed, so the exception handlers themselves never
            // throw.
            try
            {
                string logPath = Path.Combine(System.AppContext.BaseDirectory, "error.log");
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}");
                sb.AppendLine($"异常类型：{ex.GetType().Name}");
                sb.AppendLine($"异常消息：{ex.Message}");
                sb.AppendLine($"堆栈跟踪：{ex.StackTrace}");
                // Only one level of inner exception is recorded; causes nested deeper are not
                // written.
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"内部异常：{ex.InnerException.Message}");
                    sb.AppendLine($"内部堆栈：{ex.InnerException.StackTrace}");
                }
                // A line of 50 dashes closes each entry, because entries from every run accumulate
                // in the same file.
                sb.AppendLine(new string('-', 50));
                File.AppendAllText(logPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private void EnsureAppSettings()
        {
            string path = Path.Combine(System.AppContext.BaseDirectory, "appsettings.json");
            // An existing file is never overwritten, so user edits survive restarts; only a
            // missing file gets these defaults.
            if (File.Exists(path)) return;

            // The Token, ApiKey and password values are prompt text that the user must replace
            // with real values.
            string defaultConfig = @"{
  ""PalDefender"": {
    ""BaseUrl"": ""http://127.0.0.1:17993"",
    ""Token"": ""请填写你的PalDefender Token""
  },
  ""Management"": {
    ""Port"": 5000,
    ""ApiKey"": ""请填写管理端ApiKey""
  },
  ""Rcon"": {
    ""Host"": ""127.0.0.1"",
    ""Port"": 25575,
    ""Password"": ""请填写你的RCON密码""
  },
  ""PalServer"": {
    ""AdminPassword"": ""请填写服务器管理员密码""
  },
  ""ServerUpdate"": {
    ""UpdateUrl"": ""https://updates.example"",
    ""AutoCheckOnStart"": true
  },
  ""Logging"": {
    ""LogLevel"": {
      ""Default"": ""Information"",
      ""Microsoft.AspNetCore"": ""Warning""
    }
  },
  ""AllowedHosts"": ""*""
}";
            File.WriteAllText(path, defaultConfig, Encoding.UTF8);
        }
    }
}
