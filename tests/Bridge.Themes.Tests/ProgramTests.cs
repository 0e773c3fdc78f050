/*
 * Runs the two built programs as separate processes in a test folder and checks what they leave on
 * disk or write to standard output. It covers seeding on --installed, the host's
 * one-reply-per-line protocol with its pushed change notice, the handover on --removed, where the
 * build puts its outputs, and the agent's drawing of tokens, layout and picture accents. Picture
 * writes small PNG images with two known colours, so the accents the agent picks can be asserted
 * exactly.
 */
using System.IO.Compression;
using System.Text.Json;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Tests;

/// <summary>The two programs, started as the README starts them.</summary>
public sealed class ProgramTests
{
    [Fact]
    public void InstalledSeedsAFreshFolder()
    {
        using var place = new Place(installed: false);

        // --installed seeds the library with ten themes, takes ownership as "themes" and writes
        // the state once, so Revision is 1.
        Place.Run("Bridge Themes", "", "--installed");

        var library = Directory.GetFiles(ThemeStore.Library(place.Folder)).Select(Path.GetFileNameWithoutExtension).Order();
        Assert.Equal(["bridge-default", "clear", "frost", "graphite", "high-contrast", "jewel", "liquid", "mono", "paper", "smoked"], library);
        Assert.Equal(("themes", 1L), (ThemeStore.Owner(place.Folder), ThemeStore.ReadState(place.Folder).Revision));
    }

    [Fact]
    public void TheHostAnswersEachLineAndPushesChanges()
    {
        using var place = new Place();
        using var host = Place.Start("Bridge Themes");
        // Writes one line and reads exactly one reply line; anything pushed afterwards needs a
        // read of its own.
        JsonElement Say(string line)
        {
            host.StandardInput.WriteLine(line);
            host.StandardInput.Flush();
            return JsonDocument.Parse(host.StandardOutput.ReadLine()!).RootElement;
        }

        var state = Say("""{"id": 1, "method": "themes.state", "params": {}}""");
        // A line that isn't JSON still gets a reply, carrying an error.
        var bad = Say("not json");
        // A string id is echoed back as a string, and the Plain message goes out as the error
        // text.
        var refused = Say("""{"id": "a", "method": "themes.apply", "params": {"id": "nowhere"}}""");
        var applied = Say("""{"id": 2, "method": "themes.apply", "params": {"id": "mono"}}""");
        // After the apply's reply the host pushes a "themes.changed" line naming the new theme,
        // read here without sending anything.
        var changed = JsonDocument.Parse(host.StandardOutput.ReadLine()!).RootElement;
        // Closing input lets the host end, which WaitForExit then checks.
        host.StandardInput.Close();

        Assert.Equal(1, state.GetProperty("id").GetInt32());
        Assert.Equal("themes", state.GetProperty("result").GetProperty("owner").GetString());
        Assert.True(bad.TryGetProperty("error", out _));
        Assert.Equal(("a", "That theme isn't in the library any more."), (refused.GetProperty("id").GetString(), refused.GetProperty("error").GetString()));
        Assert.Equal("mono", applied.GetProperty("result").GetProperty("active").GetString());
        Assert.Equal("themes.changed", changed.GetProperty("method").GetString());
        Assert.Equal("mono", changed.GetProperty("params").GetProperty("theme").GetString());
        Assert.True(host.WaitForExit(30000));
    }

    [Fact]
    public void RemovedHandsBridgesLookBack()
    {
        using var place = new Place(installed: false);
        Directory.CreateDirectory(place.Data);
        // An older theme.json with two accents sits in the data folder before install; after the
        // agent runs once, --removed writes a handover with those accents plus a glass value of 50
        // and gives ownership back to "home".
        File.WriteAllText(Path.Combine(place.Data, "theme.json"), """{"accent": "#aa3355", "accent2": "#3355aa"}""");
        Place.Run("Bridge Themes", "", "--installed");
        Place.Run("Bridge Themes Agent", "", "--once");

        Place.Run("Bridge Themes", "", "--removed");

        var handover = ThemeStore.Json(Path.Combine(place.Data, "home", "handover.json"))!.Value;
        Assert.Equal("""{"accent":"#aa3355","accent2":"#3355aa","glass":50}""", handover.GetRawText());
        Assert.Equal("home", ThemeStore.Owner(place.Folder));
    }

    [Fact]
    public void TheBackEndsBuildHoldsTheAgentItStarts()
    {
        // Three levels up from the test output folder is the test project; the same relative
        // output path under the back end's source folder should hold the host, the agent and the
        // agent's runtime config.
        var tests = Path.GetFullPath(Path.Combine(Place.App, "../../.."));
        var backEnd = Path.Combine(tests, "../../BridgeThemes/src", Path.GetRelativePath(tests, Place.App));

        Assert.True(File.Exists(Path.Combine(backEnd, "Bridge Themes.dll")));
        Assert.True(File.Exists(Path.Combine(backEnd, "Bridge Themes Agent.dll")));
        Assert.True(File.Exists(Path.Combine(backEnd, "Bridge Themes Agent.runtimeconfig.json")));
    }

