using System.Text.Json;

namespace Bridge.Kit.Theming;

/// <summary>An app's shared-theme record, apps/&lt;app id&gt;.json in the themes folder.</summary>
internal sealed class SharedTheme
{
    /// <summary>The theme's variables the app follows; empty when it follows none.</summary>
    public Dictionary<string, string> Follow { get; } = new(StringComparer.Ordinal);

    public static SharedTheme Read(string appId)
    {
        var record = new SharedTheme();
        if (ThemeStore.Json(Path.Combine(ThemeStore.Folder, "apps", appId + ".json")) is { ValueKind: JsonValueKind.Object } o
            && o.TryGetProperty("follow", out var follow) && follow.ValueKind == JsonValueKind.Object)
            foreach (var v in follow.EnumerateObject().Where(v => v.Value.ValueKind == JsonValueKind.String))
                record.Follow[v.Name] = v.Value.GetString();
        return record;
    }

    /// <summary>
    /// Watches the themes folder's theme files and raises Changed once a burst of changes has
    /// settled. A folder that isn't there yet isn't watched.
    /// </summary>
    public sealed class Watcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly Timer _settle;

        public event Action Changed;

        public Watcher()
        {
            _settle = new Timer(_ => Changed?.Invoke());
            if (!Directory.Exists(ThemeStore.Folder)) return;
            _watcher = new FileSystemWatcher(ThemeStore.Folder) { IncludeSubdirectories = true };
            FileSystemEventHandler touch = (_, e) => { if (Matters(e.FullPath)) Soon(); };
            _watcher.Changed += touch;
            _watcher.Created += touch;
            _watcher.Deleted += touch;
            _watcher.Renamed += (_, e) => { if (Matters(e.FullPath) || Matters(e.OldFullPath)) Soon(); };
            _watcher.EnableRaisingEvents = true;
        }

        private static bool Matters(string path)
        {
            var name = Path.GetFileName(path);
            var folder = Path.GetFileName(Path.GetDirectoryName(path));
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;
            return name is "state.json" or "active.json" or "layout.json"
                || (folder == "library" && name.EndsWith(".bridgetheme", StringComparison.OrdinalIgnoreCase))
                || (folder == "apps" && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Each change pushes the one deadline back, so a burst gives one Changed.</summary>
        private void Soon()
        {
            try { _settle.Change(100, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _settle.Dispose();
        }
    }
}
