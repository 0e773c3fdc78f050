using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bridge.Kit.Theming;

/// <summary>
/// The safety net under a theme change: the previous look, theme and layout are recorded before
/// the change and restored when the change is not confirmed in time.
/// </summary>
internal static class ThemeRecovery
{
    /// <summary>
    /// The confirmation window; RevertIfUnanswered adds three seconds of grace on top.
    /// </summary>
    public static readonly TimeSpan Unanswered = TimeSpan.FromSeconds(15);

    public sealed record Pending(string Look, string Theme, JsonNode Layout, DateTime At);

    private static string Was(string folder) => Path.Combine(folder, "applied-was.json");

    /// <summary>Clears the pending record and the live draft, and returns to the default theme.</summary>
    public static void Reset(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var path in new[] { Was(folder), Path.Combine(folder, "draft-was.txt"), ThemeStore.ThemeFile(folder, "live-draft") })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        ThemeStore.SetLayout(folder, null);
        // The active theme is rewritten only when the state update reports it was followed.
        if (ThemeStore.Update(folder, static s => s with { Theme = "bridge-default" }).Followed)
        {
            ThemeStore.WriteActive(folder, ThemeResolver.Resolve(JsonDocument.Parse("{}").RootElement), "bridge-default");
        }
    }

    /// <summary>Remember the look, theme and layout before a change. Kept if one is already recorded.</summary>
    public static void Remember(string folder)
    {
        // An existing record wins so that repeated changes before confirmation still restore the
        // look from before the first one.
        if (File.Exists(Was(folder)))
        {
            return;
        }
        var state = ThemeStore.ReadState(folder);
        var memory = new JsonObject
        {
            ["look"] = state.Look,
            ["theme"] = state.Theme,
            ["layout"] = ThemeStore.Layout(folder),
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        Directory.CreateDirectory(folder);
        ThemeStore.Write(Was(folder), memory.ToJsonString());
    }

    /// <summary>The recorded state, or null when nothing is pending.</summary>
    public static Pending Waiting(string folder)
    {
        // A missing or unreadable record, or one that is not a JSON object, means nothing is
        // pending.
        if (ThemeStore.Json(Was(folder)) is not { ValueKind: JsonValueKind.Object } root)
        {
            return null;
        }
        string S(string p, string fallback) =>
            root.TryGetProperty(p, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : fallback;
        var look = S("look", "custom");
        // Unknown looks fall back to "custom" and malformed theme ids to "bridge-default", so a
        // tampered record cannot restore arbitrary values.
        if (look is not ("dynamic" or "static" or "custom"))
        {
            look = "custom";
        }
        var theme = S("theme", "bridge-default");
        if (!ThemeStore.Id.IsMatch(theme))
        {
            theme = "bridge-default";
        }
        // A missing or non-integer time reads as the epoch, which makes the record count as long
        // overdue.
        var at = root.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out var ms) ? ms : 0L;
        var layout = root.TryGetProperty("layout", out var l) && l.ValueKind == JsonValueKind.Object ? JsonNode.Parse(l.GetRawText()) : null;
        return new Pending(look, theme, layout, DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime);
    }

    /// <summary>The record is removed; what was chosen stays.</summary>
    public static void Keep(string folder)
    {
        try
        {
            if (File.Exists(Was(folder)))
            {
                File.Delete(Was(folder));
            }
        }
        catch (IOException) { }
    }

    /// <summary>Restore the recorded look, theme and layout, then drop the record.</summary>
    public static bool Revert(string folder)
    {
        var was = Waiting(folder);
        if (was is null)
        {
            return false;
        }
        // A recorded theme that can no longer be read is replaced by the default rather than
        // restored as a dangling id.
        var theme = ThemeStore.ReadTheme(folder, was.Theme) is not null ? was.Theme : "bridge-default";
        ThemeStore.SetLayout(folder, was.Layout);
        // Layout is restored before the state so the state change sees the old layout.
        ThemeStore.Update(folder, s => s with { Look = was.Look, Theme = theme });
        Keep(folder);
        return true;
    }

    /// <summary>Revert when the record has waited longer than the answer window allows.</summary>
    public static bool RevertIfUnanswered(string folder, DateTime? now = null)
    {
        var was = Waiting(folder);
        // Reverts only after 18 seconds: the 15-second window plus 3 seconds of grace. The
        // optional time lets callers supply the clock.
        if (was is not null && (now ?? DateTime.UtcNow) - was.At > Unanswered + TimeSpan.FromSeconds(3))
        {
            return Revert(folder);
        }
        return false;
    }
}
