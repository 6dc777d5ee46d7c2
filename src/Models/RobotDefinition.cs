/*
 * Configuration entry for one robot in the "Robots" section: its joint count, connection profile
 * and declared point names.
 */
using System.Collections.Generic;
using SDM.Plugin.SDK.Robot;

namespace Plugin.Device.VirtualIndustrialRobot.Models;

public sealed class RobotDefinition
{
    public int JointCount { get; set; }
    public RobotConnectionProfile Connection { get; set; } = new();
    public List<string> PointNames { get; set; } = [];
}
