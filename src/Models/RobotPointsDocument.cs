/*
 * On-disk shape of a robot's taught points, mapping point names case-insensitively to joint
 * values, with a schema version that readers check.
 */
using System;
using System.Collections.Generic;

namespace Plugin.Device.VirtualIndustrialRobot.Models;

public sealed class RobotPointsDocument
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Dictionary<string, double[]> Points { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
