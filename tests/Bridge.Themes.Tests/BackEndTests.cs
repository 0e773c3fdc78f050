/*
 * Drives the window's methods through BackEnd.Call by way of Place.Ask, each test on a freshly
 * installed folder, and checks both the answers and the files the calls leave behind. Helpers
 * build a theme JSON with a name, accents, app variables and a layout, save it as a library theme,
 * and install an app named notes from a given manifest. Several tests chain calls, such as apply
 * then revert, to check that the recovery record puts the state back.
 */
using System.Text.Json;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using static Bridge.Themes.Tests.Place;

namespace Bridge.Themes.Tests;

/// <summary>Each of the window's calls, through BackEnd.Call on an installed folder.</summary>
public sealed class BackEndTests
{
    /// <summary>
    /// A fixed preview string, saved with a theme and expected back unchanged from ThemesPicture.
    /// </summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>A theme with its own name, accent, apps' variables and layout.</summary>
    static string Theme(string name, string text = "#f4f6fb") => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["meta"] = new { name },
        ["semantic"] = new Dictionary<string, string> { ["accent.primary"] = "#22d3ee", ["text.primary"] = text },
        ["apps"] = new { notes = new { paper = "#101820" } },
        ["layout"] = new { dock = "left" },
    });

    /// <summary>
    /// Creates an empty theme (from "") and saves Theme's JSON into it, returning the id the
    /// library chose; the text colour lets a test make the theme unreadable.
    /// </summary>
    static string Mine(BackEnd backEnd, string name = "Night Owl", string text = "#f4f6fb")
    {
        var id = Ask(backEnd, Methods.ThemesCreate, new { name, from = "" }).GetProperty("id").GetString()!;
        Ask(backEnd, Methods.ThemesSave, new { id, json = Theme(name, text) });
        return id;
    }

    /// <summary>Installs an app, "notes", with the manifest given.</summary>
    static void Notes(Place place, string manifest) => File.WriteAllText(
        Path.Combine(Directory.CreateDirectory(Path.Combine(place.Data, "packages", "notes")).FullName, "manifest.json"), manifest);

    /// <summary>
    /// ToString rather than GetString, so numbers and booleans read as text too.
    /// </summary>
    static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    [Fact]
    public void StateListsTheLibraryAndTheAppsWithTheirVariants()
    {
        using var place = new Place();
        // The manifest gives notes one variant with one choice, which State must pass through.
        Notes(place, """
            {"name": "Notes", "ui": "index.html", "contributes": {"variants": [{"id": "density", "label": "Density", "about": "How close lines sit",
              "choices": [{"id": "tight", "label": "Tight"}]}]}}
            """);
        using var backEnd = new BackEnd();

        var state = Ask(backEnd, Methods.ThemesState);

        // A fresh install reports owner "themes", look "custom" and theme "bridge-default".
        Assert.Equal(("themes", "custom", "bridge-default"), (Str(state, "owner"), Str(state, "look"), Str(state, "theme")));
        var themes = state.GetProperty("themes").EnumerateArray().ToList();
        Assert.Equal("bridge-default", Str(themes[0], "id"));
        // Nine library entries are expected to report their source as "preset".
        Assert.Equal(9, themes.Count(t => Str(t, "source") == "preset"));
        var app = Assert.Single(state.GetProperty("apps").EnumerateArray());
        Assert.Equal("Notes", Str(app, "name"));
        Assert.Equal("tight", Str(app.GetProperty("variants")[0].GetProperty("choices")[0], "id"));
    }

    [Fact]
    public void ReadGivesTheThemeAndWhereItCameFrom()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        var doc = Ask(backEnd, Methods.ThemesRead, new { id = "paper" });

        Assert.Equal("preset", Str(doc, "source"));
        Assert.Contains("\"Paper\"", Str(doc, "json"));
        // An unknown id throws Plain rather than answering null.
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesRead, new { id = "nowhere" }));
    }

    [Fact]
    public void ResolveBlocksWordsThatCantBeRead()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        var fine = Ask(backEnd, Methods.ThemesResolve, new { json = Theme("Fine") });
        // Text colour "#202020" makes text.primary a blocked problem, while the default "#f4f6fb"
        // passes.
        var dark = Ask(backEnd, Methods.ThemesResolve, new { json = Theme("Dark", text: "#202020") });

        Assert.False(fine.GetProperty("blocked").GetBoolean());
        // Resolving doesn't apply anything, so the active theme stays the default.
        Assert.Equal("bridge-default", Str(fine, "active"));
        Assert.True(dark.GetProperty("blocked").GetBoolean());
        Assert.Contains(dark.GetProperty("problems").EnumerateArray(), p => Str(p, "token") == "text.primary" && Str(p, "level") == "blocked");
    }

    [Fact]
    public void CreateSaveAndPictureKeepTheThemeAndDeleteRemovesIt()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        // Copying "paper" gets the id "paper-copy".
        var copy = Ask(backEnd, Methods.ThemesCreate, new { from = "paper" }).GetProperty("id").GetString()!;
        Assert.Equal("paper-copy", copy);
        Ask(backEnd, Methods.ThemesSave, new { id = copy, json = Theme("Paper, mine"), preview = Png });

        Assert.Contains("Paper, mine", Str(Ask(backEnd, Methods.ThemesRead, new { id = copy }), "json"));
        Assert.Equal(Png, Str(Ask(backEnd, Methods.ThemesPicture, new { id = copy }), "png"));
        Ask(backEnd, Methods.ThemesDelete, new { id = copy });
        // Delete removes the theme's file, checked on disk.
        Assert.False(File.Exists(ThemeStore.ThemeFile(place.Folder, copy)));
    }

    [Fact]
    public void PresetsAndTheThemeInUseStay()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        // Presets can't be saved over, an id with spaces and capitals is refused, presets and the
        // theme in use can't be deleted, an unknown method is refused, and parameters of the wrong
        // shape throw Plain rather than another exception.
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesSave, new { id = "paper", json = "{}" }));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesSave, new { id = "Not An Id", json = "{}" }));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesDelete, new { id = "paper" }));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesDelete, new { id = "bridge-default" }));
        Assert.Throws<Plain>(() => Ask(backEnd, "themes.nothing", new { }));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesRead, JsonDocument.Parse("[]").RootElement));
    }

    [Fact]
    public void ApplyIsPutBackByRevertAndStaysAfterKeep()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        // Each step's result is captured first and asserted at the end.
        var applied = Ask(backEnd, Methods.ThemesApply, new { id = "mono" });
        var trying = Ask(backEnd, Methods.ThemesState);
        Ask(backEnd, Methods.ThemesRevert);
        var reverted = ThemeStore.ReadState(place.Folder).Theme;
        Ask(backEnd, Methods.ThemesApply, new { id = "mono" });
        Ask(backEnd, Methods.ThemesKeep);
        // Revert after Keep has nothing left to put back, so "mono" stays.
        Ask(backEnd, Methods.ThemesRevert);

        Assert.Equal("mono", Str(applied, "active"));
        Assert.Equal("mono", Str(trying, "theme"));
        // While an apply waits for an answer, State reports a positive waiting value.
        Assert.True(trying.GetProperty("waiting").GetDouble() > 0);
        Assert.Equal("bridge-default", reverted);
        Assert.Equal("mono", ThemeStore.ReadState(place.Folder).Theme);
    }

    [Fact]
    public void ApplyRefusesUnreadableThemesAndAFolderItDoesntOwn()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        // Text "#202020" makes this saved theme blocked.
        var dark = Mine(backEnd, "Dark", text: "#202020");

        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesApply, new { id = dark }));
        // Once the folder's owner is "home", Apply is refused even for a readable preset, and the
        // theme stays the default.
        ThemeStore.SetOwner(place.Folder, "home");
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesApply, new { id = "mono" }));
        Assert.Equal("bridge-default", ThemeStore.ReadState(place.Folder).Theme);
    }

    [Fact]
    public void ResetReturnsToTheDefaultWithoutALayout()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        var mine = Mine(backEnd);
        Ask(backEnd, Methods.ThemesApply, new { id = mine });
        // Both a theme and a layout are in use before Reset.
        Ask(backEnd, Methods.ThemesUseLayout, new { id = mine });

        Ask(backEnd, Methods.ThemesReset);

        Assert.Equal("bridge-default", ThemeStore.ReadState(place.Folder).Theme);
        Assert.Null(ThemeStore.Layout(place.Folder));
        // Reset also rewrites active.json, whose theme field names the default.
        Assert.Equal("bridge-default", Str(ThemeStore.Json(Path.Combine(place.Folder, "active.json"))!.Value, "theme"));
    }

    [Fact]
    public void LiveShowsADraftUntilItIsStopped()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        // Showing a draft sets the state's theme to Library.Draft, and State reports trying.
        Ask(backEnd, Methods.ThemesLive, new { json = Theme("Draft") });
        var showing = Ask(backEnd, Methods.ThemesState);
        var drawn = ThemeStore.ReadState(place.Folder).Theme;
        // A null json stops showing, and the theme goes back to the default.
        Ask(backEnd, Methods.ThemesLive, new { json = (string?)null });

        Assert.True(showing.GetProperty("trying").GetBoolean());
        Assert.Equal(Library.Draft, drawn);
        Assert.Equal("bridge-default", ThemeStore.ReadState(place.Folder).Theme);
        Assert.False(Ask(backEnd, Methods.ThemesState).GetProperty("trying").GetBoolean());
        // An unreadable draft is refused.
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesLive, new { json = Theme("Dark", text: "#202020") }));
    }

    [Fact]
    public void UseLayoutPutsTheThemesLayoutInUseAndRevertTakesItAway()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        var mine = Mine(backEnd);

        // The theme's layout object is copied into the folder's layout; Revert removes it, and
        // "paper" has no layout to use.
        Ask(backEnd, Methods.ThemesUseLayout, new { id = mine });
        var used = ThemeStore.Layout(place.Folder)?.ToJsonString();
        Ask(backEnd, Methods.ThemesRevert);

        Assert.Equal("""{"dock":"left"}""", used);
        Assert.Null(ThemeStore.Layout(place.Folder));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.ThemesUseLayout, new { id = "paper" }));
    }

    [Fact]
    public void SetSavesOnlyTheSettingsGiven()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        // keepLayout set by one call survives a later call that leaves it out.
        Ask(backEnd, Methods.ThemesSet, new { keepLayout = true });

        var state = Ask(backEnd, Methods.ThemesSet, new { liveApply = true, setupDone = true });

        Assert.True(state.GetProperty("liveApply").GetBoolean());
        Assert.True(state.GetProperty("keepLayout").GetBoolean());
        Assert.True(state.GetProperty("setupDone").GetBoolean());
    }

    [Fact]
    public void FollowTakesTheActiveThemesVariablesForTheApp()
    {
        using var place = new Place();
        Notes(place, """{"name": "Notes", "ui": "index.html"}""");
        using var backEnd = new BackEnd();
        // Mine's theme gives notes the variable paper "#101820"; applying it makes that the active
        // theme's value.
        Ask(backEnd, Methods.ThemesApply, new { id = Mine(backEnd) });

        Ask(backEnd, Methods.ThemesFollow, new { id = "notes", follow = true });
        var following = Ask(backEnd, Methods.ThemesState).GetProperty("apps")[0].GetProperty("follow");
        Ask(backEnd, Methods.ThemesFollow, new { id = "notes", follow = false });

        Assert.Equal("#101820", Str(following, "paper"));
        // Not following leaves the app's follow object empty.
        Assert.Empty(Ask(backEnd, Methods.ThemesState).GetProperty("apps")[0].GetProperty("follow").EnumerateObject());
    }

    [Fact]
    public void ExportedThemesImportUnderAFreeId()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        // The export goes under the temp root, outside the library folder.
        var path = Path.Combine(place.Root, "paper.bridgetheme");

        Assert.Equal(path, Str(Ask(backEnd, Methods.ThemesExport, new { id = "paper", path }), "path"));
        var imported = Ask(backEnd, Methods.ThemesImport, new { path });

        // Importing beside the existing "paper" gets the id "paper-2" and keeps the name "Paper";
        // its source becomes "mine".
        Assert.Equal(("paper-2", "Paper"), (Str(imported, "id"), Str(imported, "name")));
        Assert.Equal("mine", Str(Ask(backEnd, Methods.ThemesRead, new { id = "paper-2" }), "source"));
    }

    [Fact]
    public void PublishingAgainMakesANewVersionOfTheSameStoreItem()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        var mine = Mine(backEnd);
        var body = Str(Ask(backEnd, Methods.ThemesRead, new { id = mine }), "json");

        // The same body posted twice: the first answer is 201 and the second 200, the second isn't
        // offline, and only one file is kept in the store cache.
        var first = Ask(backEnd, Methods.StoreRequest, new { method = "POST", path = "/themes", body });
        var again = Ask(backEnd, Methods.StoreRequest, new { method = "POST", path = "/themes", body });
        var listed = Ask(backEnd, Methods.StoreRequest, new { method = "GET", path = "/themes?filter=featured" });

        Assert.Equal((201, 200), (first.GetProperty("status").GetInt32(), again.GetProperty("status").GetInt32()));
        Assert.False(again.GetProperty("offline").GetBoolean());
        // The answer to the repeat carries the id "night-owl".
        Assert.Contains("\"id\":\"night-owl\"", Str(again, "json"));
        Assert.Single(Directory.GetFiles(Path.Combine(place.Folder, "cache", "store")));
        // A GET passes through Store untouched; the featured list comes back in the order
        // asserted.
        var featured = JsonDocument.Parse(Str(listed, "json")).RootElement.GetProperty("themes").EnumerateArray().Select(t => Str(t, "id"));
        Assert.Equal(["smoked", "liquid", "frost", "clear"], featured);
    }

    [Fact]
    public void StoreInstallImportsTheThemeAsTheStores()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();

        // Installing "smoked" lands as "smoked-2" because the installed theme already holds
        // "smoked", and its source reads "store"; an id the store can't give throws Plain.
        var installed = Ask(backEnd, Methods.StoreInstall, new { id = "smoked" });

        Assert.Equal("smoked-2", Str(installed, "id"));
        Assert.Equal("store", Str(Ask(backEnd, Methods.ThemesRead, new { id = "smoked-2" }), "source"));
        Assert.Throws<Plain>(() => Ask(backEnd, Methods.StoreInstall, new { id = "nowhere" }));
    }

    [Fact]
    public void PopOutAndPickedAreHandedToTheHost()
    {
        using var place = new Place();
        using var backEnd = new BackEnd();
        var told = new List<(string, string)>();
        // The handler serializes whatever Notify passes, so the assert compares the data as JSON.
        backEnd.Notify += (method, data) => told.Add((method, JsonSerializer.Serialize(data)));

        Ask(backEnd, Methods.ThemesPopOut, new { id = "paper" });
        Ask(backEnd, Methods.ThemesPicked, new { part = "dock" });

        Assert.Equal([(Methods.ThemesPopOut, """{"id":"paper"}"""), (Methods.ThemesPicked, """{"part":"dock"}""")], told);
    }

    [Fact]
    public void AnApplyLeftUnansweredIsPutBackWhenTheBackEndStarts()
    {
        using var place = new Place();
        // The BackEnd is disposed right after Apply, leaving the change unanswered.
        using (var backEnd = new BackEnd()) Ask(backEnd, Methods.ThemesApply, new { id = "mono" });
        var was = Path.Combine(place.Folder, "applied-was.json");
        // The record's "at" becomes 1 and its old value moves to a key "x", so the recorded time
        // reads as long past when the next BackEnd starts.
        File.WriteAllText(was, File.ReadAllText(was).Replace("\"at\":", "\"at\":1,\"x\":"));

        // A BackEnd is only constructed and disposed; the test expects that alone to put the
        // default theme back.
        using (new BackEnd()) { }

        Assert.Equal("bridge-default", ThemeStore.ReadState(place.Folder).Theme);
    }
}
