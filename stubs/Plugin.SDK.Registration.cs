// Stand-in for the host SDK's registration helpers: attributes that mark how a class is registered,
// and aliases that hand out the one instance registered for the implementation.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK.Registration;

[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SingletonAttribute<TService> : Attribute
{
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class NamedAttribute<TService> : Attribute
{
    public NamedAttribute(string key) => Key = key;

    public string Key { get; }
}

public static class ServiceAliasExtensions
{
    public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
        => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());

    public static IServiceCollection AddKeyedSingletonAlias<TService, TImplementation>(this IServiceCollection services, object key)
        where TService : class
        where TImplementation : class, TService
        => services.AddKeyedSingleton<TService>(key, (provider, _) => provider.GetRequiredService<TImplementation>());
}
