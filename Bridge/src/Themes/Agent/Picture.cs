/*
 * Reduces a still image or a video file to a small pixel sample and hands it to ThemeColours.Pick
 * for two accent colours. Accents sorts each file by its lowercased extension. Videos go through
 * Thumbnail, which asks the shell for a 256×256 thumbnail bitmap, and stills go through Shrunk,
 * which loads the file with GDI+. Both paths end in Pixels, which scales to 96×60 and copies out
 * four bytes per pixel. Each path starts and shuts down its own GDI+ session, and native handles
 * are released in finally blocks. The expected I/O and interop exceptions become null.
 */
using System.Runtime.InteropServices;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Agent;

/// <summary>
/// A picture's dominant colours: stills are decoded through GDI+, videos through the thumbnail
/// the shell provides for them.
/// </summary>
internal static class Picture
{
    /// <summary>
    /// The limit is 200 × 1024 × 1024 = 209,715,200 bytes, and it applies to stills only; video
    /// files are not size-checked.
    /// </summary>
    private const long MaxPicture = 200L * 1024 * 1024;

    private static readonly string[] Videos = [".mp4", ".webm", ".mov", ".mkv"];
    private static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff"];

    /// <summary>Away from Windows, GDI+ is libgdiplus, which has the same flat API.</summary>
    static Picture()
    {
        // The resolver returns 0 for any other library name, which leaves default loading in
        // place. On Windows the system gdiplus.dll is used unchanged.
        if (!OperatingSystem.IsWindows())
            NativeLibrary.SetDllImportResolver(typeof(Picture).Assembly, (name, _, _) =>
                name == "gdiplus.dll" && NativeLibrary.TryLoad("libgdiplus.so.0", out var handle) ? handle : 0);
    }

    /// <summary>
    /// A picture's dominant colours, or null when the file is missing, empty, too large, of an
    /// unknown type, or cannot be decoded.
    /// </summary>
    public static (string Hex, string Hex2)? Accents(string path)
    {
        try
        {
            var file = new FileInfo(path);
            var extension = file.Extension.ToLowerInvariant();
            if (!file.Exists || file.Length == 0)
            {
                return null;
            }
            var clip = Videos.Contains(extension);
            // An unknown extension, or a still larger than MaxPicture, gives null without touching
            // GDI+.
            if (!clip && (!Pictures.Contains(extension) || file.Length > MaxPicture))
            {
                return null;
            }
            var pixels = clip ? Thumbnail(path) : Shrunk(path);
            return pixels is null ? null : ThemeColours.Pick(pixels);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException or ArgumentException or NotSupportedException)
        {
            // Exception types not listed in the filter still propagate to the caller.
            return null;
        }
    }

    /// <summary>A still decoded through GDI+ and reduced to a small BGRA sample.</summary>
    private static byte[] Shrunk(string path)
    {
        // Uses version 1 with every other field left zero. A nonzero status means GDI+ did not
        // start, so there is nothing to shut down.
        var input = new StartupInput { Version = 1 };
        if (GdiplusStartup(out var token, ref input, 0) != 0)
        {
            return null;
        }
        nint image = 0;
        try
        {
            if (GdipCreateBitmapFromFile(path, out image) == 0)
            {
                return Pixels(image);
            }
            return null;
        }
        finally
        {
            // The image is still 0 when loading failed. It is disposed before GdiplusShutdown
            // because GDI+ objects must not outlive their session.
            if (image != 0) GdipDisposeImage(image);
            GdiplusShutdown(token);
        }
    }

