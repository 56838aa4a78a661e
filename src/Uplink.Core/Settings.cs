/*
 * User preferences, which Db stores as one JSON blob under the "settings" state key and reads back
 * through LoadSettings.
 */
namespace Uplink.Core;

/// <summary>
/// System.Text.Json fills these properties, so a saved blob that lacks a property keeps the
/// initializer default shown here.
/// </summary>
public sealed class Settings
{
    public double PlanDown { get; set; }
    public double PlanUp { get; set; }
    public int HouseholdDevices { get; set; }
    public bool Uses4K { get; set; }
    public bool UsesGaming { get; set; }
    public bool UsesCalls { get; set; }
    public bool UsesLargeFiles { get; set; }
    public bool AutoTest { get; set; } = true;
    public int TestIntervalMinutes { get; set; } = 60;
    public bool WaitWhenBusy { get; set; } = true;
    public bool QuickCheck { get; set; } = true;
    public bool AlertsEnabled { get; set; } = true;
    public double SlowPct { get; set; } = 60;
    public double LossAlertPct { get; set; } = 5;
    public int RetentionDays { get; set; } = 90;
}
