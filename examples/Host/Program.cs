// The start: does the host's part for the plug-in. It loads VirtualIndustrialRobotModule into the
// host stand-in over the data folder given as argument, starts the runtime (auto-connecting the
// active robots), lists the settings pages, and stops at Enter or at the end of the input.
using Plugin.Device.VirtualIndustrialRobot;
using SDM.Host;

using var host = new PluginHost(args.Length > 0 ? args[0] : "data");
host.Load(new VirtualIndustrialRobotModule());
await host.StartAsync();
foreach (var page in host.SettingPages)
    Console.WriteLine($"设置页面: {page.Definition.SettingId} ({page.Definition.SettingName}, {page.Definition.MinOperationMode})");
Console.WriteLine("按 Enter 停止。");
Console.ReadLine();
await host.StopAsync();
Console.WriteLine("已停止。");
