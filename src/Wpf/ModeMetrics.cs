using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using System.Windows.Threading;
using Mode.Metrics.Windows;

namespace Mode.Metrics.Wpf
{
    /// <summary>
    /// Mode Metrics for WPF: captures clicks, windows and page navigation.
    /// </summary>
    public sealed class ModeMetrics : ModeMetricsFacade
    {
        private ModeMetrics() { }

        /// <summary>Sets up capture. Returns null on any failure other than an invalid argument.</summary>
        public static ModeClient? Setup(string appId, string key, ModeOptions options)
        {
            try
            {
                // A client that already exists is returned as is, so a second call installs no
                // handlers and takes none of the new arguments.
                var existing = ModeClient.Current;
                if (existing != null) { return existing; }

                var platform = new WpfPlatform();
                var client = Desktop.Create(appId, key, options, platform);
                // A null client means no capture is installed and nothing is started.
                if (client == null) { return null; }

                // Handlers are installed before Start, so clicks and windows from the first moment
                // are routed to a client that is already set.
                WpfCapture.Install(client, platform);
                PowerEvents.Attach(client);
                client.Start(true);
                return client;
            }
            catch (ArgumentException) { throw; }
            catch { return null; }
        }
    }

    // ---- platform ----------------------------------------------------------

    internal sealed class WpfPlatform : DesktopPlatform
    {
        /// <summary>
        /// Sizes are written on the UI thread by Read and read through the delegates, which may run
        /// on another thread; volatile keeps each read current.
        /// </summary>
        private volatile int screenW;
        private volatile int screenH;
        private volatile int viewW;
        private volatile int viewH;
        /// <summary>
        /// A double cannot be volatile, so scale goes through Volatile.Read and Volatile.Write
        /// instead.
        /// </summary>
        private double scale = 1;

        internal WpfPlatform()
        {
            Framework = "wpf";
            ScreenSize = () => (screenW, screenH);
            ViewportSize = () => (viewW, viewH);
            Scale = () => System.Threading.Volatile.Read(ref scale);
        }

        internal void Read(Window window)
        {
            try
            {
                // SystemParameters gives device-independent units, so a 1920-pixel screen at 150%
                // scale reads as 1280.
                screenW = (int)Math.Round(SystemParameters.PrimaryScreenWidth);
                screenH = (int)Math.Round(SystemParameters.PrimaryScreenHeight);
                // Content area, falling back to the window's own size.
                var content = window.Content as FrameworkElement;
                viewW = (int)Math.Round(content is { ActualWidth: > 0 } ? content.ActualWidth : window.ActualWidth);
                viewH = (int)Math.Round(content is { ActualHeight: > 0 } ? content.ActualHeight : window.ActualHeight);
                // Any failure leaves the last known values in place, and the first values until
                // Read succeeds.
                System.Threading.Volatile.Write(ref scale, VisualTreeHelper.GetDpi(window).DpiScaleX);
            }
            catch { /* ignore */ }
        }
    }

    // ---- capture -----------------------------------------------------------

    internal static class WpfCapture
    {
        private static ModeClient? client;
        private static WpfPlatform? platform;
        private static bool appHooked;
        private static readonly System.Collections.Generic.HashSet<Window> tracked = new();

