using System.Text.Json;

namespace Bridge.Kit.Ipc;

/// <summary>A package's back end: what its window calls, and what it pushes to the window.</summary>
public interface IBackEnd
{
    /// <summary>Raised with a method name and its params to push something to the window.</summary>
    event Action<string, object> Notify;

    /// <summary>Answers one call from the window; the result goes back as it is serialised.</summary>
    Task<object> Call(string method, JsonElement? param);
}

/// <summary>The wire between a window and its back end.</summary>
public static class Rpc
{
    /// <summary>
    /// How params are read and results written: web defaults, so names without a
    /// JsonPropertyName go out camelCase and are read without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>The base of a package's list of method names; it only holds names.</summary>
public abstract class Methods
{
}

/// <summary>Names a property's type on the window's side, where it can't be read off the C# type.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class TsTypeAttribute : Attribute
{
    public TsTypeAttribute(string type) { Type = type; }

    public string Type { get; }
}
