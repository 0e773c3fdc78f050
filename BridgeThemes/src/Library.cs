using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Themes.Contracts;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Bridge.Themes;

internal static class Library
{
  public const string Draft = "live-draft";
  internal const long MaxPackage = 256 * 1024 * 1024, MaxEntry = 200 * 1024 * 1024;
  private const int MaxEntries = 64;
  internal const int MaxPicture = 4 * 1024 * 1024;
  public static HashSet<string> Presets(string? dir = null)
  {
    dir ??= Path.Combine(AppContext.BaseDirectory, "presets");
    var ids = new HashSet<string>(StringComparer.Ordinal);
    if (Directory.Exists(dir))
      foreach (var f in Directory.EnumerateFiles(dir, "*.json").Take(MaxEntries))
        ids.Add(Path.GetFileNameWithoutExtension(f));
    return ids;
  }
  private static string? Str(System.Text.Json.JsonElement e, params string[] path)
  {
    foreach (var p in path)
    {
      if (e.ValueKind != System.Text.Json.JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null;
    }
    return e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
  }
  public static string Source(string id, System.Text.Json.JsonElement theme, HashSet<string> presets) =>
    presets.Contains(id) ? "preset" : Str(theme, "meta", "source") == "store" ? "store" : "mine";
  /// <summary>
  /// "store" and any other source sort after mine and presets.
  /// </summary>
  internal static int SourceOrder(string source) => source switch { "mine" => 0, "preset" => 1, _ => 2 };
  public static List<ThemeItem> Items(string folder, HashSet<string> presets)
  {
    var list = new List<ThemeItem>();
    if (!Directory.Exists(ThemeStore.Library(folder))) return list;
    // At most 500 packages are listed. The draft is never listed.
    foreach (var f in Directory.EnumerateFiles(ThemeStore.Library(folder), "*.bridgetheme").Take(500))
    {
      var id = Path.GetFileNameWithoutExtension(f);
      if (id == Draft) continue;
      if (ThemeStore.ReadTheme(folder, id) is not { } theme) continue;
      var resolved = ThemeResolver.Resolve(theme);
      string T(string k, string fallback) => resolved.Tokens.TryGetValue(k, out var v) ? v : fallback;
      var surface = Readability.Parse(T("skin.surface", ""))
                    ?? Readability.Parse(T("glass.tint", ""))
                    ?? new Readability.Rgba(0.05, 0.05, 0.08, 1);
      // A radius like "16px" is read as 16. A value that can't be parsed leaves Radius at 0.
      _ = double.TryParse(T("shape.radius", "16").Replace("px", ""),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rad);
      list.Add(new ThemeItem
      {
        Id = id,
        Name = Str(theme, "meta", "name") ?? id,
        Author = Str(theme, "meta", "author") ?? "",
        Description = Str(theme, "meta", "description") ?? "",
        Version = Str(theme, "meta", "version") ?? "1.0.0",
        Accent = T("accent.primary", "#2cc9b6"),
        Accent2 = T("accent.secondary", "#6e47e8"),
        Ink = T("text.primary", "#f4f6fb"),
        Ground = ThemeColours.Hex(
          surface.Over((Readability.Parse(T("wallpaper.base", "")) ?? new Readability.Rgba(0.04, 0.05, 0.09, 1)) with { A = 1 }).Rgb),
        Radius = rad,
        Source = Source(id, theme, presets),
        Dynamic = Str(theme, "accentSource", "type") == "wallpaper",
        Layout = theme.TryGetProperty("layout", out var ly) && ly.ValueKind == System.Text.Json.JsonValueKind.Object,
        Picture = HasPicture(f) ? File.GetLastWriteTimeUtc(f).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""
      });
    }
    // my-bridge first, then the user's own themes, the presets and the store's, each A to Z, case-blind, with bridge-default heading its group
    return list.OrderBy(i => i.Id == "my-bridge" ? -1 : SourceOrder(i.Source))
               .ThenBy(i => i.Id == "bridge-default" ? "" : i.Name, StringComparer.OrdinalIgnoreCase).ToList();
  }
  public static string NewId(string folder, string name, HashSet<string>? taken = null)
  {
    // An id is free only if it is not the draft, not in the caller's taken set (presets on import)
    // and has no file on disk.
    bool Free(string id) => id != Draft && taken?.Contains(id) != true &&
      !File.Exists(ThemeStore.ThemeFile(folder, id));
    var sb = new StringBuilder();
    foreach (var ch in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
    {
      if (ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9') sb.Append(ch);
      else if (ch is ' ' or '-' or '_' && sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
      if (sb.Length >= 40) break;
    }
    var baseId = sb.ToString().Trim('-');
    // A name with no letters or digits, such as all symbols, falls back to "theme".
    if (baseId.Length == 0 || !ThemeStore.Id.IsMatch(baseId)) baseId = "theme";
    if (Free(baseId)) return baseId;
    for (var n = 2; n < 1000; n++)
    {
      var candidate = $"{baseId}-{n}";
      if (Free(candidate)) return candidate;
    }
    // Once all 998 numbered ids are taken, a GUID is used instead: "-" plus 32 hex digits gives
    // baseId.Length + 33 chars, capped at 62. For example, a 40-char base keeps only 21 of the
    // digits.
    return $"{baseId}-{Guid.NewGuid():N}"[..Math.Min(62, baseId.Length + 33)];
  }
  /// <summary>Read a theme's JSON, put the id in its header, make sure there is a name, and stamp the schema version.</summary>
  public static JsonObject Parse(string json, string id)
  {
    if (json.Length > 1 * 1024 * 1024) throw new Plain("That theme is too big to be a theme.");
    JsonObject theme;
    try { theme = JsonNode.Parse(json, null, new System.Text.Json.JsonDocumentOptions { MaxDepth = 12 }) as JsonObject ?? throw new Plain("That isn't a theme."); }
    catch (System.Text.Json.JsonException) { throw new Plain("That isn't a theme."); }
    // A missing meta, or one that isn't an object, is replaced with an empty object so id and name
    // can be set.
    if (theme["meta"] is not JsonObject meta) theme["meta"] = meta = new JsonObject();
    meta["id"] = id;
    // A name that is missing, not a string or blank becomes the id. A name longer than 60 chars is
    // cut to 60.
    if (theme["meta"]?["name"] is not JsonValue nv || !nv.TryGetValue<string>(out var nm) || string.IsNullOrWhiteSpace(nm)) meta["name"] = id;
    else if (nm.Length > 60) meta["name"] = nm[..60];
    theme["schemaVersion"] = 1;
    return theme;
  }
  /// <summary>Validate, then save. Throws Plain in words Bridge can speak.</summary>
  public static void Save(string folder, string id, string json, string? previewPng, HashSet<string> presets)
  {
    if (!ThemeStore.Id.IsMatch(id) || id == Draft)
      throw new Plain("That theme couldn't be saved.");
    if (presets.Contains(id))
      throw new Plain("That theme comes with Bridge Themes. Duplicate it to change it.");
    var theme = Parse(json, id);

    ThemeStore.SaveTheme(folder, id, theme);
    if (previewPng is not null)
      SetPreview(folder, id, previewPng);
  }
  private static bool IsPng(byte[] png) => png.Length is >= 8 and <= MaxPicture &&
    png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
  private static bool HasPicture(string package)
  {
    try
    {
      using var zip = System.IO.Compression.ZipFile.OpenRead(package);
      var entry = zip.GetEntry("preview.png");
      // A PNG signature alone is 8 bytes, so a picture must be larger than that to hold any image.
      return entry is not null && entry.Length is > 8 and <= MaxPicture;
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return false; }
  }
  /// <summary>Hand a theme's picture to the UI as base64, straight out of the file.</summary>
  public static string Picture(string folder, string id)
  {
    if (!ThemeStore.Id.IsMatch(id) || !File.Exists(ThemeStore.ThemeFile(folder, id))) return "";
    try
    {
      using var zip = System.IO.Compression.ZipFile.OpenRead(ThemeStore.ThemeFile(folder, id));
      var entry = zip.GetEntry("preview.png");
      // The recorded size is checked before anything is read, and CopyAtMost holds the copy to
      // that size.
      if (entry is null || entry.Length is <= 8 or > MaxPicture) return "";
      using var stream = entry.Open();
      using var memory = new MemoryStream();
      if (!ThemeStore.CopyAtMost(stream, memory, entry.Length)) return "";
      var bytes = memory.ToArray();
      return IsPng(bytes) ? Convert.ToBase64String(bytes) : "";
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return ""; }
  }
  /// <summary>Put a new preview.png into a <c>.bridgetheme</c>, and change nothing else in it.</summary>
  internal static void SetPreview(string folder, string id, string base64)
  {
    byte[] png;
    try { png = Convert.FromBase64String(base64); }
    catch (FormatException) { return; }
    SetPreview(folder, id, png);
  }
  /// <summary>Put a new preview.png into a <c>.bridgetheme</c>, and change nothing else in it.</summary>
  internal static void SetPreview(string folder, string id, byte[] png)
  {
    if (!IsPng(png)) return;
    var path = ThemeStore.ThemeFile(folder, id);
    // The temp name carries the process id, so two processes writing the same theme don't share
    // one temp file. The move below replaces the package in a single step.
    var temp = path + "." + Environment.ProcessId + ".tmp";
    File.Copy(path, temp, true);
    using (var package = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Update))
    {
      package.GetEntry("preview.png")?.Delete();
      using var preview = package.CreateEntry("preview.png").Open();
      preview.Write(png);
    }
    File.Move(temp, path, true);
  }
  /// <summary>Create a new theme: from a copy of another one (its file and its wallpaper), or from a blank starting point. Either way it gets its own id and a name to go with it.</summary>
  public static string Create(string folder, string? from, string? name)
  {
    JsonObject theme;
    if (from?.Length > 0 && ThemeStore.ReadTheme(folder, from) is { } source)
    {
      theme = JsonNode.Parse(source.GetRawText()) as JsonObject ?? new JsonObject();
      name ??= (Str(source, "meta", "name") ?? from) + " copy";
    }
    else
    {
      theme = new JsonObject
      {
        ["accentSource"] = new JsonObject { ["type"] = "picked" },
        ["semantic"] = new JsonObject()
      };
      name ??= "New theme";
    }
    name = name.Trim();
    if (name.Length == 0) name = "New theme";
    if (name.Length > 60) name = name[..60];
    var id = NewId(folder, name);
    var meta = theme["meta"] as JsonObject ?? new JsonObject();
    // Author and version are reset for the copy. Only the description is carried over.
    theme["meta"] = new JsonObject { ["id"] = id, ["name"] = name, ["author"] = "", ["version"] = "1.0.0", ["description"] = meta["description"]?.DeepClone() };
    if (from?.Length > 0)
    {
      var pic = ThemeStore.ThemeFile(folder, from);
      // The copy brings the source package, and with it its wallpaper and fonts. It refuses to
      // overwrite, which is safe to rely on because NewId just found this id free.
      if (File.Exists(pic)) File.Copy(pic, ThemeStore.ThemeFile(folder, id), false);
    }
    ThemeStore.SaveTheme(folder, id, theme);
    return id;
  }
  /// <summary>Remove a theme from the library. A preset always stays; the one in use refuses cleanly.</summary>
  public static void Delete(string folder, string id, HashSet<string> presets)
  {
    if (!ThemeStore.Id.IsMatch(id)) throw new Plain("That theme isn't in the library any more.");
    if (presets.Contains(id)) throw new Plain("That theme comes with Bridge Themes, so it stays.");
    var state = ThemeStore.ReadState(folder);
    // The active theme is protected only while the custom look is in use. Under other looks it may
    // be deleted.
    if (state.Theme == id && state.Look == "custom")
      throw new Plain("That theme is the one in use. Apply another first.");
    var path = ThemeStore.ThemeFile(folder, id);
    if (File.Exists(path)) File.Delete(path);
    var cache = Path.Combine(folder, "cache", id);
    // A cache folder that can't be removed is left behind, but the delete still succeeds.
    if (Directory.Exists(cache))
      try { Directory.Delete(cache, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }
  /// <summary>Only what a theme is made of: theme.json, its picture, its wallpaper and its fonts.</summary>
  private static bool Allowed(string name)
  {
    name = name.Replace('\\', '/');
    if (name is "theme.json" or "preview.png") return true;
    if (name.Contains("..") || name.StartsWith('/') || name.Contains(':')
      || name.Count(c => c == '/') != 1 || name.EndsWith('/')) return false;
    var ext = Path.GetExtension(name).ToLowerInvariant();
    if (name.StartsWith("wallpaper/", StringComparison.Ordinal))
      return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".mp4" or ".webm";
    return name.StartsWith("fonts/", StringComparison.Ordinal) && ext == ".woff2";
  }
  /// <summary>Package a theme as a standalone <c>.bridgetheme</c> at <paramref name="path"/>.</summary>
  public static void Export(string folder, string id, string path)
  {
    // A theme can be removed between asking for the dialog and answering it, so the source can be gone by the time we get here.
    if (!ThemeStore.Id.IsMatch(id) || !File.Exists(ThemeStore.ThemeFile(folder, id)))
      throw new Plain("That theme isn't in the library any more.");
    // Build somewhere else and move it over once it's whole, so an interrupted save never
    // leaves a half-written file where somebody's theme used to be.
    var temp = path + "." + Environment.ProcessId + ".tmp";
    try
    {
      Rebuild(ThemeStore.ThemeFile(folder, id), temp, null);
      File.Move(temp, path, true);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // The partly built temp file is removed. If that fails, the error is still reported in
      // words.
      try { File.Delete(temp); } catch (IOException) { }
      throw new Plain("The file couldn't be saved there. Choose another place.");
    }
  }
  /// <summary>Copy a package entry by entry, keeping only what a theme is made of. When <paramref name="themeJson"/> is given it replaces this package's own.</summary>
  private static void Rebuild(string from, string to, JsonObject? themeJson)
  {
    using var source = System.IO.Compression.ZipFile.OpenRead(from);
    // 64 entries is more than any theme ships
    if (source.Entries.Count > MaxEntries) throw new Plain("That file isn't a theme.");
    long total = 0;
    // Create mode needs a path with no file on it, so a leftover temp file from an earlier run is
    // removed first.
    if (File.Exists(to)) File.Delete(to);
    using var target = System.IO.Compression.ZipFile.Open(to, System.IO.Compression.ZipArchiveMode.Create);
    // Names are compared case-blind, so two entries that differ only in letter case keep just the
    // first.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in source.Entries)
    {
      // Drop anything that isn't part of a theme, and any second copy of a name
      var name = entry.FullName.Replace('\\', '/');
      if (!Allowed(name) || !seen.Add(name)) continue;
      // theme.json may be at most 1 MB, any other entry MaxEntry, and the whole package MaxPackage
      if (entry.Length > (name == "theme.json" ? 1024 * 1024 : MaxEntry) || (total += entry.Length) > MaxPackage) throw new Plain("That theme is too big.");
      // When a replacement theme.json is given, the package's own copy is left out here and the
      // new one is written once the loop ends.
      if (name == "theme.json" && themeJson is not null) continue;
      using var src = entry.Open();
      using var dst = target.CreateEntry(name).Open();
      if (!ThemeStore.CopyAtMost(src, dst, entry.Length)) throw new Plain("That file isn't a theme.");
    }
    if (themeJson is not null)
    {
      using var dst = new StreamWriter(target.CreateEntry("theme.json").Open(), new UTF8Encoding(false));
      dst.Write(themeJson.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
  }
  /// <summary>Copy a package into the library under a free id, and report what the readability check finds in it.</summary>
  public static (string Id, string Name, List<ThemeProblem> Problems) Import(string folder, string path, HashSet<string> presets, bool fromStore = false)
  {
    try
    {
      var file = new FileInfo(path);
      if (!file.Exists) throw new Plain("That file isn't there any more.");
      if (file.Length > MaxPackage) throw new Plain("That theme is too big.");
      JsonObject theme;
      string wanted;
      using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
      {
        var entry = zip.GetEntry("theme.json") ?? throw new Plain("That file isn't a theme.");
        if (entry.Length > 1024 * 1024) throw new Plain("That theme is too big to be a theme.");
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        // The buffer is one char larger than the limit, so a theme.json that grows past 1 MB when
        // read is still caught, even if its recorded length looked small enough.
        var buffer = new char[1024 * 1024 + 1];
        var count = reader.ReadBlock(buffer, 0, buffer.Length);
        if (count > 1024 * 1024) throw new Plain("That theme is too big to be a theme.");
        var text = new string(buffer, 0, count);
        // Only the id is taken from this first parse. The full parse next also checks the name,
        // length and depth.
        try { using var ids = System.Text.Json.JsonDocument.Parse(text, new System.Text.Json.JsonDocumentOptions { MaxDepth = 12 }); wanted = Str(ids.RootElement, "meta", "id") ?? ""; }
        catch (System.Text.Json.JsonException) { throw new Plain("That file isn't a theme."); }
        // The package's own id, when it is one, names a theme that has no name; the real id is
        // chosen below and written into meta.
        theme = Parse(text, ThemeStore.Id.IsMatch(wanted) ? wanted : "theme");
      }
      var meta = (JsonObject)theme["meta"]!;
      var name = meta["name"]!.GetValue<string>();
      // A store download may overwrite an existing theme only if the id already holds a theme that
      // also came from the store.
      var same = fromStore && ThemeStore.Id.IsMatch(wanted) && ThemeStore.ReadTheme(folder, wanted) is { } have && Str(have, "meta", "source") == "store";
      // A store update replaces its own earlier copy; otherwise the theme keeps its id only when that id is free
      var id = same || (ThemeStore.Id.IsMatch(wanted) && wanted != Draft && !presets.Contains(wanted) && !File.Exists(ThemeStore.ThemeFile(folder, wanted))) ? wanted : NewId(folder, name, presets);
      meta["id"] = id;
      if (fromStore) meta["source"] = "store"; else meta.Remove("source");
      Directory.CreateDirectory(ThemeStore.Library(folder));
      var to = ThemeStore.ThemeFile(folder, id);
      var temp = to + "." + Environment.ProcessId + ".tmp";
      // Write to a temp name and move it over once it's whole, so an interrupted save never leaves
      // a half-written file where somebody's theme used to be.
      Rebuild(path, temp, theme);
      File.Move(temp, to, true);
      // What the readability check finds is reported, but doesn't stop the import.
      var read = ThemeStore.ReadTheme(folder, id)!.Value;
      var resolved = ThemeResolver.Resolve(read);
      return (id, name, Readability.Check(resolved.Tokens, resolved.Skin));
    }
    catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException) { throw new Plain("That file isn't a theme."); }
  }
  // ------------------------------------------------------------------ draft preview ------------------------------------------------------------------
  private static string Was(string folder) => Path.Combine(folder, "draft-was.txt");
  public static bool Showing(string folder) => File.Exists(Was(folder));
  /// <summary>Draw the theme being built by moving the device to live-draft.</summary>
  public static void Show(string folder, string json)
  {
    var saved = Parse(json, Draft);
    // A draft whose words can't be read is refused, so what is showing stays up.
    var drawn = System.Text.Json.JsonSerializer.SerializeToElement(saved);
    var resolved = ThemeResolver.Resolve(drawn);
    if (Readability.Blocked(Readability.Check(resolved.Tokens, resolved.Skin)))
      throw new Plain("That theme can't be shown: some of its words can't be read. Fix what the badge lists first.");
    ThemeStore.SaveTheme(folder, Draft, saved);
    var state = ThemeStore.ReadState(folder);
    if (state.Theme != Draft)
    {
      // The previous look and theme are recorded only when moving away from a real theme. Showing
      // again while the draft is up leaves the first record in place, so stopping still returns to
      // the original theme.
      ThemeStore.Write(Was(folder), state.Look + "\n" + state.Theme);
      ThemeStore.Update(folder, s => s with { Look = "custom", Theme = Draft });
    }
  }

  /// <summary>Put the device's own theme back if showing was the last thing done.</summary>
  public static void StopShowing(string folder)
  {
    if (File.Exists(Was(folder)))
    {
      var was = File.ReadAllText(Was(folder)).Split('\n');
      // The look the device had, and the theme behind it. Whatever it returns to, it never returns to
      // somebody's draft.
      var look = was.Length > 0 && was[0] is "dynamic" or "static" or "custom" ? was[0] : "custom";
      // The name is only believed if it still is one, and still names a theme. Otherwise the device is
      // given the one it always had.
      var theme = was.Length > 1 && ThemeStore.Id.IsMatch(was[1].Trim()) && ThemeStore.ReadTheme(folder, was[1].Trim()) is not null
        ? was[1].Trim() : "bridge-default";
      // The saved theme is put back only if the draft is still the one in use. If another theme
      // was applied meanwhile, that choice stays.
      if (ThemeStore.ReadState(folder).Theme == Draft)
        ThemeStore.Update(folder, s => s with { Look = look, Theme = theme });
      File.Delete(Was(folder));
    }
    else if (ThemeStore.ReadState(folder).Theme == Draft)
      ThemeStore.Update(folder, s => s with { Theme = "bridge-default" });
    var path = ThemeStore.ThemeFile(folder, Draft);
    // A draft file that is busy is left behind, but the restore above still stands.
    if (File.Exists(path)) try { File.Delete(path); } catch (IOException) { }
  }
}
