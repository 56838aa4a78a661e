namespace Uplink.Core;

/// <summary>The sample columns, by the index Recorder.Accumulate fills.</summary>
public static class Col
{
    public static readonly string[] Names =
    [
        "router_ms", "router_max", "router_loss", "inet_ms", "inet_max", "jitter", "inet_loss",
        "down", "up", "down_peak", "up_peak", "online", "down_bytes", "up_bytes", "quick_down", "use_down_peak", "use_up_peak",
    ];

    /// <summary>Worst or peak readings: a coarser bucket keeps the highest.</summary>
    public static bool IsMax(int i) => i is 1 or 4 or 9 or 10 or 15 or 16;

    /// <summary>Volumes: a coarser bucket adds them up. The rest are averaged.</summary>
    public static bool IsSum(int i) => i is 12 or 13;
}
