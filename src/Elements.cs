using System.Text.Json.Nodes;

namespace Mode.Metrics.Windows;

/// <summary>What the UI layer knows of a clicked element.</summary>
internal sealed class ElementInfo
{
    internal string Type = "";
    internal string? Name, AutomationId, Text;
    /// <summary>Type names of the window, pages and user controls around the element, outermost first.</summary>
    internal IReadOnlyList<string> Ancestors = Array.Empty<string>();
}

internal static class Elements
{
    /// <summary>
    /// The selector is the ancestor types then the element's type with its automation id or name,
    /// e.g. "MainWindow > Grid > Button#save". Masked text is left out entirely.
    /// </summary>
    internal static JsonObject Describe(ElementInfo element, bool maskText)
    {
        var id = string.IsNullOrWhiteSpace(element.AutomationId) ? element.Name : element.AutomationId;
        var self = element.Type + (string.IsNullOrWhiteSpace(id) ? "" : "#" + id);
        var el = new JsonObject { ["type"] = element.Type, ["selector"] = string.Join(" > ", element.Ancestors.Append(self)) };
        if (!string.IsNullOrWhiteSpace(element.Name)) el["name"] = element.Name;
        if (!string.IsNullOrWhiteSpace(element.AutomationId)) el["automation_id"] = element.AutomationId;
        if (!maskText && !string.IsNullOrWhiteSpace(element.Text)) el["text"] = Text.Scrub(element.Text);
        return el;
    }
}

/// <summary>Counts quick clicks in one spot.</summary>
internal sealed class RageClicks
{
    private readonly List<(DateTimeOffset At, int X, int Y)> recent = new();

    /// <summary>
    /// True on the third click within one second and 30 pixels of the others; the count then
    /// starts over.
    /// </summary>
    internal bool Add(DateTimeOffset at, int x, int y)
    {
        recent.RemoveAll(c => at - c.At > TimeSpan.FromSeconds(1) || Math.Abs(c.X - x) > 30 || Math.Abs(c.Y - y) > 30);
        recent.Add((at, x, y));
        if (recent.Count < 3) return false;
        recent.Clear();
        return true;
    }
}
