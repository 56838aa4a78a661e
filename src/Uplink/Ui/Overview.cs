/*
 * Builds the Overview page once and refreshes it from each LiveData passed to Update. Each call
 * sets the connection banner from the snapshot, the test card from whether a test is running, the
 * four latest-test tiles and the three 30-minute charts. The bottom tiles for today and the last
 * 24 hours are reloaded from App.Data at most every 30 seconds, and Shown clears that timer so
 * returning to the page reloads them at once. A click on the test button stores a test request
 * with its time, and the card keeps its "starting" text until a test shows as running or eight
 * seconds pass.
 */
using System.Windows.Controls;
using System.Windows.Shapes;
using Uplink.Core;

namespace Uplink.Ui;

/// <summary>
/// The start page: is the internet up, how fast is it right now, and how it has
/// been doing. A status banner sits at the top.
/// Built once and shown again; Update refreshes it without rebuilding.
/// </summary>
public sealed class OverviewPage : PageBase
{
    readonly Ellipse _dot;
    readonly TextBlock _state, _stateSub;
    readonly Button _test;
    readonly TextBlock _testText;
    readonly Meter _testMeter;
    readonly Stat _down, _up, _ping, _jitter;
    readonly LineChart _traffic, _latency, _quick;
    readonly TextBlock _quickTitle;
    readonly Stat _avg, _uptime, _outages, _data;

    /// <summary>
    /// Zero forces the next Update to reload the bottom tiles, because any current time minus zero
    /// is past the 30 second limit.
    /// </summary>
    long _statsAt;                    // when the small numbers last reloaded
    /// <summary>
    /// For eight seconds after a click the idle branch of Update is skipped, so the button stays
    /// disabled and "Starting the test…" is not overwritten before the test begins.
    /// </summary>
    long _requested;                  // when this window last asked for a test

    public override string Title => "Overview";

