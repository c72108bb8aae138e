namespace FenroDex.Services;

/// <summary>Where <see cref="PiShockSerialService"/> stands with the USB hub.</summary>
public enum PiShockUsbState
{
    /// <summary>
    /// First member, so an unassigned field of this type reads as Off.
    /// </summary>
    Off,
    Searching,
    NotFound,
    Connecting,
    Connected,
    PortBusy,
    Error,
}
