using System.Diagnostics;
using System.Text.Json;
using Bridge.Kit.Ipc;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Themes.Tests;

/// <summary>
/// A Bridge data folder of a test's own, with the environment pointed at it as the README's runs
/// are: its themes folder as the dev folder, and the Theme Store stand-in.
/// </summary>
sealed class Place : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("bridge-").FullName;
    public string Data => Path.Combine(Root, "Bridge");
    public string Folder => Path.Combine(Data, "themes");
    public static string App => AppContext.BaseDirectory;

    public Place(bool installed = true)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("BRIDGE_THEME_DEV", Folder);
        Environment.SetEnvironmentVariable("BRIDGE_THEME_STORE", "here");
        if (installed) Assert.Equal(0, Setup.Installed(Folder, App, "1.0.0"));
    }

    /// <summary>A call as the window makes it, and the answer as the window reads it.</summary>
    public static JsonElement Ask(BackEnd backEnd, string method, object? param = null) =>
        JsonSerializer.SerializeToElement(
            backEnd.Call(method, param is null ? null : JsonSerializer.SerializeToElement(param, Rpc.Json)).Result, Rpc.Json);

    /// <summary>Starts one of the programs beside the tests.</summary>
    public static Process Start(string program, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(App, program + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>Runs a program to its end with the input given, and returns what it wrote.</summary>
    public static string Run(string program, string input, params string[] args)
    {
        using var process = Start(program, args);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
