using System;

namespace FenroDex;

/// <summary>Timings the view model runs on.</summary>
public static class AppConfig
{
    /// <summary>How often the gift catalog is fetched again while the app runs.</summary>
    public static readonly TimeSpan GiftCatalogRefreshInterval = TimeSpan.FromHours(6);

    /// <summary>How often the licence is checked again with the licence server.</summary>
    public static readonly TimeSpan LicenseRevalidateInterval = TimeSpan.FromHours(1);

    /// <summary>Wait before reconnecting to OBS after the link dropped.</summary>
    public static readonly TimeSpan ObsReconnectDelay = TimeSpan.FromSeconds(5);

    /// <summary>Least time between two requests sent to OBS.</summary>
    public static readonly TimeSpan ObsMinSendInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>Least time between two PiShock operations.</summary>
    public static readonly TimeSpan PiShockRateLimit = TimeSpan.FromMilliseconds(250);
}
