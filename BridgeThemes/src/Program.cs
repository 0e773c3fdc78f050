using Bridge.Kit;
using Bridge.Kit.Packages;

namespace Bridge.Themes;

/// <summary>The Themes package: the installer's hook, or the host.</summary>
internal static class Program
{
    /// <summary>
    /// Any "--installed" argument runs the one-time setup and exits with its code; every other
    /// start runs the host.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) =>
        args.Contains("--installed")
            ? Setup.Installed()                 // the installer runs this once everything is in place
            : AppHost.Run(args, () => new BackEnd(), onRemoved: Setup.Removed);
}
