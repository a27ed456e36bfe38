/*
 * Checks the client's core rules: batching order, which server answers keep or drop a batch, queue
 * limits, when state is written to disk, and the contract's length limits. Each test builds its
 * own Harness, drives the client, flushes and reads what the Recorder kept. Autocapture is turned
 * off where only hand-captured items should reach the server.
 */
using Xunit;

namespace Mode.Metrics.Windows.Tests;

/// <summary>The rules of the queue, the store and the contract that every job rests on.</summary>
public class CoreTests
{
    [Fact]
    public void BatchesFollowTheQueueOrderPerRunOfOneRoute()
    {
        // With FlushAt at 1000 the 55 captures stay below that count and wait for the explicit
        // Flush.
        using var h = new Harness(o => { o.Autocapture = false; o.FlushAt = 1000; });
        foreach (var i in Enumerable.Range(0, 55)) h.Client.Capture("e" + i);
        h.Client.Identify("u1");
        h.Flush();
        var posts = h.Server.Requests.Where(r => r.Method == "POST").Select(r => (r.Path, r.Body!["batch"]!.AsArray().Count));
        // The 55 events split into batches of 50 and 5, and the identity item goes to its own
        // route. The final one-event batch shows that Identify also queues an event behind it.
        Assert.Equal(new[] { ("/v1/events", 50), ("/v1/events", 5), ("/v1/identity", 1), ("/v1/events", 1) }, posts);
        // Index 54 of the events flattened across batches is the last capture, so order holds
        // across batch boundaries.
        Assert.Equal("e54", (string?)h.Server.Sent()[54]["event"]);
    }

    [Fact]
    public void ServerErrorsAndSilenceKeepABatchWhileOtherRefusalsDropIt()
    {
        using var h = new Harness(o => o.Autocapture = false);
        h.Client.Capture("e");
        // A null status makes the Recorder throw as if offline. Each of these three outcomes must
        // leave the event queued.
        foreach (var status in new int?[] { 500, 429, null })
        {
            h.Server.BatchStatus = status;
            h.Flush();
            Assert.Equal(1, h.Client.QueuedCount);
        }
        // A 400 drops the batch. The Recorder keeps only accepted batches, so nothing shows as
        // sent.
        h.Server.BatchStatus = 400;
        h.Flush();
        Assert.Equal(0, h.Client.QueuedCount);
        Assert.Empty(h.Server.Sent());
    }

    [Fact]
    public void AFullQueueAndAnOversizedEventAreRefused()
    {
        using var h = new Harness(o => { o.Autocapture = false; o.MaxQueue = 3; });
        // With 503 any delivery attempt fails and keeps items queued, so the counts below reflect
        // only the limits.
        h.Server.BatchStatus = 503;
        // A 300,000-character property makes the event too large to be queued at all.
        h.Client.Capture("huge", new { blob = new string('x', 300_000) });
        Assert.Equal(0, h.Client.QueuedCount);
        foreach (var i in Enumerable.Range(0, 5)) h.Client.Capture("e" + i);
        // MaxQueue 3 keeps the first three captures and refuses the later two, as the flushed
        // names confirm.
        Assert.Equal(3, h.Client.QueuedCount);
        h.Server.BatchStatus = 200;
        Assert.Equal(new[] { "e0", "e1", "e2" }, h.Flush().Select(e => (string?)e["event"]));
    }

    [Fact]
    public void StoreWritesLaterOrAtOnceAndOnlyInMemoryWithPersistenceOff()
    {
        using var h = new Harness(o => o.Autocapture = false);
        // Writing out pending state first means the deferred Register write below is the only one
        // outstanding.
        h.Client.FlushStorage();
        h.Client.Register(new { plan = "pro" });
        Assert.DoesNotContain("pro", h.File("state.json"));
        h.Clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Contains("pro", h.File("state.json"));
        // Opting out is written at once, with no clock advance.
        h.Client.OptOut();
        Assert.Equal("out", h.File("opt.json"));

        // With persistence off nothing reaches the folder, yet the anonymous id survives Quit in
        // memory.
        using var memory = new Harness(o => o.Persistence = false);
        var anon = memory.Client.GetDistinctId();
        memory.Client.Quit();
        Assert.Empty(Directory.GetFiles(memory.Dir));
        Assert.Equal(anon, memory.Client.GetDistinctId());
    }

    [Fact]
    public void ContractLimitsDropLongNamesAndIdsAndCutTextOnCharacters()
    {
        using var h = new Harness(o => o.Autocapture = false);
        // A 201-character name and id are both dropped. A 1000-character title, 999 "a" plus "é",
        // is cut to the 999 "a" characters.
        h.Client.Capture(new string('n', 201));
        h.Client.Identify(new string('u', 201));
        h.Client.Screen(new string('a', 999) + "é");
        h.Flush();
        Assert.Equal(new[] { "$screen" }, h.Server.Names());
        Assert.Equal(new string('a', 999), (string?)h.Last("$screen")["context"]!["title"]);
    }
}
