using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bridge.Kit.Theming;

/// <summary>
/// Turns a theme into what is drawn: its tokens laid over the default look's, its skin, and the
/// variables it gives each app.
/// </summary>
internal static class ThemeResolver
{
    /// <summary>Tokens by name, the cleaned skin (null when none), and each app's variables.</summary>
    public sealed record Resolved(Dictionary<string, string> Tokens, JsonObject Skin, Dictionary<string, Dictionary<string, string>> Apps);

    /// <summary>Bridge Default: teal and deep purple, 16 px corners, Bridge glass.</summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["accent.primary"] = "#2cc9b6",
        ["accent.secondary"] = "#6e47e8",
        ["text.primary"] = "#f4f6fb",
        ["text.onAccent"] = "#0b0d12",
        ["text.onAccentSecondary"] = "#ffffff",
        ["shape.radius"] = "16px",
        ["glass.blur"] = "12px",
        ["glass.tint"] = "rgba(14, 14, 20, 0.4)",
        ["glass.luminosityDark"] = "rgba(14, 14, 20, 0.55)",
        ["wallpaper.base"] = "#0a0d17",
    };

    private static readonly Regex Name = new(@"^[A-Za-z][A-Za-z0-9.-]{0,40}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Colour = new(@"^rgba?\((\s*\d{1,3}(\.\d+)?\s*,){2}\s*\d{1,3}(\.\d+)?\s*(,\s*(\d(\.\d+)?|\.\d+)\s*)?\)\z", RegexOptions.CultureInvariant);
    private static readonly Regex Channels = new(@"^\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Number = new(@"^-?\d+(\.\d+)?\z", RegexOptions.CultureInvariant);
    private static readonly Regex Length = new(@"^(0|-?\d+(\.\d+)?(px|rem|em|%))\z", RegexOptions.CultureInvariant);
    private static readonly Regex Duration = new(@"^\d+(\.\d+)?(ms|s)\z", RegexOptions.CultureInvariant);
    private static readonly Regex Easing = new(@"^(linear|ease|ease-in|ease-out|ease-in-out|cubic-bezier\(\s*-?[\d.]+(\s*,\s*-?[\d.]+){3}\s*\))\z", RegexOptions.CultureInvariant);
    private static readonly Regex Shadow = new(@"^[A-Za-z0-9 #.,()%-]{1,160}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The theme resolved. Its "semantic" tokens are laid over the defaults, each kept only when it
    /// is a value of its kind. Accents taken from a picture replace the theme's own when its
    /// accentSource is the wallpaper or an image.
    /// </summary>
    public static Resolved Resolve(JsonElement theme, (string Hex, string Hex2)? accents = null)
    {
        var tokens = new Dictionary<string, string>(Defaults, StringComparer.Ordinal);
        var apps = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (theme.ValueKind == JsonValueKind.Object)
        {
            if (theme.TryGetProperty("semantic", out var semantic) && semantic.ValueKind == JsonValueKind.Object)
                foreach (var token in semantic.EnumerateObject())
                    if (Name.IsMatch(token.Name) && Value(Kind(token.Name), token.Value) is { } value)
                        tokens[token.Name] = value;

            if (accents is { } picked && theme.TryGetProperty("accentSource", out var source) && source.ValueKind == JsonValueKind.Object
                && source.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                && type.GetString() is "wallpaper" or "image")
            {
                tokens["accent.primary"] = picked.Hex;
                tokens["accent.secondary"] = picked.Hex2;
            }

            if (theme.TryGetProperty("apps", out var all) && all.ValueKind == JsonValueKind.Object)
                foreach (var app in all.EnumerateObject().Where(a => a.Value.ValueKind == JsonValueKind.Object))
                    apps[app.Name] = app.Value.EnumerateObject().Where(v => v.Value.ValueKind == JsonValueKind.String)
                        .ToDictionary(v => v.Name, v => v.Value.GetString(), StringComparer.Ordinal);
        }
        return new Resolved(tokens, ThemeSkin.From(theme), apps);
    }

    /// <summary>A token's kind, by its name.</summary>
    private static TokenKind Kind(string name) => name switch
    {
        _ when name.StartsWith("font.", StringComparison.Ordinal) => TokenKind.Font,
        _ when name.EndsWith(".rgb", StringComparison.Ordinal) => TokenKind.Rgb,
        _ when name.StartsWith("shape.", StringComparison.Ordinal) || name == "glass.blur" => TokenKind.Length,
        _ when name.StartsWith("motion.duration", StringComparison.Ordinal) => TokenKind.Duration,
        _ when name.StartsWith("motion.easing", StringComparison.Ordinal) => TokenKind.Easing,
        _ when name.StartsWith("shadow.", StringComparison.Ordinal) => TokenKind.Shadow,
        "glass.adapt" => TokenKind.Number,
        _ => TokenKind.Color,
    };

    /// <summary>The value as it is drawn, or null when it isn't a value of its kind.</summary>
    private static string Value(TokenKind kind, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            var n = value.GetDouble().ToString(CultureInfo.InvariantCulture);
            return kind switch { TokenKind.Length => n + "px", TokenKind.Duration => n + "ms", TokenKind.Number => n, _ => null };
        }
        if (value.ValueKind != JsonValueKind.String) return null;
        var s = value.GetString().Trim();
        // A font is named by its id in the catalogue and drawn as its stack.
        if (kind == TokenKind.Font) return FontLibrary.All.TryGetValue(s, out var font) ? font.Stack : null;
        var ok = kind switch
        {
            TokenKind.Color => ThemeColours.IsHex(s) || Colour.IsMatch(s),
            TokenKind.Rgb => Channels.IsMatch(s),
            TokenKind.Length => Length.IsMatch(s),
            TokenKind.Number => Number.IsMatch(s),
            TokenKind.Duration => Duration.IsMatch(s),
            TokenKind.Easing => Easing.IsMatch(s),
            TokenKind.Shadow => Shadow.IsMatch(s) && !s.Contains("url(", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
        return ok ? s : null;
    }
}
