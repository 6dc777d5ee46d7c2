/*
 * Tests how the loaded robot plug-in connects saved robots when the host starts and disconnects
 * them when it stops. FolderWithRobots saves four robot profiles into a temporary data folder.
 * Each test then loads its own host over that folder with a RecordingRobotService. That service's
 * Calls list records the order of connects and disconnects, and its OnConnect callback decides per
 * robot whether the connect succeeds, is refused, throws or cancels startup.
 */
using SDM.Plugin.SDK.Robot;
using Xunit;

namespace Plugin.Device.VirtualIndustrialRobot.Tests;

public class RuntimeParticipantTests
{
    /// <summary>
    /// Only connect and disconnect are implemented. Every other robot operation throws
    /// NotSupportedException, so any unexpected call during start or stop fails the test.
    /// </summary>
    private sealed class RecordingRobotService : IRobotService
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// By default every connect succeeds.
        /// </summary>
        public Func<RobotEndpoint, RobotOperationResult> OnConnect { get; set; } = _ => new(true);

        public Task<RobotOperationResult> ConnectAsync(RobotEndpoint endpoint, RobotExecutionMode mode, CancellationToken ct = default)
        {
            Calls.Add($"connect {endpoint.RobotName} {endpoint.Host}:{endpoint.Port} {mode}");
            // ConnectAsync is not async, so an exception thrown by OnConnect escapes the call
            // directly instead of producing a faulted task.
            return Task.FromResult(OnConnect(endpoint));
        }

        public Task DisconnectAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default)
        {
            Calls.Add($"disconnect {robotName} {mode}");
            return Task.CompletedTask;
        }

        public Task<RobotOperationResult> MoveToAsync(RobotMoveCommand command, RobotExecutionMode mode) => throw new NotSupportedException();
        public Task<RobotOperationResult> GoHomeAsync(string robotName, int speedPercent, RobotExecutionMode mode) => throw new NotSupportedException();
        public Task<RobotOperationResult> PickAsync(RobotPickCommand command, RobotExecutionMode mode) => throw new NotSupportedException();
        public Task<RobotOperationResult> PlaceAsync(RobotPlaceCommand command, RobotExecutionMode mode) => throw new NotSupportedException();
        public Task<RobotOperationResult> TeachNamedPointAsync(string robotName, string pointName, IReadOnlyList<double> jointsDeg, RobotExecutionMode mode) => throw new NotSupportedException();
        public Task<RobotStatusSnapshot> GetStatusAsync(string robotName, RobotExecutionMode mode, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>
    /// Robots "D", "B", "A", "C" on ports 4, 2, 1, 3, each in another mode.
    /// </summary>
    private static TempDataFolder FolderWithRobots()
    {
        var folder = new TempDataFolder();
        // This host is disposed before the folder is returned, so later hosts only see these
        // robots if they were written to the folder.
        using var host = TestHost.Load(folder.Path);
        var catalog = host.Container.Resolve<IRobotPointCatalog>();
        var profiles = host.Container.Resolve<IRobotConnectionProfile>();
        // The robots are listed out of name order, so the A, B, C, D connect order asserted later
        // cannot come from insertion order.
        foreach (var (name, port, mode) in new[] { ("D", 4, RobotExecutionMode.Virtual), ("B", 2, RobotExecutionMode.Simulation), ("A", 1, RobotExecutionMode.Native), ("C", 3, RobotExecutionMode.Mock) })
        {
            catalog.CreateRobot(name);
            profiles.SaveProfile(new RobotConnectionProfile { RobotName = name, Host = "localhost", Port = port, Mode = mode, Brand = "Virtual", Model = "Webots6Axis" });
        }
        return folder;
    }

    [Fact]
    public async Task StartConnectsActiveRobotsInNameOrderAndStopDisconnectsTheConnectedNewestFirst()
    {
        using var folder = FolderWithRobots();
        var log = new RecordingLog();
        var robots = new RecordingRobotService
        {
            OnConnect = endpoint => endpoint.RobotName switch
            {
                "B" => new RobotOperationResult(false, "refused"),
                "C" => throw new InvalidOperationException("broken"),
                _ => new RobotOperationResult(true),
            },
        };
        using var host = TestHost.Load(folder.Path, log, robots);

        await host.StartAsync();
        Assert.Equal(
            ["connect A localhost:1 Native", "connect B localhost:2 Simulation", "connect C localhost:3 Mock", "connect D localhost:4 Virtual"],
            robots.Calls);
        // Only B (refused) and C (threw) are warned about, and startup still goes on to connect D.
        Assert.Collection(log.Warnings, w => Assert.Contains("B - refused", w), w => Assert.Contains("C - broken", w));

        robots.Calls.Clear();
        await host.StopAsync();
        // Only A and D connected successfully, and they are disconnected in reverse connect order.
        // B and C are skipped.
        Assert.Equal(["disconnect D Virtual", "disconnect A Native"], robots.Calls);
        // A second stop finds nothing still connected and adds no calls.
        await host.StopAsync();
        Assert.Equal(2, robots.Calls.Count);
    }

    [Fact]
    public async Task CancelledStartDisconnectsTheRobotsAlreadyConnectedAndRethrows()
    {
        using var folder = FolderWithRobots();
        using var cancellation = new CancellationTokenSource();
        var robots = new RecordingRobotService
        {
            OnConnect = endpoint =>
            {
                // B's own connect still returns success, so B counts as connected and is
                // disconnected first, before A.
                if (endpoint.RobotName == "B") cancellation.Cancel();
                return new RobotOperationResult(true);
            },
        };
        using var host = TestHost.Load(folder.Path, robots: robots);

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.StartAsync(cancellation.Token));
        Assert.Equal(["connect A localhost:1 Native", "connect B localhost:2 Simulation", "disconnect B Simulation", "disconnect A Native"], robots.Calls);
        await host.StopAsync();
        // Stopping after the cancelled start adds no calls. C and D were never connected.
        Assert.Equal(4, robots.Calls.Count);
    }
}
