// Stands in for the metrics service's endpoint: listens on a prefix, checks each posted batch and
// keeps the ones it accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Mode.Metrics.Ingest
{
    /// <summary>A batch the stand-in accepted, with the bearer key it came with.</summary>
    public sealed record Batch(string Key, JsonElement Body);

    public sealed class IngestServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly List<Batch> batches = new();

        public IngestServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"listening on {prefix}");
            _ = Task.Run(Listen);
        }

        public IReadOnlyList<Batch> Batches
        {
            get { lock (batches) { return batches.ToArray(); } }
        }

        public void Dispose() => listener.Close();

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                using (context.Response) { context.Response.StatusCode = Handle(context.Request); }
            }
        }

        private int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST") { return 405; }
            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length) { return 401; }

            JsonElement body;
            try
            {
                using var reader = new StreamReader(request.InputStream);
                body = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
                if (!IsBatch(body)) { return 400; }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                return 400;
            }

            lock (batches) { batches.Add(new Batch(auth.Substring("Bearer ".Length), body)); }
            var app = body.GetProperty("app").GetString();
            var session = body.GetProperty("session").GetString();
            foreach (var e in body.GetProperty("events").EnumerateArray())
            {
                Console.WriteLine($"{app} {session} {e.GetProperty("event").GetString()}");
            }
            return 202;
        }

        /// <summary>Whether the body is a batch; a missing or mistyped member throws.</summary>
        private static bool IsBatch(JsonElement body)
        {
            var context = body.GetProperty("context");
            var sizes = new[] { context.GetProperty("screen"), context.GetProperty("viewport") };
            return body.GetProperty("app").GetString() is { Length: > 0 }
                && Guid.TryParse(body.GetProperty("session").GetString(), out _)
                && context.GetProperty("framework").GetString() != null
                && sizes.All(s => s.GetArrayLength() == 2 && s.EnumerateArray().All(n => n.TryGetInt32(out _)))
                && context.GetProperty("scale").GetDouble() > 0
                && body.GetProperty("events").EnumerateArray().All(e =>
                    e.GetProperty("event").GetString() is { Length: > 0 } && e.GetProperty("time").TryGetDateTime(out _));
        }
    }
}
