/*
 * Prism module that collects its registrations in a ServiceCollection, hands them to the
 * container, and registers this assembly's localization resources once the module is initialized.
 * The driver factory, configuration store, profile service and point catalog are singletons with
 * interface aliases, and the factory also has a "Virtual" keyed alias; the view model is transient
 * and backs an administrator-level settings page.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Device.VirtualIndustrialRobot.Drivers;
using Plugin.Device.VirtualIndustrialRobot.Services;
using Plugin.Device.VirtualIndustrialRobot.ViewModels;
using Plugin.Device.VirtualIndustrialRobot.Views;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;
using SDM.UI.Foundation.Localization;
using SDM.Equipment.Operation;

namespace Plugin.Device.VirtualIndustrialRobot;

/// <summary>
/// 机器人插件模块
/// 注册机器人核心服务和插件内部实现类
/// </summary>
[AutoRegister]
public class VirtualIndustrialRobotModule : IModule
{
    /// <summary>
    /// 插件标识
    /// </summary>
    public const string PluginId = "Plugin.Device.VirtualIndustrialRobot";
    #region IModule 生命周期

    /// <summary>
    /// Prism calls RegisterTypes before this method, so the localization service can be resolved
    /// here.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var localization = containerProvider.Resolve<ILocalizationService>();
        localization.RegisterResourceProviders("VirtualRobot", typeof(VirtualIndustrialRobotModule).Assembly);
    }
    #endregion

    #region 服务注册

    /// <summary>
    /// 注册插件服务
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations reach the Prism container only through the Populate call at the end, so
        // anything added to this collection after that call would be lost.
        var services = new ServiceCollection();
        services.AddSingleton<VirtualRobotDriverFactory>();
        services.AddSingletonAlias<IRobotDriverFactory, VirtualRobotDriverFactory>();
        services.AddKeyedSingletonAlias<IRobotDriverFactory, VirtualRobotDriverFactory>("Virtual");

        // The runtime participant takes this store as a concrete type, so it needs no interface
        // alias.
        services.AddSingleton<RobotConfigurationStore>();
        services.AddSingleton<RobotConnectionProfileService>();
        services.AddSingletonAlias<IRobotConnectionProfile, RobotConnectionProfileService>();
        services.AddSingleton<RobotPointCatalog>();
        services.AddSingletonAlias<IRobotPointCatalog, RobotPointCatalog>();

        ConfigureManual(services);

        ((IContainerExtension)containerRegistry).Populate(services);
    }
    #endregion

    /// <summary>
    /// The view model factory resolves the catalog, profile, driver factories and log service with
    /// GetRequiredService, which throws if one is missing, and the robot service, event aggregator
    /// and dialog service with GetService, which yields null instead. Because the view model is
    /// transient, each RobotManagerView gets its own view model.
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        // 运行时参与者（适配器）
        services.AddSingleton<VirtualIndustrialRobotRuntimeParticipant>();
        // The participant casts its IRobotConnectionProfile to RobotConnectionProfileService,
        // which matches the alias registered in RegisterTypes.
        services.AddSingletonAlias<IBravaniaRuntimeParticipant, VirtualIndustrialRobotRuntimeParticipant>();

        UnavailableVendorRobotFactory.Register(services);

        // ViewModel
        services.AddTransient<RobotManagerViewModel>(ctx =>
            new RobotManagerViewModel(
                ctx.GetRequiredService<IRobotPointCatalog>(),
                ctx.GetRequiredService<IRobotConnectionProfile>(),
                ctx.GetRequiredService<IEnumerable<IRobotDriverFactory>>(),
                ctx.GetRequiredService<ILogService>(),
                ctx.GetService<IRobotService>(),
                ctx.GetService<Prism.Events.IEventAggregator>(),
                ctx.GetService<Prism.Dialogs.IDialogService>()));

        // 设置页面
        services.RegisterSettingView(
            new SettingViewDef
            {
                SettingId = "VirtualIndustrialRobot.Manager",
                SettingName = "机器人管理",
                SectionId = "Device",
                Icon = "Robot",
                Order = 20,
                MinOperationMode = OperationMode.Administrator
            },
            ctx => new RobotManagerView(ctx.GetRequiredService<RobotManagerViewModel>()));
    }
}
