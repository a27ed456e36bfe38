/*
 * Gives the rest of the app one static entry point to the analytics client, and creates that
 * client once per process. Every static member of the facade forwards to ModeClient.Current.
 * Before Desktop.Create has stored a client, commands do nothing, queries return null or false,
 * and FlushAsync returns an already completed task. Desktop.Create keeps the first client that
 * loads and hooks process-wide exception and exit events to it.
 */
namespace Mode.Metrics.Windows;

/// <summary>Static accessor for the current client.</summary>
public abstract class ModeMetricsFacade
{
    /// <summary>
    /// Protected rather than private, so the class can be subclassed while staying abstract; every
    /// working member is static.
    /// </summary>
    protected ModeMetricsFacade() { }
    public static ModeClient? Client => ModeClient.Current;
    public static void Capture(string eventName, object? properties = null) => Client?.Capture(eventName, properties);
    public static void Screen(string name, object? properties = null) => Client?.Screen(name, properties);
    public static void Identify(string userId, object? set = null, object? setOnce = null) => Client?.Identify(userId, set, setOnce);
    public static void Alias(string alias, string? original = null) => Client?.Alias(alias, original);
    public static void Group(string type, string key, object? set = null) => Client?.Group(type, key, set);
    public static void SetPersonProperties(object? set, object? setOnce = null) => Client?.SetPersonProperties(set, setOnce);
    public static void UnsetPersonProperties(IEnumerable<string> names) => Client?.UnsetPersonProperties(names);
    public static void Register(object properties) => Client?.Register(properties);
    public static void RegisterOnce(object properties) => Client?.RegisterOnce(properties);
    public static void RegisterForSession(object properties) => Client?.RegisterForSession(properties);
    public static void Unregister(string name) => Client?.Unregister(name);
    public static void Reset() => Client?.Reset();
    public static string? GetDistinctId() => Client?.GetDistinctId();
    public static string? GetSessionId() => Client?.GetSessionId();
    public static void SetConsent(ConsentState state) => Client?.SetConsent(state);
    public static void SetConsent(IDictionary<string, ConsentState> signals) => Client?.SetConsent(signals);
    public static void OptOut() => Client?.OptOut();
    public static void OptIn() => Client?.OptIn();
    public static bool HasOptedOut() => Client?.HasOptedOut() ?? false;
    public static System.Text.Json.Nodes.JsonNode? Flag(string key) => Client?.Flag(key);
    public static bool FlagEnabled(string key) => Client?.FlagEnabled(key) ?? false;
    public static System.Text.Json.Nodes.JsonNode? FlagPayload(string key) => Client?.FlagPayload(key);
    public static void OnFlags(Action<IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode>> callback) => Client?.OnFlags(callback);
    public static void ReloadFlags() => Client?.ReloadFlags();
    public static void CaptureException(Exception error, object? properties = null) => Client?.CaptureException(error, properties);
    public static void DeepLink(string url) => Client?.DeepLink(url);
    public static Task FlushAsync() => Client?.FlushAsync() ?? Task.CompletedTask;
    public static void Quit() => Client?.Quit();
}

internal static class Desktop
{
    internal static ModeClient? Create(string appId, string key, ModeOptions options, DesktopPlatform platform)
    {
        // An existing client wins. Later calls return it and ignore their own appId, key, options
        // and platform, so the process-wide hooks below are added only once.
        if (ModeClient.Current is { } current) return current;
        var client = new ModeClient(appId, key, options, platform);
        // A client that fails to load never becomes Current and gets no hooks, so the facade stays
        // a no-op and a later call can try again.
        if (!client.Loaded) return null;
        ModeClient.Current = client;
        // Throw objects that are not Exception are ignored; the IsTerminating flag is passed on
        // with the error.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception error) client.UnhandledException(error, e.IsTerminating); };
        TaskScheduler.UnobservedTaskException += (_, e) => client.UnobservedTask(e.Exception);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => client.Quit();
        return client;
    }
    /// <summary>
    /// A null, empty or whitespace name falls back to the window's runtime type name, so a
    /// MainWindow passed with name "  " gives "MainWindow".
    /// </summary>
    internal static string WindowId(object window, string? name) => string.IsNullOrWhiteSpace(name) ? window.GetType().Name : name!;
}
