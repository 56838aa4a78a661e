/*
 * Builds plan advice and speed trends for a chosen number of days. Load reads settings and runs
 * LoadAdvice, whose window follows its own limits. It then fetches successful tests, converts
 * their times to local time and groups them by hour, by weekday and hour, and by day or week. When
 * a plan download speed is set, it is passed to both bar charts and also drives bar colours.
 * Update reloads once 120 seconds have passed since the last Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Uplink.Ui
{
    // Patterns in the accumulated results: average speed by hour of day, by day of
    // week and hour, and by day or week over the chosen period, plus plan advice.
    public sealed class TrendsPage : PageBase
    {
        public override string Title => "Trends";

        private long _loadedAt;
        private readonly TextBlock _insight = Kit.T("", 13.5, null, wrap: true);
        private readonly BarChart _byHour = new() { Format = Core.Fmt.MbpsAxis, LabelEvery = 2 };
        private readonly BarChart _byDay  = new() { Format = Core.Fmt.MbpsAxis };
        private readonly Heatmap _heat    = new() { Format = v => Core.Fmt.Mbps(v) };
        private readonly StackPanel _body;
        private readonly TextBlock _byDayTitle = Kit.Caption("Average download by day");
        private int _days = 30;
        private readonly TextBlock _adviceTitle = Kit.Caption("Plan advice");
        private readonly TextBlock _adviceHead  = Kit.T("", 18, bold: true, wrap: true);
        private readonly TextBlock _adviceBody  = Kit.T("", 13, wrap: true);
        private readonly TextBlock _adviceNote  = Kit.T("", 12, Kit.Faint, wrap: true);

        public TrendsPage()
        {
            _body = Kit.Stack(14,
                Kit.Pills(new[] { ("7 days", 7), ("30 days", 30), ("90 days", 90), ("1 year", 365) }, _days,
                    d => { _days = d; Load(); }),
                Kit.Card(Kit.Stack(0, _adviceTitle, _adviceHead, _adviceBody, _adviceNote), 16),
                Kit.Card(_insight, 16),
                Kit.Titled("Average download by hour of day", _byHour),
                Kit.Titled("Download by day of week and hour  ·  green is near your best hour, red is half of it or less", _heat),
                Kit.Card(Kit.Stack(0, _byDayTitle, _byDay), 16));
            Content = _body;
        }

        // The advice follows the chosen period, capped at the retained history but
        // never capped below a month.
        private void LoadAdvice(Core.Settings cfg, long now)
        {
            // With 365 days chosen and 90 retained this gives 90. With 7 days chosen and 10
            // retained it gives min(7, 30) = 7.
            var days = Math.Min(_days, Math.Max(30, cfg.RetentionDays));
            var from = now - days * 86400L;
            var (down, up) = App.Data.UsePeaks(from);
            var tests = App.Data.Tests(from, now).Where(t => t.Ok).ToList();
            // An even count takes the upper middle, so [10, 20, 30, 40] gives 30. An empty list
            // gives 0.
            static double Median(IEnumerable<double> v) { var a = v.OrderBy(x => x).ToArray(); return a.Length == 0 ? 0 : a[a.Length / 2]; }
            var r = Core.PlanAdvice.Compute(down.Select(Core.Fmt.ToMbps).ToList(), up.Select(Core.Fmt.ToMbps).ToList(),
                Median(tests.Select(t => t.Down)), Median(tests.Select(t => t.Up)), cfg, days);
            _adviceTitle.Text = $"PLAN ADVICE  ·  LAST {days} DAYS";
            _adviceHead.Text = r.Headline;
            // Tone 0 is good, 1 accent and 2 watch; any other value uses the normal foreground.
            _adviceHead.Foreground = r.Tone switch { 0 => Kit.Good, 1 => Kit.Accent, 2 => Kit.Watch, _ => Kit.Fg };
            _adviceBody.Text = string.Join("\n", r.Lines);
            _adviceBody.Margin = new(0, 8, 0, 0);
            _adviceNote.Text = r.Caveat;
            _adviceNote.Margin = new(0, 8, 0, 0);
            _adviceNote.Visibility = r.Caveat == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        public override void Shown() => Load();
        public override void Update(LiveData d) { if (d.Now - _loadedAt >= 120) Load(); }

        private void Load()
        {
            var now = Core.Fmt.Now;
            _loadedAt = now;
            var cfg = App.Data.LoadSettings();
            LoadAdvice(cfg, now);
            // The window starts at local midnight _days − 1 days ago, so "7 days" means today plus
            // the six days before it.
            var tests = App.Data.Tests(Core.Fmt.Unix(DateTime.Today.AddDays(1 - _days)), now).Where(t => t.Ok)
                .Select(t => (ts: Core.Fmt.Local(t.Ts), down: t.Down)).ToList();
            Func<double, System.Windows.Media.Brush>? bar =
                cfg.PlanDown > 0 ? v => Kit.VsPlan(v, cfg.PlanDown) : null;
            double? plan = cfg.PlanDown > 0 ? cfg.PlanDown : null;
            // Only hours that have tests get a key. The by-hour chart shows the missing ones as
            // NaN, and the insight below judges only the hours present.
            var byHour = tests.GroupBy(t => t.ts.Hour).ToDictionary(g => g.Key, g => g.Average(t => t.down));
            var labels = Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToArray();
            // The last tick wraps as (23 + 1) % 24, giving "23:00–00:00".
            _byHour.Set(labels, Enumerable.Range(0, 24).Select(h => byHour.GetValueOrDefault(h, double.NaN)).ToArray(),
                "Download", null, "", plan,
                ticks: Enumerable.Range(0, 24).Select(h => $"{h:00}:00–{(h + 1) % 24:00}:00").ToArray(),
                barColor: bar);

            // Rows are days starting on Monday, columns are the 24 hours.
            var grid = new double[7, 24];
            // Cells with no tests stay 0 in both arrays, and the counts let the heatmap tell them
            // apart from real results.
            var counts = new int[7, 24];
            // Shifting DayOfWeek by 6 mod 7 turns Sunday (0) into 6 and Monday (1) into 0.
            foreach (var g in tests.GroupBy(t => ((int)t.ts.DayOfWeek + 6) % 7))
                foreach (var h in g.GroupBy(t => t.ts.Hour))
                {
                    grid[g.Key, h.Key] = h.Average(t => t.down);
                    counts[g.Key, h.Key] = h.Count();
                }
            _heat.Set(grid, counts);

            // Up to sixty days is daily bars, beyond that weekly, otherwise longer
            // periods would be a hundred slivers.
            var weekly = _days > 60;
            _byDayTitle.Text = weekly ? "AVERAGE DOWNLOAD BY WEEK" : "AVERAGE DOWNLOAD BY DAY";
            // In weekly mode a date maps back to its Monday: a Wednesday moves back two days.
            DateTime Bucket(DateTime at) => weekly ? at.Date.AddDays(-(((int)at.DayOfWeek + 6) % 7)) : at.Date;
            // In weekly mode the first bucket can begin before the window, but it only holds tests
            // from inside it.
            var start = Bucket(DateTime.Today.AddDays(1 - _days));
            var buckets = new List<DateTime>();
            for (var d = start; d <= DateTime.Today; d = d.AddDays(weekly ? 7 : 1)) buckets.Add(d);
            var byBucket = tests.GroupBy(t => Bucket(t.ts)).ToDictionary(g => g.Key, g => (avg: g.Average(t => t.down), n: g.Count()));
            // This aims at about ten labels: 30 buckets label every third, and fewer than 20 label
            // each one.
            _byDay.LabelEvery = Math.Max(1, buckets.Count / 10);
            _byDay.Set(buckets.Select(b => b.ToString("d MMM")).ToArray(),
                    buckets.Select(b => byBucket.TryGetValue(b, out var v) ? v.avg : double.NaN).ToArray(),
                    "Download", null, "", plan,
                    ticks: buckets.Select(b => (weekly ? "Week of " : "") + b.ToString("ddd d MMM")
                        + (byBucket.TryGetValue(b, out var v) ? $"  ·  {v.n} test{(v.n == 1 ? "" : "s")}" : "")).ToArray(),
                    barColor: bar);

            // The charts are already filled at this point. Only the insight waits for at least 6
            // tests spread over at least 3 distinct hours.
            if (tests.Count < 6 || byHour.Count < 3)
            {
                _insight.Foreground = Kit.Dim;
                _insight.Text = "Trends fill in as tests accumulate. With one test an hour, a day gives a first picture and a week gives a reliable one.";
                return;
            }
            // Judge spread across the hours we actually have results for, not across all 24.
            var best = byHour.MaxBy(h => h.Value);
            var worst = byHour.MinBy(h => h.Value);
            // A best hour of 100 and a worst of 80 gives a spread of 20%. Below 10% the text calls
            // speed steady instead of naming the fastest and slowest hours.
            var spread = (1 - worst.Value / best.Value) * 100;
            _insight.Foreground = Kit.Fg;
            _insight.Text = spread < 10
                ? $"Speed is steady through the day: every hour averages within {spread:0}% of the best ({Core.Fmt.Mbps(best.Value)} around {best.Key:00}:00). "
                    + $"Based on {tests.Count} tests."
                : $"Fastest around {best.Key:00}:00, averaging {Core.Fmt.Mbps(best.Value)}. "
                    + $"Slowest around {worst.Key:00}:00, averaging {Core.Fmt.Mbps(worst.Value)}, which is {spread:0}% lower. Based on {tests.Count} tests.";
        }
    }
}
