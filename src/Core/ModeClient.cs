using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using Mode.Metrics.Windows;

namespace Mode.Metrics
{
    /// <summary>Files the app's events and sends them in batches to the endpoint.</summary>
    public sealed class ModeClient
    {
        /// <summary>
        /// The timer's first send comes one interval after Start, then one every 15 seconds.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

        private readonly string appId;
        private readonly string key;
        private readonly Uri endpoint;
        private readonly DesktopPlatform platform;
        private readonly Guid session = Guid.NewGuid();
        // A short timeout, so that a send on exit doesn't hold the app long.
        private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };
        // SystemEvents raise on their own thread and the timer sends on another, so the queue and
        // the window ids are used under a lock.
        private readonly object gate = new();
        /// <summary>
        /// Held for a whole send, HTTP call included. The gate is held only briefly, so filing
        /// never waits on the network.
        /// </summary>
        private readonly object sending = new();
        private readonly List<Dictionary<string, object?>> queue = new();
        /// <summary>
        /// Keyed by reference, so two window objects that compare equal still keep separate ids.
        /// </summary>
        private readonly Dictionary<object, string> windows = new(ReferenceEqualityComparer.Instance);
        private Timer? timer;

        /// <summary>The client Setup made; null before.</summary>
        public static ModeClient? Current { get; internal set; }

        internal ModeClient(string appId, string key, Uri endpoint, DesktopPlatform platform)
        {
            this.appId = appId;
            this.key = key;
            this.endpoint = endpoint;
            this.platform = platform;
        }

        internal void Click(ElementInfo info, int x, int y, string pointer)
        {
            // For a path of ("Main", no name) then ("Grid", "form") this gives "Main > Grid#form".
            var path = string.Join(" > ", info.Path.Select(p => p.Name == null ? p.Type : p.Type + "#" + p.Name));
            // Null fields are dropped in File, so an unset label leaves no "label" member in the
            // event.
            File(Names.Click, ("type", info.Type), ("role", info.Role), ("field", info.Field), ("text", info.Text),
                ("name", info.Name), ("label", info.Label), ("path", path), ("x", x), ("y", y), ("pointer", pointer));
        }

        internal void WindowOpened(object window, string id, string title, string type, string? fullName)
        {
            // The id is stored before the event is filed, so a Navigated on this window can name
            // it. Opening the same object again replaces its id.
            lock (gate) { windows[window] = id; }
            File(Names.WindowOpen, ("window", id), ("title", title), ("type", type), ("fullName", fullName));
        }

        internal void WindowFocused(object window, string id) => File(Names.WindowFocus, ("window", id));

        internal void WindowBlurred(object window, string id) => File(Names.WindowBlur, ("window", id));

        internal void WindowClosed(object window, string id)
        {
            // After this, a Navigated for the window files no window id.
            lock (gate) { windows.Remove(window); }
            File(Names.WindowClose, ("window", id));
        }

        internal void Navigated(object? window, string name, string type)
        {
            string? id = null;
            lock (gate)
            {
                // A null or unknown window leaves id null, and File then omits "window".
                if (window != null) { windows.TryGetValue(window, out id); }
            }
            File(Names.Screen, ("window", id), ("name", name), ("type", type));
        }

        internal void DispatcherException(Exception e)
        {
            // StackTrace is null for an exception that was never thrown, and then the "stack"
            // member is left out.
            File(Names.Error, ("type", e.GetType().FullName), ("message", e.Message), ("stack", e.StackTrace));
            // Such an exception usually ends the app, so the error is sent at once.
            Send();
        }

        /// <summary>
        /// The name is filed as given, with no check against Names.
        /// </summary>
        internal void SystemEvent(string name) => File(name);

        internal void Start(bool launch)
        {
            if (launch) { File(Names.AppStart); }
            timer = new Timer(_ => Send(), null, Interval, Interval);
        }

        /// <summary>Files the exit and sends everything queued before returning.</summary>
        internal void Quit()
        {
            // The exit is filed before the last send, so it goes out with it. Dispose does not
            // stop a timer send already running. The sending lock makes the Send below wait for
            // that send, then take what is left.
            File(Names.AppExit);
            timer?.Dispose();
            Send();
        }

        private void File(string name, params (string Key, object? Value)[] fields)
        {
            // The time is taken when the event is filed, in UTC, not when it is sent.
            var e = new Dictionary<string, object?> { ["event"] = name, ["time"] = DateTime.UtcNow };
            foreach (var (field, value) in fields)
            {
                if (value != null) { e[field] = value; }
            }
            lock (gate) { queue.Add(e); }
        }

        private void Send()
        {
            // Two sends never run at once, so a failed batch is put back before the next is taken.
            lock (sending)
            {
                List<Dictionary<string, object?>> batch;
                lock (gate)
                {
                    // With an empty queue a tick sends no request.
                    if (queue.Count == 0) { return; }
                    // Copied before Clear, so events filed during the send stay in the queue and
                    // not in this batch.
                    batch = new List<Dictionary<string, object?>>(queue);
                    queue.Clear();
                }
                try
                {
                    // Screen, viewport and scale are read at send time. If one of them throws, the
                    // batch is kept, like a failed request.
                    var screen = platform.ScreenSize();
                    var viewport = platform.ViewportSize();
                    var body = JsonSerializer.Serialize(new
                    {
                        app = appId,
                        session,
                        context = new
                        {
                            framework = platform.Framework,
                            screen = new[] { screen.Width, screen.Height },
                            viewport = new[] { viewport.Width, viewport.Height },
                            scale = platform.Scale(),
                        },
                        events = batch,
                    });
                    using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json"),
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    // This blocks the calling thread for up to the 5-second timeout. A timeout
                    // throws and is caught below.
                    using var response = http.Send(request);
                    // Any status outside 2xx falls through and keeps the batch.
                    if (response.IsSuccessStatusCode) { return; }
                }
                catch { /* kept for the next send */ }
                // Put back ahead of any filed since, so the order holds.
                lock (gate) { queue.InsertRange(0, batch); }
            }
        }
    }
}
