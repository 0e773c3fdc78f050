/*
 * Runs as a single background agent that rebuilds active.json in the theme folder whenever the
 * state, layout, wallpaper or theme files change. Main either rebuilds once, signals a running
 * agent to stop, or becomes the one instance. As that instance it polls every five seconds to
 * attach file watchers to the theme folder and the wallpaper directory. Relevant watcher events
 * call Soon, which re-arms a 25 ms one-shot timer, so a burst of changes produces one Rebuild
 * under Gate. Rebuild resolves the theme with accent colours, which are taken from images and
 * cached per file, and writes only when the result's fingerprint differs from the last one
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Runtime.InteropServices;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Agent;

internal static partial class Program
{
    private static string _folder = "";
    /// <summary>
    /// Fingerprint of the last written result; it starts empty, so the first rebuild always writes.
    /// </summary>
    private static string _last = "";
    private static readonly object Gate = new object();
    /// <summary>
    /// Accent cache per image path, compared case-insensitively. A null result is cached too, so an
    /// image without accents is not re-read until its stamp changes.
    /// </summary>
    private static readonly Dictionary<string, (long Stamp, (string Hex, string Hex2)? Accents)> Seen =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One-shot settle timer, created without a due time and armed only by Soon.
    /// </summary>
    private static Timer _settle;
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    private static int Main(string[] args)
    {
        _folder = ThemeStore.Folder;
        // A single rebuild with no watchers and no instance mutex.
        if (args.Contains("--once"))
        {
            Rebuild();
            return 0;
        }

        // Named per-session event: a later `--stop` run sets it to release the running agent's
        // WaitOne below.
        using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\Bridge.Themes.Agent.Stop");
        if (args.Contains("--stop"))
        {
            stop.Set();
            return 0;
        }

        // The mutex is requested as initially owned; fresh is false when another agent already
        // holds it, so this process quits.
        using var mutex = new Mutex(true, @"Local\Bridge.Themes.Agent", out var fresh);
        if (!fresh)
        {
            return 0;
        }

        // Clears any stop signal still set, so WaitOne does not return at once.
        stop.Reset();
        try
        {
            using var self = Process.GetCurrentProcess();
            self.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
        }

        // Gate keeps overlapping timer callbacks from rebuilding at the same time; failures are
        // logged by exception type only, and memory is trimmed after every attempt.
        _settle = new Timer(_ =>
        {
            lock (Gate)
            {
                try
                {
                    Rebuild();
                }
                catch (Exception ex)
                {
                    Log("rebuild: " + ex.GetType().Name);
                }

                Trim();
            }
        });
        // The list doubles as the lock shared by Watch and each watcher's error handler.
        var watchers = new List<FileSystemWatcher>();
        // The timer fires at once and then every 5 s, so directories created later, or watchers
        // dropped after an error, are picked up again.
        using var retry = new Timer(_ =>
        {
            Watch(watchers);
        }, null, 0, 5000);
        Soon();
        // Blocks until the stop event is set, then disposes the watchers.
        stop.WaitOne();
        lock (watchers)
        {
            foreach (var watcher in watchers)
            {
                watcher.Dispose();
            }
        }

        return 0;
    }

    /// <summary>
    /// Adds a watcher for each root that exists and is not already watched, matching paths
    /// case-insensitively; each new watcher calls Soon so that changes made while the root was
    /// unwatched get rebuilt.
    /// </summary>
    private static void Watch(List<FileSystemWatcher> watchers)
    {
        var backdrops = Path.GetDirectoryName(ThemeStore.HomeWallpaper(_folder))!;
        var roots = new[] { _folder, backdrops };
        // Under the same lock as the error handler, which removes watchers on another thread.
        lock (watchers)
        {
            foreach (var dir in roots)
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                if (watchers.Any(w => string.Equals(w.Path, dir, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                try
                {
                    var watcher = new FileSystemWatcher(dir)
                    {
                        IncludeSubdirectories = dir == _folder,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                    };
                    FileSystemEventHandler touch = (_, e) =>
                    {
                        if (Matters(e.FullPath))
                        {
                            Soon();
                        }
                    };
                    watcher.Changed += touch;
                    watcher.Created += touch;
                    watcher.Deleted += touch;
                    // Both names are checked, so renaming a temp file onto state.json counts, and
                    // so does renaming a theme file away.
                    watcher.Renamed += (_, e) =>
                    {
                        if (Matters(e.FullPath) || Matters(e.OldFullPath))
                        {
                            Soon();
                        }
                    };
                    // Drops and disposes the failed watcher so the retry timer recreates it, and
                    // schedules a rebuild because events may have been lost.
                    watcher.Error += (_, _) =>
                    {
                        lock (watchers)
                        {
                            watchers.Remove(watcher);
                            watcher.Dispose();
                        }

                        Soon();
                    };
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                    Soon();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    Log("watch: " + ex.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Rejects any name ending in .tmp first. Otherwise it accepts state.json, layout.json,
    /// wallpaper.json or *.bridgetheme, ignoring case: "state.json.tmp" gives false and
    /// "Dark.BridgeTheme" gives true.
    /// </summary>
    private static bool Matters(string path)
    {
        var name = Path.GetFileName(path);
        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return name.Equals("state.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("layout.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("wallpaper.json", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".bridgetheme", StringComparison.OrdinalIgnoreCase);
    }

    private static void Soon()
    {
        // Each call pushes the deadline back to 25 ms, so events under 25 ms apart collapse into
        // one rebuild. In `--once` mode _settle is null and this does nothing.
        try { _settle?.Change(25, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private static void Rebuild()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        var state = ThemeStore.ReadState(_folder);
        // A missing theme resolves as an empty object.
        var theme = ThemeStore.ReadTheme(_folder, state.Theme)
            ?? JsonDocument.Parse("{}").RootElement;
        var resolved = ThemeStore.WithLayout(_folder, state, ThemeResolver.Resolve(theme, Accents(theme, state.Theme)));
        // Combines the theme id with the serialized tokens and apps and the skin; a null skin adds
        // nothing.
        var fingerprint = state.Theme + "\n" +
            JsonSerializer.Serialize(resolved.Tokens) +
            JsonSerializer.Serialize(resolved.Apps) +
            resolved.Skin?.ToJsonString();
        // Skips the write only when nothing changed and active.json still exists, so a deleted
        // output is written again.
        if (fingerprint == _last && File.Exists(Path.Combine(_folder, "active.json")))
        {
            return;
        }

        var revision = ThemeStore.WriteActive(_folder, resolved, state.Theme);
        // Updated only after the write returns; if WriteActive throws, the next rebuild tries
        // again.
        _last = fingerprint;
        Log($"active.json revision {revision}");
    }

    private static string Field(string key, JsonElement home)
    {
        // Returns null when the key is missing or not a string.
        return home.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>The accent colours a theme takes from its wallpaper or an image it names.</summary>
    private static (string Hex, string Hex2)? Accents(JsonElement theme, string id)
    {
        // A missing or malformed accentSource counts as "picked", which, like any unknown type,
        // ends in null.
        var source = theme.ValueKind == JsonValueKind.Object
            && theme.TryGetProperty("accentSource", out var s)
            && s.ValueKind == JsonValueKind.Object
            && s.TryGetProperty("type", out var type)
            && type.ValueKind == JsonValueKind.String
            ? type.GetString() : "picked";

        // Tries in order: both hex accents stored in the wallpaper JSON, then the image at its
        // path, which must be fully qualified, then the theme's own wallpaper.file.
        if (source == "wallpaper")
        {
            if (ThemeStore.Json(ThemeStore.HomeWallpaper(_folder)) is { } home)
            {
                if (ThemeColours.IsHex(Field("accent", home)) && ThemeColours.IsHex(Field("accent2", home)))
                    return (Field("accent", home)!, Field("accent2", home)!);
                var picked = Field("path", home);
                if (!string.IsNullOrEmpty(picked) && Path.IsPathFullyQualified(picked!) && From(picked!) is { } from)
                    return from;
            }
            if (Inside(theme, "wallpaper", "file") is { } named && From(named) is { } body)
                return body;
        }
        else if (source == "image" && theme.TryGetProperty("accentSource", out var src)
                 && src.TryGetProperty("file", out var fileName) && fileName.ValueKind == JsonValueKind.String
                 && Taken(id, fileName.GetString()) is { } kept && From(kept) is { } value)
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Reads theme[group][key] as a string and resolves it against the theme id read again from
    /// state.
    /// </summary>
    private static string Inside(JsonElement theme, string group, string key)
    {
        if (!theme.TryGetProperty(group, out var g) || g.ValueKind != JsonValueKind.Object
            || !g.TryGetProperty(key, out var file) || file.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return Taken(ThemeStore.ReadState(_folder).Theme, file.GetString());
    }

    /// <summary>
    /// Returns the cached accents while the file's stamp is unchanged; a missing or unreadable file
    /// gives null without caching.
    /// </summary>
    private static (string Hex, string Hex2)? From(string path)
    {
        long stamp;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            // Write time XOR length: a rewrite that changes either value normally gives a new
            // stamp.
            stamp = info.LastWriteTimeUtc.Ticks ^ info.Length;
        }
        catch
        {
            return null;
        }

        if (Seen.TryGetValue(path, out var hit) && hit.Stamp == stamp)
        {
            return hit.Accents;
        }

        var value = Picture.Accents(path);
        // The cache is emptied wholesale once it passes 64 entries, so it holds at most 65.
        if (Seen.Count > 64)
        {
            Seen.Clear();
        }

        Seen[path] = (stamp, value);
        return value;
    }

    private static void Trim()
    {
        // A forced, blocking, compacting full collection, followed by a request that the OS trim
        // the working set; any failure is ignored.
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        try
        {
            using var process = Process.GetCurrentProcess();
            SetProcessWorkingSetSize(process.Handle, -1, -1);
        }
        catch
        {
        }
    }

    private static void Log(string line)
    {
        try
        {
            var log = Path.Combine(_folder, "agent.log");
            // Deletes the log once it passes 64 KiB so that it starts over; I/O and access errors
            // are swallowed.
            if (File.Exists(log) && new FileInfo(log).Length > 65536)
            {
                File.Delete(log);
            }

            File.AppendAllText(log, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {line}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
