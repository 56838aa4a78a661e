using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Uplink.Core;

/// <summary>
/// Speed test against Cloudflare's public test endpoints — no account or signup.
/// https://speed.cloudflare.com
/// </summary>
public static class SpeedTest
{
    // Cloudflare's public test host.
    private static string Host => Environment.GetEnvironmentVariable("UPLINK_SPEED_SERVER") ?? "https://speed.cloudflare.com";
    // A single stream tops out around tcp window / round trip, so several streams
    // run at once to fill a fast line.
    private const int DownStreams = 8;     // download streams in parallel
    private const int UpStreams = 6;       // upload streams in parallel
    private const double DownSec = 5.5;    // seconds per download run
    private const double UpSec = 4.5;      // seconds per upload run
    private const double WarmSec = 1.5;    // opening seconds left out while TCP ramps up

    /// <summary>
    /// How much the quick test downloads.
    /// </summary>
    public const int QuickBytes = 5_000_000;

    /// <summary>
    /// Any non-success status throws. A 429 becomes RateLimited carrying the Retry-After delta in
    /// seconds, or 0 when that header is missing or is given as a date rather than a delay.
    /// </summary>
    private static void Check(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        // 429 is Cloudflare refusing too many tests from this connection.
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new RateLimited((int)(resp.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0));
        throw new Exception($"The test server answered {(int)resp.StatusCode}.");
    }

    /// <summary>
    /// RunAsync catches this type to turn a refusal into a wait time and a readable message. Other
    /// failures carry only a text.
    /// </summary>
    private sealed class RateLimited : Exception
    {
        private readonly int wait;
        public RateLimited(int seconds) : base(
            "Refused by the test server: too many tests from this connection.")
        { wait = seconds; }
        public int Seconds => wait;
    }

