namespace Mode.Metrics.Windows;

/// <summary>The app's entry point: start once, then use the static members.</summary>
public sealed class ModeMetrics : ModeMetricsFacade
{
    private ModeMetrics() { }

    /// <summary>
    /// Creates the process's client and opens the app. In a WPF app the window hooks are attached
    /// and the app opens with its first window; otherwise it opens at once. Returns null when the
    /// app id, key or host is invalid.
    /// </summary>
    public static ModeClient? Start(string appId, string key, ModeOptions? options = null)
    {
        var existing = ModeClient.Current;
        var client = Desktop.Create(appId, key, options ?? new ModeOptions(), new DesktopPlatform());
        if (client == null || client == existing) return client;
#if WINDOWS
        if (System.Windows.Application.Current is { } app) { client.Start(true); WpfHooks.Attach(client, app); return client; }
#endif
        client.Start(false);
        return client;
    }
}
