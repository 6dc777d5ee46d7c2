// Stand-in for the host SDK's machine configuration: the machine document, an edit of it, and the
// definition as it was active when the host started. The host's file-backed implementations are in
// Host/MachineDocumentFile.cs.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SDM.Machine.Configuration;

/// <summary>
/// Named sections, each held as JSON, so every GetSection hands back an independent copy.
/// </summary>
public sealed class MachineDefinition
{
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly JsonObject _sections;

    private MachineDefinition(JsonObject sections) => _sections = sections;

    public static MachineDefinition FromJson(string? json)
        => new(string.IsNullOrWhiteSpace(json) ? [] : JsonNode.Parse(json)!.AsObject());

    public string ToJson() => _sections.ToJsonString(JsonOptions);

    /// <summary>
    /// A copy of the section, or a new empty value when the document has none.
    /// </summary>
    public T GetSection<T>(string name) where T : new()
        => _sections[name] is { } node ? node.Deserialize<T>(JsonOptions) ?? new T() : new T();

    public void SetSection<T>(string name, T value) => _sections[name] = JsonSerializer.SerializeToNode(value, JsonOptions);
}

/// <summary>
/// The definition being edited and the document state it was read from.
/// </summary>
public sealed record MachineDefinitionEdit(MachineDefinition Definition, string Baseline);

public interface IMachineDocument
{
    string Path { get; }

    MachineDefinitionEdit BeginEdit();

    /// <summary>
    /// Writes the edit and returns the new baseline; refuses when the document changed since the
    /// edit's baseline.
    /// </summary>
    string Save(MachineDefinitionEdit edit);
}

public interface IActiveMachineDefinition
{
    MachineDefinition Capture();
}
