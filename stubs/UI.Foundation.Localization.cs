// Stand-in for the host SDK's localization: the service that takes each plug-in's resources, and
// the lookup that falls back to the given text when no translation is loaded.
using System.Reflection;

namespace SDM.UI.Foundation.Localization;

public interface ILocalizationService
{
    void RegisterResourceProviders(string prefix, Assembly assembly);
}

public static class Loc
{
    public static string T(string key, string fallback) => fallback;
}
