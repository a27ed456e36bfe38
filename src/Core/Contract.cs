using System.Text;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

/// <summary>
/// The protocol's fixed data: routes, event names, reserved keys and limits, read once from the
/// embedded contract.json.
/// </summary>
internal static class Contract
{
    private static readonly JsonObject Root = Load();

    private static JsonObject Load()
    {
        using var stream = typeof(Contract).Assembly.GetManifestResourceStream("contract.json")
            ?? throw new InvalidOperationException("contract.json is not embedded");
        return JsonNode.Parse(stream)!.AsObject();
    }

    /// <summary>A missing key throws, so a wrong path fails loudly instead of reading as empty.</summary>
    internal static JsonNode At(params string[] path)
    {
        JsonNode node = Root;
        foreach (var key in path) node = node[key] ?? throw new KeyNotFoundException(string.Join(".", path));
        return node;
    }

    internal static int Number(params string[] path) => At(path).GetValue<int>();
    internal static string Text(params string[] path) => At(path).GetValue<string>();
    internal static string[] Strings(params string[] path) => At(path).AsArray().Select(x => x!.GetValue<string>()).ToArray();
    internal static IEnumerable<JsonObject> EventEntries => At("events").AsArray().Select(x => x!.AsObject());

    /// <summary>Wire name of an event, matched with its leading '$' ignored: "screen" gives "$screen".</summary>
    internal static string Event(string name) => EventEntries.Select(x => x["name"]!.GetValue<string>()).Single(x => x.TrimStart('$') == name);
    internal static string Platform(string name) => Strings("platforms").Single(x => x == name);

    /// <summary>Ids are non-blank and within max_id_bytes of UTF-8.</summary>
    internal static bool ValidId(string? id) => !string.IsNullOrWhiteSpace(id) && Encoding.UTF8.GetByteCount(id) <= Number("limits", "max_id_bytes");

    /// <summary>Cuts to at most <paramref name="maxBytes"/> of UTF-8, never inside a character.</summary>
    internal static string LimitText(string value, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(value) <= maxBytes) return value;
        var sb = new StringBuilder();
        var used = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            used += rune.Utf8SequenceLength;
            if (used > maxBytes) break;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }
}
