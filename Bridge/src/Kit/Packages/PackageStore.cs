using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bridge.Kit.Packages;

/// <summary>A package's own saved state: named values in a JSON file in the package's folder.</summary>
public sealed class PackageStore
{
    private readonly string _file;

    private PackageStore(string file) { _file = file; }

    public static PackageStore For(string id) => new(Path.Combine(PackageList.Folder, id, "state.json"));

    /// <summary>The value saved under the key, or null when there is none.</summary>
    public JsonElement? State(string key) => Read()[key] is { } value ? JsonSerializer.SerializeToElement(value) : null;

    public void SetState(string key, JsonElement value)
    {
        var all = Read();
        all[key] = JsonNode.Parse(value.GetRawText());
        Directory.CreateDirectory(Path.GetDirectoryName(_file));
        File.WriteAllText(_file, all.ToJsonString());
    }

    /// <summary>The whole file; one that is missing or doesn't read counts as empty.</summary>
    private JsonObject Read()
    {
        try { return JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new JsonObject(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new JsonObject(); }
    }
}
