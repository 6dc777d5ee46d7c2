// Stand-in for the host program: it registers the host's services in the container, loads a
// module, runs the registered runtime participants and lists the settings pages the modules
// registered. The WPF shell that would show those pages is not part of it.
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Robot;
using SDM.UI.Foundation.Localization;

namespace SDM.Host;

public sealed class PluginHost : IDisposable
{
    private readonly ServiceCollection _hostServices = [];
    private IReadOnlyList<IBravaniaRuntimeParticipant> _participants = [];

    /// <summary>
    /// The machine document is machine.json in the data folder. Without a robot service given, the
    /// host's simulated one drives the robots.
    /// </summary>
    public PluginHost(string dataFolder, ILogService? logger = null, IRobotService? robotService = null)
    {
        var document = new MachineDocumentFile(Path.Combine(dataFolder, "machine.json"));
        _hostServices.AddSingleton<ILogService>(logger ?? new ConsoleLogService());
        _hostServices.AddSingleton<IMachineDocument>(document);
        _hostServices.AddSingleton<IActiveMachineDefinition>(new ActiveMachineDefinitionSnapshot(document));
        _hostServices.AddSingleton<IStoragePathService>(new DataFolderPathService(dataFolder));
        _hostServices.AddSingleton<IJsonStore, JsonFileStore>();
        _hostServices.AddSingleton<ILocalizationService, LocalizationService>();
        if (robotService is null)
            _hostServices.AddSingleton<IRobotService>(provider => new SimulatedRobotService(provider.GetRequiredService<IRobotPointCatalog>()));
        else
            _hostServices.AddSingleton(robotService);
    }

    public ServiceCollectionContainer Container { get; } = new();

    public IEnumerable<SettingViewRegistration> SettingPages => Container.Services.GetServices<SettingViewRegistration>();

    public void Load(IModule module)
    {
        Container.Populate(_hostServices);
        module.RegisterTypes(Container);
        module.OnInitialized(Container);
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        _participants = Container.Services.GetServices<IBravaniaRuntimeParticipant>().ToList();
        foreach (var participant in _participants) await participant.InitializeAsync(ct);
        foreach (var participant in _participants) await participant.StartAsync(ct);
        foreach (var participant in _participants) await participant.OnApplicationReadyAsync(ct);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        foreach (var participant in _participants.Reverse()) await participant.StopAsync(ct);
    }

    public void Dispose() => Container.Dispose();
}
