using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;

namespace Bridge.Themes;

/// <summary>What the installer and the uninstaller run: seeding the theme library, and handing the look back on removal.</summary>
internal static class Setup
{
    /// <summary>
    /// The look a Bridge install on this machine left behind - theme.json's
    /// accents and the home wallpaper's settings. None means we start from scratch.
    /// </summary>
    /// <remarks>
    /// Returns the accent pair, whether the accent follows the wallpaper, and
    /// the wallpaper's glass setting (0-100, 50 if unset).
    /// </remarks>
    internal static (string Accent, string Accent2, bool Adapt, double Glass)? BridgesLook(string folder)
    {
        // theme.json is read from the folder's parent; trailing slashes are trimmed so the parent
        // is correct.
        var look = ThemeStore.Json(Path.Combine(Path.GetDirectoryName(folder.TrimEnd('\\', '/'))!, "theme.json"));
        if (look is not { } o || !ThemeColours.IsHex(String(o, "accent")) || !ThemeColours.IsHex(String(o, "accent2")))
            return null;          // they never had one: we start from scratch
        var home = ThemeStore.Json(ThemeStore.HomeWallpaper(folder));
        // The accent follows the wallpaper unless the home wallpaper explicitly sets dynamic to
        // false. A missing file also counts as adaptive.
        bool adapt = home is not { } wp || !wp.TryGetProperty("dynamic", out var d) || d.ValueKind != JsonValueKind.False;
        var glass = home is { } w2 && w2.TryGetProperty("glass", out var g) && g.ValueKind == JsonValueKind.Number
            ? Math.Clamp(g.GetDouble(), 0, 100) : 50;
        return (String(o, "accent")!, String(o, "accent2")!, adapt, glass);
    }

    /// <summary>
    /// The glass slider is a percentage and blur is pixels: 6px plus 0.12px
    /// per point, which puts 50 on 12px.
    /// </summary>
    internal static double BlurFor(double glass) => 6 + Math.Clamp(glass, 0, 100) * 0.12;

    /// <summary>Inverse of BlurFor, kept within 0-100.</summary>
    internal static double GlassFor(double blur) => Math.Clamp((blur - 6) / 0.12, 0, 100);

    private static JsonObject Theme(string id, string name, string description, string source, JsonObject semantic) => new()
    {
        ["$schema"] = "https://themes.example/schema/theme/1.json", ["schemaVersion"] = 1,
        ["meta"] = new JsonObject { ["id"] = id, ["name"] = name, ["author"] = "Bridge", ["version"] = "1.0.0", ["description"] = description },
        ["accentSource"] = new JsonObject { ["type"] = source },
        ["semantic"] = semantic,
    };

    /// <summary>Run by the installer once everything is in place.</summary>
    public static int Installed() => Installed(ThemeStore.Folder, AppContext.BaseDirectory.TrimEnd('\\'), AppInfoVersion());

    /// <summary>The app's version as major.minor.build.</summary>
    private static string AppInfoVersion() =>
        typeof(Setup).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "2.0.0";

