/*
 * Keeps one WebSocket session to a message broker, through which it publishes device operations
 * and subscribes to per-hub "-ping" and "-log" channels. ConnectAsync stores the credentials and
 * calls ConnectInternalAsync, which retires any previous socket and token source, connects with a
 * ten-second limit, replays the hubs remembered in _subscribedHubs, and then starts a listen loop
 * and a ping loop that share one token. Every outgoing frame goes through SendRawAsync, which lets
 * only one send run at a time. When the newest listen loop ends or a connect fails, ReconnectAsync
 * waits on a backoff table and connects again; _generation makes sure that only the latest
 * connection schedules retries, while DisconnectAsync and Dispose set _intentionalDisconnect to
 * stop the cycle.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace FenroDex.Services
{
    /// <summary>
    /// Talks to the PiShock cloud broker over a WebSocket: publishes operations
    /// and subscribes to hub status and log channels on the same socket.
    /// </summary>
    public sealed class PiShockWebSocketService : IDisposable
    {
        /// <summary>
        /// True only when a socket exists and is in the Open state, so it is false before the first
        /// connect and after any close or abort.
        /// </summary>
        public bool IsConnected => _socket?.State == WebSocketState.Open;
        public int UserId => _userId;

        public event Action<string>? OnLog;
        /// <summary>
        /// Raised with true after each successful handshake, and with false on a failed connect, on
        /// DisconnectAsync and when the newest listen loop exits, so one drop can report false more
        /// than once.
        /// </summary>
        public event Action<bool>? OnConnectionChanged;
        /// <summary>
        /// Receives the raw text of every complete frame before any JSON parsing, including frames
        /// that are not valid JSON.
        /// </summary>
        public event Action<string>? OnMessage;

        /// <summary>The broker endpoint; the PiShock cloud unless set otherwise.</summary>
        public string BrokerUrl { get; init; } = "wss://broker.pishock.com/v2";
        /// <summary>
        /// Receive chunk size; longer frames arrive over several ReceiveAsync calls and are joined
        /// in ListenLoopAsync.
        /// </summary>
        private const int ReceiveBufferSize = 4096;
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Indexed by _reconnectAttempt and clamped to the last entry, so attempts one to six wait
        /// 1, 2, 5, 10, 30 and 60 s and every later attempt waits 60 s.
        /// </summary>
        private static readonly TimeSpan[] ReconnectDelays =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60)
        };

        private ClientWebSocket? _socket;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Allows one SendAsync at a time, because a ClientWebSocket permits only one outstanding
        /// send, and publishes, subscriptions and pings share the socket.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Only the keys are read; they persist across reconnects so that ConnectInternalAsync can
        /// subscribe again to every hub after a new handshake.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _subscribedHubs = new();
        private string _username = string.Empty;
        private string _apiKey = string.Empty;
        private int _userId;
        private bool _disposed;
        /// <summary>
        /// Set by DisconnectAsync and Dispose and cleared only by ConnectAsync; while it is set, no
        /// reconnect is scheduled or carried out.
        /// </summary>
        private bool _intentionalDisconnect;
        /// <summary>
        /// Reset to zero by ConnectAsync and after each successful handshake, and increased once
        /// per scheduled reconnect.
        /// </summary>
        private int _reconnectAttempt;

        /// <summary>
        /// Incremented every time the socket is replaced. Lets a listen loop tell
        /// a stale reconnect attempt apart from the current, freshly-started one.
        /// </summary>
        private int _generation;

        public async Task ConnectAsync(string username, string apiKey, int userId = 0)
        {
            // Credentials are compared ordinally; a differing username or key always causes a full
            // reconnect that replaces the current socket.
            if (IsConnected &&
                string.Equals(_username, username, StringComparison.Ordinal) &&
                string.Equals(_apiKey, apiKey, StringComparison.Ordinal))
            {
                // Already live; only take over a newly supplied user id.
                if (userId > 0) _userId = userId;
                Log("Already connected with these credentials — keeping the existing broker session");
                return;
            }

            _username = username;
            _apiKey = apiKey;
            // On the full path a userId of 0 overwrites any earlier id, unlike the short path
            // above, which keeps it.
            _userId = userId;
            _intentionalDisconnect = false;
            _reconnectAttempt = 0;

            // ConnectInternalAsync catches every connect failure, so this await completes normally
            // even when the broker cannot be reached, and retries continue in the background.
            await ConnectInternalAsync().ConfigureAwait(false);
        }

        private async Task ConnectInternalAsync()
        {
            if (_disposed) return;

            // The new generation is claimed first, so loops and sleeping reconnects from older
            // attempts can already see that they are stale.
            var generation = Interlocked.Increment(ref _generation);

            // Retire any previous socket before starting a new one. Without this a
            // failed attempt left its socket behind, and the leaked receive loops
            // then reconnected again as they exited — compounding into runaway
            // reconnect churn (each leaked attempt also leaked a ping loop).
            if (_socket != null)
            {
                try { _socket.Dispose(); } catch { }
                _socket = null;
            }
            // Cancelling the old token stops the old listen and ping loops; because their
            // generation is now outdated, they exit without scheduling a reconnect.
            _cts?.Cancel();
            _cts?.Dispose();

            var cts = new CancellationTokenSource();
            _cts = cts;

            try
            {
                var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                _socket = socket;

                // The username and key go into the query string, each escaped with
                // Uri.EscapeDataString.
                var uri = new Uri($"{BrokerUrl}?Username={Uri.EscapeDataString(_username)}&ApiKey={Uri.EscapeDataString(_apiKey)}");
                Log($"Connecting to broker: {BrokerUrl}");

                // The linked source aborts the handshake after 10 s, or earlier if _cts is
                // cancelled; the resulting OperationCanceledException is handled by the catch
                // below.
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await socket.ConnectAsync(uri, connectTimeout.Token).ConfigureAwait(false);
                }

                Log("Connected to PiShock broker");
                _reconnectAttempt = 0;
                OnConnectionChanged?.Invoke(true);

                // Subscribe to existing hubs.
                if (!_subscribedHubs.IsEmpty)
                {
                    // Taking a snapshot of the keys keeps the enumeration stable if
                    // SubscribeToHubsAsync adds hubs at the same moment.
                    var hubs = _subscribedHubs.Keys.ToList();
                    await SubscribeToHubsInternalAsync(hubs).ConfigureAwait(false);
                }

                // Both loops start only after the replayed subscription; the listen loop captures
                // this socket and generation, so a later replacement cannot be mistaken for it.
                _ = Task.Run(() => ListenLoopAsync(socket, cts.Token, generation));
                _ = Task.Run(() => PingLoopAsync(cts.Token));
            }
            catch (Exception ex)
            {
                Log($"Connection failed: {ex.Message}");
                OnConnectionChanged?.Invoke(false);
                // A retry is scheduled only if no newer attempt has started while this one was
                // failing.
                if (generation == Volatile.Read(ref _generation))
                    _ = Task.Run(() => ReconnectAsync(generation));
            }
        }

        public async Task SubscribeToHubsAsync(IEnumerable<int> hubIds)
        {
            // Ids are recorded even while offline, so they are subscribed at the next connect;
            // when online, only the ids given here are sent, and any send failure propagates to
            // the caller.
            var ids = hubIds.Distinct().ToList();
            foreach (var id in ids)
                _subscribedHubs[id] = true;

            if (IsConnected)
                await SubscribeToHubsInternalAsync(ids).ConfigureAwait(false);
        }

        private async Task SubscribeToHubsInternalAsync(IEnumerable<int> hubIds)
        {
            var channels = new List<string>();
            foreach (var id in hubIds)
            {
                // Each hub gets two channels, so hub 42 yields "42-ping" and "42-log".
                channels.Add($"{id}-ping");
                channels.Add($"{id}-log");
            }

            // Default System.Text.Json settings keep the PascalCase names, producing
            // {"Operation":"SUBSCRIBE","Messages":[...]}.
            var message = JsonSerializer.Serialize(new
            {
                Operation = "SUBSCRIBE",
                Messages = channels
            });
            Log($"Subscribing to {channels.Count} channels");
            await SendRawAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a shock/vibrate/beep operation to the device via the broker.
        /// </summary>
        public Task<bool> SendOperationAsync(int hubId, int shockerId, string mode, int intensity, int durationMs)
            => SendOperationsAsync(new[] { (hubId, shockerId) }, mode, intensity, durationMs);

        /// <summary>
        /// Sends the same operation to multiple shockers in one PUBLISH message.
        /// </summary>
        public async Task<bool> SendOperationsAsync(
            IReadOnlyList<(int HubId, int ShockerId)> targets,
            string mode,
            int intensity,
            int durationMs)
        {
            // Returns false without sending anything when the socket is not open or the target
            // list is empty.
            if (!IsConnected || targets.Count == 0) return false;

            // The match ignores case, and any unrecognised mode falls back to "v", so "Shock"
            // gives "s" while "pulse" gives "v".
            var modeLetter = mode.ToLowerInvariant() switch
            {
                "shock" => "s",
                "vibrate" => "v",
                "beep" => "b",
                _ => "v"
            };

            var publishes = new List<object>(targets.Count);
            foreach (var (hubId, shockerId) in targets)
            {
                // Each target goes to its own "c{hubId}-ops" channel (hub 42 yields "c42-ops");
                // intensity and duration are passed through unchecked, and the nested "l" object
                // carries _userId alongside fixed values.
                publishes.Add(new
                {
                    Target = $"c{hubId}-ops",
                    Body = new Dictionary<string, object>
                    {
                        ["id"] = shockerId,
                        ["m"] = modeLetter,
                        ["i"] = intensity,
                        ["d"] = durationMs,
                        ["r"] = true,
                        ["l"] = new Dictionary<string, object>
                        {
                            ["u"] = _userId,
                            ["ty"] = "api",
                            ["w"] = false,
                            ["h"] = false,
                            ["o"] = "FenroDex"
                        }
                    }
                });
            }

            var message = JsonSerializer.Serialize(new
            {
                Operation = "PUBLISH",
                Publishes = publishes
            });
            var summary = targets.Count == 1
                ? $"Publishing to c{targets[0].HubId}-ops: {modeLetter} intensity={intensity} duration={durationMs}ms shocker={targets[0].ShockerId}"
                : $"Publishing {targets.Count} commands in one message: {modeLetter} intensity={intensity} duration={durationMs}ms shockers={string.Join(",", targets.Select(t => t.ShockerId))}";
            Log(summary);

            // If the socket closes between the check above and the send, SendRawAsync throws
            // InvalidOperationException, which is caught here and reported as false like any other
            // send failure.
            try
            {
                await SendRawAsync(message).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Log($"Publish failed: {ex.Message}");
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            // Setting the flag first means the exiting listen loop and any sleeping ReconnectAsync
            // both skip reconnecting.
            _intentionalDisconnect = true;
            _cts?.Cancel();

            // The close handshake is attempted only on an open socket and is limited to 2 s, with
            // errors ignored; the socket itself is disposed by the next ConnectInternalAsync or by
            // Dispose.
            if (_socket?.State == WebSocketState.Open)
            {
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token)
                        .ConfigureAwait(false);
                }
                catch { }
            }

            OnConnectionChanged?.Invoke(false);
            Log("Disconnected from broker");
        }

        private async Task SendRawAsync(string message)
        {
            // Throws InvalidOperationException when there is no open socket; the current _cts
            // token lets a pending send be abandoned when the connection is cancelled.
            if (_socket?.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket is not connected");

            var bytes = Encoding.UTF8.GetBytes(message);
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ListenLoopAsync(ClientWebSocket socket, CancellationToken ct, int generation)
        {
            var buffer = new byte[ReceiveBufferSize];
            var messageBuffer = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized to the largest number of chars one full receive buffer can decode into.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            try
            {
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log("Broker sent close frame");
                        break;
                    }

                    // The Decoder keeps an incomplete multi-byte UTF-8 sequence that is split
                    // across chunks and flushes it only when EndOfMessage is true.
                    var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    messageBuffer.Append(chars, 0, charCount);

                    if (result.EndOfMessage)
                    {
                        var message = messageBuffer.ToString();
                        messageBuffer.Clear();
                        // ProcessMessage runs on the listen loop itself, so a slow OnMessage
                        // handler delays the next receive.
                        ProcessMessage(message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelling
            }
            catch (WebSocketException ex)
            {
                Log($"WebSocket error: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log($"Listen error: {ex.Message}");
            }
            finally
            {
                // A socket can die while it is being torn down and replaced. Only
                // the newest connection may schedule a reconnect; otherwise each
                // stale loop spawns its own.
                if (generation != Volatile.Read(ref _generation))
                {
                    Log("Listen loop for a replaced connection exited");
                }
                else
                {
                    // Only the current connection reports the loss, which keeps stale loops from
                    // raising false after a newer socket has opened.
                    OnConnectionChanged?.Invoke(false);

                    if (!_intentionalDisconnect && !_disposed)
                    {
                        Log("Connection lost — scheduling reconnect");
                        _ = Task.Run(() => ReconnectAsync(generation));
                    }
                }
            }
        }

        private void ProcessMessage(string message)
        {
            try
            {
                // Tap the stream so callers can surface hub log messages.
                OnMessage?.Invoke(message);

                // Any parse failure, any wrong property type and any exception thrown by an
                // OnMessage handler are all swallowed by the empty catch below.
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;

                // A frame with "IsError": true is logged together with its "Message" text, or with
                // "Unknown error" when that property is absent.
                if (root.TryGetProperty("IsError", out var isError) && isError.GetBoolean())
                {
                    var errorMsg = root.TryGetProperty("Message", out var msg) ? msg.GetString() : "Unknown error";
                    Log($"Broker error: {errorMsg}");
                    return;
                }
            }
            catch { }
        }

        private async Task PingLoopAsync(CancellationToken ct)
        {
            try
            {
                // The first ping goes out only after a full 30 s interval; the loop ends on
                // cancellation, when the socket is no longer open, or on the first failed send,
                // which is logged.
                while (!ct.IsCancellationRequested && IsConnected)
                {
                    await Task.Delay(PingInterval, ct).ConfigureAwait(false);
                    if (IsConnected)
                    {
                        await SendRawAsync("{\"Operation\":\"PING\"}").ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log($"Ping error: {ex.Message}");
            }
        }

        private async Task ReconnectAsync(int generation)
        {
            // The flags are checked both before and after the delay, because DisconnectAsync or
            // Dispose may be called during the wait.
            if (_intentionalDisconnect || _disposed) return;

            // For example, _reconnectAttempt 3 gives index 3 and a 10 s wait, while
            // _reconnectAttempt 9 is clamped to index 5 and a 60 s wait.
            var delayIndex = Math.Min(_reconnectAttempt, ReconnectDelays.Length - 1);
            var delay = ReconnectDelays[delayIndex];
            _reconnectAttempt++;

            Log($"Reconnecting in {delay.TotalSeconds}s (attempt {_reconnectAttempt})...");
            await Task.Delay(delay).ConfigureAwait(false);

            if (_intentionalDisconnect || _disposed) return;

            // ConnectAsync can be called while this reconnect is still sleeping.
            // If a newer connection has already taken over, this attempt is
            // redundant.
            if (generation != Volatile.Read(ref _generation))
            {
                Log("Reconnect skipped — a newer connection took over while waiting");
                return;
            }

            await ConnectInternalAsync().ConfigureAwait(false);
        }

        private void Log(string message) => OnLog?.Invoke($"[PiShock-WS] {message}");

        public void Dispose()
        {
            // Repeated calls return immediately; Dispose sends no close frame and does not raise
            // OnConnectionChanged, and the flag it sets stops any exiting loop from reconnecting.
            if (_disposed) return;
            _disposed = true;
            _intentionalDisconnect = true;
            _cts?.Cancel();
            _cts?.Dispose();
            try { _socket?.Dispose(); } catch { }
            _sendLock.Dispose();
        }
    }
}
