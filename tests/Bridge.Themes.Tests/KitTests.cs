/*
 * Checks the shared theming rules directly, without a BackEnd. It covers how state reads and
 * counts writes, how a theme package is saved, how tokens are checked against their kind and fall
 * back to defaults, how picture accents are chosen, colour maths, and the timed revert of a
 * recorded change.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Tests;

/// <summary>The kit's theming rules the jobs rest on.</summary>
public sealed class KitTests
{
    [Fact]
    public void StateReadsAsTheDefaultsAndEachWriteCountsOne()
    {
        // Without the install step the folder starts empty, so reads give the defaults.
        using var place = new Place(installed: false);

        var fresh = ThemeStore.ReadState(place.Folder);
        var first = ThemeStore.Update(place.Folder, s => s with { Theme = "mono" });
        // A second identical update leaves Revision at 1 and reports Followed false.
        var same = ThemeStore.Update(place.Folder, s => s with { Theme = "mono" });
        // A state file that isn't JSON reads as the defaults again.
        File.WriteAllText(Path.Combine(place.Folder, "state.json"), "{ broken");

        Assert.Equal(new ThemeStore.State { Owner = "", Look = "custom", Theme = "bridge-default" }, fresh);
        Assert.Equal((1L, true), (first.State.Revision, first.Followed));
        Assert.Equal((1L, false), (same.State.Revision, same.Followed));
        Assert.Equal(fresh, ThemeStore.ReadState(place.Folder));
    }

    [Fact]
    public void SavingAThemeKeepsThePackagesOtherEntries()
    {
        using var place = new Place(installed: false);
        ThemeStore.SaveTheme(place.Folder, "mine", new JsonObject { ["meta"] = new JsonObject { ["name"] = "Old" } });
        // An extra zip entry is added by hand; saving again must keep it beside theme.json.
        using (var zip = ZipFile.Open(ThemeStore.ThemeFile(place.Folder, "mine"), ZipArchiveMode.Update))
            zip.CreateEntry("wallpaper/a.png").Open().Dispose();

        ThemeStore.SaveTheme(place.Folder, "mine", new JsonObject { ["meta"] = new JsonObject { ["name"] = "New" } });

        using var saved = ZipFile.OpenRead(ThemeStore.ThemeFile(place.Folder, "mine"));
        Assert.Equal(["theme.json", "wallpaper/a.png"], saved.Entries.Select(e => e.FullName).Order());
        Assert.Equal("New", ThemeStore.ReadTheme(place.Folder, "mine")!.Value.GetProperty("meta").GetProperty("name").GetString());
        // An id that climbs out of the library reads as null.
        Assert.Null(ThemeStore.ReadTheme(place.Folder, "../mine"));
    }

    [Fact]
    public void TokensKeepOnlyValuesOfTheirKindOverTheDefaults()
    {
        var theme = JsonDocument.Parse("""
            {"accentSource": {"type": "picked"}, "semantic": {
              "accent.primary": "red; x", "accent.secondary": "rgba(1, 2, 3, 0.5)", "glass.blur": 20, "shape.radius": "1.5rem",
              "font.ui": "inter", "font.body": "comic", "motion.duration": 150, "glass.adapt": "0.7", "shadow.panel": "0 2px url(x)",
              "text.primary": 5}}
            """).RootElement;

        // accentSource "picked" keeps the passed picture accents out; "red; x" is refused and
        // falls back to "#2cc9b6", and text.primary 5, not a string, falls back to "#f4f6fb".
        var t = ThemeResolver.Resolve(theme, ("#111111", "#222222")).Tokens;

        Assert.Equal(("#2cc9b6", "rgba(1, 2, 3, 0.5)", "#f4f6fb"), (t["accent.primary"], t["accent.secondary"], t["text.primary"]));
        // Bare numbers gain units by token: blur 20 becomes "20px" and duration 150 becomes
        // "150ms"; a font not in FontLibrary and a shadow with url() are dropped.
        Assert.Equal(("20px", "1.5rem", "150ms", "0.7"), (t["glass.blur"], t["shape.radius"], t["motion.duration"], t["glass.adapt"]));
        Assert.Equal(FontLibrary.All["inter"].Stack, t["font.ui"]);
        Assert.False(t.ContainsKey("font.body") || t.ContainsKey("shadow.panel"));
    }

    [Fact]
    public void PictureAccentsReplaceTheThemesOnlyWhenItFollowsOne()
    {
        var dynamic = JsonDocument.Parse("""{"accentSource": {"type": "wallpaper"}, "apps": {"notes": {"paper": "#101820", "n": 1}}}""").RootElement;

        // With a wallpaper source the passed colours replace both accents, and the non-string app
        // variable "n" is dropped.
        var resolved = ThemeResolver.Resolve(dynamic, ("#111111", "#222222"));

        Assert.Equal(("#111111", "#222222"), (resolved.Tokens["accent.primary"], resolved.Tokens["accent.secondary"]));
        Assert.Equal(new Dictionary<string, string> { ["paper"] = "#101820" }, resolved.Apps["notes"]);
    }

    [Fact]
    public void ColoursMeasureAndConvert()
    {
        // Black on white gives the full ratio of 21 and equal colours give 1, each to three
        // decimals.
        Assert.Equal(21, ThemeColours.Contrast((0, 0, 0), (1, 1, 1)), 3);
        Assert.Equal(1, ThemeColours.Contrast((0.2, 0.4, 0.6), (0.2, 0.4, 0.6)), 3);
        // Three-digit hex expands, "#abc" to "#aabbcc"; four digits and null are not hex.
        Assert.Equal("#aabbcc", ThemeColours.Hex(ThemeColours.Rgb("#abc")));
        Assert.False(ThemeColours.IsHex("#abcd") || ThemeColours.IsHex(null!));
        // Converting to HSL and back returns the same hex.
        var (h, s, l) = ThemeColours.Hsl(ThemeColours.Rgb("#6e47e8"));
        Assert.Equal("#6e47e8", ThemeColours.Hex(ThemeColours.FromHsl(h, s, l)));
    }

    [Fact]
    public void PickFindsNothingInATransparentPictureAndOneColourTwice()
    {
        // 96×60 pixels of four zero bytes each, all fully clear.
        var clear = new byte[96 * 60 * 4];
        // Each pixel's bytes are read as blue, green, red, alpha, so 0,0,255,255 is opaque red and
        // Pick gives "#ff0000" for both accents.
        var red = Enumerable.Repeat(new byte[] { 0, 0, 255, 255 }, 96 * 60).SelectMany(p => p).ToArray();

        Assert.Null(ThemeColours.Pick(clear));
        Assert.Equal(("#ff0000", "#ff0000"), ThemeColours.Pick(red));
    }

    [Fact]
    public void ARecordedChangeIsPutBackOnlyOnceItsTimeIsUp()
    {
        using var place = new Place();
        ThemeRecovery.Remember(place.Folder);
        ThemeStore.Update(place.Folder, s => s with { Theme = "mono" });
        var at = ThemeRecovery.Waiting(place.Folder).At;

        // The revert deadline lies between 17 and 19 seconds after the record: at 17 nothing
        // happens, at 19 the theme goes back to the default.
        var early = ThemeRecovery.RevertIfUnanswered(place.Folder, at.AddSeconds(17));
        var late = ThemeRecovery.RevertIfUnanswered(place.Folder, at.AddSeconds(19));

        Assert.Equal((false, true), (early, late));
        Assert.Equal("bridge-default", ThemeStore.ReadState(place.Folder).Theme);
    }
}
