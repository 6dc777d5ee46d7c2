/*
 * Loads the plug-in module into a host over an empty temporary data folder and checks what loading
 * alone registers, before any runtime start: one settings page for administrators, the plug-in's
 * assembly as the localization provider under "VirtualRobot", the driver factories and the models
 * they report, and that each singleton resolves to one instance whether asked for by its own type,
 * an interface or a key. Warnings are captured by a recording log so the test can count them.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Device.VirtualIndustrialRobot.Drivers;
using Plugin.Device.VirtualIndustrialRobot.Services;
using SDM.Equipment.Operation;
using SDM.Host;
using SDM.Plugin.SDK.Robot;
using SDM.UI.Foundation.Localization;
using Xunit;

namespace Plugin.Device.VirtualIndustrialRobot.Tests;

public class ModuleLoadingTests
{
    [Fact]
    public void LoadingRegistersSettingsPageResourcesDriverFactoriesAndSingletons()
    {
        using var folder = new TempDataFolder();
        var log = new RecordingLog();
        using var host = TestHost.Load(folder.Path, log);

        var page = Assert.Single(host.SettingPages);
        Assert.Equal("VirtualIndustrialRobot.Manager", page.Definition.SettingId);
        Assert.Equal(OperationMode.Administrator, page.Definition.MinOperationMode);

        var localization = (LocalizationService)host.Container.Resolve<ILocalizationService>();
        Assert.Same(typeof(VirtualIndustrialRobotModule).Assembly, localization.ResourceProviders["VirtualRobot"]);

        var factories = host.Container.Resolve<IEnumerable<IRobotDriverFactory>>().ToList();
        var models = factories.SelectMany(factory => factory.EnumerateModels()).ToList();
        // Available models come back in factory order: the two Webots models, then the simulation
        // model.
        Assert.Equal(["Webots6Axis", "WebotsXyzr", "Simulation"], models.Where(m => m.IsAvailable).Select(m => m.Model));
        var unavailable = models.Where(m => !m.IsAvailable).ToList();
        // The three brands that are not yet wired in still appear as models, marked unavailable,
        // in this order.
        Assert.Equal(["ABB", "KUKA", "UR"], unavailable.Select(m => m.Brand));
        Assert.All(unavailable, m => Assert.Contains("尚未接入", m.UnavailableReason));
        // Each unavailable model logs one warning whose first word is its brand in brackets.
        Assert.Equal(["[ABB]", "[KUKA]", "[UR]"], log.Warnings.Select(w => w.Split(' ')[0]));
        // A second enumeration is made only to count warnings: the total doubles from 3 to 6, so
        // every call to EnumerateModels logs again instead of warning once.
        _ = factories.SelectMany(factory => factory.EnumerateModels()).ToList();
        Assert.Equal(6, log.Warnings.Count);

        var services = host.Container.Services;
        var virtualFactory = services.GetRequiredService<VirtualRobotDriverFactory>();
        // The keyed "Virtual" registration is an alias for the concrete factory, so both give the
        // same object.
        Assert.Same(virtualFactory, services.GetRequiredKeyedService<IRobotDriverFactory>("Virtual"));
        Assert.Same(virtualFactory, factories.Single(factory => factory.Brand == "Virtual"));
        // The interfaces resolve to the same instances as the concrete classes, so the catalog and
        // the profile service share their state with anyone holding the concrete type.
        Assert.Same(services.GetRequiredService<RobotPointCatalog>(), host.Container.Resolve<IRobotPointCatalog>());
        Assert.Same(services.GetRequiredService<RobotConnectionProfileService>(), host.Container.Resolve<IRobotConnectionProfile>());
    }
}
