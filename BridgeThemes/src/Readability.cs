using System.Globalization;
using Bridge.Kit.Theming;
using Bridge.Themes.Contracts;

namespace Bridge.Themes;

/// <summary>
/// How legible a theme's words are - and, where they aren't, a darker or
/// lighter version of the *same* colour that does meet the bar. Returned with
/// the problem it answers.
///
/// Judged on what the words actually sit on: each wallpaper colour behind the
/// panel's tint.
/// </summary>
internal static class Readability
{
    /// <summary>The dark and light colours used as fallbacks and as the last resort of a fix.</summary>
    private static readonly Rgba Black = new(0.043, 0.051, 0.071, 1);
    private static readonly Rgba White = new(1, 1, 1, 1);

    /// <summary>Materials the wallpaper never shows through: the theme's own surface is what's behind the words.</summary>
    private static readonly HashSet<string> Opaque = ["solid", "flat", "pixel", "crt"];

    /// <summary>
    /// Every contrast the theme's words and accents need, measured over each
    /// wallpaper colour behind the panels. Short of the pass mark is a warning,
    /// short of the block mark blocks; each comes with a suggested colour.
    /// </summary>
    public static List<ThemeProblem> Check(IReadOnlyDictionary<string, string> t, System.Text.Json.Nodes.JsonObject? skin)
    {
        Rgba text = Token("text.primary", White);
        Rgba text2 = Token("text.secondary", text);
        Rgba accent = Token("accent.primary", White);
        Rgba accent2 = Token("accent.secondary", accent);
        var materials = skin?["materials"]?["*"]?.GetValue<string>() ?? "glass";
        // Only glass can adapt, and only when glass.adapt parses as 0.5 or more. Text that fails
        // to parse leaves it off.
        bool adaptive = materials == "glass"
            && t.TryGetValue("glass.adapt", out var adapt) && double.TryParse(adapt, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && a >= 0.5;
        Rgba tint = Token("glass.tint", new Rgba(0.055, 0.055, 0.078, 0.4));
        // Opaque materials use skin.surface, falling back to the tint, at full alpha. Outline lets
        // the wallpaper through entirely. Anything else keeps the tint's own alpha.
        var ground = Opaque.Contains(materials) ? Token("skin.surface", tint) with { A = 1 }
                   : materials == "outline" ? tint with { A = 0 }
                   : tint;

        var behind = new List<Rgba>();
        if (skin?["wallpaper"]?["colours"] is System.Text.Json.Nodes.JsonArray colours)
            foreach (var node in colours)
            {
                if (node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var hex) && Parse(hex) is { } rgb)
                    behind.Add(rgb);
            }
        // With no readable wallpaper colour in the skin, there is always at least one surface to
        // judge.
        if (behind.Count == 0)
        {
            // No wallpaper colours known: the wallpaper's base colour, and,
            // where the ground lets it through, pure black and white too.
            behind.Add(Token("wallpaper.base", Black));
            // Pure black and white bracket any wallpaper, so a see-through ground is checked
            // against both extremes.
            if (ground.A < 0.999) { behind.Add(new Rgba(0, 0, 0, 1)); behind.Add(White); }
        }

        // Glass adds a dark layer between the wallpaper and its tint.
        Rgba under = materials == "glass"
            ? Token("glass.luminosityDark", new Rgba(0.055, 0.055, 0.078, 0.55))
            : new Rgba(0, 0, 0, 0);
        // Each wallpaper colour is forced opaque, then the glass dark layer, then the panel's
        // ground are laid over it. One surface per wallpaper colour.
        var surfaces = behind.Select(b => ground.Over(under.Over(b with { A = 1 }))).ToList();

        var problems = new List<ThemeProblem>();

        // Text thresholds are 4.5 to pass and 3 before blocking. The accent on panels needs only
        // 3, with a block mark of 2.2.
        Cut("Words on panels are hard to read.", "text.primary", "panels", Contrast(text, adaptive), 4.5, 3, m => Contrast(m, false));
        Cut("Smaller words on panels are hard to read.", "text.secondary", "panels", Contrast(text2, adaptive), 4.5, 3, m => Contrast(m, false));
        Cut("The accent is hard to see on panels.", "accent.primary", "panels", Contrast(accent, false), 3, 2.2, m => Contrast(m, false));
        // Words on an accent are measured against the accent made opaque, not over the wallpaper.
        Cut("Words on the accent are hard to read.", "text.onAccent", "the accent", Ratio(Token("text.onAccent", White), accent), 4.5, 3, m => Ratio(m, accent));
        Cut("Words on the second accent are hard to read.", "text.onAccentSecondary", "the second accent", Ratio(Token("text.onAccentSecondary", White), accent2), 4.5, 3, m => Ratio(m, accent2));

        // The terminal paints its own background over the wallpaper, not the panel's.
        if (t.ContainsKey("terminal.foreground") && t.ContainsKey("terminal.background"))
        {
            Rgba back = Token("terminal.background", Black);
            Cut("Words in Terminal are hard to read.", "terminal.foreground", "Terminal",
                OnTerminal(Token("terminal.foreground", White)), 4.5, 3, OnTerminal);

            // Measured against the terminal background layered on each wallpaper colour, taking
            // the worst.
            double OnTerminal(Rgba ink) => behind.Min(b =>
            {
                var layer = back.Over(b with { A = 1 });
                return ThemeColours.Contrast(ink.Over(layer).Rgb, layer.Rgb);
            });
        }

        return problems;

        Rgba Token(string token, Rgba fallback) =>
            t.TryGetValue(token, out var value) && Parse(value) is { } colour ? colour : fallback;

        // The worst contrast over every surface. Adaptive glass may switch the
        // words to black or white, so there the better of those counts too.
        double Contrast(Rgba ink, bool mayFlip)
        {
            double worst = double.MaxValue;
            foreach (var surface in surfaces)
            {
                // Ink is blended over the surface first, so translucent text is judged by the
                // colour it actually shows.
                double ratio = ThemeColours.Contrast(ink.Over(surface).Rgb, surface.Rgb);
                if (mayFlip)
                    ratio = Math.Max(ratio, Math.Max(ThemeColours.Contrast(Black.Rgb, surface.Rgb), ThemeColours.Contrast(White.Rgb, surface.Rgb)));
                worst = Math.Min(worst, ratio);
            }
            return worst;
        }

        // Below pass is a problem. Below block it is "blocked", otherwise "warning". At or above
        // pass nothing is added.
        void Cut(string what, string token, string on, double ratio, double pass, double block, Func<Rgba, double> measure)
        {
            if (ratio >= pass) return;
            problems.Add(new ThemeProblem
            {
                Level = ratio < block ? "blocked" : "warning",
                What = what, Token = token, On = on,
                Ratio = Math.Round(ratio, 2), Needs = pass,
                Fix = Fix(Token(token, token == "text.secondary" ? text : White), pass, measure),
            });
        }
    }

