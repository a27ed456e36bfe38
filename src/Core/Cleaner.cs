using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

/// <summary>Turns what callers pass into safe JSON and text.</summary>
internal static class Cleaner
{
    /// <summary>
    /// Null, an anonymous object, a dictionary or a JsonObject become a fresh JsonObject with blank
    /// keys dropped. Anything that is not an object, or cannot be serialized, gives an empty one.
    /// </summary>
    internal static JsonObject Properties(object? properties)
    {
        JsonObject? source;
        try { source = properties is JsonNode node ? node.DeepClone() as JsonObject : JsonSerializer.SerializeToNode(properties) as JsonObject; }
        catch { source = null; }
        if (source == null) return new JsonObject();
        foreach (var blank in source.Select(x => x.Key).Where(string.IsNullOrWhiteSpace).ToList()) source.Remove(blank);
        return source;
    }

    /// <summary>Drops control characters other than tab, CR and LF, and broken surrogates.</summary>
    internal static string Text(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) sb.Append(c).Append(text[++i]);
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;
            if (char.IsControl(c) && c != '\t' && c != '\r' && c != '\n') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
