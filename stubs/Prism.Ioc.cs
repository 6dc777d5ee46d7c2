// Stand-in for Prism's container abstractions (Prism.Ioc), which no registry here serves. The
// container hands its registrations on to Microsoft.Extensions.DependencyInjection, which does the
// real resolving, keyed services included.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerProvider
{
    T Resolve<T>() where T : notnull;
}

public interface IContainerRegistry
{
}

public interface IContainerExtension : IContainerRegistry, IContainerProvider
{
    /// <summary>
    /// Copies the registrations in; the first resolve closes the container to further ones.
    /// </summary>
    void Populate(IServiceCollection services);
}

public sealed class ServiceCollectionContainer : IContainerExtension, IDisposable
{
    private readonly IServiceCollection _registrations = new ServiceCollection();
    private ServiceProvider? _provider;

    public IServiceProvider Services => _provider ??= _registrations.BuildServiceProvider();

    public void Populate(IServiceCollection services)
    {
        if (_provider != null)
            throw new InvalidOperationException("容器已开始解析，不能再注册服务。");
        foreach (var descriptor in services) _registrations.Add(descriptor);
    }

    public T Resolve<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose() => _provider?.Dispose();
}
