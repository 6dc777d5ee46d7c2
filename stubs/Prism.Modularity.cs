// Stand-in for Prism's module contract (Prism.Modularity), which no registry here serves.
using Prism.Ioc;

namespace Prism.Modularity;

public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
