using System.Text;
using System.Windows.Controls;
using Microsoft.Win32;
using Uplink.Core;

namespace Uplink.Ui;

/// <summary>
/// Every test kept in the database, with the period one click away: the last 24
/// hours through to the whole of last year. Both lines—download and upload—go on
/// the same chart against the plan line, and the numbers underneath answer the
/// questions the chart raises: is the line as fast as it should be, and how often
/// is it not.
///
/// The manual button lives on the Overview page; this page is for reading.
/// </summary>
public sealed class SpeedPage : PageBase
{
    long _loadedAt;
    /// <summary>
    /// Set on every Load and compared in Update to spot a test that has just finished.
    /// </summary>
    long _lastId;                     // marks the refresh when a new test lands

    readonly StackPanel _pills;
    readonly LineChart _chart = new()
    {
        Height = 240, Format = Fmt.MbpsAxis,
        Markers = true,               // every test is a real measurement, however spaced they are
        GapSec = double.MaxValue,     // a week with no tests still joins them: days between tests is normal here
    };

    readonly LineChart _quick = new() { Height = 170, Format = Fmt.MbpsAxis };

    readonly Stat _avgDown = new("Average download"), _avgUp = new("Average upload"),
                  _worst = new("Slowest download"), _below = new("Below plan");

    readonly Table _table = new(
        ("Time", 1.5, false),
        ("Download", 1, true), ("Upload", 1, true), ("Ping", 0.8, true), ("Jitter", 0.8, true),
        ("Server", 1.6, false), ("Note", 2, false));

    readonly TextBlock _exported = Kit.T("", 12.5, Kit.Good);

    int _hours = 24 * 7;

    public override string Title => "Speed tests";

