/*
 * RobotConfigurationStore holds two views of the "Robots" section. One is an editable draft taken
 * from an edit session on the machine document; the other is the active set captured at
 * construction. Edits change the draft dictionary and then call Save, which writes the section
 * back and advances the edit's baseline. RobotConnectionProfileService and RobotPointCatalog build
 * on the store: connection profiles and point-name declarations go into the draft. Taught joint
 * values go to a separate JSON file per robot and are read back only for names declared in the
 * active definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.Device.VirtualIndustrialRobot.Models;
using SDM.Core.Abstractions;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;

namespace Plugin.Device.VirtualIndustrialRobot.Services;

[Singleton]
public sealed class RobotConfigurationStore
{
    private readonly IMachineDocument _document;
    private MachineDefinitionEdit _edit;
    private Dictionary<string, RobotDefinition> _draft;
    /// <summary>
    /// Captured once in the constructor and never written here, so Active keeps returning the
    /// startup definitions even after Save.
    /// </summary>
    private readonly Dictionary<string, RobotDefinition> _active;

    public RobotConfigurationStore(IMachineDocument document, IActiveMachineDefinition active)
    {
        _document = document;
        _edit = document.BeginEdit();
        _draft = _edit.Definition.GetSection<Dictionary<string, RobotDefinition>>("Robots");
        _active = active.Capture().GetSection<Dictionary<string, RobotDefinition>>("Robots");
    }

    public string Path => _document.Path;

    public IReadOnlyList<string> ActiveNames => _active.Keys.Order().ToArray();

    public IReadOnlyList<string> DraftNames => _draft.Keys.Order().ToArray();

    public RobotDefinition Active(string name) => _active.TryGetValue(name, out var value)
        ? value
        : throw new InvalidOperationException($"机器人 {name} 未在本次启动中激活，请保存并重启。");

    public RobotDefinition Draft(string name) => _draft.TryGetValue(name, out var value)
        ? value
        : throw new InvalidOperationException($"机器人 {name} 尚未创建。");

    public void Create(string name)
    {
        // TryAdd fails on an existing key, so a duplicate name throws instead of overwriting. New
        // robots start with 6 joints and a profile carrying only the name.
        if (!_draft.TryAdd(name, new()
            {
                Connection = new RobotConnectionProfile { RobotName = name },
                JointCount = 6,
            }))
        {
            throw new InvalidOperationException($"机器人 {name} 已存在。");
        }

        Save();
    }

    public void Delete(string name)
    {
        // Save runs only if something was removed; deleting an unknown name does nothing.
        if (_draft.Remove(name)) Save();
    }

    public void Save()
    {
        // The draft must be written into the definition before saving, or the document would
        // persist the stale section.
        _edit.Definition.SetSection("Robots", _draft);
        try
        {
            // On success only Baseline is replaced with what Save returns, so later saves continue
            // the same edit session.
            _edit = _edit with { Baseline = _document.Save(_edit) };
        }
        catch
        {
            // If saving throws, the edit session and draft are rebuilt from the document. This
            // discards unsaved in-memory changes before the exception is rethrown.
            _edit = _document.BeginEdit();
            _draft = _edit.Definition.GetSection<Dictionary<string, RobotDefinition>>("Robots");
            throw;
        }
    }
}

[Singleton<IRobotConnectionProfile>]
public sealed class RobotConnectionProfileService : IRobotConnectionProfile
{
    private readonly RobotConfigurationStore _store;

    public RobotConnectionProfileService(RobotConfigurationStore store) => _store = store;

    /// <summary>
    /// Copy hands out a fresh profile, so callers cannot change the stored draft by editing the
    /// result.
    /// </summary>
    public RobotConnectionProfile GetProfile(string robotName) => Copy(_store.Draft(robotName).Connection);

    public RobotConnectionProfile GetActiveProfile(string robotName) => Copy(_store.Active(robotName).Connection);

    public void SaveProfile(RobotConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Port must be in 1..65535, Mode a defined enum value, and host, brand and model
        // non-blank. RobotName is not checked here, but Draft throws when no robot has that name.
        if (string.IsNullOrWhiteSpace(profile.Host)
            || profile.Port is < 1 or > 65535
            || !Enum.IsDefined(profile.Mode)
            || string.IsNullOrWhiteSpace(profile.Brand)
            || string.IsNullOrWhiteSpace(profile.Model))
        {
            throw new ArgumentException("机器人连接地址、端口或驱动选型无效。");
        }

        var definition = _store.Draft(profile.RobotName);
        definition.Connection = Copy(profile);
        // Joint count follows the model: "WebotsXyzr" gives 4 and any other model gives 6.
        // SavePointJoints later enforces this count.
        definition.JointCount = profile.Model == "WebotsXyzr" ? 4 : 6;
        _store.Save();
    }

    private static RobotConnectionProfile Copy(RobotConnectionProfile profile) => new()
    {
        RobotName = profile.RobotName,
        Host = profile.Host,
        Port = profile.Port,
        Mode = profile.Mode,
        Brand = profile.Brand,
        Model = profile.Model,
    };
}

[Singleton<IRobotPointCatalog>]
public sealed class RobotPointCatalog : IRobotPointCatalog
{
    private readonly RobotConfigurationStore _store;
    private readonly IStoragePathService _paths;
    private readonly IJsonStore _jsonStore;

    public RobotPointCatalog(RobotConfigurationStore store, IStoragePathService paths, IJsonStore jsonStore)
    {
        _store = store;
        _paths = paths;
        _jsonStore = jsonStore;
    }

    public IReadOnlyDictionary<string, double[]> GetPoints(string robotName)
    {
        // Active throws for a robot not activated at startup. The filter keeps only names the
        // active definition declares, so joints stored for undeclared names remain in the file but
        // are hidden. Each array is copied.
        var definition = _store.Active(robotName);
        var document = ReadRevisions(robotName);
        return document.Points
            .Where(pair => definition.PointNames.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    public int GetExpectedJointCount(string robotName) => _store.Draft(robotName).JointCount;

    public bool ContainsPoint(string robotName, string pointName) => GetPoints(robotName).ContainsKey(pointName);

    public IReadOnlyList<string> GetPointNames(string robotName) => _store.Draft(robotName).PointNames.ToArray();

    public IReadOnlyList<string> GetConfiguredRobotNames() => _store.DraftNames;

    /// <summary>
    /// Returns the machine document path for every robot, not the per-robot point file.
    /// </summary>
    public string GetPointsCfgPath(string robotName) => _store.Path;

    public void SaveDeclaredPointNames(string robotName, IReadOnlyList<string> pointNames)
    {
        // Names are trimmed before checking, and duplicates are compared case-insensitively, e.g.
        // "Home" and " home" fail together.
        var names = pointNames.Select(name => name.Trim()).ToList();
        if (names.Any(string.IsNullOrWhiteSpace)
            || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            throw new ArgumentException("机器人点位名称不能为空或重复。");
        }

        _store.Draft(robotName).PointNames = names;
        _store.Save();
    }

    public void SavePointJoints(string robotName, string pointName, IReadOnlyList<double> jointsDeg)
    {
        var definition = _store.Draft(robotName);
        // Checked against the draft, so a newly declared point can be taught right away, but
        // GetPoints will not show it until it is active.
        if (!definition.PointNames.Contains(pointName, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("请先保存点位声明。");
        if (jointsDeg.Count != definition.JointCount || jointsDeg.Any(value => !double.IsFinite(value)))
            throw new ArgumentException($"必须提供 {definition.JointCount} 个有限轴值。");
        var document = ReadRevisions(robotName);
        // The whole document is read, updated and written back, so points for other names are
        // kept.
        document.Points[pointName] = jointsDeg.ToArray();
        _jsonStore.WriteAtomic(GetPointsPath(robotName), document);
    }

    public void DeletePoint(string robotName, string pointName)
    {
        // Removes only the declaration; any joint values stay in the point file.
        if (_store.Draft(robotName).PointNames.RemoveAll(name =>
            name.Equals(pointName, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            _store.Save();
        }
    }

    /// <summary>
    /// The name is validated and trimmed before the draft entry is created.
    /// </summary>
    public void CreateRobot(string robotName) => _store.Create(NormalizeRobotName(robotName));

    public void DeleteRobot(string robotName) => _store.Delete(robotName);

    private string GetPointsPath(string robotName)
        => _paths.GetDataPath("Robots", NormalizeRobotName(robotName), "PointRevisions.json");

    private RobotPointsDocument ReadRevisions(string name)
    {
        var path = GetPointsPath(name);
        // A missing file means nothing has been taught yet, and an empty document at the current
        // version is returned.
        if (!File.Exists(path)) return new();
        // A null read counts as corruption, and any SchemaVersion other than the current one is
        // rejected.
        var document = _jsonStore.ReadOrDefault<RobotPointsDocument>(path)
            ?? throw new InvalidDataException("机器人点位修订损坏：" + path);
        if (document.SchemaVersion != RobotPointsDocument.CurrentSchemaVersion)
            throw new InvalidDataException("机器人点位修订版本不受支持。");
        return document;
    }

    internal static string NormalizeRobotName(string name)
    {
        // The name becomes a directory segment under "Robots", so blank names, "." and "..", and
        // characters invalid in file names are rejected. The returned name is trimmed.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("机器人名称为空或包含非法路径字符。");
        return name.Trim();
    }
}
