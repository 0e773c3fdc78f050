/*
 * Tests the readability check, package import, id generation and the mock store. The Check helper
 * turns a semantic token object into a resolved theme and returns its readability problems. Every
 * other test works inside its own disposable Place.
 */
using System.IO.Compression;
using System.Text.Json;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Tests;

/// <summary>The back end's own rules: readability, the library's packages and the store stand-in.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Wraps the given JSON object under a "semantic" key, resolves it into tokens and a skin, and
    /// returns what Readability reports for that pair.
    /// </summary>
    static List<Contracts.ThemeProblem> Check(string semantic)
    {
        var resolved = ThemeResolver.Resolve(JsonDocument.Parse($$"""{"semantic": {{semantic}}}""").RootElement);
        return Readability.Check(resolved.Tokens, resolved.Skin);
    }

    [Fact]
    public void TheFixOfferedForUnreadableWordsMeetsTheBar()
    {
        // Text "#303030" must be blocked at a 4.5 bar, and its offered Fix, fed back in, must
        // produce no problems at all.
        var problem = Check("""{"text.primary": "#303030"}""").First(p => p.Token == "text.primary");

        Assert.Equal(("blocked", "text.primary", 4.5), (problem.Level, problem.Token, problem.Needs));
        Assert.Empty(Check($$"""{"text.primary": "{{problem.Fix}}"}"""));
        // The lighter grey "#b4b4b4" is expected to give two warnings and no block.
        Assert.Equal(["warning", "warning"], Check("""{"text.primary": "#b4b4b4"}""").Select(p => p.Level));
    }

    [Fact]
    public void ImportKeepsOnlyWhatAThemeIsMadeOf()
    {
        using var place = new Place();
        var path = Path.Combine(place.Root, "odd.bridgetheme");
        // The package mixes allowed entries with an executable, a parent-path escape and a nested
        // wallpaper folder, and only theme.json, the font and the top-level wallpaper should
        // survive.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var entry in new[] { "theme.json", "wallpaper/a.png", "fonts/b.woff2", "run.exe", "../up.png", "wallpaper/deep/c.png" })
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(entry == "theme.json" ? """{"meta": {"id": "paper", "name": "Odd"}}""" : "x");

        // The returned id "odd" is expected to come from the name, not from the meta id "paper".
        var (id, name, _) = Library.Import(place.Folder, path, Library.Presets(Path.Combine(Place.App, "presets")));

        using var kept = ZipFile.OpenRead(ThemeStore.ThemeFile(place.Folder, id));
        Assert.Equal(("odd", "Odd"), (id, name));
        Assert.Equal(["fonts/b.woff2", "theme.json", "wallpaper/a.png"], kept.Entries.Select(e => e.FullName).Order());
        // Importing a file that does not exist must throw Plain.
        Assert.Throws<Plain>(() => Library.Import(place.Folder, Path.Combine(place.Root, "gone.bridgetheme"), []));
    }

    [Fact]
    public void NewIdsAreFreeAndValid()
    {
        using var place = new Place();

        // "Paper" gets "-2", so the plain slug counts as taken. A name made only of symbols falls
        // back to "theme", and accented letters come out plain.
        Assert.Equal("paper-2", Library.NewId(place.Folder, "Paper"));
        Assert.Equal("theme", Library.NewId(place.Folder, "★ ☆"));
        Assert.Equal("cafe-au-lait", Library.NewId(place.Folder, "Café au lait"));
    }

    [Fact]
    public void TheStoreStandInRefusesUnreadableThemesAndListsOnlyNewerVersions()
    {
        using var place = new Place();
        var store = new MockStore(place.Folder, Path.Combine(Place.App, "presets"));

        var (status, json) = store.Send("POST", "/themes", """{"meta": {"name": "Dark"}, "semantic": {"text.primary": "#202020"}}""");
        // paper at 0.9.0 is older than the store's 1.0.0, so only it is listed. mono is already
        // current, and the unknown id is dropped.
        var updates = store.Send("GET", "/updates?have=paper@0.9.0,mono@1.0.0,nowhere@1.0.0", "");

        Assert.Equal(422, status);
        Assert.Contains("text.primary", json);
        Assert.Equal("""{"updates":[{"id":"paper","version":"1.0.0"}]}""", updates.Item2);
        // An unknown route answers 404.
        Assert.Equal(404, store.Send("GET", "/nothing", "").Item1);
    }
}
