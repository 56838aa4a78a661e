/*
 * Draws a bar chart straight onto the DrawingContext in OnRender. Set stores the slot labels, one
 * or two value series, their legend names, an optional reference value and an optional colour
 * rule, then asks for a redraw. OnRender scales the y axis to the largest finite value or the
 * reference. It then draws five grid lines with their values, the bars slot by slot, every
 * LabelEvery-th label, the dashed reference line and the legend. Last comes a tooltip for the slot
 * under the pointer, which the constructor's mouse handlers keep current by storing the point and
 * redrawing on each move.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Uplink.Ui;

/// <summary>Bars over labelled slots: one series, or two side by side. NaN draws no bar.</summary>
public sealed class BarChart : FrameworkElement
{
    public Func<double, string> Format = v => v.ToString("0");
    public int LabelEvery = 1;                // label every Nth slot
    private string[] _labels = [], _ticks = [];
    private double[][] _series = [];
    private string[] _names = [];
    private double? _ref;                     // dashed horizontal reference line at this value
    private Func<double, Brush>? _barColor;   // colours the first series by value
    private Point? _hover;

    public BarChart() { Height = 190; MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); }; MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); }; }

    /// <param name="ticks">What hovering a slot names it by; the label when null.</param>
    public void Set(string[] labels, double[] values, string name, double[]? values2, string name2, double? reference,
                    string[]? ticks = null, Func<double, Brush>? barColor = null)
    {
        _labels = labels;
        // A second series exists only when values2 is given; otherwise name2 is ignored and the
        // chart has a single series.
        _series = values2 is null ? [values] : [values, values2];
        _names = values2 is null ? [name] : [name, name2];
        _ref = reference;
        // Ticks may be shorter than labels; the tooltip falls back to the label for any slot past
        // their end.
        _ticks = ticks ?? labels;
        _barColor = barColor;
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LineChart.Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// The second series always takes the upload colour. The first takes the colour rule's brush
    /// for its value, or the download colour when there is no rule or it gives null.
    /// </summary>
    private Brush Fill(int series, double v) => series == 1 ? Kit.UpColor : _barColor?.Invoke(v) ?? Kit.DownColor;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn below 40 by 50 pixels, not even the transparent hit rectangle, so
        // hovering such a small chart shows no tooltip.
        if (w < 40 || h < 50) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // makes the empty panel hit-testable
        // The scale covers every non-NaN value and the reference (0 when unset), plus 10%
        // headroom. For example, a top bar of 80 and a reference of 100 pass 110 to
        // LineChart.Nice.
        double yMax = LineChart.Nice(_series.SelectMany(s => s).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Append(_ref ?? 0).Max() * 1.1);
        // The left margin fits the wider of the formatted top and middle axis values, plus 10
        // pixels.
        double left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format(yMax / 2), Kit.Dim).Width) + 10;
        double top = 20, bottom = h - 20, right = w - 6, pw = right - left, ph = bottom - top;
        // Values above yMax are pinned to the top and negatives to the baseline, so no bar leaves
        // the plot.
        double Y(double v) => bottom - Math.Clamp(v / yMax, 0, 1) * ph;

        var grid = new Pen(Kit.Line, 1);
        grid.Freeze();
        for (int i = 0; i <= 4; i++)
        {
            // Rounding and adding half a pixel puts a 1-pixel line on a pixel's centre, so it
            // stays sharp.
            double yPx = Math.Round(Y(yMax * i / 4)) + .5;
            dc.DrawLine(grid, new Point(left, yPx), new Point(right, yPx));
            var t = Text(Format(yMax * i / 4), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, yPx - t.Height / 2));
        }

        int n = _labels.Length;
        // The bars fill 70% of each slot, split between the series. For example, a 600-pixel plot
        // with 24 labels gives 25-pixel slots; with two series each bar is 8.75 pixels wide,
        // starting 15% into the slot.
        double slot = pw / Math.Max(1, n), bar = Math.Max(1, slot * 0.7 / Math.Max(1, _series.Length));
        for (int i = 0; i < n; i++)
        {
            double x0 = left + i * slot + slot * 0.15;
            for (int s = 0; s < _series.Length; s++)
                if (i < _series[s].Length && _series[s][i] is var v && !double.IsNaN(v) && v > 0)
                    dc.DrawRoundedRectangle(Fill(s, v), null, new Rect(x0 + s * bar, Y(v), Math.Max(1, bar - 1), bottom - Y(v)), 2, 2);
            // Skipping a label does not skip the slot's bars, which are already drawn; the label
            // is centred on its slot but clamped to stay inside the chart.
            if (i % Math.Max(1, LabelEvery) != 0) continue;
            var lbl = Text(_labels[i], Kit.Dim);
            dc.DrawText(lbl, new Point(Math.Clamp(left + (i + 0.5) * slot - lbl.Width / 2, 0, w - lbl.Width), bottom + 4));
        }

        // A reference of zero or less draws no line.
        if (_ref is double r and > 0)
        {
            var pen = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) };
            pen.Freeze();
            double yr = Math.Round(Y(r)) + .5;
            dc.DrawLine(pen, new Point(left, yr), new Point(right, yr));
        }

        double lx = left + 2;
        for (int s = 0; s < _series.Length; s++)
        {
            // An empty name leaves the series out of the legend, and its tooltip row shows the
            // bare value.
            if (_names[s] == "") continue;
            dc.DrawRoundedRectangle(s == 1 ? Kit.UpColor : Kit.DownColor, null, new Rect(lx, 6, 10, 3), 1.5, 1.5);
            var t = Text(_names[s], Kit.Dim);
            dc.DrawText(t, new Point(lx + 15, 0));
            lx += t.Width + 32;
        }

        // The tooltip needs a pointer over the plot's width and at least one slot.
        if (_hover is not Point hp || n == 0 || hp.X < left || hp.X >= right) return;
        int at = Math.Min(n - 1, (int)((hp.X - left) / slot));
        var rows = new List<(FormattedText Text, Brush? Swatch)> { (Text(at < _ticks.Length ? _ticks[at] : _labels[at], Kit.Dim), null) };
        for (int s = 0; s < _series.Length; s++)
            if (at < _series[s].Length && !double.IsNaN(_series[s][at]))
                rows.Add((Text((_names[s] == "" ? "" : _names[s] + "  ") + Format(_series[s][at]), Kit.Fg, 12), Fill(s, _series[s][at])));
        LineChart.DrawTip(dc, rows, left + (at + 0.5) * slot, hp.Y, top, bottom, right);
    }
}
