/*
 * Tests the Db store, each against a data folder reset by Support.FreshData before a new Db opens
 * on it. Raw samples are rolled up to minutes with per-column max, sum or average, and usage is
 * totalled from rolled and raw rows. Alerts obey their cooldown and are handed out once. Stored
 * tests are filtered by outcome and kind, and settings round-trip.
 */
using Uplink.Core;

namespace Uplink.Tests;

public class DbTests
{
    /// <summary>
    /// The start of the minute ten minutes ago. For example, a Now of 1000 gives 1000 / 60 = 16,
    /// minus 10 is 6, times 60 is 360.
    /// </summary>
    private static readonly long Minute = (Fmt.Now / 60 - 10) * 60;

    /// <summary>
    /// Only router_ms, router_max and down_bytes are set; every other column stays null.
    /// </summary>
    private static double?[] Sample(double ms, double bytes)
    {
        var v = new double?[Col.Names.Length];
        v[0] = v[1] = ms;
        v[12] = bytes;
        return v;
    }

    private static Db Fresh()
    {
        Support.FreshData();
        return new Db();
    }

    [Fact]
    public void Rollup_keeps_the_max_the_sum_or_the_average_of_each_column()
    {
        using var db = Fresh();
        db.InsertRaw(Minute, Sample(10, 1000));
        db.InsertRaw(Minute + 10, Sample(30, 500));
        db.InsertRaw(Minute + 60, Sample(99, 7)); // the next minute
        // Rolling up to Minute + 60 closes only the first minute, so the sample at Minute + 60
        // stays out. That minute holds the average (10 + 30) / 2 = 20, the max 30 for router_max,
        // the sum 1500 for down_bytes, and NaN for inet_ms, which no sample set.
        db.Rollup(Db.Minute, 60, Minute + 60);

        var s = db.GetSeries(Db.Minute, 0, Fmt.Now);
        Assert.Equal([Minute], s.Ts);
        Assert.Equal(20, s.Cols[0][0]);
        Assert.Equal(30, s.Cols[1][0]);
        Assert.Equal(1500, s.Cols[12][0]);
        Assert.True(double.IsNaN(s.Cols[3][0]));
    }

    [Fact]
    public void UsageSince_adds_raw_samples_newer_than_the_last_closed_minute()
    {
        using var db = Fresh();
        db.InsertRaw(Minute, Sample(1, 1000));
        db.Rollup(Db.Minute, 60, Minute + 60);
        db.InsertRaw(Minute + 30, Sample(1, 50));  // already in the minute: not counted twice
        db.InsertRaw(Minute + 70, Sample(1, 200));

        // The 1000 from the closed minute plus the 200 from Minute + 70 make 1200. The 50 at
        // Minute + 30 lies inside the rolled minute and is left out.
        Assert.Equal(1200, db.UsageSince(Minute).Down);
    }

    [Fact]
    public void UsageDaily_adds_up_each_local_day_newest_first()
    {
        using var db = Fresh();
        long yesterday = Fmt.Unix(DateTime.Today.AddDays(-1)), before = Fmt.Unix(DateTime.Today.AddDays(-2));
        db.InsertRaw(before + 60, Sample(1, 300));
        db.InsertRaw(yesterday + 60, Sample(1, 100));
        db.InsertRaw(yesterday + 120, Sample(1, 50));
        db.Rollup(Db.Minute, 60, Fmt.Now);

        // Three days are asked for, but today holds no samples and so gives no entry. Yesterday
        // adds 100 + 50 = 150 and comes first.
        var days = db.UsageDaily(3);
        Assert.Equal([DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-2)], days.Select(d => d.Day));
        Assert.Equal([150, 300], days.Select(d => d.Down));
    }

    [Fact]
    public void Alerts_keep_their_cooldown_and_are_taken_once()
    {
        using var db = Fresh();
        // A second down alert within the 3600-second cooldown is refused, while restored, added
        // without a cooldown, is kept both times.
        Assert.True(db.AddAlert("down", 2, "Down", "m", cooldown: 3600));
        Assert.False(db.AddAlert("down", 2, "Down", "again", cooldown: 3600));
        Assert.True(db.AddAlert("restored", 1, "Back", "m"));
        Assert.True(db.AddAlert("restored", 1, "Back", "m"));

        Assert.Equal(["down", "restored", "restored"], db.TakeUnshownAlerts().Select(a => a.Key));
        Assert.Empty(db.TakeUnshownAlerts());
    }

    [Fact]
    public void LastTest_filters_by_outcome_and_kind()
    {
        using var db = Fresh();
        db.AddTest(100, "auto", new TestResult { Ok = true, Down = 50 }, false);
        db.AddTest(200, "manual", new TestResult { Ok = true, Down = 60 }, true);
        db.AddTest(300, "auto", new TestResult { Error = "Refused" }, false);

        Assert.Equal("Refused", db.LastTest()!.Error);
        Assert.Equal(200, db.LastTest(okOnly: true)!.Ts);
        Assert.Equal(300, db.LastTest(kind: "auto")!.Ts);
        Assert.Equal(100, db.LastTest(true, "auto")!.Ts);
        // LastTests leaves out the failed test and lists the two successful ones, newest first.
        Assert.Equal([60, 50], db.LastTests(5).Select(t => t.Down));
    }

    [Fact]
    public void Settings_are_saved_and_loaded_back()
    {
        using var db = Fresh();
        // With nothing saved, the interval loads as 60 minutes.
        Assert.Equal(60, db.LoadSettings().TestIntervalMinutes);
        db.SaveSettings(new Settings { PlanDown = 500, UsesGaming = true, QuickCheck = false, RetentionDays = 30 });

        var s = db.LoadSettings();
        Assert.Equal((500.0, true, false, 30), (s.PlanDown, s.UsesGaming, s.QuickCheck, s.RetentionDays));
    }
}
