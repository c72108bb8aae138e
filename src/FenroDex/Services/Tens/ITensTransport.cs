namespace FenroDex.Services.Tens;

/// <summary>
/// The link to a TENS unit: lines of ASCII out, notifications of ASCII back. Implemented by the
/// Bluetooth LE transport and by the simulator; <see cref="JumperController"/> talks only to this.
/// </summary>
public interface ITensTransport : IAsyncDisposable
{
    bool IsConnected { get; }
    bool IsSimulated { get; }
    string DeviceLabel { get; }

    /// <summary>Raw text received from the unit; not split into frames.</summary>
    event Action<string>? DataReceived;
    event Action<bool>? ConnectionChanged;
    event Action<string>? Log;

    Task<IReadOnlyList<TensDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken ct);
    Task<bool> ConnectAsync(string address, string nameFilter, CancellationToken ct);
    Task DisconnectAsync();
    Task<bool> SendAsync(string command, CancellationToken ct);
    Task<string> ProbeAsync(string address, string nameFilter, CancellationToken ct);
    Task<string> PairAsync(string address, string nameFilter, CancellationToken ct);
}
