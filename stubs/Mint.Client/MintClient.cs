// Stand-in for Mint.Client, the maker's licensing and update client, which no registry serves and
// whose servers cannot be reached. The trial counts from the first run; the licence server always
// refuses, so nothing here makes a copy licensed; the update server is never reached; install
// counting sends nothing and only keeps the choice.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public bool IsFreeApp { get; init; }
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
}

public enum LicenceState { Licensed, InTrial, TrialExpired, Revoked, NeedsCheck, VersionNotCovered }

public enum CheckOutcome { Confirmed, Unreachable, Ended }

public sealed class LicenceInfo
{
    public DateOnly UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; init; }
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    public bool CanRun => State is LicenceState.Licensed or LicenceState.InTrial;
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class UpdateCheck
{
    public UpdateInfo? Update { get; init; }
    public bool UpdateAvailable { get; init; }
    public string LatestVersion { get; init; } = "";
    public bool Entitled { get; init; }
    public string RenewUrl { get; init; } = "";
}

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintClient(MintOptions options)
{
    private string FirstRunFile => Path.Combine(options.DataDirectory, "first-run");
    private string CountingFile => Path.Combine(options.DataDirectory, "install-counting");

    /// <summary>The trial, counted in whole days from the first run on this PC.</summary>
    public LicenceStatus GetStatus()
    {
        Directory.CreateDirectory(options.DataDirectory);
        if (!File.Exists(FirstRunFile)) File.WriteAllText(FirstRunFile, DateTime.UtcNow.ToString("o"));
        // A first run that cannot be read counts as long ago.
        var left = DateTime.TryParse(File.ReadAllText(FirstRunFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var first)
            ? Math.Min(options.TrialDays, options.TrialDays - (int)(DateTime.UtcNow - first).TotalDays)
            : 0;
        return left > 0
            ? new LicenceStatus(LicenceState.InTrial, $"The trial has {left} day{(left == 1 ? "" : "s")} left.") { TrialDaysLeft = left }
            : new LicenceStatus(LicenceState.TrialExpired, "The trial has ended.");
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "This licence key could not be activated: the licence server refused it.", GetStatus()));

    public Task<CheckResult> RefreshAsync(bool force) => Task.FromResult(new CheckResult(CheckOutcome.Unreachable, GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevated) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = elevated ? "runas" : "" })?.Dispose();

    public bool IsInstallCountingEnabled => File.Exists(CountingFile) && File.ReadAllText(CountingFile).Trim() == "on";

    public void SetInstallCountingEnabled(bool on)
    {
        Directory.CreateDirectory(options.DataDirectory);
        File.WriteAllText(CountingFile, on ? "on" : "off");
    }
}
