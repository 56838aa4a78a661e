/*
 * Samples the connection on one loop, about every two seconds. Each tick reads the adapter's byte
 * counters, pings the gateway and the internet hosts in parallel, and updates the outage state. It
 * then publishes a "live" snapshot and folds the samples into ten-second raw buckets, which it
 * writes to the database when the bucket changes. A new minute triggers rollups, a settings reload
 * and the loss check, and a new hour triggers a purge. Speed tests and quick checks run on
 * background tasks and talk to the loop through the volatile flags and the lock-guarded pending
 * value; Run sets _db, _cfg and _ct before any Tick.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Uplink.Core;

/// <summary>
/// Measures the connection, once per <see cref="IntervalMs"/>: a ping to the modem and two to the
/// internet, the traffic the OS counted over the same interval, and whether the connection is up.
/// The service and the window's own recorder both run this; an in-app recorder stops while the
/// service is recording.
/// </summary>
public sealed class Recorder
{
    /// <summary>
    /// Target period of the loop; Run subtracts the time the tick's own work took, never waiting
    /// under 200 ms.
    /// </summary>
    public const int IntervalMs = 2000;
    /// <summary>
    /// A bucket key is now / 10, so now = 1005 falls in bucket 100, written with the timestamp
    /// 1000.
    /// </summary>
    public const int RawBucketSec = 10;

    readonly string _mode;
    Db _db = null!;
    Settings _cfg = new();
    CancellationToken _ct;
    /// <summary>
    /// Keys of the last bucket, minute and hour seen; zero means none yet, which Tick uses to skip
    /// the first flush and the first loss check.
    /// </summary>
    long _rawBucket, _minute, _hour;
    int _ticks;
    /// <summary>
    /// Running sum, max and count per column for the current raw bucket, indexed like Col.Names and
    /// reset by FlushRaw.
    /// </summary>
    readonly double[] _sum = new double[Col.Names.Length], _max = new double[Col.Names.Length];
    readonly int[] _n = new int[Col.Names.Length];

    NetworkInterface? _nic;
    IPAddress? _gateway;
    /// <summary>
    /// Read once per process: comma-separated addresses with blanks trimmed and empty entries
    /// dropped, falling back to two public resolvers when the variable is unset.
    /// </summary>
    private static readonly IPAddress[] InternetHosts = (Environment.GetEnvironmentVariable("UPLINK_PING_HOSTS") ?? "1.1.1.1,8.8.8.8")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(IPAddress.Parse).ToArray();
    /// <summary>
    /// Last counter readings, plus the bytes moved in the latest interval (zero when no valid delta
    /// was taken).
    /// </summary>
    long _rx, _tx, _movedDown, _movedUp;
    readonly Stopwatch _clock = new();
    bool _haveCounters;
    /// <summary>
    /// Combined down+up rate of the last 15 ticks (about 30 s), which Busy averages.
    /// </summary>
    readonly Queue<double> _recentRate = new();

    bool _online = true;
    /// <summary>
    /// Start of the current state and the first failed round of the current failure run; the outage
    /// is backdated to the latter.
    /// </summary>
    long _since, _failStart;
    long _outageId;
    /// <summary>
    /// Consecutive good and failed rounds, plus per-outage tallies that Cause weighs.
    /// </summary>
    int _okRun, _failRun, _failRounds, _failRouter, _failAdapter;
    double? _lastInet;

    /// <summary>
    /// Both flags are set and cleared across threads: the loop sets them and the background tasks
    /// clear them.
    /// </summary>
    volatile bool _testing;
    volatile bool _quickRunning;
    readonly object _quickGate = new();
    /// <summary>
    /// A quick-check result waiting to be taken by the next Accumulate; written from the task, so
    /// both sides hold _quickGate.
    /// </summary>
    double? _quickPending;
    double? _quickLast;
    long _quickNext, _quickNotBefore, _quickTs;
    int _quickSlow;

    /// <summary>
    /// Next auto test, earliest allowed test after a failure, and the timestamp of the last test
    /// request already handled.
    /// </summary>
    long _next, _notBefore, _lastRequest;
    int _postponed;
    long _selfUntil;

    public Recorder(string mode) => _mode = mode;

    /// <summary>Runs until <paramref name="ct"/> is cancelled.</summary>
    public void Run(CancellationToken ct)
    {
        _ct = ct;
        try
        {
            _db = new Db();
            _cfg = _db.LoadSettings();
            long now = Fmt.Now;
            // Closes outages left open by an earlier run, ending them at the last live snapshot's
            // time, or at now when there is none.
            _db.CloseStaleOutages(_db.GetState<Snapshot>("live")?.Ts ?? now);
            // Clears any test progress left in the shared state.
            _db.SetState("test_live", new TestLive { Ts = now });
            _since = now;
            _lastRequest = now - 5; // a request left over from before we started is not a reason to test
            _quickNext = now + 30; // and not a reason to piggy-back on whatever was already happening
            Log.Write($"Recorder started ({_mode}).");
            var sw = new Stopwatch();
            while (!ct.IsCancellationRequested)
            {
                sw.Restart();
                try { if (!Tick()) break; }
                catch (Exception ex) { Log.Write("Tick: " + ex); }
                // Time the work, not the sleep after it: what a loop that sleeps a fixed time
                // really does is stretch the interval by however long its work took.
                int wait = Math.Max(200, IntervalMs - (int)sw.ElapsedMilliseconds);
                // WaitOne returns true on cancellation, so shutdown does not wait out the
                // interval.
                if (ct.WaitHandle.WaitOne(wait)) break;
            }
        }
        catch (Exception ex) { Log.Write("Recorder stopped: " + ex); }
        finally
        {
            // Guarded with ?. in case new Db() threw before _db was assigned.
            _db?.Dispose();
        }
    }

    /// <returns>False in an in-app recorder that noticed the service taking over.</returns>
    bool Tick()
    {
        long now = Fmt.Now;
        int pid = Environment.ProcessId;

        // Only one recorder works at a time: an in-app recorder yields to a running service.
        if (_mode != "service" && _db.GetState<Snapshot>("live") is { } snap &&
            snap.Mode == "service" && snap.Pid != pid && now - snap.Ts < 8)
        {
            Log.Write("Service is recording; in-app recorder stopped.");
            return false;
        }
        // Rescans every 15 ticks (about 30 s), or at once when no adapter is known.
        if (_ticks % 15 == 0 || _nic is null) FindAdapter();
        _ticks++;

        var (down, up) = Traffic();

        double? routerMs = null, inetMs = null;
        // While a speed test runs no pings are sent, so outage tracking pauses and the ping
        // columns stay empty for those ticks.
        bool pinged = !_testing;
        if (pinged)
        {
            (routerMs, inetMs) = PingRound();
            TrackOutage(now, routerMs, inetMs);
        }

        _db.SetState("live", new Snapshot
        {
            Ts = now, Mode = _mode, Pid = pid, Machine = Environment.MachineName,
            Online = _online, Cause = _online ? "" : Cause(), Since = _since,
            RouterMs = routerMs, InternetMs = inetMs, Down = down, Up = up,
            Adapter = _nic?.Name ?? "", Gateway = _gateway?.ToString() ?? "",
            LinkMbps = _nic is { } n ? n.Speed / 1e6 : 0,
            QuickMbps = _cfg.QuickCheck && now - _quickTs < 300 ? _quickLast : null,
            QuickTs = _quickTs,
            Testing = _testing,
            NextTest = _cfg.AutoTest ? Math.Max(_next, _notBefore) : 0,
            Waiting = _postponed > 0,
        });

        long bucket = now / RawBucketSec;
        // Entering a new bucket writes the previous one; on the first tick _rawBucket is 0, so
        // nothing is written.
        if (_rawBucket != 0 && bucket != _rawBucket) FlushRaw();
        _rawBucket = bucket;

        // Our own transfers must not count as peaks of the link.
        if (_testing || _quickRunning) _selfUntil = now + 4;
        Accumulate(routerMs, inetMs, pinged, down, up, self: now <= _selfUntil);

        long min = now / 60;
        if (min != _minute)
        {
            bool first = _minute == 0;
            _minute = min;
            _db.Rollup(Db.Minute, 60, now);
            _db.Rollup(Db.Hour, 3600, now);
            _cfg = _db.LoadSettings();
            // Only a restart of the recorder makes first true; later minute changes all run the
            // loss check.
            if (!first) LossAlert(now); // skip the first pass: the counters it would judge are mid-fill
            long hour = now / 3600;
            // Purges once per hour change, including on the first minute pass.
            if (hour != _hour) { _hour = hour; _db.Purge(_cfg.RetentionDays); }
        }

        Schedule(now);
        Quick(now);
        return true;
    }

    // ---------------- adapter ----------------

    void FindAdapter()
    {
        NetworkInterface? pick = null;
        IPAddress? gateway = null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var gw = nic.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                if (gw is null) continue;
                pick = nic;
                gateway = gw.Address;
                break;
            }
        }
        catch (Exception ex) { Log.Write("Adapter: " + ex.Message); }

        // The reading is useless across a switch to another adapter (or away and back): say so.
        if (pick?.Id != _nic?.Id) _haveCounters = false;
        _nic = pick;
        _gateway = gateway;
    }

    (double Down, double Up) Traffic()
    {
        double down = 0, up = 0;
        _movedDown = _movedUp = 0;
        if (_nic is null) return (0, 0);
        try
        {
            var s = _nic.GetIPStatistics();
            long rx = s.BytesReceived, tx = s.BytesSent;
            double secs = _clock.Elapsed.TotalSeconds;
            _clock.Restart();
            // A counter that went down, or an interval outside 0.2–30 s, yields zero for this tick
            // but still sets the new baseline; 2,000,000 bytes received over 2 s gives 1,000,000
            // B/s down.
            if (_haveCounters && rx >= _rx && tx >= _tx && secs > 0.2 && secs < 30)
            {
                _movedDown = rx - _rx;
                _movedUp = tx - _tx;
                down = _movedDown / secs;
                up = _movedUp / secs;
            }
            _rx = rx;
            _tx = tx;
            _haveCounters = true;
        }
        catch { _nic = null; _haveCounters = false; }
        _recentRate.Enqueue(down + up);
        while (_recentRate.Count > 15) _recentRate.Dequeue();
        return (down, up);
    }

    static async Task<double?> PingOnce(IPAddress address)
    {
        try
        {
            using var ping = new Ping();
            var sw = Stopwatch.StartNew();
            // A 1000 ms timeout, so the round is bounded by about a second.
            var reply = await ping.SendPingAsync(address, 1000);
            double timed = sw.Elapsed.TotalMilliseconds;
            if (reply.Status != IPStatus.Success) return null;
            // Trust the one we time ourselves, but keep it within a millisecond of what the reply measured.
            return Math.Clamp(timed, reply.RoundtripTime, reply.RoundtripTime + 1);
        }
        catch { return null; }
    }

    (double? Router, double? Internet) PingRound()
    {
        // Router and the two hosts in flight together: a round costs one RTT, not three in a row.
        var router = _gateway is { } gw ? PingOnce(gw) : Task.FromResult<double?>(null);
        var tasks = InternetHosts.Select(PingOnce).ToArray();
        // PingOnce catches its own exceptions, so this wait does not throw for a failed ping.
        Task.WaitAll([router, .. tasks]);
        // Lowest of the replies that arrived: the internet is down only if every host times out.
        var answered = tasks.Select(t => t.Result).Where(r => r.HasValue).Select(r => r!.Value).ToList();
        return (router.Result, answered.Count > 0 ? answered.Min() : null);
    }

    // ---------------- outages ----------------

    string Cause()
    {
        // Majority rule, with the adapter checked before the router: 10 failed rounds with 5 of
        // them adapter-less gives "adapter"; with 4 adapter-less and 6 router failures it gives
        // "router". Zero rounds counts as one.
        int rounds = Math.Max(1, _failRounds);
        if (_failAdapter * 2 >= rounds) return "adapter";
        if (_failRouter * 2 >= rounds) return "router";
        return "isp";
    }

    void TrackOutage(long now, double? routerMs, double? inetMs)
    {
        if (inetMs.HasValue) { _okRun++; _failRun = 0; }
        else
        {
            _okRun = 0;
            // Only the first failure of a run while online resets the tallies, so brief recoveries
            // during an outage keep adding to the same counts.
            if (_failRun++ == 0 && _online) { _failStart = now; _failRounds = _failRouter = _failAdapter = 0; }
            _failRounds++;
            if (_nic is null) _failAdapter++;
            else if (routerMs is null) _failRouter++;
        }

        // Three failed rounds in a row (about 6 s) declare the outage, backdated to the first
        // failure.
        if (_online && _failRun >= 3)
        {
            _online = false;
            _since = _failStart;
            _outageId = _db.OpenOutage(_failStart, Cause());
            Log.Write("Internet lost.");
        }
        else if (!_online && _okRun >= 2)
        {
            // Two good rounds end it; the end is put one interval back, at the first round that
            // answered.
            long end = now - 2;
            string cause = Cause();
            _db.UpdateOutage(_outageId, end, cause);
            long len = end - _since;
            Log.Write($"Internet back after {len}s ({cause}).");
            // Outages shorter than 20 s are logged but raise no alert.
            if (_cfg.AlertsEnabled && len >= 20)
                _db.AddAlert("restored", 1, "Internet is back",
                    $"It was down for {Fmt.Span(len)} from {Fmt.Local(_since):HH:mm}. {OutageRow.Describe(cause)}.");
            _online = true;
            _since = now;
        }
        else if (!_online)
        {
            // Refreshes the stored cause every 15 failed rounds (about 30 s) while the line stays
            // down.
            if (_failRounds % 15 == 0) _db.UpdateOutage(_outageId, null, Cause()); // rolling verdict mid-outage
            // Raised only after 30 s down; the 3600 cooldown is passed to AddAlert for it to limit
            // repeats.
            if (_cfg.AlertsEnabled && now - _since >= 30)
                _db.AddAlert("down", 2, "Internet connection lost",
                    $"No response since {Fmt.Local(_since):HH:mm:ss}. {OutageRow.Describe(Cause())}.", cooldown: 3600);
        }
    }

    void LossAlert(long now)
    {
        if (!_cfg.AlertsEnabled || !_online) return;
        // Averages column 6, the internet-loss percentage, over the raw rows of the last 600 s (60
        // buckets); at least 48 must have been seen before a verdict.
        var (loss, seen) = _db.Avg(Db.Raw, 6, now - 600);
        if (seen >= 48 && loss >= _cfg.LossAlertPct)
            _db.AddAlert("loss", 1, "Unstable internet connection",
                $"{loss:0.#}% of test packets were lost over the last 10 minutes.", cooldown: 3600);
    }

    // ---------------- raw buckets ----------------

    void Accumulate(double? routerMs, double? inetMs, bool pinged, double down, double up, bool self)
    {
        var v = new double?[Col.Names.Length];
        if (pinged)
        {
            // The same value goes into paired columns, so FlushRaw can reduce each of them its own
            // way.
            v[0] = v[1] = routerMs;
            v[3] = v[4] = inetMs;
            // Loss is stored as 100 or 0 per round, so a bucket's average is a percentage: 2
            // failures in 5 rounds give 40. Without a gateway the router-loss column stays empty.
            if (_gateway is not null) v[2] = routerMs is null ? 100 : 0;
            v[6] = inetMs is null ? 100 : 0;
            // Jitter is the change from the previous internet RTT; a failed ping sets _lastInet to
            // null, so the next reply yields no jitter.
            if (inetMs is not null && _lastInet is not null) v[5] = Math.Abs(inetMs.Value - _lastInet.Value);
            _lastInet = inetMs;
        }
        v[7] = v[9] = down;
        v[8] = v[10] = up;
        // Our own transfers are worth keeping for the volumes, but must not pass for the link.
        if (!self)
        {
            v[15] = down;
            v[16] = up;
        }
        v[11] = _online ? 1 : 0;
        v[12] = _movedDown;
        v[13] = _movedUp;
        // Takes the pending quick result exactly once, whichever bucket is open at that moment.
        lock (_quickGate) { v[14] = _quickPending; _quickPending = null; }

        for (int i = 0; i < v.Length; i++)
        {
            // Null values are skipped, so averages divide only by the samples that were present.
            if (v[i] is not { } x) continue;
            _sum[i] += x;
            _max[i] = _n[i] == 0 ? x : Math.Max(_max[i], x);
            _n[i]++;
        }
    }

    void FlushRaw()
    {
        var v = new double?[_sum.Length];
        for (int i = 0; i < v.Length; i++)
        {
            // A column with no samples is stored as null, not as zero.
            v[i] = _n[i] == 0 ? null : Col.IsMax(i) ? _max[i] : Col.IsSum(i) ? _sum[i] : _sum[i] / _n[i];
            _sum[i] = 0;
            _max[i] = 0;
            _n[i] = 0;
        }
        // The row is stamped with the bucket's start time.
        _db.InsertRaw(_rawBucket * RawBucketSec, v);
    }

    // ---------------- quick checks ----------------

    void Quick(long now)
    {
        if (!_cfg.QuickCheck || _testing || _quickRunning || !_online || now < _quickNext || now < _quickNotBefore) return;
        _quickNext = now + 60;
        // Opens the self window before the check starts, so its first ticks are excluded too.
        _selfUntil = now + 6;
        _quickRunning = true;
        // Busy is judged from the traffic before the check adds its own.
        bool busy = Busy();
        _ = Task.Run(async () =>
        {
            try
            {
                var (mbps, retryAfter) = await SpeedTest.QuickAsync(_ct);
                if (retryAfter > 0)
                {
                    // The server's retry delay, in seconds, pauses further quick checks.
                    _quickNotBefore = Fmt.Now + retryAfter;
                    Log.Write($"Quick checks paused for {retryAfter / 60} minutes: the test server is limiting this connection.");
                }
                else if (mbps is { } v && !_testing)
                {
                    lock (_quickGate) _quickPending = v;
                    _quickLast = v;
                    _quickTs = Fmt.Now;
                    QuickAlert(v, busy);
                }
            }
            catch (Exception ex) { Log.Write("Quick check: " + ex.Message); }
            // Cleared after the catch, so a failed check does not block later ones.
            _quickRunning = false;
        });
    }

    void QuickAlert(double mbps, bool busy)
    {
        // A quick check taken while something else was using the line says nothing about it.
        if (_cfg.PlanDown <= 0 || busy) return;
        // With PlanDown 100 and SlowPct 50 the floor is 50 Mbps; 40 counts as slow, and 60 resets
        // the streak.
        if (mbps >= _cfg.PlanDown * _cfg.SlowPct / 100.0) { _quickSlow = 0; return; }
        // Fires only on exactly the fifth slow check in a row, so a long slow streak alerts once
        // until a good check resets it.
        if (++_quickSlow == 5 && _cfg.AlertsEnabled)
            _db.AddAlert("quickslow", 1, "Internet is running slow",
                $"The last five quick checks stayed under {Fmt.Mbps(_cfg.PlanDown * _cfg.SlowPct / 100.0)}; the latest was {Fmt.Mbps(mbps)}.",
                cooldown: 3600);
    }

    bool Busy()
    {
        // Needs at least five ticks (about 10 s) of history before judging.
        if (_recentRate.Count < 5) return false;
        double recent = Fmt.ToMbps(_recentRate.Average());
        double plan = _db.LastTest(true)?.Down ?? 0;
        // Busy means the recent rate tops 15% of the last test's download, but never less than 2
        // Mbps: a 200 Mbps test gives a 30 Mbps threshold.
        return recent > Math.Max(2, plan * 0.15);
    }

    // ---------------- scheduling ----------------

    void Schedule(long now)
    {
        if (_testing) return;

        if (_db.GetState<TestRequest>("test_request") is { } req && req.Ts > _lastRequest)
        {
            _lastRequest = req.Ts;
            // Each request is handled once, but only acts if it is under two minutes old.
            if (now - req.Ts < 120) { StartTest("manual", false); return; } // a two-minute-old button press is not a command
        }
        if (!_cfg.AutoTest) { _next = 0; return; }

        // Never more often than every 15 minutes.
        int every = Math.Max(15, _cfg.TestIntervalMinutes) * 60;
        // The first schedule is at least a minute after start, otherwise one interval after the
        // last stored test.
        if (_next == 0) _next = Math.Max(now + 60, (_db.LastTest()?.Ts ?? 0) + every);
        if (_next > now + every) _next = now + every; // the interval may have been shortened

        if (now < _next || now < _notBefore) return;
        // While offline, retries in five minutes.
        if (!_online) { _next = now + 300; return; } // a speed test needs a line to measure

        bool busy = Busy();
        // Up to five postponements of two minutes each; after that it tests anyway and records
        // that the line was busy.
        if (busy && _cfg.WaitWhenBusy && _postponed < 5) { _postponed++; _next = now + 120; return; }
        _postponed = 0;
        _next = now + every;
        StartTest("auto", busy);
    }

    void StartTest(string kind, bool busy)
    {
        _testing = true;
        _ = Task.Run(async () =>
        {
            long started = Fmt.Now;
            TestResult result = new();
            try
            {
                var throttle = Stopwatch.StartNew();
                result = await SpeedTest.RunAsync((phase, mbps, progress) =>
                {
                    // Ping updates pass every time; other phases are limited to one update per 300
                    // ms.
                    if (phase != "ping" && throttle.ElapsedMilliseconds < 300) return; // ~3/s is plenty to animate
                    throttle.Restart();
                    _db.SetState("test_live", new TestLive { Ts = Fmt.Now, Phase = phase, Mbps = mbps, Progress = progress });
                }, _ct);
            }
            catch (Exception ex) { result.Error = ex.Message; }
            try
            {
                // On shutdown the test is cancelled, not failed, so it is not recorded.
                if (!_ct.IsCancellationRequested)
                {
                    _db.AddTest(started, kind, result, busy);
                    Log.Write(result.Ok ? $"Speed test ({kind}): {result.Down:0.0} down, {result.Up:0.0} up, {result.Ping:0.0} ms."
                        : "Speed test (" + kind + ") failed: " + result.Error);
                    if (result.Ok && kind == "auto") SlowAlert(result);
                    // A failed test blocks the next one for at least 15 minutes, or for longer if
                    // the server asked for it.
                    if (!result.Ok) _notBefore = Fmt.Now + Math.Max(900, result.RetryAfter);
                }
                // Written even on shutdown, so readers do not see a test still in progress.
                _db.SetState("test_live", new TestLive { Ts = Fmt.Now }); // eager stop
            }
            catch (Exception ex) { Log.Write("Test: " + ex.Message); }
            // Cleared last, so Schedule cannot start another test while this one is still being
            // recorded.
            _testing = false;
        });
    }

    void SlowAlert(TestResult latest)
    {
        if (!_cfg.AlertsEnabled || _cfg.PlanDown <= 0) return;
        double floor = _cfg.PlanDown * _cfg.SlowPct / 100.0;
        var tests = _db.LastTests(2);
        // LastTests(2) is read after AddTest stored the latest one; it alerts only when the latest
        // and both stored tests are under the floor.
        if (latest.Down >= floor || tests.Count < 2 || tests.Any(t => t.Down >= floor)) return;
        _db.AddAlert("slow", 1, "Internet slower than your plan",
            $"The last two tests measured {Fmt.Mbps(tests[1].Down)} and {Fmt.Mbps(tests[0].Down)} download, against a plan of {Fmt.Mbps(_cfg.PlanDown)}.",
            cooldown: 21600);
    }
}