    [Fact]
    public void TheAgentDrawsTheThemeWithTheLayoutAndTheWallpapersAccents()
    {
        using var place = new Place();
        // The theme, a layout and a wallpaper record under "home" are set directly, then the agent
        // runs once.
        ThemeStore.Update(place.Folder, s => s with { Theme = "liquid" });
        ThemeStore.SetLayout(place.Folder, new System.Text.Json.Nodes.JsonObject { ["dock"] = "left" });
        var wallpaper = Path.Combine(place.Root, "wall.png");
        File.WriteAllBytes(wallpaper, Picture((0xc8, 0x28, 0x3c), (0x1e, 0x5a, 0xdc)));
        Directory.CreateDirectory(Path.Combine(place.Data, "home"));
        File.WriteAllText(Path.Combine(place.Data, "home", "wallpaper.json"), JsonSerializer.Serialize(new { path = wallpaper }));

        Place.Run("Bridge Themes Agent", "", "--once");

        var active = ThemeStore.Json(Path.Combine(place.Folder, "active.json"))!.Value;
        var tokens = active.GetProperty("tokens");
        // The wallpaper's larger colour becomes accent.primary and the other accent.secondary; the
        // layout appears under skin.
        Assert.Equal(("#c8283c", "#1e5adc"), (tokens.GetProperty("accent.primary").GetString(), tokens.GetProperty("accent.secondary").GetString()));
        Assert.Equal("22px", tokens.GetProperty("shape.radius").GetString());
        Assert.Equal("left", active.GetProperty("skin").GetProperty("layout").GetProperty("dock").GetString());
    }

    [Fact]
    public void TheAgentTakesAnImagesAccentsOnlyFromWhatAThemeMayHold()
    {
        using var place = new Place();
        var png = Picture((0x10, 0xa0, 0x50), (0x90, 0x20, 0xb0));
        // Two themes take their accents from an image inside their own package: one under
        // wallpaper/, one whose path climbs out.
        foreach (var (id, file) in new[] { ("leaf", "wallpaper/leaf.png"), ("stray", "../stray.png") })
        {
            ThemeStore.SaveTheme(place.Folder, id, JsonSerializer.SerializeToNode(new { accentSource = new { type = "image", file } })!);
            using (var zip = ZipFile.Open(ThemeStore.ThemeFile(place.Folder, id), ZipArchiveMode.Update))
            using (var entry = zip.CreateEntry(file).Open()) entry.Write(png);
        }
        string Accent(string id)
        {
            ThemeStore.Update(place.Folder, s => s with { Theme = id });
            Place.Run("Bridge Themes Agent", "", "--once");
            return ThemeStore.Json(Path.Combine(place.Folder, "active.json"))!.Value.GetProperty("tokens").GetProperty("accent.primary").GetString()!;
        }

        Assert.Equal("#10a050", Accent("leaf"));
        // The leaf image is unpacked under cache/leaf and gives its main colour; the stray one
        // gives the default accent "#2cc9b6", and nothing is written at cache/stray.png.
        Assert.True(File.Exists(Path.Combine(place.Folder, "cache", "leaf", "wallpaper", "leaf.png")));
        Assert.Equal("#2cc9b6", Accent("stray"));
        Assert.False(File.Exists(Path.Combine(place.Folder, "cache", "stray.png")));
    }

    /// <summary>A 120×80 PNG, two thirds one colour and the rest another.</summary>
    static byte[] Picture((byte R, byte G, byte B) most, (byte R, byte G, byte B) rest)
    {
        // Each of the 80 rows is a filter byte of 0, then 120 RGB pixels, the first 80 in the main
        // colour, which makes two thirds of the width.
        var raw = new MemoryStream();
        for (var y = 0; y < 80; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < 120; x++) raw.Write(x < 80 ? [most.R, most.G, most.B] : [rest.R, rest.G, rest.B]);
        }
        var png = new MemoryStream();
        // The fixed signature every PNG file opens with.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // Each chunk is its length, its type and data, then a CRC over type and data; both
            // numbers are written big-endian, which ReverseEndianness gives on a little-endian
            // machine.
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.Length)));
            png.Write(body);
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Crc(body))));
        }
        static uint Crc(byte[] bytes)
        {
            // The bitwise CRC-32 that PNG chunks carry, starting from all ones and inverted at the
            // end.
            var c = ~0u;
            foreach (var b in bytes)
            {
                c ^= b;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }
        // Width 120 and height 80 as big-endian numbers, matching the rows written above.
        Chunk("IHDR", [0, 0, 0, 120, 0, 0, 0, 80, 8, 2, 0, 0, 0]);
        var packed = new MemoryStream();
        // The zlib stream must be disposed before packed is read, so the using closes it first.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write(raw.ToArray());
        Chunk("IDAT", packed.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}
