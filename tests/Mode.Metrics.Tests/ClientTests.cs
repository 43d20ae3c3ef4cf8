/*
 * Tests drive ModeClient directly, with no UI framework, against the in-process IngestServer on a
 * free loopback port. One test files a session and checks that it arrives as a single batch with
 * its context, bearer key and event order. Another checks that a send made while nothing listens
 * keeps its events for the next send. The last two cover Create's argument checks and Scrub.
 * Desktop.Create sets the static ModeClient.Current, so each test that creates a client replaces
 * it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Mode.Metrics.Ingest;
using Mode.Metrics.Windows;
using Xunit;

namespace Mode.Metrics.Tests
{
    public class ClientTests
    {
        /// <summary>A loopback address with nothing listening on it yet.</summary>
        private static string FreePrefix()
        {
            // Port 0 lets the system pick an unused port; the probe is stopped so that
            // IngestServer's HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// The event names of a batch, in the order they were filed.
        /// </summary>
        private static string[] EventNames(Batch batch) =>
            batch.Body.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("event").GetString()!).ToArray();

        [Fact]
        public void SessionReachesEndpointAsOneBatch()
        {
            var prefix = FreePrefix();
            using var server = new IngestServer(prefix);
            var platform = new DesktopPlatform
            {
                Framework = "test", ScreenSize = () => (1280, 720), ViewportSize = () => (800, 600), Scale = () => 1.5,
            };
            var client = Desktop.Create("app-1", "key-1", new ModeOptions { Endpoint = new Uri(prefix) }, platform);
            Assert.Same(client, ModeClient.Current);
            var window = new object();

            client.Start(true);
            // The path ("Main", null), ("Grid", "form") becomes "Main > Grid#form", checked below.
            // The (string?) cast gives the array the tuple type that Path expects.
            client.Click(new ElementInfo { Type = "Button", Role = "button", Text = "Save", Path = new[] { ("Main", (string?)null), ("Grid", "form") } }, 10, 20, "mouse");
            client.WindowOpened(window, "Main", "Orders", "MainWindow", "App.MainWindow");
            // The window is found under the id "Main" only because WindowOpened registered it and
            // WindowClosed has not yet removed it; otherwise the screen event would have no window
            // member.
            client.Navigated(window, "Home", "App.HomePage");
            client.WindowClosed(window, "Main");
            client.SystemEvent(Names.SystemLock);
            // Quit sends synchronously, and the server records the batch before it answers, so
            // Batches can be read at once.
            client.Quit();

            // One batch only, because nothing sends before Quit; the timer's first tick comes 15
            // seconds after Start.
            var batch = Assert.Single(server.Batches);
            Assert.Equal("key-1", batch.Key);
            Assert.Equal("app-1", batch.Body.GetProperty("app").GetString());
            var context = batch.Body.GetProperty("context");
            Assert.Equal("test", context.GetProperty("framework").GetString());
            // GetRawText compares the serialized JSON text exactly, with no spaces.
            Assert.Equal("[1280,720]", context.GetProperty("screen").GetRawText());
            Assert.Equal("[800,600]", context.GetProperty("viewport").GetRawText());
            Assert.Equal(1.5, context.GetProperty("scale").GetDouble());
            Assert.Equal(new[] { "app_start", "click", "window_open", "screen", "window_close", "system_lock", "app_exit" }, EventNames(batch));

            var events = batch.Body.GetProperty("events").EnumerateArray().ToArray();
            var click = events[1];
            Assert.Equal("Main > Grid#form", click.GetProperty("path").GetString());
            Assert.Equal("Save", click.GetProperty("text").GetString());
            Assert.Equal(20, click.GetProperty("y").GetInt32());
            Assert.Equal("mouse", click.GetProperty("pointer").GetString());
            // Label was null, and File drops null fields, so the member is absent rather than
            // null.
            Assert.False(click.TryGetProperty("label", out _));
            Assert.Equal("Orders", events[2].GetProperty("title").GetString());
            Assert.Equal("Main", events[3].GetProperty("window").GetString());
            Assert.Equal("Home", events[3].GetProperty("name").GetString());
            Assert.Equal("Main", events[4].GetProperty("window").GetString());
        }

        [Fact]
        public void FailedSendKeepsEventsAndErrorIsSentAtOnce()
        {
            var prefix = FreePrefix();
            // The default platform sends screen and viewport (0, 0) and scale 1, which the
            // server's batch check accepts.
            var client = Desktop.Create("app-2", "key-2", new ModeOptions { Endpoint = new Uri(prefix) }, new DesktopPlatform());
            client.Start(true);
            // Nothing listens yet, so this send fails and keeps its events.
            client.DispatcherException(new InvalidOperationException("first"));

            using var server = new IngestServer(prefix);
            // The first send failed and put its events back at the front of the queue, so this
            // send carries app_start and both errors in one batch.
            client.DispatcherException(new ArgumentException("second"));
            var batch = Assert.Single(server.Batches);
            Assert.Equal(new[] { "app_start", "error", "error" }, EventNames(batch));
            // Index 1 is the first error, which shows that the requeued events kept their order.
            var error = batch.Body.GetProperty("events")[1];
            Assert.Equal("System.InvalidOperationException", error.GetProperty("type").GetString());
            Assert.Equal("first", error.GetProperty("message").GetString());

            client.Quit();
            // Only app_exit remains, because the accepted batch was cleared from the queue.
            Assert.Equal(new[] { "app_exit" }, EventNames(server.Batches[1]));
        }

        [Fact]
        public void CreateRefusesBadArguments()
        {
            var platform = new DesktopPlatform();
            // Create never sends, so port 1 is never contacted; every call below throws before a
            // client is made.
            var options = new ModeOptions { Endpoint = new Uri("http://127.0.0.1:1/") };
            Assert.Throws<ArgumentException>(() => Desktop.Create(" ", "key", options, platform));
            Assert.Throws<ArgumentException>(() => Desktop.Create("app", "", options, platform));
            // A ModeOptions with no endpoint leaves Endpoint null.
            Assert.Throws<ArgumentException>(() => Desktop.Create("app", "key", new ModeOptions(), platform));
            Assert.Throws<ArgumentException>(() => Desktop.Create("app", "key", new ModeOptions { Endpoint = new Uri("/batches", UriKind.Relative) }, platform));
            Assert.Throws<ArgumentException>(() => Desktop.Create("app", "key", new ModeOptions { Endpoint = new Uri("ftp://127.0.0.1/") }, platform));
        }

        [Fact]
        public void ScrubHidesPersonalData()
        {
            // The spaces around the text are trimmed after replacement.
            Assert.Equal("mail [email] now", Text.Scrub(" mail jo.doe@example.com now ", 100));
            // Digits separated by single spaces, dashes or dots form one run of 16 digits and
            // become a single [number].
            Assert.Equal("card [number] end", Text.Scrub("card 4111 1111-1111.1111 end", 100));
            // Three digits are fewer than the four needed, so they are kept.
            Assert.Equal("room 123", Text.Scrub("room 123", 100));
            Assert.Equal("abcd", Text.Scrub("abcdef", 4));
        }
    }
}
