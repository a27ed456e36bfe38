/*
 * Turns public SDK calls and desktop hooks (windows, navigation, clicks, links, exceptions, power
 * events) into JSON event and identity bodies for a Windows app's analytics. Track and
 * IdentityCall build the bodies under the single `gate` lock. Admit holds them while consent is
 * pending or remote config has not arrived, and Release applies consent, sampling, redaction and
 * BeforeSend before handing them to the MetricsClient queue. Identity, session, super properties,
 * touches and person properties live in fields that SaveState writes to the AppStore and LoadState
 * reads back. The queue, remote config, flags, install info and a run record each have their own
 * stored file, and network work for config and flags runs on tasks outside the lock. The
 * constructor loads everything, Start reports an unfinished previous run and opens the lifecycle,
 * and Quit or ShutdownAsync drain for a bounded time and then freeze the queue.
 */
namespace Mode.Metrics.Windows;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class ModeClient : IAsyncDisposable
{
    /// <summary>
    /// Library and Version are copied into every event context as library and library_version.
    /// </summary>
    public const string Library = "mode-windows", Version = "0.1.0";
    /// <summary>
    /// Passed through Contract.Platform to fill the platform field of each event context.
    /// </summary>
    internal const string PlatformName = "windows";

    private readonly ModeOptions o;
    /// <summary>
    /// key goes into the config route and the flags body. eventsRoute and identityRoute come from
    /// Contract in the constructor; Release and RestoreQueue compare against them to tell event
    /// bodies from identity bodies.
    /// </summary>
    private readonly string key, appId, eventsRoute, identityRoute;
    private readonly DesktopPlatform platform;
    private readonly IClock clock;
    private readonly AppStore store;
    private readonly MetricsClient core;
    /// <summary>
    /// The one lock for all mutable state below. Timer callbacks and the config and flags tasks
    /// take it again before touching fields.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// False when the app id, key or Host fails validation; every public entry point then returns
    /// early without recording anything.
    /// </summary>
    internal readonly bool Loaded;
    internal readonly string AppName, AppVersion, AppBuild, UserAgent;
    /// <summary>
    /// Limits for Session: the gap since the last active event, and the total age of a session,
    /// after which the next active event starts a new one.
    /// </summary>
    private readonly TimeSpan sessionIdle, sessionMax;

    // Identity and session — persisted in state.json.
    private string? user;
    /// <summary>
    /// Anonymous id. Loaded from state when valid, otherwise a new UUIDv7; ResetLocked also
    /// replaces it.
    /// </summary>
    private string anon = "";
    private string sessionId = "";
    private DateTimeOffset sessionStart, sessionLast;
    /// <summary>
    /// attach is set whenever Session starts a new session. The next Track without a session
    /// override consumes it to add device context and touches.
    /// </summary>
    private bool hasSession, attach;
    /// <summary>
    /// Group type to group key, capped at the contract's max_groups. New types are refused at the
    /// cap, but existing types can still be re-keyed.
    /// </summary>
    private Dictionary<string, string> groups = new();
    private JsonObject groupProps = new();
    /// <summary>
    /// supers are persisted in state.json. sessionSupers are never saved and are replaced with an
    /// empty object each time a new session starts.
    /// </summary>
    private JsonObject supers = new(), sessionSupers = new();
    /// <summary>
    /// firstTouch is set once from the first landing link. lastTouch is replaced by later links
    /// that carry a source.
    /// </summary>
    private JsonObject? firstTouch, lastTouch;
    /// <summary>
    /// personProps is a local mirror sent with flag requests. heldSet and heldOnce buffer person
    /// changes made while anonymous under the default profile policy; Identify sends them.
    /// </summary>
    private JsonObject personProps = new(), heldSet = new(), heldOnce = new();

    // Consent, privacy and readiness.
    private readonly Dictionary<string, ConsentState> consent = new()
    { ["analytics_storage"] = ConsentState.Granted, ["ad_storage"] = ConsentState.Granted, ["ad_user_data"] = ConsentState.Granted, ["ad_personalization"] = ConsentState.Granted };
    /// <summary>
    /// pending makes Admit buffer into `held`. optedOut stops Track, Release and SaveState.
    /// </summary>
    private bool pending, optedOut;

    // Events held back until consent and remote config settle.
    private bool configReady, configLoading;
    /// <summary>
    /// held buffers events while consent is pending, up to pending_buffer. waiting buffers events
    /// until remote config is ready, up to the queue limit. Events over either cap are dropped.
    /// </summary>
    private readonly List<(string Route, JsonObject Body)> held = new(), waiting = new();
    /// <summary>
    /// The last applied remote config, replaced whole. Readers fall back to defaults when a key is
    /// missing.
    /// </summary>
    private JsonObject cfg = new();

    // Flags.
    private string flagsFor = "";
    private JsonObject flagValues = new(), flagPayloads = new();
    /// <summary>
    /// Holds session id + newline + flag key so Flag records an exposure once per session and key.
    /// Cleared whenever a new session starts.
    /// </summary>
    private readonly HashSet<string> flagsCalled = new();
    private readonly List<Action<IReadOnlyDictionary<string, JsonNode>>> flagCallbacks = new();
    /// <summary>
    /// The latest config and flags tasks, kept so FlushAsync (and internal callers) can wait on
    /// them.
    /// </summary>
    internal Task ConfigTask { get; private set; } = Task.CompletedTask;
    internal Task FlagsTask { get; private set; } = Task.CompletedTask;

    // Lifecycle, navigation and interaction — all under `gate`.
    private readonly Dictionary<object, WindowState> windows = new();
    /// <summary>
    /// The window that currently has focus, or null while none does. Background only proceeds while
    /// this is null.
    /// </summary>
    private object? focused;
    /// <summary>
    /// started: Start has run. opened: the first app-opened event has been handled. quitting: Track
    /// drops everything. queueFrozen: PersistQueue and QueueChanged stop writing.
    /// </summary>
    private bool started, opened, foreground, quitting, queueFrozen;
    private DateTimeOffset foregroundAt, backgroundAt, startedAt;
    private string? coldUrl;
    private string? screenName;
    private DateTimeOffset screenAt;
    /// <summary>
    /// Disposables returned by clock.Schedule. Disposing one cancels that pending callback.
    /// </summary>
    private IDisposable? backgroundTimer, openFallback, heartbeat, persistTimer;
    /// <summary>
    /// Non-fatal exception reports sent this run, checked against max_errors_per_run.
    /// </summary>
    private int errorsSent;
    /// <summary>
    /// The last 20 non-exception events, attached as breadcrumbs to exception reports and the run
    /// record.
    /// </summary>
    private readonly List<JsonObject> crumbs = new();
    private readonly RageClicks rage = new();
    /// <summary>
    /// Error fingerprint to the time it was last sent and how many repeats were hidden since then,
    /// capped at 64 entries.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, int Suppressed)> errorsSeen = new();
    /// <summary>
    /// Dispatcher exceptions waiting one second for an unhandled-exception report to supersede
    /// them, with the timer that releases each.
    /// </summary>
    private readonly Dictionary<Exception, IDisposable> dispatcherHeld = new();
    /// <summary>
    /// Error stored in run.json so a later launch can describe how this run ended.
    /// </summary>
    private JsonObject? runError;

    /// The initialized client, if one was created.
    public static ModeClient? Current { get; internal set; }

    /// <summary>
    /// Uses the system clock; the other overload accepts any IClock.
    /// </summary>
    internal ModeClient(string appId, string key, ModeOptions options, DesktopPlatform platform)
        : this(appId, key, options, platform, SystemClock.Instance) { }

