/*
 * Defines the hub metadata and port-candidate records and a serial link that opens a port at
 * 115200 baud, 8N1, with no handshake and DTR and RTS off, exposing line-based reads and writes
 * through IPiShockSerialLink.
 */
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroDex.Services
{
    /// <summary>
    /// Hub metadata read from a PiShock WiFi Hub over serial.
    /// </summary>
    public sealed record PiShockHubInfo(
        int HubId,
        string FirmwareVersion,
        int HubType,
        bool CloudConnected,
        bool Claimed,
        IReadOnlyList<int> ShockerIds,
        IReadOnlyList<int> PausedShockerIds);

    public sealed record SerialPortCandidate(string PortName, string? Chip)
    {
        /// <summary>
        /// True whenever Chip is non-null, whatever its value.
        /// </summary>
        public bool IsPiShock => Chip != null;
    }

    internal sealed class SerialPortLink : IPiShockSerialLink
    {
        private readonly SerialPort _port;
        /// <summary>
        /// ReadLine throws TimeoutException after 500 ms without a newline, writes time out after
        /// 1000 ms, and text is UTF-8 without a BOM.
        /// </summary>
        public SerialPortLink(string portName) => _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None, DtrEnable = false, RtsEnable = false,
            Encoding = new UTF8Encoding(false), NewLine = "\n", ReadTimeout = 500, WriteTimeout = 1000
        };
        public string PortName => _port.PortName;
        public bool IsOpen => _port.IsOpen;
        public void Open() => _port.Open();
        public string ReadLine() => _port.ReadLine();
        /// <summary>
        /// Appends "\n" directly instead of calling WriteLine, so each line ends in exactly one LF.
        /// </summary>
        public void WriteLine(string line) => _port.Write(line + "\n");
        /// <summary>
        /// Closes the port only if it is open, ignores close errors, and then disposes it.
        /// </summary>
        public void Dispose() { try { if (_port.IsOpen) _port.Close(); } catch { } _port.Dispose(); }
    }
}
