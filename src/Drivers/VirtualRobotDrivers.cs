/*
 * Registers robot driver factories that report which robot models can be selected. The factory
 * named "Virtual" lists three usable models: two Webots targets in Virtual mode and one software
 * simulation. UnavailableVendorRobotFactory.Register adds one singleton factory per vendor stub.
 * Each of those reports a single model marked unavailable, with a reason built from its
 * integration note, and logs a warning every time its models are enumerated.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;

namespace Plugin.Device.VirtualIndustrialRobot.Drivers;

[Named<IRobotDriverFactory>("Virtual")]
[Singleton<IRobotDriverFactory>]
public sealed class VirtualRobotDriverFactory : IRobotDriverFactory
{
    public string Brand => "Virtual";

    /// <summary>
    /// Each call builds a new list. Every entry uses the brand "Virtual" and is marked available,
    /// but the Simulation model defaults to Simulation mode instead of Virtual.
    /// </summary>
    public IReadOnlyList<RobotModelInfo> EnumerateModels() =>
    [
        new()
        {
            Brand = "Virtual",
            Model = "Webots6Axis",
            DisplayName = "Virtual Webots 6 轴 (UR)",
            DefaultMode = RobotExecutionMode.Virtual,
            IsAvailable = true,
        },
        new()
        {
            Brand = "Virtual",
            Model = "WebotsXyzr",
            DisplayName = "Virtual Webots XYZ+R 平面取放",
            DefaultMode = RobotExecutionMode.Virtual,
            IsAvailable = true,
        },
        new()
        {
            Brand = "Virtual",
            Model = "Simulation",
            DisplayName = "软件仿真",
            DefaultMode = RobotExecutionMode.Simulation,
            IsAvailable = true,
        },
    ];
}

public static class UnavailableVendorRobotFactory
{
    /// <summary>
    /// Holds brand, model and integration note for each vendor without a driver; Register creates
    /// exactly one factory per entry.
    /// </summary>
    private static readonly VendorStub[] Stubs =
    [
        new("ABB", "IRB1200", "接入 ABB PC SDK / RWS，补齐连接、点位下发与状态读取。"),
        new("KUKA", "KR6", "接入 KUKA RSI / KRL 以太网接口，补齐连接、点位下发与状态读取。"),
        new("UR", "UR10e", "接入 UR RTDE / Dashboard 接口，补齐连接、点位下发与状态读取。"),
    ];

    public static void Register(IServiceCollection services)
    {
        foreach (var stub in Stubs)
        {
            // The lambda runs when the container first resolves this singleton, so the logger is
            // looked up at that point. GetService returns null when no ILogService is registered,
            // and Instance accepts that.
            services.AddSingleton<IRobotDriverFactory>(ctx => new Instance(
                stub.Brand,
                stub.Model,
                stub.IntegrationTodo,
                logger: ctx.GetService<ILogService>()));
        }
    }

    private sealed record VendorStub(string Brand, string Model, string IntegrationTodo);

    private sealed class Instance : IRobotDriverFactory
    {
        private readonly ILogService? _logger;
        private readonly string _model;
        private readonly string _integrationTodo;

        public Instance(string brand, string model, string integrationTodo, ILogService? logger = null)
        {
            Brand = brand;
            _model = model;
            _integrationTodo = integrationTodo;
            _logger = logger;
        }

        public string Brand { get; }

        public IReadOnlyList<RobotModelInfo> EnumerateModels()
        {
            // The reason is rebuilt and logged on every enumeration, so each listing of vendor
            // models produces one warning per stub.
            var reason = $"{Brand} 机器人驱动尚未接入。TODO: {_integrationTodo}";
            _logger?.Warn($"[{Brand}] {reason}");
            return
            [
                new()
                {
                    Brand = Brand,
                    Model = _model,
                    DisplayName = $"{Brand} {_model}（尚未接入）",
                    DefaultMode = default,
                    IsAvailable = false,
                    UnavailableReason = reason,
                },
            ];
        }
    }
}
