namespace FenroDex.Services.Tens;

/// <summary>
/// The Bluetooth LE transport needs the Windows SDK, which the tests do not build against.
/// JumperController names it for real hardware; the tests only ever use the simulator.
/// </summary>
public sealed class BleTensTransport : ITensTransport
{
    public bool IsConnected => false;
    public bool IsSimulated => false;
    public string DeviceLabel => string.Empty;
    /// <summary>
    /// Subscribers are ignored because this transport never raises any event.
    /// </summary>
    public event Action<string>? DataReceived { add { } remove { } }
    public event Action<bool>? ConnectionChanged { add { } remove { } }
    public event Action<string>? Log { add { } remove { } }

    /// <summary>
    /// Any call that would reach the radio throws PlatformNotSupportedException, so a test that
    /// strays onto the hardware path fails.
    /// </summary>
    public Task<IReadOnlyList<TensDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken ct) => throw new PlatformNotSupportedException();
    public Task<bool> ConnectAsync(string address, string nameFilter, CancellationToken ct) => throw new PlatformNotSupportedException();
    /// <summary>
    /// Disconnect and dispose complete as no-ops so that cleanup still works.
    /// </summary>
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task<bool> SendAsync(string command, CancellationToken ct) => throw new PlatformNotSupportedException();
    public Task<string> ProbeAsync(string address, string nameFilter, CancellationToken ct) => throw new PlatformNotSupportedException();
    public Task<string> PairAsync(string address, string nameFilter, CancellationToken ct) => throw new PlatformNotSupportedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
