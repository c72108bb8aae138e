namespace FenroDex.Services;

/// <summary>
/// A line-based link to a PiShock hub's serial port. <see cref="SerialPortLink"/> is the real one;
/// <see cref="PiShockSerialService"/> opens links through its <c>LinkFactory</c>.
/// </summary>
public interface IPiShockSerialLink : IDisposable
{
    /// <summary>
    /// PortName identifies the hub's port; IsOpen tells whether Open has brought the link up.
    /// </summary>
    string PortName { get; }
    bool IsOpen { get; }
    void Open();
    /// <summary>Blocks for the next line; throws <see cref="TimeoutException"/> when none came in time.</summary>
    string ReadLine();
    void WriteLine(string line);
}