    /// <summary>
    /// Creates the folders, seeds the built-in and shipped themes, imports
    /// Bridge's own look and takes over the look.
    /// </summary>
    internal static int Installed(string folder, string installPath, string version)
    {
        try
        {
            // The library, apps and cache folders must exist before any theme or state is written.
            foreach (var d in (string[])[folder, ThemeStore.Library(folder), Path.Combine(folder, "apps"), Path.Combine(folder, "cache")]) Directory.CreateDirectory(d);

            // A theme to fall back on.
            if (ThemeStore.ReadTheme(folder, "bridge-default") is null)
                ThemeStore.SaveTheme(folder, "bridge-default", Theme("bridge-default", "Bridge Default", "Bridge's own look: teal and deep purple, 16 px corners, Bridge glass", "picked", new()));
            // The presets shipped beside the app, each with its preview if there is one.
            var presets = Path.Combine(installPath, "presets");
            if (Directory.Exists(presets))
                foreach (var path in Directory.EnumerateFiles(presets, "*.json").Take(MaxPresets))
                {
                    var id = Path.GetFileNameWithoutExtension(path);
                    // Names that aren't valid theme ids and files over 1 MiB are skipped before
                    // parsing.
                    if (!ThemeStore.Id.IsMatch(id) || new FileInfo(path).Length > MaxFile) continue;
                    // Valid JSON that isn't an object is skipped silently; malformed JSON is
                    // logged and skipped. Either way its preview is not read.
                    try { if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject preset) continue; ThemeStore.SaveTheme(folder, id, preset); }
                    catch (JsonException) { Log.Warn("themes: the preset " + id + " isn't a theme"); continue; }
                    var pngPath = Path.ChangeExtension(path, ".png");
                    if (File.Exists(pngPath) && new FileInfo(pngPath).Length <= MaxPreview) Library.SetPreview(folder, id, File.ReadAllBytes(pngPath));
                }

            var bridge = BridgesLook(folder);
            if (bridge is { } b && ThemeStore.ReadTheme(folder, "my-bridge") is null)
                ThemeStore.SaveTheme(folder, "my-bridge", Theme("my-bridge", "My Bridge", "Imported from Bridge", b.Adapt ? "wallpaper" : "picked",
                    new() { ["accent.primary"] = b.Accent, ["accent.secondary"] = b.Accent2, ["glass.blur"] = Math.Round(BlurFor(b.Glass), 2) }));

            // Ownership is claimed before the selection is set.
            ThemeStore.SetOwner(folder, "themes", installPath, version);
            var prior = ThemeStore.ReadState(folder);
            // Unless there's already a valid selection to keep.
            if (prior.Revision <= 1 || ThemeStore.ReadTheme(folder, prior.Theme) is null)
                ThemeStore.Update(folder, s => s with { Look = "custom", Theme = bridge is null ? "bridge-default" : "my-bridge" });
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log.Error("themes: setting up", ex);
            return 1;
        }
    }

    /// <summary>At most this many shipped presets are read.</summary>
    private const int MaxPresets = 64;
    /// <summary>The largest preset and the largest preview that are read.</summary>
    private const int MaxFile = 1024 * 1024, MaxPreview = 4 * 1024 * 1024;

    /// <summary>The uninstall hook: stops the agent, then hands the look back.</summary>
    public static void Removed() => Removed(ThemeStore.Folder);

    internal static void Removed(string folder)
    {
        try
        {
            // The agent is first asked to stop itself, with a wait of up to 3 s.
            var run = Path.Combine(AppContext.BaseDirectory, "Bridge Themes Agent.exe");
            if (File.Exists(run))
                using (var p = Process.Start(new ProcessStartInfo(run, "--stop") { UseShellExecute = false, CreateNoWindow = true }))
                    p?.WaitForExit(3000);
            // Only processes running from this install's own agent file are waited on for up to 3
            // s more, then killed. Ones whose module can't be read are left alone.
            foreach (var p in Process.GetProcessesByName("Bridge Themes Agent"))
                using (p)
                    try { if (!string.Equals(p.MainModule?.FileName, run, StringComparison.OrdinalIgnoreCase)) continue; if (!p.WaitForExit(3000)) p.Kill(); }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn("themes: the agent couldn't be asked to stop: " + ex.Message);
        }

        var state = ThemeStore.ReadState(folder);
        // Without a prior Bridge look there is nothing to hand back to, so ownership is cleared
        // instead.
        if (BridgesLook(folder) is null)
        {
            ThemeStore.SetOwner(folder, "");
            return;
        }
        // On a custom theme, hand its accents and glass back to Bridge's home app.
        if (state.Look == "custom" && ThemeStore.Json(Path.Combine(folder, "active.json")) is { } a && a.TryGetProperty("tokens", out var t) && t.ValueKind == JsonValueKind.Object)
        {
            // Blur may carry a "px" suffix. If it is missing or unparsable it defaults to 12 px,
            // which maps to glass 50.
            double blur = String(t, "glass.blur")?.Replace("px", "") is { } bs && double.TryParse(bs, NumberStyles.Float, CultureInfo.InvariantCulture, out var bv) ? bv : 12;
            if (ThemeColours.IsHex(String(t, "accent.primary")) && ThemeColours.IsHex(String(t, "accent.secondary")))
            {
                // Blur is converted back to the 0–100 glass scale and rounded to a whole number.
                var h = new JsonObject { ["accent"] = String(t, "accent.primary"), ["accent2"] = String(t, "accent.secondary"), ["glass"] = Math.Round(GlassFor(blur)) };
                // The handover file sits beside the home wallpaper file; its folder is created in
                // case it is absent.
                var handover = Path.Combine(Path.GetDirectoryName(ThemeStore.HomeWallpaper(folder))!, "handover.json");
                Directory.CreateDirectory(Path.GetDirectoryName(handover)!);
                ThemeStore.Write(handover, h.ToJsonString());
            }
        }
        // Ownership returns to home whether or not a handover was written.
        ThemeStore.SetOwner(folder, "home");
    }

    /// <summary>A string property of the object, or null.</summary>
    internal static string? String(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
