/*
 * Checks the Tone and Lines that PlanAdvice.Compute gives for readings held at 10 Mbit/s, against
 * various plans, household settings and measured medians. By these tests, Tone 3 is no verdict, 2
 * is watch, and 1 is a plan more than needed.
 */
using Uplink.Core;

namespace Uplink.Tests;

public class PlanAdviceTests
{
    private static readonly double[] TwoHours = Enumerable.Repeat(10.0, 120).ToArray(); // this PC peaks at 10 Mbit/s

    [Fact]
    public void Less_than_an_hour_of_readings_gives_no_verdict()
    {
        // 59 readings, one short of the hour that a verdict needs by the test's name.
        var r = PlanAdvice.Compute(TwoHours[..59], TwoHours[..59], 0, 0, new Settings { PlanDown = 100 }, 30);
        Assert.Equal(3, r.Tone);
    }

    [Fact]
    public void A_household_that_needs_more_than_the_plan_is_told_to_watch()
    {
        var cfg = new Settings { PlanDown = 50, PlanUp = 10, HouseholdDevices = 4, Uses4K = true, UsesCalls = true };
        Assert.Equal(2, PlanAdvice.Compute(TwoHours, TwoHours, 0, 0, cfg, 30).Tone);
    }

    [Fact]
    public void A_plan_several_times_the_need_is_more_than_needed()
    {
        var r = PlanAdvice.Compute(TwoHours, TwoHours, 0, 0, new Settings { PlanDown = 1000, PlanUp = 100 }, 30);
        Assert.Equal(1, r.Tone);
        Assert.Equal(0, PlanAdvice.Compute(TwoHours, TwoHours, 0, 0, new Settings { PlanDown = 30, PlanUp = 20 }, 30).Tone);
    }

    [Fact]
    public void A_median_well_under_the_plan_is_reported()
    {
        // A measured median of 40 against a 100 plan is reported as 40%.
        var r = PlanAdvice.Compute(TwoHours, TwoHours, 40, 10, new Settings { PlanDown = 100 }, 30);
        Assert.Contains(r.Lines, l => l.Contains("40%") && l.Contains("well under"));
    }

    [Fact]
    public void With_no_plan_the_need_is_held_against_the_measured_median()
    {
        // With no plan set, a median of 11 is held against the need and gives watch, while 500
        // gives more than needed.
        Assert.Equal(2, PlanAdvice.Compute(TwoHours, TwoHours, 11, 50, new Settings(), 30).Tone);
        Assert.Equal(1, PlanAdvice.Compute(TwoHours, TwoHours, 500, 50, new Settings(), 30).Tone);
    }
}
