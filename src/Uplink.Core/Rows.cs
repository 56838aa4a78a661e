namespace Uplink.Core;

/// <summary>The recorder's latest reading, kept as the <c>live</c> state.</summary>
public sealed class Snapshot
{
    public long Ts { get; set; }
    public string Mode { get; set; } = "";
    public int Pid { get; set; }
    public string Machine { get; set; } = "";
    public bool Online { get; set; }
    public string Cause { get; set; } = "";
    public long Since { get; set; }
    public double? RouterMs { get; set; }
    public double? InternetMs { get; set; }
    public double Down { get; set; }
    public double Up { get; set; }
    public string Adapter { get; set; } = "";
    public string Gateway { get; set; } = "";
    public double LinkMbps { get; set; }
    public double? QuickMbps { get; set; }
    public long QuickTs { get; set; }
    public bool Testing { get; set; }
    public long NextTest { get; set; }
    public bool Waiting { get; set; }
}

/// <summary>A running speed test's progress, the <c>test_live</c> state; an empty Phase means none runs.</summary>
public sealed class TestLive
{
    public long Ts { get; set; }
    public string Phase { get; set; } = "";
    public double Mbps { get; set; }
    public double Progress { get; set; }
}

/// <summary>The window asking the recorder for a test, the <c>test_request</c> state.</summary>
public sealed class TestRequest
{
    public long Ts { get; set; }
}

public sealed class SeriesData
{
    public long[] Ts { get; set; } = [];
    public double[][] Cols { get; set; } = Col.Names.Select(_ => Array.Empty<double>()).ToArray();
}

public class TestResult
{
    public bool Ok { get; set; }
    public double Down { get; set; }
    public double Up { get; set; }
    public double Ping { get; set; }
    public double Jitter { get; set; }
    public string Server { get; set; } = "";
    public string Asn { get; set; } = "";
    public string Ip { get; set; } = "";
    public long Bytes { get; set; }
    public string Error { get; set; } = "";
    /// <summary>Seconds the server asked to wait before the next test.</summary>
    public int RetryAfter { get; set; }
}

/// <summary>A test as the <c>tests</c> table keeps it.</summary>
public sealed class TestRow : TestResult
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Kind { get; set; } = "";
    public bool Busy { get; set; }
}

public sealed class OutageRow
{
    public long Id { get; set; }
    public long Start { get; set; }
    public long? End { get; set; }
    public string Cause { get; set; } = "";

    /// <summary>What a cause means, as a sentence without its full stop.</summary>
    public static string Describe(string cause) => cause switch
    {
        "adapter" => "Cause: this PC had no working network connection",
        "router" => "Cause: the router or your home network, as the router did not answer either",
        "isp" => "Cause: your internet provider, as the router answered and the internet did not",
        _ => "The cause is not known yet",
    };
}

public sealed class AlertRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Key { get; set; } = "";
    public int Severity { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
}
