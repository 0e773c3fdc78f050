using System.IO.Compression;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Agent;

internal static partial class Program
{
    /// <summary>
    /// The named file of a theme's package, taken out into cache/&lt;id&gt;/ and its path returned;
    /// null when the package has no such entry. Only what a theme may hold is taken: its picture,
    /// its wallpaper and its fonts.
    /// </summary>
    private static string Taken(string id, string file)
    {
        var name = file?.Replace('\\', '/');
        if (id is null || !ThemeStore.Id.IsMatch(id) || string.IsNullOrEmpty(name)) return null;
        if (name != "preview.png" && (name.Contains("..") || name.Contains(':') || name.Count(c => c == '/') != 1
            || !(name.StartsWith("wallpaper/", StringComparison.Ordinal) || name.StartsWith("fonts/", StringComparison.Ordinal))))
        {
            return null;
        }

        var cache = Path.GetFullPath(Path.Combine(_folder, "cache", id));
        var target = Path.GetFullPath(Path.Combine(cache, name));
        if (!target.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
        try
        {
            var package = ThemeStore.ThemeFile(_folder, id);
            using var zip = ZipFile.OpenRead(package);
            var entry = zip.GetEntry(name);
            if (entry is null || entry.Length > 200L * 1024 * 1024) return null;
            // Taken out again only when the package is newer than the copy.
            if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(package))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            }
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}
