using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;
using Bridge.Kit.Theming;

namespace Bridge.Themes.Contracts;

/// <summary>Everything the Themes window shows, read out before it's drawn.</summary>
public sealed class ThemesState
{
    /// <summary>
    /// Owner, Look and Theme come from the saved state. Theme is the tried theme's name instead
    /// while Trying is true.
    /// </summary>
    public string Owner { get; set; } = null!;
    public string Look { get; set; } = null!;
    public string Theme { get; set; } = null!;
    public bool LiveApply { get; set; }
    public bool KeepLayout { get; set; }
    public bool SetupDone { get; set; }
    /// <summary>True while a theme is being shown that hasn't been settled on yet.</summary>
    public bool Trying { get; set; }
    /// <summary>How long, in seconds, until a theme not answered for is put back.</summary>
    public double Waiting { get; set; }
    /// <summary>True once there's wallpaper for bridge-home to fall back to.</summary>
    public bool Bridge { get; set; }
    /// <summary>
    /// The lists are filled every time state is read; they are never left null.
    /// </summary>
    public List<ThemeItem> Themes { get; set; } = null!;
    public List<ThemeAppItem> Apps { get; set; } = null!;
}

public sealed class ThemeItem
{
    [TsType("string")]
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Based { get; set; } = null!;
    public string Built { get; set; } = null!;
    public bool Stock { get; set; }
    public ThemeSort Sort { get; set; }
    public bool Split { get; set; }
    public bool Selected { get; set; }
    public string Picture { get; set; } = null!;
    public string Tone { get; set; } = null!;
    /// <summary>
    /// These are passed through to the window untouched, so the back end never needs to know their
    /// shape.
    /// </summary>
    [TsType("unknown")]
    public JsonElement Buttons { get; set; }
    [TsType("unknown")]
    public JsonElement Params { get; set; }
    [TsType("unknown")]
    public JsonElement Layout { get; set; }
    [TsType("unknown")]
    public JsonElement Playbook { get; set; }
    [TsType("unknown")]
    public JsonElement Handle { get; set; }
}

public sealed class ThemeAppItem
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>The app's own theming variables, as of when the list was read.</summary>
    [TsType("{ [key: string]: string | null }")]
    public Dictionary<string, string> Follow { get; set; } = null!;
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

/// <summary>One thing wrong with a theme.</summary>
public sealed class ThemeProblem
{
    [TsType("string")]
    public string Check { get; set; } = null!;

    /// <summary>
    /// Check is the only field, so a problem can only be made with a check named.
    /// </summary>
    public ThemeProblem(string check) { Check = check; }
}

/// <summary>The options on bridge-themes:apply.</summary>
public record ThemesOptions
{
    /// <summary>Whether a change should go out while it's being changed, rather than only when it's settled on.</summary>
    public bool? LiveApply { get; set; }

    /// <summary>Whether to leave the system theme and the wallpaper alone.</summary>
    public bool? KeepLayout { get; set; }
}

/// <summary>
/// The member order sets the numbers the enum gets. Adding a member anywhere but the end changes
/// the meaning of stored or sent values.
/// </summary>
public enum ThemeSort { Colour, Titlebar }
