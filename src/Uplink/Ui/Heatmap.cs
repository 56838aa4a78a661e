/*
 * Draws a 7 by 24 grid of rounded cells, rows by day and columns by hour. Set swaps in a value
 * grid and a count grid of the same shape; every cell of both is read, so each must be at least 7
 * by 24. OnRender finds the best value among cells whose count is above zero and shades each such
 * cell by its share of it. It then labels every third hour and, while the pointer is over a cell,
 * draws a tooltip with its value and count.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Uplink.Ui;

/// <summary>Seven rows from Monday by 24 hours. Green is near the best hour, red is half of it or less;
/// a cell with no data is left empty.</summary>
public sealed class Heatmap : FrameworkElement
{
    public Func<double, string> Format = v => v.ToString("0");
    private double[,] _grid = new double[7, 24];
    private int[,] _count = new int[7, 24];
    private Point? _hover;

    public Heatmap() { Height = 7 * 24 + 20; MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); }; MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); }; }

    public void Set(double[,] grid, int[,] counts)
    {
        _grid = grid;
        _count = counts;
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LineChart.Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Row 0 gives (0 + 1) % 7 = 1, Monday, and row 6 gives 0, Sunday; callers take the first three
    /// letters of the English enum name.
    /// </summary>
    private static string Day(int row) => ((DayOfWeek)((row + 1) % 7)).ToString();

    // From red at half the best or less, through amber, to green at the best.
    private static Brush Shade(double ratio)
    {
        // Ratios of 0.5 or less give t = 0, pure Bad, and a ratio of 1 gives pure Good. A ratio of
        // 0.75 gives t = 0.5, exactly Watch, and 0.875 gives t = 0.75 and f = 0.5, halfway from
        // Watch to Good.
        double t = Math.Clamp((ratio - 0.5) / 0.5, 0, 1);
        var (a, b) = t < 0.5 ? (Kit.Bad.Color, Kit.Watch.Color) : (Kit.Watch.Color, Kit.Good.Color);
        double f = t < 0.5 ? t * 2 : t * 2 - 1;
        byte Mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * f);
        return new SolidColorBrush(Color.FromRgb(Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // The day column is as wide as the text Wed plus 10 pixels, and 18 pixels are kept below
        // the grid for hour labels.
        double left = Text("Wed", Kit.Dim).Width + 10, bottom = h - 18;
        double cw = (w - left) / 24, ch = bottom / 7;
        if (cw < 4 || ch < 4) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // makes the empty panel hit-testable
        // Cells with no count never raise best, even if the grid holds a value there. If best
        // stays 0, every cell is drawn empty.
        double best = 0;
        for (int d = 0; d < 7; d++)
            for (int hr = 0; hr < 24; hr++)
                if (_count[d, hr] > 0) best = Math.Max(best, _grid[d, hr]);

        for (int d = 0; d < 7; d++)
        {
            var day = Text(Day(d)[..3], Kit.Dim);
            dc.DrawText(day, new Point(0, d * ch + (ch - day.Height) / 2));
            for (int hr = 0; hr < 24; hr++)
            {
                var fill = _count[d, hr] > 0 && best > 0 ? Shade(_grid[d, hr] / best) : Kit.Panel2;
                dc.DrawRoundedRectangle(fill, null, new Rect(left + hr * cw + 1, d * ch + 1, cw - 2, ch - 2), 3, 3);
            }
        }
        for (int hr = 0; hr < 24; hr += 3)
        {
            var t = Text($"{hr:00}", Kit.Dim);
            dc.DrawText(t, new Point(left + (hr + 0.5) * cw - t.Width / 2, bottom + 3));
        }

        if (_hover is not Point hp || hp.X < left || hp.Y >= bottom) return;
        // Both indices are clamped to the last row and column. The earlier checks keep the pointer
        // right of the day labels and above the hour labels, so neither goes negative.
        int row = Math.Min(6, (int)(hp.Y / ch)), col = Math.Min(23, (int)((hp.X - left) / cw));
        // The end hour wraps, so the last column reads 23:00–00:00.
        var tip = new List<(FormattedText Text, Brush? Swatch)> { (Text($"{Day(row)} {col:00}:00–{(col + 1) % 24:00}:00", Kit.Dim), null) };
        int n = _count[row, col];
        tip.Add(n > 0 ? (Text($"{Format(_grid[row, col])}  ·  {n} test{(n == 1 ? "" : "s")}", Kit.Fg, 12), best > 0 ? Shade(_grid[row, col] / best) : Kit.Panel2)
                      : (Text("No tests in this hour yet", Kit.Fg, 12), null));
        LineChart.DrawTip(dc, tip, left + (col + 0.5) * cw, hp.Y, 0, bottom, w);
    }
}