    public SpeedPage()
    {
        var export = new Button { Content = "Export to CSV", HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        export.Click += (_, _) => Export();
        var bar = new DockPanel();
        DockPanel.SetDock(export, System.Windows.Controls.Dock.Right);
        bar.Children.Add(export);
        _exported.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _exported.Margin = new(0, 0, 14, 0);
        DockPanel.SetDock(_exported, System.Windows.Controls.Dock.Right);
        bar.Children.Add(_exported);

        _pills = Kit.Pills(new[] { ("24 hours", 24), ("7 days", 24 * 7), ("30 days", 24 * 30),
                                   ("90 days", 24 * 90), ("1 year", 24 * 365) }, _hours,
                           h => { _hours = h; Load(); });
        bar.Children.Add(_pills);

        Content = Kit.Stack(14, bar, _body = Kit.Stack(14,
            Kit.Titled("Download and upload speed  ·  full tests", _chart),
            Kit.Tiles(_avgDown, _avgUp, _worst, _below),
            Kit.Titled("Quick checks  ·  a 5 MB download every minute", Kit.Stack(8,
                _quick,
                Kit.T("A quick check is too short to measure the line's full speed, and on a healthy line it can read above the plan, because providers let short bursts through. Read it for dips, and the full tests above for the real figure.",
                      12, Kit.Faint, wrap: true))),
            Kit.Titled("Tests", _table)));
    }
    readonly StackPanel _body;

    public override void Shown()
    {
        _exported.Text = "";
        Load();
    }

    public override void Update(LiveData d)
    {
        // A newly finished test—automatic or one this window just ran—is the
        // whole point of having the page, so it is caught straight away rather
        // than on the next 60 second refresh.
        var latest = d.LastAttempt?.Id ?? 0;
        if (latest != _lastId || d.Now - _loadedAt >= 60) Load();
    }

    void Load()
    {
        var now = Fmt.Now;
        // This is in seconds. The 7-day period gives 604800.
        var from = now - _hours * 3600L;
        _loadedAt = now;

        var cfg = App.Data.LoadSettings();
        var all = App.Data.Tests(from, now);
        _lastId = App.Data.LastTest()?.Id ?? 0;
        // Only successful tests feed the charts and tiles; failed ones still appear in the table
        // and the export.
        var ok = all.Where(t => t.Ok).ToList();

        _chart.Ref = cfg.PlanDown > 0 ? cfg.PlanDown : null;
        _chart.RefLabel = "Plan " + Fmt.Num(cfg.PlanDown) + " Mbps";
        _chart.Set(ok.Select(t => t.Ts).ToArray(), from, now,
            new ChartSeries { Name = "Download", Stroke = Kit.DownColor, Values = ok.Select(t => t.Down).ToArray(), Fill = true },
            new ChartSeries { Name = "Upload", Stroke = Kit.UpColor, Values = ok.Select(t => t.Up).ToArray() });

        // A coarser tier and wider buckets keep longer periods to a drawable number of points. 7
        // days uses 15-minute buckets, 90 days 6-hour buckets, and the year and any other choice
        // daily buckets. A bucket of 0 means the tier's own spacing.
        var (tier, bucketSec) = _hours switch
        {
            24 => (Db.Minute, 0),
            24 * 7 => (Db.Minute, 900),
            24 * 30 => (Db.Hour, 0),
            24 * 90 => (Db.Hour, 360 * 60),
            _ => (Db.Hour, 1440 * 60),
        };
        var (qx, qy) = QuickSeries.From(App.Data.GetSeries(tier, from, now, bucketSec));
        // A gap is drawn where points are over three spacings apart: 180 seconds for 24 hours,
        // 2700 for 7 days, and 10800 for 30 days.
        _quick.GapSec = Math.Max(bucketSec, tier == Db.Minute ? 60 : 3600) * 3;
        // Markers only appear when there are at most 120 points, so dense series are not
        // cluttered.
        _quick.Markers = qx.Length <= 120;
        _quick.Ref = _chart.Ref;
        _quick.RefLabel = _chart.RefLabel;
        _quick.Set(qx, from, now, new ChartSeries { Name = "Download", Stroke = Kit.Good, Values = qy, Fill = true });

        if (ok.Count == 0)
        {
            // With no successful test in the period, all four tiles show a dash.
            foreach (var s in new[] { _avgDown, _avgUp, _worst, _below }) s.Set("–");
        }
        else
        {
            var down = ok.Average(t => t.Down);
            var up = ok.Average(t => t.Up);
            // This is never null, because ok is non-empty here.
            var worst = ok.MinBy(t => t.Down)!;
            _avgDown.Set(Fmt.Mbps(down), $"best {Fmt.Mbps(ok.Max(t => t.Down))}  ·  {ok.Count} test{(ok.Count == 1 ? "" : "s")}", Kit.VsPlan(down, cfg.PlanDown));
            _avgUp.Set(Fmt.Mbps(up), "best " + Fmt.Mbps(ok.Max(t => t.Up)), Kit.VsPlan(up, cfg.PlanUp));
            _worst.Set(Fmt.Mbps(worst.Down), Fmt.Local(worst.Ts).ToString("ddd d MMM, HH:mm"), Kit.VsPlan(worst.Down, cfg.PlanDown));
            if (cfg.PlanDown > 0)
            {
                // A test counts as slow under 80% of plan, which is 400 with a 500 plan. The
                // colour is Good at none and Watch under a quarter of tests, so 3 of 20 is Watch
                // while 5 of 20 is Bad.
                var under = ok.Count(t => t.Down < cfg.PlanDown * 0.8);
                var pct = $"{under * 100d / ok.Count:0}%";
                _below.Set(pct, $"{under} of {ok.Count} tests under 80% of plan",
                           under == 0 ? Kit.Good : under * 4 < ok.Count ? Kit.Watch : Kit.Bad);
            }
            else _below.Set("–", "enter your plan speed in Settings");
        }

        // Newest first; the table is the place to look for one particular test,
        // the CSV export is where the rest live.
        var rows = all.AsEnumerable().Reverse().Take(100).ToList();
        _table.SetRows(rows.Select(t => new[]
            {
                Fmt.Local(t.Ts).ToString("ddd d MMM, HH:mm"),
                t.Ok ? Fmt.Mbps(t.Down) : "–", t.Ok ? Fmt.Mbps(t.Up) : "–",
                t.Ok ? Fmt.Ms(t.Ping) : "–", t.Ok ? Fmt.Ms(t.Jitter) : "–",
                t.Server, Note(t),
            }).ToList(), (r, c) =>
            {
                // Row indexes follow rows, the list the cells were built from. Column 6 is the
                // note, shown in red for a failed test, and column 1 is download, coloured against
                // the plan.
                if (!rows[r].Ok && c == 6) return Kit.Bad;
                return c == 1 && rows[r].Ok ? Kit.VsPlan(rows[r].Down, cfg.PlanDown) : null;
            }, "No tests in this period yet.");
    }

    static string Note(TestRow t)
    {
        if (!t.Ok) return "Failed: " + t.Error;
        // Empty parts are dropped, so an automatic test on a quiet PC gets an empty note.
        return string.Join(", ", new[] { t.Kind == "manual" ? "Started by you" : "",
                                         t.Busy ? "PC was busy on the network" : "" }.Where(s => s != ""));
    }

    void Export()
    {
        // This is CSV quoting: the field is wrapped in quotes and inner quotes are doubled.
        string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var now = Fmt.Now;
        // The export covers the same period as the selected pill, failed tests included, with no
        // 100-row limit.
        var rows = App.Data.Tests(now - _hours * 3600L, now);
        var dlg = new SaveFileDialog
        {
            FileName = $"uplink-speed-tests-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv", DefaultExt = ".csv",
        };
        // Cancelling writes nothing and leaves the last message in place.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;   // always a dot, whatever the locale
            // Lines end in CRLF.
            var sb = new StringBuilder("Time,Result,Download Mbps,Upload Mbps,Ping ms,Jitter ms,Server,Network,Started,PC busy,Error\r\n");
            foreach (var t in rows)
                sb.Append(string.Join(",", new[]
                {
                    Fmt.Local(t.Ts).ToString("yyyy-MM-dd HH:mm:ss"), t.Ok ? "OK" : "Failed",
                    t.Down.ToString("0.00", culture), t.Up.ToString("0.00", culture), t.Ping.ToString("0.0", culture), t.Jitter.ToString("0.0", culture),
                    Quote(t.Server), t.Asn, t.Kind == "manual" ? "Manual" : "Automatic",
                    t.Busy ? "Yes" : "No", Quote(t.Error),
                })).Append("\r\n");
            // The true adds a byte order mark so spreadsheet programs read the file as UTF-8.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            _exported.Foreground = Kit.Good;
            _exported.Text = $"Saved {rows.Count} tests.";
        }
        catch (Exception ex)
        {
            _exported.Foreground = Kit.Bad;
            _exported.Text = "Could not save: " + ex.Message;
        }
    }
}
