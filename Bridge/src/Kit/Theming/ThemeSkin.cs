/*
 * Builds a filtered copy of a theme's JSON for the shell's skin. From copies only the top-level
 * subtrees named in Keys and passes each one through Clean. Clean rebuilds the subtree recursively
 * and drops any name, string or value kind that falls outside narrow patterns. One element budget
 * is shared by ref across all subtrees, so a large early subtree can leave nothing for later keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bridge.Kit.Theming;

internal static class ThemeSkin
{
    // Only these subtrees fold into the shell's skin.
    public static readonly string[] Keys =
    [
        "materials", "states", "slots", "components", "glass", "border", "shadow", "iconPack", "text", "motion", "effects",
        "art", "sounds", "wallpaper", "layout"
    ];

    /// <summary>
    /// A name starts with a letter or '*', followed by at most 40 letters, digits, dots or hyphens,
    /// so it is at most 41 characters long; \z also rejects a trailing newline.
    /// </summary>
    private static readonly Regex Name = new(@"^[A-Za-z*][A-Za-z0-9.-]{0,40}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows strings of up to 160 characters made only of letters, digits, spaces and # . , ( ) %
    /// _ + -.
    /// </summary>
    private static readonly Regex Value = new(@"^[A-Za-z0-9 #.,()%_+-]{0,160}\z", RegexOptions.CultureInvariant);

    public static JsonObject From(JsonElement theme)
    {
        if (theme.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var result = new JsonObject();
        var budget = 2000;
        foreach (var key in Keys)
        {
            if (theme.TryGetProperty(key, out var value) && Clean(value, 0, ref budget) is { } cleaned)
            {
                result[key] = cleaned;
            }
        }
        // Returns null rather than an empty object when no listed key survived cleaning.
        return result.Count > 0 ? result : null;
    }

    private static JsonNode Clean(JsonElement e, int depth, ref int budget)
    {
        // Every visited element costs one unit, even one that is later rejected, so at most 2000
        // elements are kept. Depth counts from 0 at each subtree root, which allows six levels.
        if (--budget < 0 || depth > 5)
        {
            return null;
        }
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var node = new JsonObject();
                foreach (var property in e.EnumerateObject())
                {
                    if (node.Count >= 64)
                    {
                        break;
                    }
                    // A duplicate name keeps its first occurrence. The 64 cap counts kept
                    // properties only, and an empty object is still returned.
                    if (!Name.IsMatch(property.Name) || node.ContainsKey(property.Name))
                    {
                        continue;
                    }
                    if (Clean(property.Value, depth + 1, ref budget) is { } child)
                    {
                        node[property.Name] = child;
                    }
                }
                return node;
            }
            case JsonValueKind.Array:
            {
                var array = new JsonArray();
                foreach (var item in e.EnumerateArray())
                {
                    if (array.Count >= 16)
                    {
                        break;
                    }
                    if (Clean(item, depth + 1, ref budget) is { } child)
                    {
                        array.Add(child);
                    }
                }
                return array;
            }
            case JsonValueKind.String:
            {
                var s = e.GetString();
                // "url(" is refused in any case, because a value such as "URL(x)" would otherwise
                // pass the character pattern.
                if (s is null || !Value.IsMatch(s) || s.Contains("url(", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return JsonValue.Create(s);
            }
            case JsonValueKind.Number:
                // Numbers are rounded to four decimals, so 0.123456 becomes 0.1235. A value that
                // does not parse as a finite double is dropped.
                return e.TryGetDouble(out var d) && double.IsFinite(d) ? JsonValue.Create(Math.Round(d, 4)) : null;
            case JsonValueKind.True or JsonValueKind.False:
                return JsonValue.Create(e.ValueKind == JsonValueKind.True);
            default:
                return null;
        }
    }
}
