/*
 * On start, tries to connect each robot in the configuration's active list through the first
 * registered robot service and the first connection profile source; on stop, it disconnects the
 * robots that did connect. Successful connections go into _autoConnected, and both StopAsync and
 * the start rollback walk that list in reverse, while _startedRobotService holds the service to
 * disconnect through. A failure on one robot is logged and skipped, whereas cancellation aborts
 * the start, rolls back the connections made so far and rethrows.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Robot;
using Plugin.Device.VirtualIndustrialRobot.Services;

namespace Plugin.Device.VirtualIndustrialRobot;

/// <summary>
/// 工业机器人插件运行时适配器。
/// 实现 IBravaniaRuntimeParticipant。
/// </summary>
internal sealed class VirtualIndustrialRobotRuntimeParticipant : IBravaniaRuntimeParticipant
{
    #region 构造函数和成员变量
    private readonly RobotConfigurationStore _configuration;
    private readonly IEnumerable<IRobotService> _robotServices;
    private readonly IEnumerable<IRobotPointCatalog> _pointCatalogs;
    private readonly IEnumerable<IRobotConnectionProfile> _connectionProfiles;
    private readonly ILogService _logger;
    /// <summary>
    /// Holds the name and mode of each successful connection, in connect order, because
    /// DisconnectAsync needs both.
    /// </summary>
    private readonly List<(string RobotName, RobotExecutionMode Mode)> _autoConnected;
    /// <summary>
    /// Null unless a start found all three services, and cleared on rollback or stop; while it is
    /// null, StopAsync does nothing.
    /// </summary>
    private IRobotService? _startedRobotService;
    #endregion

    public VirtualIndustrialRobotRuntimeParticipant(
        RobotConfigurationStore configuration,
        IEnumerable<IRobotService> robotServices,
        IEnumerable<IRobotPointCatalog> pointCatalogs,
        IEnumerable<IRobotConnectionProfile> connectionProfiles,
        ILogService logger)
    {
        _configuration = configuration;
        _robotServices = robotServices;
        _pointCatalogs = pointCatalogs;
        _connectionProfiles = connectionProfiles;
        _logger = logger;
        _autoConnected = new List<(string RobotName, RobotExecutionMode Mode)>();
        Descriptor = new RuntimeParticipantDescriptor(
            VirtualIndustrialRobotModule.PluginId,
            "工业机器人",
            RuntimeCriticality.NonCritical,
            new[] { "Plugin.Platform.Equipment" });
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        _logger.Info("虚拟工业机器人插件初始化完成");
        return Task.CompletedTask;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // If any of the three is missing, the start does nothing at all; the catalog is only
        // checked to be present.
        var robotService = _robotServices.FirstOrDefault();
        var catalog = _pointCatalogs.FirstOrDefault();
        var profiles = _connectionProfiles.FirstOrDefault();

        if (robotService != null && catalog != null && profiles != null)
        {
            _startedRobotService = robotService;
            try
            {
                await AutoConnectRobotsAsync(robotService, catalog, profiles, ct).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    // Cancellation is the per-robot exception that AutoConnectRobotsAsync lets
                    // through, and by then ct is already cancelled, so the rollback gets its own
                    // five-second token.
                    using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await DisconnectAutoConnectedAsync(robotService, cleanupCts.Token).ConfigureAwait(false);
                }
                catch (Exception cleanupError)
                {
                    _logger.Warn($"[VirtualRobot] 启动回滚失败: {cleanupError.Message}");
                }
                finally
                {
                    _startedRobotService = null;
                }
                // The start error is rethrown, while a rollback error is only logged.
                throw;
            }
        }
    }

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken ct)
    {
        if (_startedRobotService is null)
        {
            return;
        }

        try
        {
            await DisconnectAutoConnectedAsync(_startedRobotService, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cleared even if disconnecting throws, so a repeated StopAsync does nothing.
            _startedRobotService = null;
        }
    }

    private async Task DisconnectAutoConnectedAsync(
        IRobotService robotService,
        CancellationToken ct)
    {
        try
        {
            // The explicit type argument selects Enumerable.Reverse, which yields a reversed
            // sequence, instead of List.Reverse, which reverses the list in place and returns
            // nothing. For example, robots connected as A then B are disconnected as B then A.
            foreach (var connection in _autoConnected.Reverse<(string RobotName, RobotExecutionMode Mode)>())
            {
                try
                {
                    await robotService.DisconnectAsync(connection.RobotName, connection.Mode, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.Warn($"[VirtualRobot] 停止断开异常: {connection.RobotName} - {ex.Message}");
                }
            }
        }
        finally
        {
            // Cleared even when cancellation ends the loop early, so no entries carry over to a
            // later start or stop.
            _autoConnected.Clear();
        }
    }

    private async Task AutoConnectRobotsAsync(
        IRobotService robotService,
        IRobotPointCatalog catalog,
        IRobotConnectionProfile profiles,
        CancellationToken ct)
    {
        foreach (var name in _configuration.ActiveNames)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The cast gives access to GetActiveProfile; a failing cast or lookup is caught
                // below like any other per-robot error.
                var profile = ((RobotConnectionProfileService)profiles).GetActiveProfile(name);
                var endpoint = new RobotEndpoint(profile.RobotName, profile.Host, profile.Port);
                var result = await robotService.ConnectAsync(endpoint, profile.Mode, ct).ConfigureAwait(false);
                if (result.Success)
                {
                    // Only successful connections are recorded for teardown, keyed by the
                    // profile's RobotName, which is the same name passed to ConnectAsync.
                    _autoConnected.Add((profile.RobotName, profile.Mode));
                    _logger.Info($"[VirtualRobot] 启动自动连接成功: {name} @ {profile.Host}:{profile.Port} [{profile.Mode}]");
                }
                else
                {
                    _logger.Warn($"[VirtualRobot] 启动自动连接失败: {name} - {result.ErrorMessage}");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A cancellation exception passes the filter and propagates, ending the loop and
                // triggering the rollback in StartAsync.
                _logger.Warn($"[VirtualRobot] 启动自动连接异常: {name} - {ex.Message}");
            }
        }
    }
}
