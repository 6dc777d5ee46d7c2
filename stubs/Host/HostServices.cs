// Stand-ins for the host program's own services: its console logger, its localization registry, and
// its storage under one data folder (paths and JSON files).
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;

namespace SDM.Host;

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
        => Write("ERROR", exception is null ? message : $"{message}: {exception}");

    private static void Write(string level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
}

public sealed class LocalizationService : ILocalizationService
{
    private readonly Dictionary<string, Assembly> _resourceProviders = [];

    public IReadOnlyDictionary<string, Assembly> ResourceProviders => _resourceProviders;

    public void RegisterResourceProviders(string prefix, Assembly assembly) => _resourceProviders[prefix] = assembly;
}

public sealed class DataFolderPathService : IStoragePathService
{
    private readonly string _dataFolder;

    public DataFolderPathService(string dataFolder) => _dataFolder = Path.GetFullPath(dataFolder);

    public string GetDataPath(params string[] segments) => Path.Combine([_dataFolder, .. segments]);
}

public sealed class JsonFileStore : IJsonStore
{
    /// <summary>
    /// Reading fills the collections a model creates itself, so they keep their comparers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    public void WriteAtomic<T>(string path, T value) => WriteAllTextAtomic(path, JsonSerializer.Serialize(value, Options));

    public T? ReadOrDefault<T>(string path)
    {
        if (!File.Exists(path)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Writes a temporary file beside the target, then moves it over the target.
    /// </summary>
    internal static void WriteAllTextAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
