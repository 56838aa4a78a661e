/*
 * Holds one chart line's name, data values, stroke brush and fill flag as plain mutable fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Uplink.Ui;

public sealed class ChartSeries
{
    public string Name = "";
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public double[] Values = Array.Empty<double>();
    public Brush Stroke = Kit.Accent;
    public bool Fill;
}
