namespace Uplink.Core;

/// <summary>Times as Unix seconds, and the numbers the pages and alerts show.</summary>
public static class Fmt
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static long Unix(DateTime at) => new DateTimeOffset(at).ToUnixTimeSeconds();
    public static DateTime Local(long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;

    /// <summary>A length of time: "40 s", "12 min", "3 h 5 min", "2 days 4 h".</summary>
    public static string Span(long sec)
    {
        sec = Math.Max(0, sec);
        if (sec < 60) return $"{sec} s";
        if (sec < 3600) return sec < 600 && sec % 60 != 0 ? $"{sec / 60} min {sec % 60} s" : $"{sec / 60} min";
        if (sec < 86400) return $"{sec / 3600} h {sec % 3600 / 60} min";
        return $"{sec / 86400} day{(sec < 172800 ? "" : "s")} {sec % 86400 / 3600} h";
    }

    public static string Ago(long sec) => sec < 10 ? "just now" : Span(sec < 3600 ? sec : sec / 60 * 60) + " ago";

    public static string Mbps(double v) => double.IsNaN(v) ? "–" : v.ToString(v >= 100 ? "0" : "0.0") + " Mbps";
    public static string MbpsAxis(double v) => v >= 1000 ? $"{v / 1000:0.#} Gbps" : $"{v:0.#} Mbps";
    public static string Ms(double v) => double.IsNaN(v) ? "–" : v.ToString(v < 10 ? "0.0" : "0") + " ms";
    public static string Num(double v) => v.ToString("#,0.##");

    /// <summary>Bytes in decimal units, as providers count data.</summary>
    public static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int u = 0;
        while (Math.Abs(bytes) >= 1000 && u < units.Length - 1) { bytes /= 1000; u++; }
        return bytes.ToString(u == 0 ? "0" : bytes < 100 ? "0.0" : "0") + " " + units[u];
    }

    /// <summary>Bytes per second to Mbit/s.</summary>
    public static double ToMbps(double bytesPerSec) => bytesPerSec * 8 / 1e6;
}
