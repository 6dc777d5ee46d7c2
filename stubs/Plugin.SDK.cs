// Stand-in for the host SDK's plug-in contracts: runtime participants and settings pages.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK;

public enum RuntimeCriticality
{
    Critical,
    NonCritical,
}

public sealed record RuntimeParticipantDescriptor(
    string Id,
    string Name,
    RuntimeCriticality Criticality,
    IReadOnlyList<string> DependsOn);

/// <summary>
/// Run by the host: InitializeAsync and StartAsync when its runtime starts, OnApplicationReadyAsync
/// once everything has started, StopAsync at shutdown.
/// </summary>
public interface IBravaniaRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}

public sealed class SettingViewDef
{
    public string SettingId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public string SectionId { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public int Order { get; init; }
    public OperationMode MinOperationMode { get; init; }
}

/// <summary>
/// A settings page as the host lists it: its definition and the factory of its view.
/// </summary>
public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> CreateView);

public static class SettingViewServiceCollectionExtensions
{
    public static IServiceCollection RegisterSettingView(
        this IServiceCollection services,
        SettingViewDef definition,
        Func<IServiceProvider, object> viewFactory)
        => services.AddSingleton(new SettingViewRegistration(definition, viewFactory));
}
