/*
 * Draws index-aligned line series against a Unix-seconds time axis inside a WPF element. Callers
 * fill the public fields or call Set. OnRender then works out the y maximum, the plot rectangle
 * and the local X and Y mappings, and uses them for the grid, time labels, line and fill geometry,
 * reference line and legend. Mouse events only store the cursor position and force a full redraw,
 * so the hover marker and tip are painted by DrawHover and DrawTip as part of that render. Each
 * series is paired with Times by index, up to the shorter of the two lengths.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Fmt = Uplink.Core.Fmt;

namespace Uplink.Ui;

/// <summary>Draws a set of line series over a shared time axis. X axis is Unix seconds; the left edge is
/// <see cref="From"/>, or the first <see cref="Times"/> entry when no range is set.</summary>
public sealed class LineChart : FrameworkElement
{
    public List<ChartSeries> Series = [];
    /// <summary>
    /// Shared by every series, where Values[i] belongs to Times[i]. It must be ascending, because
    /// DrawHover binary-searches it and the gap check compares neighbouring entries.
    /// </summary>
    public long[] Times = [];
    public long From, To;                     // visible range; if To<=From it's derived from the data
    public double? YMax;                      // null = auto with headroom
    public bool Compact;                      // no axes/legend
    public Func<double, string> Format = v => v.ToString("0");
    public double GapSec = 45;                // break a line when successive samples are further apart than this
    public bool Markers;                      // dot every sample (short ranges only)
    public double? Ref;                       // dashed horizontal reference line at this value
    public string RefLabel = "";
    internal static readonly Typeface Face = new("Segoe UI");
    private Point? _hover;

    /// <summary>
    /// Every mouse move invalidates the visual, so hover feedback costs a complete re-render of the
    /// chart.
    /// </summary>
    public LineChart() { Height = 170; MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); }; MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); }; }

    public void Set(long[] times, long from, long to, params ChartSeries[] series)
    {
        // The series are copied into a new list, but the times array is kept as the same reference
        // the caller passed in.
        Times = times; From = from; To = to; Series = [.. series];
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Rounds a max up to a 1/2/2.5/5 × 10ⁿ bucket so the axis lands on nice numbers.</summary>
    internal static double Nice(double max)
    {
        // Example: max 37 gives p = 10 and returns 50. Max 0.3 gives p = 0.1 and returns 0.5.
        // Zero, negative or NaN input falls back to 1.
        if (max <= 0 || double.IsNaN(max)) return 1;
        double p = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var s in new[] { 1, 2, 2.5, 5, 10 }) if (max <= s * p) return s * p;
        return 10 * p;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 20 || h < 12) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // makes the empty panel hit-testable
        // Takes the largest non-NaN value across all series, also counting Ref, adds 10% headroom,
        // then rounds with Nice. Example: a peak of 90 becomes 99, which rounds to 100. With no
        // values and no Ref the input is 0, so the scale becomes 1.
        double yMax = YMax ?? Nice(Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Append(Ref ?? 0).Max() * 1.1);
        double left = 0, bottom = Compact ? h - 2 : h - 20, right = w, top = Compact ? 2 : 20;
        if (!Compact)               // room for the Y labels
        {
            // The left margin fits the wider of the top label and the middle label.
            left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format(yMax / 2), Kit.Dim).Width) + 10;
            right = w - 6;
        }
        double pw = right - left, ph = bottom - top;
        if (pw < 10 || ph < 10) return;

        long from = From, to = To;
        // With no explicit range, the span runs from the first to the last time. `to` is kept at
        // least from + 1 so X never divides by zero. Empty Times gives the range 0..1.
        if (to <= from) { from = Times.Length > 0 ? Times[0] : 0; to = Math.Max(Times.Length > 0 ? Times[^1] : 1, from + 1); }
        double X(long t) => left + (t - from) / (double)(to - from) * pw;
        // Values below zero or above yMax are clamped to the bottom or top edge rather than drawn
        // outside the plot.
        double Y(double v) => bottom - Math.Clamp(v / yMax, 0, 1) * ph;

        // gridlines + axis labels
        if (!Compact)
        {
            var grid = new Pen(Kit.Line, 1);
            grid.Freeze();
            for (int i = 0; i <= 4; i++)
            {
                // Draws five gridlines at quarters of yMax. Rounding and then adding .5 centres
                // each 1px line on a pixel so it stays sharp.
                double v = yMax * i / 4, yPx = Math.Round(Y(v)) + .5;
                dc.DrawLine(grid, new Point(left, yPx), new Point(right, yPx));
                var t = Text(Format(v), Kit.Dim);
                dc.DrawText(t, new Point(left - t.Width - 8, yPx - t.Height / 2));
            }
            DrawTimeAxis(dc, from, to, X, bottom);
        }

        foreach (var s in Series)
        {
            int n = Math.Min(s.Values.Length, Times.Length);
            if (n == 0) continue;
            var geo = new StreamGeometry(); var area = new StreamGeometry();
            using (var g = geo.Open()) using (var a = area.Open())
            {
                bool open = false; double lastX = 0;
                for (int i = 0; i < n; i++)
                {
                    double v = s.Values[i]; long t = Times[i];
                    bool ok = !double.IsNaN(v) && t >= from && t <= to;
                    // A figure ends when this sample is unusable, or when it is more than GapSec
                    // after the previous one; the open fill figure then drops to the baseline at
                    // lastX. Being open implies the previous sample was usable. Example: with
                    // GapSec 45 and times 100, 130, 200, the step of 70 starts a new figure at
                    // 200.
                    if (open && (!ok || t - Times[i - 1] > GapSec)) { if (s.Fill) a.LineTo(new Point(lastX, bottom), false, false); open = false; }
                    if (!ok) continue;
                    var p = new Point(X(t), Y(v));
                    if (!open)
                    {
                        g.BeginFigure(p, false, false);
                        // The fill figure starts on the baseline under the first point and rises
                        // to it. It is closed and filled, and its segments are unstroked so the
                        // area has no outline.
                        if (s.Fill) { a.BeginFigure(new Point(p.X, bottom), true, true); a.LineTo(p, false, false); }
                        open = true;
                    }
                    else { g.LineTo(p, true, true); if (s.Fill) a.LineTo(p, false, false); }
                    lastX = p.X;
                }
                // Brings the last open fill figure down to the baseline.
                if (open && s.Fill) a.LineTo(new Point(lastX, bottom), false, false);
            }
            geo.Freeze(); area.Freeze();
            // The fill is only drawn when the stroke is a SolidColorBrush, because its colour is
            // what gets passed to Kit.Alpha.
            if (s.Fill && s.Stroke is SolidColorBrush sc)
                dc.DrawGeometry(Kit.Alpha(sc, 38), null, area);
            var pen = new Pen(s.Stroke, Compact ? 1.5 : 1.8) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, geo);
            // The 400 limit counts every paired sample, not just those inside the visible range.
            if (Markers && n <= 400)    // a dot on every sample in short ranges
                for (int i = 0; i < n; i++)
                    if (!double.IsNaN(s.Values[i]) && Times[i] >= from && Times[i] <= to)
                        dc.DrawEllipse(s.Stroke, null, new Point(X(Times[i]), Y(s.Values[i])), 2.6, 2.6);
        }
        // Ref still raises the automatic yMax in compact mode, even though the line itself is only
        // drawn outside it and only for positive values.
        if (!Compact && Ref is double r and > 0)   // a dashed reference line
        {
            var pen = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) };
            pen.Freeze();
            double yr = Math.Round(Y(r)) + .5;
            dc.DrawLine(pen, new Point(left, yr), new Point(right, yr));
            var lbl = Text(RefLabel, Kit.Dim);
            dc.DrawText(lbl, new Point(right - lbl.Width - 2, yr - lbl.Height - 2));
        }
        if (Compact) return;

        // legend
        double lx = left + 2;
        // Unnamed series get no legend entry. Entries run left to right and do not wrap.
        foreach (var s in Series.Where(s => s.Name != ""))
        {
            dc.DrawRoundedRectangle(s.Stroke, null, new Rect(lx, 6, 10, 3), 1.5, 1.5);
            var t = Text(s.Name, Kit.Dim);
            dc.DrawText(t, new Point(lx + 15, 0));
            lx += t.Width + 32;
        }
        // Returning here also skips hover, which matters because DrawHover indexes Times directly.
        if (Times.Length == 0)
        {
            var t = Text("Waiting for data", Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
            return;
        }
        if (_hover is Point hp && hp.X >= left && hp.X <= right)
            DrawHover(dc, hp, from, to, left, right, top, bottom, X, Y);
    }

    private void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> x, double bottom)
    {
        long span = to - from;
        long[] steps = [60, 300, 600, 1800, 3600, 10800, 21600, 43200, 86400, 172800, 604800, 2592000];
        // Picks the smallest step that gives at most 7 intervals, falling back to 30 days.
        // Example: a span of 7200 gives 120, 24 and 12 intervals for the first three steps, so
        // 1800 is chosen.
        long step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
        string fmt = step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
        // The offset is taken for the current moment and applied to every tick in the range.
        long offset = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        // Rounds `from` up to the next step boundary in local time. Example: step 3600, offset
        // 7200, from 10000 gives (20799 / 3600) * 3600 - 7200 = 10800.
        for (long v = (from + offset + step - 1) / step * step - offset; v <= to; v += step)
        {
            var t = Text(Fmt.Local(v).ToString(fmt), Kit.Dim);
            double px = x(v) - t.Width / 2;
            // Labels that would cross either edge of the element are skipped rather than shifted.
            if (px < 0 || px + t.Width > ActualWidth) continue;
            dc.DrawText(t, new Point(px, bottom + 4));
        }
    }

    private void DrawHover(DrawingContext dc, Point hp, long from, long to, double left, double right, double top, double bottom, Func<long, double> x, Func<double, double> y)
    {
        // Converts the cursor's x position back into a timestamp within the visible range.
        long t = from + (long)((hp.X - left) / (right - left) * (to - from));
        int i = Array.BinarySearch(Times, t);
        // A miss gives the insertion point. It is then clamped to the last index, and the earlier
        // neighbour is chosen if it is closer.
        if (i < 0) i = ~i;
        if (i >= Times.Length) i = Times.Length - 1;
        if (i > 0 && Math.Abs(Times[i - 1] - t) < Math.Abs(Times[i] - t)) i--;
        // The tolerance is the larger of GapSec and 2% of the range. Example: a one-hour range
        // allows 72 seconds.
        if (Math.Abs(Times[i] - t) > Math.Max(GapSec, (to - from) / 50.0)) return;       // nothing near the cursor
        double px = x(Times[i]);
        var rule = new Pen(Kit.Faint, 1);
        rule.Freeze();
        dc.DrawLine(rule, new Point(px, top), new Point(px, bottom));
        // The first row is the timestamp heading and has no swatch. Its format includes the day
        // when the range is longer than a day.
        var rows = new List<(FormattedText Text, Brush? Swatch)> { (Text(Fmt.Local(Times[i]).ToString(to - from > 86400 ? "ddd d MMM HH:mm" : "HH:mm:ss"), Kit.Dim), null) };
        foreach (var s in Series)
            if (i < s.Values.Length && !double.IsNaN(s.Values[i]))
            {
                dc.DrawEllipse(s.Stroke, null, new Point(px, y(s.Values[i])), 3.5, 3.5);
                rows.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[i]), Kit.Fg, 12), s.Stroke));
            }
        DrawTip(dc, rows, px, hp.Y, top, bottom, right);
    }

    /// <summary>The hover box beside <paramref name="px"/>: a line per row, with its colour dot.</summary>
    internal static void DrawTip(DrawingContext dc, List<(FormattedText Text, Brush? Swatch)> rows, double px, double y, double top, double bottom, double right)
    {
        // The extra 32 width leaves room for the swatch and padding. Each row adds 3 of spacing,
        // plus 12 for the box's top and bottom padding.
        double bw = rows.Max(r => r.Text.Width) + 32, bh = rows.Sum(r => r.Text.Height + 3) + 12;
        // The box flips to the left of the rule if it would pass the right edge. Vertically it
        // centres on the cursor but is clamped between top and bottom.
        double bx = px + 12 + bw > right ? px - 12 - bw : px + 12, by = Math.Max(top, Math.Min(y - bh / 2, bottom - bh));
        var border = new Pen(Kit.Line, 1);
        border.Freeze();
        dc.DrawRoundedRectangle(Kit.Panel2, border, new Rect(bx, by, bw, bh), 6, 6);
        double ly = by + 6;
        foreach (var (txt, swatch) in rows)
        {
            if (swatch is not null) dc.DrawEllipse(swatch, null, new Point(bx + 12, ly + txt.Height / 2), 3, 3);
            dc.DrawText(txt, new Point(bx + (swatch is not null ? 22 : 10), ly));
            ly += txt.Height + 3;
        }
    }
}
