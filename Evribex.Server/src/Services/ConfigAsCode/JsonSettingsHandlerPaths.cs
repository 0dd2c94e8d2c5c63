using System.Linq;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Small JSON helpers for dot-separated paths.
/// </summary>
public static class JsonSettingsHandlerPaths
{
    /// <summary>Returns the value at a dot-separated path (<c>null</c> if the path does not exist).</summary>
    public static JsonNode? Get(JsonObject obj, string path)
    {
        JsonNode? current = obj;
        foreach (var part in path.Split('.'))
        {
            if (current is not JsonObject o)
                return null;

            // Keys compare case-insensitively and the first match wins. A missing part gives null,
            // which ends the walk on the next part.
            current = o.FirstOrDefault(kv => kv.Key.Equals(part, System.StringComparison.OrdinalIgnoreCase)).Value;
        }
        return current;
    }
}
