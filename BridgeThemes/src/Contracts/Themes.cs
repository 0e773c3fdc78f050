using System.Text.Json.Serialization;

namespace Bridge.Themes.Contracts;

/// <summary>A bare result code for functions that say nothing more.</summary>
public sealed class Ack { [JsonPropertyName("ok")] public bool Ok { get; set; } }

/// <summary>A theme's id.</summary>
public sealed class ThemeId { [JsonPropertyName("id")] public string Id { get; set; } = ""; }

/// <summary>A theme as JSON text.</summary>
public sealed class ThemeJson { [JsonPropertyName("json")] public string Json { get; set; } = ""; }

/// <summary>A theme's id, its JSON text and where it came from.</summary>
public sealed class ThemeDoc
{
    /// <summary>
    /// The themes contract types below are serialised by these JSON names, so renaming a property
    /// keeps its wire name.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("json")] public string Json { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
}

/// <summary>A new theme's name and the theme it should begin as.</summary>
public sealed class ThemeFrom
{
    /// <summary>
    /// A null name is distinct from an empty one.
    /// </summary>
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("from")] public string From { get; set; } = "";
}

/// <summary>A theme to save: its id, its JSON text and an optional preview.</summary>
public sealed class ThemeSave
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("json")] public string Json { get; set; } = "";
    /// <summary>
    /// Preview may be left out; a null means there is none.
    /// </summary>
    [JsonPropertyName("preview")] public string? Preview { get; set; }
}

/// <summary>Where a theme lives on disk.</summary>
public sealed class ThemePath { [JsonPropertyName("path")] public string? Path { get; set; } }

/// <summary>A theme's JSON text to show live.</summary>
public sealed class ThemeLive { [JsonPropertyName("json")] public string? Json { get; set; } }

/// <summary>The theme settings; a setting left null is not given.</summary>
public sealed class ThemesOptions
{
    /// <summary>
    /// Each setting is nullable so a request can change one setting and leave the rest as they are.
    /// </summary>
    [JsonPropertyName("liveApply")] public bool? LiveApply { get; set; }
    [JsonPropertyName("keepLayout")] public bool? KeepLayout { get; set; }
    [JsonPropertyName("setupDone")] public bool? SetupDone { get; set; }
}

/// <summary>Whether the app with this id follows the theme.</summary>
public sealed class ThemeAppFollow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("follow")] public bool Follow { get; set; }
}

/// <summary>One line of the readability check, in the wording the badge shows.</summary>
public sealed class ThemeProblem
{
    [JsonPropertyName("level")] public string Level { get; set; } = "";
    /// <summary>
    /// On is null when the problem is not tied to one surface.
    /// </summary>
    [JsonPropertyName("on")] public string? On { get; set; }
    [JsonPropertyName("what")] public string What { get; set; } = "";
    /// <summary>
    /// Ratio is the contrast found and Needs the contrast required; the line is a problem because
    /// Ratio falls below Needs.
    /// </summary>
    [JsonPropertyName("ratio")] public double Ratio { get; set; }
    [JsonPropertyName("needs")] public double Needs { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    /// <summary>
    /// Fix is null when there is no suggestion to offer.
    /// </summary>
    [JsonPropertyName("fix")] public string? Fix { get; set; }
}
