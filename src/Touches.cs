/*
 * Parse turns a landing URL into a touch JSON object. Repeated query names are merged into
 * comma-joined values, and non-empty values are sorted into utm, ad click-id, custom click-id and
 * sub-id sections. When ads are not allowed, the result passes through WithoutAds, which uses
 * StripParams to remove ad click-id parameters. RedactUrl and RedactTouch apply per-name mask or
 * drop rules. Each transform works on a deep clone, so the caller's object is left unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Mode.Metrics.Windows;

/// <summary>
/// Pure click-id and landing-URL capture.  Every parameter on the landing URL
/// is bucketed by what it looks like, and ad click ids are stripped unless
/// ads are allowed.
/// </summary>
internal static partial class Touches
{
    internal const string ClickIdParam = "mclid";

    internal static readonly string[] AdClickIds =
    {
        "gclid", "gbraid", "wbraid", "fbclid", "ttclid", "msclkid",
        "li_fat_id", "twclid", "rdt_cid", "epik", "sccid",
    };

    /// <summary>
    /// Built-in ad ids come first, then mclid, then caller-supplied names; the result serves as the
    /// drop list.
    /// </summary>
    internal static List<string> AdParams(IEnumerable<string> clickIdParams) =>
        AdClickIds.Append(ClickIdParam).Concat(clickIdParams).ToList();

    internal const string Mask = "***";

    /// <summary>
    /// The parse check runs on the untrimmed text, but the trimmed text is what gets cleaned.
    /// </summary>
    internal static string? CleanLanding(string url) =>
        AppUrl.Parse(url) is null ? null : Cleaner.Text(url.Trim());

    internal static JsonObject? Parse(
        string href,
        string referrer,
        long ts,
        bool ads,
        IEnumerable<string> subIdParams,
        IEnumerable<string> clickIdParams
    )
    {
        var subIdSet = subIdParams.ToHashSet();
        var clickIdSet = clickIdParams.ToHashSet();
        var parameters = new Dictionary<string, string>();
        var names = new List<string>();
        var utm = new List<KeyValuePair<string, string>>();
        var click = new List<KeyValuePair<string, string>>();
        var sub = new List<KeyValuePair<string, string>>();
        var clickId = "";
        // An unparseable href yields no pairs, so the touch still carries ts, url, referrer and an
        // empty params object.
        foreach (var (k, v, _) in AppUrl.Parse(href)?.Pairs() ?? [])
        {
            // Names are case-sensitive here: a=1&a=2 gives params a = "1,2", and names keeps the
            // order in which each name first appeared.
            if (parameters.TryGetValue(k, out var earlier))
                parameters[k] = earlier + "," + v;
            else
            {
                parameters[k] = v;
                names.Add(k);
            }
            // Empty values stay in params but never reach a section.
            if (v.Length == 0) continue;
            var key = k.ToLowerInvariant();
            // The first match wins. The built-in ad ids are compared lowercased, while caller
            // click-id and sub-id names must match the original casing.
            if (key.StartsWith("utm_", StringComparison.Ordinal))
                Set(utm, key, v);
            else if (AdClickIds.Contains(key))
                Set(click, key, v);
            else if (key == ClickIdParam || clickIdSet.Contains(k))
                clickId = v;
            else if (SubId().IsMatch(k) || subIdSet.Contains(k))
                Set(sub, key, v);
        }
        var t = new JsonObject
        {
            ["ts"] = ts, ["url"] = href, ["referrer"] = referrer,
            ["params"] = Text.Strings(names.Select(k => new KeyValuePair<string, string>(k, parameters[k]))),
        };
        if (utm.Count > 0) t["utm"] = Text.Strings(utm);
        if (click.Count > 0) t["click_ids"] = Text.Strings(click);
        if (sub.Count > 0) t["sub_ids"] = Text.Strings(sub);
        if (clickId.Length > 0) t["click_id"] = clickId;
        // Without ads, click_ids and click_id are removed, while utm and sub_ids are kept.
        return ads ? t : WithoutAds(t, clickIdParams);
    }

    /// <summary>
    /// A later duplicate overwrites the value but keeps its first position: utm_source=x then
    /// UTM_SOURCE=y leaves one utm_source=y.
    /// </summary>
    private static void Set(List<KeyValuePair<string, string>> list, string key, string value)
    {
        var i = list.FindIndex(x => x.Key == key);
        if (i >= 0) list[i] = new(key, value);
        else list.Add(new(key, value));
    }

    /// <summary>
    /// A bare referrer counts as a source only when it parses with a non-empty host.
    /// </summary>
    internal static bool HasSource(JsonObject t) =>
        t["utm"] is not null || t["click_ids"] is not null || t["sub_ids"] is not null ||
        t["click_id"] is not null || AppUrl.Parse(t["referrer"]?.GetValue<string>())?.Host is { Length: > 0 };

    internal static JsonObject WithoutAds(JsonObject touch, IEnumerable<string> clickIdParams)
    {
        var drop = AdParams(clickIdParams);
        var t = (JsonObject)touch.DeepClone();
        // Keys are copied to a list first so removal doesn't disturb the enumeration.
        if (t["params"] is JsonObject paramsObj)
            foreach (var key in paramsObj.Select(x => x.Key).Where(k => Named(drop, k)).ToList())
                paramsObj.Remove(key);
        if (t["url"]?.GetValue<string>() is { } url)
            t["url"] = StripParams(url, drop);
        t.Remove("click_ids");
        t.Remove("click_id");
        return t;
    }

    /// <summary>
    /// A lowercased name matches only lowercase entries, so a mixed-case entry matches only its
    /// exact spelling.
    /// </summary>
    private static bool Named(List<string> names, string k) =>
        names.Contains(k) || names.Contains(k.ToLowerInvariant());

    internal static string StripParams(string href, List<string> names)
    {
        var url = AppUrl.Parse(href);
        if (url is null || url.Query.Length == 0) return href;
        var pairs = url.Pairs();
        // With nothing to remove, the original string is returned rather than a rebuilt one.
        if (!pairs.Any(x => Named(names, x.Name))) return href;
        return url.With(pairs.Where(x => !Named(names, x.Name)).Select(x => x.Pair));
    }

    /// <summary>Mask or drop the query parameters named in <paramref name="rules"/>.</summary>
    internal static string RedactUrl(string href, IReadOnlyDictionary<string, string> rules)
    {
        var url = AppUrl.Parse(href);
        if (url is null || url.Query.Length == 0 || rules.Count == 0) return href;
        var pairs = url.Pairs();
        // Lookups lowercase the name, so only lowercase rule keys can match.
        if (!pairs.Any(x => rules.ContainsKey(x.Name.ToLowerInvariant()))) return href;
        var kept = new List<string>();
        foreach (var p in pairs)
        {
            // A named pair whose rule is anything but "mask" is left out, so it is dropped.
            if (!rules.TryGetValue(p.Name.ToLowerInvariant(), out var rule))
                kept.Add(p.Pair);
            else if (rule == "mask")
            {
                // token=abc becomes token=*** with the name's original spelling; a pair without
                // '=' still gets "=***".
                var eq = p.Pair.IndexOf('=');
                kept.Add((eq < 0 ? p.Pair : p.Pair[..eq]) + "=" + Mask);
            }
        }
        return url.With(kept);
    }

    internal static JsonObject RedactTouch(JsonObject touch, IReadOnlyDictionary<string, string> rules)
    {
        var t = (JsonObject)touch.DeepClone();
        foreach (var name in new[] { "url", "referrer" })
            if (t[name] is JsonValue v && v.TryGetValue<string>(out var href))
                t[name] = RedactUrl(href, rules);
        foreach (var name in new[] { "params", "utm", "sub_ids" })
            if (t[name] is JsonObject section)
            {
                var kept = new JsonObject();
                foreach (var item in section)
                {
                    // Unlike RedactUrl, any rule other than "drop" masks the value here.
                    if (!rules.TryGetValue(item.Key.ToLowerInvariant(), out var rule))
                        kept[item.Key] = item.Value?.DeepClone();
                    else if (rule != "drop")
                        kept[item.Key] = Mask;
                }
                t[name] = kept;
            }
        return t;
    }

    /// <summary>
    /// Matches sub, subid, sub_id, sub-id_3, sub1 and aff_sub2, in any case.
    /// </summary>
    [GeneratedRegex(@"^(aff_)?sub[_-]?(id)?[_-]?\d*$", RegexOptions.IgnoreCase)]
    private static partial Regex SubId();
}
