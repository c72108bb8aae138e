namespace FenroDex;

public static class AppConstants
{
    /// <summary>Where the browser-source overlay pages are served from.</summary>
    public const string OverlayBaseUrl = "https://overlays.example/overlays";
}