    /// <summary>
    /// The order of the steps below matters: options and routes first, then the store and queue,
    /// then validation, opt state, consent, state, queue, config and flags.
    /// </summary>
    internal ModeClient(string appId, string key, ModeOptions options, DesktopPlatform platform, IClock clock)
    {
        o = options;
        this.appId = appId;
        this.key = key;
        this.platform = platform;
        this.clock = clock;
        eventsRoute = Contract.Text("routes", "events");
        identityRoute = Contract.Text("routes", "identity");
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.GetName();
        AppName = o.AppName ?? entry?.Name ?? "";
        AppVersion = o.AppVersion ?? entry?.Version?.ToString(3) ?? "";
        AppBuild = o.AppBuild ?? entry?.Version?.Revision.ToString() ?? "";
        // An OS version lookup that throws yields null here rather than failing construction.
        UserAgent = Text.UserAgent(Safe(() => platform.OsVersion, null), Environment.Is64BitOperatingSystem, AppName, AppVersion);
        sessionIdle = o.SessionIdle ?? TimeSpan.FromMilliseconds(Contract.Number("session", "idle_ms"));
        sessionMax = o.SessionMax ?? TimeSpan.FromMilliseconds(Contract.Number("session", "max_ms"));
        // Default storage is LocalApplicationData\Mode\<appId>, so different app ids on one
        // machine keep separate state.
        store = new AppStore(o.StorageDirectory ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mode", appId), o.Persistence, clock);
        core = new MetricsClient(o.Host, key, o.Transport, UserAgent, o.FlushAt ?? Contract.Number("app", "delivery", "flush_at"),
            o.FlushInterval ?? TimeSpan.FromMilliseconds(Contract.Number("app", "delivery", "flush_interval_ms")),
            o.MaxQueue ?? Contract.Number("app", "delivery", "max_queue"), QueueChanged);
        // The host must be an absolute http or https URL, and both ids must pass Contract.ValidId.
        Loaded = Contract.ValidId(appId) && Contract.ValidId(key) && Uri.TryCreate(o.Host, UriKind.Absolute, out var host) && (host.Scheme == "http" || host.Scheme == "https");
        // When invalid, the store and queue exist but no state is loaded, no config or flags are
        // fetched, and Loaded stays false for every call.
        if (!Loaded) { Log("Mode Metrics did not start: check the app id, the key and the Host URL", true); return; }

        // An explicit "in" outranks OptOutByDefault; "out" always stands.
        var opt = store.Read("opt.json");
        // Runs before LoadState, so an opted-out client loads state but never saves it again.
        if (opt == "out" || (opt != "in" && o.OptOutByDefault)) GoOut();
        // A non-granted initial consent is applied before anything is admitted. Pending only marks
        // pending and turns persistence off, while denied analytics also purges the store.
        if (o.Consent != ConsentState.Granted) SetConsent(o.Consent);
        // LoadState must come first: RestoreQueue, config and flags all rely on anon and user.
        // LoadConfig precedes ReloadFlags, because ReloadFlags checks cfg["flags"] when o.Flags is
        // unset.
        LoadState();
        RestoreQueue();
        LoadConfig();
        LoadFlags();
        ReloadFlags();
    }

    /// <summary>
    /// Non-warning messages are logged only in Debug mode. Exceptions from the logger are
    /// swallowed.
    /// </summary>
    private void Log(string message, bool warning = false)
    {
        if (!warning && !o.Debug) return;
        try { o.Logger?.Invoke(message); } catch { /* the callback is not our problem */ }
    }

    // Every public member swallows its own failures. A user callback running on
    // our stack must not be able to end their process.
    private static T Safe<T>(Func<T> f, T fallback) { try { return f(); } catch { return fallback; } }
    /// <summary>
    /// Logs only the exception type name, never its message.
    /// </summary>
    private void Guard(Action action) { try { action(); } catch (Exception e) { Log("Mode Metrics dropped a call. " + e.GetType().Name); } }

    // MARK: - Capture

    /// Record an event.
    public void Capture(string eventName, object? properties = null)
    {
        // The event name must be non-blank and no longer than max_event_name_bytes in UTF-8. Other
        // names are silently ignored.
        Guard(() =>
        {
            if (!Loaded || string.IsNullOrWhiteSpace(eventName) || Text.Bytes(eventName) > Contract.Number("limits", "max_event_name_bytes")) return;
            lock (gate) Track(eventName, Cleaner.Properties(properties));
        });
    }

    /// <summary>
    /// Builds every event body. url feeds context and touches, at overrides the timestamp, sync
    /// persists the queue at once, and the two overrides are used for a previous run's crash.
    /// selector goes only to the breadcrumb, and passive overrides the Names.Passive lookup.
    /// </summary>
    private void Track(string name, JsonObject props, string? url = null, DateTimeOffset? at = null,
                       bool sync = false, string? sessionOverride = null, string? distinctOverride = null, string? selector = null,
                       bool? passive = null)
    {
        if (!Loaded || optedOut || quitting) return;
        var t = at ?? clock.Now;
        // A passive event gets the current session without extending or rotating it. An override
        // bypasses Session entirely.
        var session = sessionOverride ?? Session(passive ?? Names.Passive.Contains(name), t);

        // Later sources win: supers, then session supers, then event properties. For example,
        // supers {plan:"free"} with event {plan:"pro"} sends "pro". Clones keep queued bodies
        // independent of later field changes.
        var merged = (JsonObject)supers.DeepClone();
        foreach (var kv in sessionSupers) merged[kv.Key] = kv.Value?.DeepClone();
        foreach (var kv in props) merged[kv.Key] = kv.Value?.DeepClone();
        // Once identified, every normal event also carries the anonymous id so the two can be
        // linked; events with a distinct override do not.
        if (user != null && distinctOverride == null) merged[Names.AnonymousId] = anon;

        // Only the first event of a new session carries device context and touches. A session
        // override leaves attach for the current session's next event.
        var first = attach && sessionOverride == null;
        if (first)
        {
            attach = false;
            // A throwing device lookup just leaves the device property out.
            try { merged[Names.Device] = platform.Device(AppBuild, appId); } catch { /* no device context today is perfectly fine */ }
        }
        // Touches ride on the session's first event and on any event that carries a landing url.
        if (first || url != null)
        {
            if (firstTouch != null) merged[Names.FirstTouch] = firstTouch.DeepClone();
            if (lastTouch != null) merged[Names.LastTouch] = lastTouch.DeepClone();
        }

        var body = new JsonObject
        {
            ["event_id"] = MetricsClient.Uuid7(t),
            ["event"] = name,
            ["distinct_id"] = distinctOverride ?? user ?? anon,
            ["timestamp"] = MetricsClient.Timestamp(t),
            ["session_id"] = session,
            ["properties"] = merged,
            ["context"] = Context(url),
        };
        // Sub ids from the last touch go at the top level of the body, not inside properties.
        if (lastTouch?["sub_ids"] is JsonObject sub && sub.Count > 0) body["sub_ids"] = sub.DeepClone();
        if (groups.Count > 0) body["groups"] = Text.Strings(groups);

        // Exception events are kept out of breadcrumbs so a report lists what led up to it, not
        // earlier reports.
        if (name != Names.Exception)
        {
            var crumb = new JsonObject { ["event"] = name, ["at"] = MetricsClient.Timestamp(t) };
            if (screenName != null) crumb["screen"] = screenName;
            if (selector != null) crumb["selector"] = selector;
            crumbs.Add(crumb);
            // Oldest first out, keeping 20 breadcrumbs.
            if (crumbs.Count > 20) crumbs.RemoveAt(0);
        }

        // Saved before admitting so session start and last times are on disk even if the event is
        // held or dropped.
        SaveState();
        Admit(eventsRoute, body, sync);
    }

    /// <summary>
    /// Screen and viewport sizes are clamped to 0..65535, and a size lookup that throws gives
    /// zeros. A url longer than max_url_bytes is left out rather than cut.
    /// </summary>
    private JsonObject Context(string? url)
    {
        var c = new JsonObject();
        if (url != null && Text.Bytes(url) <= Contract.Number("limits", "max_url_bytes")) c["url"] = url;
        if (screenName != null) c["title"] = Text.Utf8Limit(screenName, 1000);
        c["locale"] = Text.Utf8Limit(Safe(platform.Locale, ""), 64);
        c["timezone"] = Text.Utf8Limit(Safe(platform.TimeZone, ""), 64);
        var (sw, sh, vw, vh) = Safe(platform.Sizes, (0, 0, 0, 0));
        c["screen_width"] = Math.Clamp(sw, 0, 65535);
        c["screen_height"] = Math.Clamp(sh, 0, 65535);
        c["viewport_width"] = Math.Clamp(vw, 0, 65535);
        c["viewport_height"] = Math.Clamp(vh, 0, 65535);
        c["library"] = Library;
        c["library_version"] = Version;
        c["platform"] = Contract.Platform(PlatformName);
        c["app_version"] = Text.Utf8Limit(AppVersion, 64);
        // The click id from the last touch is sent only when it passes Contract.ValidId.
        if (lastTouch?["click_id"] is JsonValue cv && cv.TryGetValue(out string? click) && Contract.ValidId(click)) c["click_id"] = click;
        return c;
    }

    /// Releases are strictly FIFO: once anything is queued, later events join
    /// the queue even after their gate opens.
    private void Admit(string route, JsonObject body, bool sync = false)
    {
        // Checked before consent, so events made while consent is undecided are kept in memory (up
        // to pending_buffer) and decided when SetConsent drains them.
        if (pending) { if (held.Count < Contract.Number("app", "delivery", "pending_buffer")) held.Add((route, body)); return; }
        // With analytics denied, events are dropped outright, not held.
        if (consent["analytics_storage"] != ConsentState.Granted) return;
        // sync bodies (fatal crash reports) skip the wait for remote config so they reach the
        // queue and disk at once.
        if (!configReady && !sync) { if (waiting.Count < (o.MaxQueue ?? Contract.Number("app", "delivery", "max_queue"))) waiting.Add((route, body)); return; }
        Release(route, body, sync);
    }

    /// <summary>
    /// Applies, in order, the events-only steps: consent snapshot, ad stripping, sampling, profile
    /// flag, denylist, URL redaction and the BeforeSend callback. Identity bodies get the profile
    /// check and denylist only. Then the body is enqueued.
    /// </summary>
    private void Release(string route, JsonObject body, bool sync)
    {
        // Opt-out can happen while a body waits in held or waiting, so it is checked again here.
        if (optedOut) return;
        var rules = RedactionRules();
        var denied = DeniedProperties();
        if (route == eventsRoute)
        {
            // Snapshot of all four consent keys as "granted" or "denied" at release time, not at
            // capture time.
            body["consent"] = new JsonObject(Names.ConsentKeys.Select(k =>
                new KeyValuePair<string, JsonNode?>(k, consent[k] == ConsentState.Granted ? "granted" : "denied")));
            // Ad parameters and click ids are removed when ad storage is not granted.
            if (consent["ad_storage"] != ConsentState.Granted) StripAds(body);

            // Sampling is keyed on the session id. For example, with rate 0.25, a session whose
            // Text.Fraction is 0.6 has its events dropped, while one at 0.1 is kept.
            if (cfg["sampling"] is JsonValue sv && sv.TryGetValue(out double rate) && Text.Fraction(body["session_id"]!.GetValue<string>()) >= rate) return;

            var bodyProps = body["properties"]!.AsObject();
            // With profiles set to never, each event tells the collector not to process a person
            // profile.
            if (Profiles() == "never") bodyProps[Names.ProcessPersonProfile] = false;
            // The denylist removes top-level property names only; nested keys are untouched.
            foreach (var bad in denied) bodyProps.Remove(bad);

            // Redaction rules apply to context url and referrer, landing urls, both touches and
            // sub ids.
            if (rules.Count > 0)
            {
                var context = body["context"]!.AsObject();
                foreach (var k in new[] { "url", "referrer" })
                    if (context[k] is JsonValue rv && rv.TryGetValue(out string? raw))
                        context[k] = Touches.RedactUrl(raw, rules);
                if (bodyProps["url"] is JsonValue uv && uv.TryGetValue(out string? u))
                {
                    var eventName = body["event"]!.GetValue<string>();
                    // Only landing events have their url property redacted; other events' url
                    // properties pass through.
                    var isLanding = eventName == Names.AppOpened || eventName == Names.DeepLinkOpened;
                    if (isLanding) bodyProps["url"] = Touches.RedactUrl(u, rules);
                }
                foreach (var key in new[] { Names.FirstTouch, Names.LastTouch })
                    if (bodyProps[key] is JsonObject touch) bodyProps[key] = Touches.RedactTouch(touch, rules);
                if (body["sub_ids"] is JsonObject subs)
                {
                    // Sub ids are wrapped in a touch shape so RedactTouch can clean them. If
                    // nothing survives, the key is removed.
                    var cleaned = Touches.RedactTouch(new JsonObject { ["sub_ids"] = subs.DeepClone() }, rules)["sub_ids"]!.AsObject();
                    if (cleaned.Count > 0) body["sub_ids"] = cleaned.DeepClone(); else body.Remove("sub_ids");
                }
            }

            // Last, after every other sanitizer, so the SDK cannot leak around it.
            if (o.BeforeSend != null)
            {
                // The callback receives a clone, so changes apply only through its return value.
                // Null drops the event, a returned object replaces the body, and a throw keeps the
                // unmodified body.
                try { var sent = o.BeforeSend((JsonObject)body.DeepClone()); if (sent == null) return; body = sent; }
                catch { Log("Mode Metrics kept an event its callback failed on"); }
            }
        }
        else
        {
            // Identity calls are dropped entirely under the never policy. Otherwise the denylist
            // is applied to their set and set_once objects.
            if (Profiles() == "never") return;
            foreach (var key in new[] { "set", "set_once" })
                if (body[key] is JsonObject obj) foreach (var d in denied) obj.Remove(d);
        }
        // A refused body is only logged; nothing is retried.
        if (!core.EnqueueBody(route, body)) Log("Mode Metrics dropped an event the collector would refuse");
        // Synchronous bodies persist the queue now instead of waiting for the 500 ms coalesced
        // write.
        if (sync) PersistQueue(true);
    }

    /// <summary>
    /// Removes the click id and the configured ad parameters from both urls and from both touches.
    /// Called only when ad storage is not granted.
    /// </summary>
    private void StripAds(JsonObject body)
    {
        var ads = Touches.AdParams(o.ClickIdParams);
        var context = body["context"]!.AsObject();
        context.Remove("click_id");
        if (context["url"] is JsonValue cu && cu.TryGetValue(out string? c)) context["url"] = Touches.StripParams(c, ads);
        var props = body["properties"]!.AsObject();
        if (props["url"] is JsonValue pu && pu.TryGetValue(out string? p)) props["url"] = Touches.StripParams(p, ads);
        foreach (var key in new[] { Names.FirstTouch, Names.LastTouch })
            if (props[key] is JsonObject t) props[key] = Touches.WithoutAds(t, o.ClickIdParams);
    }

    /// Rule set = remote config, then local options on top.
    private Dictionary<string, string> RedactionRules()
    {
        var rules = new Dictionary<string, string>();
        if (cfg["redaction"]?["url_params"] is JsonObject fromConfig)
            foreach (var kv in fromConfig)
                if (kv.Value is JsonValue v && v.TryGetValue(out string? s)) rules[kv.Key.ToLowerInvariant()] = s;
        // Keys are lowercased, so a local rule for "Token" replaces a remote rule for "token".
        // Non-string remote values are skipped.
        foreach (var kv in o.Redaction?.UrlParams ?? new Dictionary<string, string>()) rules[kv.Key.ToLowerInvariant()] = kv.Value;
        return rules;
    }

    /// <summary>
    /// Remote names come first, then local ones. Duplicates do no harm, because each is only a
    /// Remove.
    /// </summary>
    private List<string> DeniedProperties()
    {
        var list = new List<string>();
        if (cfg["redaction"]?["property_denylist"] is JsonArray remote)
            list.AddRange(remote.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>());
        list.AddRange(o.Redaction?.PropertyDenylist ?? new List<string>());
        return list;
    }

    /// <summary>
    /// Only a JSON boolean true counts; "true" as a string, 1 or null are false.
    /// </summary>
    private static bool True(JsonNode? node) => node is JsonValue v && v.TryGetValue(out bool b) && b;

    /// Person profiles: the build option wins, then the remote config policy.
    private string Profiles()
    {
        if (o.PersonProfiles != null) return o.PersonProfiles;
        // Falls back to "identified_only" when the config has no string policy. Callers test for
        // "never" and "always"; any other value behaves like the default.
        return cfg["person_profiles"] is JsonValue v && v.TryGetValue(out string? s) ? s : "identified_only";
    }

    // MARK: - Session

    /// A new session starts after idling or running past its limit. Passive
    /// events neither extend nor rotate an existing session.
    private string Session(bool passive, DateTimeOffset t)
    {
        // Both limits are inclusive. For example, with a 30-minute idle limit, a last event at
        // 10:00 and a new active one at 10:30 stays in the session, but one at 10:31 starts a new
        // session.
        var fresh = hasSession && t - sessionLast <= sessionIdle && t - sessionStart <= sessionMax;
        // A passive event still creates a session when none exists; it just never rotates one.
        if (!hasSession || (!passive && !fresh))
        {
            sessionId = MetricsClient.Uuid7(t);
            sessionStart = sessionLast = t;
            hasSession = true;
            attach = true;
            sessionSupers = new();
            // A new session clears session supers and exposure records, and arms attach for device
            // context.
            flagsCalled.Clear();
        }
        else if (!passive && t > sessionLast)
        {
            // sessionLast only moves forward, so an event timestamped earlier cannot shorten the
            // idle window.
            sessionLast = t;
        }
        return sessionId;
    }

    // MARK: - Identity

    public void Identify(string userId, object? set = null, object? setOnce = null)
    {
        Guard(() =>
        {
            // Switching to a different user first resets, giving a new anonymous id. Buffered
            // person changes are merged, the identity call is sent, and an identify event is
            // tracked only when the user changed. Repeating the same user with nothing to set does
            // nothing.
            if (!Loaded || !Contract.ValidId(userId)) return;
            lock (gate)
            {
                if (optedOut || Profiles() == "never") return;
                // Happens before the held buffers are read, so a switch discards the previous
                // person's buffered changes.
                if (user != null && user != userId) ResetLocked();
                var changes = user != userId;

                var s = (JsonObject)heldSet.DeepClone();
                foreach (var kv in Cleaner.Properties(set)) s[kv.Key] = kv.Value?.DeepClone();
                var so = (JsonObject)heldOnce.DeepClone();
                foreach (var kv in Cleaner.Properties(setOnce)) so[kv.Key] = kv.Value?.DeepClone();
                // Same user, no new properties: nothing is sent, and flags are not reloaded
                // because of the early return.
                if (!changes && s.Count == 0 && so.Count == 0) return;

                user = userId;
                MergePerson(s, so);
                heldSet = new();
                heldOnce = new();

                // After a switch, anonymous_id is the fresh id from the reset, not the previous
                // user's anonymous id.
                var call = new JsonObject { ["type"] = "identify", ["user_id"] = userId, ["anonymous_id"] = anon };
                if (s.Count > 0) call["set"] = s.DeepClone();
                if (so.Count > 0) call["set_once"] = so.DeepClone();
                IdentityCall(call);
                if (changes) Track(Names.Identify, new JsonObject { [Names.AnonymousId] = anon });
            }
            // Runs after the lock is released; ReloadFlags takes gate again and sends its request
            // on a task.
            ReloadFlags();
        });
    }

    /// Link an alias to the current (or given) identity without switching to it.
    public void Alias(string alias, string? original = null)
    {
        Guard(() =>
        {
            if (!Loaded || !Contract.ValidId(alias)) return;
            lock (gate)
            {
                if (optedOut || Profiles() == "never") return;
                // Sends an alias call with the current user or anonymous id as user_id and the
                // alias as previous_id. Neither user nor anon changes.
                var subject = original ?? user ?? anon;
                if (!Contract.ValidId(subject)) return;
                IdentityCall(new JsonObject { ["type"] = "alias", ["user_id"] = subject, ["previous_id"] = alias });
            }
        });
    }

    public void Group(string type, string groupKey, object? set = null)
    {
        Guard(() =>
        {
            if (!Loaded || !Contract.ValidId(type) || !Contract.ValidId(groupKey)) return;
            lock (gate)
            {
                if (optedOut) return;
                // The cap applies only to new group types.
                if (!groups.ContainsKey(type) && groups.Count >= Contract.Number("limits", "max_groups")) return;
                groups[type] = groupKey;
                var s = Cleaner.Properties(set);
                if (s.Count > 0)
                {
                    // Group properties merge into a per-type object kept for flag requests and
                    // saved in state.
                    var bucket = (groupProps[type] as JsonObject) ?? new JsonObject();
                    foreach (var kv in s) bucket[kv.Key] = kv.Value?.DeepClone();
                    groupProps[type] = bucket;
                }
                // Under the never policy, the group is kept locally (saved and used by flags) but
                // no identity call is sent.
                if (Profiles() != "never")
                {
                    var call = new JsonObject { ["type"] = "group", ["group_type"] = type, ["group_key"] = groupKey, ["distinct_id"] = user ?? anon };
                    if (s.Count > 0) call["set"] = s;
                    IdentityCall(call);
                }
                else SaveState();
            }
            ReloadFlags();
        });
    }

    public void SetPersonProperties(object? set, object? setOnce = null) =>
        Person(Cleaner.Properties(set), Cleaner.Properties(setOnce), new());

    /// <summary>
    /// Empty or null names are dropped first. A null list becomes an empty one, which Person then
    /// ignores.
    /// </summary>
    public void UnsetPersonProperties(IEnumerable<string>? names) =>
        Person(new JsonObject(), new JsonObject(), (names ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList());

    /// <summary>
    /// The local mirror is always updated so flags see it. The change is then sent at once when
    /// identified or under "always", or buffered for Identify otherwise.
    /// </summary>
    private void Person(JsonObject s, JsonObject so, List<string> unset)
    {
        Guard(() =>
        {
            if (!Loaded || (s.Count == 0 && so.Count == 0 && unset.Count == 0)) return;
            lock (gate)
            {
                if (optedOut) return;
                MergePerson(s, so);
                foreach (var key in unset) personProps.Remove(key);

                // `never` must not buffer person data either.
                var profiles = Profiles();
                if (profiles == "never") { SaveState(); return; }

                // Anonymous updates under "always" are sent with the anonymous id as user_id.
                if (user != null || profiles == "always")
                {
                    var call = new JsonObject { ["type"] = "identify", ["user_id"] = user ?? anon };
                    if (s.Count > 0) call["set"] = s.DeepClone();
                    if (so.Count > 0) call["set_once"] = so.DeepClone();
                    if (unset.Count > 0) call["unset"] = new JsonArray(unset.Select(x => (JsonNode?)x).ToArray());
                    IdentityCall(call);
                }
                else
                {
                    // Unset cancels buffered values; it is not sent later. set overwrites and
                    // set_once keeps the first. For example, set_once {a:1} then set_once {a:2}
                    // while anonymous leaves a = 1 buffered.
                    foreach (var key in unset) { heldSet.Remove(key); heldOnce.Remove(key); }
                    foreach (var kv in s) heldSet[kv.Key] = kv.Value?.DeepClone();
                    foreach (var kv in so) if (!heldOnce.ContainsKey(kv.Key)) heldOnce[kv.Key] = kv.Value?.DeepClone();
                    SaveState();
                }
            }
            ReloadFlags();
        });
    }

    private void MergePerson(JsonObject s, JsonObject so)
    {
        // set_once fills only missing keys, then set overwrites. A key in both ends with the set
        // value.
        foreach (var kv in so) if (!personProps.ContainsKey(kv.Key)) personProps[kv.Key] = kv.Value?.DeepClone();
        foreach (var kv in s) personProps[kv.Key] = kv.Value?.DeepClone();
    }

    /// <summary>
    /// Counts as activity, so it can start or extend a session. State is saved before the call is
    /// admitted.
    /// </summary>
    private void IdentityCall(JsonObject call)
    {
        var t = clock.Now;
        Session(false, t);
        SaveState();
        call["message_id"] = MetricsClient.Uuid7(t);
        call["timestamp"] = MetricsClient.Timestamp(t);
        Admit(identityRoute, call);
    }

    /// <summary>
    /// Gives a new anonymous identity and fresh session, then refetches flags for it.
    /// </summary>
    public void Reset() { Guard(() => { if (!Loaded) return; lock (gate) ResetLocked(); ReloadFlags(); }); }

    /// <summary>
    /// Clears identity, groups, supers, touches, person data and flags, including the flags file. A
    /// new session starts at once. Consent, opt-out, windows, screen and breadcrumbs are kept.
    /// </summary>
    private void ResetLocked()
    {
        anon = MetricsClient.Uuid7(clock.Now);
        user = null;
        groups = new();
        groupProps = new();
        supers = new();
        sessionSupers = new();
        firstTouch = lastTouch = null;
        personProps = new();
        heldSet = new();
        heldOnce = new();
        flagsFor = "";
        flagValues = new();
        flagPayloads = new();
        flagsCalled.Clear();
        store.Write("flags.json", null);
        hasSession = false;
        // hasSession is cleared first so this call always rotates, even inside the idle window.
        Session(false, clock.Now);
        SaveState();
    }

    public string GetDistinctId() { lock (gate) return user ?? anon; }
    public string GetAnonymousId() { lock (gate) return anon; }
    /// <summary>
    /// Passive: creates a session if none exists but does not extend it.
    /// </summary>
    public string GetSessionId() { lock (gate) return Session(true, clock.Now); }

    public void Register(object? properties) => Guard(() =>
    {
        var p = Cleaner.Properties(properties);
        // Register overwrites existing values, while RegisterOnce below only fills missing keys.
        lock (gate) { foreach (var kv in p) supers[kv.Key] = kv.Value?.DeepClone(); SaveState(); }
    });

    public void RegisterOnce(object? properties) => Guard(() =>
    {
        var p = Cleaner.Properties(properties);
        lock (gate) { foreach (var kv in p) if (!supers.ContainsKey(kv.Key)) supers[kv.Key] = kv.Value?.DeepClone(); SaveState(); }
    });

    public void RegisterForSession(object? properties) => Guard(() =>
    {
        var p = Cleaner.Properties(properties);
        lock (gate)
        {
            // A stale session is rotated first; otherwise the next event's rotation would wipe
            // these properties. They are never saved to disk.
            Session(false, clock.Now);
            foreach (var kv in p) sessionSupers[kv.Key] = kv.Value?.DeepClone();
        }
    });

    /// <summary>
    /// Removes the name from both persistent and session supers.
    /// </summary>
    public void Unregister(string name) => Guard(() => { lock (gate) { supers.Remove(name); sessionSupers.Remove(name); SaveState(); } });

    // MARK: - Consent

    public void SetConsent(ConsentState state)
    {
        // Pending only sets pending and stops persistence; the four stored values stay as they
        // were. Every other state is applied to all four keys.
        if (state == ConsentState.Pending) { Guard(() => { lock (gate) { pending = true; store.SetPersist(false); } }); return; }
        SetConsent(Names.ConsentKeys.ToDictionary(k => k, _ => state));
    }

    /// Consent sets the four Names.ConsentKeys; anything else is
    /// ignored so only those four ever exist in the model or on the wire.
    public void SetConsent(IDictionary<string, ConsentState> signals)
    {
        Guard(() =>
        {
            lock (gate)
            {
                // Only the four known keys are read. Pending values are skipped, so a partial map
                // leaves other keys as they were.
                foreach (var k in Names.ConsentKeys) if (signals.TryGetValue(k, out var v) && v != ConsentState.Pending) consent[k] = v;
                pending = false;
                // Denied analytics drops every buffered and queued event and purges the store.
                // Held events are not drained.
                if (consent["analytics_storage"] != ConsentState.Granted)
                {
                    held.Clear();
                    waiting.Clear();
                    core.ClearQueue();
                    store.SetPersist(false);
                    store.Purge();
                    return;
                }
                if (consent["ad_storage"] != ConsentState.Granted)
                {
                    // Withdrawn ad consent also strips ad data already stored in the touches.
                    if (firstTouch != null) firstTouch = Touches.WithoutAds(firstTouch, o.ClickIdParams);
                    if (lastTouch != null) lastTouch = Touches.WithoutAds(lastTouch, o.ClickIdParams);
                }
                store.SetPersist(CanStore());
                SaveState();
                WriteRun();
                // Held events re-enter Admit in order. With pending now false they may go to
                // waiting (if config is not ready) or straight to Release.
                var drained = held.ToList();
                held.Clear();
                foreach (var (route, body) in drained) Admit(route, body);
            }
        });
    }

    public IReadOnlyDictionary<string, string> GetConsent()
    {
        // While pending, only a status entry is returned, not the four keys.
        lock (gate) return pending
            ? new Dictionary<string, string> { ["status"] = "pending" }
            : consent.ToDictionary(p => p.Key, p => p.Value == ConsentState.Granted ? "granted" : "denied");
    }

    /// Immediate, local, and no queued event may still be delivered afterwards.
    public void OptOut()
    {
        Guard(() =>
        {
            // The choice is written to opt.json through Force outside the lock. The constructor
            // reads it back so "out" survives restarts.
            lock (gate) GoOut();
            store.Force("opt.json", "out");
        });
    }

    /// <summary>
    /// Drops held, waiting and queued events, writes null over the stored queue, and stops
    /// persistence. Also reached from the constructor and from ApplyConfig.
    /// </summary>
    private void GoOut()
    {
        optedOut = true;
        held.Clear();
        waiting.Clear();
        core.ClearQueue();
        store.Write("queue.json", null, true);
        store.SetPersist(false);
    }

    public void OptIn()
    {
        Guard(() =>
        {
            // The stored "in" then outranks both the OptOutByDefault option and a remote
            // opt_out_by_default on later launches.
            lock (gate) { optedOut = false; store.Force("opt.json", "in"); store.SetPersist(CanStore()); SaveState(); }
        });
    }

    public bool HasOptedOut() { lock (gate) return optedOut; }

    /// <summary>
    /// Persistence needs the option, no opt-out, no pending consent and granted analytics.
    /// </summary>
    private bool CanStore() => o.Persistence && !optedOut && !pending && consent["analytics_storage"] == ConsentState.Granted;

    // MARK: - Persistence

    private void LoadState()
    {
        JsonObject? root = null;
        // A missing or unparsable file yields a null root, and every field below falls back to its
        // default.
        try { root = JsonNode.Parse(store.Read("state.json") ?? "null") as JsonObject; } catch { /* corrupt state is just state */ }

        // Short keys: a anon, u user, s session, g groups, gp group props, p supers, ft/lt
        // touches, pp person props, hs/ho held person changes. SaveState writes the same keys.
        anon = root?["a"]?.GetValue<string>() is string a && Contract.ValidId(a) ? a : MetricsClient.Uuid7(clock.Now);
        user = root?["u"]?.GetValue<string>();
        // The session is [id, start ms, last ms]. It is restored only with exactly three entries
        // and a valid id; otherwise the next active event starts a new session.
        if (root?["s"] is JsonArray sa && sa.Count == 3)
        {
            try
            {
                sessionId = sa[0]!.GetValue<string>();
                sessionStart = DateTimeOffset.FromUnixTimeMilliseconds(sa[1]!.GetValue<long>());
                sessionLast = DateTimeOffset.FromUnixTimeMilliseconds(sa[2]!.GetValue<long>());
                hasSession = Contract.ValidId(sessionId);
            }
            catch { hasSession = false; }
        }
        if (root?["g"] is JsonObject g)
            foreach (var kv in g) if (kv.Value is JsonValue v && v.TryGetValue(out string? s)) groups[kv.Key] = s;
        groupProps = (root?["gp"]?.DeepClone() as JsonObject) ?? new();
        supers = (root?["p"]?.DeepClone() as JsonObject) ?? new();
        firstTouch = root?["ft"]?.DeepClone() as JsonObject;
        lastTouch = root?["lt"]?.DeepClone() as JsonObject;
        personProps = (root?["pp"]?.DeepClone() as JsonObject) ?? new();
        heldSet = (root?["hs"]?.DeepClone() as JsonObject) ?? new();
        heldOnce = (root?["ho"]?.DeepClone() as JsonObject) ?? new();
    }

    private void SaveState()
    {
        // Nothing is written after opt-out.
        if (optedOut) return;
        // Empty collections are omitted, which LoadState reads back as empty defaults.
        var root = new JsonObject { ["a"] = anon };
        if (user != null) root["u"] = user;
        if (hasSession) root["s"] = new JsonArray(sessionId, sessionStart.ToUnixTimeMilliseconds(), sessionLast.ToUnixTimeMilliseconds());
        if (groups.Count > 0) root["g"] = Text.Strings(groups);
        if (groupProps.Count > 0) root["gp"] = groupProps.DeepClone();
        if (supers.Count > 0) root["p"] = supers.DeepClone();
        if (firstTouch != null) root["ft"] = firstTouch.DeepClone();
        if (lastTouch != null) root["lt"] = lastTouch.DeepClone();
        if (personProps.Count > 0) root["pp"] = personProps.DeepClone();
        if (heldSet.Count > 0) root["hs"] = heldSet.DeepClone();
        if (heldOnce.Count > 0) root["ho"] = heldOnce.DeepClone();
        store.Write("state.json", root.ToJsonString());
        // Keeps the run record's identity and breadcrumbs current once Start has run.
        if (started && !quitting) WriteRun();
    }

    /// Coalesce storms into one write.
    private void QueueChanged()
    {
        lock (gate)
        {
            // The first change schedules a write 500 ms later; changes before it fires find
            // persistTimer set and return. For example, 50 enqueues in 200 ms produce one write.
            if (queueFrozen || !store.Persist || persistTimer != null) return;
            persistTimer = clock.Schedule(TimeSpan.FromMilliseconds(500), () => PersistQueue(false));
        }
    }

    /// <summary>
    /// Any pending coalesced write is cancelled and replaced by this one. now is passed to the
    /// store and also flushes it.
    /// </summary>
    internal void PersistQueue(bool now)
    {
        lock (gate)
        {
            persistTimer?.Dispose();
            persistTimer = null;
            if (queueFrozen || !store.Persist) return;
            var sb = new StringBuilder("[");
            foreach (var (route, body) in core.SnapshotQueue())
            {
                if (sb.Length > 1) sb.Append(',');
                // Each entry is stored as {"r": route, "b": body}, the shape RestoreQueue reads
                // back.
                sb.Append("{\"r\":").Append(JsonSerializer.Serialize(route)).Append(",\"b\":").Append(body).Append('}');
            }
            sb.Append(']');
            store.Write("queue.json", sb.ToString(), now);
            if (now) store.Flush();
        }
    }

    private void RestoreQueue()
    {
        try
        {
            // A missing file reads as an empty array.
            if (JsonNode.Parse(store.Read("queue.json") ?? "[]") is not JsonArray array) return;
            foreach (var item in array)
            {
                var route = item?["r"]?.GetValue<string>();
                // Only entries for the two known routes with an object body are re-enqueued. A
                // parse failure is logged, and entries added before it stay queued.
                if (route != null && (route == eventsRoute || route == identityRoute) && item?["b"] is JsonObject body)
                    core.EnqueueBody(route, (JsonObject)body.DeepClone());
            }
        }
        catch { Log("Mode Metrics could not read its stored queue"); }
    }

    // MARK: - Remote config

    /// Cached settings load before anything is admitted, then are refreshed when
    /// they are stale. This is what lets an app switch autocapture off remotely.
    private void LoadConfig()
    {
        // Without remote config nothing waits: events go straight to the queue.
        if (!o.RemoteConfig) { configReady = true; return; }
        JsonObject? root = null;
        try { root = JsonNode.Parse(store.Read("config.json") ?? "null") as JsonObject; } catch { /* corrupt cache */ }
        // A cached config marks config as ready at once. Without one, events stay in waiting until
        // FetchConfig finishes.
        if (root?["c"] is JsonObject cached) { ApplyConfig(cached); configReady = true; }
        long stamp = 0;
        try { stamp = root?["t"]?.GetValue<long>() ?? 0; } catch { /* corrupt cache */ }
        // A cache younger than ConfigTtl is not refetched. For example, with a one-hour TTL, a
        // cache stamped 30 minutes ago is kept.
        if (root != null && clock.Now.ToUnixTimeMilliseconds() - stamp < o.ConfigTtl.TotalMilliseconds) return;
        FetchConfig();
    }

    /// Foregrounding refreshes the cache when it has gone stale.
    private void RefreshConfig()
    {
        if (!o.RemoteConfig) return;
        long stamp = 0;
        try { stamp = (JsonNode.Parse(store.Read("config.json") ?? "null") as JsonObject)?["t"]?.GetValue<long>() ?? 0; } catch { /* corrupt cache */ }
        // A missing or unreadable stamp counts as 0, which is always stale.
        if (clock.Now.ToUnixTimeMilliseconds() - stamp >= o.ConfigTtl.TotalMilliseconds) FetchConfig();
    }

    /// One request at a time, outside the lock: the capture thread and the UI
    /// thread must never block on the network or nest with `gate`.
    private void FetchConfig()
    {
        // configLoading stops a second request while one is running. It is cleared under gate when
        // the task ends.
        if (configLoading) return;
        configLoading = true;
        var route = "/array/" + Uri.EscapeDataString(key) + "/config";
        ConfigTask = Task.Run(async () =>
        {
            JsonObject? body = null;
            try
            {
                var r = await core.RequestAsync("GET", route, null);
                // A non-2xx status, a thrown request or a non-object body leaves body null, and
                // the current settings stay.
                if (r.Status is >= 200 and < 300) body = JsonNode.Parse(r.Body ?? "{}") as JsonObject;
            }
            catch { /* offline keeps the cached settings */ }

            bool refreshFlags;
            lock (gate)
            {
                configLoading = false;
                // Flags are reloaded only when this response turns flags on where they were off,
                // and the build left o.Flags unset.
                var flagsPreviously = True(cfg["flags"]);
                if (body != null)
                {
                    // The cache stores the fetch time with the config, which LoadConfig and
                    // RefreshConfig compare to ConfigTtl.
                    store.Write("config.json", new JsonObject { ["t"] = clock.Now.ToUnixTimeMilliseconds(), ["c"] = body.DeepClone() }.ToJsonString());
                    ApplyConfig(body);
                }
                refreshFlags = True(body?["flags"]) && !flagsPreviously && !o.Flags.HasValue;
                // Runs whether or not the fetch succeeded, so a failed fetch does not hold events
                // forever.
                ReleaseWaiting();
            }
            if (refreshFlags) ReloadFlags();
        });
    }

    /// Held events are delivered exactly once, in the order they were made.
    private void ReleaseWaiting()
    {
        // Only the first call does anything. Later calls return, because every path that marks
        // config ready has already drained or never filled the list.
        if (configReady) return;
        configReady = true;
        var drained = waiting.ToList();
        waiting.Clear();
        // Goes to Release directly, skipping Admit's buffers; Release still checks opt-out.
        foreach (var (route, body) in drained) Release(route, body, false);
    }

    private void ApplyConfig(JsonObject c)
    {
        // The config is replaced whole, not merged with the previous one.
        cfg = (JsonObject)c.DeepClone();
        // A remote default opt-out applies until the user has explicitly opted in.
        if (True(cfg["opt_out_by_default"]) && !optedOut && store.Read("opt.json") != "in") GoOut();
    }

    /// A family is on unless the build options or the server setting switch it off.
    internal bool Autocapture(string family)
    {
        // The server may send autocapture as a single false that turns everything off, or as a map
        // of family names set to false.
        if (!o.Autocapture || o.DisabledAutocapture.Contains(family)) return false;
        var current = cfg["autocapture"];
        if (current is JsonValue v && v.TryGetValue(out bool all) && !all) return false;
        if (current is JsonObject map)
        {
            bool Off(string name) => map[name] is JsonValue s && s.TryGetValue(out bool b) && !b;
            if (Off(family)) return false;
            // Aliases: screens are also off via "pageview", and clicks via "click". Rage clicks
            // are off when either clicks key is off, so {"clicks": false} also disables rage
            // clicks.
            if (family == "screens" && Off("pageview")) return false;
            if (family == "clicks" && Off("click")) return false;
            if (family == "rage_clicks" && (Off("rage_click") || Off("clicks") || Off("click"))) return false;
        }
        return true;
    }

    // MARK: - Flags

    private void LoadFlags()
    {
        var distinct = user ?? anon;
        JsonObject? stored = null;
        try { stored = JsonNode.Parse(store.Read("flags.json") ?? "null") as JsonObject; } catch { /* corrupt */ }
        // Cached flags are used only when they belong to the current user or anonymous id.
        // Bootstrap flags fill in otherwise, without payloads.
        if (stored?["d"]?.GetValue<string>() == distinct)
        {
            flagsFor = distinct;
            flagValues = (stored["f"]?.DeepClone() as JsonObject) ?? new();
            flagPayloads = (stored["p"]?.DeepClone() as JsonObject) ?? new();
        }
        else if (o.BootstrapFlags is { Count: > 0 })
        {
            flagsFor = distinct;
            flagValues = new JsonObject(o.BootstrapFlags.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value?.DeepClone())));
        }
    }

