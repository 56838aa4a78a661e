/*
 * Keeps only the indexes where column 14 is not NaN, returning their timestamps and values as two
 * aligned arrays.
 */
using System.Linq;
using Uplink.Core;

namespace Uplink.Ui
{
    internal static class QuickSeries
    {
        public static (long[] ts, double[] avg) From(SeriesData s)
        {
            var idx = Enumerable.Range(0, s.Ts.Length).Where(i => !double.IsNaN(s.Cols[14][i])).ToArray();
            return (idx.Select(i => s.Ts[i]).ToArray(), idx.Select(i => s.Cols[14][i]).ToArray());
        }
    }
}
