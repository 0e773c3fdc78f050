namespace Bridge.Kit.Storage;

/// <summary>A failure whose message is meant for the user, and is shown to them as it is.</summary>
public sealed class Plain : Exception
{
    public Plain(string message) : base(message) { }
}