    /// <summary>Whether any of the problems blocks the theme.</summary>
    public static bool Blocked(IEnumerable<ThemeProblem> problems) => problems.Any(p => p.Level == "blocked");

    /// <summary>A colour from hex, rgb() or rgba(); null if it is none of these.</summary>
    public static Rgba? Parse(string? s)
    {
        if (s is null) return null;
        s = s.Trim();
        if (ThemeColours.IsHex(s))
        {
            var (r, g, b) = ThemeColours.Rgb(s);
            return new Rgba(r, g, b, 1);
        }
        if (!s.StartsWith("rgb", StringComparison.Ordinal) || !s.EndsWith(')')) return null;
        // The text between the first "(" and the final ")" is split on commas. Four parts include
        // alpha.
        var p = s[(s.IndexOf('(') + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
        if (p.Length is not (3 or 4)) return null;
        var v = new double[4]; v[3] = 1;
        for (int i = 0; i < p.Length; i++)
            if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        // Channels are clamped to 0–255 and scaled to 0–1. Alpha is clamped to 0–1 and defaults to
        // 1.
        return new Rgba(Math.Clamp(v[0], 0, 255) / 255, Math.Clamp(v[1], 0, 255) / 255, Math.Clamp(v[2], 0, 255) / 255, Math.Clamp(v[3], 0, 1));
    }

    /// <summary>
    /// The nearest lighter or darker version of the failing colour that meets
    /// the bar, stepping the lightness by 0.02 each way. If none does, the
    /// better of white and near-black.
    /// </summary>
    private static string Fix(Rgba was, double needs, Func<Rgba, double> measure)
    {
        var (h, s, l0) = ThemeColours.Hsl(was.Rgb);
        // Lighter is tried before darker at each distance. For example, lightness 0.40 tries 0.42,
        // 0.38, 0.44 and so on, skipping values outside 0–1.
        for (int i = 1; i <= 50; i++)
            foreach (var d in new[] { 1, -1 })
            {
                var l = l0 + d * i * 0.02;
                if (l is < 0 or > 1) continue;
                var (r, g, b) = ThemeColours.FromHsl(h, s, l);
                if (measure(new Rgba(r, g, b, 1)) >= needs) return ThemeColours.Hex((r, g, b));
            }
        // If no step passes, the better of white and near-black is offered, even if it still falls
        // short.
        return measure(White) >= measure(Black) ? "#ffffff" : "#0b0d12";
    }

    /// <summary>Ink over an opaque version of the fill, against that fill.</summary>
    internal static double Ratio(Rgba ink, Rgba fill) =>
        ThemeColours.Contrast(ink.Over(fill with { A = 1 }).Rgb, fill.Rgb);

    /// <summary>A colour with its alpha, every channel from 0 to 1.</summary>
    public readonly record struct Rgba(double R, double G, double B, double A)
    {
        public (double, double, double) Rgb => (R, G, B);

        /// <summary>This colour over another, blended by its own alpha; the result is opaque.</summary>
        public Rgba Over(Rgba under) => new(
            R * A + under.R * (1 - A), G * A + under.G * (1 - A), B * A + under.B * (1 - A), 1);
    }
}
