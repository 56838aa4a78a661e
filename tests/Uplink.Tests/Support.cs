using Uplink.Core;

// The tests point UPLINK_DATA, UPLINK_SPEED_SERVER and the namespace's ICMP replies at themselves: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uplink.Tests;

static class Support
{
    /// <summary>Points the program at a new, empty data folder.</summary>
    public static void FreshData() =>
        Environment.SetEnvironmentVariable("UPLINK_DATA", Path.Combine(Path.GetTempPath(), "uplink-test-" + Guid.NewGuid().ToString("N")));

    public static bool WaitFor(Func<bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // done is checked before the deadline, so a condition that turns true on the last poll
            // still counts.
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(500);
        }
        return true;
    }
}

/// <summary>A recorder running on its own thread, as the service runs it, until disposed.</summary>
sealed class Running : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;

    public Running()
    {
        _thread = new Thread(() => new Recorder("service").Run(_stop.Token));
        _thread.Start();
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Join waits for Run to return, so the recorder is no longer writing when the Db is
        // disposed or the next test starts.
        _thread.Join();
    }
}