    /// <summary>
    /// A shared client, so repeated quick tests can reuse a pooled connection. With decompression
    /// off, the bytes counted are the bytes that crossed the wire.
    /// </summary>
    private static readonly HttpClient QuickHttp = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(3),
    })
    {
        // There is no client timeout. Each call is bounded by its own token instead, which
        // QuickAsync cuts off at 8 s.
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestVersion = HttpVersion.Version11,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
    };

    /// <summary>
    /// A quick download, timed once the response headers are in.
    ///
    /// Returns the rate in Mbit/s from the transfer alone, or null on any failure,
    /// and the seconds to wait when the server refused the test.
    /// </summary>
    public static async Task<(double? down, int retryAfter)> QuickAsync(CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 8 s cutoff is swallowed by the first catch below, so a slow line still gets a rate
        // from whatever arrived before it. Only cancellation by the caller propagates.
        stop.CancelAfter(TimeSpan.FromSeconds(8));
        long bytes = 0;
        var clock = new Stopwatch();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                Host + "/__down?bytes=" + QuickBytes);
            req.Headers.UserAgent.ParseAdd("Uplink/1.0");
            // ResponseHeadersRead leaves the body on the socket, so the clock starts
            // after the request round trip and measures the transfer itself.
            using var resp = await QuickHttp.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, stop.Token);
            // A refusal always asks for at least 600 s, even when Retry-After is shorter or
            // absent.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                return (null, Math.Max(600, (int)(resp.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0)));
            if (!resp.IsSuccessStatusCode) return (null, 0);
            await using var body = await resp.Content.ReadAsStreamAsync(stop.Token);
            var buf = new byte[128 * 1024];
            // The clock starts only once the body stream is open, so connection setup and the
            // request round trip are excluded.
            clock.Start();
            int n;
            while ((n = await body.ReadAsync(buf, stop.Token)) > 0)
                bytes += n;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (Exception e) when (e is not OperationCanceledException) { return (null, 0); }
        var seconds = clock.Elapsed.TotalSeconds;
        // Under 100 kB is too little to time. For example, 5,000,000 bytes in 2 s gives 5e6 * 8 /
        // 1e6 / 2 = 20 Mbit/s.
        return bytes >= 100_000 && seconds > 0 ? (bytes * 8.0 / 1e6 / seconds, 0) : (null, 0);
    }

    /// <summary>
    /// Runs the test and reports progress. progress(phase, mbps, 0..1).
    /// </summary>
    public static async Task<TestResult> RunAsync(
        Action<string, double, double> progress, CancellationToken ct)
    {
        var result = new TestResult();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(75)); // a stalled test fails, it doesn't hang
        // HTTP/1.1 carries one request per connection at a time, so the 8 download and 6 upload
        // streams each need their own TCP connection. The connection cap leaves room for them.
        using var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 32,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // There is no client timeout. The 75 s limit token bounds every request instead.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Uplink/1.0");
        try
        {
            progress("ping", 0, 0);
            await Latency(http, result, limit.Token);

            var (down, downBytes) = await Measure(DownStreams, DownSec,
                (c, token) => Download(http, c, token),
                (mbps, p) => progress("download", mbps, 0.05 + p * 0.5), limit.Token);
            result.Down = down;
            result.Bytes += downBytes;

            var (up, upBytes) = await Measure(UpStreams, UpSec,
                (c, token) => Upload(http, c, token),
                (mbps, p) => progress("upload", mbps, 0.55 + p * 0.45), limit.Token);
            result.Up = up;
            result.Bytes += upBytes;
            // Ok is set only when both phases finish. A failure during upload leaves Down and its
            // bytes filled in, but Ok stays false.
            result.Ok = true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { result.Error = "The test took too long and was stopped."; }
        catch (RateLimited rl)
        {
            // The next test goes after at least 15 minutes.
            result.RetryAfter = Math.Max(rl.Seconds, 900);
            // The message uses the server's own delay, floored to whole minutes with a minimum of
            // 1 (300 s gives 5), while RetryAfter is never below 900.
            result.Error = rl.Seconds > 0
                ? $"{rl.Message} Clears in about {Math.Max(1, rl.Seconds / 60)} minutes."
                : rl.Message;
        }
        catch (Exception e)
        { result.Error = e is HttpRequestException ? "Could not reach the test server: " + e.Message : e.Message; }
        return result;
    }

    /// <summary>
    /// Fills Server, Asn and Ip from the headers of an empty download, then Ping and Jitter in
    /// milliseconds.
    /// </summary>
    private static async Task Latency(HttpClient http, TestResult result, CancellationToken ct)
    {
        // Identify the Cloudflare PoP answering us, and our own public address.
        using (var resp = await http.GetAsync(Host + "/__down?bytes=0", ct))
        {
            string Header(string name) =>
                resp.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() ?? "" : "";

            // Checked before any header is read, so a refusal throws RateLimited before anything
            // is recorded.
            Check(resp);
            // Empty parts are dropped. Colo "XYZ" with city "Town" gives "Cloudflare XYZ (Town)";
            // with neither header present it is just "Cloudflare".
            result.Server = string.Join(" ", new[] { "Cloudflare",
                Header("colo"), Header("city") is { Length: > 0 } c ? $"({c})" : "" }.Where(s => s != ""));
            result.Asn = Header("asn") is { Length: > 0 } a ? "AS" + a : "";
            result.Ip = Header("cf-meta-ip");
        }

        // Ping: round trip to the test host. Prefer a real ICMP ping;
        // fall back to timing a bare HTTP request minus server think time.
        var times = new List<double>();
        try
        {
            var host = new Uri(Host).Host;
            // IPv4 only. If no address comes back, First throws and the catch below moves on to
            // HTTP timing.
            var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
            var address = addrs.First();
            using var pinger = new Ping();
            for (int i = 0; i < 12; i++)
            {
                var sw = Stopwatch.StartNew();
                // The ping itself does not take the token. Cancellation is noticed at the delay
                // after each try.
                var reply = await pinger.SendPingAsync(address, 1000);
                var rtt = sw.Elapsed.TotalMilliseconds;
                if (reply.Status == IPStatus.Success)
                    times.Add(Math.Clamp(rtt, reply.RoundtripTime, reply.RoundtripTime + 1));
                await Task.Delay(60, ct);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { }

        // Fewer than 4 answers out of 12 counts as ICMP being unusable, and the partial samples
        // are discarded.
        if (times.Count < 4)
        {
            // ICMP blocked: time the HTTP request, subtract server processing time.
            times.Clear();
            for (int i = 0; i < 10; i++)
            {
                var sw = Stopwatch.StartNew();
                using (var resp = await http.GetAsync(Host + "/__down?bytes=0", ct))
                {
                    var total = sw.Elapsed.TotalMilliseconds;
                    // All cfSpeed* durations are summed. They are parsed as invariant culture so
                    // the '.' decimal reads the same under any locale.
                    var server = resp.Headers.TryGetValues("Server-Timing", out var v)
                        ? Regex.Matches(string.Join(",", v), @"cfSpeed\w+;dur=([\d.]+)")
                              .Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                        : 0;
                    // The 0.5 ms floor keeps a sample positive when the reported server time
                    // exceeds the measured total.
                    times.Add(Math.Max(0.5, total - server));
                }
            }
        }

        // Jitter is the mean absolute change between consecutive samples: 10, 12, 11 gives (2 + 1)
        // / 2 = 1.5. A single sample gives 0.
        result.Jitter = times.Zip(times.Skip(1), (a, b) => Math.Abs(b - a)).DefaultIfEmpty().Average();
        times.Sort();
        // Both paths leave at least one sample here. With an even count this takes the upper
        // middle; 10 samples picks index 5.
        result.Ping = times[times.Count / 2]; // median
    }

    /// <summary>
    /// Runs N parallel streams for a fixed duration, returns (Mbit/s, bytes).
    /// The warm-up part is not counted, so the number reflects sustained speed.
    /// </summary>
    private static async Task<(double mbps, long bytes)> Measure(
        int streams, double seconds, Func<Counter, CancellationToken, Task> worker,
        Action<double, double> progress, CancellationToken ct)
    {
        // One counter is shared by all streams and updated only through Interlocked, so the total
        // is read without locks.
        var counter = new Counter();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = Enumerable.Range(0, streams).Select(_ => Task.Run(async () =>
        {
            // Cancelling stop ends a stream quietly. Any other failure ends just that stream while
            // the others keep running.
            try { await worker(counter, stop.Token); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            { counter.Error ??= e; } // keep the first failure to report it
        })).ToArray();

        var sw = Stopwatch.StartNew();
        long warmBytes = 0, prev = 0;
        double warmAt = -1, prevT = 0, shown = 0;

        // Ends at the set duration, or earlier once every stream has finished, for example when
        // all of them failed.
        while (sw.Elapsed.TotalSeconds < seconds && !tasks.All(t => t.IsCompleted))
        {
            // The outer token is used here, so the overall limit or the caller can abort between
            // samples.
            await Task.Delay(200, ct);
            var t = sw.Elapsed.TotalSeconds;
            var b = Interlocked.Read(ref counter.Bytes);
            // The first sample at or after WarmSec becomes the baseline. Bytes before it stay out
            // of the rate.
            if (warmAt < 0 && t >= WarmSec) { warmAt = t; warmBytes = b; }
            // The rate over the last interval. The 0.05 s floor avoids dividing by a near-zero
            // gap.
            var now = (b - prev) * 8.0 / 1e6 / Math.Max(0.05, t - prevT);
            // Exponential smoothing: shown 100 and now 200 gives 100 * 0.6 + 200 * 0.4 = 140.
            shown = shown == 0 ? now : shown * 0.6 + now * 0.4; // smooth the display
            prev = b; prevT = t;
            progress(shown, Math.Min(1, t / seconds));
        }

        var end = sw.Elapsed.TotalSeconds;
        var total = Interlocked.Read(ref counter.Bytes);
        // The total is read before cancelling, so bytes still arriving while streams wind down are
        // not counted against the measured time.
        stop.Cancel();
        await Task.WhenAll(tasks);
        ct.ThrowIfCancellationRequested();
        // Needs at least 1 s after the baseline and some bytes within it. Otherwise the first
        // stream error, if any, is reported.
        if (warmAt < 0 || end - warmAt < 1 || total == warmBytes)
            throw counter.Error ?? new Exception("The test server stopped responding.");
        // For example, 250 MB after the baseline over a 4 s window gives 250e6 * 8 / 1e6 / 4 = 500
        // Mbit/s. The returned byte count includes the warm-up.
        return ((total - warmBytes) * 8.0 / 1e6 / (end - warmAt), total);
    }

    private static async Task Download(HttpClient http, Counter counter, CancellationToken ct)
    {
        var buffer = new byte[128 * 1024];
        // Request 50 MB at a time until stopped.
        while (!ct.IsCancellationRequested)
        {
            // ResponseHeadersRead streams the body, so bytes are counted as they arrive instead of
            // after a full 50 MB is buffered.
            using var resp = await http.GetAsync(Host + "/__down?bytes=50000000",
                HttpCompletionOption.ResponseHeadersRead, ct);
            Check(resp);
            await using var body = await resp.Content.ReadAsStreamAsync(ct);
            int n;
            while ((n = await body.ReadAsync(buffer, ct)) > 0)
                Interlocked.Add(ref counter.Bytes, n);
        }
    }

    private static async Task Upload(HttpClient http, Counter counter, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Bytes are counted as each 10 MB body is written to the request stream, not when the
            // server acknowledges them.
            using var content = new CountingContent(10_000_000, counter);
            using var resp = await http.PostAsync(Host + "/__up", content, ct);
            Check(resp);
        }
    }

    private sealed class Counter { public long Bytes; public Exception? Error; }

    /// <summary>Upload body that counts bytes as they are handed to the socket.</summary>
    private sealed class CountingContent : HttpContent
    {
        /// <summary>
        /// One random 64 KB chunk is reused by every upload. Random bytes don't compress.
        /// </summary>
        private static readonly byte[] Chunk = MakeChunk();
        private static byte[] MakeChunk() { var c = new byte[64 * 1024]; Random.Shared.NextBytes(c); return c; }
        private readonly long size; private readonly Counter counter;

        public CountingContent(long size, Counter counter)
        { this.size = size; this.counter = counter; }

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken ct)
        {
            var left = size;
            while (left > 0)
            {
                var n = (int)Math.Min(left, Chunk.Length);
                await stream.WriteAsync(Chunk.AsMemory(0, n), ct);
                Interlocked.Add(ref counter.Bytes, n);
                left -= n;
            }
        }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);
        /// <summary>
        /// A known length lets the request send Content-Length rather than chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = size; return true; }
    }
}
