/*
 * Drives the window-level ModeClient methods, using plain objects as window keys. Each test
 * advances the TestClock to let timers fire, then checks the events the Recorder kept. Focus
 * decides the current window, and backgrounding and screens follow from that.
 */
using Xunit;

namespace Mode.Metrics.Windows.Tests;

/// <summary>The ModeClient methods that the WPF layer calls, with plain objects as windows.</summary>
public class WindowTests
{
    /// <summary>
    /// Two distinct object identities serve as two windows.
    /// </summary>
    private readonly object main = new(), settings = new();

    [Fact]
    public void BlurBackgroundsAfterTheDelayAndFocusReturns()
    {
        using var h = new Harness();
        h.Client.WindowOpened(main, "main", "Main", "MainWindow");
        h.Client.WindowFocused(main, "main");
        h.Client.WindowBlurred(main, "main");
        // Focus returning before the delay ends cancels the pending background, so even 2 seconds
        // later none is sent.
        h.Client.WindowFocused(main, "main");
        h.Clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Empty(h.Server.Events("$app_backgrounded"));
        h.Client.WindowBlurred(main, "main");
        // The background timer falls due within this Advance. TestClock runs it with Now already
        // moved, so the 10 seconds that follow give background_ms 10000.
        h.Clock.Advance(TimeSpan.FromSeconds(1));
        h.Clock.Advance(TimeSpan.FromSeconds(10));
        h.Client.WindowFocused(main, "main");
        h.Flush();
        Assert.Single(h.Server.Events("$app_backgrounded"));
        var back = h.Last("$app_opened")["properties"]!;
        Assert.Equal((true, 10000L), ((bool)back["from_background"]!, (long)back["background_ms"]!));
    }

    [Fact]
    public void FocusingAnotherWindowMakesItsLastScreenCurrent()
    {
        using var h = new Harness();
        h.Client.WindowFocused(main, "main");
        // Navigating the unfocused settings window records its screen without changing the current
        // one.
        h.Client.Navigated(main, "Inbox", "App.Inbox");
        h.Client.Navigated(settings, "Privacy", "App.Privacy");
        Assert.Equal("Inbox", h.Client.CurrentScreen);
        h.Client.WindowFocused(settings, "settings");
        Assert.Equal("Privacy", h.Client.CurrentScreen);
        h.Client.WindowFocused(main, "main");
        h.Flush();
        var screens = h.Server.Events("$screen").Select(e => (string?)e["properties"]!["$screen_name"]);
        // The first name, Object, is the type name of the plain object used as a window.
        // Refocusing a window sends its last screen again.
        Assert.Equal(new[] { "Object", "Inbox", "Privacy", "Inbox" }, screens);
        Assert.Equal("App.Privacy", (string?)h.Server.Events("$screen")[2]["properties"]!["$screen_class"]);
    }

    [Fact]
    public void ThreeQuickClicksInOneSpotAreARageClickButKeysNeverAre()
    {
        // MaskText makes the element's text absent from the click event.
        using var h = new Harness(o => o.MaskText = true);
        var button = new ElementInfo { Type = "Button", Name = "pay", Text = "Pay now", Ancestors = new[] { "MainWindow" } };
        // Keyboard presses never count. The two mouse clicks, the far click at x 90 and the
        // 2-second gap keep the count below three.
        foreach (var pointer in new[] { "keyboard", "keyboard", "keyboard", "mouse", "mouse" }) h.Client.Click(button, 10, 10, pointer);
        h.Client.Click(button, 90, 10, "mouse");
        h.Clock.Advance(TimeSpan.FromSeconds(2));
        h.Client.Click(button, 12, 10, "touch");
        // After the gap only one nearby touch has happened, so no rage click exists yet.
        Assert.Empty(h.Server.Events("$rage_click"));
        h.Client.Click(button, 12, 12, "touch");
        h.Client.Click(button, 10, 12, "touch");
        h.Flush();
        // The three touches within a few pixels of each other make one rage click counting 3.
        Assert.Equal(3, (int)h.Last("$rage_click")["properties"]!["clicks"]!);
        var el = h.Last("$click")["properties"]!["el"]!;
        // The selector joins the ancestors with " > " and appends Type#Name.
        Assert.Equal("MainWindow > Button#pay", (string?)el["selector"]);
        Assert.Null(el["text"]);
    }

    [Fact]
    public void ADispatcherErrorThatTurnsUnhandledIsReportedOnce()
    {
        using var h = new Harness();
        var error = new InvalidOperationException("ui");
        // The same exception, reported through the dispatcher and then as unhandled, yields one
        // event tagged dispatcher.
        h.Client.DispatcherException(error);
        h.Client.UnhandledException(error, false);
        h.Clock.Advance(TimeSpan.FromSeconds(2));
        h.Flush();
        Assert.Equal("dispatcher", (string?)h.Server.Events("$exception").Single()["properties"]!["mechanism"]);
    }

    [Fact]
    public void SystemEventsFollowThePowerSwitch()
    {
        using var on = new Harness();
        on.Client.SystemEvent(Names.SystemLock);
        on.Flush();
        Assert.Single(on.Server.Events(Names.SystemLock));
        // Adding "power" to DisabledAutocapture suppresses the system lock event, which is sent by
        // default.
        using var off = new Harness(o => o.DisabledAutocapture.Add("power"));
        off.Client.SystemEvent(Names.SystemLock);
        off.Flush();
        Assert.Empty(off.Server.Events(Names.SystemLock));
    }
}
