/*
 * Keeps the app's licensing state in static members and shares it with the UI. Client is a
 * MintClient that is created once from the constants and then reused. Status caches the client's
 * LicenceStatus and reloads it through Reload when it is read 60 or more Fmt.Now units after the
 * last load. Set stores a status returned by the client and raises Changed. Reload does not raise
 * Changed.
 */
using System.Windows;
using Mint.Client;
using Uplink.Core;

namespace Uplink;

public static class Licensing
{
    public const string ServerUrl = "https://licensing.example";
    public const string Product = "uplink";

    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;

    public static readonly DateOnly ReleasedOn = new DateOnly(2026, 10, 9);

    private static MintClient? _client;
    /// <summary>
    /// This status is used until a Reload succeeds. _statusAt starts at zero, so the first read of
    /// Status reloads unless Fmt.Now is below 60.
    /// </summary>
    private static LicenceStatus _status = new(LicenceState.InTrial, "");
    private static long _statusAt;

    /// Raised after the licence state changes.
    public static event Action? Changed;

    public static string StoreUrl => $"{ServerUrl}/p/{Product}";
    public static string ManageUrl => $"{ServerUrl}/licence";

    public static string Version
    {
        get
        {
            System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static UpdateInfo? PendingUpdate { get; set; }

    public static MintClient Client =>
        _client ??= new MintClient(new MintOptions
        {
            ServerUrl = ServerUrl,
            Product = Product,
            AppVersion = Version,
            ReleasedOn = ReleasedOn,
            LicencePublicKey = LicencePublicKey,
            ReleasePublicKey = ReleasePublicKey,
            TrialDays = TrialDays,
            DataDirectory = System.IO.Path.Combine(Paths.DataDir, "Licence"),
        });

    public static LicenceStatus Status
    {
        get
        {
            // This is the cache window. Within 60 units of the last load or Set, the cached status
            // is returned without asking the client.
            if (Fmt.Now - _statusAt >= 60)
            {
                Reload();
            }

            return _status;
        }
    }

    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        // The timestamp is set before the attempt, so a failing client call is retried only after
        // another 60 units rather than on every read.
        _statusAt = Fmt.Now;
        try
        {
            // The client's DataDirectory sits under Paths.DataDir.
            Paths.EnsureDataDir();

            _status = Client.GetStatus();
        }
        catch (Exception ex)
        {
            // On failure the previous _status stays in place.
            Log.Write("Licence: " + ex.Message);
        }
    }

    /// <summary>
    /// Set restarts the cache window, so an immediate Status read returns this status instead of
    /// reloading over it.
    /// </summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Fmt.Now;
        Changed?.Invoke();
    }

    /// <summary>
    /// A TrialDaysLeft of 1 gets the singular form and 3 gives "Trial: 3 days left". Any unlisted
    /// state falls back to the enum name.
    /// </summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.InTrial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.NeedsCheck => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}
