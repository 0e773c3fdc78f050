/*
 * Maps each theme font id to a display name, a CSS font-family stack and a monospace flag. The
 * dictionary uses ordinal comparison, so an id must match exactly, including case: "Geist" would
 * not find "geist". Twelve ids are listed, and three of them are monospaced.
 */
namespace Bridge.Kit.Theming;

/// <summary>
/// The theme-font catalogue: the font ids a theme may name.
/// </summary>
internal static class FontLibrary
{
    /// <summary>Display name, CSS family stack, and whether it is monospaced.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Stack, bool Mono)> All =
        new Dictionary<string, (string, string, bool)>(StringComparer.Ordinal)
        {
            // Names that contain spaces are quoted inside the stack. Each stack ends in a generic
            // family, so text still renders when the named fonts are absent, and Chakra Petch
            // falls back to Geist before its generic family.
            ["geist"] = ("Geist", "Geist, \"Segoe UI\", sans-serif", false),
            ["geist-mono"] = ("Geist Mono", "\"Geist Mono\", Consolas, monospace", true),
            ["chakra-petch"] = ("Chakra Petch", "\"Chakra Petch\", Geist, sans-serif", false),
            ["inter-tight"] = ("Inter Tight", "\"Inter Tight\", \"Segoe UI\", sans-serif", false),
            ["inter"] = ("Inter", "Inter, \"Segoe UI\", sans-serif", false),
            ["ibm-plex-sans"] = ("IBM Plex Sans", "\"IBM Plex Sans\", \"Segoe UI\", sans-serif", false),
            ["jetbrains-mono"] = ("JetBrains Mono", "\"JetBrains Mono\", Consolas, monospace", true),
            ["fraunces"] = ("Fraunces", "Fraunces, Georgia, serif", false),
            ["newsreader"] = ("Newsreader", "Newsreader, Georgia, serif", false),
            ["cormorant-garamond"] = ("Cormorant Garamond", "\"Cormorant Garamond\", Georgia, serif", false),
            ["atkinson-hyperlegible"] = ("Atkinson Hyperlegible", "\"Atkinson Hyperlegible\", \"Segoe UI\", sans-serif", false),
            ["vt323"] = ("VT323", "VT323, Consolas, monospace", true),
        };
}