        internal static void Install(ModeClient c, WpfPlatform p)
        {
            client = c;
            platform = p;

            // One click = one event, across every way WPF reports one: a Button/ToggleButton, a MenuItem,
            // a Hyperlink. A button inside another control's template is sorted out in OnClick.
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnClick), true);
            // The final true also delivers events already marked handled, so clicks a control
            // handles itself are still seen.
            EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent, new RoutedEventHandler(OnClick), true);
            EventManager.RegisterClassHandler(typeof(Hyperlink), Hyperlink.ClickEvent, new RoutedEventHandler(OnClick), true);

            // Items, text fields and sliders raise no Click: a left release on them counts as one.
            foreach (var t in new[] { typeof(ListBoxItem), typeof(TabItem), typeof(TreeViewItem), typeof(DataGridRow), typeof(TextBoxBase), typeof(PasswordBox), typeof(Slider) })
            {
                // Routed events bubble, so a release inside a nested item reaches every registered
                // ancestor; OnMouseUp keeps only the innermost.
                EventManager.RegisterClassHandler(t, UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
            }

            // Every window is tracked once it has loaded.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => Track(s as Window)));

            // App subscriptions (exceptions, Exit) need Application.Current — which may not exist yet when
            // Setup runs before Run(). Retry once the dispatcher is up; windows are tracked regardless,
            // since those hang off their own Loaded event.
            if (!HookApp())
            {
                // The retry runs once; if Application.Current is still null then, exception and
                // exit capture stay off.
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    DispatcherPriority.Loaded, (Action)(() => HookApp()));
            }
        }

        /// <summary>Runs a capture step; a failure in it never reaches the app.</summary>
        private static void Guard(Action action)
        {
            try { action(); } catch { /* ignore */ }
        }

        private static bool HookApp()
        {
            var app = Application.Current;
            // Returns true once hooked, so a repeat call neither subscribes twice nor reports a
            // failure.
            if (app == null || appHooked || client == null) { return appHooked; }
            appHooked = true;

            var c = client;
            app.DispatcherUnhandledException += (_, e) => c.DispatcherException(e.Exception);
            app.Exit += (_, _) => c.Quit();
            app.Navigated += OnNavigated;

            // Windows that loaded before the hook missed the class handler's tracking only if they
            // loaded before Install; Track skips any already tracked.
            foreach (Window w in app.Windows)
            {
                if (w.IsLoaded) { Track(w); }
            }
            return true;
        }

        private static string Id(Window w) => Desktop.WindowId(w, w.Name);

        private static void Track(Window? w)
        {
            Guard(() =>
            {
                // Each window is tracked once.
                if (w == null || client == null || !tracked.Add(w)) { return; }
                var c = client;

                w.Activated += (_, _) => { platform?.Read(w); c.WindowFocused(w, Id(w)); };
                w.Deactivated += (_, _) => c.WindowBlurred(w, Id(w));
                w.SizeChanged += (_, _) =>
                {
                    // Geometry is read only for the active window, so platform values always
                    // describe the focused one.
                    if (w.IsActive) { platform?.Read(w); }
                };
                w.Closed += (_, _) =>
                {
                    tracked.Remove(w);
                    c.WindowClosed(w, Id(w));
                };

                // Loaded arrives after size is known; Read again so the first focus reports real geometry.
                platform?.Read(w);
                c.WindowOpened(w, Id(w), w.Title, w.GetType().Name, w.GetType().FullName);
                // A navigation window's current page is its first screen.
                if (w is NavigationWindow nav && nav.Content != null) { Screen(w, nav.Content); }

                // If it was already the active window (Loaded after Activated), file it now so focus isn't lost.
                if (w.IsActive) { c.WindowFocused(w, Id(w)); }
            });
        }

        // Application.Navigated is raised for every Frame and NavigationWindow in the app.
        private static void OnNavigated(object sender, NavigationEventArgs e)
        {
            Guard(() =>
            {
                if (e.Content == null) { return; }
                // The window, not Application.MainWindow: a Frame inside a dialog belongs to that dialog.
                var window = e.Navigator as Window
                    ?? (e.Navigator as DependencyObject is { } n ? Window.GetWindow(n) : null);
                Screen(window, e.Content);
            });
        }

        /// <summary>Reports the content shown in a window as a screen.</summary>
        private static void Screen(Window? window, object content)
        {
            // A Page's Title names the screen. Scrubbed because a page may derive it from user data.
            var title = (content as Page)?.Title;
            // A title is cut to 100 characters; with no title the content's type name is used
            // unscrubbed.
            var name = string.IsNullOrWhiteSpace(title) ? content.GetType().Name : Text.Scrub(title!, 100);
            client?.Navigated(window, name, content.GetType().FullName ?? content.GetType().Name);
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            Guard(() =>
            {
                // Class handlers run on every ancestor of the same kind as the event bubbles; only
                // the element that raised it reports, so one click is one event.
                if (sender != e.Source || sender is not DependencyObject origin) { return; }
                var target = origin;

                // A button inside the template of a ComboBox, Expander or DatePicker reports for that control;
                // a button inside any other control's template is skipped.
                if (target is ButtonBase btn && btn.TemplatedParent is Control owner)
                {
                    if (owner is ComboBox or Expander or DatePicker) { target = owner; }
                    else { return; }
                }
                Report(target, PointerNow());
            });
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            Guard(() =>
            {
                if (sender is not FrameworkElement box) { return; }
                if (e.OriginalSource is not DependencyObject origin) { return; }

                // A click on a control inside the target that reports its own clicks is left to it;
                // reporting it here too would file one click as two.
                for (var n = origin; n != null && n != box; n = Parent(n))
                {
                    // The walk stops at the registered element, so only controls between it and
                    // the clicked point count.
                    if (ReportsItself(n)) { return; }
                }

                // a text box's own template parent is the editable control the user means
                var target = box is TextBoxBase textBox && textBox.TemplatedParent is Control owner ? owner : box;

                // An item generated inside another control's template is skipped.
                var direct = box is ListBoxItem or TreeViewItem or DataGridRow or TabItem;
                // Items inside another control's template, such as a ComboBox dropdown, are left
                // to that control.
                if (direct && box.TemplatedParent is Control) { return; }

                // A mouse release has no stylus device; a stylus with no tablet device counts as
                // pen.
                var pointer = e.StylusDevice == null ? "mouse" : e.StylusDevice.TabletDevice?.Type == TabletDeviceType.Touch ? "touch" : "pen";
                Report(target, pointer);
            });
        }

        // Whether this control files the click itself.
        private static bool ReportsItself(DependencyObject n)
        {
            if (n is ButtonBase b)
            {
                // A templated part (a combo's dropdown toggle, an expander's header) acts for its owner.
                return b.TemplatedParent is not Control owner || owner is ComboBox or Expander or DatePicker;
            }
            return n is TextBoxBase or PasswordBox or Slider or ListBoxItem or TabItem or TreeViewItem or DataGridRow
                || n is ComboBox or Hyperlink;
        }

        private static string PointerNow()
        {
            // Click gives no device, so the last input device is used; anything other than
            // keyboard or stylus counts as mouse.
            var device = InputManager.Current.MostRecentInputDevice;
            if (device is KeyboardDevice) { return "keyboard"; }
            if (device is StylusDevice stylus)
                return stylus.TabletDevice is { Type: TabletDeviceType.Touch } ? "touch" : "pen";
            return "mouse";
        }

        private static void Report(DependencyObject target, string pointer)
        {
            var window = Window.GetWindow(target)
                         ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (client == null || window == null) { return; }

            var info = Describe(target, window);
            if (info == null) { return; }

            // A keyboard activation has no pointer position, so the centre of the element is used.
            var at = pointer == "keyboard" && target is FrameworkElement act && act.IsVisible
                ? act.TranslatePoint(new Point(act.ActualWidth / 2, act.ActualHeight / 2), window)
                : Mouse.GetPosition(window);
            client.Click(info, (int)Math.Round(at.X), (int)Math.Round(at.Y), pointer);
        }

        /// <summary>Describes a visual element by walking up to its window; null when it isn't a tracked kind.</summary>
        internal static ElementInfo? Describe(DependencyObject target, Window window)
        {
            var info = new ElementInfo { Type = target.GetType().Name };

            switch (target)
            {
                // Order matters: CheckBox and RadioButton derive from ToggleButton, which derives
                // from ButtonBase, so the specific cases must come first.
                case PasswordBox:
                    info.Role = "textbox"; info.Field = true;
                    break;
                case TextBoxBase:
                    info.Role = "textbox"; info.Field = true;
                    break;
                case CheckBox:
                    info.Role = "checkbox";
                    break;
                case RadioButton:
                    info.Role = "radio";
                    break;
                case ToggleButton:
                    info.Role = "switch";
                    break;
                case ButtonBase:
                    info.Role = "button";
                    break;
                case MenuItem mi:
                    info.Role = "menuitem"; info.Text = HeaderText(mi.Header);
                    break;
                case Hyperlink link:
                    info.Role = "link"; info.Text = new TextRange(link.ContentStart, link.ContentEnd).Text;
                    break;
                case ComboBoxItem:
                    info.Role = "select";
                    break;
                case ComboBox:
                    info.Role = "select";
                    break;
                case TabItem ti:
                    info.Role = "tab"; info.Text = HeaderText(ti.Header);
                    break;
                case ListBoxItem:
                case TreeViewItem:
                case DataGridRow:
                    info.Role = "list";
                    break;
                case Slider:
                    info.Role = "slider";
                    break;
                case Expander exp:
                    info.Role = "button"; info.Text = HeaderText(exp.Header);
                    break;
                case DatePicker:
                    info.Role = "select";
                    break;
                default:
                    return null;
            }

            // A button's caption is its content (a Button built from a string stores string content).
            if (info.Text == null && target is ButtonBase bb)
            {
                // Content that is not string, TextBlock or AccessText falls back to the first
                // nonblank text within six levels of the button's visual tree.
                info.Text = HeaderText(bb.Content) ?? FirstText(bb);
            }

            if (target is FrameworkElement fe)
            {
                info.Name = !string.IsNullOrWhiteSpace(fe.Name) ? fe.Name : NullIfEmpty(AutomationProperties.GetAutomationId(fe));
                info.Label = NullIfEmpty(AutomationProperties.GetName(fe));
            }
            else if (target is FrameworkContentElement fce)
            {
                info.Name = !string.IsNullOrWhiteSpace(fce.Name) ? fce.Name : NullIfEmpty(AutomationProperties.GetAutomationId(fce));
                info.Label = NullIfEmpty(AutomationProperties.GetName(fce));
            }

            // Walk up logical parents first; visual parents cover controls in templates.
            var chain = new System.Collections.Generic.List<(string, string?)>();
            // The walk stops at the window, so the path holds no ancestors above it.
            for (var current = Parent(target); current != null && current != window; current = Parent(current))
            {
                // Template parts, item hosts, presenters and decorators are plumbing: kept only when named.
                if (current is FrameworkElement element
                    && (element.TemplatedParent != null || element is Panel { IsItemsHost: true } || element is ContentPresenter || element is AdornerDecorator)
                    && string.IsNullOrWhiteSpace(element.Name))
                {
                    continue;
                }
                if (current is FrameworkElement || current is FrameworkContentElement)
                {
                    var name = (current as FrameworkElement)?.Name ?? (current as FrameworkContentElement)?.Name;
                    chain.Insert(0, (current.GetType().Name, string.IsNullOrWhiteSpace(name) ? null : name));
                    // At most seven named or plain elements are kept, the nearest to the target,
                    // since each is inserted at the front.
                    if (chain.Count > 6) { break; }
                }
            }

            // The window always heads the path, ahead of the walked elements.
            chain.Insert(0, (Desktop.WindowId(window, window.Name), null));
            info.Path = chain;
            return info;
        }

        /// <summary>Where to continue finding an element's owner: logical tree first, then visual.</summary>
        private static DependencyObject? Parent(DependencyObject n)
        {
            if (LogicalTreeHelper.GetParent(n) is { } logical) { return logical; }
            // Visual parents are asked only of visuals; VisualTreeHelper throws for other objects.
            if (n is Visual || n is Visual3D) { return VisualTreeHelper.GetParent(n); }
            return (n as FrameworkContentElement)?.Parent;
        }

        private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        private static string? HeaderText(object? header)
        {
            // Text of a string, TextBlock or AccessText header; access-key underscores are dropped from a string.
            return header is string s ? AccessKey(s) : (header as TextBlock)?.Text ?? (header as AccessText)?.Text;
        }

        /// <summary>
        /// A doubled underscore is a literal one: "Save__As_File" becomes "Save_AsFile". The
        /// placeholder keeps literal underscores from being removed.
        /// </summary>
        private static string AccessKey(string s) => s.Replace("__", "\x01").Replace("_", "").Replace('\x01', '_');

        private static string? FirstText(Visual? root)
        {
            if (root == null) { return null; }
            var queue = new System.Collections.Generic.Queue<(DependencyObject v, int depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0)
            {
                var (node, depth) = queue.Dequeue();
                if (node is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)) { return tb.Text; }
                // A caption with an access key is rendered as AccessText.
                if (node is AccessText at && !string.IsNullOrWhiteSpace(at.Text)) { return at.Text; }
                // Depth is capped at six levels so a large template is not fully searched;
                // breadth-first returns the shallowest text.
                if (depth < 6)
                {
                    var n = VisualTreeHelper.GetChildrenCount(node);
                    for (var i = 0; i < n; i++) { queue.Enqueue((VisualTreeHelper.GetChild(node, i), depth + 1)); }
                }
            }
            return null;
        }
    }
}
