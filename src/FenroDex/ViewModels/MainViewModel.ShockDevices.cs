using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Threading;


namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // The UI thread's dispatcher: the view model is created on it.
    private readonly Dispatcher _dispatcher;

    // Every command that reached a device, for the exposure limits.
    private readonly ExposureLedger _exposureLedger = new();

    /// <summary>
    /// The defaults are a 40% intensity cap and a 1.5 s duration cap.
    /// </summary>
    private int _maxIntensityAllowed = 40;
    private double _maxDurationAllowedSeconds = 1.5;
    private bool _disablePiShockTriggers;
    private int _random1MinIntensity;
    private int _random1MaxIntensity;
    private int _random2MinIntensity;
    private int _random2MaxIntensity;
    private string _piShockApiKey2 = string.Empty;
    private string _openShockApiToken = string.Empty;

    // OBS source activations waiting their turn: the work, whether it is a priority rule, and whether
    // it turns the active sources off first. Bounded, so a stalled OBS drops rather than piles up.
    private readonly Channel<(Func<CancellationToken, Task> Work, bool IsPriority, bool TurnOffActive)> _obsQueue =
        Channel.CreateBounded<(Func<CancellationToken, Task>, bool, bool)>(100);

    /// <summary>The global intensity cap (percent) every device command is held to.</summary>
    public int MaxIntensityAllowed
    {
        get => _maxIntensityAllowed;
        set => SetField(ref _maxIntensityAllowed, value);
    }

    /// <summary>The global duration cap (seconds) every device command is held to.</summary>
    public double MaxDurationAllowedSeconds
    {
        get => _maxDurationAllowedSeconds;
        set => SetField(ref _maxDurationAllowedSeconds, value);
    }

    /// <summary>The kill switch: while on, nothing reaches a device.</summary>
    public bool DisablePiShockTriggers
    {
        get => _disablePiShockTriggers;
        set => SetField(ref _disablePiShockTriggers, value);
    }

    public int Random1MinIntensity
    {
        get => _random1MinIntensity;
        set => SetField(ref _random1MinIntensity, value);
    }

    public int Random1MaxIntensity
    {
        get => _random1MaxIntensity;
        set => SetField(ref _random1MaxIntensity, value);
    }

    public int Random2MinIntensity
    {
        get => _random2MinIntensity;
        set => SetField(ref _random2MinIntensity, value);
    }

    public int Random2MaxIntensity
    {
        get => _random2MaxIntensity;
        set => SetField(ref _random2MaxIntensity, value);
    }

    /// <summary>The second PiShock account's API key (kept in the secrets store, not in settings).</summary>
    public string PiShockApiKey2
    {
        get => _piShockApiKey2;
        // The key is stored in normalized form, so SetField compares normalized values.
        set => SetField(ref _piShockApiKey2, NormalizePiShockApiKey(value));
    }

    /// <summary>The OpenShock API token (kept in the secrets store, not in settings).</summary>
    public string OpenShockApiToken
    {
        get => _openShockApiToken;
        // A reconnect happens only when the token actually changed, OpenShock is on, and settings
        // are not being applied. Loading settings therefore never starts a connection.
        set { if (SetField(ref _openShockApiToken, value?.Trim() ?? string.Empty) && OpenShockEnabled && !_isApplyingSettings) _ = ConnectOpenShockAsync(); }
    }

    /// <summary>Whether the second PiShock account may be used.</summary>
    public bool CanPiShock2 => _discordTier is "elite" or "owner";

    /// <summary>Whether a realtime (broker) link is open, which paces itself.</summary>
    public bool PiShockRealtimeConnected => _piShockWs.IsConnected || _piShockWs2.IsConnected;

    /// <summary>The second PiShock account's credentials, when it is switched on and complete.</summary>
    private bool TryGetPiShock2Credentials(out string username, out string apiKey)
    {
        username = NormalizePiShockUsername(PiShockUsername2);
        apiKey = NormalizePiShockApiKey(PiShockApiKey2);
        // CanPiShock2 is not checked here; GetTargetShockers hides that account's shockers
        // instead.
        return PiShock2Enabled && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(apiKey);
    }

    /// <summary>The OpenShock server and token, when OpenShock is switched on and has a token.</summary>
    private bool TryGetOpenShockCredentials(out string server, out string token)
    {
        server = OpenShockService.NormalizeServer(OpenShockServer);
        token = OpenShockApiToken;
        return OpenShockEnabled && !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>The (API key, username) pair of a PiShock account: 1 is the second account.</summary>
    private (string ApiKey, string Username) CredentialsFor(int account)
    {
        // Any account number other than 1 means the first account.
        if (account == 1)
        {
            // The credentials are returned even when the second account is switched off or
            // incomplete, because the out values are set before the check.
            TryGetPiShock2Credentials(out var username2, out var apiKey2);
            return (apiKey2, username2);
        }
        // The first account's out parameters come in the order (apiKey, username), unlike the
        // second account's (username, apiKey).
        TryGetPiShockCredentials(out var apiKey, out var username);
        return (apiKey, username);
    }

    private void TryTriggerObsSource(string giftName, int count)
    {
        // The mappings are copied on the UI thread, so this lookup can run on a background thread
        // without racing edits to the collection.
        var sourceEvent = (_dispatcher.CheckAccess()
                ? ObsSceneMappings.ToList()
                : _dispatcher.Invoke(() => ObsSceneMappings.ToList()))
            .FirstOrDefault(x => x.IsEnabled &&
                               (x.GiftName.Equals(giftName, StringComparison.OrdinalIgnoreCase)));
        if (sourceEvent == null || !IsObsConnected)
        {
            DebugLog($"[OBS] No trigger for '{giftName}': {(sourceEvent == null ? "no OBS mapping" : "OBS not connected")}");
            return;
        }
        DebugLog($"[OBS] Triggering source '{sourceEvent.ObsSourceName}' for gift '{giftName}' x{count} (priority={sourceEvent.IsPriority}, turnOff={sourceEvent.TurnOffActiveSources})");
        sourceEvent.Normalize();

        // When the rule asks to turn off other active sources, cancel any activation still in flight.
        if (sourceEvent.TurnOffActiveSources)
        {
            // The token is null when nothing is in flight.
            lock (_obsPreemptLock)
            {
                _obsPreemptCts?.Cancel();
            }
        }

        // With stacking enabled, queue one activation per gift in the combo so the source
        // actually shows N times rather than once.
        int activations = ObsStackSourceActivations ? Math.Max(1, count) : 1;
        for (int i = 0; i < activations; i++)
        {
            // These values are copied per activation, so later edits to the rule do not change
            // activations already queued.
            int delay = sourceEvent.DelaySeconds;
            int duration = sourceEvent.DurationSeconds;
            var sourceName = sourceEvent.ObsSourceName;
            if (!_obsQueue.Writer.TryWrite((ct => ActivateObsSourceAsync(sourceName, delay, duration, ct),
                                           sourceEvent.IsPriority,
                                           sourceEvent.TurnOffActiveSources)))
            {
                // The queue is full -- the worker is too far behind. Surface the drop rather
                // than miss it silently.
                DebugLog($"[OBS] Queue full — dropped activation for '{sourceName}'");
                // Posted to the dispatcher because this method may run on a background thread.
                _dispatcher.BeginInvoke(() =>
                    StatusMessage = $"OBS queue full — gift trigger for '{sourceName}' dropped.");
            }
        }
    }

    private void AddObsMapping()
    {
        var newEvent = new ObsSceneMappingRule
        {
            GiftName = "Gift",
            ObsSourceName = "Source",
            DelaySeconds = 0,
            IsEnabled = true
        };
        ObsSceneMappings.Add(newEvent);
        SelectedObsMapping = newEvent;
    }

    private void DeleteObsMapping()
    {
        if (SelectedObsMapping != null)
        {
            ObsSceneMappings.Remove(SelectedObsMapping);
            // After a delete, the first remaining mapping is selected, or null when none are left.
            SelectedObsMapping = ObsSceneMappings.FirstOrDefault();
        }
    }

    private static string GenerateObsAuthString(string password, string salt, string challenge)
    {
        // This follows the obs-websocket authentication scheme:
        // base64(SHA-256(base64(SHA-256(password + salt)) + challenge)).
        var secretHash = SHA256.HashData(Encoding.UTF8.GetBytes(password + salt));
        var secretBase64 = Convert.ToBase64String(secretHash);

        var authHash = SHA256.HashData(Encoding.UTF8.GetBytes(secretBase64 + challenge));
        return Convert.ToBase64String(authHash);
    }

    /// <summary>
    /// Finds the mapping rule for an incoming gift.
    /// <para>
    /// Matching order: the gift's image hash against each rule's <see cref="GiftMappingRule.ImageHash"/>,
    /// then — with <paramref name="giftId"/> &gt; 0 — the rule's <see cref="GiftMappingRule.GiftId"/>, then a
    /// name match on a rule with gift id 0 or the same id, and finally a catalog-name match on a name-only
    /// (gift id 0) rule. An empty hash / id 0 skips its match type. Unmatched gifts are ignored.
    /// </para>
    /// <para>
    /// On every match the gift's id, image hash and image URL are learnt onto the rule
    /// (see <see cref="LearnGiftIdentity"/>).
    /// </para>
    /// </summary>
    /// <param name="giftId">0 when the gift carried no usable id.</param>
    /// <param name="imageHash">The gift's image hash, or null when the caller has none.</param>
    /// <param name="imageUrl">The gift's source image URL, or null/empty if it carried none.</param>
    private GiftMappingRule? FindMapping(int giftId, string giftName, string? imageHash = null, string? imageUrl = null)
    {
        var allMappings = (_dispatcher.CheckAccess() ? GiftMappings.ToList() : _dispatcher.Invoke(() => GiftMappings.ToList()));

        // Free tier honours only the first 5 mappings; the rest are ignored.
        if (!CanProFeatures && allMappings.Count > 5)
        {
            int ignored = allMappings.Count - 5;
            // The first five are taken in collection order.
            allMappings = allMappings.Take(5).ToList();
            DebugLog($"[Gift] Free tier — only the first {5} mappings are active " +
                $"({ignored} ignored). Upgrade for unlimited mappings.");
        }

        // A hash match wins first; the hash is empty when the caller passes none.
        string hash = imageHash?.Trim().ToLowerInvariant() ?? string.Empty;
        if (hash.Length > 0)
        {
            var byHash = allMappings.FirstOrDefault(x => x.IsEnabled &&
                x.ImageHash.Equals(hash, StringComparison.OrdinalIgnoreCase));
            if (byHash != null)
            {
                DebugLog($"[Gift] Matched by HASH ({hash}) → '{byHash.GiftName}'");
                LearnGiftIdentity(byHash, giftId, hash, imageUrl);
                return byHash;
            }
        }

        if (giftId > 0)
        {
            var byId = allMappings.FirstOrDefault(x => x.IsEnabled && x.GiftId == giftId);
            if (byId != null)
            {
                DebugLog($"[Gift] Matched by ID ({giftId}) → '{byId.GiftName}'");
                LearnGiftIdentity(byId, giftId, hash, imageUrl);
                return byId;
            }
        }

        // A rule that has already learnt a different gift id no longer matches by name. When
        // giftId is 0, only rules with id 0 can match.
        var match = allMappings.FirstOrDefault(x => x.IsEnabled &&
            (x.GiftId == 0 || x.GiftId == giftId) &&
            x.GiftName.Equals(giftName, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            LearnGiftIdentity(match, giftId, hash, imageUrl);
            return match;
        }

        // Fallback: resolve the gift's name from the catalog by its id and match a name-only
        // (gift id 0) rule with it.
        if (giftId > 0)
        {
            var catalogName = ResolveCatalogName(giftId);
            if (catalogName is not null)
            {
                var byCatalogName = allMappings.FirstOrDefault(x => x.IsEnabled &&
                    x.GiftId == 0 &&
                    x.GiftName.Equals(catalogName, StringComparison.OrdinalIgnoreCase));
                if (byCatalogName != null)
                {
                    DebugLog($"[Gift] Matched '{giftName}' (id={giftId}) via catalog name '{catalogName}' → '{byCatalogName.GiftName}'");
                    LearnGiftIdentity(byCatalogName, giftId, hash, imageUrl);
                    return byCatalogName;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Learn a matched gift's identity onto its mapping rule (dispatcher thread; runs on every match).
    /// <para>
    /// The rule learns the gift's <see cref="GiftMappingRule.GiftId"/> and image hash when it has none yet,
    /// and the gift's <see cref="GiftMappingRule.ImageUrl"/> when the incoming image is of higher quality.
    /// Any change is persisted via <see cref="ScheduleMappingIdPersist"/>.
    /// </para>
    /// </summary>
    private void LearnGiftIdentity(GiftMappingRule rule, int giftId, string hash, string? imageUrl)
    {
        // The work is posted to the UI thread because the rule is bound there. The caller returns
        // before the identity is learnt.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => LearnGiftIdentity(rule, giftId, hash, imageUrl));
            return;
        }

        bool changed = false;
        // The id and hash are learnt once and never overwritten.
        if (rule.GiftId == 0 && giftId > 0)
        {
            rule.GiftId = giftId;
            changed = true;
        }
        if (rule.ImageHash.Length == 0 && hash.Length > 0)
        {
            rule.ImageHash = hash;
            DebugLog($"[Gift] Learned image hash {hash} for mapping '{rule.GiftName}'.");
            changed = true;
        }
        if (ShouldUpgradeImage(rule.ImageUrl, imageUrl))
        {
            // ShouldUpgradeImage returns false for a blank incoming URL, so imageUrl is non-null
            // here.
            rule.ImageUrl = imageUrl!.Trim();
            changed = true;
        }
        if (changed)
        {
            ScheduleMappingIdPersist();
        }
    }

    /// <summary>The learned ids and images live in the gift mappings, which are saved with the settings.</summary>
    private void ScheduleMappingIdPersist() => SaveSettingsDebounced();

    /// <summary>Learn the incoming image only when it is strictly higher quality (local file &gt; tiktokcdn &gt; other).</summary>
    private static bool ShouldUpgradeImage(string? current, string? incoming)
    {
        if (string.IsNullOrWhiteSpace(incoming))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return true;
        }

        // A strictly greater quality is needed, so an image of equal quality keeps the current
        // one. For example, a stored tiktokcdn URL (1) is kept against another remote URL (0),
        // while a stored dead file (-1) is replaced by any remote URL.
        return ImageUrlQuality(incoming) > ImageUrlQuality(current);
    }

    private static int ImageUrlQuality(string? url)
    {
        if (url?.StartsWith("file://", StringComparison.OrdinalIgnoreCase) == true)
        {
            // A local file that no longer exists is worthless: -1 loses to any remote URL, so a dead
            // path never overwrites a live incoming image and an already stored dead path gets replaced.
            return GiftImagePaths.IsDeadLocal(url) ? -1 : 2;
        }
        if (url?.Contains("tiktokcdn.com", StringComparison.OrdinalIgnoreCase) == true)
        {
            return 1;
        }
        return 0;
    }

    private (string ActionDedup, string ActionPiShock, string Color, int Intensity, double Duration, string ActionRouted)
                       ResolveMappingAction(GiftMappingRule mapping, int qty)
    {
        // A null mapping gives a placeholder with zero intensity and duration.
        if (mapping == null) return ("No mapping", "", "#A78BFA", 0, 0.0, "Shock");

        mapping.Normalize();

        // Only a null action falls back to Shock; an empty string stays empty.
        string baseAction = mapping.ActionType?.Trim() ?? "Shock";
        bool useRandomAction = CanProFeatures && mapping.UseRandomAction;
        bool anyRandomRange = CanProFeatures && (mapping.UseRandom1 || mapping.UseRandom2 || mapping.UseRandomRange);

        int chosenIntensity;
        if (CanProFeatures && mapping.UseRandom1)
        {
            int min1 = Math.Min(Random1MinIntensity, Random1MaxIntensity);
            int max1 = Math.Max(Random1MinIntensity, Random1MaxIntensity);
            // Next's upper bound is exclusive, hence max + 1. For example, settings 30 and 10 give
            // a draw from 10 to 30 inclusive; the min/max swap tolerates reversed settings.
            chosenIntensity = min1 == max1 ? min1 : Random.Shared.Next(min1, max1 + 1);
        }
        else if (CanProFeatures && mapping.UseRandom2)
        {
            int min2 = Math.Min(Random2MinIntensity, Random2MaxIntensity);
            int max2 = Math.Max(Random2MinIntensity, Random2MaxIntensity);
            chosenIntensity = min2 == max2 ? min2 : Random.Shared.Next(min2, max2 + 1);
        }
        else if (CanProFeatures && mapping.UseRandomRange)
        {
            // Next's upper bound is exclusive, so 101 allows 100.
            chosenIntensity = Random.Shared.Next(1, 101); // 1 to 100%
        }
        else
        {
            chosenIntensity = mapping.Intensity;
        }

        string actionRouted = useRandomAction
            ? (Random.Shared.Next(2) == 0 ? "Shock" : "Vibrate")
            : baseAction;

        // For example, a chosen 75% under the default 40% cap becomes 40%.
        int finalIntensity = Math.Min(MaxIntensityAllowed, chosenIntensity);
        double chosenDuration = anyRandomRange
            ? 1.0 + Random.Shared.NextDouble() * 14.0
            : mapping.DurationSeconds;

        double durationSeconds = Math.Min(MaxDurationAllowedSeconds, chosenDuration);

        // The blocked result still carries the computed intensity, duration and action, labelled
        // as blocked.
        if (DisablePiShockTriggers)
        {
            return ($"{actionRouted} blocked", "PiShock disabled", "#EF4444", finalIntensity, durationSeconds, actionRouted);
        }

        string randomPrefix = useRandomAction ? "🎲 " : "";
        string oscSuffix = mapping.UseOscillating ? " ∿" : "";
        string qtyLabel = qty > 1 ? $" x{qty}" : "";

        // For example, this gives "Shock 40% (1.5s) x3" for three gifts with a fixed action.
        string dedup = $"{randomPrefix}{actionRouted}{oscSuffix} {finalIntensity}% ({durationSeconds:0.0}s){qtyLabel}";
        string piShock = $"PiShock{oscSuffix} ({finalIntensity}, {durationSeconds:0.0}s){qtyLabel}";

        // Shock is red and vibrate is violet; any other action is cyan.
        string color = actionRouted.Equals("Shock", StringComparison.OrdinalIgnoreCase) ? "#F43F5E"
            : actionRouted.Equals("Vibrate", StringComparison.OrdinalIgnoreCase) ? "#A78BFA" : "#22D3EE";

        return (dedup, piShock, color, finalIntensity, durationSeconds, actionRouted);
    }

    private List<PiShockDeviceEntry> GetTargetShockers(string targetDevice = "All")
    {
        var allShockers = _dispatcher.CheckAccess() ? PiShockShockers.ToList() : _dispatcher.Invoke(() => PiShockShockers.ToList());

        // Without the PiShock 2.0 entitlement, hide - do not delete - the shockers of that account,
        // so upgrading brings back exactly what was set up.
        if (!CanPiShock2)
        {
            allShockers.RemoveAll(s => s.Account == 1);
        }

        // Without OpenShock credentials the OpenShock shockers can't be reached.
        if (!TryGetOpenShockCredentials(out _, out string openShockToken))
        {
            allShockers.RemoveAll(s => s.IsOpenShock);
        }

        // A disabled shocker never fires.
        allShockers.RemoveAll(s => s.IsDisabled);

        if (string.Equals(targetDevice, "All", StringComparison.OrdinalIgnoreCase))
        {
            // Targets must be validated and have a PiShock shocker id above 0, or be OpenShock
            // devices.
            return allShockers.Where(s => (s.ShockerId > 0 || s.IsOpenShock) && s.IsValidated).ToList();
        }
        else
        {
            // Only the first shocker with a matching label is considered. If it does not qualify,
            // the result is empty.
            var specificDevice = allShockers.FirstOrDefault(s => s.Label.Equals(targetDevice, StringComparison.OrdinalIgnoreCase));
            if (specificDevice != null && (specificDevice.ShockerId > 0 || specificDevice.IsOpenShock) && specificDevice.IsValidated)
            {
                return new List<PiShockDeviceEntry> { specificDevice };
            }
            return new List<PiShockDeviceEntry>();
        }
    }

    private async Task ExecutePiShockActionAsync(string actionType, int intensity, double durationSeconds, string targetDevice = "All", bool fromPartner = false)
    {
        DebugLog($"[PiShock] ExecutePiShockActionAsync called: {actionType} at {intensity}% for {durationSeconds:F1}s (target={targetDevice})");

        // A disposed dispatcher throws on Invoke; skip the work while the app shuts down.
        if (_isShuttingDown)
        {
            DebugLog("[PiShock] Aborted: the app is shutting down");
            return;
        }

        // Clamp the duration here too, not just the intensity.
        durationSeconds = Math.Min(durationSeconds, MaxDurationAllowedSeconds);

        // With the seats swapped the shock belongs to the partner's copy; forward it instead of firing here.
        if (!fromPartner && SwapSeatsActive && !DisablePiShockTriggers)
        {
            await SwapPiShockToPartnerAsync(actionType, intensity, durationSeconds).ConfigureAwait(false);
            return;
        }

        // Rate limit for the HTTP transport only - the realtime connection paces itself.
        if (!PiShockRealtimeConnected)
        {
            // The stamp is set even when the call is aborted further down, so an aborted call
            // still holds off the next one.
            TimeSpan timeSinceLastCall = DateTime.UtcNow - _lastPiShockApiCall;
            if (timeSinceLastCall < AppConfig.PiShockRateLimit)
            {
                await Task.Delay(AppConfig.PiShockRateLimit - timeSinceLastCall).ConfigureAwait(false);
            }
            _lastPiShockApiCall = DateTime.UtcNow;
        }

        // This check comes after the rate-limit delay, so switching triggers off during that wait
        // still stops the command.
        if (DisablePiShockTriggers)
        {
            DebugLog("[PiShock] Aborted: triggers are globally disabled");
            _dispatcher.Invoke(() => StatusMessage = "PiShock triggers are disabled.");
            return;
        }

        // PiShock, PiShock 2.0 and OpenShock credentials are independent; any one is enough to fire.
        if (!TryGetPiShockCredentials(out _, out _) && !TryGetPiShock2Credentials(out _, out _)
            && !TryGetOpenShockCredentials(out _, out _))
        {
            DebugLog("[PiShock] Aborted: credentials not configured");
            _dispatcher.Invoke(() => ShowError("PiShock credentials not configured. Set API key and username in Settings > PiShock."));
            return;
        }

        var targetShockers = GetTargetShockers(targetDevice);

        if (targetShockers.Count == 0)
        {
            DebugLog("[PiShock] Aborted: no shockers configured");
            _dispatcher.Invoke(() => ShowError("No PiShock shockers configured. Fetch shockers on the PiShock page."));
            return;
        }

        string lower = actionType.ToLowerInvariant();
        // Any action other than shock or beep is sent as vibrate (1).
        int opInt = lower switch
        {
            "shock" => 0,
            "vibrate" => 1,
            "beep" => 2,
            _ => 1
        };

        // A negative intensity becomes 0.
        int clampedIntensity = Math.Clamp(intensity, 0, MaxIntensityAllowed);
        // The duration is held to 16–15000 ms. For example, 0.01 s becomes 16 ms and 20 s becomes
        // 15000 ms. The status text shows this clamped value.
        int durationMs = (int)Math.Clamp(durationSeconds * 1000.0, 16.0, 15000.0);
        double displayDurationSec = durationMs / 1000.0;

        DebugLog($"[PiShock] Firing {actionType} on {targetShockers.Count} device(s): Op={opInt}, Intensity={clampedIntensity}, Duration={durationMs}ms");
        // Stamp the fire time so the wait below runs out only the rest of the device's duration.
        long fireTime = Stopwatch.GetTimestamp();

        bool[] results = await SendToShockersAsync(actionType, opInt, clampedIntensity, durationMs, targetShockers).ConfigureAwait(false);

        int succeeded = results.Count(r => r);

        // Note the shock only when at least one device took it.
        if (succeeded > 0)
        {
            // Crossfire is noted only when at least one device took the command.
            NoteShockForCrossfire(actionType, clampedIntensity, displayDurationSec, fromPartner);
        }
        int total = results.Length;
        _dispatcher.BeginInvoke(() =>
        {
            if (succeeded == total)
                StatusMessage = $"PiShock {actionType}: {clampedIntensity}% for {displayDurationSec:F1}s — {succeeded}/{total} OK";
            else
                StatusMessage = $"PiShock {actionType}: {succeeded}/{total} succeeded";
        });

        // Wait until the device has finished (duration plus 100 ms) before the next queued action.
        if (succeeded > 0)
        {
            double elapsedMs = Stopwatch.GetElapsedTime(fireTime).TotalMilliseconds;
            // The wait covers only the part of the device's run not already spent sending. For
            // example, with durationMs 1500 and 400 ms elapsed, it waits 1200 ms.
            int remaining = (durationMs + 100) - (int)elapsedMs;
            if (remaining > 0)
            {
                DebugLog($"[PiShock] Waiting {remaining}ms for device to finish before next queued action");
                await Task.Delay(remaining).ConfigureAwait(false);
            }
        }
    }

    /// <summary>What one SendToShockersAsync call did: whether any transport took it, whether every
    /// device acknowledged, the routes used, and why nothing was sent.</summary>
    private sealed class DeviceSendReport
    {
        public bool Attempted { get; set; }
        public bool AllAcknowledged { get; set; }
        public string Route { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Send one command to the target shockers over USB, HTTP and OpenShock; returns the per-device success.
    /// </summary>
    private async Task<bool[]> SendToShockersAsync(string actionType, int op, int intensity, int durationMs,
        IReadOnlyList<PiShockDeviceEntry> targets,
        ExposureReservation? reservation = null,
        string source = "app",
        DeviceSendReport? report = null,
        bool noRetry = false)
    {
        // Every slot starts false, and an early return leaves them all false.
        var results = new bool[targets.Count];

        // A synchronous Invoke on a disposed Dispatcher throws; skip silently during shutdown.
        if (_isShuttingDown)
        {
            return results;
        }

        if (DisablePiShockTriggers)
        {
            if (report != null)
            {
                report.Error = "Triggers are disabled";
            }
            return results;
        }

        // Apply the intensity and duration caps before any transport sees the command.
        var (cappedIntensity, cappedDurationMs, _) = DeviceSafetyGate.Clamp(
            intensity, durationMs, MaxIntensityAllowed, MaxDurationAllowedSeconds, DeviceLimits.None);
        intensity = cappedIntensity;
        durationMs = cappedDurationMs;
        if (durationMs <= 0)
        {
            if (report != null)
            {
                report.Error = "Nothing to send under the caps";
            }
            return results; // the cap zeroed the duration -- nothing to send
        }

        // The start time is in milliseconds. The ledger window runs from startedAt to startedAt +
        // durationMs.
        long startedAt = Environment.TickCount64;

        // OpenShock needs at least DeviceSafetyGate.OpenShockMinDurationMs; a shorter command goes there only when the
        // duration cap allows lengthening it.
        int durationCapMs = (int)Math.Round(MaxDurationAllowedSeconds * 1000);
        // The whole target list or none of it goes to OpenShock. A short command is let through
        // when the duration cap is at least the OpenShock minimum, because that means the command
        // may be lengthened. For example, the default 1.5 s cap gives durationCapMs = 1500.
        IReadOnlyList<PiShockDeviceEntry> openShockTargets = durationMs >= DeviceSafetyGate.OpenShockMinDurationMs || durationCapMs >= DeviceSafetyGate.OpenShockMinDurationMs
            ? targets : Array.Empty<PiShockDeviceEntry>();
        if (openShockTargets.Count == 0 && targets.Any(t => t.IsOpenShock))
        {
            DebugLog($"[OpenShock] Skipped: {durationMs} ms is below OpenShock's {DeviceSafetyGate.OpenShockMinDurationMs} ms minimum and the duration cap ({durationCapMs} ms) does not allow lengthening it.");
            if (report != null)
            {
                report.Error = "below the OpenShock minimum";
            }
        }
        bool[] openShockResults = new bool[targets.Count];
        // OpenShock is started before the USB await so the two run concurrently. It fills its own
        // array, so it never writes into results while USB and HTTP are using it.
        Task openShock = openShockTargets.Count == 0
            ? Task.CompletedTask
            : SendViaOpenShockAsync(actionType, intensity, durationMs, targets, openShockResults);

        // OpenShock runs alongside the USB attempt.
        bool[] usbTried = new bool[targets.Count];
        await SendViaUsbAsync(actionType, op, intensity, durationMs, targets, results, usbTried)
            .ConfigureAwait(false);

        // Devices USB did not take go over HTTP, grouped by account.
        var tried = (bool[])usbTried.Clone();
        // Each account's broker batch runs at the same time as the others. The closures write into
        // results and tried, but every index belongs to exactly one account group, so no two
        // writers touch the same slot.
        await Task.WhenAll(Enumerable.Range(0, targets.Count)
                .Where(index => !tried[index] && !targets[index].IsOpenShock)
                .GroupBy(index => targets[index].Account)
                .Select(SendViaHttpGroupAsync))
            .ConfigureAwait(false);

        // This is recomputed after the broker pass. Only devices the broker neither took nor
        // settled are left, and those go to HTTP one by one.
        int[] viaHttp = Enumerable.Range(0, targets.Count)
            .Where(i => !tried[i] && !targets[i].IsOpenShock)
            .ToArray();
        int httpOk = 0;
        if (viaHttp.Length > 0)
        {
            // Devices are marked before the sends, so a failed HTTP call still counts as tried.
            foreach (int idx in viaHttp) { tried[idx] = true; }
            bool[] httpResults = await Task.WhenAll(viaHttp.Select(SendViaHttpAsync))
                .ConfigureAwait(false);
            for (int t = 0; t < viaHttp.Length; t++)
            {
                results[viaHttp[t]] = httpResults[t];
                if (httpResults[t]) { httpOk++; }
            }
        }

        await openShock.ConfigureAwait(false);
        for (int i = 0; i < targets.Count; i++)
        {
            // OpenShock results are copied only when that transport ran. Otherwise OpenShock
            // devices stay false and are not marked as tried.
            if (targets[i].IsOpenShock && openShockTargets.Count > 0)
            {
                tried[i] = true;
                results[i] = openShockResults[i];
            }
        }

        // tried means a transport handled the device, not that the device acknowledged it. A
        // failed HTTP send or an OpenShock attempt still counts, and exposure is booked on that
        // basis.
        bool anySucceeded = tried.Any(t => t);
        var exposureKind = DeviceSafetyGate.ExposureKindOf(actionType);
        double usageSeconds = durationMs / 1000.0;
        // With a reservation, the ledger consumes against it. Only Shock commands add shock
        // seconds, while every kind adds usage seconds. Without a reservation, a command is
        // recorded when its intensity is above 0, or when it is a beep at any intensity.
        if (reservation != null)
        {
            if (anySucceeded)
            {
                _exposureLedger.Consume(reservation,
                    exposureKind == ExposureKind.Shock ? usageSeconds : 0, usageSeconds,
                    startedAt, startedAt + durationMs);
            }
        }
        else if (anySucceeded && (intensity > 0 || exposureKind == ExposureKind.Beep))
        {
            _exposureLedger.Record(source, exposureKind, intensity, usageSeconds, startedAt);
        }

        if (report != null)
        {
            int okCount = results.Count(r => r);
            report.Attempted = anySucceeded;
            // Only HTTP successes count as acknowledged. Any success over USB, the broker or
            // OpenShock makes this false, even when every device took the command.
            report.AllAcknowledged = okCount > 0 && httpOk == okCount;
            // The route lists only the transports that were used, joined with "+", for example
            // "USB+HTTP".
            report.Route = string.Join("+", new[]
            {
                usbTried.Any(t => t) ? "USB" : null,
                viaHttp.Length > 0 ? "HTTP" : null,
                targets.Any(t => t.IsOpenShock) && openShockTargets.Count > 0
                    ? "OpenShock" : null,
            }.Where(x => x != null));
            if (!anySucceeded)
            {
                report.Error = "No transport could take it";
            }
        }

        return results;

        // One realtime (broker) batch per PiShock account. The devices it took are done; the rest
        // go over HTTP below, except with noRetry when the broker was there and refused.
        async Task SendViaHttpGroupAsync(IGrouping<int, int> group)
        {
            var list = group.ToList();
            var broker = BrokerFor(group.Key);
            string tag = group.Key == 1 ? "[PiShock 2]" : "[PiShock]";
            bool ok = false;
            try
            {
                var batch = list.Select(i => (targets[i].HubId, targets[i].ShockerId)).ToArray();
                ok = await broker.SendOperationsAsync(batch, actionType, intensity, durationMs).ConfigureAwait(false);
                if (ok)
                {
                    DebugLog($"{tag} via WS OK for {list.Count} shocker(s): Op={op}, Intensity={intensity}, Duration={durationMs}ms");
                }
            }
            catch (Exception ex)
            {
                DebugLog($"{tag} WS error: {ex.Message}");
            }

            // A device is settled when the broker took it, or when noRetry is set and the broker
            // was connected but refused it. Settled devices are kept out of the HTTP retry. If the
            // broker was not connected, the device still falls through to HTTP even with noRetry.
            bool settled = ok || (noRetry && broker.IsConnected);
            foreach (int index in list)
            {
                if (ok) { results[index] = true; }
                if (settled) { tried[index] = true; }
            }
        }

        // One device over the PiShock HTTP API.
        Task<bool> SendViaHttpAsync(int index) =>
            ExecutePiShockSingleHttpAsync(actionType, op, intensity, durationMs, targets[index], noRetry);
    }

    /// <summary>The realtime broker session of a PiShock account: 1 is the second account.</summary>
    private PiShockWebSocketService BrokerFor(int account) => account == 1 ? _piShockWs2 : _piShockWs;

    /// <summary>Sends to the target shockers that sit on the plugged-in USB hub, in one go;
    /// marks in <paramref name="usbTried"/> the ones the hub took.</summary>
    private async Task SendViaUsbAsync(string actionType, int op, int intensity, int durationMs,
        IReadOnlyList<PiShockDeviceEntry> targets, bool[] results, bool[] usbTried)
    {
        if (!_piShockUsb.IsConnected)
        {
            return;
        }

        var hubIds = _piShockUsb.ShockerIds;
        // Only PiShock shockers whose id the plugged-in hub reports are sent over USB.
        int[] onHub = Enumerable.Range(0, targets.Count)
            .Where(i => !targets[i].IsOpenShock && targets[i].ShockerId > 0 && hubIds.Contains(targets[i].ShockerId))
            .ToArray();
        if (onHub.Length == 0)
        {
            return;
        }

        bool ok = await _piShockUsb.SendOperationsAsync(onHub.Select(i => targets[i].ShockerId).ToArray(),
            actionType, intensity, durationMs).ConfigureAwait(false);
        DebugLog($"[PiShock] via USB to {onHub.Length} shocker(s): Op={op}, Intensity={intensity}, Duration={durationMs}ms — {(ok ? "OK" : "failed")}");
        // If the USB hub fails, no device is marked here. All of them then fall through to the
        // broker or HTTP.
        if (!ok)
        {
            return;
        }

        foreach (int i in onHub)
        {
            results[i] = true;
            usbTried[i] = true;
        }
    }

    /// <summary>Sends to the OpenShock shockers among the targets: over the live link when it is
    /// open, else over REST. Fills <paramref name="results"/> at the targets' indices.</summary>
    private async Task SendViaOpenShockAsync(string actionType, int intensity, int durationMs,
        IReadOnlyList<PiShockDeviceEntry> targets, bool[] results)
    {
        // OpenShock shockers without an OpenShock id are skipped and stay false.
        int[] indices = Enumerable.Range(0, targets.Count)
            .Where(i => targets[i].IsOpenShock && !string.IsNullOrWhiteSpace(targets[i].OpenShockId))
            .ToArray();
        if (indices.Length == 0)
        {
            return;
        }

        string[] ids = indices.Select(i => targets[i].OpenShockId).ToArray();
        try
        {
            bool[] sent;
            // The live link is tried first. REST is used when the link is down or the live send
            // returns false. A live success is taken as success for every id.
            if (_openShock.IsConnected
                && await _openShock.SendControlLiveAsync(ids, actionType, intensity, durationMs).ConfigureAwait(false))
            {
                sent = Enumerable.Repeat(true, ids.Length).ToArray();
            }
            else
            {
                sent = await _openShock.SendControlRestAsync(ids, actionType, intensity, durationMs).ConfigureAwait(false);
            }

            for (int k = 0; k < indices.Length; k++)
            {
                // sent is read by position, so it must line up with ids in length and order.
                results[indices[k]] = sent[k];
            }
            DebugLog($"[OpenShock] {actionType} {intensity}% {durationMs}ms — {sent.Count(x => x)}/{ids.Length} OK");
        }
        catch (Exception ex)
        {
            // On an exception, no result is written and these devices stay false.
            DebugLog("[OpenShock] Send failed: " + ex.Message);
        }
    }

}
