using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// A package program's start: the uninstaller's hook, or its back end served over standard input
/// and output, one JSON object a line.
/// </summary>
public static class AppHost
{
    /// <summary>
    /// With "--removed" runs the uninstaller's hook. Otherwise each request line
    /// {"id", "method", "params"} is answered {"id", "result"} or {"id", "error"}, and each Notify
    /// goes out as {"method", "params"}, until input ends.
    /// </summary>
    public static int Run(string[] args, Func<IBackEnd> factory, Action onRemoved)
    {
        if (args.Contains("--removed"))
        {
            onRemoved();
            return 0;
        }

        var backEnd = factory();
        // Notify comes from other threads, so lines are written whole, one at a time.
        var gate = new object();
        void Send(JsonObject line)
        {
            lock (gate)
            {
                Console.Out.WriteLine(line.ToJsonString());
                Console.Out.Flush();
            }
        }
        backEnd.Notify += (method, data) =>
            Send(new JsonObject { ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(data, Rpc.Json) });

        string text;
        while ((text = Console.In.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            JsonNode id = null;
            string method;
            JsonElement? param;
            try
            {
                var request = JsonNode.Parse(text).AsObject();
                id = request["id"]?.DeepClone();
                method = request["method"].GetValue<string>();
                param = request["params"] is { } p ? JsonSerializer.SerializeToElement(p) : null;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException or FormatException)
            {
                Send(new JsonObject { ["id"] = id?.DeepClone(), ["error"] = "That request couldn't be read." });
                continue;
            }

            try
            {
                var result = backEnd.Call(method, param).GetAwaiter().GetResult();
                Send(new JsonObject { ["id"] = id?.DeepClone(), ["result"] = JsonSerializer.SerializeToNode(result, Rpc.Json) });
            }
            catch (Plain e)
            {
                Send(new JsonObject { ["id"] = id?.DeepClone(), ["error"] = e.Message });
            }
            catch (Exception e)
            {
                Log.Error(method + " failed", e);
                Send(new JsonObject { ["id"] = id?.DeepClone(), ["error"] = "Something went wrong. Try again." });
            }
        }

        (backEnd as IDisposable)?.Dispose();
        return 0;
    }
}
