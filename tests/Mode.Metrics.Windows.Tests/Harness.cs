/*
 * Provides the fakes every test runs on. TestClock runs scheduled actions only inside Advance.
 * Recorder answers as the client's transport, keeping each request with its body parsed as JSON.
 * Batch routes get BatchStatus, config gets Config and any other route gets Flags. Harness joins a
 * ModeClient to both in a fresh temporary folder, waits for its config and flags tasks, then
 * starts it.
 */
using System.Text;
using System.Text.Json.Nodes;
using Mode.Metrics;
using Mode.Metrics.Windows;

namespace Mode.Metrics.Windows.Tests;

/// <summary>Time that moves only when a test says, running what falls due.</summary>
internal sealed class TestClock : IClock
{
    /// <summary>
    /// The lock guards the list, but actions run outside it, so an action may schedule more work.
    /// </summary>
    private readonly List<(DateTimeOffset At, Action Action, Cancel Handle)> due = new();
    /// <summary>
    /// A fixed start time makes timestamps repeat from run to run.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Dispose only marks the entry, and Advance skips marked entries when they fall due.
    /// </summary>
    private sealed class Cancel : IDisposable { public bool Done; public void Dispose() => Done = true; }

    public IDisposable Schedule(TimeSpan delay, Action action)
    {
        var handle = new Cancel();
        lock (due) due.Add((Now + delay, action, handle));
        return handle;
    }

    public void Advance(TimeSpan by)
    {
        Now += by;
        // Each pass takes the earliest due entry, so work scheduled by an action inside the
        // advanced window also runs. For example, Advance(1s) runs an action at +0.5s, and a +0.2s
        // timer it schedules runs in the same call.
        while (true)
        {
            (DateTimeOffset At, Action Action, Cancel Handle) next;
            lock (due)
            {
                var ready = due.Where(x => x.At <= Now).OrderBy(x => x.At).ToList();
                if (ready.Count == 0) return;
                next = ready[0];
                due.Remove(next);
            }
            // Marking before running means a later Dispose of the handle has no effect and an
            // entry never runs twice.
            if (!next.Handle.Done) { next.Handle.Done = true; next.Action(); }
        }
    }
}

/// <summary>Answers like the collector and keeps every request.</summary>
internal sealed class Recorder : IMetricsTransport
{
    /// <summary>
    /// Response bodies for non-batch requests; tests may replace them before the client is built.
    /// </summary>
    public string Config = "{}", Flags = "{\"flags\":{}}";
    /// <summary>Status for batch posts; null means no answer.</summary>
    public int? BatchStatus = 200;
    /// <summary>While set, the config answer waits for it.</summary>
    public TaskCompletionSource? Hold;
    public readonly List<(string Method, string Path, JsonNode? Body)> Requests = new();

    /// <summary>Batches are kept only when they are accepted.</summary>
    public Task<MetricsResponse> SendAsync(string method, Uri url, byte[]? body, CancellationToken cancellationToken)
    {
        var path = url.AbsolutePath;
        // Only the path is compared, so the host the client builds URLs from does not matter.
        var batch = path == Contract.Text("routes", "events") || path == Contract.Text("routes", "identity");
        // The throw comes before recording, so an unanswered batch leaves no trace.
        if (batch && BatchStatus == null) throw new HttpRequestException("offline");
        // Non-batch requests are always kept; batches only when the status is below 300.
        if (!batch || BatchStatus < 300) lock (Requests) Requests.Add((method, path, body == null ? null : JsonNode.Parse(Encoding.UTF8.GetString(body))));
        // If Hold is set, the config answer stays pending until the test completes Hold.
        if (path.EndsWith("/config")) return (Hold?.Task ?? Task.CompletedTask).ContinueWith(_ => new MetricsResponse(200, Config));
        return Task.FromResult(new MetricsResponse(batch ? BatchStatus!.Value : 200, batch ? "{}" : Flags));
    }

    public List<JsonObject> Batches(string route)
    {
        lock (Requests) return Requests.Where(r => r.Path == Contract.Text("routes", route)).Select(r => r.Body!.AsObject()).ToList();
    }

    /// <summary>
    /// Flattens every kept batch into its events in request order, so indexes follow delivery
    /// order.
    /// </summary>
    public List<JsonObject> Sent(string route = "events") => Batches(route).SelectMany(b => b["batch"]!.AsArray().Select(x => x!.AsObject())).ToList();
    public List<JsonObject> Events(string name) => Sent().Where(e => (string?)e["event"] == name).ToList();
    public List<string?> Names() => Sent().Select(e => (string?)e["event"]).ToList();
    public void Clear() { lock (Requests) Requests.Clear(); }
}

/// <summary>A client as the library joins it, on a test clock, a temporary folder and a recorder.</summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// Each Harness gets its own folder, which Dispose deletes.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("mode-test").FullName;
    public readonly TestClock Clock = new();
    public readonly Recorder Server = new();
    public ModeClient Client = null!;

    /// <summary>
    /// Passing start false lets a test set Server fields, such as Hold, before the client exists.
    /// </summary>
    public Harness(Action<ModeOptions>? options = null, bool start = true) { if (start) Restart(options); }

    public ModeClient Restart(Action<ModeOptions>? options = null, string[]? args = null, bool open = true)
    {
        var o = new ModeOptions { Host = "http://127.0.0.1:9", StorageDirectory = Dir, Transport = Server, AppVersion = "1.0", AppBuild = "1" };
        options?.Invoke(o);
        Client = new ModeClient("app", "key", o, new DesktopPlatform { Args = args ?? [] }, Clock);
        // Waiting on config while Hold is set would block, because only the test can complete
        // Hold.
        if (Server.Hold == null) Client.ConfigTask.Wait();
        Client.FlagsTask.Wait();
        // Passing open false builds the client without calling Start.
        if (open) Client.Start(false);
        return Client;
    }

    /// <summary>Delivers what is queued and returns the events sent so far.</summary>
    public List<JsonObject> Flush()
    {
        Client.FlushAsync().Wait();
        return Server.Sent();
    }

    public JsonObject Last(string name) => Server.Events(name).Last();
    public string? File(string name) => System.IO.File.Exists(Path.Combine(Dir, name)) ? System.IO.File.ReadAllText(Path.Combine(Dir, name)) : null;

    /// <summary>
    /// Failures to delete the folder are ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}
