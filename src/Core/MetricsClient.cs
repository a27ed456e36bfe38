using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

/// <summary>
/// A FIFO queue of (route, body) delivered in batches to Host + route. The owner hears of every
/// queue change through <c>changed</c>, called outside this class's lock.
/// </summary>
internal sealed class MetricsClient
{
    private readonly string host, key;
    private readonly IMetricsTransport transport;
    private readonly int flushAt, maxQueue;
    private readonly Action changed;
    private readonly object sync = new();
    private readonly List<Entry> queue = new();
    private readonly SemaphoreSlim flushing = new(1, 1);
    private readonly Timer timer;

    private sealed class Entry
    {
        internal readonly string Route, Body;
        internal Entry(string route, string body) { Route = route; Body = body; }
    }

    internal MetricsClient(string host, string key, IMetricsTransport? transport, string userAgent,
                           int flushAt, TimeSpan flushInterval, int maxQueue, Action changed)
    {
        this.host = host.TrimEnd('/');
        this.key = key;
        this.transport = transport ?? new HttpTransport(userAgent);
        this.flushAt = flushAt;
        this.maxQueue = maxQueue;
        this.changed = changed;
        timer = new Timer(_ => _ = FlushAsync(), null, flushInterval, flushInterval);
    }

    internal static string Uuid7(DateTimeOffset t) => Guid.CreateVersion7(t).ToString();
    internal static string Timestamp(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    internal int QueueCount { get { lock (sync) return queue.Count; } }

    /// <summary>False when the queue is full or the body is over the contract's size limit.</summary>
    internal bool EnqueueBody(string route, JsonObject body)
    {
        var text = body.ToJsonString();
        bool flush;
        lock (sync)
        {
            if (queue.Count >= maxQueue || Encoding.UTF8.GetByteCount(text) > Contract.Number("limits", "max_body_bytes")) return false;
            queue.Add(new Entry(route, text));
            flush = queue.Count >= flushAt;
        }
        changed();
        // Reaching FlushAt starts a flush unless one is already running, off the caller's thread.
        if (flush && flushing.CurrentCount > 0) _ = Task.Run(() => FlushAsync());
        return true;
    }

    internal List<(string Route, string Body)> SnapshotQueue() { lock (sync) return queue.Select(x => (x.Route, x.Body)).ToList(); }

    internal void ClearQueue()
    {
        lock (sync) queue.Clear();
        changed();
    }

    /// <summary>
    /// Sends the queue oldest first, one batch per run of the same route. 2xx and 4xx other than
    /// 429 end a batch; 5xx, 429, no answer or cancellation stop the flush and keep the rest. Never
    /// throws; flushes run one at a time.
    /// </summary>
    internal async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        try { await flushing.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            while (true)
            {
                List<Entry> batch;
                lock (sync)
                {
                    if (queue.Count == 0) return;
                    var route = queue[0].Route;
                    batch = queue.TakeWhile(x => x.Route == route).Take(Contract.Number("app", "delivery", "max_batch")).ToList();
                }
                var body = "{\"key\":" + JsonSerializer.Serialize(key) + ",\"batch\":[" + string.Join(",", batch.Select(x => x.Body)) + "]}";
                MetricsResponse r;
                try { r = await RequestAsync("POST", batch[0].Route, Encoding.UTF8.GetBytes(body), cancellationToken).ConfigureAwait(false); }
                catch { return; }
                if (r.Status is not ((>= 200 and < 300) or (>= 400 and < 500 and not 429))) return;
                lock (sync) foreach (var e in batch) queue.Remove(e);
                changed();
            }
        }
        finally { flushing.Release(); }
    }

    internal Task<MetricsResponse> RequestAsync(string method, string route, byte[]? body, CancellationToken cancellationToken = default) =>
        transport.SendAsync(method, new Uri(host + route), body, cancellationToken);

    /// <summary>Stops the interval flush, then flushes for at most <paramref name="timeout"/>.</summary>
    internal async Task ShutdownAsync(TimeSpan timeout)
    {
        await timer.DisposeAsync().ConfigureAwait(false);
        using var deadline = new CancellationTokenSource(timeout);
        await FlushAsync(deadline.Token).ConfigureAwait(false);
    }
}
