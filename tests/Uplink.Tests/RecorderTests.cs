/*
 * Runs the recorder through Running against a fresh data folder and polls the Db with
 * Support.WaitFor until the expected effect appears or the given seconds pass. The effects are a
 * live snapshot with raw samples, an outage opened and closed, a loss alert, a manual full test
 * and a quick check. Settings are saved before the recorder starts so its first pass sees them.
 * The full test expects a server naming itself LOCAL, as stubs/SpeedServer does.
 */
using System.Net.NetworkInformation;
using Uplink.Core;

namespace Uplink.Tests;

public class RecorderTests
{
    [Fact]
    public void Recording_leaves_a_live_snapshot_and_ten_second_samples()
    {
        Support.FreshData();
        using var db = new Db();
        using (new Running())
            Assert.True(Support.WaitFor(() => db.GetSeries(Db.Raw, 0, Fmt.Now).Ts.Length > 0, 30));

        var live = db.GetState<Snapshot>("live")!;
        Assert.True(Fmt.Now - live.Ts < 10);
        Assert.Equal("service", live.Mode);
        Assert.True(live.Online);
        Assert.NotNull(live.InternetMs);
        var s = db.GetSeries(Db.Raw, 0, Fmt.Now);
        // Raw sample times fall on RawBucketSec boundaries, and the first sample has an inet_ms
        // reading.
        Assert.Equal(0, s.Ts[0] % Recorder.RawBucketSec);
        Assert.False(double.IsNaN(s.Cols[3][0]));
    }

    [Fact]
    public void Outage_is_opened_with_its_cause_alerted_and_closed()
    {
        // Switching ICMP replies off is only safe in a namespace of our own.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces(), n => Assert.Equal(NetworkInterfaceType.Loopback, n.NetworkInterfaceType));
        const string echo = "/proc/sys/net/ipv4/icmp_echo_ignore_all";
        Support.FreshData();
        using var db = new Db();
        db.SaveSettings(new Settings { AutoTest = false, QuickCheck = false });
        var alerts = new List<string>();
        bool Alerted(string key) { alerts.AddRange(db.TakeUnshownAlerts().Select(a => a.Key)); return alerts.Contains(key); }
        try
        {
            // Writing 1 makes the Linux kernel ignore all echo requests, so every ping goes
            // unanswered and the cause is expected to be adapter. The finally block writes 0 back
            // even when an assertion fails.
            File.WriteAllText(echo, "1");
            using var rec = new Running();
            Assert.True(Support.WaitFor(() => Alerted("down"), 60));
            var open = Assert.Single(db.Outages(0));
            Assert.Null(open.End);
            Assert.Equal("adapter", open.Cause);
            Assert.False(db.GetState<Snapshot>("live")!.Online);

            File.WriteAllText(echo, "0");
            Assert.True(Support.WaitFor(() => Alerted("restored"), 20));
            var closed = Assert.Single(db.Outages(0));
            // The outage lasted at least 20 seconds between being opened and closed.
            Assert.True(closed.End >= closed.Start + 20);
        }
        finally { File.WriteAllText(echo, "0"); }
    }

    [Fact]
    public void Packet_loss_over_ten_minutes_raises_an_alert()
    {
        Support.FreshData();
        using var db = new Db();
        db.SaveSettings(new Settings { AutoTest = false, QuickCheck = false, LossAlertPct = 5 });
        // Sixty samples at 10-second steps, from now − 590 to now, fill the last ten minutes with
        // 50% inet_loss, well over the 5% alert level.
        long now = Fmt.Now / 10 * 10;
        for (long ts = now - 590; ts <= now; ts += 10)
        {
            var v = new double?[Col.Names.Length];
            v[6] = 50;
            db.InsertRaw(ts, v);
        }
        using (new Running())
            Assert.True(Support.WaitFor(() => db.TakeUnshownAlerts().Any(a => a.Key == "loss"), 75));
    }

    [Fact]
    public void Test_request_runs_a_full_test_against_the_server()
    {
        Support.FreshData();
        using var db = new Db();
        db.SaveSettings(new Settings { QuickCheck = false });
        // The request is stored before the recorder starts. The wait ends once a test is stored
        // and test_live shows an empty phase, meaning no test runs.
        db.SetState("test_request", new TestRequest { Ts = Fmt.Now });
        using (new Running())
            Assert.True(Support.WaitFor(() => db.LastTest() is not null && db.GetState<TestLive>("test_live")!.Phase == "", 60));

        var t = db.LastTest()!;
        Assert.True(t.Ok, t.Error);
        Assert.Equal("manual", t.Kind);
        Assert.True(t.Down > 0 && t.Up > 0 && t.Ping > 0);
        Assert.Contains("LOCAL", t.Server);
        Assert.True(t.Bytes > 0);
    }

    [Fact]
    public void Quick_check_is_stored_within_its_first_minute_and_a_half()
    {
        Support.FreshData();
        using var db = new Db();
        // With AutoTest off, only quick checks run. The quick_down column must get a value within
        // 90 seconds, and no stored test must appear.
        db.SaveSettings(new Settings { AutoTest = false, QuickCheck = true });
        using (new Running())
            Assert.True(Support.WaitFor(() => db.GetSeries(Db.Raw, 0, Fmt.Now).Cols[14].Any(v => v > 0), 90));
        Assert.Null(db.LastTest());
    }
}
