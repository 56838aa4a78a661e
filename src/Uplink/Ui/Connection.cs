/*
 * Shows connection health over a window of 1 hour to 30 days: response-time and packet-loss
 * charts, four summary tiles and an outage table. The window pills and Shown both call Load, and
 * Update calls it again once enough time has passed since _loadedAt. Load picks a storage tier and
 * bucket size for the window and fetches one series, which feeds both charts and the tiles. It
 * then queries outages for the same window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Uplink.Ui
{
    public sealed class ConnectionPage : PageBase
    {
        public override string Title => "Connection";

        private readonly LineChart _latency = new() { Height = 210, Format = v => Core.Fmt.Ms(v) };
        private readonly LineChart _loss    = new() { Height = 130, Format = v => v.ToString("0") + "%" };
        private long _loadedAt;
        private readonly Stat _ping   = new("Average response time", 24);
        private readonly Stat _jitter = new("Jitter", 24);
        private readonly Stat _lost   = new("Packet loss", 24);
        private readonly Stat _uptime = new("Uptime", 24);
        private readonly Table _outages = new(("Started", 1.4, false), ("Ended", 1.0, false), ("Lasted", 0.8, false), ("Cause", 3.0, false));
        private readonly TextBlock _outageTitle = Kit.Caption("Outages");
        private int _hours = 24;

        public ConnectionPage()
        {
            Content = Kit.Stack(14,
                Kit.Pills(new[] {
                    ("1 hour", 1), ("24 hours", 24), ("7 days", 168), ("30 days", 720)},
                    _hours, h => { _hours = h; Load(); }),
                Kit.Tiles(_ping, _jitter, _lost, _uptime),
                Kit.Titled("Response time  ·  a slow router line points at your own network, a slow internet line alone points at the provider", _latency),
                Kit.Titled("Packet loss to the internet", _loss),
                Kit.Card(Kit.Stack(0,
                    _outageTitle,
                    _outages), 16));
        }

        public override void Shown() => Load();

        public override void Update(LiveData d)
        {
            // The 1-hour view refreshes every 10 seconds and longer views every 60. Load resets
            // _loadedAt, so a pill click also restarts this wait.
            if (d.Now - _loadedAt >= (_hours == 1 ? 10 : 60)) Load();
        }

        private void Load()
        {
            var now = Core.Fmt.Now;
            var from = now - _hours * 3600L;
            _loadedAt = now;
            // Any window other than 1, 24 or 168 hours falls to the hour tier; from the pills that
            // is only 720. For 24 hours the series is read at 300-second steps with a 900-second
            // gap, which is three steps.
            var (tier, step, gap) = _hours switch
            {
                1    => (Core.Db.Raw, 0, 45),
                24   => (Core.Db.Minute, 300, 900),
                168  => (Core.Db.Minute, 1800, 5400),
                _    => (Core.Db.Hour, 0, 10800)
            };
            var s = App.Data.GetSeries(tier, from, now, step);
            _latency.GapSec = _loss.GapSec = gap;

            _latency.Set(s.Ts, from, now,
                new ChartSeries { Name = "Internet",       Stroke = Kit.Accent, Values = s.Cols[3] },
                new ChartSeries { Name = "Internet, worst", Stroke = Kit.Alpha(Kit.Accent, 90), Values = s.Cols[4] },
                new ChartSeries { Name = "Router",         Stroke = Kit.Orange, Values = s.Cols[0] });
            // The loss axis rounds the highest reading up to a multiple of 20, never below 20. A
            // peak of 37 gives ceil(1.85)*20 = 40, and an all-NaN column gives 20.
            _loss.YMax = Math.Max(20, Math.Ceiling(s.Cols[6].Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max() / 20) * 20);
            // NaN readings are skipped, and a window with none left yields NaN instead of letting
            // Average throw on an empty sequence.
            static double Mean(double[] v) => v.Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Average();
            _loss.Set(s.Ts, from, now,
                new ChartSeries { Name = "Lost", Stroke = Kit.Bad, Values = s.Cols[6], Fill = true });

            var ping    = Mean(s.Cols[3]);
            var worst   = s.Cols[4].Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Max();
            var loss    = Mean(s.Cols[6]);
            var uptime  = Mean(s.Cols[11]);
            // The subtitle is dropped when the worst column has no readings.
            _ping  .Set(Core.Fmt.Ms(ping), double.IsNaN(worst) ? null : "worst " + Core.Fmt.Ms(worst) + "  ·  router " + Core.Fmt.Ms(Mean(s.Cols[0])), null);
            _jitter.Set(Core.Fmt.Ms(Mean(s.Cols[5])), "reading-to-reading change", null);
            // Loss between 0 and 10 gets two decimals, so 1.234 shows "1.23%" and takes the watch
            // colour (0.5 to under 2); 2 or more is bad.
            _lost  .Set(double.IsNaN(loss) ? "–" : loss.ToString(loss is > 0 and < 10 ? "0.00" : "0") + "%", null, double.IsNaN(loss) || loss < 0.5 ? null : loss < 2 ? Kit.Watch : Kit.Bad);
            // Uptime is a fraction: 0.9996 shows "100%" with no colour, and 0.995 shows "99.50%"
            // in the watch colour.
            _uptime.Set(double.IsNaN(uptime) ? "–" : (uptime * 100).ToString(uptime >= 0.9995 ? "0" : "0.00") + "%", "while this PC was on", double.IsNaN(uptime) || uptime >= 0.999 ? null : uptime >= 0.99 ? Kit.Watch : Kit.Bad);

            // An outage still open has no End and is counted up to now. The title counts every
            // returned outage, while the table shows only the first 60.
            var outages = App.Data.Outages(from, 200);
            var total = outages.Sum(o => (o.End ?? now) - o.Start);
            _outageTitle.Text = outages.Count == 0 ? "OUTAGES" : $"OUTAGES  ·  {outages.Count} IN THIS PERIOD, {Core.Fmt.Span(total).ToUpperInvariant()} IN TOTAL";
            // The cell callback's row index matches outages because Take keeps order; it colours
            // the Ended cell of an open outage.
            _outages.SetRows(outages.Take(60).Select(o => new[]
            {
                Core.Fmt.Local(o.Start).ToString("ddd d MMM, HH:mm:ss"),
                o.End is { } e ? Core.Fmt.Local(e).ToString("HH:mm:ss") : "still down",
                Core.Fmt.Span((o.End ?? now) - o.Start),
                Core.OutageRow.Describe(o.Cause)
            }).ToList(), (r, c) => c == 1 && outages[r].End is null ? Kit.Bad : null, "No outages recorded in this period.");
        }
    }
}
