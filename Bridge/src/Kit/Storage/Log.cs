namespace Bridge.Kit.Storage;

/// <summary>
/// The log: one line a message on standard error, since standard output carries the protocol.
/// </summary>
public static class Log
{
    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message, Exception exception) => Write("error", message + ": " + exception);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {level} {message}");
}