    /// <summary>The video thumbnail the shell provides, reduced to a small BGRA sample.</summary>
    private static byte[] Thumbnail(string path)
    {
        // This IID matches the Guid attribute on IShellItemImageFactory, so the shell returns that
        // interface.
        var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
        if (SHCreateItemFromParsingName(path, 0, ref iid, out var item) != 0 || item is null)
        {
            return null;
        }
        nint bitmap = 0, copy = 0;
        var input = new StartupInput { Version = 1 };
        if (GdiplusStartup(out var token, ref input, 0) != 0)
        {
            return null;
        }
        try
        {
            if (item.GetImage(new Size { W = 256, H = 256 }, 0x9, out bitmap) != 0 || bitmap == 0)
            {
                return null;
            }
            // The shell's HBITMAP is wrapped as a GDI+ bitmap so that Pixels can sample it. The
            // finally frees the wrapper, then the HBITMAP, then the COM item, and ends the GDI+
            // session last.
            return GdipCreateBitmapFromHBITMAP(bitmap, 0, out copy) == 0 ? Pixels(copy) : null;
        }
        finally
        {
            if (copy != 0) GdipDisposeImage(copy);
            if (bitmap != 0) DeleteObject(bitmap);
            Marshal.ReleaseComObject(item);
            GdiplusShutdown(token);
        }
    }

    /// <summary>
    /// Scales the image to a 96×60 GDI+ thumbnail, locks it and copies it into a 96 × 60 × 4 =
    /// 23,040-byte array.
    /// </summary>
    private static byte[] Pixels(nint image)
    {
        if (GdipGetImageThumbnail(image, 96, 60, out var small, 0, 0) != 0)
        {
            return null;
        }
        try
        {
            var rect = new Rect { W = 96, H = 60 };
            BitmapData data = default;
            if (GdipBitmapLockBits(small, ref rect, 1, 0x0026200A, ref data) != 0)
            {
                return null;
            }
            try
            {
                var pixels = new byte[96 * 60 * 4];
                for (var y = 0; y < 60; y++)
                {
                    // Each row is copied from Scan0 + y × Stride into offset y × 384. The locked
                    // buffer's row pitch is Stride, which need not equal 384 bytes.
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * 96 * 4, 96 * 4);
                }
                return pixels;
            }
            finally
            {
                // Unlocking runs before the outer finally disposes the thumbnail.
                GdipBitmapUnlockBits(small, ref data);
            }
        }
        finally
        {
            GdipDisposeImage(small);
        }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of turning a failure into an
        /// exception, which is why callers compare the result with 0.
        /// </summary>
        [PreserveSig]
        int GetImage(Size size, int flags, out nint hbitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint h);

    [DllImport("gdiplus.dll")]
    private static extern int GdiplusStartup(out nuint token, ref StartupInput input, nint output);

    [DllImport("gdiplus.dll")]
    private static extern void GdiplusShutdown(nuint token);

    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    private static extern int GdipCreateBitmapFromFile(string file, out nint bitmap);

    [DllImport("gdiplus.dll")]
    private static extern int GdipCreateBitmapFromHBITMAP(nint hbitmap, nint palette, out nint bitmap);

    [DllImport("gdiplus.dll")]
    private static extern int GdipGetImageThumbnail(nint image, uint w, uint h, out nint thumb, nint callback, nint data);

    [DllImport("gdiplus.dll")]
    private static extern int GdipBitmapLockBits(nint bitmap, ref Rect rect, uint flags, int format, ref BitmapData data);

    [DllImport("gdiplus.dll")]
    private static extern int GdipBitmapUnlockBits(nint bitmap, ref BitmapData data);

    [DllImport("gdiplus.dll")]
    private static extern int GdipDisposeImage(nint image);

    private struct Rect { public int X, Y, W, H; }
    private struct Size { public int W, H; }

    /// <summary>
    /// The same struct is passed by ref to both lock and unlock, so the fields GDI+ filled in at
    /// lock time are handed back unchanged.
    /// </summary>
    private struct BitmapData
    {
        public uint Width, Height;
        public int Stride, PixelFormat;
        public nint Scan0;
        public nuint Reserved;
        // libgdiplus writes fields of its own past Reserved.
        public long Spare0, Spare1, Spare2, Spare3;
    }

    private struct StartupInput
    {
        public uint Version;
        public nint DebugCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }
}
