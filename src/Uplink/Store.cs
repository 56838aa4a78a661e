using Mint.Client;
using Uplink.Core;

namespace Uplink;

/// <summary>
/// Uplink's licence wiring.
/// A Free app, so there is no trial.
/// </summary>
public static class Store
{
    public const string LiveServerUrl = "https://licensing.example";

    // The product's own key - distinct from the app's update-signing key.
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";

    // For verifying signed product updates.
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>
    /// Server and site both resolve to the live URL.
    /// </summary>
    public static string ServerUrl => LiveServerUrl;
    public static string SiteUrl => LiveServerUrl;
    public static string ProductUrl => "https://licensing.example/p/uplink";
    public const string Product = "uplink";
    public static readonly DateOnly ReleasedOn = new(2026, 10, 15);
    public static string Version
    {
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
              return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>Set when a newer build is available.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    private static MintClient? _client;
    /// <summary>
    /// Created on first access and shared after; NewClient returns a separate instance built from
    /// the same options.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(Options());

    public static MintClient NewClient() => new(Options());

    /// <summary>
    /// Licence state lives in a "Licence" folder under Paths.DataDir.
    /// </summary>
    private static MintOptions Options() => new()
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        IsFreeApp = true,
        DataDirectory = System.IO.Path.Combine(Paths.DataDir, "Licence"),
    };
}
