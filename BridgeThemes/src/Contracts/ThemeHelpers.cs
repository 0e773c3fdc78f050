/*
 * Data contracts that System.Text.Json maps to and from JSON, each property bound to an explicit
 * key by JsonPropertyName. The classes hold no logic. Their string and list properties start
 * non-null, so an object built or deserialized without those keys holds empty values instead of
 * null.
 */
using System.Text.Json.Serialization;

namespace Bridge.Themes.Contracts;

public sealed class ThemeResolved
{
    [JsonPropertyName("problems")]
    public List<ThemeProblem> Problems { get; set; } = new();

    [JsonPropertyName("blocked")]
    public bool Blocked { get; set; }

    [JsonPropertyName("active")]
    public string Active { get; set; } = "";
}


public sealed class ThemesState
{
    [JsonPropertyName("themes")]
    public List<ThemeItem> Themes { get; set; } = new();

    [JsonPropertyName("apps")]
    public List<ThemeAppItem> Apps { get; set; } = new();

    [JsonPropertyName("liveApply")]
    public bool LiveApply { get; set; }

    [JsonPropertyName("keepLayout")]
    public bool KeepLayout { get; set; }

    [JsonPropertyName("setupDone")]
    public bool SetupDone { get; set; }

    [JsonPropertyName("trying")]
    public bool Trying { get; set; }

    [JsonPropertyName("bridge")]
    public bool Bridge { get; set; }

    [JsonPropertyName("waiting")]
    public double Waiting { get; set; }

    [JsonPropertyName("owner")]
    public string Owner { get; set; } = "";

    [JsonPropertyName("look")]
    public string Look { get; set; } = "";

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "";
}


public sealed class StoreAnswer
{
    /// <summary>
    /// Held as a double, while IThemeStore.Send returns an int status, so values must be converted
    /// when moving between the two.
    /// </summary>
    [JsonPropertyName("status")]
    public double Status { get; set; }

    [JsonPropertyName("json")]
    public string Json { get; set; } = "";

    /// <summary>
    /// Nullable, so a missing key stays null and can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("offline")]
    public bool? Offline { get; set; }
}


public sealed class ThemePicked
{
    /// <summary>
    /// No initializer, so a missing "part" key leaves this null.
    /// </summary>
    [JsonPropertyName("part")]
    public string? Part { get; set; }
}


public sealed class ThemePicture
{
    [JsonPropertyName("png")]
    public string Png { get; set; } = "";
}
