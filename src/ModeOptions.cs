/*
 * Holds the settings a Windows client is built with, and the small helpers it leans on. These
 * include a clock that runs one-shot callbacks on timers, event and property names resolved from
 * Contract, and text scrubbing, hashing and user-agent building. They also include a light app-URL
 * parser and the questions the client asks of the machine. Names resolves its fields once, when
 * the type initializes, so a name Contract lacks surfaces as a type-initialization failure on
 * first use. AppUrl splits a URL into parts and can rebuild it from a chosen subset of its raw
 * query pairs.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Mode.Metrics;

namespace Mode.Metrics.Windows;

public sealed class Redaction
{
    public IList<string> PropertyDenylist { get; set; } = new List<string>();
    public IDictionary<string, string> UrlParams { get; set; } = new Dictionary<string, string>();
}

/// <summary>Client options.</summary>
public sealed class ModeOptions
{
    public string Host { get; set; } = "";
    public bool Autocapture { get; set; } = true;
    public ISet<string> DisabledAutocapture { get; set; } = new HashSet<string>();
    public string? Scheme { get; set; }
    public string? AppName { get; set; }
    public string? AppVersion { get; set; }
    public string? AppBuild { get; set; }
    public string? Release { get; set; }
    public ConsentState Consent { get; set; }
    public bool MaskText { get; set; }
    public bool Persistence { get; set; } = true;
    public string? StorageDirectory { get; set; }
    public bool RemoteConfig { get; set; } = true;
    /// <summary>
    /// Nullable, so leaving it unset can be told apart from an explicit true or false.
    /// </summary>
    public bool? Flags { get; set; }
    public IDictionary<string, JsonNode>? BootstrapFlags { get; set; }
    public string? PersonProfiles { get; set; }
    public bool OptOutByDefault { get; set; }
    public TimeSpan ConfigTtl { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan? SessionIdle { get; set; }
    public TimeSpan? SessionMax { get; set; }
    public Redaction Redaction { get; set; } = new();
    public IList<string> SubIdParams { get; set; } = new List<string>();
    public IList<string> ClickIdParams { get; set; } = new List<string>();
    public int? FlushAt { get; set; }
    public TimeSpan? FlushInterval { get; set; }
    public int? MaxQueue { get; set; }
    public Func<JsonObject, JsonObject?>? BeforeSend { get; set; }
    public bool Debug { get; set; }
    public Action<string>? Logger { get; set; }
    public IMetricsTransport? Transport { get; set; }
}

internal sealed class SystemClock : IClock
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    internal static readonly SystemClock Instance = new();
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    /// <summary>
    /// Runs the action once after the delay, treating a negative delay as zero. Disposing the
    /// returned timer before it fires cancels the call.
    /// </summary>
    public IDisposable Schedule(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        // The timer disposes itself when it fires, and exceptions from the action are swallowed so
        // they never reach the timer thread. The null-conditional covers a callback that runs
        // before the variable is assigned.
        timer = new Timer(_ => { timer?.Dispose(); try { action(); } catch { } }, null, delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        return timer;
    }
}

internal static class Names
{
    /// <summary>
    /// Finds the reserved property whose key equals the given name once leading '$' signs are
    /// trimmed, so "device" matches "$device". Single throws if no key matches, or if more than one
    /// does.
    /// </summary>
    internal static string Property(string name) => Contract.At("reserved_properties").AsObject().Select(x => x.Key).Single(x => x.TrimStart('$') == name);
    internal static readonly string AppInstalled = Contract.Event("app_installed");
    internal static readonly string AppUpdated = Contract.Event("app_updated");
    internal static readonly string AppOpened = Contract.Event("app_opened");
    internal static readonly string AppBackgrounded = Contract.Event("app_backgrounded");
    internal static readonly string AppQuit = Contract.Event("app_quit");
    internal static readonly string Screen = Contract.Event("screen");
    internal static readonly string Click = Contract.Event("click");
    internal static readonly string RageClick = Contract.Event("rage_click");
    internal static readonly string DeepLinkOpened = Contract.Event("deep_link_opened");
    internal static readonly string WindowOpened = Contract.Event("window_opened");
    internal static readonly string WindowClosed = Contract.Event("window_closed");
    internal static readonly string WindowFocus = Contract.Event("window_focus");
    internal static readonly string WindowBlur = Contract.Event("window_blur");
    internal static readonly string SystemSuspend = Contract.Event("system_suspend");
    internal static readonly string SystemResume = Contract.Event("system_resume");
    internal static readonly string SystemLock = Contract.Event("system_lock");
    internal static readonly string SystemUnlock = Contract.Event("system_unlock");
    internal static readonly string Identify = Contract.Event("identify");
    internal static readonly string FlagCalled = Contract.Event("feature_flag_called");
    internal static readonly string Exception = Contract.Event("exception");
    /// <summary>
    /// Static initializers run in textual order, so WindowFocus and WindowBlur are already set when
    /// they are appended to the events Contract marks as passive.
    /// </summary>
    internal static readonly HashSet<string> Passive = Contract.EventEntries.Where(x => x["passive"]?.GetValue<bool>() == true).Select(x => x["name"]!.GetValue<string>()).Append(WindowFocus).Append(WindowBlur).ToHashSet();
    internal static readonly string AnonymousId = Property("anonymous_id");
    internal static readonly string FirstTouch = Property("first_touch");
    internal static readonly string LastTouch = Property("last_touch");
    internal static readonly string Device = Property("device");
    internal static readonly string ScreenName = Property("screen_name");
    internal static readonly string PreviousScreen = Property("previous_screen");
    internal static readonly string ProcessPersonProfile = Property("process_person_profile");
    /// <summary>
    /// Single throws unless the screen event's properties contain exactly one "$screen_class" key,
    /// so this field fails fast if Contract drops it.
    /// </summary>
    internal static readonly string ScreenClass = Contract.At("event_properties", Screen).AsObject().Select(x => x.Key).Single(x => x == "$screen_class");
    internal static readonly string[] ConsentKeys = { "analytics_storage", "ad_storage", "ad_user_data", "ad_personalization" };
}

internal static partial class Text
{
    [System.Text.RegularExpressions.GeneratedRegex("\\S+@\\S+\\.\\S+")] private static partial System.Text.RegularExpressions.Regex Email();
    /// <summary>
    /// Matches runs of at least nine characters that start and end with a digit and hold only
    /// digits, spaces and hyphens between them, so "555-123-4567" matches but "12-34" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\d[\\d\\s-]{7,}\\d")] private static partial System.Text.RegularExpressions.Regex Digits();
    [System.Text.RegularExpressions.GeneratedRegex("\\s+")] private static partial System.Text.RegularExpressions.Regex Space();
    /// <summary>
    /// Matches the user folder segment, so "C:\Users\name\src\a.cs" becomes "~\src\a.cs"; the
    /// trailing backslash is required.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z]:\\Users\\[^\\/\r\n]+\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex WindowsHome();
    [System.Text.RegularExpressions.GeneratedRegex(@"/(?:Users|home)/[^/\\\r\n]+/")] private static partial System.Text.RegularExpressions.Regex UnixHome();
    /// <summary>
    /// Masks emails, then long digit runs, then collapses whitespace and trims before cutting to
    /// max characters. For example, " call 555-123-4567  now " becomes "call * now". Null or empty
    /// input gives "".
    /// </summary>
    internal static string Scrub(string? text, int max = 80)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var scrubbed = Email().Replace(text!, "*");
        scrubbed = Digits().Replace(scrubbed, "*");
        scrubbed = Space().Replace(scrubbed, " ").Trim();
        return scrubbed.Length <= max ? scrubbed : scrubbed[..max];
    }
    /// <summary>
    /// After Cleaner.Text, home folders on both Windows and Unix-style paths are replaced with "~",
    /// and the result is cut to max characters.
    /// </summary>
    internal static string Error(string? text, int max)
    {
        var scrubbed = Cleaner.Text(text ?? "");
        scrubbed = WindowsHome().Replace(scrubbed, @"~\");
        scrubbed = UnixHome().Replace(scrubbed, "~/");
        return scrubbed.Length <= max ? scrubbed : scrubbed[..max];
    }
    /// <summary>
    /// For each character, XOR it into the hash and then multiply by the prime; unchecked lets the
    /// product wrap modulo 2^32, so equal strings always give equal hashes.
    /// </summary>
    internal static uint Fnv(string s) { uint h = 0x811c9dc5; foreach (var ch in s) { h ^= ch; unchecked { h *= 16777619u; } } return h; }
    /// <summary>
    /// Dividing by 2^32 maps the hash into [0, 1), which gives a stable fraction per string.
    /// </summary>
    internal static double Fraction(string s) => Fnv(s) / 4294967296.0;
    /// <summary>
    /// For example, OS "10.0.19045.0", 64-bit, app "My App" and version "2.1" give "Mozilla/5.0
    /// (Windows NT 10.0; Win64; x64) MyApp/2.1" followed by the library name and version.
    /// </summary>
    internal static string UserAgent(string? osVersion, bool is64, string? app, string? appVersion)
    {
        var parts = (osVersion ?? "").Split('.');
        // Keeps only major.minor, and falls back to "10.0" when the version is missing or has
        // fewer than two parts.
        var version = parts.Length >= 2 && parts[0].Length > 0 ? parts[0] + "." + parts[1] : "10.0";
        var arch = "Windows NT " + version + (is64 ? "; Win64; x64" : "");
        // Drops characters that would break user-agent token syntax; a name left empty becomes
        // "App", and a version left empty becomes "0".
        static bool Token(char c) => !char.IsWhiteSpace(c) && c != '/' && c != '(' && c != ')' && c != ';';
        var safeApp = new string((app ?? "").Where(Token).ToArray());
        var safeVersion = new string((appVersion ?? "").Where(Token).ToArray());
        if (safeApp.Length == 0) safeApp = "App";
        if (safeVersion.Length == 0) safeVersion = "0";
        return "Mozilla/5.0 (" + arch + ") " + safeApp + "/" + safeVersion + " " + ModeClient.Library + "/" + ModeClient.Version;
    }
    /// <summary>
    /// Copies the pairs into a JSON object in order, so a repeated key keeps its last value.
    /// </summary>
    internal static JsonObject Strings(IEnumerable<KeyValuePair<string, string>> map) { var obj = new JsonObject(); foreach (var item in map) obj[item.Key] = item.Value; return obj; }
    internal static string Utf8Limit(string value, int maxBytes) { return Contract.LimitText(value, maxBytes); }
    internal static int Bytes(string value) { return System.Text.Encoding.UTF8.GetByteCount(value); }
}

internal sealed partial class AppUrl
{
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z][A-Za-z0-9+.-]*:")] private static partial System.Text.RegularExpressions.Regex SchemeRule();
    internal string Scheme = "", Host = "", Path = "", Query = "", Base = "", Fragment = "";
    internal static AppUrl? Parse(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var trimmed = url.Trim();
        var m = SchemeRule().Match(trimmed);
        if (!m.Success) return null;
        var result = new AppUrl { Scheme = m.Value[..^1].ToLowerInvariant() };
        var rest = trimmed[m.Value.Length..];
        var hash = rest.IndexOf('#');
        // The fragment is cut off first and keeps its '#', so a '?' after the '#' never counts as
        // the query.
        if (hash >= 0) { result.Fragment = rest[hash..]; rest = rest[..hash]; }
        var q = rest.IndexOf('?');
        var path = q < 0 ? rest : rest[..q];
        result.Query = q < 0 ? "" : rest[(q + 1)..];
        result.Path = path;
        if (path.StartsWith("//", StringComparison.Ordinal))
        {
            var authorityAndPath = path[2..];
            var slash = authorityAndPath.IndexOf('/');
            var authority = slash < 0 ? authorityAndPath : authorityAndPath[..slash];
            result.Path = slash < 0 ? "" : authorityAndPath[slash..];
            // Takes everything after the last '@', which drops user info. A bracketed IPv6 host
            // keeps its brackets; otherwise the port after ':' is dropped.
            var hostPart = authority[(authority.LastIndexOf('@') + 1)..];
            hostPart = hostPart.StartsWith('[') ? hostPart[..(hostPart.IndexOf(']') + 1)] : hostPart.Split(':')[0];
            result.Host = hostPart.ToLowerInvariant();
        }
        // Base uses the path before the authority was stripped, so it keeps the host with its
        // original case and port.
        result.Base = result.Scheme + ":" + path;
        return result;
    }
    /// <summary>
    /// Each entry holds the decoded name, the decoded value and the raw "name=value" text; the raw
    /// text lets With rebuild the query without re-encoding it. A pair with no '=' gets an empty
    /// value, and empty segments are skipped.
    /// </summary>
    internal List<(string Name, string Value, string Pair)> Pairs()
    {
        var pairs = new List<(string, string, string)>();
        if (Query.Length == 0) return pairs;
        foreach (var pair in Query.Split('&'))
        {
            if (pair.Length == 0) continue;
            var i = pair.IndexOf('=');
            pairs.Add((Decode(i < 0 ? pair : pair[..i]), Decode(i < 0 ? "" : pair[(i + 1)..]), pair));
        }
        return pairs;
    }
    /// <summary>
    /// '+' becomes a space before unescaping; if unescaping throws, the text is returned unchanged.
    /// </summary>
    private static string Decode(string s) { try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch { return s; } }
    /// <summary>
    /// For example, Base "myapp:/a", kept pairs ["x=1"] and Fragment "#top" give
    /// "myapp:/a?x=1#top"; with no pairs kept, the '?' is left out.
    /// </summary>
    internal string With(IEnumerable<string> rawPairs)
    {
        var kept = rawPairs.ToList();
        return (kept.Count == 0 ? Base : Base + "?" + string.Join("&", kept)) + Fragment;
    }
}

/// <summary>What the client asks of the machine it runs on.</summary>
internal sealed class DesktopPlatform
{
    /// <summary>
    /// Element 0 of GetCommandLineArgs is the program itself, so it is skipped; init lets a caller
    /// supply other arguments.
    /// </summary>
    internal string[] Args { get; init; } = Environment.GetCommandLineArgs().Skip(1).ToArray();
    internal string OsVersion => Environment.OSVersion.Version.ToString();
    /// <summary>
    /// Process.StartTime is local time, so the offset comes from the local zone; each read opens a
    /// new Process object.
    /// </summary>
    internal DateTimeOffset? ProcessStart => new DateTimeOffset(System.Diagnostics.Process.GetCurrentProcess().StartTime);

    /// <summary>Manufacturer and model are read only where Windows tells them.</summary>
    internal JsonObject Device(string build, string appId)
    {
        // "online" reflects network availability when this method is called, and "arch" is
        // lower-cased, for example "x64".
        var device = new JsonObject
        {
            ["os"] = OperatingSystem.IsWindows() ? "Windows" : RuntimeInformation.OSDescription,
            ["os_version"] = OsVersion,
            ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["online"] = NetworkInterface.GetIsNetworkAvailable(),
            ["app_id"] = appId,
            ["app_build"] = build,
        };
        if (OperatingSystem.IsWindows())
        {
            // If the key is missing, bios is null and neither field is added; a value is used only
            // when it is a string, and it is trimmed.
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            if (bios?.GetValue("SystemManufacturer") is string maker) device["manufacturer"] = maker.Trim();
            if (bios?.GetValue("SystemProductName") is string model) device["model"] = model.Trim();
        }
        return device;
    }

    internal string Locale() => System.Globalization.CultureInfo.CurrentUICulture.Name;
    /// <summary>
    /// On Windows this is the Windows zone id, such as "Pacific Standard Time", rather than an IANA
    /// name.
    /// </summary>
    internal string TimeZone() => TimeZoneInfo.Local.Id;

    /// <summary>Screen, then active window, width and height in pixels.</summary>
    internal (int, int, int, int) Sizes()
    {
        var window = GetForegroundWindow();
        // With no foreground window, or when GetWindowRect fails, the default rectangle makes the
        // window width and height 0.
        var rect = window != IntPtr.Zero && GetWindowRect(window, out var r) ? r : default;
        return (GetSystemMetrics(0), GetSystemMetrics(1), rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Field order follows the Win32 RECT layout, which the marshaller relies on when it fills the
    /// out parameter.
    /// </summary>
    private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
}
