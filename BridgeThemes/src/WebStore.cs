using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Bridge.Kit.Storage;

namespace Bridge.Themes;

/// <summary>The web half of the Theme Store: one HTTPS conversation with the store's server.
/// GET/POST carry the server's status code and body back, and the two downloads land in the
/// cache and come back as a path for the importer — the same door a local <c>.bridgetheme</c>
/// opens.</summary>
internal sealed class WebStore : IThemeStore
{
    /// <summary>The store's API root.</summary>
    const string Site = "https://themes.example/api/themes/v1";

    /// <summary>Answers bigger than this are refused, not read.</summary>
    const int MaxAnswer = 2 * 1024 * 1024;

    /// <summary>
    /// One client for the whole process, so connections are pooled and reused. Every call goes
    /// through it, so the timeout, size cap and redirect rule below hold for all requests.
    /// </summary>
    static readonly HttpClient Http = CreateHttp();

    readonly string folder;

    public WebStore(string folder) { this.folder = folder; }

    static HttpClient CreateHttp()
    {
        // Redirects are not followed, so a 3xx comes back as it is rather than taking the request
        // to another host.
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = MaxAnswer,
        };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("BridgeThemes/2.0");
        return h;
    }

    static string Url(string path) => Site + path;

    /// <inheritdoc/>
    public (int Status, string Json) Send(string method, string path, string body, string? key = null)
    {
        // The path comes from the store's own <see cref="Bridge.Kit.Theming.ThemeStore"/> code,
        // but nothing downstream should be able to aim this client at somewhere else.
        if (!path.StartsWith('/') || path.Contains("..") || path.Contains("//") || path.Length > 400)
            return (400, "{ \"error\": \"That isn't something the Theme Store does.\" }");
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod(method), Url(path));
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(key))
                req.Headers.Add("x-theme-key", key);

            using var res = Http.Send(req);
            using var reader = new StreamReader(res.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            // Any reply that isn't labelled JSON, whatever its status, is reported the same way as
            // a transport failure: status 0 with an empty object.
            return res.Content.Headers.ContentType?.MediaType == "application/json"
                    ? ((int)res.StatusCode, text)
                    : (0, "{}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                       or IOException or InvalidOperationException)
        {
            Log.Warn($"themes: the Theme Store: {e.Message}");
            // Status 0 means no usable answer from the server. Callers see it in place of an HTTP
            // code.
            return (0, "{}");
        }
    }

    /// <summary>A download's body, or null when there wasn't one to give — failed, too big, or not
    /// a download at all. Never half of one: nothing is returned until the stream has been read
    /// through to its end and judged.</summary>
    byte[]? Bytes(string path, long max)
    {
        try
        {
            using var res = Http.Send(new HttpRequestMessage(HttpMethod.Get, Url(path)));
            if (!res.IsSuccessStatusCode) return null;

            using var body = res.Content.ReadAsStream();
            using var buffer = new MemoryStream();
            // Null when the body runs past max, so a download is either whole or absent.
            return Bridge.Kit.Theming.ThemeStore.CopyAtMost(body, buffer, max) ? buffer.ToArray() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                       or IOException or InvalidOperationException)
        {
            Log.Warn($"themes: the Theme Store: {e.Message}");
            return null;
        }
    }

    /// <inheritdoc/>
    public string? Package(string id)
    {
        // The id goes straight into URL paths and a file name, so it must match the store's id
        // pattern first.
        if (!Bridge.Kit.Theming.ThemeStore.Id.IsMatch(id)) return null;

        var pkg = Bytes($"/themes/{id}/package", 1024 * 1024);
        if (pkg == null) return null;

        // The importer's own shape — theme.json at the root, the cover beside it — assembled
        // fresh each time.
        var dir = Path.Combine(folder, "cache", "downloads");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{id}.bridgetheme");
        // ZipArchiveMode.Create cannot open an existing file, so any earlier download of this id
        // is removed first.
        if (File.Exists(path)) File.Delete(path);

        using (var zip = System.IO.Compression.ZipFile.Open(path,
                   System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("theme.json").Open())
                entry.Write(pkg);
            // The preview is fetched while the archive is open. If it is missing or fails, the
            // package is still written without it.
            var png = Bytes($"/themes/{id}/preview", 1024 * 1024);
            // A body of 8 bytes or fewer is skipped. For example, an empty 200 reply adds no
            // preview entry.
            if (png is { Length: > 8 })
                using (var entry = zip.CreateEntry("preview.png").Open())
                    entry.Write(png);
        }
        return path;
    }

    /// <inheritdoc/>
    public int SendPicture(string id, byte[] png, string key)
    {
        if (!Bridge.Kit.Theming.ThemeStore.Id.IsMatch(id)) return 400;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, Url($"/themes/{id}/preview"))
            {
                Content = new ByteArrayContent(png),
            };
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            req.Headers.Add("x-theme-key", key);

            using var res = Http.Send(req);
            return (int)res.StatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                       or IOException or InvalidOperationException)
        {
            Log.Warn($"themes: the Theme Store: {e.Message}");
            // 0 marks a transport failure, the same way Send reports one.
            return 0;
        }
    }
}