    /// Flags follow the current person; sent only while flags are enabled.
    public void ReloadFlags()
    {
        Guard(() =>
        {
            byte[] body;
            string id;
            if (!Loaded) return;
            lock (gate)
            {
                // o.Flags false never requests and true always does. Unset follows the remote
                // config's flags setting.
                if (optedOut || o.Flags == false) return;
                if (o.Flags != true && !True(cfg["flags"])) return;
                id = user ?? anon;
                // The request body is built under the lock from one consistent snapshot, then sent
                // outside it.
                body = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["key"] = key, ["distinct_id"] = id, ["anonymous_id"] = anon,
                    ["groups"] = Text.Strings(groups),
                    ["person_properties"] = personProps.DeepClone(), ["group_properties"] = groupProps.DeepClone(),
                }.ToJsonString());
            }
            FlagsTask = Task.Run(async () =>
            {
                JsonObject? answer = null;
                try
                {
                    var r = await core.RequestAsync("POST", Contract.Text("routes", "flags"), body);
                    if (r.Status is >= 200 and < 300) answer = JsonNode.Parse(r.Body ?? "{}") as JsonObject;
                }
                catch { /* keep the previous flag values */ }
                if (answer == null) return;
                List<Action<IReadOnlyDictionary<string, JsonNode>>> cb;
                IReadOnlyDictionary<string, JsonNode> all;
                lock (gate)
                {
                    // An answer is discarded if the identity changed while the request was in
                    // flight, so one person's flags never land on another.
                    if (id != (user ?? anon)) return;
                    flagsFor = id;
                    flagValues = (answer["flags"]?.DeepClone() as JsonObject) ?? new();
                    flagPayloads = (answer["payloads"]?.DeepClone() as JsonObject) ?? new();
                    store.Write("flags.json", new JsonObject { ["d"] = id, ["f"] = flagValues.DeepClone(), ["p"] = flagPayloads.DeepClone() }.ToJsonString());
                    // Callbacks are copied under the lock and invoked outside it. AllFlags takes
                    // gate itself, and a throwing callback does not stop the rest.
                    cb = flagCallbacks.ToList();
                }
                all = AllFlags();
                foreach (var c in cb) { try { c(all); } catch { /* a callback is not our problem */ } }
            });
        });
    }

    /// Reads the value and records the exposure once per session and key.
    /// Never throws; a failure simply returns no value.
    public JsonNode? Flag(string flagKey)
    {
        try
        {
            lock (gate)
            {
                // The value is a clone, so callers cannot change the stored flags.
                var value = flagValues[flagKey]?.DeepClone();
                // A passive session lookup, so reading flags never extends or rotates a session.
                var session = Session(true, clock.Now);
                // Exposure is tracked once per session and key. A new session resets the set, so
                // the first read in each session is recorded again.
                if (Loaded && flagsCalled.Add(session + "\n" + flagKey))
                    Track(Names.FlagCalled, new JsonObject { ["flag"] = flagKey, ["value"] = value?.DeepClone() });
                return value;
            }
        }
        catch { return null; }
    }

    public bool FlagEnabled(string flagKey) =>
        Flag(flagKey) is JsonValue v ? (v.TryGetValue(out bool b) ? b : v.TryGetValue(out string? s) && s.Length > 0) : false;

    /// <summary>
    /// Unlike Flag, reading a payload records no exposure.
    /// </summary>
    public JsonNode? FlagPayload(string flagKey) { lock (gate) return flagPayloads[flagKey]?.DeepClone(); }

    public IReadOnlyDictionary<string, JsonNode?> AllFlags()
    {
        lock (gate) return flagValues.ToDictionary(p => p.Key, p => (JsonNode?)p.Value?.DeepClone());
    }

    public void OnFlags(Action<IReadOnlyDictionary<string, JsonNode?>> callback)
    {
        bool answered;
        // Registered callbacks stay and run after every later answer. If values already exist,
        // this one also runs at once, outside the lock.
        lock (gate) { flagCallbacks.Add(callback); answered = flagsFor.Length > 0; }
        if (answered) { try { callback(AllFlags()); } catch { /* a callback is not our problem */ } }
    }

    // MARK: - App links and deep links

    public void DeepLink(string url) => Guard(() =>
    {
        // Deep links are recorded only while deep_links autocapture is on. The url passes through
        // Landing, which may reject it.
        if (!Loaded || !Autocapture("deep_links")) return;
        lock (gate)
        {
            var clean = Landing(url);
            if (clean == null) return;
            Track(Names.DeepLinkOpened, LinkProps(clean, false), clean);
        }
    });

    /// The one link a cold launch may carry: a scheme from the app's own list,
    /// never an arbitrary URL from the command line.
    internal static string? SchemeLink(IEnumerable<string> args, string? scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme)) return null;
        foreach (var a in args)
        {
            var link = AppUrl.Parse(a);
            if (link != null && string.Equals(link.Scheme, scheme.Trim().TrimEnd(':'), StringComparison.OrdinalIgnoreCase)) return a.Trim();
        }
        return null;
    }

    internal void ColdLink(string url) => Guard(() =>
    {
        if (!Loaded || !Autocapture("deep_links")) return;
        lock (gate)
        {
            // After the app opened, a late cold link is handled as an ordinary deep link.
            if (opened) { DeepLink(url); return; }
            // Before opening, the link is kept for Open. A rejected link keeps any earlier one.
            coldUrl = Landing(url) ?? coldUrl;
        }
    });

    /// Extracts and stores the landing attribution.
    private string? Landing(string raw)
    {
        // Urls that CleanLanding rejects leave the touches unchanged.
        var c = Touches.CleanLanding(raw);
        if (c == null) return null;
        // Ad parameters are kept in the touch only while ad storage is granted.
        var touch = Touches.Parse(c, "", clock.Now.ToUnixTimeMilliseconds(),
            consent["ad_storage"] == ConsentState.Granted, o.SubIdParams, o.ClickIdParams);
        firstTouch ??= touch;
        // The last touch is replaced only by a link with a source, or when none is stored yet.
        if (lastTouch == null || Touches.HasSource(touch)) lastTouch = (JsonObject)touch.DeepClone();
        SaveState();
        return c;
    }

    private static JsonObject LinkProps(string clean, bool cold)
    {
        // Parts that cannot be parsed become empty strings. http and https links are app links;
        // any other scheme is a custom scheme.
        var parsed = AppUrl.Parse(clean);
        return new JsonObject
        {
            ["url"] = clean,
            ["scheme"] = parsed?.Scheme ?? "",
            ["host"] = parsed?.Host ?? "",
            ["path"] = parsed?.Path ?? "",
            ["cold_start"] = cold,
            ["link_type"] = parsed?.Scheme is "http" or "https" ? "app_link" : "custom_scheme",
        };
    }

    // MARK: - Lifecycle

    internal void Start(bool waitForWindow)
    {
        Guard(() =>
        {
            if (!Loaded) return;
            lock (gate)
            {
                // Runs once per client.
                if (started) return;
                started = true;
                startedAt = clock.Now;
                // Must precede WriteRun, which overwrites the run.json this reads.
                ReportPreviousRun();
                WriteRun();
                var cold = SchemeLink(Safe(() => platform.Args, Array.Empty<string>()), o.Scheme);
                if (cold != null && Autocapture("deep_links")) coldUrl = Landing(cold);
                // Install or update detection runs before Open, so those events precede the
                // app-opened event.
                DetectInstall();

                if (!waitForWindow) Open(false);
                else openFallback = clock.Schedule(TimeSpan.FromSeconds(10), () => Guard(() => { lock (gate) if (!opened) Open(true); }));
                // The heartbeat lets a crash report estimate when the run ended.
                heartbeat = clock.Schedule(TimeSpan.FromSeconds(30), Beat);
            }
        });
    }

    /// Keeps the run record's heartbeat fresh.
    private void Beat()
    {
        lock (gate)
        {
            if (quitting) return;
            WriteRun();
            // Reschedules itself every 30 seconds until quitting.
            heartbeat = clock.Schedule(TimeSpan.FromSeconds(30), Beat);
        }
    }

    private void DetectInstall()
    {
        JsonObject? known = null;
        try { known = JsonNode.Parse(store.Read("app.json") ?? "null") as JsonObject; } catch { /* first run */ }
        // app.json is written even with lifecycle autocapture off, so a later launch with it on
        // still compares against this version.
        store.Write("app.json", new JsonObject { ["version"] = AppVersion, ["build"] = AppBuild }.ToJsonString());
        if (!Autocapture("lifecycle")) return;
        // No stored record means an install. A differing version or build means an update; for
        // example, 1.2.0/7 to 1.3.0/7 is tracked as updated.
        if (known == null) { Track(Names.AppInstalled, new JsonObject { ["version"] = AppVersion, ["build"] = AppBuild }); return; }
        var previousVersion = known["version"]?.GetValue<string>() ?? "";
        var previousBuild = known["build"]?.GetValue<string>() ?? "";
        if (previousVersion != AppVersion || previousBuild != AppBuild)
            Track(Names.AppUpdated, new JsonObject { ["version"] = AppVersion, ["build"] = AppBuild, ["previous_version"] = previousVersion, ["previous_build"] = previousBuild });
    }

    private void Open(bool fallback)
    {
        // Runs once, from Start, the fallback timer, the first window or the first focus.
        if (opened) return;
        opened = true;
        openFallback?.Dispose();

        var t = clock.Now;
        // A fallback open happens without a window, so the app starts out backgrounded.
        foreground = !fallback;
        foregroundAt = backgroundAt = t;
        var link = coldUrl;
        coldUrl = null;

        if (Autocapture("lifecycle"))
        {
            var props = new JsonObject { ["version"] = AppVersion, ["build"] = AppBuild, ["from_background"] = false };
            if (!fallback)
            {
                var began = Safe(() => platform.ProcessStart, null);
                if (began is DateTimeOffset b)
                {
                    var ms = (long)(t - b).TotalMilliseconds;
                    // Launch time comes from the process start and is kept only between 0 and
                    // 600,000 ms (10 minutes).
                    if (ms >= 0 && ms < 600_000) props["launch_ms"] = ms;
                }
            }
            if (link != null) props["url"] = link;
            Track(Names.AppOpened, props, link);
        }
        // The cold link is consumed here and tracked with cold_start true, even when lifecycle
        // autocapture is off.
        if (link != null) Track(Names.DeepLinkOpened, LinkProps(link, true), link);
    }

    /// The app has foreground: cancels a pending background, opens the
    /// lifecycle if we are late, or records a return from background.
    private void Foreground()
    {
        // Cancels a background scheduled by a recent blur, so a quick focus switch between windows
        // records nothing.
        backgroundTimer?.Dispose();
        backgroundTimer = null;
        if (!opened) { Open(false); return; }
        // Already in the foreground: nothing is recorded.
        if (foreground) return;

        var t = clock.Now;
        foreground = true;
        foregroundAt = t;
        // background_ms is the time since backgrounding. For example, backgrounded at 12:00:00 and
        // foregrounded at 12:00:45 gives 45000.
        if (Autocapture("lifecycle")) Track(Names.AppOpened, new JsonObject
        {
            ["version"] = AppVersion, ["build"] = AppBuild,
            ["from_background"] = true, ["background_ms"] = (long)(t - backgroundAt).TotalMilliseconds,
        });
        // Returning to the foreground refetches remote config if the cache is stale.
        RefreshConfig();
    }

    /// Runs shortly after the last window loses focus, so brief focus changes
    /// do not count as backgrounding.
    private void Background()
    {
        lock (gate)
        {
            backgroundTimer = null;
            // Skipped if a window regained focus, the app is already in the background, or it is
            // quitting.
            if (focused != null || !foreground || quitting) return;
            var t = clock.Now;
            foreground = false;
            backgroundAt = t;
            if (Autocapture("lifecycle")) Track(Names.AppBackgrounded,
                new JsonObject { ["foreground_ms"] = (long)(t - foregroundAt).TotalMilliseconds });
            WriteRun();
        }
        // The flush starts after the lock is released and is not awaited.
        _ = FlushAsync();
    }

    public void Quit() => Guard(() =>
    {
        if (!Loaded) return;
        lock (gate)
        {
            if (quitting) return;
            // Held dispatcher errors and waiting events are released before quitting is set,
            // because Track drops everything afterwards.
            foreach (var e in dispatcherHeld.Keys.ToList()) ReleaseDispatcher(e, false);
            ReleaseWaiting();
            backgroundTimer?.Dispose();
            openFallback?.Dispose();
            heartbeat?.Dispose();
            // foreground_ms is 0 when quitting from the background.
            if (Autocapture("lifecycle")) Track(Names.AppQuit,
                new JsonObject { ["foreground_ms"] = foreground ? (long)(clock.Now - foregroundAt).TotalMilliseconds : 0 });
            quitting = true;
            // Deleting the run record marks a clean exit, so the next launch reports no crash.
            store.Delete("run.json");
        }

        // Drain for a bounded time — never blocks the UI indefinitely.
        using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        {
            // The wait is bounded at 2 seconds even if the flush ignores the token. Whatever is
            // unsent is persisted below.
            try { Task.Run(() => core.FlushAsync(deadline.Token)).Wait(TimeSpan.FromSeconds(2)); } catch { /* the queue persists */ }
        }

        // After this, no queue write happens again for this client.
        lock (gate) { PersistQueue(true); queueFrozen = true; store.Flush(); }
    });

    internal bool Quitting { get { lock (gate) return quitting; } }

    // MARK: - Navigation and interaction

    internal void WindowOpened(object window, string id, string title, string type, string? typeFullName = null)
    {
        Guard(() =>
        {
            lock (gate)
            {
                var w = State(window, id);
                // A window is announced only once per window object, even if this is called again.
                if (w.Announced) return;
                w.Announced = true;
                w.Id = id;
                w.Type = type;
                w.TypeFullName = typeFullName ?? type;
                // The first window opens the lifecycle if Start was waiting for one.
                if (!opened) Open(false);
                if (!Autocapture("windows")) return;
                var props = new JsonObject { ["window_id"] = id };
                // The title is scrubbed and cut to 200 before it is recorded.
                if (!string.IsNullOrWhiteSpace(title)) props["title"] = Cleaner.Text(Text.Scrub(title, 200));
                Track(Names.WindowOpened, props);
            }
        });
    }

    internal void WindowClosed(object window, string id)
    {
        Guard(() =>
        {
            lock (gate)
            {
                // Unknown or already removed windows are ignored.
                if (!windows.Remove(window)) return;
                if (focused == window)
                {
                    focused = null;
                    // Closing the focused window schedules a background check, just like a blur.
                    ScheduleBackground();
                }
                if (Autocapture("windows")) Track(Names.WindowClosed, new JsonObject { ["window_id"] = id });
            }
        });
    }

    internal int WindowCount { get { lock (gate) return windows.Count; } }

    private WindowState State(object window, string? id)
    {
        if (!windows.TryGetValue(window, out var w))
        {
            // Windows first seen without an id or announcement take their runtime type name as id
            // and type.
            var safeId = id ?? window.GetType().Name;
            windows[window] = w = new WindowState { Id = safeId, Type = window.GetType().Name };
            w.TypeFullName = window.GetType().FullName ?? safeId;
        }
        return w;
    }

    internal void WindowFocused(object window, string id)
    {
        Guard(() =>
        {
            lock (gate)
            {
                State(window, id);
                var wasFocused = focused == window;
                focused = window;
                // Foreground runs on every focus, even a repeat, which cancels any background
                // pending from a blur.
                Foreground();
                if (wasFocused) return;
                if (Autocapture("windows")) Track(Names.WindowFocus, new JsonObject { ["window_id"] = id });

                // The newly focused window's current screen, if any.
                var cur = windows[window];
                // A newly focused window reports its own last screen, or its type name if it has
                // none. ScreenLocked ignores it when it matches the current screen.
                if (Autocapture("screens")) ScreenLocked(cur.Screen ?? cur.Type, cur.ScreenClass ?? cur.TypeFullName, null);
            }
        });
    }

    internal void WindowBlurred(object window, string id)
    {
        Guard(() =>
        {
            lock (gate)
            {
                // A blur from a window that is not the focused one is ignored.
                if (focused != window) return;
                focused = null;
                if (Autocapture("windows")) Track(Names.WindowBlur, new JsonObject { ["window_id"] = id });
                ScheduleBackground();
            }
        });
    }

    private void ScheduleBackground()
    {
        // Only the latest blur or close counts: the earlier timer is cancelled and a new one set
        // for 1 second later.
        backgroundTimer?.Dispose();
        backgroundTimer = clock.Schedule(TimeSpan.FromSeconds(1), Background);
    }

    internal void Navigated(object? window, string? name, string? screenClass)
    {
        Guard(() =>
        {
            // Empty and whitespace-only names are ignored.
            if (string.IsNullOrWhiteSpace(name)) return;
            lock (gate)
            {
                // The screen is stored on the window even with screen autocapture off, so a later
                // focus can still report it.
                if (window != null)                       // window association for multi-window
                {
                    var s = State(window, null);
                    s.Screen = name;
                    s.ScreenClass = screenClass;
                }
                if (!Autocapture("screens")) return;
                // Screens are emitted when no window is given, when no window has focus, or when
                // the navigating window has focus; other windows only update their stored screen.
                if (window == null || focused == null || focused == window)
                    ScreenLocked(name, screenClass, null);
            }
        });
    }

    /// Manual screen tracking. Repeating the same screen is a no-op; a differing
    /// one emits `$screen` carrying the previous screen and its duration.
    public void Screen(string name, object? properties = null)
    {
        Guard(() =>
        {
            if (!Loaded || string.IsNullOrWhiteSpace(name)) return;
            lock (gate) ScreenLocked(name, null, Cleaner.Properties(properties));
        });
    }

    private void ScreenLocked(string name, string? screenClass, JsonObject? extra)
    {
        // Repeating the current screen records nothing.
        if (name == screenName) return;
        var t = clock.Now;
        // The extra properties object is written into and sent as the event's properties.
        var props = extra ?? new JsonObject();
        props[Names.ScreenName] = name;
        if (screenClass != null) props[Names.ScreenClass] = screenClass;
        if (screenName != null)
        {
            props[Names.PreviousScreen] = screenName;
            // For example, screen A at 10:00:00 and then B at 10:00:05 sends previous screen A
            // with previous_screen_ms 5000.
            props["previous_screen_ms"] = (long)(t - screenAt).TotalMilliseconds;
        }
        // The screen changes before Track, so this event's context title already names the new
        // screen.
        screenName = name;
        screenAt = t;
        Track(Names.Screen, props);
    }

    internal string? CurrentScreen { get { lock (gate) return screenName; } }

    internal void Click(ElementInfo element, int x, int y, string pointer)
    {
        Guard(() =>
        {
            if (!Loaded || !Autocapture("clicks")) return;
            lock (gate)
            {
                // Element text is masked according to MaskText before it is recorded.
                var el = Elements.Describe(element, o.MaskText);
                var props = new JsonObject { ["el"] = el, ["x"] = x, ["y"] = y, ["pointer"] = pointer };
                // The element selector goes into the breadcrumb as well as the event.
                Track(Names.Click, props, selector: el["selector"]?.GetValue<string>());
                // Keyboard activations never count toward rage clicks. A rage click is recorded
                // when rage.Add returns true for this time and position.
                if (pointer != "keyboard" && Autocapture("rage_clicks") && rage.Add(clock.Now, x, y))
                {
                    var rageProps = (JsonObject)props.DeepClone();
                    // The rage event copies the click properties with a fixed count of 3.
                    rageProps["clicks"] = 3;
                    Track(Names.RageClick, rageProps);
                }
            }
        });
    }

    // MARK: - System events

    internal void SystemEvent(string name)
    {
        Guard(() =>
        {
            if (!Loaded || !Autocapture("power")) return;
            // Only the four known system event names are recorded.
            if (name != Names.SystemSuspend && name != Names.SystemResume && name != Names.SystemLock && name != Names.SystemUnlock) return;
            lock (gate)
            {
                Track(name, new JsonObject());
                // Suspend writes the queue to disk at once, since the process may not run again
                // before the machine sleeps.
                if (name == Names.SystemSuspend) PersistQueue(true);
            }
        });
    }

    /// Record a handled error explicitly.
    public void CaptureException(Exception error, object? properties = null)
    {
        Guard(() =>
        {
            if (!Loaded || error == null) return;
            // Manual reports are marked handled and non-fatal. Their extra properties cannot
            // replace the built-in report keys.
            lock (gate) Report(error, "manual", true, false, Cleaner.Properties(properties));
        });
    }

    /// Holds for 1s to see if AppDomain.UnhandledException supersedes it.
    internal void DispatcherException(Exception error)
    {
        Guard(() =>
        {
            if (!Loaded || error == null || !Autocapture("exceptions")) return;
            lock (gate)
            {
                // The same exception object is held only once, and nothing is held while quitting.
                if (dispatcherHeld.ContainsKey(error) || quitting) return;
                // The run record gets the error at once, so a crash during the one-second hold is
                // still described.
                WriteRun(error);
                // If no unhandled-exception report arrives first, the error is reported as
                // non-fatal after one second.
                dispatcherHeld[error] = clock.Schedule(TimeSpan.FromSeconds(1), () => Guard(() =>
                {
                    lock (gate) ReleaseDispatcher(error, false);
                }));
            }
        });
    }

    private void ReleaseDispatcher(Exception error, bool fatal)
    {
        // Returns when the error is no longer held, so it is reported exactly once. Its timer is
        // cancelled.
        if (!dispatcherHeld.Remove(error, out var disposable)) return;
        disposable.Dispose();
        Report(error, "dispatcher", false, fatal);
        // After a non-fatal release, the run record is rewritten. It keeps the stored error while
        // any other dispatcher error is still held.
        if (!fatal) WriteRun();
    }

    /// Called from AppDomain.UnhandledException.
    internal void UnhandledException(Exception error, bool terminating)
    {
        Guard(() =>
        {
            if (!Loaded || error == null) return;
            lock (gate)
            {
                // A held dispatcher error is reported here, fatal if the runtime is terminating,
                // and its timer is cancelled.
                if (dispatcherHeld.ContainsKey(error))
                    ReleaseDispatcher(error, terminating);
                else if (Autocapture("exceptions"))
                    Report(error, "uncaught_exception", false, terminating);
                // On termination the queue is persisted and the run record is removed, since the
                // crash was already reported synchronously.
                if (!terminating) return;
                PersistQueue(true);
                store.Delete("run.json");
                store.Flush();
            }
        });
    }

    /// Reports an unobserved task exception, unwrapping a single inner one.
    internal void UnobservedTask(Exception error)
    {
        Guard(() =>
        {
            if (!Loaded || error == null || !Autocapture("exceptions")) return;
            // An aggregate with exactly one inner exception is reported as that inner exception.
            var e = error is AggregateException a && a.InnerExceptions.Count == 1 ? a.InnerExceptions[0] : error;
            lock (gate) Report(e, "unobserved_task", false, false);
        });
    }

    private void Report(Exception error, string mechanism, bool handled, bool fatal, JsonObject? extra = null)
    {
        // Fingerprints are the type, the message and the first stack line. Repeats of a non-fatal
        // error within a minute are counted rather than sent.
        var type = error.GetType().FullName ?? error.GetType().Name;
        var message = Text.Error(error.Message, 1000);
        var stack = Text.Error(error.ToString(), 16000);

        // The same handled error from a noisy loop is dropped after the first,
        // counting what it hid. Crash reports are never thrown away.
        var fingerprint = type + "\n" + message + "\n" + (error.StackTrace ?? "").Split('\n').FirstOrDefault()?.Trim();
        var now = clock.Now;
        int suppressed = 0;
        if (errorsSeen.TryGetValue(fingerprint, out var previous))
        {
            // For example, an error sent at 0 s and repeated at 10 s and 20 s is suppressed twice.
            // A repeat at 70 s is sent with repeat_count 2.
            if (!fatal && now - previous.At < TimeSpan.FromMinutes(1)) { errorsSeen[fingerprint] = (previous.At, previous.Suppressed + 1); return; }
            suppressed = previous.Suppressed;
        }
        errorsSeen[fingerprint] = (now, 0);
        // Over 64 fingerprints, the one sent longest ago is evicted.
        if (errorsSeen.Count > 64) errorsSeen.Remove(errorsSeen.OrderBy(p => p.Value.At).First().Key);

        // The per-run cap bounds requests but never loses a crash report.
        if (!fatal && errorsSent >= Contract.Number("app", "delivery", "max_errors_per_run")) return;
        // Fatal reports still count toward the total, though the cap never stops them.
        errorsSent++;

        var props = new JsonObject
        {
            ["type"] = type,
            ["message"] = message,
            ["stack"] = stack,
            ["handled"] = handled,
            ["fatal"] = fatal,
            ["mechanism"] = Contract.Strings("app", "exception_mechanisms").Single(x => x == mechanism),
            ["release"] = o.Release ?? AppVersion,
            ["breadcrumbs"] = new JsonArray(crumbs.Select(c => (JsonNode?)c.DeepClone()).ToArray()),
        };
        if (suppressed > 0) props["repeat_count"] = suppressed;
        var thread = System.Threading.Thread.CurrentThread.Name;
        if (!string.IsNullOrEmpty(thread)) props["thread"] = Text.Scrub(thread, 100);
        if (extra != null) foreach (var kv in extra) if (!props.ContainsKey(kv.Key)) props[kv.Key] = kv.Value?.DeepClone();

        // Fatal reports are synchronous: they skip the config wait and persist the queue at once.
        Track(Names.Exception, props, sync: fatal);
    }

    /// Everything needed to recognise — and honestly describe — a run that ended
    /// without the process getting to say so.
    private void WriteRun(Exception? error = null)
    {
        if (!started || quitting || !store.Persist) return;
        if (error != null)
            runError = new JsonObject { ["type"] = error.GetType().FullName, ["message"] = Text.Error(error.Message, 1000), ["stack"] = Text.Error(error.ToString(), 16000) };
        else if (dispatcherHeld.Count == 0) runError = null;

        var description = new JsonObject
        {
            ["session_id"] = hasSession ? sessionId : null, ["distinct_id"] = user ?? anon,
            ["started"] = startedAt.ToUnixTimeMilliseconds(), ["heartbeat"] = clock.Now.ToUnixTimeMilliseconds(),
            ["version"] = AppVersion, ["build"] = AppBuild, ["screen"] = screenName,
            ["background"] = opened && !foreground,
            ["breadcrumbs"] = new JsonArray(crumbs.Select(c => (JsonNode?)c.DeepClone()).ToArray()),
        };
        if (runError != null) description["error"] = runError.DeepClone();
        // Writes that carry an error pass true as the store's immediate flag.
        store.Write("run.json", description.ToJsonString(), error != null);
    }

    private void ReportPreviousRun()
    {
        JsonObject? previous = null;
        try { previous = JsonNode.Parse(store.Read("run.json") ?? "null") as JsonObject; } catch { /* corrupt */ }
        // A run.json left at start means the last run never reached Quit, ShutdownAsync or a
        // terminating handler.
        if (previous == null) return;
        // Deleted before reporting, so one unfinished run is reported at most once.
        store.Delete("run.json");

        var session = previous["session_id"]?.GetValue<string>();
        var distinct = previous["distinct_id"]?.GetValue<string>();
        // No report when the run ended in the background, when its ids are invalid, or when
        // exception autocapture is off.
        if (previous["background"]?.GetValue<bool>() == true || !Contract.ValidId(session) || !Contract.ValidId(distinct) || !Autocapture("exceptions")) return;

        var started = previous["started"]?.GetValue<long>() ?? 0;
        var heartbeat = previous["heartbeat"]?.GetValue<long>() ?? 0;
        var error = previous["error"] as JsonObject;
        var p = new JsonObject
        {
            ["type"] = error?["type"]?.GetValue<string>() ?? "Crash",
            ["message"] = error?["message"]?.GetValue<string>() ?? "The app stopped without quitting",
            ["stack"] = error?["stack"]?.GetValue<string>() ?? "",
            ["handled"] = false,
            ["fatal"] = true,
            ["mechanism"] = Contract.Strings("app", "exception_mechanisms").Single(x => x == "crash"),
        };
        if (previous["version"]?.GetValue<string>() is string v && !string.IsNullOrEmpty(v))
        {
            p["release"] = o.Release ?? v;
            p["previous_version"] = v;
        }
        if (previous["screen"]?.GetValue<string>() is string sc) p[Names.ScreenName] = sc;
        // Run time is kept only with a valid start and a later heartbeat. For example, started
        // 1000 and heartbeat 61000 gives run_ms 60000.
        if (heartbeat > started && started > 0) p["run_ms"] = heartbeat - started;
        p["breadcrumbs"] = (previous["breadcrumbs"]?.DeepClone() as JsonArray) ?? new JsonArray();
        // Stamped at the last heartbeat and attributed to the old session and id. The overrides
        // leave the current session and attach untouched, and sync skips the config wait.
        Track(Names.Exception, p, at: heartbeat > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(heartbeat) : null, sync: true,
              sessionOverride: session, distinctOverride: distinct);
    }

    // MARK: - Delivery

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            lock (gate)
                if (configReady || !Loaded) return core.FlushAsync(cancellationToken);
            // Otherwise the flush waits for the config task, so events in waiting reach the queue
            // first.
            return ConfigTask.ContinueWith(_ => core.FlushAsync(cancellationToken), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
        catch { return Task.CompletedTask; }
    }

    public async Task ShutdownAsync()
    {
        try
        {
            lock (gate)
            {
                // Returns when the queue is already frozen by Quit or an earlier shutdown.
                if (queueFrozen) return;
                // As in Quit, held dispatcher errors and waiting events are released before
                // quitting is set.
                foreach (var e in dispatcherHeld.Keys.ToList()) ReleaseDispatcher(e, false);
                ReleaseWaiting();
                // Unlike Quit, no quit event is tracked before quitting is set.
                quitting = true;
                backgroundTimer?.Dispose();
                openFallback?.Dispose();
                heartbeat?.Dispose();
                store.Delete("run.json");
            }
            // The flush is bounded by the contract's shutdown_timeout_ms. Whatever remains is
            // persisted before the queue is frozen.
            using (var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(Contract.Number("delivery", "shutdown_timeout_ms"))))
                await core.FlushAsync(deadline.Token).ConfigureAwait(false);
            lock (gate) { PersistQueue(true); queueFrozen = true; store.Flush(); }
            await core.ShutdownAsync(TimeSpan.Zero).ConfigureAwait(false);
            // Current is cleared only when it still refers to this client.
            if (ReferenceEquals(Current, this)) Current = null;
        }
        catch { /* shutdown never fails the host */ }
    }

    /// <summary>
    /// Disposal runs the full shutdown.
    /// </summary>
    public ValueTask DisposeAsync() => new(ShutdownAsync());

    /// <summary>
    /// The number of bodies in the MetricsClient queue, not counting held or waiting.
    /// </summary>
    internal int QueuedCount => core.QueueCount;

    /// Synchronize durable state with disk.
    internal void FlushStorage() => store.Flush();

    /// <summary>
    /// Per-window tracking: Announced stops repeat opened events, and Screen and ScreenClass record
    /// the window's last navigation for when it regains focus.
    /// </summary>
    private sealed class WindowState
    {
        public string Id = "", Type = "", TypeFullName = "";
        public string? Screen, ScreenClass;
        public bool Announced;
    }
}
