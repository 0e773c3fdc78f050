using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;

namespace Bridge.Kit.Theming;

/// <summary>
/// The themes folder and its files: the library of theme packages, the saved state, the layout in
/// use and active.json, which is what the shell draws.
/// </summary>
internal static class ThemeStore
{
    /// <summary>A theme id: lower-case letters and digits with inner hyphens, at most 62 characters.</summary>
    public static readonly Regex Id = new(@"^[a-z0-9](?:[a-z0-9-]{0,60}[a-z0-9])?\z", RegexOptions.CultureInvariant);

    /// <summary>The folder BRIDGE_THEME_DEV names, or null: a developer's own themes folder.</summary>
    public static string DevFolder => Environment.GetEnvironmentVariable("BRIDGE_THEME_DEV") is { Length: > 0 } dev ? dev : null;

    public static string Folder => DevFolder ?? Path.Combine(PackageList.DataFolder, "themes");

    public static string Library(string folder) => Path.Combine(folder, "library");

    /// <summary>A theme's package: a zip of theme.json, preview.png, wallpaper/* and fonts/*.</summary>
    public static string ThemeFile(string folder, string id) => Path.Combine(Library(folder), id + ".bridgetheme");

    /// <summary>The home app's wallpaper settings, in the Bridge data folder beside the themes folder.</summary>
    public static string HomeWallpaper(string folder) =>
        Path.Combine(Path.GetDirectoryName(folder.TrimEnd('\\', '/')), "home", "wallpaper.json");

    /// <summary>The saved state; Revision counts the writes.</summary>
    public sealed record State
    {
        public string Owner { get; init; } = "";
        /// <summary>"dynamic", "static" or "custom".</summary>
        public string Look { get; init; } = "custom";
        public string Theme { get; init; } = "bridge-default";
        public bool LiveApply { get; init; }
        public bool KeepLayout { get; init; }
        public long Revision { get; init; }
        /// <summary>Where, and which version, the owner was installed from.</summary>
        public string InstallPath { get; init; }
        public string Version { get; init; }
    }

    /// <summary>A theme's theme.json; null when it's missing, unreadable, over 1 MB or not an object.</summary>
    public static JsonElement? ReadTheme(string folder, string id)
    {
        if (id is null || !Id.IsMatch(id)) return null;
        try
        {
            using var zip = ZipFile.OpenRead(ThemeFile(folder, id));
            var entry = zip.GetEntry("theme.json");
            if (entry is null || entry.Length > 1024 * 1024) return null;
            using var stream = entry.Open();
            using var doc = JsonDocument.Parse(stream);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes theme.json into the theme's package, making the package if needed and keeping its other entries.</summary>
    public static void SaveTheme(string folder, string id, JsonNode theme)
    {
        var path = ThemeFile(folder, id);
        Directory.CreateDirectory(Library(folder));
        // Built beside the package and moved over it whole.
        var temp = path + "." + Environment.ProcessId + ".tmp";
        if (File.Exists(path)) File.Copy(path, temp, true);
        else if (File.Exists(temp)) File.Delete(temp);
        using (var package = ZipFile.Open(temp, ZipArchiveMode.Update))
        {
            package.GetEntry("theme.json")?.Delete();
            using var writer = new StreamWriter(package.CreateEntry("theme.json").Open(), new UTF8Encoding(false));
            writer.Write(theme.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        File.Move(temp, path, true);
    }

    /// <summary>A JSON file's content; null when it's missing or isn't JSON.</summary>
    public static JsonElement? Json(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes a file whole: a temp file beside it is moved over it.</summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
    }

    /// <summary>Copies a stream; false when the source holds more than max bytes.</summary>
    public static bool CopyAtMost(Stream from, Stream to, long max)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            if ((total += read) > max) return false;
            to.Write(buffer, 0, read);
        }
        return true;
    }

    private static string StateFile(string folder) => Path.Combine(folder, "state.json");

    /// <summary>The saved state; a missing or unreadable file reads as the defaults.</summary>
    public static State ReadState(string folder)
    {
        try
        {
            if (Json(StateFile(folder)) is { ValueKind: JsonValueKind.Object } o) return o.Deserialize<State>(Rpc.Json) ?? new State();
        }
        catch (JsonException) { }
        return new State();
    }

    /// <summary>Saves the changed state with the revision one higher; a change that changes nothing isn't written.</summary>
    public static (State State, bool Followed) Update(string folder, Func<State, State> change)
    {
        var was = ReadState(folder);
        var now = change(was) with { Revision = was.Revision };
        if (now == was) return (was, false);
        now = now with { Revision = was.Revision + 1 };
        Write(StateFile(folder), JsonSerializer.Serialize(now, Rpc.Json));
        return (now, true);
    }

    public static string Owner(string folder) => ReadState(folder).Owner;

    /// <summary>Records which app owns the look, and where and which version installed it.</summary>
    public static void SetOwner(string folder, string owner, string installPath = null, string version = null) =>
        Update(folder, s => s with { Owner = owner, InstallPath = installPath ?? s.InstallPath, Version = version ?? s.Version });

    private static string LayoutFile(string folder) => Path.Combine(folder, "layout.json");

    /// <summary>The layout in use, from layout.json; null when there is none.</summary>
    public static JsonNode Layout(string folder) =>
        Json(LayoutFile(folder)) is { ValueKind: JsonValueKind.Object } o ? JsonNode.Parse(o.GetRawText()) : null;

    /// <summary>Puts a layout in use; null removes it.</summary>
    public static void SetLayout(string folder, JsonNode layout)
    {
        if (layout is not null) Write(LayoutFile(folder), layout.ToJsonString());
        else if (File.Exists(LayoutFile(folder))) File.Delete(LayoutFile(folder));
    }

    /// <summary>The resolved theme with the layout in use as its skin's layout, unless the state keeps the layout.</summary>
    public static ThemeResolver.Resolved WithLayout(string folder, State state, ThemeResolver.Resolved resolved)
    {
        if (state.KeepLayout || Layout(folder) is not JsonObject layout) return resolved;
        // Cleaned as a theme's own layout is, through the skin.
        var cleaned = ThemeSkin.From(JsonSerializer.SerializeToElement(new JsonObject { ["layout"] = layout }))?["layout"];
        if (cleaned is null) return resolved;
        var skin = resolved.Skin?.DeepClone().AsObject() ?? new JsonObject();
        skin["layout"] = cleaned.DeepClone();
        return resolved with { Skin = skin };
    }

    /// <summary>Writes active.json, what the shell draws; returns its revision, one more than the last.</summary>
    public static long WriteActive(string folder, ThemeResolver.Resolved resolved, string themeId)
    {
        var path = Path.Combine(folder, "active.json");
        var revision = (Json(path) is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("revision", out var r)
            && r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out var last) ? last : 0) + 1;
        Write(path, new JsonObject
        {
            ["revision"] = revision,
            ["theme"] = themeId,
            ["tokens"] = JsonSerializer.SerializeToNode(resolved.Tokens),
            ["apps"] = JsonSerializer.SerializeToNode(resolved.Apps),
            ["skin"] = resolved.Skin?.DeepClone(),
        }.ToJsonString());
        return revision;
    }
}
