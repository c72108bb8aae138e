/*
 * Talks to a relay over HTTP POST with JSON bodies: every request names an action and carries the
 * device id and secret, and any reply with ok set to true may hold a state object that is turned
 * into a new BattleLinkState and announced through StateChanged. Reachability follows whether a
 * call got a parseable reply, and OnlineChanged is raised only on transitions. StartPolling runs a
 * background loop that keeps asking the relay for messages after the last seen sequence number and
 * hands them to Message, dropping stale ones. StopPolling cancels that loop, and Dispose also
 * disposes the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenroDex.Services.BattleTwists
{
    /// <summary>
    /// The app's link to the Battle Link relay. The app sends short
    /// authenticated requests and pulls pending messages and shared state
    /// over long-polling.
    ///
    /// Thread model: the poll loop runs off the UI thread; <see cref="Message"/>
    /// and <see cref="StateChanged"/> are raised there too, and the consumer
    /// marshals onto the UI thread before touching controls.
    /// </summary>
    public sealed class BattleLinkClient : IDisposable
    {
        /// <summary>
        /// Default relay address, used when the constructor is given no other URL.
        /// </summary>
        public const string RelayUrl = "https://relay.example/battlelink/api.php";

        private readonly string _deviceId;
        private readonly string _secret;
        private readonly string _relayUrl;
        /// <summary>
        /// The 35-second timeout is above the 20-second wait the poll loop asks for, so a long-poll
        /// held by the relay is not cut off by the client first.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(35) };

        private CancellationTokenSource _pollCts;
        /// <summary>
        /// Highest sequence number seen so far, sent as "after" on each poll; zero at loop start
        /// puts the loop into catch-up mode.
        /// </summary>
        private long _seq;
        /// <summary>
        /// Changed only through SetOnline, which also raises OnlineChanged.
        /// </summary>
        private bool _online;

        /// <summary>
        /// Replaced as a whole by ApplyState, never edited in place.
        /// </summary>
        public BattleLinkState State { get; private set; } = BattleLinkState.Empty;
        /// <summary>
        /// Cleared by an accepted reply and set by a refusal or a transport failure.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        public BattleLinkClient(string deviceId, string secret, string relayUrl = RelayUrl)
        {
            _deviceId = deviceId;
            _secret = secret;
            _relayUrl = relayUrl;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("FenroDex-BattleLink/1");
        }

        /// <summary>True while the relay is reachable.</summary>
        public bool Online => _online;

        /// <summary>A message delivered by the poll: its type and data.</summary>
        public event Action<string, JsonElement> Message;

        /// <summary>The partnership or the invite box changed. Raised on the poll
        /// thread; also raised by our own calls (hello/invite/accept/unpair).</summary>
        public event Action<BattleLinkState> StateChanged;

        /// <summary>The relay became (un)reachable.</summary>
        public event Action<bool> OnlineChanged;

        /// <summary>Human-readable log lines for the Log tab.</summary>
        public event Action<string> Log;

        // ---- actions --------------------------------------------------------

        public Task<JsonElement?> HelloAsync(string user, int chance, IEnumerable<string> twists, bool tens)
            => CallAsync("hello", new() { ["user"] = user, ["prefs"] = new Dictionary<string, object>
            { ["chance"] = chance, ["twists"] = twists, ["tens"] = tens } });

        /// <summary>
        /// Like the other action wrappers, returns the root of an accepted reply, or null when the
        /// relay refused or could not be reached, with LastError giving the reason.
        /// </summary>
        public Task<JsonElement?> InviteAsync(string partner)
            => CallAsync("invite", new() { ["partner"] = partner });

        public Task<JsonElement?> CancelInviteAsync()
            => CallAsync("cancel_invite", new());

        public Task<JsonElement?> AcceptAsync(string pairId)
            => CallAsync("accept", new() { ["pair"] = pairId });

        public Task<JsonElement?> UnpairAsync()
            => CallAsync("unpair", new());

        /// <summary>
        /// Reports only whether the relay accepted the send; the defaults fill the data fields the
        /// caller leaves out.
        /// </summary>
        public async Task<bool> SendAsync(string kind, int intensity, double duration,
            string reason, string twist = "", string text = "", string battleId = "",
            int count = 1, int program = 0, int profile = 1)
        {
            var r = await CallAsync("send", new()
            {
                ["kind"] = kind,
                ["data"] = new Dictionary<string, object>
                {
                    ["intensity"] = intensity,
                    ["duration"] = duration,
                    ["reason"] = reason,
                    ["twist"] = twist,
                    ["text"] = text,
                    ["battleId"] = battleId,
                    ["count"] = count,
                    ["program"] = program,
                    ["profile"] = profile,
                },
            }).ConfigureAwait(false);
            return r != null;
        }

        /// <summary>
        /// Returns null when the call failed; otherwise the whole reply root is parsed as a roll.
        /// </summary>
        public async Task<BattleTwistRoll> BattleStartAsync(string battleId, string opponent, object proposals)
        {
            var r = await CallAsync("battle_start", new()
            {
                ["battleId"] = battleId,
                ["opponent"] = opponent,
                ["proposals"] = proposals,
            }).ConfigureAwait(false);
            return r.HasValue ? ParseRoll(r.Value) : null;
        }

        public Task<JsonElement?> RevolverPullAsync(string battleId, string viewer)
            => CallAsync("revolver_pull", new() { ["battleId"] = battleId, ["viewer"] = viewer });

        public Task<JsonElement?> BattleEndAsync(string battleId, string result, int myScore, int theirScore)
            => CallAsync("battle_end", new()
            {
                ["battleId"] = battleId,
                ["result"] = result,
                ["myScore"] = myScore,
                ["theirScore"] = theirScore,
            });

        // ---- call -----------------------------------------------------------

        private async Task<JsonElement?> CallAsync(string action, Dictionary<string, object> body,
            CancellationToken ct = default)
        {
            // These keys are written into the caller's dictionary and overwrite any entries with
            // the same names.
            body["action"] = action;
            body["device"] = _deviceId;
            body["secret"] = _secret;
            try
            {
                using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body),
                    Encoding.UTF8, "application/json");
                // The HTTP status is not checked: the body is parsed either way, and a non-JSON
                // body throws, which the general catch turns into offline.
                using var resp = await _http.PostAsync(_relayUrl, content, ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                // Clone is needed because the returned element must outlive the JsonDocument,
                // which is disposed when this scope ends.
                var root = doc.RootElement.Clone();
                // Any parseable reply counts as reachable, a refusal included.
                SetOnline(true);
                // Only a JSON true counts as accepted; a missing ok or one of another kind is
                // treated as a refusal.
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    // StateChanged fires here, before the caller's await resumes, so listeners see
                    // the new state first.
                    if (root.TryGetProperty("state", out var st)) ApplyState(st);
                    LastError = string.Empty;
                    return root;
                }
                // With no error property the reason becomes "refused".
                LastError = root.TryGetProperty("error", out var err) ? (err.GetString() ?? "refused") : "refused";
                Log?.Invoke("Relay refused '" + action + "': " + LastError);
                return null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
            catch (Exception ex)
            {
                SetOnline(false);
                LastError = "Can't reach the Battle Link server: " + ex.Message;
                Log?.Invoke(LastError);
                return null;
            }
        }

        /// <summary>
        /// Raises OnlineChanged only when the value actually flips, so repeated successes or
        /// failures stay silent.
        /// </summary>
        private void SetOnline(bool on)
        {
            if (_online == on) return;
            _online = on;
            OnlineChanged?.Invoke(on);
        }

        /// <summary>
        /// With a pair object present, all pair fields are filled. Without one, the state is Empty
        /// with just the user and the invite target kept.
        /// </summary>
        private void ApplyState(JsonElement st)
        {
            var user = Str(st, "user");
            var inviteTo = st.TryGetProperty("invite", out var iv) && iv.ValueKind == JsonValueKind.Object
                ? Str(iv, "to") : string.Empty;
            BattleLinkState next;
            if (st.TryGetProperty("pair", out var pr) && pr.ValueKind == JsonValueKind.Object)
            {
                next = new BattleLinkState(user, Str(pr, "id"), Str(pr, "partner"), Str(pr, "code"),
                    Str(pr, "state"), Bool(pr, "acceptedByMe"), Bool(pr, "acceptedByPartner"),
                    inviteTo, Bool(pr, "partnerTens"));
            }
            else
            {
                next = BattleLinkState.Empty with { User = user, InviteTo = inviteTo };
            }

            // Record equality compares every field, so a repeated identical state from successive
            // polls raises no StateChanged.
            if (next == State) return;
            State = next;
            StateChanged?.Invoke(next);
        }

        // ---- poll -----------------------------------------------------------

        /// <summary>
        /// Starts the poll loop. The first poll after start only catches up the
        /// sequence number (state updates still apply); after that, messages
        /// older than a minute are skipped so a stale instruction never fires
        /// out of context.
        /// </summary>
        public void StartPolling()
        {
            // A second start while a loop is running does nothing.
            if (_pollCts != null) return;
            _pollCts = new CancellationTokenSource();
            var ct = _pollCts.Token;
            _ = Task.Run(async () =>
            {
                // Retry delay in seconds after a failed poll.
                var backoff = 2;
                // Catch-up happens only when nothing has been seen yet. A restart with a nonzero
                // sequence skips it, so pending messages are delivered subject to the age rule.
                var catchingUp = _seq == 0;
                while (!ct.IsCancellationRequested)
                {
                    // Wait 0 asks for an immediate reply during catch-up; later polls let the
                    // relay hold up to 20 seconds.
                    var resp = await CallAsync("poll", new()
                    {
                        ["after"] = _seq,
                        ["wait"] = catchingUp ? 0 : 20,
                    }, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested) break;
                    if (resp == null)
                    {
                        // A cancelled delay ends the loop.
                        try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct).ConfigureAwait(false); }
                        catch { break; }
                        // Successive failures wait 2, 4, 8, 16, then 30 seconds each time after
                        // that.
                        backoff = Math.Min(backoff * 2, 30);
                        continue;
                    }
                    // Any successful poll resets the retry delay.
                    backoff = 2;
                    // Relay time from the reply, used to age messages; 0 when absent.
                    var now = resp.Value.TryGetProperty("time", out var t) && t.TryGetInt64(out var tn) ? tn : 0;

                    if (resp.Value.TryGetProperty("msgs", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var m in msgs.EnumerateArray())
                        {
                            // The sequence advances before the skip check, so skipped messages are
                            // not fetched again.
                            if (m.TryGetProperty("seq", out var s) && s.TryGetInt64(out var sq) && sq > _seq)
                                _seq = sq;
                            var type = Str(m, "type");
                            // A message without its own time takes the reply time, giving it an
                            // age of 0.
                            var msgT = m.TryGetProperty("t", out var mt) && mt.TryGetInt64(out var mtv) ? mtv : now;
                            // State updates matter even when old (they're idempotent).
                            if (type != "pair_update" && (catchingUp || now - msgT > 60))
                            {
                                // For example, with now 1000 and t 930 the age is 70 seconds, over
                                // 60, so the message is dropped; pair_update messages always pass.
                                Log?.Invoke($"Skipped a stale '{type}' message ({now - msgT}s old).");
                                continue;
                            }
                            // A missing data field yields a default element whose ValueKind is
                            // Undefined.
                            var data = m.TryGetProperty("data", out var d) ? d.Clone() : default;
                            // Handler exceptions are logged rather than thrown, so one bad handler
                            // does not end the loop.
                            try { Message?.Invoke(type, data); }
                            catch (Exception ex) { Log?.Invoke("Message handler failed: " + ex.Message); }
                        }
                    }
                    // The reply's top-level seq can move the cursor past the last message in the
                    // batch.
                    if (resp.Value.TryGetProperty("seq", out var hi) && hi.TryGetInt64(out var hiv) && hiv > _seq)
                        _seq = hiv;
                    // Catch-up lasts for one successful poll only; a failed poll skips this line
                    // through continue, so catch-up stays on.
                    catchingUp = false;
                }
            }, ct);
        }

        /// <summary>
        /// Cancelling makes an in-flight poll return null and the loop exit. Clearing the field
        /// lets StartPolling begin a fresh loop even while the old one is still finishing.
        /// </summary>
        public void StopPolling()
        {
            // Any exception from Cancel is swallowed.
            try { _pollCts?.Cancel(); } catch { }
            _pollCts = null;
        }

        public void Dispose()
        {
            StopPolling();
            _http.Dispose();
        }

        /// <summary>
        /// Returns an empty string for a non-object element, a missing property, or a value that is
        /// not a string.
        /// </summary>
        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? string.Empty) : string.Empty;

        /// <summary>
        /// True only for a JSON true value; false, missing or any other kind gives false.
        /// </summary>
        private static bool Bool(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// A missing or non-integer seed or chance becomes 0, a missing proposals field becomes a
        /// default element, and missing strings become empty.
        /// </summary>
        public static BattleTwistRoll ParseRoll(JsonElement e)
            => new BattleTwistRoll(
                Str(e, "battleId"),
                Str(e, "twist"),
                e.TryGetProperty("seed", out var s) && s.TryGetInt64(out var sv) ? sv : 0,
                e.TryGetProperty("chance", out var c) && c.TryGetInt32(out var cv) ? cv : 0,
                e.TryGetProperty("proposals", out var pr) ? pr.Clone() : default,
                Str(e, "proposedBy"));
    }
}
