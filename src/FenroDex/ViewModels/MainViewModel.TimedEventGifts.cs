/*
 * Handles gift-driven timed events, text-to-speech voice bookkeeping, battle-twist state output
 * and the OBS WebSocket handshake for the main view model. An incoming gift can open a timed
 * window, add triggers to an open window, or, as a reducer, strike queued items from the backlog.
 * The reducer path, and the trigger path once its first add is accepted, refresh status and write
 * the timed-event state. The TTS helpers keep bounded newest-first lists and play previews on a
 * player of their own. ConnectObsAsync runs a Hello, Identify, Identified exchange before starting
 * a listen loop, and on failure drops its socket and token source.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound on TtsLog entries; AppendTtsLogLine drops the oldest lines beyond it.
        /// </summary>
        private const int TtsLogMaxLines = 200;

        // ---- Per-gift timed events: status text for one window ----
        private string DescribeTimedWindow(FenroDex.Models.TimedEventConfig cfg, WindowState w)
        {
            // A closed window that still has work pending reports as playing out, and that check
            // comes before the enabled check, so a switched-off event with a backlog still shows
            // PLAYING OUT.
            var pending = PendingFor(cfg);
            var unit = PendingUnitFor(cfg) + "(s)";
            // Read with Volatile.Read because TryReduceTimedEvent adds to Removed with
            // Interlocked.Add.
            var removed = Volatile.Read(ref w.Removed);
            var tookOff = removed > 0 ? $" · {removed} taken off" : "";
            if (!w.IsOpen)
            {
                if (pending > 0)
                {
                    return $"PLAYING OUT — {pending} {unit} still to go{tookOff}. The window is closed; every one chat sent will still "
                        + (cfg.Kind == "shock" ? "fire." : "play.") + " " + TimedSliceNames + " stay off the wheel until it's done.";
                }
                if (!cfg.Enabled)
                {
                    return "Switched off.";
                }
                return "Not running.";
            }
            // Measured against the current UTC time on each call, so the text has to be rebuilt
            // for the countdown to move.
            var remaining = w.EndsUtc - DateTime.UtcNow;
            // A limit of zero or less shows no maximum; e.g. 3 triggers with a max of 10 reads "3
            // of 10 trigger(s)", with a max of 0 just "3 trigger(s)".
            var ofMax = cfg.MaxTriggersPerWindow > 0 ? $" of {cfg.MaxTriggersPerWindow}" : "";
            var queued = pending > 0 ? $" · {pending} {unit} queued" : "";
            // Fight-back wording takes priority over the plain RUNNING text.
            if (w.FightBack)
            {
                return $"⚔ FIGHT BACK — {FormatRemaining(remaining)} left for {(string.IsNullOrWhiteSpace(cfg.TriggerGiftName) ? "the add gift" : cfg.TriggerGiftName)} "
                    + $"to add again after a reducer{queued}{tookOff}.";
            }
            return $"RUNNING — {FormatRemaining(remaining)} left · {w.Triggers}{ofMax} trigger(s){queued}{tookOff} · opened by {w.OpenedBy}.";
        }

        /// <summary>
        /// Sets all three status properties in one call; the arguments are in the order OpenSeason,
        /// FuzzyBuzzy, TriggerHappy.
        /// </summary>
        private void ApplyTimedEventStatus(string os, string fb, string th)
        {
            OpenSeasonStatus = os;
            FuzzyBuzzyStatus = fb;
            TriggerHappyStatus = th;
        }

        // ---- Per-gift timed events: what an incoming gift does to a window ----
        private bool IsReducerGift(FenroDex.Models.TimedEventConfig cfg, int giftId, string giftName, string imageHash)
        {
            // All four conditions must hold; the last asks GiftMatchesConfig to check the incoming
            // gift against the reducer id and name.
            return cfg.Enabled
                && EntitledFor(cfg)
                && cfg.HasReducerGift
                && GiftMatchesConfig(cfg.ReducerGiftId, cfg.ReducerGiftName, giftId, giftName, imageHash);
        }

        /// <summary>
        /// Returns true whenever the gift is a reducer for an open window or a non-empty backlog,
        /// even if nothing was struck; false only when it is not a reducer or there is nothing to
        /// act on.
        /// </summary>
        private bool TryReduceTimedEvent(FenroDex.Models.TimedEventConfig cfg, int giftId, string giftName, string imageHash, int count, string username)
        {
            if (!IsReducerGift(cfg, giftId, giftName, imageHash))
            {
                return false;
            }
            var w = WindowFor(cfg);
            // A reducer still acts after the window has closed as long as items are pending, so a
            // playout can be shortened.
            if (!w.IsOpen && PendingFor(cfg) <= 0)
            {
                return false;
            }
            // The count is floored at 1 and multiplied as a long so it cannot overflow int, then
            // capped at 100000; e.g. count 5 with ReducerAmount 3 asks for 15, while count
            // 2,000,000 with amount 10 asks for 100000.
            var howMany = (int)Math.Min(100000L, Math.Max(1, count) * (long)cfg.ReducerAmount);
            // Only the number StrikeFromBacklog reports as removed is added to Removed and used in
            // the messages.
            var removed = StrikeFromBacklog(cfg, howMany);
            if (removed > 0)
            {
                Interlocked.Add(ref w.Removed, removed);
            }
            // Events whose unit is "shock" are worded as hits; every other unit is worded as
            // spins.
            var unit = PendingUnitFor(cfg) == "shock" ? "hit" : "spin";
            var left = PendingFor(cfg);
            var batch = count > 1 ? $" x{count}" : "";
            DebugLog(removed > 0
                ? $"[{cfg.DisplayName}] {username}'s {giftName}{batch} took {removed} {unit}(s) off — {left} to go."
                : $"[{cfg.DisplayName}] {username}'s {giftName}{batch} had nothing to take off (none waiting).");
            // Posted to the dispatcher without waiting; removed and left are locals captured
            // before the post, so the message reflects this reduction.
            _dispatcher.BeginInvoke(new Func<string>(() => StatusMessage = removed > 0
                ? $"⏱ {cfg.DisplayName} — {username} took {removed} {unit}(s) off · {left} to go"
                : $"⏱ {cfg.DisplayName} — {username}'s {giftName} had nothing left to take off."));
            if (removed > 0)
            {
                AddTriggerFeedItem(username, $"⏱ {cfg.DisplayName} — {removed} {unit}(s) off", "no trigger", 0, 0, false);
                // Fight-back time is granted only when something was actually struck.
                GiveFightBackTime(cfg, w, username);
            }
            // Status and the state file are refreshed even when nothing was removed.
            UpdateTimedEventStatus();
            WriteTimedEventState();
            return true;
        }

        private bool TryOpenTimedWindowForGift(FenroDex.Models.TimedEventConfig cfg, int giftId, string giftName, string imageHash, string username)
        {
            if (!cfg.Enabled || !EntitledFor(cfg))
            {
                return false;
            }
            // An open gift must be configured by an id above zero or a non-blank name, otherwise
            // no gift can open the window.
            if (cfg.OpenGiftId <= 0 && string.IsNullOrWhiteSpace(cfg.OpenGiftName))
            {
                return false;
            }
            if (!GiftMatchesConfig(cfg.OpenGiftId, cfg.OpenGiftName, giftId, giftName, imageHash))
            {
                return false;
            }
            // Called whether or not the window is already open.
            OpenTimedWindow(cfg, username);
            return true;
        }

        private bool TryFireTimedTriggerGift(FenroDex.Models.TimedEventConfig cfg, int giftId, string giftName, string imageHash, int count, string username)
        {
            if (!cfg.Enabled || !EntitledFor(cfg))
            {
                return false;
            }
            // A gift that matches the reducer is never counted as an add, even when it also
            // matches the trigger gift.
            if (IsReducerGift(cfg, giftId, giftName, imageHash))
            {
                return false;
            }
            var w = WindowFor(cfg);
            if (!w.IsOpen)
            {
                return false;
            }
            if (!GiftMatchesConfig(cfg.TriggerGiftId, cfg.TriggerGiftName, giftId, giftName, imageHash))
            {
                return false;
            }
            // A count of zero or less is treated as a single add.
            var totalAdds = Math.Max(1, count);
            // Every add counts, not just the first; each one is fired on its own so a refusal stops the rest.
            if (!FireTimedTrigger(cfg, w, username, out var reason, false, false))
            {
                DebugLog($"[{cfg.DisplayName}] {username}'s x{totalAdds} was refused ({reason}) - none fired.");
                return true;
            }
            var accepted = 1;
            // Stops at the first refusal; e.g. x5 where the fourth call is refused leaves accepted
            // at 3 and logs 2 refused.
            while (accepted < totalAdds)
            {
                if (!FireTimedTrigger(cfg, w, username, out reason, false, true))
                {
                    DebugLog($"[{cfg.DisplayName}] {username}'s x{totalAdds}: {accepted} counted, the other {totalAdds - accepted} refused ({reason}).");
                    break;
                }
                accepted++;
            }
            // Wheel events skip the ticker start and the queued-count status message.
            if (cfg.Kind != "wheel")
            {
                StartTimedEventTicker();
                var left = PendingFor(cfg);
                var unit = PendingUnitFor(cfg);
                _dispatcher.BeginInvoke(new Func<string>(() => StatusMessage = $"⏱ {cfg.DisplayName} — {username} x{accepted} · {left} {unit}(s) to go"));
            }
            UpdateTimedEventStatus();
            WriteTimedEventState();
            return true;
        }

        // ---- TTS voices ----
        // Plays voice samples; separate from the clip player so a preview never cuts a message short.
        private MediaPlayer? _ttsPreviewPlayer;

        /// <summary>The voices most recently read out, newest first.</summary>
        public System.Collections.ObjectModel.ObservableCollection<FenroDex.Models.TtsVoice> TtsRecentVoices { get; } = new();

        private static bool MatchesVoiceId(FenroDex.Models.TtsVoice v, string voiceId)
        {
            // Uses string ==, an ordinal, case-sensitive comparison.
            return v.VoiceId == voiceId;
        }

        // Keeps the most recently played voices at the front, up to 20.
        private void RememberRecentVoice(FenroDex.Models.TtsVoice voice)
        {
            // IndexOf uses TtsVoice's own equality, not MatchesVoiceId.
            int index = TtsRecentVoices.IndexOf(voice);
            if (index >= 0)
            {
                // An existing entry only moves to the front; the count does not change, so no
                // trimming is needed.
                TtsRecentVoices.Move(index, 0);
            }
            else
            {
                TtsRecentVoices.Insert(0, voice);
                // Trimming from the end drops the least recent voices; e.g. a 21st distinct voice
                // pushes out the entry that was at index 19.
                while (TtsRecentVoices.Count > 20)
                {
                    TtsRecentVoices.RemoveAt(TtsRecentVoices.Count - 1);
                }
            }
            // Raised after every change so bindings to HasTtsRecentVoices are read again.
            OnPropertyChanged("HasTtsRecentVoices");
        }

        private void PlayTtsPreview(Uri source)
        {
            try
            {
                if (_ttsPreviewPlayer == null)
                {
                    _ttsPreviewPlayer = new MediaPlayer();
                }
                // TtsVolume is clamped to 0–100 and scaled to MediaPlayer's 0–1 range; e.g. 40
                // gives 0.4 and 150 gives 1.0.
                _ttsPreviewPlayer.Volume = Math.Clamp(TtsVolume, 0, 100) / 100d;
                try
                {
                    // A failing Stop is ignored so the new sample still opens and plays.
                    _ttsPreviewPlayer.Stop();
                }
                catch
                {
                }
                _ttsPreviewPlayer.Open(source);
                _ttsPreviewPlayer.Play();
            }
            catch (Exception ex)
            {
                // Playback errors are only logged, never rethrown to the caller.
                DebugLog("[TTS] preview playback failed: " + ex.Message);
            }
        }

        private void AppendTtsLogLine(string stamped)
        {
            // Newest lines go to index 0, so the trim below removes the oldest.
            TtsLog.Insert(0, stamped);
            while (TtsLog.Count > TtsLogMaxLines)
            {
                TtsLog.RemoveAt(TtsLog.Count - 1);
            }
        }

        // ---- Battle twists ----
        private void WriteBattleTwistState<T>(T state)
        {
            try
            {
                var overlayFolder = GetOverlayFolder();
                // Created on each write so a missing overlay folder does not make the write fail.
                Directory.CreateDirectory(overlayFolder);
                // Serialized with default JsonSerializer options, so property names keep their C#
                // casing.
                WriteOverlayStateAtomic(Path.Combine(overlayFolder, "battle-twist-state.json"), JsonSerializer.Serialize(state));
            }
            catch (Exception ex)
            {
                DebugLog("[BattleTwists] state write failed: " + ex.Message);
            }
        }

        // ---- OBS WebSocket (v5) connection ----
        private int _obsPort = 4455;
        /// <summary>
        /// Empty means no password; the setter turns null into an empty string.
        /// </summary>
        private string _obsPassword = string.Empty;

        public int ObsPort { get => _obsPort; set => SetField(ref _obsPort, value); }
        public string ObsPassword { get => _obsPassword; set => SetField(ref _obsPassword, value ?? string.Empty); }

        private async Task ConnectObsAsync()
        {
            DebugLog($"[OBS] Connecting to {ObsHost}:{ObsPort}...");
            // Copied to a local so the null check and the State read see the same socket instance.
            var obsSocket = _obsSocket;
            if (obsSocket != null && obsSocket.State == WebSocketState.Open)
            {
                DebugLog("[OBS] Already connected");
                _dispatcher.Invoke(() => ReportObsAlreadyConnected());
                return;
            }
            // Any earlier connection is torn down before a new socket and token source replace it.
            await DisconnectObsAsync().ConfigureAwait(false);
            _obsSocket = new ClientWebSocket();
            _obsCts = new CancellationTokenSource();
            try
            {
                var uri = new Uri($"ws://{ObsHost}:{ObsPort}");
                _dispatcher.Invoke(() => ReportObsConnecting(uri));
                await _obsSocket.ConnectAsync(uri, _obsCts.Token).ConfigureAwait(false);
                _dispatcher.Invoke(() => ReportObsWaitingForHello());

                // A null reply is turned into an exception so it lands in the catch block below.
                var helloText = await ReceiveObsMessageAsync().ConfigureAwait(false)
                    ?? throw new Exception("No Hello from OBS.");
                using var hello = JsonDocument.Parse(helloText);
                // In OBS WebSocket v5, op 0 is Hello, op 1 Identify and op 2 Identified.
                int op = hello.RootElement.GetProperty("op").GetInt32();
                if (op != 0)
                {
                    throw new Exception($"Expected Hello (op 0), got op {op}.");
                }
                var d = hello.RootElement.GetProperty("d");
                // An authentication object in Hello means the server wants a password; its
                // challenge and salt feed GenerateObsAuthString.
                bool needsAuth = d.TryGetProperty("authentication", out var element);
                if (needsAuth && string.IsNullOrWhiteSpace(ObsPassword))
                {
                    throw new Exception("OBS requires a password. Set it in Settings > OBS.");
                }
                string identify;
                if (needsAuth)
                {
                    var challenge = element.GetProperty("challenge").GetString();
                    var salt = element.GetProperty("salt").GetString();
                    var authentication = GenerateObsAuthString(ObsPassword, salt, challenge);
                    identify = JsonSerializer.Serialize(new
                    {
                        op = 1,
                        d = new
                        {
                            rpcVersion = 1,
                            authentication
                        }
                    });
                }
                else
                {
                    identify = JsonSerializer.Serialize(new
                    {
                        op = 1,
                        d = new
                        {
                            rpcVersion = 1
                        }
                    });
                }
                byte[] bytes = Encoding.UTF8.GetBytes(identify);
                _dispatcher.Invoke(() => ReportObsSendingIdentify());
                // Sent as a single text frame, since endOfMessage is true.
                await _obsSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _obsCts.Token).ConfigureAwait(false);
                _dispatcher.Invoke(() => ReportObsWaitingForIdentified());

                var identifiedText = await ReceiveObsMessageAsync().ConfigureAwait(false)
                    ?? throw new Exception("OBS closed the connection. Check your password in Settings > OBS.");
                using var identified = JsonDocument.Parse(identifiedText);
                int replyOp = identified.RootElement.GetProperty("op").GetInt32();
                if (replyOp != 2)
                {
                    throw new Exception($"OBS rejected the connection (op {replyOp}).");
                }
                DebugLog("[OBS] Successfully authenticated with OBS WebSocket");
                _dispatcher.Invoke(() => OnObsConnected());
                // The listen loop starts only after Identified and runs in the background without
                // being awaited; the current-scene request follows.
                _ = Task.Run(() => StartObsListenLoop());
                await SendObsGetCurrentSceneAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Both the socket and the token source are disposed and nulled, with disposal
                // errors ignored, so the next attempt starts from nothing.
                _dispatcher.Invoke(() => ReportObsConnectFailed(ex));
                try
                {
                    _obsSocket?.Dispose();
                }
                catch
                {
                }
                _obsSocket = null;
                try
                {
                    _obsCts?.Dispose();
                }
                catch
                {
                }
                _obsCts = null;
            }
        }
    }
}
