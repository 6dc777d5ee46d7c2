// Stand-in for the host's robot service (its equipment platform, which drives real or virtual
// robots): one plain simulated robot a robot name, no network. Points come from the plug-in's
// IRobotPointCatalog.
using SDM.Plugin.SDK.Robot;

namespace SDM.Host;

public sealed class SimulatedRobotService : IRobotService
{
    private readonly IRobotPointCatalog _catalog;
    private readonly Dictionary<string, SimulatedRobot> _robots = [];

    public SimulatedRobotService(IRobotPointCatalog catalog) => _catalog = catalog;

    public Task<RobotOperationResult> ConnectAsync(RobotEndpoint endpoint, RobotExecutionMode mode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(endpoint.Host) || endpoint.Port is < 1 or > 65535)
            return Failed($"连接地址无效: {endpoint.Host}:{endpoint.Port}");
        var robot = new SimulatedRobot { Joints = new double[_catalog.GetExpectedJointCount(endpoint.RobotName)] };
        lock (_robots) _robots[endpoint.RobotName] = robot;
        return Succeeded();
    }

    public Task DisconnectAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default)
    {
        lock (_robots) _robots.Remove(robotName);
        return Task.CompletedTask;
    }

    public Task<RobotOperationResult> MoveToAsync(RobotMoveCommand command, RobotExecutionMode mode)
        => MoveToPoint(command.RobotName, command.PointName, gripperClosed: null);

    public Task<RobotOperationResult> GoHomeAsync(string robotName, int speedPercent, RobotExecutionMode mode)
    {
        lock (_robots)
        {
            if (!_robots.TryGetValue(robotName, out var robot)) return NotConnected(robotName);
            robot.Joints = new double[robot.Joints.Length];
            robot.CurrentPoint = null;
            return Succeeded();
        }
    }

    public Task<RobotOperationResult> PickAsync(RobotPickCommand command, RobotExecutionMode mode)
        => MoveToPoint(command.RobotName, command.PointName, gripperClosed: true);

    public Task<RobotOperationResult> PlaceAsync(RobotPlaceCommand command, RobotExecutionMode mode)
        => MoveToPoint(command.RobotName, command.PointName, gripperClosed: false);

    public Task<RobotOperationResult> TeachNamedPointAsync(string robotName, string pointName, IReadOnlyList<double> jointsDeg, RobotExecutionMode mode)
    {
        try
        {
            _catalog.SavePointJoints(robotName, pointName, jointsDeg);
            return Succeeded();
        }
        catch (Exception ex)
        {
            return Failed(ex.Message);
        }
    }

    public Task<RobotStatusSnapshot> GetStatusAsync(string robotName, RobotExecutionMode mode, CancellationToken ct)
    {
        lock (_robots)
        {
            var snapshot = _robots.TryGetValue(robotName, out var robot)
                ? new RobotStatusSnapshot
                {
                    CurrentPoint = robot.CurrentPoint,
                    JointsDeg = [.. robot.Joints],
                    GripperClosed = robot.GripperClosed,
                }
                : new RobotStatusSnapshot();
            return Task.FromResult(snapshot);
        }
    }

    private Task<RobotOperationResult> MoveToPoint(string robotName, string pointName, bool? gripperClosed)
    {
        lock (_robots)
        {
            if (!_robots.TryGetValue(robotName, out var robot)) return NotConnected(robotName);
            if (!_catalog.GetPoints(robotName).TryGetValue(pointName, out var joints))
                return Failed($"点位未示教: {pointName}");
            robot.Joints = joints;
            robot.CurrentPoint = pointName;
            robot.GripperClosed = gripperClosed ?? robot.GripperClosed;
            return Succeeded();
        }
    }

    private static Task<RobotOperationResult> Succeeded() => Task.FromResult(new RobotOperationResult(true));

    private static Task<RobotOperationResult> Failed(string message) => Task.FromResult(new RobotOperationResult(false, message));

    private static Task<RobotOperationResult> NotConnected(string robotName) => Failed($"机器人未连接: {robotName}");

    private sealed class SimulatedRobot
    {
        public double[] Joints { get; set; } = [];
        public string? CurrentPoint { get; set; }
        public bool GripperClosed { get; set; }
    }
}
