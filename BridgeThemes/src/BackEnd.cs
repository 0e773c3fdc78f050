using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Themes.Contracts;

namespace Bridge.Themes;

sealed partial class BackEnd : IBackEnd, IDisposable
{
    readonly string _folder;
    readonly HashSet<string> _presets;
    readonly IThemeStore _store;
    readonly PackageStore? _own;
    readonly SharedTheme.Watcher _watcher = new();

    public event Action<string, object?>? Notify;

    public BackEnd() : this(ThemeStore.Folder, null, PackageStore.For("bridge-themes"))
    {
        // The agent is only started when no dev folder is in use and the folder is owned by
        // "themes".
        if (ThemeStore.DevFolder is null && ThemeStore.Owner(ThemeStore.Folder) == "themes") EnsureAgent();
    }

    // `presetsDir` is null in the app, which looks by where the app is; the tests say where theirs are.
    internal BackEnd(string folder, string? presetsDir, PackageStore? own)
    {
        _folder = folder;
        _own = own;
        presetsDir ??= Path.Combine(AppContext.BaseDirectory, "presets");
        _presets = Library.Presets(presetsDir);
        _store = ThemeStore.DevFolder is not null && Environment.GetEnvironmentVariable("BRIDGE_THEME_STORE") == "here"
            ? new MockStore(folder, presetsDir) : new WebStore(folder);
        // A draft left showing is put back — see Library.StopShowing.
        try { if (Library.Showing(_folder)) Library.StopShowing(_folder); }
        // The files aren't writable, or something other than a file is in their place — the state carries on
        // for the window to draw.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("themes: " + e.Message); }
        // A theme that was tried and never answered for is put back once it's been waiting long enough.
        try { ThemeRecovery.RevertIfUnanswered(_folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("themes: " + e.Message); }
        _watcher.Changed += Changed;
    }

    /// <summary>Starts the agent if it isn't running. No mutex means no agent.</summary>
    static void EnsureAgent()
    {
        try
        {
            // If the mutex can be opened, an agent is already running. Only this handle is
            // disposed, and the mutex itself stays.
            if (Mutex.TryOpenExisting("Local\\Bridge.Themes.Agent", out var mutex))
            {
                mutex.Dispose();
                return;
            }

            var exe = Path.Combine(AppContext.BaseDirectory, "Bridge Themes Agent.exe");
            // No agent in this build.
            if (!File.Exists(exe)) return;
            // The using disposes only the Process object. The agent keeps running on its own.
            using var process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true });
            Log.Info("themes: the agent wasn't running, so it was started");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
            or UnauthorizedAccessException or IOException)
        {
            Log.Warn("themes: the agent couldn't be started: " + e.Message);
        }
    }

    /// <summary>The store item one of this app's own user themes was saved to, so saving it again makes a new version of the same one rather than another copy.</summary>
    (string AppId, string Key)? Published(string id)
    {
        var all = _own?.State("published");
        // Every part must be the right JSON kind, and the app id must match ThemeStore.Id.
        // Anything else counts as never published, so the next save makes a new item.
        if (all is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(id, out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("id", out var appElement) && appElement.ValueKind == JsonValueKind.String
            && p.TryGetProperty("key", out var keyElement) && keyElement.ValueKind == JsonValueKind.String
            && ThemeStore.Id.IsMatch(appElement.GetString()!)) return (appElement.GetString()!, keyElement.GetString()!);
        return null;
    }

    void Remember(string id, string appId, string key)
    {
        if (_own is null) return;
        // The stored map is copied into a writable node, and the whole map is written back. This
        // keeps entries for other themes.
        var all = _own.State("published") is { ValueKind: JsonValueKind.Object } o ? JsonNode.Parse(o.GetRawText())!.AsObject() : new JsonObject();
        all[id] = new JsonObject { ["id"] = appId, ["key"] = key };
        _own.SetState("published", JsonSerializer.SerializeToElement(all));
    }

    /// <summary>
    /// This runs from the watcher, so every error is logged and never thrown back into it.
    /// </summary>
    void Changed() { try { Notify?.Invoke(Methods.ThemesChanged, State()); } catch (Exception e) { Log.Warn("themes: " + e.Message); } }

    bool SetupDone { get => _own?.State("setup") is { ValueKind: JsonValueKind.True }; }

    internal ThemesState State()
    {
        // While it's trying a theme (see Library.Showing), the front end shows the theme being tried rather
        // than what's been saved.
        var saved = ThemeStore.ReadState(_folder);
        var showing = Library.Showing(_folder);
        var theme = saved.Theme;
        if (showing)
        {
            try
            {
                // The second line of draft-was.txt holds the theme being tried. With fewer than
                // two lines, or an unreadable file, the saved theme is shown.
                var lines = File.ReadAllText(Path.Combine(_folder, "draft-was.txt")).Split('\n');
                if (lines.Length > 1) theme = lines[1].Trim();
            }
            catch (IOException) { }
        }

        // Waiting is the time left, in whole seconds rounded up and never below 0. If Unanswered
        // were 30 seconds and 12.4 had passed, it shows 18.
        return new ThemesState
        {
            Owner = saved.Owner, Look = saved.Look, Theme = theme,
            LiveApply = saved.LiveApply, KeepLayout = saved.KeepLayout, SetupDone = SetupDone,
            Trying = showing,
            Waiting = ThemeRecovery.Waiting(_folder) is { } t
                ? Math.Max(0, Math.Ceiling((ThemeRecovery.Unanswered - (DateTime.UtcNow - t.At)).TotalSeconds)) : 0,
            // Wallpaper for bridge-home to fall back to — its own, or the bridge app's.
            Bridge = File.Exists(ThemeStore.HomeWallpaper(_folder)) || PackageList.Find("bridge") is not null,
            Themes = Library.Items(_folder, _presets),
            // Each usable app with an interface, with the variants it offers and the choices each one has.
            Apps = PackageList.All().Where(p => p.Usable && p.Manifest.Ui is not null && p.Id != "bridge-themes")
                .Select(p => new ThemeAppItem
                {
                    Id = p.Id, Name = p.Manifest.Name,
                    Follow = SharedTheme.Read(p.Id).Follow,
                    Variants = (p.Manifest.Contributes?.Variants ?? []).Select(v => new ThemeVariant
                    {
                        Id = v.Id, Label = v.Label, About = v.About,
                        Choices = v.Choices.Select(c => new ThemeVariantChoice { Id = c.Id, Label = c.Label }).ToList(),
                    }).ToList(),
                })
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>
    /// A missing parameter, a non-object, or one that deserialises to null all give the same plain
    /// message.
    /// </summary>
    static T Read<T>(JsonElement? param) where T : class
        => (param is { ValueKind: JsonValueKind.Object } o ? o.Deserialize<T>(Rpc.Json) : null)
            ?? throw new Plain("That couldn't be read. Try again.");

    void Owned()
    {
        if (ThemeStore.Owner(_folder) != "themes") throw new Plain("Bridge Themes isn't set up on this PC. Install it again to fix it.");
    }

    (ThemeResolver.Resolved Resolved, List<ThemeProblem> Problems) Work(JsonElement theme)
    {
        var resolved = ThemeResolver.Resolve(theme, null);
        // Problems are checked on the resolved tokens and skin, not the raw theme JSON.
        return (resolved, Readability.Check(resolved.Tokens, resolved.Skin));
    }

    public Task<object?> Call(string method, JsonElement? param) => Task.FromResult(Answer(method, param));

    public void Dispose()
    {
        // A preview still showing on close is put back. File errors are ignored so the watcher is
        // still disposed.
        try { if (Library.Showing(_folder)) Library.StopShowing(_folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _watcher.Dispose();
    }
}
