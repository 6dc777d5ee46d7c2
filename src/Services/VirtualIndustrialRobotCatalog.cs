/*
 * Supplies per-robot defaults from a robot name. Each lookup normalizes the name first, and only
 * "R2" selects the four-value XYZR points, port 15071 and "WebotsXyzr"; any other name gets
 * six-value points, port 15070 and "Webots6Axis".
 */
using System;
using System.Collections.Generic;
namespace Plugin.Device.VirtualIndustrialRobot.Services;

internal static class VirtualIndustrialRobotCatalog
{
    public const string CfgFolder = "virtual-industrial-robot";

    /// <summary>
    /// Point names match case-insensitively, so "pick" finds "Pick"; each entry has six values,
    /// matching ExpectedJointCount for non-R2 robots.
    /// </summary>
    public static IReadOnlyDictionary<string, double[]> DefaultPoints { get; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Home"] = [0, -35, 55, 0, 35, 0],
        ["PickReady"] = [20, -45, 65, 0, 35, 15],
        ["Pick"] = [20, -55, 80, 0, 30, 15],
        ["PlaceReady"] = [-25, -45, 65, 0, 35, -15],
        ["Place"] = [-25, -55, 80, 0, 30, -15]
    };

    /// <summary>
    /// Each point has four values, matching ExpectedJointCount for R2.
    /// </summary>
    public static IReadOnlyDictionary<string, double[]> DefaultPointsXyzr { get; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Home"] = [0, 0, 200, 0],
        ["PickReady"] = [150, 100, 200, 0],
        ["Pick"] = [150, 100, 10, 0],
        ["PlaceReady"] = [150, -100, 200, 0],
        ["Place"] = [150, -100, 10, 0]
    };

    /// <summary>
    /// The name is trimmed before comparing, so " r2 " also selects XYZR.
    /// </summary>
    public static bool IsXyzrRobot(string? robotName)
        => string.Equals(NormalizeRobotName(robotName), "R2", StringComparison.OrdinalIgnoreCase);

    public static int ExpectedJointCount(string? robotName)
        => IsXyzrRobot(robotName) ? 4 : 6;

    public static IReadOnlyDictionary<string, double[]> GetDefaultPoints(string? robotName)
        => IsXyzrRobot(robotName) ? DefaultPointsXyzr : DefaultPoints;

    public static int DefaultPort(string? robotName)
        => IsXyzrRobot(robotName) ? 15071 : 15070;

    public static string DefaultModel(string? robotName)
        => IsXyzrRobot(robotName) ? "WebotsXyzr" : "Webots6Axis";

    /// <summary>
    /// Null, empty or whitespace names become "R1", which falls back to the six-axis defaults.
    /// </summary>
    internal static string NormalizeRobotName(string? robotName)
        => string.IsNullOrWhiteSpace(robotName) ? "R1" : robotName.Trim();
}
