// 无界面启动（WPF 无法运行的环境）
await PalDefender.Management.Server.WebHostRunner.StartAsync(args);
