using System.Globalization;
using System.Text.RegularExpressions;

namespace Bridge.Kit.Theming;

/// <summary>Colour arithmetic for themes: hex text, contrast, HSL, and the colours a picture is made of.</summary>
internal static class ThemeColours
{
    private static readonly Regex HexPattern = new(@"^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})\z", RegexOptions.CultureInvariant);

    /// <summary>Whether the text is #rrggbb or #rgb.</summary>
    public static bool IsHex(string s) => s is not null && HexPattern.IsMatch(s);

    /// <summary>The channels of a hex colour, each from 0 to 1.</summary>
    public static (double R, double G, double B) Rgb(string hex)
    {
        var h = hex.TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
        double Channel(int at) => int.Parse(h.AsSpan(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        return (Channel(0), Channel(2), Channel(4));
    }

    /// <summary>Channels from 0 to 1 as #rrggbb.</summary>
    public static string Hex((double R, double G, double B) rgb)
    {
        static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return $"#{Byte(rgb.R):x2}{Byte(rgb.G):x2}{Byte(rgb.B):x2}";
    }

    /// <summary>The WCAG contrast ratio of two colours, from 1 to 21.</summary>
    public static double Contrast((double R, double G, double B) a, (double R, double G, double B) b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>WCAG relative luminance of an sRGB colour.</summary>
    private static double Luminance((double R, double G, double B) c)
    {
        static double Linear(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
    }

    /// <summary>Hue in degrees, saturation and lightness from 0 to 1.</summary>
    public static (double H, double S, double L) Hsl((double R, double G, double B) c)
    {
        double max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        double l = (max + min) / 2, d = max - min;
        if (d == 0) return (0, 0, l);
        var s = d / (1 - Math.Abs(2 * l - 1));
        var h = max == c.R ? (c.G - c.B) / d % 6 : max == c.G ? (c.B - c.R) / d + 2 : (c.R - c.G) / d + 4;
        return ((h * 60 + 360) % 360, s, l);
    }

    /// <summary>The channels, each from 0 to 1, of a hue in degrees, a saturation and a lightness.</summary>
    public static (double R, double G, double B) FromHsl(double h, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = l - c / 2;
        var (r, g, b) = (h % 360) switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return (r + m, g + m, b + m);
    }

    /// <summary>
    /// The two colours a picture is most made of, as #rrggbb: the most common first as the accent,
    /// then the most common that differs from it. Pixels come 4 bytes each, B, G, R, A; those
    /// mostly transparent don't count. Null when none counts.
    /// </summary>
    public static (string Hex, string Hex2)? Pick(byte[] pixels)
    {
        // Pixels are sorted into boxes of 16 levels a channel; each box keeps its count and sums.
        var boxes = new Dictionary<int, (int N, long B, long G, long R)>();
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            if (pixels[i + 3] < 128) continue;
            var key = (pixels[i + 2] >> 4) << 8 | (pixels[i + 1] >> 4) << 4 | pixels[i] >> 4;
            var box = boxes.GetValueOrDefault(key);
            boxes[key] = (box.N + 1, box.B + pixels[i], box.G + pixels[i + 1], box.R + pixels[i + 2]);
        }
        if (boxes.Count == 0) return null;

        var colours = boxes.Values.OrderByDescending(b => b.N)
            .Select(b => (R: b.R / 255.0 / b.N, G: b.G / 255.0 / b.N, B: b.B / 255.0 / b.N)).ToList();
        var first = colours[0];
        // The second must stand apart from the first; a picture of one colour gives it twice.
        var second = colours.Skip(1).FirstOrDefault(c =>
            Math.Abs(c.R - first.R) + Math.Abs(c.G - first.G) + Math.Abs(c.B - first.B) > 0.25, first);
        return (Hex(first), Hex(second));
    }
}
