/*
 * Estimates whether the internet plan covers what the household needs at a busy moment. Compute
 * takes the 95th percentile of this PC's per-minute peaks and adds fixed rates for the other
 * devices and for each use ticked in Settings. It compares that need with the plan's speeds, or
 * with the full tests' median speeds when no plan is entered. The result is an Advice whose
 * headline and tone follow from that comparison and whose lines show the figures behind it.
 */
namespace Uplink.Core;

/// <summary>What the Trends page says about the plan. Tone: 0 good, 1 accent, 2 watch, other neutral.</summary>
public sealed record Advice(string Headline, int Tone, List<string> Lines, string Caveat);

/// <summary>Does the plan fit what the household needs at a busy moment?</summary>
public static class PlanAdvice
{
    // Typical rates at a busy moment, in Mbit/s down and up, after providers' and services' published
    // guidance: an HD stream for each other device, 4K video, online gaming, an HD video call both
    // ways, and a fair share of the line for big downloads or backups.
    private const double PerDeviceDown = 5, PerDeviceUp = 1;
    /// <summary>
    /// Only the entries whose On returns true for the settings count, and their rates are added to
    /// the household allowance.
    /// </summary>
    private static readonly (string Name, Func<Settings, bool> On, double Down, double Up)[] Uses =
    [
        ("4K video", s => s.Uses4K, 25, 0),
        ("online gaming", s => s.UsesGaming, 3, 1),
        ("video calls", s => s.UsesCalls, 4, 4),
        ("big downloads or backups", s => s.UsesLargeFiles, 50, 10),
    ];

    private const int MinMinutes = 60;
    private const string Caveat = "Uplink sees only this PC's own traffic. The other devices are counted at typical rates for what " +
                                  "you ticked in Settings, and Wi-Fi limits in the home are not seen at all, so read this as a guide.";

    public static Advice Compute(IReadOnlyList<double> downPeaks, IReadOnlyList<double> upPeaks, double medianDown, double medianUp,
                                 Settings cfg, int days)
    {
        // Only the download count is checked. With fewer than an hour of minutes, or with no speed
        // to compare at 123, the advice has neutral tone 3 and gives no verdict.
        if (downPeaks.Count < MinMinutes)
            return new("Not enough readings yet", 3,
                [$"Plan advice needs at least an hour of readings from this PC; the last {days} days hold {downPeaks.Count} minutes."], Caveat);
        // An entered plan takes priority over measured medians. haveUp can still be 0 when the
        // plan has no upload figure, and then the upload check at 146 is skipped.
        bool plan = cfg.PlanDown > 0;
        double haveDown = plan ? cfg.PlanDown : medianDown, haveUp = plan ? cfg.PlanUp : medianUp;
        if (haveDown <= 0)
            return new("Nothing to compare with yet", 3,
                ["Enter your plan's speeds in Settings, or let a full test run, to compare them with what the household needs."], Caveat);

        // This PC is already covered by its own percentile, so it is subtracted. One device, or
        // zero, leaves no others.
        int others = Math.Max(0, cfg.HouseholdDevices - 1);
        var uses = Uses.Where(u => u.On(cfg)).ToList();
        // For example, 3 devices with 4K and calls ticked gives 2 others, so 2×5+25+4 = 39 down
        // and 2×1+0+4 = 6 up.
        double houseDown = others * PerDeviceDown + uses.Sum(u => u.Down), houseUp = others * PerDeviceUp + uses.Sum(u => u.Up);
        double pcDown = P95(downPeaks), pcUp = P95(upPeaks);
        double needDown = pcDown + houseDown, needUp = pcUp + houseUp;

        var lines = new List<string> { $"This PC at its busiest: {Fmt.Mbps(pcDown)} down, {Fmt.Mbps(pcUp)} up (95th percentile of {downPeaks.Count} minutes)." };
        if (houseDown + houseUp > 0)
        {
            // An empty first item stands for "no other devices" and is filtered out, so the join
            // never starts with a stray comma.
            var what = uses.Select(u => u.Name).Prepend(others > 0 ? $"{others} other device{(others == 1 ? "" : "s")}" : "").Where(s => s != "");
            lines.Add($"Allowed for {string.Join(", ", what)}: {Fmt.Mbps(houseDown)} down, {Fmt.Mbps(houseUp)} up.");
        }
        lines.Add($"Needed at a busy moment: {Fmt.Mbps(needDown)} down, {Fmt.Mbps(needUp)} up.");
        lines.Add(plan ? $"Your plan: {Fmt.Mbps(cfg.PlanDown)} down" + (cfg.PlanUp > 0 ? $", {Fmt.Mbps(cfg.PlanUp)} up." : ".")
                       : $"No plan entered, so this goes by the full tests' median: {Fmt.Mbps(medianDown)} down, {Fmt.Mbps(medianUp)} up.");
        if (plan && medianDown > 0)
            lines.Add($"Full tests measured a median of {Fmt.Mbps(medianDown)} down, {medianDown / cfg.PlanDown * 100:0}% of the plan" +
                      (medianDown < cfg.PlanDown * 0.8 ? ": well under it, worth raising with the provider." : "."));

        // The plan counts as tight once the need passes 80% of it. With 100 down available, a need
        // of 85 is tight. A need of 49 needs at least 196 down to count as far more than needed.
        if (needDown > haveDown * 0.8 || (haveUp > 0 && needUp > haveUp * 0.8))
            return new("Your plan is tight for this household", 2, lines, Caveat);
        if (haveDown >= needDown * 4)
            return new("Your plan is far more than this household needs", 1, lines, Caveat);
        return new("Your plan fits this household", 0, lines, Caveat);
    }

    private static double P95(IReadOnlyList<double> v)
    {
        if (v.Count == 0) return 0;
        var sorted = v.OrderBy(x => x).ToArray();
        // Nearest-rank percentile. With 60 values, ceiling(57) - 1 gives index 56, the 57th
        // smallest.
        return sorted[(int)Math.Ceiling(sorted.Length * 0.95) - 1];
    }
}
