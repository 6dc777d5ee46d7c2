// Stand-in for the host SDK's core abstractions (logging, storage paths, JSON storage); the host's
// implementations of them are in Host/.
namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public interface IStoragePathService
{
    /// <summary>
    /// The path of the given segments under the host's data folder.
    /// </summary>
    string GetDataPath(params string[] segments);
}

public interface IJsonStore
{
    /// <summary>
    /// Writes the value so that readers see either the old file or the whole new one.
    /// </summary>
    void WriteAtomic<T>(string path, T value);

    /// <summary>
    /// The stored value, or the default when the file is missing or not valid JSON.
    /// </summary>
    T? ReadOrDefault<T>(string path);
}
