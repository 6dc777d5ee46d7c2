/*
 * Backs a WPF panel that lists the robots known to a point catalog, edits and saves each robot's
 * connection profile and declared point names, and runs trial motions through an optional robot
 * service. Selecting a robot drives most of the state: it stops status polling, clears the status
 * fields, and reloads host, port, model, mode and the point list from the profile and catalog. A
 * successful connect records the mode and, for Native mode, starts a background loop that fetches
 * a status snapshot and applies it on the UI dispatcher. The joint values from those snapshots are
 * what the teach command writes into the selected point. Dispose stops the poll loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Plugin.SDK.Robot;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using AsyncRelayCommand = CommunityToolkit.Mvvm.Input.AsyncRelayCommand;

namespace Plugin.Device.VirtualIndustrialRobot.ViewModels;

/// <summary>
/// 虚拟机器人管理面板视图模型。
/// </summary>
public sealed class RobotManagerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Delay after each snapshot is posted, so the real period is the fetch time plus 200 ms.
    /// </summary>
    private const int PollIntervalMs = 200;

    private readonly IRobotPointCatalog _catalog;
    private readonly IRobotConnectionProfile _connectionService;
    private readonly IRobotService? _robotService;
    private readonly ILogService _logger;
    /// <summary>
    /// Optional; each toast is skipped when this is null, which leaves StatusText and the log as
    /// the visible results.
    /// </summary>
    private readonly Prism.Events.IEventAggregator? _toast;
    /// <summary>
    /// When null, ConfirmMotionAsync treats every motion as confirmed.
    /// </summary>
    private readonly Prism.Dialogs.IDialogService? _messageDialog;
    /// <summary>
    /// Captured at construction so the background poll loop can post snapshots back to the UI
    /// thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Set by StartPolling and cleared by StopPolling, which cancels and disposes it; null means no
    /// loop was started since the last stop.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    private RobotItemViewModel? _selectedRobot;
    private RobotModelOptionViewModel? _selectedModel;
    private RobotPointNameItemViewModel? _selectedPoint;
    private bool _isConnected;
    private bool _isBusy;
    private bool _hasAlarm;
    private bool _isEmergencyStopped;
    private bool _gripperClosed;
    private RobotExecutionMode _selectedMode = RobotExecutionMode.Native;
    /// <summary>
    /// Mode of the last connect that completed while its robot was still selected; DisconnectAsync
    /// uses it.
    /// </summary>
    private RobotExecutionMode _connectedMode;
    private string _host = "127.0.0.1";
    private int _port = 15070;
    private int _speedPercent = 50;
    private string _newRobotName = string.Empty;
    private string _newPointName = string.Empty;
    private string _alarmMessage = string.Empty;
    private string _currentPointName = string.Empty;
    /// <summary>
    /// Joint values from the latest snapshot, kept only when their count matches the robot's
    /// expected joint count, otherwise empty; read by HasTeachableAxisValues and sent by
    /// TeachCurrentAsync.
    /// </summary>
    private double[] _currentAxisValues = [];
    private string _configPath = string.Empty;
    private string _statusText = "就绪";

    /// <summary>
    /// 已加载机器人列表。
    /// </summary>
    public ObservableCollection<RobotItemViewModel> Robots { get; }

    /// <summary>
    /// 可选机器人型号。
    /// </summary>
    public ObservableCollection<RobotModelOptionViewModel> Models { get; }

    /// <summary>
    /// 已声明点位命名项集合（仅元数据）。
    /// </summary>
    public ObservableCollection<RobotPointNameItemViewModel> Points { get; }

    /// <summary>
    /// 可用的执行模式集合。
    /// </summary>
    public IReadOnlyList<RobotExecutionMode> Modes { get; } =
        [RobotExecutionMode.Native, RobotExecutionMode.Simulation, RobotExecutionMode.Mock];

    /// <summary>
    /// 当前选中的机器人。
    /// </summary>
    public RobotItemViewModel? SelectedRobot
    {
        get => _selectedRobot;
        set
        {
            // OnSelectedRobotChanged runs only when SetProperty reports a change, so assigning the
            // robot that is already selected does not reset the panel.
            if (SetProperty(ref _selectedRobot, value))
                OnSelectedRobotChanged();
        }
    }

    /// <summary>
    /// 当前选中的型号。
    /// </summary>
    public RobotModelOptionViewModel? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Picking a model also picks its default mode; a null selection leaves the mode as it
            // was.
            if (SetProperty(ref _selectedModel, value) && value != null)
                SelectedMode = value.DefaultMode;
        }
    }

    /// <summary>
    /// 当前选中的点位。
    /// </summary>
    public RobotPointNameItemViewModel? SelectedPoint
    {
        get => _selectedPoint;
        set => SetProperty(ref _selectedPoint, value);
    }

    public RobotExecutionMode SelectedMode
    {
        get => _selectedMode;
        set => SetProperty(ref _selectedMode, value);
    }

    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value);
    }

    public int Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    public int SpeedPercent
    {
        get => _speedPercent;
        // Out-of-range input is stored clamped, e.g. 0 becomes 1 and 150 becomes 100; the clamped
        // value is what the motion commands send.
        set => SetProperty(ref _speedPercent, Math.Clamp(value, 1, 100));
    }

    /// <summary>
    /// 新建机器人时输入的名称。
    /// </summary>
    public string NewRobotName
    {
        get => _newRobotName;
        set => SetProperty(ref _newRobotName, value);
    }

    /// <summary>
    /// 添加点位时输入的名称。
    /// </summary>
    public string NewPointName
    {
        get => _newPointName;
        set => SetProperty(ref _newPointName, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // CanRunTrial has no backing field, so its change is raised here whenever IsConnected
            // flips.
            if (SetProperty(ref _isConnected, value))
                OnPropertyChanged(nameof(CanRunTrial));
        }
    }

    /// <summary>
    /// Gate for the motion commands; it is false whenever no robot service was injected.
    /// </summary>
    public bool CanRunTrial => IsConnected && _robotService != null;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool HasAlarm
    {
        get => _hasAlarm;
        private set => SetProperty(ref _hasAlarm, value);
    }

    public bool IsEmergencyStopped
    {
        get => _isEmergencyStopped;
        private set => SetProperty(ref _isEmergencyStopped, value);
    }

    public bool GripperClosed
    {
        get => _gripperClosed;
        private set => SetProperty(ref _gripperClosed, value);
    }

    public string AlarmMessage
    {
        get => _alarmMessage;
        private set => SetProperty(ref _alarmMessage, value);
    }

    public string CurrentPointName
    {
        get => _currentPointName;
        private set => SetProperty(ref _currentPointName, value);
    }

    public string CfgPath
    {
        get => _configPath;
        private set => SetProperty(ref _configPath, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand NewRobotCommand { get; }
    public ICommand DeleteRobotCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand SaveConnectionCommand { get; }
    public ICommand MoveToSelectedCommand { get; }
    public ICommand MoveLCommand { get; }
    public ICommand GoHomeCommand { get; }
    public ICommand PickCommand { get; }
    public ICommand PlaceCommand { get; }
    public ICommand AddPointCommand { get; }
    public ICommand DeletePointCommand { get; }
    public ICommand TeachCurrentCommand { get; }
    public ICommand SavePointsCommand { get; }
    public ICommand RefreshCommand { get; }

    public RobotManagerViewModel(
        IRobotPointCatalog catalog,
        IRobotConnectionProfile connectionService,
        IEnumerable<IRobotDriverFactory> driverFactories,
        ILogService logger,
        IRobotService? robotService = null,
        Prism.Events.IEventAggregator? toast = null,
        Prism.Dialogs.IDialogService? messageDialog = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _robotService = robotService;
        _toast = toast;
        _messageDialog = messageDialog;
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        Robots = [];
        Points = [];
        // A null factory sequence gives an empty model list, and SafeEnumerate turns a factory
        // that throws into zero models, so one failing driver does not stop construction.
        Models = new ObservableCollection<RobotModelOptionViewModel>(
            (driverFactories ?? [])
                .SelectMany(SafeEnumerate)
                .Select(model => new RobotModelOptionViewModel(model)));

        NewRobotCommand = new RelayCommand(_ => NewRobot(), _ => !string.IsNullOrWhiteSpace(NewRobotName));
        DeleteRobotCommand = new RelayCommand(_ => DeleteRobot(), _ => SelectedRobot != null);
        // Connect needs a selected robot, no live connection, a robot service and a selected model
        // whose IsAvailable is true.
        ConnectCommand = new AsyncRelayCommand(ConnectAsync,
            () => SelectedRobot != null && !IsConnected && _robotService != null
                && SelectedModel is { IsAvailable: true });
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync,
            () => SelectedRobot != null && IsConnected && _robotService != null);
        SaveConnectionCommand = new RelayCommand(_ => SaveConnection(), _ => SelectedRobot != null);
        // Both motion commands share MoveToAsync; the string is sent as the motion type and also
        // picks the confirmation text.
        MoveToSelectedCommand = new AsyncRelayCommand(() => MoveToAsync("MoveJ"), () => CanRunTrial && SelectedPoint != null);
        MoveLCommand = new AsyncRelayCommand(() => MoveToAsync("MoveL"), () => CanRunTrial && SelectedPoint != null);
        GoHomeCommand = new AsyncRelayCommand(GoHomeAsync, () => CanRunTrial);
        PickCommand = new AsyncRelayCommand(PickAsync, () => CanRunTrial && SelectedPoint != null);
        PlaceCommand = new AsyncRelayCommand(PlaceAsync, () => CanRunTrial && SelectedPoint != null);
        AddPointCommand = new RelayCommand(_ => AddPoint(), _ => SelectedRobot != null && !string.IsNullOrWhiteSpace(NewPointName));
        DeletePointCommand = new RelayCommand(_ => DeletePoint(), _ => SelectedPoint != null);
        // Teach also needs joint values of the expected count, which only the Native status poll
        // of a live connection supplies.
        TeachCurrentCommand = new AsyncRelayCommand(TeachCurrentAsync,
            () => SelectedPoint != null && IsConnected && _robotService != null && HasTeachableAxisValues);
        SavePointsCommand = new RelayCommand(_ => SavePoints(), _ => SelectedRobot != null);
        RefreshCommand = new RelayCommand(_ => LoadRobots());
        // The async commands ask CanExecute again only when notified, so every change of the
        // panel's state notifies them.
        PropertyChanged += (_, _) =>
        {
            // The casts hold because all eight commands in this array were created as
            // AsyncRelayCommand above.
            foreach (var command in new[] { ConnectCommand, DisconnectCommand, MoveToSelectedCommand, MoveLCommand, GoHomeCommand, PickCommand, PlaceCommand, TeachCurrentCommand })
                ((AsyncRelayCommand)command).NotifyCanExecuteChanged();
        };

        // Loading here selects the first robot, which runs OnSelectedRobotChanged, so the panel
        // starts with that robot's profile and points.
        LoadRobots();
    }

    private static IReadOnlyList<RobotModelInfo> SafeEnumerate(IRobotDriverFactory factory)
    {
        // A factory that throws is ignored without logging; its models just do not appear in
        // Models.
        try { return factory.EnumerateModels(); }
        catch (Exception) { return []; }
    }

    #region 机器人管理

    private void LoadRobots()
    {
        Robots.Clear();
        foreach (var name in _catalog.GetConfiguredRobotNames())
        {
            // Brand and model shown in the list come from each robot's connection profile, not
            // from the catalog.
            var profile = _connectionService.GetProfile(name);
            Robots.Add(new RobotItemViewModel(name, profile.Brand, profile.Model));
        }

        SelectedRobot = Robots.FirstOrDefault();
        StatusText = $"已加载 {Robots.Count} 台机器人";
    }

    private void OnSelectedRobotChanged()
    {
        // Polling and the displayed status belong to the previous robot, so both are cleared
        // first; no disconnect is sent to the robot service here.
        StopPolling();
        IsConnected = false;
        ResetStatusFields();

        if (SelectedRobot == null)
        {
            Points.Clear();
            CfgPath = string.Empty;
            return;
        }

        var profile = _connectionService.GetProfile(SelectedRobot.RobotName);
        Host = profile.Host;
        Port = profile.Port;
        // Brand and model are matched case-insensitively; an unknown pair falls back to the first
        // model, and with no models at all SelectedModel becomes null.
        SelectedModel = Models.FirstOrDefault(m =>
            string.Equals(m.Brand, profile.Brand, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m.Model, profile.Model, StringComparison.OrdinalIgnoreCase))
            ?? Models.FirstOrDefault();
        // Set after SelectedModel because the model setter overwrites SelectedMode with the
        // model's default; this order keeps the profile's saved mode.
        SelectedMode = profile.Mode;

        CfgPath = _catalog.GetPointsCfgPath(SelectedRobot.RobotName);
        LoadPoints();
    }

    private void LoadPoints()
    {
        Points.Clear();
        if (SelectedRobot == null) return;

        // Names come only from the catalog, so points added in the panel but not yet saved are
        // dropped on reload.
        foreach (var name in _catalog.GetPointNames(SelectedRobot.RobotName))
            Points.Add(new RobotPointNameItemViewModel(name));

        // Clearing the point selection disables the motion, teach and delete-point commands until
        // a point is picked.
        SelectedPoint = null;
        StatusText = $"已加载 {Points.Count} 个点位";
    }

    private void NewRobot()
    {
        // Trimmed before validation and the duplicate check, so " R1 " is checked as "R1" and "r1"
        // collides with an existing "R1".
        var name = NewRobotName.Trim();
        if (!ValidateName(name, "机器人名")) return;
        if (Robots.Any(r => string.Equals(r.RobotName, name, StringComparison.OrdinalIgnoreCase)))
        {
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"机器人已存在: {name}", ToastLevel.Warning, 3000);
            return;
        }

        try
        {
            // The catalog is written first and the list is then rebuilt from it and reselected by
            // name; NewRobotName is cleared only when creation succeeds.
            _catalog.CreateRobot(name);
            NewRobotName = string.Empty;
            LoadRobots();
            SelectedRobot = Robots.FirstOrDefault(r => string.Equals(r.RobotName, name, StringComparison.OrdinalIgnoreCase));
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"机器人已创建，重启后生效: {name}", ToastLevel.Info, 3000);
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 创建机器人失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"创建机器人失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    private void DeleteRobot()
    {
        if (SelectedRobot == null) return;
        var name = SelectedRobot.RobotName;
        try
        {
            // Polling stops before removal; LoadRobots then selects the first remaining robot,
            // which resets the panel again.
            StopPolling();
            _catalog.DeleteRobot(name);
            LoadRobots();
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"机器人已删除，重启后生效: {name}", ToastLevel.Info, 3000);
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 删除机器人失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"删除机器人失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    #endregion

    #region 连接

    private async Task ConnectAsync()
    {
        if (SelectedRobot == null || _robotService == null) return;
        // Robot and mode are captured before the await so the result is applied to the robot that
        // was actually connected, even if the selection changes meanwhile.
        var robot = SelectedRobot;
        var name = robot.RobotName;
        var mode = SelectedMode;
        StatusText = $"连接 {name}...";
        // ConfigureAwait(true) resumes on the UI thread, which the property setters below need.
        var result = await _robotService.ConnectAsync(
            new RobotEndpoint(name, Host, Port),
            mode).ConfigureAwait(true);
        if (result.Success)
        {
            robot.IsConnected = true;
            StatusText = $"{name} 已连接";
            // A robot selected while connecting keeps the panel's reset state; only the robot
            // that was connected is marked.
            if (!ReferenceEquals(robot, SelectedRobot)) return;
            IsConnected = true;
            _connectedMode = mode;
            // Polling starts only when this robot is still selected, and StartPolling itself
            // returns at once outside Native mode.
            StartPolling(name, mode);
        }
        else
        {
            IsConnected = false;
            StatusText = $"连接失败: {result.ErrorMessage}";
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"连接失败: {result.ErrorMessage}", ToastLevel.Error, 3000);
        }
    }

    private async Task DisconnectAsync()
    {
        // Polling stops before the awaited disconnect, so no snapshot for this robot is applied
        // while it is going down.
        StopPolling();
        if (SelectedRobot != null && _robotService != null)
        {
            // Disconnects with the mode used to connect, even if the user changed SelectedMode since.
            await _robotService.DisconnectAsync(SelectedRobot.RobotName, _connectedMode).ConfigureAwait(true);
            SelectedRobot.IsConnected = false;
            StatusText = $"{SelectedRobot.RobotName} 已断开";
        }
        // Panel fields are cleared even when no robot is selected or no service exists.
        IsConnected = false;
        ResetStatusFields();
    }

    private void SaveConnection()
    {
        if (SelectedRobot == null) return;
        try
        {
            // With no model selected the profile is saved with the Virtual / Webots6Axis pair as
            // brand and model.
            var profile = new RobotConnectionProfile
            {
                RobotName = SelectedRobot.RobotName,
                Host = Host,
                Port = Port,
                Mode = SelectedMode,
                Brand = SelectedModel?.Brand ?? "Virtual",
                Model = SelectedModel?.Model ?? "Webots6Axis"
            };
            _connectionService.SaveProfile(profile);
            // The list item is updated in place so it shows the new brand and model without a
            // reload.
            SelectedRobot.Brand = profile.Brand;
            SelectedRobot.Model = profile.Model;
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, "连接配置已保存，重启后生效", ToastLevel.Info, 3000);
            StatusText = "连接配置已保存，重启后生效";
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 保存连接配置失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"保存连接配置失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    #endregion

    #region 运动

    private async Task MoveToAsync(string motionType)
    {
        // Repeats the command's CanExecute conditions, so an Execute call with no robot, service
        // or point does nothing.
        if (!CanRunTrial || _robotService == null || SelectedRobot == null) return;
        if (SelectedPoint == null) return;

        var isLinear = string.Equals(motionType, "MoveL", StringComparison.OrdinalIgnoreCase);
        var confirmed = await ConfirmMotionAsync(
            isLinear ? "VirtualRobot.ActionMoveL" : "VirtualRobot.ActionMoveJ",
            isLinear ? "直线运动" : "关节运动");
        if (!confirmed) return;

        var command = new RobotMoveCommand(
            SelectedRobot.RobotName,
            SelectedPoint.PointName,
            0.0,
            0.0,
            SpeedPercent,
            motionType);
        // The move runs in the current SelectedMode.
        var result = await _robotService.MoveToAsync(command, SelectedMode).ConfigureAwait(true);
        ReportResult(result, $"已移动到 {SelectedPoint.PointName} ({motionType})");
    }

    private async Task GoHomeAsync()
    {
        if (!CanRunTrial || _robotService == null || SelectedRobot == null) return;
        var confirmed = await ConfirmMotionAsync("VirtualRobot.ActionGoHome", "回零");
        if (!confirmed) return;
        var result = await _robotService.GoHomeAsync(SelectedRobot.RobotName, SpeedPercent, SelectedMode).ConfigureAwait(true);
        ReportResult(result, "已回原点");
    }

    private async Task PickAsync()
    {
        if (!CanRunTrial || _robotService == null || SelectedRobot == null || SelectedPoint == null) return;
        var confirmed = await ConfirmMotionAsync("VirtualRobot.ActionPick", "取料");
        if (!confirmed) return;
        var result = await _robotService.PickAsync(
            new RobotPickCommand(SelectedRobot.RobotName, SelectedPoint.PointName, 0.0), SelectedMode).ConfigureAwait(true);
        ReportResult(result, $"已取料 @ {SelectedPoint.PointName}");
    }

    private async Task PlaceAsync()
    {
        if (!CanRunTrial || _robotService == null || SelectedRobot == null || SelectedPoint == null) return;
        var confirmed = await ConfirmMotionAsync("VirtualRobot.ActionPlace", "放料");
        if (!confirmed) return;
        var result = await _robotService.PlaceAsync(
            new RobotPlaceCommand(SelectedRobot.RobotName, SelectedPoint.PointName, 0.0), SelectedMode).ConfigureAwait(true);
        ReportResult(result, $"已放料 @ {SelectedPoint.PointName}");
    }

    /// <summary>
    /// 运动操作二次确认弹窗。返回 true 表示用户确认执行。
    /// </summary>
    private async Task<bool> ConfirmMotionAsync(string actionKey, string actionDefault)
    {
        // Returning true here lets every motion run without a prompt.
        if (_messageDialog == null) return true;
        var actionName = Loc.T(actionKey, actionDefault);
        var prefix = Loc.T("VirtualRobot.MotionConfirmFormat", "即将驱动机器人执行「{0}」实际运动，确认执行？");
        // The format text takes the action name as its {0} argument, e.g. the GoHome action name
        // for the home command.
        var message = string.Format(CultureInfo.CurrentCulture, prefix, actionName);
        var title = Loc.T("VirtualRobot.MotionConfirmTitle", "运动确认");
        var result = await _messageDialog.ShowConfirmAsync(message, title);
        // Any dialog result other than OK counts as a refusal and the motion is not sent.
        return result.Result == Prism.Dialogs.ButtonResult.OK;
    }

    /// <summary>
    /// Shared by the four motion commands: success only updates StatusText, failure also toasts the
    /// service's error message.
    /// </summary>
    private void ReportResult(RobotOperationResult result, string successMessage)
    {
        if (result.Success)
        {
            StatusText = successMessage;
        }
        else
        {
            StatusText = $"试运行失败: {result.ErrorMessage}";
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"试运行失败: {result.ErrorMessage}", ToastLevel.Error, 3000);
        }
    }

    #endregion

    #region 点位

    private void AddPoint()
    {
        if (SelectedRobot == null) return;
        var name = NewPointName.Trim();
        if (!ValidateName(name, "点位名")) return;
        if (Points.Any(p => string.Equals(p.PointName, name, StringComparison.OrdinalIgnoreCase)))
        {
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"点位名已存在: {name}", ToastLevel.Warning, 3000);
            return;
        }
        // Only the in-memory list changes; the catalog receives the new name on SavePoints, while
        // DeletePoint writes to the catalog at once.
        Points.Add(new RobotPointNameItemViewModel(name));
        NewPointName = string.Empty;
        StatusText = $"待保存：{Points.Count} 个点位";
    }

    private void DeletePoint()
    {
        if (SelectedPoint == null || SelectedRobot == null) return;
        var name = SelectedPoint.PointName;
        try
        {
            // Catalog deletion comes first, so the item stays in the list when the catalog call
            // throws.
            _catalog.DeletePoint(SelectedRobot.RobotName, name);
            Points.Remove(SelectedPoint);
            SelectedPoint = null;
            StatusText = $"已删除点位: {name}";
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 删除点位失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"删除点位失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    /// <summary>
    /// 将当前虚拟机器人位置写入选中点。
    /// </summary>
    private async Task TeachCurrentAsync()
    {
        if (SelectedPoint == null || SelectedRobot == null || _robotService == null || !HasTeachableAxisValues)
            return;

        try
        {
            // Sends the joint values of the latest applied snapshot, in the current SelectedMode,
            // to be stored under the selected point name.
            var result = await _robotService.TeachNamedPointAsync(
                    SelectedRobot.RobotName,
                    SelectedPoint.PointName,
                    _currentAxisValues,
                    SelectedMode)
                .ConfigureAwait(true);
            if (result.Success)
            {
                if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"已示教点位: {SelectedPoint.PointName}", ToastLevel.Info, 3000);
                StatusText = $"已示教点位: {SelectedPoint.PointName}";
            }
            else
            {
                if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"示教失败: {result.ErrorMessage}", ToastLevel.Error, 3000);
                StatusText = $"示教失败: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 示教点位失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"示教失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    private void SavePoints()
    {
        if (SelectedRobot == null) return;
        try
        {
            // The full list is sent in its current order, including names added since the last
            // load.
            var names = Points.Select(p => p.PointName).ToList();
            _catalog.SaveDeclaredPointNames(SelectedRobot.RobotName, names);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, "机器人点位已保存", ToastLevel.Info, 3000);
            StatusText = $"点位已保存：{Points.Count} 个";
        }
        catch (Exception ex)
        {
            _logger.Error("[VirtualRobot] 保存点位失败", ex);
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"保存点位失败: {ex.Message}", ToastLevel.Error, 3000);
        }
    }

    /// <summary>
    /// 是否已经选中机器人且存在可被虚拟器接受的轴值。
    /// </summary>
    private bool HasTeachableAxisValues
    {
        get
        {
            if (SelectedRobot == null) return false;
            if (_currentAxisValues.Length == 0) return false;
            // Example: a robot expecting 6 joints needs exactly 6 polled values; 5 or 7 keep the
            // teach command unavailable.
            return _currentAxisValues.Length == _catalog.GetExpectedJointCount(SelectedRobot.RobotName);
        }
    }

    #endregion

    #region 状态轮询

    private void StartPolling(string robotName, RobotExecutionMode mode)
    {
        StopPolling();
        // Mock and Simulation connections get no status loop, so their status fields keep their
        // reset values and teaching stays unavailable.
        if (mode != RobotExecutionMode.Native || _robotService == null) return;

        _pollCts = new CancellationTokenSource();
        // The token is captured locally so a later StartPolling with a new source does not change
        // what this loop checks.
        var ct = _pollCts.Token;
        AsyncUi.FireAndForget(() => Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // ConfigureAwait(false) keeps the loop on pool threads; only the callback
                    // posted below touches view state.
                    var snapshot = await _robotService.GetStatusAsync(robotName, mode, ct).ConfigureAwait(false);
                    // Snapshots are marshalled back with BeginInvoke because ApplyStatus raises
                    // property changes bound to the view. A snapshot still queued when StopPolling
                    // runs is dropped, so it cannot overwrite the fields ResetStatusFields cleared.
                    _dispatcher.BeginInvoke(() => { if (!ct.IsCancellationRequested) ApplyStatus(snapshot); });
                    // Cancellation during the delay throws OperationCanceledException, which ends
                    // the loop quietly.
                    await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure ends the loop after one warning; polling starts again only on
                // the next successful connect.
                _logger.Warn($"[VirtualRobot] 状态轮询异常: {ex.Message}");
            }
        }, ct), "VirtualRobot.StatusPoll");
    }

    private void StopPolling()
    {
        if (_pollCts == null) return;
        // Cancelling before disposing lets the running loop and any queued callback see the
        // request through their token.
        _pollCts.Cancel();
        _pollCts.Dispose();
        _pollCts = null;
    }

    private void ApplyStatus(RobotStatusSnapshot snapshot)
    {
        IsBusy = snapshot.IsBusy;
        HasAlarm = snapshot.HasAlarm;
        IsEmergencyStopped = snapshot.IsEmergencyStopped;
        GripperClosed = snapshot.GripperClosed;
        AlarmMessage = snapshot.AlarmMessage ?? string.Empty;
        CurrentPointName = snapshot.CurrentPoint ?? string.Empty;
        // The expected count is read for each snapshot; with no selected robot it is 0 and the
        // joint values are dropped.
        var expectedJointCount = SelectedRobot == null ? 0 : _catalog.GetExpectedJointCount(SelectedRobot.RobotName);
        // Example: with 6 expected joints, a snapshot with 6 stores a copy of them, while 5, 7,
        // none or null store an empty array.
        _currentAxisValues = snapshot.JointsDeg is { Count: > 0 } && expectedJointCount > 0
            && snapshot.JointsDeg.Count == expectedJointCount
            ? [.. snapshot.JointsDeg]
            : [];
        // The joint values raise no change notification of their own.
        ((AsyncRelayCommand)TeachCurrentCommand).NotifyCanExecuteChanged();
    }

    private void ResetStatusFields()
    {
        IsBusy = false;
        HasAlarm = false;
        IsEmergencyStopped = false;
        GripperClosed = false;
        AlarmMessage = string.Empty;
        CurrentPointName = string.Empty;
        // Emptying the joint values also makes HasTeachableAxisValues false.
        _currentAxisValues = [];
    }

    #endregion

    #region 校验

    /// <summary>
    /// Allows letters, digits and underscore, starting with a letter or underscore: "Pick_1"
    /// passes, "1Pick" and "Pick-1" fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NamePattern =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Checks run in the order blank, length, pattern, and the first failure decides the toast, so
    /// a 65-character name reports its length even if it also has invalid characters.
    /// </summary>
    private bool ValidateName(string name, string label)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"{label}不能为空", ToastLevel.Warning, 3000);
            return false;
        }
        if (name.Length > 64)
        {
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"{label}长度不能超过 64", ToastLevel.Warning, 3000);
            return false;
        }
        if (!NamePattern.IsMatch(name))
        {
            if (_toast != null) ToastNotificationPublisher.PublishToast(_toast, $"{label}仅允许字母、数字、下划线，且以字母或下划线开头", ToastLevel.Warning, 3000);
            return false;
        }
        return true;
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Stops only the poll loop; connections opened through the robot service are left as they are.
    /// </summary>
    public void Dispose() => StopPolling();

    #endregion
}
