// Stand-in for the host SDK's robot contracts: models, drivers, connection profiles, points and
// the robot service that the host's equipment platform provides.
namespace SDM.Plugin.SDK.Robot;

public enum RobotExecutionMode
{
    Native,
    Simulation,
    Mock,
    Virtual,
}

public sealed class RobotModelInfo
{
    public string Brand { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public RobotExecutionMode DefaultMode { get; init; }
    public bool IsAvailable { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
}

public interface IRobotDriverFactory
{
    string Brand { get; }

    IReadOnlyList<RobotModelInfo> EnumerateModels();
}

public sealed class RobotConnectionProfile
{
    public string RobotName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public RobotExecutionMode Mode { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}

public interface IRobotConnectionProfile
{
    RobotConnectionProfile GetProfile(string robotName);

    void SaveProfile(RobotConnectionProfile profile);
}

/// <summary>
/// Robots, their declared point names and the joint values taught for those points.
/// </summary>
public interface IRobotPointCatalog
{
    IReadOnlyDictionary<string, double[]> GetPoints(string robotName);
    int GetExpectedJointCount(string robotName);
    bool ContainsPoint(string robotName, string pointName);
    IReadOnlyList<string> GetPointNames(string robotName);
    IReadOnlyList<string> GetConfiguredRobotNames();
    string GetPointsCfgPath(string robotName);
    void SaveDeclaredPointNames(string robotName, IReadOnlyList<string> pointNames);
    void SavePointJoints(string robotName, string pointName, IReadOnlyList<double> jointsDeg);
    void DeletePoint(string robotName, string pointName);
    void CreateRobot(string robotName);
    void DeleteRobot(string robotName);
}

public sealed record RobotEndpoint(string RobotName, string Host, int Port);

public sealed record RobotMoveCommand(
    string RobotName,
    string PointName,
    double ApproachOffsetMm,
    double BlendRadiusMm,
    int SpeedPercent,
    string MotionType);

public sealed record RobotPickCommand(string RobotName, string PointName, double ApproachOffsetMm);

public sealed record RobotPlaceCommand(string RobotName, string PointName, double ApproachOffsetMm);

public sealed record RobotOperationResult(bool Success, string? ErrorMessage = null);

public sealed class RobotStatusSnapshot
{
    public bool IsBusy { get; init; }
    public bool HasAlarm { get; init; }
    public bool IsEmergencyStopped { get; init; }
    public bool GripperClosed { get; init; }
    public string? AlarmMessage { get; init; }
    public string? CurrentPoint { get; init; }
    public IReadOnlyList<double>? JointsDeg { get; init; }
}

/// <summary>
/// Drives real or virtual robots for the host's equipment platform.
/// </summary>
public interface IRobotService
{
    Task<RobotOperationResult> ConnectAsync(RobotEndpoint endpoint, RobotExecutionMode mode, CancellationToken ct = default);
    Task DisconnectAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> MoveToAsync(RobotMoveCommand command, RobotExecutionMode mode);
    Task<RobotOperationResult> GoHomeAsync(string robotName, int speedPercent, RobotExecutionMode mode);
    Task<RobotOperationResult> PickAsync(RobotPickCommand command, RobotExecutionMode mode);
    Task<RobotOperationResult> PlaceAsync(RobotPlaceCommand command, RobotExecutionMode mode);
    Task<RobotOperationResult> TeachNamedPointAsync(string robotName, string pointName, IReadOnlyList<double> jointsDeg, RobotExecutionMode mode);
    Task<RobotStatusSnapshot> GetStatusAsync(string robotName, RobotExecutionMode mode, CancellationToken ct);
}
