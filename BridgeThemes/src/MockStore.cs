/*
 * Answers Theme Store requests from local files. Send parses a method and a path with an optional
 * query string, then routes it to listing, fetching, publishing, reporting or update checks. Every
 * route works on a fresh read of the catalogue, which holds the bundled presets in Gallery order
 * followed by the themes published under Root/cache/store. A theme's place in that order decides
 * whether its card is featured. Publishing writes into the published folder, so the next Catalogue
 * read includes it, and Package zips any catalogue theme into Root/cache/downloads.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Themes.Contracts;

namespace Bridge.Themes;

/// <summary>
/// A stand-in Theme Store that lives beside the app.
///
/// It answers the same requests the store client sends, out of the presets
/// that ship with the app and the themes published into cache/store/.
/// </summary>
internal sealed class MockStore : IThemeStore
{
    /// <summary>
    /// Caps the byte size of preset and published files that Catalogue reads, and the character
    /// length of a body sent to be published.
    /// </summary>
    const long MaxBytes = 1048576;

    readonly string Root;     // the themes folder; published themes live in Root/cache/store
    readonly string Presets;  // the folder of bundled presets

    public MockStore(string folder, string presetsDir)
    {
        Root = folder; Presets = presetsDir;
    }

    /// <summary>
    /// Built from Root on each use, so nothing needs the folder to exist until a publish creates
    /// it.
    /// </summary>
    string Published => Path.Combine(Root, "cache", "store");

    /// <summary>
    /// The presets that ship beside the app, then every theme published here.
    /// Files that are too big or are not a JSON object are skipped.
    /// </summary>
    IEnumerable<(string id, JsonElement theme, bool mine, DateTime updated)> Catalogue()
    {
        // Only names listed in Gallery are read, so other files in the presets folder never
        // appear; a missing, oversized or unparseable preset is skipped silently.
        foreach (var id in Gallery)
        {
            var file = Path.Combine(Presets, id + ".json");
            if (!File.Exists(file) || new FileInfo(file).Length > MaxBytes) continue;
            JsonElement? el = null;
            // Clone keeps the root element usable after the document is disposed at the end of the
            // try.
            try { using var doc = JsonDocument.Parse(File.ReadAllText(file)); el = doc.RootElement.Clone(); }
            catch (Exception e) when (e is JsonException or IOException) { }
            // A file that parsed to an array or scalar is dropped here, as is one whose parse
            // failed and left el null.
            if (el is { ValueKind: JsonValueKind.Object } theme)
                yield return (id, theme, false, File.GetLastWriteTimeUtc(file));
        }
        if (!Directory.Exists(Published)) yield break;
        // At most 200 published files are read, in file-system order. A published id may equal a
        // preset id, and lookups by id then find the preset first because presets come earlier.
        foreach (var file in Directory.EnumerateFiles(Published, "*.json").Take(200))
        {
            JsonElement? el = null;
            try
            {
                // The size check sits inside the try so that a file which vanishes after
                // enumeration is skipped rather than thrown.
                if (new FileInfo(file).Length > MaxBytes) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(file)); el = doc.RootElement.Clone();
            }
            catch (Exception e) when (e is JsonException or IOException) { }
            if (el is { ValueKind: JsonValueKind.Object } theme)
                yield return (Path.GetFileNameWithoutExtension(file), theme, true, File.GetLastWriteTimeUtc(file));
        }
    }

    // ----------------------------- IThemeStore ------------------------

    static readonly string[] Gallery =
    {
        "smoked", "liquid", "frost", "clear", "graphite", "jewel",
        "mono", "paper", "high-contrast",
    };

    /// <summary>
    /// Only a theme that was published from here may be given a picture.
    /// </summary>
    public int SendPicture(string id, byte[] png, string key)
        => Catalogue().Any(c => c.id == id && c.mine) ? 200 : 403;

    /// <summary>
    /// Returns a status code with a JSON body. Routes match on the method and the slash-split path
    /// segments, so "/themes/" and "themes" reach the same route.
    /// </summary>
    public (int, string) Send(string method, string path, string body, string? key = null)
    {
        // Pairs split on '&' and then on the first '='; a repeated key keeps its last value and a
        // bare key maps to "". For example, "?q=deep+sea&sort=name" gives q "deep sea" and sort
        // "name".
        var q = new Dictionary<string, string>(StringComparer.Ordinal);
        int at = path.IndexOf('?');
        if (at >= 0)
        {
            foreach (var kv in path[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = kv.Split('=', 2);
                q[Uri.UnescapeDataString(p[0])] = p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "";
            }
            path = path[..at];
        }
        var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The catalogue is read once per request, so every step of a route, including the taken-id
        // set in a publish, sees the same snapshot.
        var all = Catalogue().ToList();

        if (method == "GET" && parts is ["themes"])
        {
            // Cards take their index in the full catalogue, before search and filter, so featured
            // stays tied to catalogue order whatever the query.
            var list = all.Select((c, i) => Card(c.id, c.theme, c.mine, c.updated, i)).ToList();
            if (q.TryGetValue("q", out var needle) && needle.Trim().Length > 0)
                list = list.Where(c => $"{c["name"]} {c["author"]} {c["description"]}".Contains(needle.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // The filter runs after the search. "new" keeps the six latest by their yyyy-MM-dd
            // string, which orders like the date, and an unknown or missing filter keeps
            // everything.
            IEnumerable<JsonObject> pick = q.GetValueOrDefault("filter") switch
            {
                "featured" => list.Where(c => c["featured"]!.GetValue<bool>()),
                "new" => list.OrderByDescending(c => c["updated"]!.GetValue<string>(), StringComparer.Ordinal).Take(6),
                "dynamic" => list.Where(c => c["dynamic"]!.GetValue<bool>()),
                "wallpaper" => list.Where(c => c["wallpaper"]!.GetValue<bool>()),
                _ => list,
            };
            list = pick.ToList();
            // The sort runs last; an unknown or missing sort leaves the filtered order unchanged.
            list = q.GetValueOrDefault("sort") switch
            {
                "name" => list.OrderBy(c => c["name"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase).ToList(),
                "new" => list.OrderByDescending(c => c["updated"]!.GetValue<string>(), StringComparer.Ordinal).ToList(),
                _ => list,
            };
            return (200, new JsonObject { ["themes"] = new JsonArray(list.ToArray<JsonNode?>()) }.ToJsonString());
        }

        // An unknown id falls through to the final 404.
        if (method == "GET" && parts is ["themes", var id])
        {
            var place = all.FindIndex(c => c.id == id);
            if (place >= 0)
            {
                var c = all[place];
                var card = Card(c.id, c.theme, c.mine, c.updated, place);
                // The detail card adds the full theme and its size in characters of raw JSON text.
                card["theme"] = JsonNode.Parse(c.theme.GetRawText());
                card["size"] = c.theme.GetRawText().Length;
                return (200, card.ToJsonString());
            }
        }

        if (method == "POST" && parts is ["themes"])
        {
            // Refused with 413 before any parsing is attempted.
            if (body is null || body.Length > MaxBytes) return (413, "{ \"error\": \"That theme is too big.\" }");
            JsonObject root;
            // A Plain exception from Library.Parse becomes a 422 carrying its message.
            try { root = Library.Parse(body, "x"); }
            catch (Plain e) { return (422, new JsonObject { ["error"] = e.Message }.ToJsonString()); }
            // The theme is resolved the same way Card resolves it. It is refused only when
            // Readability.Blocked says so, and the problems are then serialized with Rpc.Json.
            var r = ThemeResolver.Resolve(JsonSerializer.SerializeToElement(root), null);
            var problems = Readability.Check(r.Tokens, r.Skin);
            if (Readability.Blocked(problems))
                // The rejection names what to fix, so no client has to
                // re-derive readability to find out why it was refused.
                return (422, new JsonObject
                {
                    ["error"] = "Some of its words can't be read. Fix what the readability badge lists, then publish again.",
                    ["problems"] = JsonSerializer.SerializeToNode(problems, Rpc.Json),
                }.ToJsonString());
            var name = root["meta"]!["name"]!.GetValue<string>();
            Directory.CreateDirectory(Published);
            // Both preset and published ids count as taken, so a new id collides with neither.
            var taken = all.Select(c => c.id).ToHashSet(StringComparer.Ordinal);
            // A republish keeps its storeId only when it matches ThemeStore.Id and a published
            // file with that id already exists, so a preset id cannot be reused. That case
            // overwrites the file and returns 200; any other case gets a fresh id and a 201 that
            // includes a key.
            string? existing = root["meta"]?["storeId"] is JsonValue v && v.TryGetValue<string>(out var sid)
                    && ThemeStore.Id.IsMatch(sid) && File.Exists(Path.Combine(Published, sid + ".json")) ? sid : null;
            string saved = existing ?? Library.NewId(Published, name, taken);
            // The stored copy carries its store id in meta.id, and source and storeId are removed
            // before it is written.
            root["meta"]!["id"] = saved;
            ((JsonObject)root["meta"]!).Remove("source");
            ((JsonObject)root["meta"]!).Remove("storeId");
            ThemeStore.Write(Path.Combine(Published, saved + ".json"), root.ToJsonString());
            return existing is not null
                ? (200, new JsonObject { ["id"] = saved, ["status"] = "listed" }.ToJsonString())
                : (201, new JsonObject { ["id"] = saved, ["key"] = "here-" + saved, ["status"] = "listed" }.ToJsonString());
        }

        // Gives 404 for an unknown id and otherwise 202; nothing is recorded.
        if (method == "POST" && parts is ["themes", var rid, "report"])
        {
            if (!all.Any(c => c.id == rid)) return (404, "{}");
            return (202, "{}");
        }

        if (method == "GET" && parts is ["updates"])
        {
            // Each id@version pair comes back only when the theme here is newer.
            var have = q.GetValueOrDefault("have", "");
            var list = new JsonArray();
            foreach (var pair in have.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = pair.Split('@', 2);
                if (p.Length != 2) continue;
                var c = all.FirstOrDefault(x => x.id == p[0]);
                if (c.id is null) continue;
                var v = Str(c.theme, "meta", "version", "1.0.0");
                // Version treats a missing part as lower, so a theme at "1.0.0" counts as newer
                // than a client holding "1.0".
                if (Newer(v, p[1])) list.Add(new JsonObject { ["id"] = c.id, ["version"] = v });
            }
            return (200, new JsonObject { ["updates"] = list }.ToJsonString());
        }

        // Catch-all for unmatched routes.
        return (404, "{ \"error\": \"There is no such thing in the Theme Store.\" }");
    }

    /// <summary>
    /// Whether version <paramref name="a"/> is later than <paramref name="b"/>;
    /// a version that does not parse is never newer.
    /// </summary>
    internal static bool Newer(string a, string b)
        => Version.TryParse(a, out var x) && Version.TryParse(b, out var y) && x > y;

    /// <summary>
    /// What the gallery shows of a theme: its name, author, colours, the
    /// ground to draw it against and which parts it brings. The client does
    /// the deciding out of it.
    /// </summary>
    static JsonObject Card(string id, JsonElement theme, bool mine, DateTime updated, int place)
    {
        // Cards read resolved tokens through T, which falls back to a fixed value when a token is
        // absent.
        var r = ThemeResolver.Resolve(theme, null);
        string T(string k, string fallback) => r.Tokens.TryGetValue(k, out var s) ? s : fallback;
        // The surface is skin.surface, then glass.tint, then a fixed dark colour when neither
        // parses.
        var surface = Readability.Parse(T("skin.surface", "")) ?? Readability.Parse(T("glass.tint", "")) ?? new Readability.Rgba(0.05, 0.05, 0.08, 1);
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = Str(theme, "meta", "name", id),
            ["author"] = mine ? "You" : Str(theme, "meta", "author", "Bridge"),
            ["description"] = Str(theme, "meta", "description", ""),
            ["version"] = Str(theme, "meta", "version", "1.0.0"),
            ["accent"] = T("accent.primary", "#2cc9b6"),
            ["accent2"] = T("accent.secondary", "#6e47e8"),
            ["ink"] = T("text.primary", "#f4f6fb"),
            // the surface laid over the opaque wallpaper base, so a
            // translucent theme is not shown against black
            ["ground"] = ThemeColours.Hex(surface.Over((Readability.Parse(T("wallpaper.base", "")) ?? new Readability.Rgba(0.04, 0.05, 0.09, 1)) with { A = 1 }).Rgb),
            ["dynamic"] = Str(theme, "accentSource", "type", "") == "wallpaper",
            ["wallpaper"] = theme.TryGetProperty("wallpaper", out var wp) && wp.ValueKind == JsonValueKind.Object,
            ["layout"] = theme.TryGetProperty("layout", out var lay) && lay.ValueKind == JsonValueKind.Object,
            ["fonts"] = theme.TryGetProperty("fonts", out var fo) && fo.ValueKind == JsonValueKind.Object,
            ["radius"] = double.TryParse(T("shape.radius", "16").Replace("px", ""),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rr) ? rr : 16,
            ["featured"] = !mine && place < 4,
            ["mine"] = mine,
            ["updated"] = updated.ToString("yyyy-MM-dd"),
        };
    }
    /// <summary>
    /// Returns e[a][b] only when a is an object and b a string, so a numeric meta.version yields
    /// the fallback.
    /// </summary>
    static string Str(JsonElement e, string a, string b, string fallback = "")
        => e.TryGetProperty(a, out var s) && s.ValueKind == JsonValueKind.Object
           && s.TryGetProperty(b, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback;

    /// <summary>
    /// The theme packed as a download in cache/downloads, with its id written
    /// into its meta. Null when there is no such theme.
    /// </summary>
    public string? Package(string id)
    {
        // The default tuple has a null id when nothing matches, and the first match wins, as in
        // Send.
        var c = Catalogue().FirstOrDefault(x => x.id == id);
        if (c.id is null) return null;
        var folder = Path.Combine(Root, "cache", "downloads");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, id + ".bridgetheme");
        // ZipArchiveMode.Create opens with CreateNew and would throw on an existing file, so an
        // earlier download is removed first.
        if (File.Exists(file)) File.Delete(file);
        // The writer is disposed before the archive, so the entry is flushed before the zip
        // closes; the text is UTF-8 without a BOM.
        using (var z = ZipFile.Open(file, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("theme.json").Open(), new UTF8Encoding(false)))
        {
            // meta is created when absent, so every package carries the catalogue id, which for a
            // preset is its file name.
            var theme = JsonNode.Parse(c.theme.GetRawText())!.AsObject();
            (theme["meta"] ??= new JsonObject())["id"] = id;
            w.Write(theme.ToJsonString());
        }
        return file;
    }
}
