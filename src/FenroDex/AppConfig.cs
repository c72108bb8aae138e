namespace FenroDex;

/// <summary>Fixed timings and addresses the app runs on.</summary>
public static class AppConfig
{
    /// <summary>How often the gift catalogue is fetched again while the app runs.</summary>
    public static readonly TimeSpan GiftCatalogRefreshInterval = TimeSpan.FromHours(6);

    /// <summary>How often a linked licence is re-checked against the licence server mid-session.</summary>
    public static readonly TimeSpan LicenseRevalidateInterval = TimeSpan.FromHours(6);

    /// <summary>Smallest gap between two requests to OBS over its WebSocket.</summary>
    public static readonly TimeSpan ObsMinSendInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Wait before reconnecting to OBS after the link dropped.</summary>
    public static readonly TimeSpan ObsReconnectDelay = TimeSpan.FromSeconds(5);

    /// <summary>Smallest gap between two calls to the PiShock web API (the HTTP transport only).</summary>
    public static readonly TimeSpan PiShockRateLimit = TimeSpan.FromMilliseconds(500);

    /// <summary>Where the hosted overlay pages live; each reads its state from the local overlay server (?port=N).</summary>
    public const string OverlayBaseUrl = "https://overlay-host.example/overlays";
}
