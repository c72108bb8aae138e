/*
 * Handles live TikTok connector messages for the main view model: chat, gifts, viewer counts,
 * likes and the gift catalog, plus the TikFinity API server and overlay server settings. Each
 * handler reads its JSON with the tolerant GetString / GetInt / GetOptionalBool helpers, which
 * return a fallback instead of throwing on missing or mistyped fields. Feed and counter updates go
 * through `_dispatcher`, while routing to games, PiShock, TENS and jumpscares runs on the calling
 * thread. Gifts pass from HandleGift into AddGiftEvent, which hands each gift to at most one main
 * handler in a fixed priority order and then runs the secondary actions. Likes build up in shared
 * counters, changed through Interlocked, that fire shocks and jumpscares each time a threshold is
 * crossed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Views;
using System.Threading.Channels;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // Like counters: the last total seen, and the likes gathered toward the next shock / jumpscare.
    private int _lastTotalLikes;
    /// <summary>
    /// Remainder of likes below LikesPerShock. It is written only through Interlocked calls,
    /// because HandleLike, the trigger loop and ResetLikes all change it.
    /// </summary>
    private int _likesAccumulated;
    /// <summary>
    /// Same as _likesAccumulated, but counted against JumpscareLikesPerTrigger and drained by
    /// HandleLikesJumpscareTrigger.
    /// </summary>
    private int _jumpscareLikesAccumulated;
    private int _totalLikes;
    private bool _likesShockEnabled;
    /// <summary>
    /// Likes needed per milestone shock. The setter floors it at 1, so the modulo seeding in
    /// HandleLike never divides by zero.
    /// </summary>
    private int _likesPerShock = 5000;
    /// <summary>
    /// Percent intensity for the likes milestone. It is not clamped here; HandleLikesShockTrigger
    /// caps it at MaxIntensityAllowed when it fires.
    /// </summary>
    private int _likesShockIntensity = 20;
    /// <summary>
    /// Seconds per likes milestone action, capped at MaxDurationAllowedSeconds when the action
    /// fires.
    /// </summary>
    private double _likesShockDurationSeconds = 1.5;
    /// <summary>
    /// Passed unchanged as the action name to ExecutePiShockActionAsync and RecordActionStat.
    /// </summary>
    private string _likesShockActionType = "Shock";
    private bool _disableBoxGifts;
    /// <summary>
    /// Started and stopped through TikFinityEnabled. Its AllowedOrigins are set again whenever the
    /// origins text changes and again on each start.
    /// </summary>
    private readonly TikFinityServerService _tikFinityServer;
    private string _tikFinityServerStatus = "Stopped";
    private bool _tikFinityEnabled;
    /// <summary>
    /// Default API port. The TikFinityPort setter clamps it to 1–65535.
    /// </summary>
    private int _tikFinityPort = 8832;
    /// <summary>
    /// Default origin list, read line by line through ParseAllowedOrigins.
    /// </summary>
    private string _tikFinityAllowedOriginsText = "https://tikfinity.zerody.one";
    /// <summary>
    /// Local overlay server port. It is embedded as the `port` query value in every overlay URL
    /// below.
    /// </summary>
    private int _overlayServerPort = 8911;
    private string _overlayServerStatus = "Stopped";
    private string _wheelName = string.Empty;
    private string _tikFinityCarouselStatus = string.Empty;

    /// <summary>
    /// Written on the dispatcher by HandleLike, and set to 0 by ResetLikes.
    /// </summary>
    public int TotalLikes
    {
        get => _totalLikes;
        private set => SetField(ref _totalLikes, value, nameof(TotalLikes));
    }

    public bool LikesShockEnabled
    {
        get => _likesShockEnabled;
        set => SetField(ref _likesShockEnabled, value, nameof(LikesShockEnabled));
    }

    public int LikesPerShock
    {
        get => _likesPerShock;
        // Values below 1 become 1. Example: 0 is stored as 1, so every like would fire a
        // milestone.
        set => SetField(ref _likesPerShock, Math.Max(1, value), nameof(LikesPerShock));
    }

    public int LikesShockIntensity
    {
        get => _likesShockIntensity;
        set => SetField(ref _likesShockIntensity, value, nameof(LikesShockIntensity));
    }

    public double LikesShockDurationSeconds
    {
        get => _likesShockDurationSeconds;
        set => SetField(ref _likesShockDurationSeconds, value, nameof(LikesShockDurationSeconds));
    }

    public string LikesShockActionType
    {
        get => _likesShockActionType;
        set => SetField(ref _likesShockActionType, value, nameof(LikesShockActionType));
    }

    /// <summary>Box gifts (sent to a guest, not the host) trigger no mapped action while on.</summary>
    public bool DisableBoxGifts
    {
        get => _disableBoxGifts;
        set => SetField(ref _disableBoxGifts, value, nameof(DisableBoxGifts));
    }

    /// <summary>
    /// The toggle is the only path in this code that starts or stops the TikFinity server.
    /// </summary>
    public bool TikFinityEnabled
    {
        get => _tikFinityEnabled;
        set
        {
            // When SetField returns false, the server is neither started nor stopped again.
            if (!SetField(ref _tikFinityEnabled, value, nameof(TikFinityEnabled))) return;
            if (value) StartTikFinityServer();
            else StopTikFinityServer();
        }
    }

    public int TikFinityPort
    {
        get => _tikFinityPort;
        // Example: 70000 is stored as 65535, and 0 as 1. A running server is not restarted, so the
        // new port takes effect at the next StartTikFinityServer.
        set => SetField(ref _tikFinityPort, Math.Clamp(value, 1, 65535), nameof(TikFinityPort));
    }

    /// <summary>The origins allowed to call the TikFinity API, one a line.</summary>
    public string TikFinityAllowedOriginsText
    {
        get => _tikFinityAllowedOriginsText;
        set
        {
            // Null is stored as an empty string. On a change, the parsed list is pushed to the
            // server object right away, not only at the next start.
            if (SetField(ref _tikFinityAllowedOriginsText, value ?? string.Empty, nameof(TikFinityAllowedOriginsText)))
                _tikFinityServer.AllowedOrigins = ParseAllowedOrigins(_tikFinityAllowedOriginsText);
        }
    }

    public string TikFinityServerStatus
    {
        get => _tikFinityServerStatus;
        private set => SetField(ref _tikFinityServerStatus, value, nameof(TikFinityServerStatus));
    }

    /// <summary>
    /// The page URL carries OverlayServerPort in its query, so RaiseOverlayUrlProperties must
    /// re-raise it when the port changes.
    /// </summary>
    public string EmojiHuntOverlayUrl => $"{AppConfig.OverlayBaseUrl}/wordhunt.html?port={OverlayServerPort}";
    public string EmojiHuntOverlayFilePath => Path.Combine(GetOverlayFolder(), "wordhunt.html");

    // ---- Connector message fields ----
    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText())
            : null;

    /// <summary>
    /// Numbers that fit a long are clamped into int range (3000000000 gives 2147483647). Numeric
    /// strings such as "42" are parsed with the invariant culture. Fractions like 1.5, booleans and
    /// missing fields return the fallback.
    /// </summary>
    private static int GetInt(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n))
            return (int)Math.Clamp(n, int.MinValue, int.MaxValue);
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Missing, null or unreadable flags count as false.
    /// </summary>
    private static bool GetBool(JsonElement root, string name) => GetOptionalBool(root, name) ?? false;

    /// <summary>
    /// Accepts JSON true/false or a string bool.TryParse can read, so "True" works. Anything else
    /// returns null, which lets HandleChat tell "not sent" apart from false.
    /// </summary>
    private static bool? GetOptionalBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var b) => b,
            _ => null
        };
    }

    // The connector's ISO 8601 UTC time shown as local HH:mm:ss; now when missing or unreadable.
    private static string ParseTimestamp(string value)
    {
        // DateTimeStyles.AssumeUniversal reads text without an offset as UTC before converting to
        // local time. Text with an offset keeps its own offset.
        var time = DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.LocalDateTime
            : DateTime.Now;
        // Fixed 24-hour clock text, used for the feed's Timestamp and for LastEventTime.
        return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes from the end because both feeds insert new items at index 0, so the oldest are
    /// dropped. Lists already within maxCount are left unchanged.
    /// </summary>
    private static void TrimCollectionFromEnd<T>(IList<T> items, int maxCount)
    {
        while (items.Count > maxCount)
            items.RemoveAt(items.Count - 1);
    }

    /// <summary>
    /// Clears all three busy flags together. HandleGiftCatalog calls it on every exit path so the
    /// loading state never sticks.
    /// </summary>
    private void EndLoading()
    {
        IsLoading = false;
        LoadingMessage = string.Empty;
        IsBusy = false;
    }

    // The gifts that solve the Emoji Hunt puzzle / buy a bonus hint (by id, or by name when the id is 0).
    private string _emojiHuntCompleteGiftName = string.Empty;
    /// <summary>
    /// 0 means "match by name"; the setter floors negative ids to 0.
    /// </summary>
    private int _emojiHuntCompleteGiftId;
    private string _emojiHuntHintGiftName = string.Empty;
    private int _emojiHuntHintGiftId;

    public string EmojiHuntCompleteGiftName
    {
        get => _emojiHuntCompleteGiftName;
        // Trimmed on set and null becomes empty, so surrounding spaces in the box never block a
        // name match.
        set => SetField(ref _emojiHuntCompleteGiftName, value?.Trim() ?? string.Empty, nameof(EmojiHuntCompleteGiftName));
    }

    public int EmojiHuntCompleteGiftId
    {
        get => _emojiHuntCompleteGiftId;
        // Negative input is stored as 0, which switches matching to the name.
        set => SetField(ref _emojiHuntCompleteGiftId, Math.Max(0, value), nameof(EmojiHuntCompleteGiftId));
    }

    public string EmojiHuntHintGiftName
    {
        get => _emojiHuntHintGiftName;
        set => SetField(ref _emojiHuntHintGiftName, value?.Trim() ?? string.Empty, nameof(EmojiHuntHintGiftName));
    }

    public int EmojiHuntHintGiftId
    {
        get => _emojiHuntHintGiftId;
        set => SetField(ref _emojiHuntHintGiftId, Math.Max(0, value), nameof(EmojiHuntHintGiftId));
    }

    /// <summary>
    /// Compares the configured id and name against the incoming gift's id, name and image hash
    /// through GiftMatchesConfig. AddGiftEvent only asks while an Emoji Hunt is running.
    /// </summary>
    private bool IsEmojiHuntCompleteGift(int giftId, string giftName, string giftHash) =>
        GiftMatchesConfig(EmojiHuntCompleteGiftId, EmojiHuntCompleteGiftName, giftId, giftName, giftHash);

    private bool IsEmojiHuntHintGift(int giftId, string giftName, string giftHash) =>
        GiftMatchesConfig(EmojiHuntHintGiftId, EmojiHuntHintGiftName, giftId, giftName, giftHash);

    // Mappings saved by name only get the catalog's id for that name.
    private void BackfillMappingGiftIdsFromCatalog()
    {
        // Only mappings with no positive id but a non-blank name are touched. The first catalog
        // gift with a positive id whose name matches the trimmed name, ignoring case, supplies the
        // id. If nothing matches, the mapping is left as it was.
        foreach (var mapping in GiftMappings.Where(m => m.GiftId <= 0 && !string.IsNullOrWhiteSpace(m.GiftName)))
        {
            var match = GiftCatalogItems.FirstOrDefault(g => g.GiftId > 0 && string.Equals(g.Name, mapping.GiftName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) mapping.GiftId = match.GiftId;
        }
    }

    // Mappings without an image hash get the catalog's hash for their id.
    private void BackfillMappingHashesFromCatalog()
    {
        // Needs a positive GiftId. HandleGiftCatalog therefore runs the id backfill first, so a
        // mapping saved by name alone can get its id and then its hash in the same refresh.
        foreach (var mapping in GiftMappings.Where(m => m.GiftId > 0 && string.IsNullOrWhiteSpace(m.ImageHash)))
        {
            if (_catalogHashById.TryGetValue(mapping.GiftId, out var hash))
                mapping.ImageHash = hash;
        }
    }

    // Mappings whose name was lost get it back from the catalog by id.
    private void RestoreBlankGiftNamesFromCatalog()
    {
        // Every mapping goes through RestoreNameFromId with a setter lambda. Any restored entries
        // are collected so the log gets a single line, and nothing is logged when the list stays
        // empty.
        var restored = new List<string>();
        foreach (var mapping in GiftMappings)
            RestoreNameFromId("mapping #" + mapping.GiftId, mapping.GiftId, mapping.GiftName, n => mapping.GiftName = n, _catalogNameById, restored);
        if (restored.Count > 0)
            DebugLog("[GiftCatalog] Restored gift names: " + string.Join(", ", restored));
    }

    // -- Chat commands --
    private void HandleChat(JsonElement root)
    {
        // Missing usernames fall back to "unknown", so the feed and the handlers below always get
        // a non-null name.
        string username = GetString(root, "username") ?? "unknown";
        DebugLog($"[Chat] Message from {username}");
        string message = GetString(root, "message") ?? string.Empty;
        string timestamp = ParseTimestamp(GetString(root, "timestamp"));
        string role = GetString(root, "role") ?? string.Empty;
        // Routing identity, handed to the chat handlers below.
        string userId = GetString(root, "userId") ?? string.Empty;
        string nickname = GetString(root, "nickname") ?? string.Empty;
        // A mod is either flagged or has the role text "mod" in any case. Example: role "Mod" with
        // no isMod still counts as a mod and is exempt from ProcessChatCommand. The next two lines
        // work the same way.
        bool isMod = GetBool(root, "isMod") || string.Equals(role, "mod", StringComparison.OrdinalIgnoreCase);
        bool isSubscriber = GetBool(root, "isSubscriber") || string.Equals(role, "subscriber", StringComparison.OrdinalIgnoreCase);
        bool isGifter = GetBool(root, "isGifter") || string.Equals(role, "gifter", StringComparison.OrdinalIgnoreCase);
        int memberLevel = GetInt(root, "memberLevel", 0);                 // TikTok fan club level (0 = none)
        bool memberBadgesPresent = GetBool(root, "memberBadgesPresent");  // relay said this message carried club badges
        // Chat kind — the extension tags every captured message; only
        // speakable chat goes on to the command and TTS handlers below.
        string kind = GetString(root, "kind");
        // Stays null when the connector omits the field, so IsSpeakableChat can tell it apart from
        // an explicit false.
        bool? isComment = GetOptionalBool(root, "isComment");
        // Logging only; the message is still shown and processed.
        if (GetBool(root, "visibleToSender"))
            DebugLog($"[Chat] {username}'s comment is flagged visible-to-sender only (TikTok filtered it).");
        ChatItem chatItem = new() { Timestamp = timestamp, Username = username, Message = message, IsMod = isMod, IsSubscriber = isSubscriber, IsGifter = isGifter };

        // Invoke blocks until the feed entry is added and published, so chat appears in the UI
        // before any command reacts to it. The first chat after a silent period also sets the
        // connection state to Connected.
        _dispatcher.Invoke(() =>
        {
            if (!IsConnected)
            {
                IsConnected = true;
                StatusText = "Connected";
                ConnectionSubStatus = "Connected";
            }
            // Newest first, capped at 200 entries.
            ChatItems.Insert(0, chatItem);
            TrimCollectionFromEnd(ChatItems, 200);
            OnPropertyChanged(nameof(ChatCount));
            LastEventTime = timestamp;
            _eventBus.PublishChat(chatItem);
        });

        // Chat that is not speakable still shows in the feed above but reaches none of the game,
        // command or TTS handlers.
        if (!IsSpeakableChat(kind, message, isComment)) return;

        // The fan-base and three guessing-game handlers each see every speakable message, whatever
        // the others do with it.
        ProcessFanbaseCommand(username, userId, nickname, message);
        ProcessWordGameGuess(username, message);
        ProcessHangmanGuess(username, message);
        ProcessEmojiHuntGuess(username, message);
        // Note the message in case it is an echo of our own bot replies.
        _dispatcher.BeginInvoke(new Action(() => NoteTikTokChatEcho(username, message)));
        // One claim chain: once Shock Box or fishing takes the message, the shock pass and battle
        // twist handlers are skipped.
        bool shockHandled = ProcessShockBoxChat(username, message);
        // Fishing only gets the message when the Shock Box didn't take it.
        if (!shockHandled) shockHandled = ProcessFishingChat(username, message);

        if (!shockHandled)
        {
            ProcessShockPassCommand(username, userId, nickname, message);
        }

        if (!shockHandled && CanBattleTwists && BattleTwistsEnabled)
            ProcessBattleTwistChat(username, userId, message);

        // TTS runs whether or not a game or the Shock Box took the message.
        ProcessTtsMessage(username, userId, message, memberLevel, isSubscriber, isMod, memberBadgesPresent);

        // Per-chat-message command counter → PiShock (mods exempt).
        ProcessChatCommand(username, message, isMod);
    }


    // -- The core chat-redemption flows --
    // HandleGift logs and forwards every gift; AddGiftEvent does the
    // gift -> action dispatch; HandleViewer / HandleLike update the live counters.

    /// <summary>The core gift handler: logging, AddGiftEvent, the sound alerts,
    /// and the battle twists.</summary>
    private void HandleGift(JsonElement root)
    {
        // Defaults keep the gift flowing when fields are missing: name "Gift", id 0 and 0
        // diamonds.
        string username = GetString(root, "username") ?? "unknown";
        int giftId = GetInt(root, "giftId", 0);
        string giftName = GetString(root, "giftName") ?? "Gift";
        // A missing, zero or negative count becomes 1, so every gift event counts at least once.
        int count = Math.Max(1, GetInt(root, "count", 1));
        int diamonds = GetInt(root, "diamondValue", 0);
        string giftImageHash = GetString(root, "imageHash");
        string giftImageUrl = GetString(root, "imageUrl");
        string timestamp = ParseTimestamp(GetString(root, "timestamp"));

        // Box-gift indicator. TikTok's extension swaps
        // webcastGiftMessage.to_user_id with common.user_id for Box Gifts, so
        // isForHost is the only reliable signal. We pass it through and let
        // AddGiftEvent decide whether to skip mapped actions when the toggle
        // is on. The TikTok receiver identity is logged alongside it.
        string receiverUserId = GetString(root, "receiverUserId");
        string receiverNickname = GetString(root, "receiverName");
        string hostUserId = GetString(root, "hostUserId");
        // True unless the field is present and is literally JSON false. A missing field or the
        // string "false" still counts as a gift for the host.
        bool isForHost = !root.TryGetProperty("isForHost", out var forHostEl) || forHostEl.ValueKind != JsonValueKind.False;

        // The empty-hash placeholder keeps the log readable when the connector sends no image
        // hash.
        DebugLog($"[Gift] {username} sent '{giftName}' (id={giftId}, hash={(string.IsNullOrEmpty(giftImageHash) ? "(none)" : giftImageHash)}) x{count} ({diamonds} diamonds)");
        DebugLog($"[Gift] Target: receiver={(string.IsNullOrEmpty(receiverUserId) ? "(none)" : receiverUserId)}" +
            (string.IsNullOrEmpty(receiverNickname) ? "" : $" '{receiverNickname}'") +
            $" host={(string.IsNullOrEmpty(hostUserId) ? "(unknown)" : hostUserId)}" +
            $" isForHost={isForHost}" +
            (isForHost ? "" : "  ← BOX GIFT" + (DisableBoxGifts ? " (shocks disabled)" : " (would be skipped if 'Disable Box Gifts' were on)")));

        // The connector's event id gets a "tt:" prefix as the event key, or null when absent. In
        // this code it is passed on only to TriggerPlinko.
        string giftEventId = GetString(root, "eventId");
        string giftKey = string.IsNullOrWhiteSpace(giftEventId) ? null : "tt:" + giftEventId.Trim();
        // With battle twists on, BattleFrenzyRepeat may multiply the gift's effect; otherwise the
        // multiplier is 1.
        int giftTriggerRepeat = CanBattleTwists && BattleTwistsEnabled
            ? BattleFrenzyRepeat(username, giftName) : 1;

        // The raw count and the repeat are passed separately. AddGiftEvent shows the raw count in
        // the feed and uses their product for actions.
        AddGiftEvent(timestamp, username, giftId, giftName, count, diamonds, isForHost: isForHost, giftImageHash, giftImageUrl,
            eventKey: giftKey, triggerRepeat: giftTriggerRepeat);
        // Sound alerts use the raw count, not the battle repeat.
        PlayGiftSoundAlerts(username, giftId, giftName, count, giftImageHash);

        // Battle twists get the multiplied count. Example: 3 gifts with a repeat of 2 count as 6.
        if (CanBattleTwists && BattleTwistsEnabled)
            TryBattleTwistGift(username, giftId, giftName, count * giftTriggerRepeat, isForHost);
    }

    /// <summary>Adds a gift event to the UI list and routes it to one handler: Plinko, the
    /// Shock Box / fishing buy-ins, the rage modes, roulette, Double Trouble, Live Bait, timed
    /// events, the wheels, the word / emoji hunts, or the mapped PiShock action. Then come the
    /// OBS / jumpscare / tens secondary actions.</summary>
    private void AddGiftEvent(string timestamp, string username, int giftId, string giftName, int count, int diamonds,
        bool isForHost = true, string imageHash = null, string imageUrl = null, string eventKey = null, int triggerRepeat = 1)
    {
        // A repeat of 0 or less counts as 1. Example: count 3 with repeat 2 gives 6 action
        // triggers, while the feed still shows x3.
        int effectiveCount = count * Math.Max(1, triggerRepeat);
        // The lookup uses id, name, hash and URL. A null mapping is allowed and still flows into
        // ResolveMappingAction and TryTriggerPiShock.
        GiftMappingRule mapping = FindMapping(giftId, giftName, imageHash, imageUrl);
        DebugLog($"[Gift] Mapping lookup for '{giftName}': " +
            (mapping != null ? $"found (action={mapping.ActionType}, enabled={mapping.IsEnabled})" : "no mapping found"));
        // Gives the default label, colour and shock settings. The special cases below only
        // override the label and colour.
        var (actionLabel, integrationLabel, mappedAccent, shockIntensity, shockDuration, shockTarget) = ResolveMappingAction(mapping, count);

        // Stats and the session gifter tally use the raw count, not effectiveCount.
        _stats.RecordGift(giftName, count);
        TallySessionGifter(username, count, diamonds);

        // A VIP or a skipped box gift is not eligible. All special modes and the mapped PiShock
        // action are then off, while the feed, stats and some secondary actions further down still
        // run.
        bool boxGiftSkipped = DisableBoxGifts && !isForHost;
        bool isVip = IsVip(username);
        bool eligible = !isVip && !boxGiftSkipped;

        // A running Plinko game, the Shock Box and fishing get first claim on the gift.
        bool plinkoStarted = eligible && TryStartPlinkoFromGift(username, giftId, giftName, imageHash);
        // A Plinko game started by this gift, or one that takes every gift while it runs, claims
        // the gift ahead of everything else.
        bool plinkoRunning = eligible && (plinkoStarted || PlinkoTakesEveryGift());
        bool shockBoxBuyIn = eligible && !plinkoRunning && TryShockBoxBuyIn(username, giftId, giftName, imageHash);
        // Fishing is tried only when the Shock Box refused, because `||` short-circuits, so one
        // gift never buys into both.
        bool claimedByBuyIn = shockBoxBuyIn
            || (eligible && !plinkoRunning && TryStartFishingFromGift(username, giftId, giftName, imageHash, effectiveCount));

        // Each following check only runs while no earlier one has taken the gift.
        bool open = eligible && !plinkoRunning && !claimedByBuyIn;

        // MEGA ULTRA RAGE needs the TENS feature and beats the regular rage modes for the same
        // gift.
        MegaUltraRageRule megaRule = open && CanTens ? FindMegaUltraRage(giftId, giftName, imageHash) : null;
        bool isMegaRage = megaRule != null;
        open &= !isMegaRage;

        bool isRage = open && RageModeEnabled && CanRageMode && IsRageGift(giftId, giftName, imageHash);
        open &= !isRage;
        bool isRage2 = open && RageMode2Config.Enabled && CanRageMode2 && IsRageProfileGift(RageMode2Config, giftId, giftName, imageHash);
        open &= !isRage2;
        bool isRage3 = open && RageMode3Config.Enabled && CanRageMode3 && IsRageProfileGift(RageMode3Config, giftId, giftName, imageHash);
        open &= !isRage3;
        bool isRoulette = open && RouletteEnabled && CanProFeatures && IsRouletteGift(giftId, giftName, imageHash);
        open &= !isRoulette;
        bool isDoubleTrouble = open && CanDoubleTrouble && IsDoubleTroubleGift(giftId, giftName, imageHash);
        open &= !isDoubleTrouble;
        // A gift that started fishing above also counts as Live Bait, so it gets the Live Bait
        // label and colour and ends early, like a bait gift.
        bool isLiveBait = (claimedByBuyIn && !shockBoxBuyIn)
            || (open && TryFishingGift(username, giftId, giftName, imageHash, effectiveCount));
        open &= !isLiveBait;
        // A timed event claims the gift and stops the mapped PiShock action. It has no DebugLog
        // line of its own here.
        bool isTimedEvent = open && TryHandleTimedEventGift(giftId, giftName, username, effectiveCount, imageHash);
        open &= !isTimedEvent;
        bool isWheel = open && WheelSpinEnabled && CanWheelSpin && IsWheelGift(giftId, giftName, imageHash);
        open &= !isWheel;
        ExtraWheel extraWheel = open && CanWheelSpin ? FindExtraWheelForGift(giftId, giftName, imageHash) : null;
        bool isExtraWheel = extraWheel != null;
        open &= !isExtraWheel;

        // The Word Hunt checks only run while its game is running. If one gift is set as both the
        // complete gift and the hint gift, completing wins.
        bool wordGameOpen = open && _wordGameRunning && CanWordGame;
        bool isWordComplete = wordGameOpen && IsWordHuntCompleteGift(giftId, giftName, imageHash);
        bool isWordHint = wordGameOpen && !isWordComplete && IsWordHuntHintGift(giftId, giftName, imageHash);

        bool emojiHuntOpen = open && _ehRunning && CanEmojiHunt;
        bool isEmojiSolved = emojiHuntOpen && IsEmojiHuntCompleteGift(giftId, giftName, imageHash);
        bool isEmojiHint = emojiHuntOpen && !isEmojiSolved && IsEmojiHuntHintGift(giftId, giftName, imageHash);

        // The word and emoji flags do not close `open`, so they are excluded here by hand.
        // Otherwise a gift that solves a hunt could also drop a Plinko ball.
        bool isPlinko = plinkoRunning
            || (open && !isWordComplete && !isWordHint && !isEmojiSolved && !isEmojiHint
                && IsPlinkoGift(giftId, giftName, imageHash, diamonds, mapping));

        // Only a log note; the gift is labelled and dispatched as Plinko below.
        if (plinkoRunning)
            DebugLog($"[Gift] Plinko game running: '{giftName}' plays Plinko; its other mappings wait until the game is over.");

        // At most one special flag can be true because each check closes `open`. With none set,
        // the label from ResolveMappingAction stays.
        if (isMegaRage)
        {
            DebugLog($"[Gift] '{username}' sent the MEGA ULTRA RAGE gift '{giftName}'!");
            actionLabel = "☢ MEGA ULTRA RAGE ☢";
        }
        else if (isRage)
        {
            DebugLog($"[Gift] '{username}' sent the RAGE MODE gift '{giftName}'!");
            actionLabel = "🔥 RAGE MODE 🔥";
        }
        else if (isRage2)
        {
            DebugLog($"[Gift] '{username}' sent the RAGE MODE 2 gift '{giftName}'!");
            actionLabel = "🔥 RAGE MODE 2 🔥";
        }
        else if (isRage3)
        {
            DebugLog($"[Gift] '{username}' sent the RAGE MODE 3 gift '{giftName}'!");
            actionLabel = "🔥 RAGE MODE 3 🔥";
        }
        else if (isRoulette)
        {
            DebugLog($"[Gift] '{username}' pulled the ROULETTE trigger with '{giftName}'!");
            actionLabel = "🎲 ROULETTE 🎲";
        }
        else if (isDoubleTrouble)
        {
            DebugLog($"[Gift] '{username}' started DOUBLE TROUBLE with '{giftName}'!");
            actionLabel = "🎲🎲 DOUBLE TROUBLE";
        }
        else if (isWheel)
        {
            DebugLog($"[Gift] '{username}' spun the WHEEL with '{giftName}'!");
            actionLabel = "🎡 WHEEL SPIN 🎡";
        }
        else if (isExtraWheel)
        {
            DebugLog($"[Gift] '{username}' spun {extraWheel.Name} with '{giftName}'!");
            actionLabel = "🎡 " + extraWheel.Name.ToUpperInvariant() + " 🎡";
        }
        else if (isTimedEvent)
        {
            actionLabel = "⏱ TIMED EVENT";
        }
        else if (isWordComplete)
        {
            DebugLog($"[Gift] '{username}' completed the WORD HUNT word with '{giftName}'!");
            actionLabel = "🔤 WORD COMPLETED";
        }
        else if (isWordHint)
        {
            DebugLog($"[Gift] '{username}' gifted a WORD HUNT bonus hint with '{giftName}'!");
            actionLabel = "🔤 BONUS HINT";
        }
        else if (isEmojiSolved)
        {
            DebugLog($"[Gift] '{username}' solved the EMOJI HUNT puzzle with '{giftName}'!");
            actionLabel = "🧩 PUZZLE SOLVED";
        }
        else if (isEmojiHint)
        {
            DebugLog($"[Gift] '{username}' gifted an EMOJI HUNT bonus hint with '{giftName}'!");
            actionLabel = "🧩 BONUS HINT";
        }
        else if (shockBoxBuyIn)
        {
            DebugLog($"[Gift] '{username}' sent '{giftName}' to SHOCK BOX (buy-in)");
            actionLabel = "📦 SHOCK BOX";
        }
        else if (isLiveBait)
        {
            DebugLog($"[Gift] '{username}' sent '{giftName}' to LIVE BAIT");
            actionLabel = "🎣 LIVE BAIT";
        }
        else if (isPlinko)
        {
            DebugLog($"[Gift] '{username}' sent '{giftName}' to PLINKO (the next line says what it dropped)");
            actionLabel = "🟡 PLINKO";
        }
        else if (boxGiftSkipped)
        {
            DebugLog($"[Gift] '{giftName}' from '{username}' is a box gift (sent to another guest) — skipping shock.");
            actionLabel = "Box gift — no shock";
        }
        else if (isVip)
        {
            DebugLog($"[Gift] '{username}' is on the VIP list — skipping shock for '{giftName}'.");
            actionLabel = "VIP — no shock";
        }

        // Word, emoji, box-gift, VIP and plain mapped gifts keep the mapping's accent colour.
        string accentColor =
            isMegaRage ? "#A855F7" :
            isRage || isRage2 || isRage3 ? "#FF2D2D" :
            isRoulette || isDoubleTrouble ? "#FFB02D" :
            isWheel || isExtraWheel ? "#22D3EE" :
            isTimedEvent ? "#F472B6" :
            isPlinko ? "#F0CF73" :
            shockBoxBuyIn ? "#E2B23F" :
            isLiveBait ? "#3FB8C8" :
            mappedAccent;

        // Count holds the raw count; the battle repeat shows only in the triggered actions.
        GiftItem giftItem = new()
        {
            Timestamp = timestamp,
            Username = username,
            GiftName = giftName,
            Count = count,
            DiamondValue = diamonds,
            MappedActionLabel = actionLabel,
            TriggeredIntegrationLabel = integrationLabel,
            AccentColor = accentColor,
            IsRage = isMegaRage || isRage || isRage2 || isRage3
        };

        // Invoke runs synchronously, so the feed and session totals are updated before any action
        // is dispatched below.
        _dispatcher.Invoke(() =>
        {
            if (!IsConnected)
            {
                IsConnected = true;
                StatusText = "Connected";
                ConnectionSubStatus = "Connected";
            }
            // Newest first, capped at 100.
            GiftItems.Insert(0, giftItem);
            TrimCollectionFromEnd(GiftItems, 100);
            OnPropertyChanged(nameof(GiftCount));
            OnPropertyChanged(nameof(IsGiftFeedEmptyStateVisible));
            SessionGiftCount += count;
            // DiamondValue is treated as per unit. Example: 5 diamonds × 3 gifts adds 15.
            SessionTotalDiamonds += giftItem.DiamondValue * count;
            LastEventTime = timestamp;
            _eventBus.PublishGift(giftItem);
        });

        // Same priority as the labels. Each branch gets effectiveCount except Double Trouble,
        // which only takes a description.
        if (isMegaRage)
            TriggerMegaUltraRage(megaRule, username, effectiveCount, false, false);
        else if (isRage)
            TriggerRageMode(username, effectiveCount, false);
        else if (isRage2)
            TriggerRageProfile(RageMode2Config, 2, username, effectiveCount, false);
        else if (isRage3)
            TriggerRageProfile(RageMode3Config, 3, username, effectiveCount, false);
        else if (isRoulette)
            TriggerRoulette(username, effectiveCount, false);
        else if (isDoubleTrouble)
            StartDoubleTrouble(username, "the " + giftName + " gift");
        else if (isWheel)
        {
            // TryConfusedWheelSpins gets first claim. The normal wheel spins only when it returns
            // false.
            if (!TryConfusedWheelSpins(username, effectiveCount))
                TriggerWheel(username, effectiveCount, false, null, null, false, false, false, false);
        }
        else if (isExtraWheel)
            TriggerExtraWheel(extraWheel, username, effectiveCount, false, null, null, false, false, false, false);
        else if (isWordComplete)
            _dispatcher.BeginInvoke(new Action(() => OnWordSolved(username)));
        else if (isWordHint)
            _dispatcher.BeginInvoke(new Action(() => TryRevealHint(username, true, true)));
        else if (isEmojiSolved)
            _dispatcher.BeginInvoke(new Action(() => OnEmojiSolved(username, "gifted " + giftName)));
        else if (isEmojiHint)
            _dispatcher.BeginInvoke(new Action(() => TryEmojiHint(username, true, true)));
        else if (isPlinko)
            TriggerPlinko(username, giftId, giftName, diamonds, effectiveCount, eventKey);
        else if (eligible && !isTimedEvent && !shockBoxBuyIn && !isLiveBait)
            TryTriggerPiShock(mapping, effectiveCount, giftName, username, shockIntensity, shockDuration, shockTarget);

        // Power reel runs for every gift, VIP and box gifts included, using the raw count.
        FishingPowerReel(username, diamonds, count);
        // Gifts taken by Plinko, Live Bait or the Shock Box skip OBS, jumpscare and TENS.
        if (plinkoRunning || isLiveBait || shockBoxBuyIn) return;

        // OBS needs Pro and is skipped for box gifts, but VIP gifts still trigger it.
        if (!boxGiftSkipped && CanProFeatures)
            TryTriggerObsSource(giftName, effectiveCount);
        // The jumpscare check has no VIP or box-gift guard here.
        TryTriggerJumpscare(giftId, giftName, username, effectiveCount, imageHash);
        // TENS is skipped after MEGA ULTRA RAGE, which already drives the TENS itself.
        if (!boxGiftSkipped && !isVip && !isMegaRage)
            TryTriggerTens(giftId, giftName, username, effectiveCount, imageHash);
    }

    /// <summary>MEGA ULTRA RAGE: one gift starts the rule's Rage Mode profile, enforces its
    /// TENS program for its run length, and plays its sound. A test fire skips the cooldown.</summary>
    private void TriggerMegaUltraRage(MegaUltraRageRule rule, string username, int repeatCount = 1,
        bool chainStart = false, bool fromWheel = false, bool isTestFire = false)
    {
        // A null rule makes the whole call do nothing.
        if (rule == null) return;
        var now = DateTime.UtcNow;
        // Example: with a 30 s cooldown and a last fire 10 s ago, the gift is skipped. A cooldown
        // of 0 or less, or a test fire, always passes.
        if (!isTestFire && rule.CooldownSeconds > 0 && now - rule.LastFiredUtc < TimeSpan.FromSeconds(rule.CooldownSeconds))
        {
            DebugLog($"[MegaRage] '{rule.GiftName}' from {username} on cooldown ({rule.CooldownSeconds}s) — skipped.");
            return;
        }
        // The fire time is stamped before the rage and TENS halves run, so the cooldown starts
        // even if both halves end up skipped.
        rule.LastFiredUtc = now;
        // A repeat of 0 or less still fires once.
        int count = Math.Max(1, repeatCount);
        DebugLog($"[MegaRage] {username} fired '{rule.GiftName}' x{count} (profile {rule.RageProfile}" +
            (fromWheel ? ", from the wheel" : "") + (chainStart ? ", chain start" : "") + (isTestFire ? ", test" : "") + ")");

        // 1. The rage half, with the rule's profile when that profile is on.
        switch (rule.RageProfile)
        {
            // Each profile fires only while that rage mode is both enabled and licensed. The
            // returned value is discarded.
            case 2 when RageMode2Config.Enabled && CanRageMode2: _ = TriggerRageProfile(RageMode2Config, 2, username, count); break;
            case 3 when RageMode3Config.Enabled && CanRageMode3: _ = TriggerRageProfile(RageMode3Config, 3, username, count); break;
            case 1 when RageModeEnabled && CanRageMode: _ = TriggerRageMode(username, count); break;
            // Any other profile number, or a disabled mode, falls through here and leaves only the
            // TENS half.
            default: DebugLog($"[MegaRage] Rage Mode {rule.RageProfile} is off — only the TENS half fires."); break;
        }

        // 2. The TENS half.
        var preset = BuildMegaUltraRageTensPreset(rule);
        // All five gates must pass before the TENS preset is swapped in or queued.
        if (!CanTens || !TensEnabled || DisablePiShockTriggers || !TensArmed || !TensIsConnected)
            DebugLog("[MegaRage] TENS half skipped — the TENS is off, disarmed, not connected, or device triggers are disabled.");
        else if (!TrySwapTens(preset, "MEGA ULTRA RAGE from " + username, count))
        {
            // Reached when TrySwapTens returns false. The preset is queued once per repeat and
            // stops at the first rejected enqueue.
            for (int i = 0; i < count; i++)
                if (!_tensEngine.TryEnqueue(preset, "☢ MEGA ULTRA RAGE from " + username, TensGiftStillAllowed)) break;
            // Crossfire is noted once, however many copies were queued.
            NoteTensForCrossfire(preset, "☢ MEGA ULTRA RAGE from " + username);
            // Refreshes the activity text after the queue has changed.
            RefreshTensActivityText();
        }

        // 3. The sound.
        if (!string.IsNullOrWhiteSpace(rule.SoundPath))
            PlaySoundFile(rule.SoundPath, () => rule.SoundVolume);

        // Queued to the dispatcher so StatusMessage is set on the UI thread.
        _dispatcher.BeginInvoke(new Action(() => StatusMessage = $"☢ MEGA ULTRA RAGE — {username} fired '{rule.GiftName}'!"));
    }

    /// <summary>
    /// Negative counts are floored at 0. LastEventTime uses the local clock, because viewer
    /// messages are not read for a timestamp here.
    /// </summary>
    private void HandleViewer(JsonElement root)
    {
        int count = Math.Max(0, GetInt(root, "count", 0));
        _dispatcher.BeginInvoke(new Action(() =>
        {
            ViewerCount = count;
            LastEventTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }));
    }

    // Starts the like count and the likes gathered toward the next shock / jumpscare again from zero.
    private void ResetLikes()
    {
        // _lastTotalLikes is left as it is, so the next totalLikeCount is still diffed against the
        // last total instead of seeding again.
        TotalLikes = 0;
        Interlocked.Exchange(ref _likesAccumulated, 0);
        Interlocked.Exchange(ref _jumpscareLikesAccumulated, 0);
        StatusMessage = "Like counters reset.";
    }

    private void HandleLike(JsonElement root)
    {
        // Both counts are floored at 0, and a missing total reads as 0.
        int likeCount = Math.Max(0, GetInt(root, "likeCount", 0));
        int totalLikeCount = Math.Max(0, GetInt(root, "totalLikeCount", 0));
        // Stats and session likes add the raw likeCount on every event, including the seeding
        // event below.
        _stats.RecordLikes(likeCount);
        _sessionLikes += likeCount;
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // The connector's total wins when present; otherwise this event's likes are added to
            // the shown total.
            TotalLikes = totalLikeCount > 0 ? totalLikeCount : TotalLikes + likeCount;
            LastEventTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }));

        // Events with no new likes only refresh the display.
        if (likeCount <= 0) return;

        int newLikes = likeCount;
        // A positive total switches to delta mode: new likes come from the change in the total,
        // which guards against repeated or overlapping like counts.
        if (totalLikeCount > 0)
        {
            int lastTotal = Volatile.Read(ref _lastTotalLikes);
            // Example: a first total of 12,345 with 5,000 per shock seeds the shock accumulator at
            // 2,345. The backlog fires nothing, and this event's own likes are not added.
            if (lastTotal == 0)
            {
                // First total of the session: seed the accumulators with the remainder.
                Volatile.Write(ref _lastTotalLikes, totalLikeCount);
                Interlocked.Exchange(ref _likesAccumulated, totalLikeCount % Math.Max(1, LikesPerShock));
                Interlocked.Exchange(ref _jumpscareLikesAccumulated, totalLikeCount % Math.Max(1, JumpscareLikesPerTrigger));
                DebugLog($"[Likes] Seeded accumulators: totalLikes={totalLikeCount}, shock={_likesAccumulated}, jumpscare={_jumpscareLikesAccumulated}");
                return;
            }
            // Example: last 12,345 and now 12,400 gives 55 new likes. An equal or lower total
            // fires nothing and does not lower the stored total.
            int delta = totalLikeCount - lastTotal;
            if (delta <= 0) return;
            Volatile.Write(ref _lastTotalLikes, totalLikeCount);
            newLikes = delta;
        }

        // Without a total, newLikes is the raw likeCount. The shock, jumpscare and fishing
        // handlers all get the same number.
        HandleLikesShockTrigger(newLikes, totalLikeCount);
        HandleLikesJumpscareTrigger(newLikes, totalLikeCount);
        FishingTaps(newLikes);
    }

    /// <summary>
    /// Does nothing, and adds nothing to the accumulator, while the feature is off or not licensed.
    /// </summary>
    private void HandleLikesShockTrigger(int newLikes, int totalLikeCount)
    {
        if (!LikesShockEnabled || !CanProFeatures) return;
        // The setter already keeps this at 1 or more. The check protects the modulo and the loop
        // anyway.
        int threshold = LikesPerShock;
        if (threshold <= 0) return;

        // Interlocked.Add returns the new sum, which drives the loop without a separate read.
        int accumulated = Interlocked.Add(ref _likesAccumulated, newLikes);
        DebugLog($"[Likes] +{newLikes} likes (accumulated: {accumulated}/{threshold}, totalLikes: {totalLikeCount})");
        // One shock per full threshold. Example: 10,300 accumulated at 5,000 fires twice and
        // leaves 300.
        while (accumulated >= threshold)
        {
            accumulated = Interlocked.Add(ref _likesAccumulated, -threshold);
            // If a concurrent call already took this threshold, the subtraction is undone and the
            // loop stops without firing.
            if (accumulated < 0)
            {
                Interlocked.Add(ref _likesAccumulated, threshold);
                return;
            }

            // Both values are capped each time the action fires, so the configured ones can exceed
            // the device limits without being sent.
            int intensity = Math.Min(MaxIntensityAllowed, LikesShockIntensity);
            double duration = Math.Min(MaxDurationAllowedSeconds, LikesShockDurationSeconds);
            string action = LikesShockActionType;
            string target = LikesShockTargetDevice;
            DebugLog($"[Likes] Threshold reached! Triggering {action} at {intensity}% for {duration}s");

            // The pending counter goes up before the write and is rolled back when the channel
            // refuses it, so it only counts queued actions.
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, target, false)))
                Interlocked.Decrement(ref _piShockQueuePending);

            // The stat and the TikTok announcement happen even when the queue refused the action.
            RecordActionStat(action, intensity, duration);
            AnnounceToTikTok(TikTokAnnounceKind.LikesMilestone, null, null, action, intensity, duration, threshold.ToString("N0"));
            // Invoke blocks once per milestone. The message reads LikesShockActionType again at
            // that moment.
            _dispatcher.Invoke(() =>
            {
                StatusMessage = $"Likes milestone reached ({threshold})! {LikesShockActionType} triggered.";
            });
        }
    }

    private void HandleLikesJumpscareTrigger(int newLikes, int totalLikeCount)
    {
        // Needs all three: likes jumpscares on, jumpscares on and licensed.
        if (!JumpscareLikesEnabled || !JumpscareEnabled || !CanJumpscares) return;
        int threshold = JumpscareLikesPerTrigger;
        if (threshold <= 0) return;

        // Works the same way as the shock accumulator in HandleLikesShockTrigger.
        int accumulated = Interlocked.Add(ref _jumpscareLikesAccumulated, newLikes);
        DebugLog($"[Likes/Jumpscare] +{newLikes} likes (accumulated: {accumulated}/{threshold}, totalLikes: {totalLikeCount})");
        while (accumulated >= threshold)
        {
            accumulated = Interlocked.Add(ref _jumpscareLikesAccumulated, -threshold);
            if (accumulated < 0)
            {
                Interlocked.Add(ref _jumpscareLikesAccumulated, threshold);
                return;
            }

            // A clip is chosen per milestone, so several milestones from one event can play
            // different clips.
            JumpscareMappingRule rule = ResolveLikesJumpscare();
            // Without a clip, the threshold already taken is not returned. Any further full
            // thresholds wait for the next like event.
            if (rule == null)
            {
                DebugLog("[Likes/Jumpscare] Threshold reached but no playable clip — skipping.");
                _dispatcher.Invoke(() =>
                {
                    StatusMessage = $"Likes milestone reached ({threshold}) but no jumpscare clip is available.";
                });
                return;
            }

            DebugLog("[Likes/Jumpscare] Threshold reached! Playing jumpscare.");
            _dispatcher.Invoke(() =>
            {
                StatusMessage = $"💀 Likes milestone reached ({threshold})! Jumpscare triggered.";
            });
            // Queued rather than played inline, so milestones from one event line up behind each
            // other.
            EnqueueJumpscare(rule, "Likes milestone", "💀 Jumpscare", false);
        }
    }

    private void HandleGiftCatalog(JsonElement root)
    {
        // A missing status is read as "ok".
        string status = GetString(root, "status") ?? "ok";
        string message = GetString(root, "message") ?? string.Empty;
        DebugLog($"[GiftCatalog] Received: status={status}, message={message}");

        // The whole refresh runs synchronously on the UI thread because it rebuilds bound
        // collections.
        _dispatcher.Invoke(() =>
        {
            // On failure the current catalog items stay as they are. Only the status and error are
            // shown.
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                GiftCatalogStatus = string.IsNullOrWhiteSpace(message) ? "Catalog fetch failed. Using cached data." : message;
                ShowError(GiftCatalogStatus);
                EndLoading();
                return;
            }

            // A missing or non-array `items` also keeps the current items, but shows no error
            // popup.
            if (!root.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            {
                GiftCatalogStatus = "No gifts returned.";
                EndLoading();
                return;
            }

            // Missing fields fall back to id 0, name "Gift", cost 0 and category "General".
            GiftCatalogItems.ReplaceAll(items.EnumerateArray()
                .Select(item => new GiftCatalogItem
                {
                    GiftId = GetInt(item, "giftId", 0),
                    Name = GetString(item, "giftName") ?? "Gift",
                    DiamondCost = GetInt(item, "diamondCost", 0),
                    Category = GetString(item, "category") ?? "General",
                    ImageUrl = GetString(item, "imageUrl"),
                    ImageHash = GetString(item, "imageHash")
                })
                .ToList());

            // "All" always comes first. The other categories follow, de-duplicated ignoring case
            // and then sorted.
            GiftCategories.Clear();
            GiftCategories.Add("All");
            foreach (string category in GiftCatalogItems.Select(x => x.Category).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                GiftCategories.Add(category);

            SelectedGiftCategory = "All";
            GiftCatalogStatus = $"Loaded {GiftCatalogItems.Count} gifts.";
            GiftCatalogLastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(GiftCatalogItems));
            // Runs before the mapping backfills below, which read the catalog lookups.
            RebuildCatalogDedupe();
            ApplyGiftSort();
            GiftCatalogView.Refresh();
            // Order matters: ids are filled first so the hash backfill can see the new ids, then
            // blank names are restored.
            BackfillMappingGiftIdsFromCatalog();
            BackfillMappingHashesFromCatalog();
            RestoreBlankGiftNamesFromCatalog();
            // Not awaited, so the cache write may still be running when the loading state is
            // cleared.
            SaveGiftCatalogCacheAsync();
            EndLoading();
        });
    }

    /// <summary>
    /// Without Pro the server is never started. Only the status text says why.
    /// </summary>
    private void StartTikFinityServer()
    {
        if (!CanProFeatures)
        {
            TikFinityServerStatus = "Stopped (Pro feature)";
            return;
        }

        // Origins are parsed again on each start, so edits made while the server was stopped still
        // apply.
        _tikFinityServer.AllowedOrigins = ParseAllowedOrigins(TikFinityAllowedOriginsText);
        _tikFinityServer.Start(TikFinityPort);
        // The status reads IsRunning right after Start, so a failed bind shows LastError.
        TikFinityServerStatus = _tikFinityServer.IsRunning
            ? $"Running on http://127.0.0.1:{TikFinityPort}"
            : "Failed: " + _tikFinityServer.LastError;
        // The error popup is queued to the dispatcher and only appears when LastError is set.
        if (!_tikFinityServer.IsRunning && _tikFinityServer.LastError != null)
            _dispatcher.BeginInvoke(new Action(() => ShowError("TikFinity API: " + _tikFinityServer.LastError)));
    }

    /// <summary>
    /// Stops the server and sets the status to "Stopped".
    /// </summary>
    private void StopTikFinityServer()
    {
        _tikFinityServer.Stop();
        TikFinityServerStatus = "Stopped";
    }

    // -- Overlay server --
    public int OverlayServerPort
    {
        get => _overlayServerPort;
        set
        {
            // Example: 70000 is clamped to 65535. Bound URLs refresh on every change. A running
            // server is updated at once, while a stopped one only picks up the port at its next
            // start.
            if (SetField(ref _overlayServerPort, Math.Clamp(value, 1, 65535), nameof(OverlayServerPort)))
            {
                RaiseOverlayUrlProperties();
                if (_overlayServer.IsRunning)
                    UpdateOverlayServer();
            }
        }
    }

    public string OverlayServerStatus
    {
        get => _overlayServerStatus;
        private set => SetField(ref _overlayServerStatus, value, nameof(OverlayServerStatus));
    }

    /// <summary>
    /// Read straight from the server. RaiseOverlayUrlProperties also raises it so bindings refresh.
    /// </summary>
    public bool IsOverlayServerRunning => _overlayServer.IsRunning;

    /// <summary>
    /// Each overlay URL embeds OverlayServerPort, so a port change must re-raise it.
    /// </summary>
    public string RecentShocksOverlayUrl => $"{AppConfig.OverlayBaseUrl}/recent-shocks.html?port={OverlayServerPort}";
    public string RouletteOverlayUrl => $"{AppConfig.OverlayBaseUrl}/roulette.html?port={OverlayServerPort}";
    public string RecentShocksOverlayFilePath => Path.Combine(GetOverlayFolder(), "recent-shocks.html");
    public string RouletteOverlayFilePath => Path.Combine(GetOverlayFolder(), "roulette.html");
    public string WheelOverlayUrl => $"{AppConfig.OverlayBaseUrl}/wheel.html?port={OverlayServerPort}";
    public string WheelOverlayFilePath => Path.Combine(GetOverlayFolder(), "wheel.html");

    /// <summary>
    /// Trimmed on set, and null is stored as empty.
    /// </summary>
    public string WheelName
    {
        get => _wheelName;
        set
        {
            // An unchanged name stops here, so choices are not synced again and settings are not
            // saved again.
            if (!SetField(ref _wheelName, value?.Trim() ?? string.Empty, nameof(WheelName))) return;
            OnPropertyChanged(nameof(WheelDisplayName));
            SyncWheelChoices();
            SaveSettingsDebounced();
        }
    }

    /// <summary>
    /// A blank name is shown as "Wheel".
    /// </summary>
    public string WheelDisplayName => string.IsNullOrWhiteSpace(_wheelName) ? "Wheel" : _wheelName;

    /// <summary>
    /// Like the other overlay URLs, it depends on OverlayServerPort.
    /// </summary>
    public string TikFinityCarouselOverlayUrl => $"{AppConfig.OverlayBaseUrl}/tikfinity-carousel.html?port={OverlayServerPort}";
    public string TikFinityCarouselOverlayFilePath => Path.Combine(GetOverlayFolder(), "tikfinity-carousel.html");

    /// <summary>
    /// Private setter, so the UI can only read this status.
    /// </summary>
    public string TikFinityCarouselStatus
    {
        get => _tikFinityCarouselStatus;
        private set => SetField(ref _tikFinityCarouselStatus, value, nameof(TikFinityCarouselStatus));
    }

    /// <summary>
    /// Every port-dependent overlay property must be listed here, or its binding keeps showing the
    /// old port after OverlayServerPort changes.
    /// </summary>
    private void RaiseOverlayUrlProperties()
    {
        OnPropertyChanged(nameof(RecentShocksOverlayUrl));
        OnPropertyChanged(nameof(RouletteOverlayUrl));
        OnPropertyChanged(nameof(WheelOverlayUrl));
        OnPropertyChanged(nameof(WheelOverlayFilePath));
        OnPropertyChanged(nameof(TikFinityCarouselOverlayUrl));
        OnPropertyChanged(nameof(TikFinityCarouselOverlayFilePath));
        OnPropertyChanged(nameof(CarouselOverlayUrl));
        OnPropertyChanged(nameof(CarouselOverlayFilePath));
        OnPropertyChanged(nameof(WordGameOverlayUrl));
        OnPropertyChanged(nameof(WordGameOverlayFilePath));
        OnPropertyChanged(nameof(EmojiHuntOverlayUrl));
        OnPropertyChanged(nameof(EmojiHuntOverlayFilePath));
        OnPropertyChanged(nameof(RecentShocksOverlayFilePath));
        OnPropertyChanged(nameof(RouletteOverlayFilePath));
        OnPropertyChanged(nameof(JumpscareBannerOverlayUrl));
        OnPropertyChanged(nameof(JumpscareBannerOverlayFilePath));
        OnPropertyChanged(nameof(JumpscareClipOverlayUrl));
        OnPropertyChanged(nameof(PlinkoOverlayUrl));
        OnPropertyChanged(nameof(PlinkoOverlayLocalUrl));
        OnPropertyChanged(nameof(FishingOverlayUrl));
        OnPropertyChanged(nameof(FishingOverlayLocalUrl));
        OnPropertyChanged(nameof(ShockBoxOverlayUrl));
        OnPropertyChanged(nameof(ShockBoxOverlayLocalUrl));
        OnPropertyChanged(nameof(TimedEventOverlayUrl));
        OnPropertyChanged(nameof(IsOverlayServerRunning));
    }
}
