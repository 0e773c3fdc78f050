/*
 * Data shapes passed between the back end and the Themes window: each theme in the library, each
 * app that can be themed with its variants and their choices, and how a theme sorts. BackEnd.State
 * builds the app list from usable packages that have an interface, leaves out bridge-themes
 * itself, and sorts them by name ignoring case. The string properties start as null!, so whoever
 * fills an item must set each one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Contracts;

public sealed class ThemeItem
{
    /// <summary>
    /// TsType gives the type the window's script side sees for a member where the C# type alone
    /// wouldn't say it, and the JsonElement members reach it as unknown raw JSON.
    /// </summary>
    [TsType("string")]
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Author { get; set; } = null!;
    public string Description { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string Accent { get; set; } = null!;
    public string Accent2 { get; set; } = null!;
    public string Ink { get; set; } = null!;
    public string Ground { get; set; } = null!;
    public double Radius { get; set; }
    public string Source { get; set; } = null!;
    public bool Dynamic { get; set; }
    public string Based { get; set; } = null!;
    public string Built { get; set; } = null!;
    public bool Stock { get; set; }
    public ThemeSort Sort { get; set; }
    public bool Split { get; set; }
    public bool Selected { get; set; }
    public string Picture { get; set; } = null!;
    public string Tone { get; set; } = null!;
    [TsType("unknown")]
    public JsonElement? Buttons { get; set; }
    [TsType("unknown")]
    public JsonElement? Params { get; set; }
    public bool Layout { get; set; }
    [TsType("unknown")]
    public JsonElement? Playbook { get; set; }
    [TsType("unknown")]
    public JsonElement? Handle { get; set; }
}

public sealed class ThemeAppItem
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>The app's own theming variables, as of when the list was read.</summary>
    [TsType("{ [key: string]: string | null }")]
    public Dictionary<string, string> Follow { get; set; } = null!;
    /// <summary>
    /// Filled from the manifest's contributed variants, and an empty list when the manifest gives
    /// none, so the window never gets null here.
    /// </summary>
    public List<ThemeVariant> Variants { get; set; } = null!;
}

public sealed class ThemeVariant
{
    public string Id { get; set; } = null!;
    public string Label { get; set; } = null!;
    public string About { get; set; } = null!;
    public List<ThemeVariantChoice> Choices { get; set; } = null!;
}

public sealed class ThemeVariantChoice
{
    public string Id { get; set; } = null!;
    public string Label { get; set; } = null!;
}

public enum ThemeSort { Colour, Titlebar }
