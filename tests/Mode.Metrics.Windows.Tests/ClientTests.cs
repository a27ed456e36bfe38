/*
 * Xunit tests that drive ModeClient. Most of them act on h.Client, call h.Flush, then check what
 * h.Server recorded, while h.Clock.Advance moves time forward without waiting. h.Restart starts a
 * fresh client over the same storage directory, which is how persisted state, crash recovery and
 * caching get checked. The first test instead uses the static ModeMetrics entry point against a
 * real HTTP listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Mode.Metrics.Windows.Tests;

/// <summary>One test a job, through ModeClient as the library joins it.</summary>
public class ClientTests
{
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    [Fact]
    public async Task StartMakesOneClientAndDeliversOverHttp()
    {
        // Binding to port 0 lets the system pick a free port; the probe is then stopped so that
        // HttpListener can listen on the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var posts = new List<JsonNode>();
        // Records every POST body and answers every request with "{}" and the default 200 status.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.HttpMethod == "POST") lock (posts) posts.Add(JsonNode.Parse(context.Request.InputStream)!);
                context.Response.OutputStream.Write("{}"u8);
                context.Response.Close();
            }
        });
        using var h = new Harness(start: false);
        ModeOptions Options(string host) => new() { Host = host, StorageDirectory = h.Dir };

        // A blank key or a non-HTTP host makes Start return null, and no client is created.
        Assert.Null(ModeMetrics.Start("app", " ", Options($"http://127.0.0.1:{port}")));
        Assert.Null(ModeMetrics.Start("app", "key", Options("ftp://127.0.0.1")));
        // With no client running, static calls do nothing and GetDistinctId gives null.
        ModeMetrics.Capture("ignored");
        Assert.Null(ModeMetrics.GetDistinctId());

        var client = ModeMetrics.Start("app", "key", Options($"http://127.0.0.1:{port}"));
        Assert.NotNull(client);
        // While a client exists, Start returns that same client; the other app id, key and host
        // are ignored.
        Assert.Same(client, ModeMetrics.Start("other", "key2", Options("http://127.0.0.1:9")));
        ModeMetrics.Capture("signed_up", new { plan = "pro" });
        await ModeMetrics.FlushAsync();
        // A batch also holds lifecycle events, so all batches are flattened and exactly one
        // signed_up is expected.
        var e = posts.SelectMany(p => p["batch"]!.AsArray()).Single(x => (string?)x!["event"] == "signed_up")!;
        Assert.Equal(client!.GetDistinctId(), (string?)e["distinct_id"]);
        Assert.Equal(client.GetSessionId(), (string?)e["session_id"]);
        Assert.Equal("pro", (string?)e["properties"]!["plan"]);
        Assert.Equal("windows", (string?)e["context"]!["platform"]);
        // The session's first event was $app_installed, which took the device.
        Assert.NotNull(posts.SelectMany(p => p["batch"]!.AsArray()).First()!["properties"]!["$device"]);
        // Shutting down clears ModeMetrics.Client.
        await client.ShutdownAsync();
        Assert.Null(ModeMetrics.Client);
        listener.Stop();
    }

    [Fact]
    public void CaptureCarriesSupersContextAndDeviceOnTheSessionsFirstEventOnly()
    {
        // With autocapture off, the two captures are the only events, so sent[0] is the session's
        // first event and carries $device.
        using var h = new Harness(o => o.Autocapture = false);
        h.Client.Register(new { tier = "gold" });
        // The blank key " " is dropped, which leaves exactly n, tier and $device in the first
        // event's properties.
        h.Client.Capture("first", new Dictionary<string, object> { ["n"] = 1, [" "] = 2 });
        h.Client.Capture("second");
        var sent = h.Flush();
        Assert.Equal(new[] { "first", "second" }, sent.Select(e => (string?)e["event"]));
        Assert.All(sent, e => Assert.Equal("gold", (string?)e["properties"]!["tier"]));
        Assert.Equal(new[] { "n", "tier", "$device" }.Order(), sent[0]["properties"]!.AsObject().Select(x => x.Key).Order());
        Assert.Null(sent[1]["properties"]!["$device"]);
        Assert.Equal("mode-windows", (string?)sent[1]["context"]!["library"]);
        Assert.Equal("1.0", (string?)sent[1]["context"]!["app_version"]);
    }

    [Fact]
    public void ScreensCarryThePreviousOneAndRepeatsAreDropped()
    {
        using var h = new Harness();
        h.Client.Screen("Home");
        h.Clock.Advance(TimeSpan.FromSeconds(5));
        // A repeat of the current screen is dropped, so only Home and Cart are recorded.
        h.Client.Screen("Home");
        h.Client.Screen("Cart", new { items = 2 });
        h.Flush();
        var screens = h.Server.Events("$screen");
        Assert.Equal(2, screens.Count);
        var cart = screens[1]["properties"]!;
        Assert.Equal("Cart", (string?)cart["$screen_name"]);
        Assert.Equal("Home", (string?)cart["$previous_screen"]);
        // Time spent on Home is the 5 seconds advanced before the repeat, which gives 5000 ms.
        Assert.Equal(5000, (long)cart["previous_screen_ms"]!);
        Assert.Equal(2, (int)cart["items"]!);
        Assert.Equal("Cart", (string?)screens[1]["context"]!["title"]);
    }

    [Fact]
    public void IdentityIdentifiesAliasesSwitchesAndResets()
    {
        using var h = new Harness();
        var anon = h.Client.GetDistinctId();
        var session = h.Client.GetSessionId();
        h.Client.Identify("u1", new { plan = "pro" });
        h.Client.Alias("alias-1");
        h.Flush();
        var calls = h.Server.Sent("identity");
        Assert.Equal("identify", (string?)calls[0]["type"]);
        Assert.Equal(anon, (string?)calls[0]["anonymous_id"]);
        Assert.Equal("pro", (string?)calls[0]["set"]!["plan"]);
        // Alias sends the identified id as user_id and the new alias as previous_id.
        Assert.Equal(("alias", "u1", "alias-1"), ((string?)calls[1]["type"], (string?)calls[1]["user_id"], (string?)calls[1]["previous_id"]));
        var identify = h.Last("$identify");
        Assert.Equal(("u1", anon), ((string?)identify["distinct_id"], (string?)identify["properties"]!["$anonymous_id"]));

        // Identifying as a different user while already identified also replaces the anonymous id.
        h.Client.Identify("u2");
        Assert.Equal("u2", h.Client.GetDistinctId());
        Assert.NotEqual(anon, h.Client.GetAnonymousId());
        // Reset gives both a new distinct id and a new session.
        h.Client.Reset();
        Assert.NotEqual("u2", h.Client.GetDistinctId());
        Assert.NotEqual(session, h.Client.GetSessionId());
    }

    [Fact]
    public void GroupsAreSentAndCarriedUpToTheLimit()
    {
        using var h = new Harness(o => o.Autocapture = false);
        h.Client.Group("company", "acme", new { size = 5 });
        // Together with company this makes seven group types. The limit of five keeps company and
        // type0 through type3, and type4 and type5 are not carried.
        foreach (var i in Enumerable.Range(0, 6)) h.Client.Group("type" + i, "g" + i);
        // Changing the key of a type that is already carried replaces it without counting against
        // the limit.
        h.Client.Group("company", "globex");
        h.Client.Capture("after");
        h.Flush();
        var call = h.Server.Sent("identity")[0];
        Assert.Equal(("group", "company", "acme", 5), ((string?)call["type"], (string?)call["group_type"], (string?)call["group_key"], (int)call["set"]!["size"]!));
        var groups = h.Last("after")["groups"]!.AsObject();
        Assert.Equal(5, groups.Count);
        Assert.Equal("globex", (string?)groups["company"]);
        Assert.Null(groups["type4"]);
    }

    [Fact]
    public void PersonPropertiesWaitForIdentifyAndCanBeUnset()
    {
        using var h = new Harness();
        h.Client.SetPersonProperties(new { plan = "free" }, new { first_seen = "monday" });
        h.Flush();
        // While the user is anonymous, person properties are held back and no identity call is
        // sent.
        Assert.Empty(h.Server.Sent("identity"));
        h.Client.Identify("u1", new { name = "Sam" });
        h.Client.UnsetPersonProperties(new[] { "plan" });
        h.Flush();
        var calls = h.Server.Sent("identity");
        // On Identify, the held set and set_once are merged into the identify call; the unset
        // follows as a separate call.
        Assert.Equal(("free", "Sam", "monday"), ((string?)calls[0]["set"]!["plan"], (string?)calls[0]["set"]!["name"], (string?)calls[0]["set_once"]!["first_seen"]));
        Assert.Equal("plan", (string?)calls[1]["unset"]![0]);
    }

    [Fact]
    public void SuperPropertiesRegisterOnceForSessionAndUnregister()
    {
        using var h = new Harness(o => o.Autocapture = false);
        h.Client.Register(new { a = 1, b = 1 });
        // RegisterOnce leaves the existing a=1 in place and adds only c.
        h.Client.RegisterOnce(new { a = 2, c = 2 });
        h.Client.RegisterForSession(new { s = 1 });
        h.Client.Unregister("b");
        h.Client.Capture("now");
        // 31 idle minutes start a new session, which drops the session-only property s.
        h.Clock.Advance(31 * Minute);
        h.Client.Capture("next_session");
        h.Flush();
        var now = h.Last("now")["properties"]!;
        Assert.Equal((1, 2, 1), ((int)now["a"]!, (int)now["c"]!, (int)now["s"]!));
        Assert.Null(now["b"]);
        Assert.Null(h.Last("next_session")["properties"]!["s"]);
    }

    [Fact]
    public void SessionsRotateOnIdleAndMaximumButNotOnPassiveEvents()
    {
        using var h = new Harness(o => { o.Autocapture = false; o.SessionMax = TimeSpan.FromHours(1); });
        string Session(string name) { h.Client.Capture(name); return h.Client.GetSessionId(); }
        var first = Session("a");
        h.Clock.Advance(20 * Minute);
        // Flag reads do not count as activity: at minute 35 the session is unchanged, and capture
        // "b" at minute 36 finds 36 idle minutes, over 30, so a new session starts.
        h.Client.Flag("x");
        h.Clock.Advance(15 * Minute);
        h.Client.Flag("y");
        Assert.Equal(first, h.Client.GetSessionId());
        h.Clock.Advance(Minute);
        var second = Session("b");
        Assert.NotEqual(first, second);
        h.Clock.Advance(29 * Minute);
        Assert.Equal(second, Session("c"));
        h.Clock.Advance(29 * Minute);
        Assert.Equal(second, Session("d"));
        // "c" at 65 and "d" at 94 each come 29 minutes after the last event, but "e" at 123 is 87
        // minutes into a session that started at 36, past the one-hour maximum.
        h.Clock.Advance(29 * Minute);
        Assert.NotEqual(second, Session("e"));
    }

    [Fact]
    public void PendingConsentHoldsEventsAndReplaysThemInOrderOnGrant()
    {
        using var h = new Harness(o => o.Consent = ConsentState.Pending);
        h.Client.Capture("one");
        h.Client.Capture("two");
        h.Flush();
        Assert.Empty(h.Server.Sent());
        // Pending consent writes nothing to disk.
        Assert.Null(h.File("state.json"));
        h.Client.SetConsent(new Dictionary<string, ConsentState> { ["analytics_storage"] = ConsentState.Granted });
        h.Client.Capture("three");
        // Granting consent replays the held events, lifecycle ones included, in their original
        // order before the new capture.
        Assert.Equal(new[] { "$app_installed", "$app_opened", "one", "two", "three" }, h.Flush().Select(e => (string?)e["event"]));
        Assert.Equal("granted", (string?)h.Last("three")["consent"]!["ad_personalization"]);
        h.Clock.Advance(TimeSpan.FromSeconds(1));
        // State reaches disk one second after the grant, when the deferred write runs.
        Assert.NotNull(h.File("state.json"));
    }

    [Fact]
    public void DeniedConsentPurgesAndDeniedAdsStripClickIds()
    {
        using var h = new Harness(o => o.DisabledAutocapture.Add("lifecycle"));
        h.Client.SetConsent(new Dictionary<string, ConsentState> { ["ad_storage"] = ConsentState.Denied });
        h.Client.DeepLink("myapp://offer?gclid=abc&mclid=m1&utm_source=mail");
        h.Flush();
        var link = h.Last("$deep_link_opened")["properties"]!;
        Assert.Equal("myapp://offer?utm_source=mail", (string?)link["url"]);
        // With ad_storage denied, the click ids gclid and mclid are removed from the URL and from
        // the first touch; utm values are kept.
        Assert.Null(link["$first_touch"]!["click_ids"]);
        Assert.Equal("mail", (string?)link["$first_touch"]!["utm"]!["utm_source"]);

        h.Server.BatchStatus = 500;
        h.Client.Capture("queued");
        // With status 500, "queued" stays in the queue, and FlushStorage writes it to disk so that
        // the purge below has files to remove.
        h.Client.FlushStorage();
        // Denying all consent empties the queue and deletes every stored file; later captures are
        // dropped.
        h.Client.SetConsent(ConsentState.Denied);
        Assert.Equal(0, h.Client.QueuedCount);
        Assert.Empty(Directory.GetFiles(h.Dir));
        h.Client.Capture("dropped");
        Assert.Equal(0, h.Client.QueuedCount);
    }

    [Fact]
    public void OptOutStopsDeliveryAcrossRestartsUntilOptIn()
    {
        using var h = new Harness(o => o.Autocapture = false);
        h.Client.OptOut();
        h.Client.Capture("hidden");
        h.Flush();
        Assert.Empty(h.Server.Sent());
        // Opting out is stored, so it survives the restart below.
        Assert.Equal("out", h.File("opt.json"));
        h.Restart(o => o.Autocapture = false);
        Assert.True(h.Client.HasOptedOut());
        h.Client.OptIn();
        h.Client.Capture("shown");
        Assert.Equal(new[] { "shown" }, h.Flush().Select(e => (string?)e["event"]));
    }

    [Fact]
    public void FlagsLoadPerPersonAndRecordOneExposurePerSession()
    {
        using var h = new Harness(start: false);
        h.Server.Flags = "{\"flags\":{\"beta\":true},\"payloads\":{\"beta\":{\"color\":\"red\"}}}";
        var seen = new List<IReadOnlyDictionary<string, JsonNode?>>();
        h.Restart(o => { o.Flags = true; o.Autocapture = false; });
        h.Client.OnFlags(seen.Add);
        Assert.True(h.Client.FlagEnabled("beta"));
        // The second read adds no exposure: only one $feature_flag_called is recorded for the
        // session.
        Assert.True(h.Client.FlagEnabled("beta"));
        Assert.Equal("red", (string?)h.Client.FlagPayload("beta")!["color"]);
        Assert.Single(seen);
        h.Client.Identify("u1");
        // Identify reloads flags for the new person; waiting on FlagsTask makes sure the request
        // has been made.
        h.Client.FlagsTask.Wait();
        Assert.Equal("u1", (string?)h.Server.Batches("flags").Last()["distinct_id"]);
        h.Flush();
        Assert.Single(h.Server.Events("$feature_flag_called"));
        h.Client.Quit();

        h.Server.Flags = "{\"flags\":{}}";
        h.Restart(o => o.Flags = false);
        // With fetching off, the flags cached by the previous run are still used, even though the
        // server now returns none.
        Assert.True(h.Client.FlagEnabled("beta"));
        h.Client.Reset();
        Assert.Null(h.Client.Flag("beta"));
        h.Client.Quit();
        // Bootstrap flags give values without any fetch.
        h.Restart(o => { o.Flags = false; o.BootstrapFlags = new Dictionary<string, JsonNode> { ["boot"] = "on" }; });
        Assert.Equal("on", (string?)h.Client.Flag("boot"));
    }

    [Fact]
    public void RemoteConfigIsCachedAndSwitchesCaptureOff()
    {
        using var h = new Harness(start: false);
        int Fetches() => h.Server.Requests.Count(r => r.Path.EndsWith("/config"));
        h.Server.Config = "{\"autocapture\":{\"lifecycle\":false},\"person_profiles\":\"never\"}";
        h.Restart();
        h.Client.Identify("u1");
        h.Client.Capture("kept");
        h.Client.Quit();
        // person_profiles "never" sends no identity call and marks events with
        // $process_person_profile false; lifecycle off leaves only "kept".
        Assert.Empty(h.Server.Sent("identity"));
        Assert.Equal(new[] { "kept" }, h.Server.Names());
        Assert.Equal(false, (bool?)h.Last("kept")["properties"]!["$process_person_profile"]);

        h.Server.Config = "{\"sampling\":0,\"opt_out_by_default\":true}";
        h.Restart().Quit();
        // A restart right after the first still uses the cached config, so the new config is not
        // fetched yet.
        Assert.Equal(1, Fetches());
        h.Clock.Advance(6 * Minute);
        h.Restart();
        // After 6 minutes the cache is no longer used and a second fetch runs, which applies
        // opt_out_by_default.
        Assert.Equal(2, Fetches());
        Assert.True(h.Client.HasOptedOut());
        h.Client.OptIn();
        h.Client.Capture("sampled_out");
        h.Flush();
        // Sampling 0 drops events even after opting in.
        Assert.Empty(h.Server.Events("sampled_out"));
    }

    [Fact]
    public void PrivacyRulesRedactDenyAndLetBeforeSendChangeOrDrop()
    {
        using var h = new Harness(o =>
        {
            o.DisabledAutocapture.Add("lifecycle");
            o.Redaction.PropertyDenylist.Add("email");
            o.Redaction.UrlParams["token"] = "mask";
            o.Redaction.UrlParams["code"] = "drop";
            o.BeforeSend = e =>
            {
                if ((string?)e["event"] == "secret") return null;
                // Changes made by BeforeSend are what gets sent; returning null drops the event.
                e["properties"]!["checked"] = true;
                return e;
            };
        });
        h.Client.Capture("signed_up", new { email = "a@b.c", plan = "pro" });
        h.Client.Capture("secret");
        h.Client.DeepLink("https://example.test/in?token=t1&code=c1&ok=1");
        h.Flush();
        Assert.Equal(new[] { "signed_up", "$deep_link_opened" }, h.Server.Names());
        var signup = h.Last("signed_up")["properties"]!;
        Assert.Null(signup["email"]);
        Assert.True((bool)signup["checked"]!);
        // "token" is masked to *** and "code" is removed; the other parameter is kept as it was.
        Assert.Equal("https://example.test/in?token=***&ok=1", (string?)h.Last("$deep_link_opened")["properties"]!["url"]);
    }

    [Fact]
    public void ErrorsAreReportedCountedAndRecoveredFromACrash()
    {
        using var h = new Harness(o => o.DisabledAutocapture.Add("lifecycle"));
        Exception Error() { try { throw new InvalidOperationException("bad\u0001 state"); } catch (Exception e) { return e; } }
        h.Client.CaptureException(Error(), new { step = "pay" });
        h.Client.CaptureException(Error());
        h.Client.CaptureException(Error());
        h.Clock.Advance(2 * Minute);
        // The two repeats inside the first two minutes are held back; this one is sent with
        // repeat_count 2.
        h.Client.CaptureException(Error());
        h.Client.UnobservedTask(new AggregateException(new TimeoutException("late")));
        h.Flush();
        var errors = h.Server.Events("$exception").Select(e => e["properties"]!).ToList();
        Assert.Equal(3, errors.Count);
        Assert.Equal(("manual", true, "bad state", "pay"), ((string?)errors[0]["mechanism"], (bool)errors[0]["handled"]!, (string?)errors[0]["message"], (string?)errors[0]["step"]));
        Assert.Equal(2, (int)errors[1]["repeat_count"]!);
        Assert.Equal(("unobserved_task", "System.TimeoutException"), ((string?)errors[2]["mechanism"], (string?)errors[2]["type"]));

        var session = h.Client.GetSessionId();
        h.Client.Screen("Checkout");
        h.Clock.Advance(TimeSpan.FromSeconds(1));
        // A restart without Quit is seen as a crash: a fatal $exception carries the old session
        // and its last screen. The one-second advance lets the screen reach disk first.
        h.Restart(o => o.DisabledAutocapture.Add("lifecycle"));
        h.Flush();
        var crash = h.Last("$exception");
        Assert.Equal(("crash", true, session), ((string?)crash["properties"]!["mechanism"], (bool)crash["properties"]!["fatal"]!, (string?)crash["session_id"]));
        Assert.Equal("Checkout", (string?)crash["properties"]!["$screen_name"]);
    }

    [Fact]
    public void DeepLinksCarryTouchesAndAColdLinkComesFromTheCommandLine()
    {
        using var h = new Harness(start: false);
        // The command-line argument that matches the scheme, compared without case, becomes the
        // cold-start link; "--flag" is ignored.
        h.Restart(o => o.Scheme = "myapp:", new[] { "--flag", "MyApp://promo/spring?utm_campaign=spring" });
        h.Client.DeepLink("myapp://offer/1?mclid=m1");
        h.Flush();
        var opened = h.Last("$app_opened")["properties"]!;
        Assert.Equal("MyApp://promo/spring?utm_campaign=spring", (string?)opened["url"]);
        var links = h.Server.Events("$deep_link_opened").Select(e => e["properties"]!).ToList();
        Assert.Equal((true, "promo", "/spring", "custom_scheme"), ((bool)links[0]["cold_start"]!, (string?)links[0]["host"], (string?)links[0]["path"], (string?)links[0]["link_type"]));
        Assert.False((bool)links[1]["cold_start"]!);
        // The first touch keeps the cold link's utm, while the last touch takes the later click
        // id.
        Assert.Equal("spring", (string?)links[1]["$first_touch"]!["utm"]!["utm_campaign"]);
        Assert.Equal("m1", (string?)links[1]["$last_touch"]!["click_id"]);
        Assert.Equal("m1", (string?)h.Last("$deep_link_opened")["context"]!["click_id"]);
    }

    [Fact]
    public void LifecycleInstallsOpensQuitsAndUpdates()
    {
        using var h = new Harness();
        h.Client.Quit();
        // Quit delivers what is queued, ending with $app_quit.
        Assert.Equal(new[] { "$app_installed", "$app_opened", "$app_quit" }, h.Server.Names());
        Assert.False((bool)h.Last("$app_opened")["properties"]!["from_background"]!);
        h.Server.Clear();
        // A different version on restart sends $app_updated with the old and new versions instead
        // of $app_installed.
        h.Restart(o => o.AppVersion = "2.0");
        h.Flush();
        Assert.Equal(new[] { "$app_updated", "$app_opened" }, h.Server.Names());
        Assert.Equal(("2.0", "1.0"), ((string?)h.Last("$app_updated")["properties"]!["version"], (string?)h.Last("$app_updated")["properties"]!["previous_version"]));
    }

    [Fact]
    public async Task DeliveryWaitsForConfigPersistsTheQueueAndStopsOnShutdown()
    {
        using var h = new Harness(start: false);
        h.Server.Hold = new TaskCompletionSource();
        h.Server.BatchStatus = null;
        h.Restart(o => o.Autocapture = false);
        h.Client.Capture("early");
        // Captures wait for the held config, so nothing is queued yet.
        Assert.Equal(0, h.Client.QueuedCount);
        h.Server.Hold.SetResult();
        h.Client.FlushAsync().Wait();
        // With BatchStatus null the batch is not accepted, so the event stays queued.
        Assert.Equal(1, h.Client.QueuedCount);
        var anon = h.Client.GetDistinctId();
        h.Client.Quit();

        h.Server.Hold = null;
        h.Server.BatchStatus = 200;
        h.Restart(o => o.Autocapture = false);
        // The distinct id and the undelivered "early" both survive the restart.
        Assert.Equal(anon, h.Client.GetDistinctId());
        h.Client.Capture("late");
        await h.Client.ShutdownAsync();
        Assert.Equal(new[] { "early", "late" }, h.Server.Names());
        h.Client.Capture("after");
        h.Client.FlushAsync().Wait();
        // After shutdown, captures are ignored and no further batch is sent.
        Assert.Equal(2, h.Server.Sent().Count);

        // Events still waiting for config are delivered by shutdown, not lost.
        File.Delete(Path.Combine(h.Dir, "config.json"));
        // Deleting config.json forces a fresh fetch, which is held so that "waiting" is still
        // waiting for config when shutdown begins.
        h.Server.Hold = new TaskCompletionSource();
        h.Restart(o => o.Autocapture = false);
        h.Client.Capture("waiting");
        await h.Client.ShutdownAsync();
        Assert.Equal("waiting", h.Server.Names().Last());
        h.Server.Hold.SetResult();
    }
}
