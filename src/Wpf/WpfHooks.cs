/*
 * Connects a running WPF application to the client. Class-wide handlers registered on the UI
 * thread report each window's open, focus, blur and close, plus pointer and keyboard clicks; the
 * app's navigation and dispatcher exceptions are passed on as well. Machine suspend, resume, lock
 * and unlock become system events. The Hooked set makes sure each window's handlers are attached
 * only once, and a closed window is dropped from it. For a click, the code walks up from the hit
 * part to the nearest Control, then records the Window, Page and UserControl types above it,
 * outermost first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace Mode.Metrics.Windows;

/// <summary>
/// Joins a running WPF application to the client: its windows, navigation, clicks and dispatcher
/// errors, and the machine's power and session changes.
/// </summary>
internal static class WpfHooks
{
    private static readonly HashSet<Window> Hooked = new();

    internal static void Attach(ModeClient client, Application app)
    {
        // Class handlers and app.Windows belong to the dispatcher thread, so this setup runs there
        // through Invoke.
        app.Dispatcher.Invoke(() =>
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => Hook(client, (Window)s)));
            // The trailing true means handled events are delivered too, so mouse-ups that a
            // control such as a Button already handled still reach Pointer.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler((s, e) => Pointer(client, (Window)s, e)), true);
            // ButtonBase.Click is also raised for mouse clicks, so KeyboardClick keeps only the
            // keyboard ones.
            EventManager.RegisterClassHandler(typeof(Window), ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => KeyboardClick(client, (Window)s, e)), true);
            // Windows that finished loading before Attach will not raise Loaded for the new class
            // handler, so they are hooked here.
            foreach (Window window in app.Windows) if (window.IsLoaded) Hook(client, window);
            app.Navigated += (_, e) => Navigated(client, e);
            app.DispatcherUnhandledException += (_, e) => client.DispatcherException(e.Exception);
        });
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) client.SystemEvent(Names.SystemSuspend);
            else if (e.Mode == PowerModes.Resume) client.SystemEvent(Names.SystemResume);
        };
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == SessionSwitchReason.SessionLock) client.SystemEvent(Names.SystemLock);
            else if (e.Reason == SessionSwitchReason.SessionUnlock) client.SystemEvent(Names.SystemUnlock);
        };
    }

    /// <summary>Once per window; a window that is already active when it loads counts as focused.</summary>
    private static void Hook(ModeClient client, Window window)
    {
        // Loaded can fire more than once for a window; Add returns false on a repeat, so handlers
        // are never attached twice.
        if (!Hooked.Add(window)) return;
        var id = Desktop.WindowId(window, window.Name);
        client.WindowOpened(window, id, window.Title, window.GetType().Name, window.GetType().FullName);
        window.Activated += (_, _) => client.WindowFocused(window, id);
        window.Deactivated += (_, _) => client.WindowBlurred(window, id);
        window.Closed += (_, _) => { Hooked.Remove(window); client.WindowClosed(window, id); };
        // Activated may already have fired before Loaded, so a window that is active at this point
        // is reported as focused now.
        if (window.IsActive) client.WindowFocused(window, id);
    }

    private static void Navigated(ModeClient client, NavigationEventArgs e)
    {
        // A NavigationWindow is itself the navigator; for a Frame, the window is looked up from
        // it; any other navigator gives null.
        var window = e.Navigator as Window ?? (e.Navigator is DependencyObject d ? Window.GetWindow(d) : null);
        // Uses a Page's non-empty Title, otherwise the content's type name. A Page with an empty
        // title whose class is CartPage gives "CartPage".
        var name = e.Content is Page { Title.Length: > 0 } page ? page.Title : e.Content?.GetType().Name;
        client.Navigated(window, name, e.Content?.GetType().FullName);
    }

    private static void Pointer(ModeClient client, Window window, MouseButtonEventArgs e)
    {
        // StylusDevice is null for plain mouse input and set for input promoted from a stylus; the
        // tablet type then separates touch from pen.
        var pointer = e.StylusDevice == null ? "mouse" : e.StylusDevice.TabletDevice?.Type == TabletDeviceType.Touch ? "touch" : "pen";
        var at = e.GetPosition(window);
        Click(client, e.OriginalSource, (int)at.X, (int)at.Y, pointer);
    }

    /// <summary>Pointer clicks are taken above; here only buttons pressed from the keyboard.</summary>
    private static void KeyboardClick(ModeClient client, Window window, RoutedEventArgs e)
    {
        // A mouse press also raises Click, and Pointer has already counted it; only a press from
        // the keyboard, such as Space or Enter, passes this check.
        if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice) return;
        // There is no pointer position here, so the element's top-left corner in window
        // coordinates is reported; a source that is not a UIElement gives (0,0).
        var at = e.OriginalSource is UIElement element ? element.TranslatePoint(new Point(), window) : new Point();
        Click(client, e.OriginalSource, (int)at.X, (int)at.Y, "keyboard");
    }

    private static void Click(ModeClient client, object source, int x, int y, string pointer)
    {
        // The clicked element is the nearest control around the hit part, else the part itself.
        FrameworkElement? element = null;
        for (var d = source as DependencyObject; d != null && d is not Window; d = Parent(d))
        {
            if (d is Control control) { element = control; break; }
            // Keeps the innermost FrameworkElement as a fallback. A TextBlock inside a Button's
            // template is first kept, then replaced by the Button once the walk reaches it.
            element ??= d as FrameworkElement;
        }
        if (element == null) return;
        var ancestors = new List<string>();
        // Insert at index 0 puts the outermost type first, e.g. Window, then Page, then
        // UserControl.
        for (var p = Parent(element); p != null; p = Parent(p))
            if (p is Window or Page or UserControl) ancestors.Insert(0, p.GetType().Name);
        // Text comes only from string content or a TextBlock; any other content sends none.
        client.Click(new ElementInfo
        {
            Type = element.GetType().Name,
            Name = element.Name,
            AutomationId = AutomationProperties.GetAutomationId(element),
            Text = element switch { ContentControl { Content: string s } => s, TextBlock t => t.Text, _ => null },
            Ancestors = ancestors,
        }, x, y, pointer);
    }

    /// <summary>
    /// The visual parent comes first. A node with no visual parent, or one that is not a visual,
    /// falls back to its logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
}