    public OverviewPage()
    {
        _dot = Kit.Dot(Kit.Grey, 14);
        _state = Kit.T("Starting…", 22, bold: true);
        _stateSub = Kit.T("", 12.5, Kit.Dim, wrap: true);

        _test = new Button { Content = "Test speed now", MinWidth = 150,
                             HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _test.Click += OnTestClick;
        _testText = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _testMeter = new Meter(6) { Margin = new(0, 10, 0, 0) };

        (_down, _up, _ping, _jitter) = (new Stat("Download"), new Stat("Upload"), new Stat("Ping"), new Stat("Jitter"));
        _traffic = new LineChart { Format = Fmt.MbpsAxis };
        _latency = new LineChart { Format = v => Fmt.Ms(v) };

        _quick = new LineChart { Height = 150, Format = Fmt.MbpsAxis, Markers = true, GapSec = 150 };
        _quickTitle = Kit.Caption("Quick check");

        (_avg, _uptime, _outages, _data) = (new Stat("Average download today"), new Stat("Uptime, last 24 hours"),
                                            new Stat("Outages, last 24 hours"), new Stat("Data used today"));

        var banner = new DockPanel();
        _dot.Margin = new(2, 9, 14, 0);
        _dot.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        DockPanel.SetDock(_dot, System.Windows.Controls.Dock.Left);
        banner.Children.Add(_dot);
        banner.Children.Add(Kit.Stack(4, _state, _stateSub));

        Content = Kit.Stack(14,
            Kit.Row(14, new[] { 1.4, 1 }, Kit.Card(banner), Kit.Card(Kit.Stack(10, _test, _testText, _testMeter))),
            Kit.Tiles(_down, _up, _ping, _jitter),
            Kit.Card(Kit.Stack(0, _quickTitle, _quick)),
            Kit.Titled("Traffic on this PC · last 30 minutes", _traffic),
            Kit.Titled("Response time · last 30 minutes", _latency),
            Kit.Tiles(_avg, _uptime, _outages, _data));
    }

    public override void Shown() => _statsAt = 0;       // refresh the numbers on return

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        // A missing snapshot and a stopped recording both show the grey starting state, so the
        // online and offline branches below can read snap without a null check.
        if (snap is null || !d.Recording)
        {
            _dot.Fill = Kit.Grey;
            _state.Text = "Starting…";
            _stateSub.Text = "Waiting for the first readings.";
        }
        else if (snap.Online)
        {
            _dot.Fill = Kit.Good;
            _state.Text = "Online";
            // The link speed is added only when it is above zero and the router only when Gateway
            // is not empty; otherwise those parts drop out entirely.
            _stateSub.Text = "No interruptions in the last " + Fmt.Span(d.Now - snap.Since)
                + "  ·  " + snap.Adapter + (snap.LinkMbps > 0 ? " at " + Fmt.Num(snap.LinkMbps) + " Mbps link" : "")
                + (snap.Gateway != "" ? "  ·  router " + snap.Gateway : "");
        }
        else
        {
            _dot.Fill = Kit.Bad;
            _state.Text = "Offline";
            _stateSub.Text = $"No internet for {Fmt.Span(d.Now - snap.Since)}. {OutageRow.Describe(snap.Cause)}.";
        }

        if (d.Testing)
        {
            var t = d.Test!;
            _test.IsEnabled = false;
            _testText.Text = t.Phase switch
            {
                "download" => "Testing download  ·  " + Fmt.Mbps(t.Mbps),
                "upload" => "Testing upload  ·  " + Fmt.Mbps(t.Mbps),
                _ => "Measuring response time…",
            };
            _testMeter.Visibility = System.Windows.Visibility.Visible;
            _testMeter.Set(t.Progress * 100);
        }
        else if (d.Now - _requested >= 8)
        {
            // The button is offered only while recording and online; a null snapshot fails the
            // property pattern and leaves it disabled.
            _test.IsEnabled = d.Recording && snap is { Online: true };
            _testMeter.Visibility = System.Windows.Visibility.Collapsed;
            // NextTest of zero means automatic tests are off; Waiting takes precedence over
            // showing the scheduled time.
            var next = snap is null ? "" : snap.NextTest == 0 ? "Automatic tests are off."
                     : snap.Waiting ? "This PC is busy on the network, so the automatic test is waiting for a quiet moment."
                     : $"Next automatic test at {Fmt.Local(snap.NextTest):HH:mm}.";
            // A failed last attempt puts its error before the schedule text; a successful one
            // shows only the schedule.
            _testText.Text = d.LastAttempt is { Ok: false } a ? "The last test failed: " + a.Error + " " + next : next;
        }

        var cfg = d.Cfg;
        var last = d.LastTest;
        if (last is not null)
        {
            var when = "tested " + Fmt.Ago(d.Now - last.Ts);
            // With a plan the hint is a percentage, e.g. Down 85 against PlanDown 100 gives "85%
            // of your 100 Mbps plan"; with no plan set it falls back to how long ago the test ran.
            _down.Set(Fmt.Mbps(last.Down), cfg.PlanDown > 0 ? $"{last.Down / cfg.PlanDown * 100:0}% of your {Fmt.Num(cfg.PlanDown)} Mbps plan" : when,
                      Kit.VsPlan(last.Down, cfg.PlanDown));
            _up.Set(Fmt.Mbps(last.Up), cfg.PlanUp > 0 ? $"{last.Up / cfg.PlanUp * 100:0}% of your {Fmt.Num(cfg.PlanUp)} Mbps plan" : when,
                    Kit.VsPlan(last.Up, cfg.PlanUp));
            _ping.Set(Fmt.Ms(last.Ping), last.Server);
            _jitter.Set(Fmt.Ms(last.Jitter), when);
        }
        else
        {
            _down.Set("–", "no test yet");
            _up.Set("–");
            _ping.Set("–");
            _jitter.Set("–");
        }

        var recent = d.Recent;
        var (qx, qy) = QuickSeries.From(recent);
        _quickTitle.Text = cfg.QuickCheck
            ? "QUICK CHECK EVERY MINUTE  ·  "
              + (snap?.QuickMbps is double q ? $"LATEST {Fmt.Mbps(q).ToUpperInvariant()}, {Fmt.Ago(d.Now - snap.QuickTs).ToUpperInvariant()}  ·  " : "")
              + "LAST 30 MINUTES"
            : "QUICK CHECK EVERY MINUTE  ·  TURNED OFF IN SETTINGS";
        // The plan reference line is set only when a plan is entered; otherwise Ref is null.
        _quick.Ref = cfg.PlanDown > 0 ? cfg.PlanDown : null;
        _quick.RefLabel = "Plan " + Fmt.Num(cfg.PlanDown) + " Mbps";
        // All three charts span the 1800 seconds, or 30 minutes, up to now.
        _quick.Set(qx, d.Now - 1800, d.Now, new ChartSeries { Name = "Download", Stroke = Kit.Good, Values = qy, Fill = true });
        _traffic.Set(recent.Ts, d.Now - 1800, d.Now,
            new ChartSeries { Name = "Download", Stroke = Kit.DownColor, Values = recent.Cols[7].Select(Fmt.ToMbps).ToArray(), Fill = true },
            new ChartSeries { Name = "Upload", Stroke = Kit.UpColor, Values = recent.Cols[8].Select(Fmt.ToMbps).ToArray() });
        _latency.Set(recent.Ts, d.Now - 1800, d.Now,
            new ChartSeries { Name = "Internet", Stroke = Kit.Accent, Values = recent.Cols[3] },
            new ChartSeries { Name = "Router", Stroke = Kit.Orange, Values = recent.Cols[0] });

        if (d.Now - _statsAt < 30) return;
        _statsAt = d.Now;

        // Today is counted from local midnight, converted to the same Unix seconds as d.Now.
        var since = Fmt.Unix(DateTime.Today);
        var today = App.Data.Tests(since, d.Now).Where(t => t.Ok).ToList();
        _avg.Set(today.Count > 0 ? Fmt.Mbps(today.Average(t => t.Down)) : "–",
                  today.Count == 1 ? "1 test" : $"{today.Count} tests");

        var (pct, count) = App.Data.Avg(Db.Minute, 11, d.Now - 86400);
        // From 0.9995 up the percentage is whole, so 0.9996 reads "100%", while 0.9987 reads
        // "99.87%". Colour: none at or above 0.999 or with no data, Watch from 0.99, Bad below;
        // count is treated as minutes, each worth 60 seconds.
        _uptime.Set(count <= 0 ? "–" : (pct * 100).ToString(pct >= 0.9995 ? "0" : "0.00") + "%",
                     count > 0 ? "of " + Fmt.Span(count * 60L) + " recorded" : null,
                     count == 0 || pct >= 0.999 ? null : pct >= 0.99 ? Kit.Watch : Kit.Bad);

        var outages = App.Data.Outages(d.Now - 86400, 200);
        // Each outage is clipped to the 24-hour window and an open one counts until now, so one
        // that started 25 hours ago and is still ongoing adds 86400 seconds.
        var downSec = outages.Sum(o => (o.End ?? d.Now) - Math.Max(o.Start, d.Now - 86400));
        _outages.Set(outages.Count.ToString(), outages.Count > 0 ? Fmt.Span(downSec) + " in total" : null,
                      outages.Count > 0 ? Kit.Watch : null);

        var (down, up) = App.Data.UsageSince(since);
        _data.Set(Fmt.Size(down + up), Fmt.Size(down) + " down  ·  " + Fmt.Size(up) + " up");
    }

    void OnTestClick(object? sender, System.Windows.RoutedEventArgs e)
    {
        _requested = Fmt.Now;
        // The request is written as stored state with the click time, which also starts the eight
        // second hold on the test card.
        App.Data.SetState("test_request", new TestRequest { Ts = _requested });
        _test.IsEnabled = false;
        _testText.Text = "Starting the test…";
    }
}
