using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Kit.Packages;

/// <summary>The installed packages: one folder each under the Bridge data folder's packages/.</summary>
public static class PackageList
{
    /// <summary>
    /// Bridge's data folder. LocalApplicationData follows XDG_DATA_HOME where there is one, so a
    /// run can be pointed at a folder of its own.
    /// </summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Bridge");

    public static string Folder => Path.Combine(DataFolder, "packages");

    /// <summary>Every package folder, usable or not; the folder's name is the package's id.</summary>
    public static List<Package> All() =>
        Directory.Exists(Folder) ? Directory.EnumerateDirectories(Folder).Select(d => new Package(d)).ToList() : [];

    /// <summary>The installed package with this id, or null.</summary>
    public static Package Find(string id) => All().FirstOrDefault(p => p.Id == id);
}

public sealed class Package
{
    public Package(string folder)
    {
        Id = Path.GetFileName(folder);
        // A manifest that is missing or doesn't read leaves the package unusable.
        try { Manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")), Rpc.Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public string Id { get; }

    public Manifest Manifest { get; }

    public bool Usable => Manifest is not null;
}

/// <summary>A package's manifest.json, as far as it is read.</summary>
public sealed class Manifest
{
    public string Name { get; set; }
    /// <summary>The package's window; null when it has none.</summary>
    public string Ui { get; set; }
    public Contributes Contributes { get; set; }
}

public sealed class Contributes
{
    public List<Variant> Variants { get; set; }
}

/// <summary>A way an app can be drawn, and the choices it offers.</summary>
public sealed class Variant
{
    public string Id { get; set; }
    public string Label { get; set; }
    public string About { get; set; }
    public List<Choice> Choices { get; set; } = [];
}

public sealed class Choice
{
    public string Id { get; set; }
    public string Label { get; set; }
}
