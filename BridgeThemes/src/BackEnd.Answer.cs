/*
 * Turns each method the window calls into one answer: Answer switches on the method name, reads
 * the parameters into the shape that method needs, and works through the theme store, the library,
 * the recovery record and the store client, all rooted at _folder. Anything the window should show
 * is thrown as Plain with a sentence for the user. Apply and UseLayout record the present state
 * with ThemeRecovery.Remember before they change it, so a later Keep, Revert or Reset has
 * something to act on. Store passes requests through, and for a repeat publish it adds the earlier
 * store id and key so the same store item is updated.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Themes.Contracts;

namespace Bridge.Themes;

sealed partial class BackEnd
{
    /// <summary>A request for the Theme Store, as the window sends it.</summary>
    sealed class StoreCall
    {
        /// <summary>
        /// Method and Path go to the store as given; only "POST" to "/themes" with a body is
        /// treated as publishing in Store.
        /// </summary>
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        public string? Body { get; set; }
    }

    /// <summary>
    /// One shared Ack, answered by every method that has nothing else to return.
    /// </summary>
    static readonly Ack Done = new() { Ok = true };

    /// <summary>One answer for each of the window's methods.</summary>
    object? Answer(string method, JsonElement? param)
    {
        // Names not listed fall to default and throw, so the window gets either an answer or a
        // message.
        switch (method)
        {
            case Methods.ThemesState:
                return State();
            case Methods.ThemesRead:
            {
                var id = Read<ThemeId>(param).Id;
                // A missing theme is reported in words rather than as a null result.
                var theme = ThemeStore.ReadTheme(_folder, id) ?? throw new Plain("That theme isn't in the library any more.");
                return new ThemeDoc { Id = id, Json = theme.GetRawText(), Source = Library.Source(id, theme, _presets) };
            }
            case Methods.ThemesResolve:
            {
                // The draft text is parsed under the Library.Draft id and checked as an element;
                // only its problems are kept, and Active reports the applied theme, which checking
                // leaves alone.
                var (_, problems) = Work(JsonSerializer.SerializeToElement(Library.Parse(Read<ThemeJson>(param).Json, Library.Draft)));
                return new ThemeResolved { Problems = problems, Blocked = Readability.Blocked(problems), Active = ThemeStore.ReadState(_folder).Theme };
            }
            case Methods.ThemesCreate:
            {
                var from = Read<ThemeFrom>(param);
                return new ThemeId { Id = Library.Create(_folder, from.From, from.Name) };
            }
            case Methods.ThemesSave:
            {
                var save = Read<ThemeSave>(param);
                Library.Save(_folder, save.Id, save.Json, save.Preview, _presets);
                return Done;
            }
            case Methods.ThemesDelete:
                Library.Delete(_folder, Read<ThemeId>(param).Id, _presets);
                return Done;
            case Methods.ThemesPicture:
                return new ThemePicture { Png = Library.Picture(_folder, Read<ThemeId>(param).Id) };
            case Methods.ThemesApply:
            {
                // Owned comes first, so a folder owned elsewhere is refused before anything is
                // read or written.
                Owned();
                var id = Read<ThemeId>(param).Id;
                var theme = ThemeStore.ReadTheme(_folder, id) ?? throw new Plain("That theme isn't in the library any more.");
                var (_, problems) = Work(theme);
                // The readability check runs before any write, so a blocked theme leaves the state
                // as it was.
                if (Readability.Blocked(problems))
                    throw new Plain("That theme can't be applied: some of its words can't be read. Fix what the badge lists first.");
                // A live draft still showing is stopped first, so it isn't left drawn over the
                // applied theme.
                if (Library.Showing(_folder)) Library.StopShowing(_folder);
                // Recorded first, so the change can be kept or put back.
                ThemeRecovery.Remember(_folder);
                // Look is set to "custom" along with the theme id.
                ThemeStore.Update(_folder, s => s with { Look = "custom", Theme = id });
                return new ThemeResolved { Problems = problems, Active = id };
            }
            case Methods.ThemesKeep:
                ThemeRecovery.Keep(_folder);
                return Done;
            case Methods.ThemesRevert:
                ThemeRecovery.Revert(_folder);
                return Done;
            case Methods.ThemesReset:
                ThemeRecovery.Reset(_folder);
                return Done;
            case Methods.ThemesLive:
            {
                var json = Read<ThemeLive>(param).Json;
                // A null json stops the live draft; any other text is shown in its place.
                if (json is null) Library.StopShowing(_folder);
                else Library.Show(_folder, json);
                return Done;
            }
            case Methods.ThemesUseLayout:
            {
                // Refused unless the theme exists and its "layout" is a JSON object; a missing
                // theme, a missing layout and a non-object layout all give the same message.
                if (ThemeStore.ReadTheme(_folder, Read<ThemeId>(param).Id) is not { } theme
                    || !theme.TryGetProperty("layout", out var layout) || layout.ValueKind != JsonValueKind.Object)
                    throw new Plain("That theme has no layout to use.");
                // Remembered before the layout is set, so Revert can take the layout away again.
                ThemeRecovery.Remember(_folder);
                ThemeStore.SetLayout(_folder, JsonNode.Parse(layout.GetRawText()));
                return Done;
            }
            case Methods.ThemesSet:
            {
                var options = Read<ThemesOptions>(param);
                // A setting left null in the request keeps its stored value, so the window can
                // send only the settings it changes.
                ThemeStore.Update(_folder, s => s with
                {
                    LiveApply = options.LiveApply ?? s.LiveApply, KeepLayout = options.KeepLayout ?? s.KeepLayout,
                });
                // SetupDone is kept in the app's own state, not in the theme state; State() then
                // reports all three settings.
                if (options.SetupDone is { } done) _own?.SetState("setup", JsonSerializer.SerializeToElement(done));
                return State();
            }
            case Methods.ThemesFollow:
            {
                var follow = Read<ThemeAppFollow>(param);
                // The app id is checked against ThemeStore.Id before it becomes part of a file
                // name under "apps".
                if (!ThemeStore.Id.IsMatch(follow.Id)) throw new Plain("That app isn't installed.");
                // Following takes the active theme's own variables for the app; not following, none.
                var active = ThemeStore.ReadTheme(_folder, ThemeStore.ReadState(_folder).Theme) ?? JsonDocument.Parse("{}").RootElement;
                // Following takes the active theme's variables for this app, or an empty set when
                // it has none; not following always writes an empty set.
                var variables = follow.Follow && ThemeResolver.Resolve(active).Apps.TryGetValue(follow.Id, out var own) ? own : new();
                // The file holds a single "follow" object, replaced whole on each call.
                ThemeStore.Write(Path.Combine(_folder, "apps", follow.Id + ".json"), new JsonObject
                {
                    ["follow"] = JsonSerializer.SerializeToNode(variables),
                }.ToJsonString());
                return Done;
            }
            case Methods.ThemesExport:
            {
                var id = Read<ThemeId>(param).Id;
                // The same param is read twice, once for the id and once for an optional path;
                // with no path a save dialog opens, named after the theme.
                var path = Read<ThemePath>(param).Path ?? Dialogs.Save(Name(id));
                // A cancelled dialog leaves path null: nothing is exported and the answer carries
                // a null path.
                if (path is not null) Library.Export(_folder, id, path);
                return new ThemePath { Path = path };
            }
            case Methods.ThemesImport:
            {
                var path = Read<ThemePath>(param).Path ?? Dialogs.Open();
                // Cancelling the open dialog answers null rather than throwing.
                if (path is null) return null;
                var (id, name, problems) = Library.Import(_folder, path, _presets);
                return new { Id = id, Name = name, Problems = problems };
            }
            case Methods.StoreRequest:
                return Store(Read<StoreCall>(param));
            case Methods.StoreInstall:
            {
                // A package the store can't give is reported as a message.
                var file = _store.Package(Read<ThemeId>(param).Id) ?? throw new Plain("That theme couldn't be fetched from the Theme Store. Try again later.");
                var (id, name, problems) = Library.Import(_folder, file, _presets, fromStore: true);
                return new { Id = id, Name = name, Problems = problems };
            }
            // The host opens the window, and the window shows the part picked.
            case Methods.ThemesPopOut:
                // With no handler attached the call still answers Done and nothing else happens.
                Notify?.Invoke(method, Read<ThemeId>(param));
                return Done;
            case Methods.ThemesPicked:
                Notify?.Invoke(method, Read<ThemePicked>(param));
                return Done;
            default:
                throw new Plain("Bridge Themes can't do that.");
        }
    }

    /// <summary>A theme's name, or its id when it has none.</summary>
    string Name(string id) =>
        ThemeStore.ReadTheme(_folder, id) is { } theme && theme.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
            ? Setup.String(meta, "name") ?? id : id;

    /// <summary>
    /// Hands a request to the Theme Store. Publishing one of the library's themes (POST /themes)
    /// sends its earlier store id and key, so the store makes a new version of the same item, then
    /// remembers what the store answered and sends the theme's picture.
    /// </summary>
    StoreAnswer Store(StoreCall call)
    {
        var body = call.Body;
        JsonObject? theme = null;
        // Only a publish with a body is parsed; text that isn't JSON leaves theme null and is sent
        // unchanged.
        if (call is { Method: "POST", Path: "/themes" } && body is not null)
            try { theme = JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { }
        // local is set only when meta.id is a string naming a theme in this library; otherwise
        // nothing is remembered after the send.
        var local = theme?["meta"] is JsonObject meta && meta["id"] is JsonValue v && v.TryGetValue<string>(out var s)
            && ThemeStore.ReadTheme(_folder, s) is not null ? s : null;
        // Published gives this theme's earlier store record, if it was published before.
        var was = local is null ? null : Published(local);
        if (theme is not null && was is { } earlier)
        {
            // The earlier store id goes into the body's meta so the store treats the publish as
            // the same item.
            theme["meta"]!["storeId"] = earlier.AppId;
            body = theme.ToJsonString();
        }

        // The earlier key, if any, is sent along with the request.
        var (status, json) = _store.Send(call.Method, call.Path, body!, was?.Key);
        // Only a 200 or 201 answer for a library theme, carrying a string id, is remembered.
        if (local is not null && status is 200 or 201
            && JsonNode.Parse(json) is JsonObject answer && answer["id"] is JsonValue i && i.TryGetValue<string>(out var storeId))
        {
            // A key in the answer replaces the earlier one; with neither, an empty key is stored.
            var key = answer["key"] is JsonValue k && k.TryGetValue<string>(out var given) ? given : was?.Key ?? "";
            Remember(local, storeId, key);
            // The picture is kept as base64 and sent as bytes, and only when there is one.
            if (Library.Picture(_folder, local) is { Length: > 0 } png) _store.SendPicture(storeId, Convert.FromBase64String(png), key);
        }
        // A status of 0 is reported as Offline.
        return new StoreAnswer { Status = status, Json = json, Offline = status == 0 };
    }
}
