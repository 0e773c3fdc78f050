/*
 * Shows the Windows common Open and Save dialogs for .bridgetheme files and hands back the chosen
 * path. Show runs the dialog on a new STA thread and waits for it. The dialog is owned by whatever
 * window was in front, and a native buffer carries the suggested name in and the picked path out.
 * Open and Save are its two entry points.
 */
using System.Runtime.InteropServices;

namespace Bridge.Themes;

/// <summary>The window's own Open… and Save… dialogs — GetOpenFileName and GetSaveFileName themselves.</summary>
static class Dialogs
{
    /// <summary>
    /// These are OPENFILENAME flag bits. NoChangeDir leaves the process's current directory as it
    /// was, Save asks before overwriting, and Open requires the file to exist.
    /// </summary>
    const int OverwritePrompt = 0x00000002, HideReadOnly = 0x00000004,
        PathMustExist = 0x00000800, FileMustExist = 0x00001000,
        NoChangeDir = 0x00000008, Explorer = 0x00080000;
    // The filter, terminated with the extra empty string the filter format needs.
    const string Filter = "Bridge themes (*.bridgetheme)\0*.bridgetheme\0\0";
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetOpenFileNameW(ref OpenFileName ofn);
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetSaveFileNameW(ref OpenFileName ofn);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();

    /// <summary>Returns the picked path, or null for Cancel. Saving defaults to the theme's own name.</summary>
    static string? Show(bool save, string? name)
    {
        string? result = null;
        // Read on the calling thread before the dialog's thread starts, so the dialog is owned by,
        // and modal to, the window in front.
        var owner = GetForegroundWindow();
        var thread = new Thread(() =>
        {
            // Written back with the picked path, and preloaded with the name to save under.
            var filePtr = Marshal.AllocHGlobal(2048);
            try
            {
                // At most 1000 characters go in, and a terminator lands at character 999 at the
                // latest. For "Dusk", text is "Dusk\0" (5 chars), all of it is copied, and the
                // zero goes at byte 8. A null name gives just a terminator, so the box starts
                // empty.
                var text = name + "\0";
                Marshal.Copy(text.ToCharArray(), 0, filePtr, Math.Min(text.Length, 1000));
                Marshal.WriteInt16(filePtr, 2 * Math.Min(text.Length - 1, 999), 0);
                var ofn = new OpenFileName
                {
                    StructSize = Marshal.SizeOf<OpenFileName>(), Owner = owner, Filter = Filter,
                    File = filePtr, MaxFile = 1024, DefExt = "bridgetheme",
                    Title = save ? "Export theme" : "Import a theme",
                    Flags = Explorer | NoChangeDir | HideReadOnly | (save
                        ? OverwritePrompt | PathMustExist : PathMustExist | FileMustExist),
                };
                result = (save ? GetSaveFileNameW(ref ofn) : GetOpenFileNameW(ref ofn))
                    ? Marshal.PtrToStringUni(filePtr) : null;
            }
            finally
            {
                Marshal.FreeHGlobal(filePtr);
            }
        });
        // The common dialogs need a single-threaded apartment, and Join keeps the caller blocked
        // until the dialog closes.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // An empty answer is a cancel, the same as no answer.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    public static string? Open() => Show(false, null);
    public static string? Save(string name) => Show(true, name);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OpenFileName
    {
        public int StructSize;
        public nint Owner;
        public nint Instance;
        public string Filter;
        public nint CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public nint File;
        public int MaxFile;
        public nint FileTitle;
        public int MaxFileTitle;
        public string InitialDir;
        public string Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string DefExt;
        public nint CustData;
        public nint Hook;
        public string TemplateName;
        public nint Reserved;
        public int ReservedInt;
        public int FlagsEx;
    }
}
