// Stand-in for the host's machine document: one JSON file of named sections (machine.json in the
// data folder). A missing file is an empty document.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SDM.Machine.Configuration;

namespace SDM.Host;

public sealed class MachineDocumentFile : IMachineDocument
{
    private readonly object _gate = new();

    public MachineDocumentFile(string path) => Path = System.IO.Path.GetFullPath(path);

    public string Path { get; }

    public MachineDefinitionEdit BeginEdit()
    {
        lock (_gate)
        {
            var text = Read();
            return new MachineDefinitionEdit(MachineDefinition.FromJson(text), BaselineOf(text));
        }
    }

    public string Save(MachineDefinitionEdit edit)
    {
        lock (_gate)
        {
            if (BaselineOf(Read()) != edit.Baseline)
                throw new IOException($"机器配置文件已被其他写入者修改：{Path}");
            var text = edit.Definition.ToJson();
            JsonFileStore.WriteAllTextAtomic(Path, text);
            return BaselineOf(text);
        }
    }

    internal string? Read() => File.Exists(Path) ? File.ReadAllText(Path) : null;

    private static string BaselineOf(string? text)
        => text is null ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>
/// Stand-in for the host's active machine definition: the document as it stood when the host
/// started; every Capture is a fresh copy of that.
/// </summary>
public sealed class ActiveMachineDefinitionSnapshot : IActiveMachineDefinition
{
    private readonly string? _json;

    public ActiveMachineDefinitionSnapshot(MachineDocumentFile document) => _json = document.Read();

    public MachineDefinition Capture() => MachineDefinition.FromJson(_json);
}
