using Plugin.Device.VirtualIndustrialRobot;
using SDM.Core.Abstractions;
using SDM.Host;
using SDM.Plugin.SDK.Robot;

namespace Plugin.Device.VirtualIndustrialRobot.Tests;

/// <summary>
/// A host stand-in with the plug-in loaded, over a data folder that several hosts may share; a
/// second host over the same folder is a restart.
/// </summary>
internal static class TestHost
{
    public static PluginHost Load(string dataFolder, ILogService? log = null, IRobotService? robots = null)
    {
        var host = new PluginHost(dataFolder, log ?? new RecordingLog(), robots);
        host.Load(new VirtualIndustrialRobotModule());
        return host;
    }
}

internal sealed class TempDataFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("virtual-robot-").FullName;

    public string MachineFile => System.IO.Path.Combine(Path, "machine.json");

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal sealed class RecordingLog : ILogService
{
    public List<string> Warnings { get; } = [];

    public void Info(string message) { }

    public void Warn(string message) => Warnings.Add(message);

    public void Error(string message, Exception? exception = null) => Warnings.Add(message);
}
