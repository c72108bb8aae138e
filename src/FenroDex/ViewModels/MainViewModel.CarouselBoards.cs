/*
 * Keeps the carousel boards behind the gift overlay and the card lists they show. The first board
 * builds its cards from the live gift triggers: PiShock mappings, rage modes, jumpscares,
 * roulette, wheels, TENS and timed events. The other boards keep their own cards.
 * ApplyCarouselSettings rebuilds every board from a SettingsModel, and CollectCarouselSettings
 * writes them back. Cards on custom boards are tied to their trigger by SourceKey and follow it
 * through a snapshot of the trigger's last text kept in the Synced* fields. While a sync or import
 * is writing cards, _carouselSyncing makes the card-edit handler ignore those writes. Gift ids,
 * coin costs and image URLs are looked up in the gift catalogue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>Every carousel board; the first follows the gift mappings and can't be removed.</summary>
    public ObservableCollection<CarouselBoard> CarouselBoards { get; } = new() { new CarouselBoard(1, "mappings") };

    /// <summary>A card sync is writing cards — their edits aren't yours.</summary>
    private bool _carouselSyncing;

    /// <summary>The title older versions saved by default; it now loads as no title.</summary>
    private const string LegacyCarouselTitle = "Gift Menu";

    /// <summary>The same words, whatever the case, spacing or surrounding blanks.</summary>
    private static bool Words(string? a, string? b) =>
        string.Equals(string.Join(' ', (a ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
                      string.Join(' ', (b ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backing field for the first rage mode's gift name; the setter turns null into an empty
    /// string, so the blank-name check in BuildTriggerCards never sees null.
    /// </summary>
    private string _rageModeGiftName = string.Empty;
    public string RageModeGiftName
    {
        get => _rageModeGiftName;
        set => SetField(ref _rageModeGiftName, value ?? string.Empty);
    }

    /// <summary>Rage Mode 2's own settings; a new object is swapped in when settings load.</summary>
    public RageModeConfig RageMode2Config
    {
        get => _rageMode2Config;
        private set => SetField(ref _rageMode2Config, value);
    }

    /// <summary>Rage Mode 3's own settings; a new object is swapped in when settings load.</summary>
    public RageModeConfig RageMode3Config
    {
        get => _rageMode3Config;
        private set => SetField(ref _rageMode3Config, value);
    }

    /// <summary>
    /// Replaces every board with what the settings hold. The board being edited is kept by id, and
    /// the overlay server and carousel are refreshed afterwards.
    /// </summary>
    private void ApplyCarouselSettings(SettingsModel settings)
    {
        // Taken before the boards are torn down, so the same board can be selected again once they
        // are rebuilt.
        var editingId = EditBoard.Id;
        var mappings = CarouselBoards[0];
        // The mappings board reads the flat Carousel* fields. A title equal to the legacy default,
        // after trimming and ignoring case, becomes empty, so " gift menu " loads as no title
        // while any other text is kept untrimmed.
        mappings.LoadFrom(new CarouselBoardSettings
        {
            Name = settings.Carousel1Name,
            Enabled = settings.CarouselEnabled,
            Title = string.Equals(settings.CarouselTitle?.Trim(), LegacyCarouselTitle, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : settings.CarouselTitle ?? string.Empty,
            Source = settings.CarouselSource,
            SecondsPerCard = settings.CarouselSecondsPerCard,
            Theme = settings.CarouselTheme,
            ShowPiShock = settings.CarouselShowPiShock,
            ShowRage = settings.CarouselShowRage,
            ShowJumpscares = settings.CarouselShowJumpscares,
            ShowRoulette = settings.CarouselShowRoulette,
            ShowWheel = settings.CarouselShowWheel,
            ShowTens = settings.CarouselShowTens,
            ShowTimedEvents = settings.CarouselShowTimedEvents,
            Cards = settings.CarouselCards ?? new List<CarouselCard>(),
        }, "mappings");

        // Removes every board after the first; the custom boards are then rebuilt from scratch
        // rather than updated in place.
        while (CarouselBoards.Count > 1)
        {
            CarouselBoards.RemoveAt(CarouselBoards.Count - 1);
        }

        // A saved CarouselBoards list wins even when it is empty. Only when it is null does the
        // single legacy Carousel2 board become the list, and with neither there is no custom
        // board.
        var custom = settings.CarouselBoards
            ?? (settings.Carousel2 is { } legacy ? new List<CarouselBoardSettings> { legacy } : new List<CarouselBoardSettings>());
        var taken = new HashSet<int> { 1 };
        foreach (var bs in custom)
        {
            // A saved id is kept when it is at least 2 and not yet used; otherwise the board gets
            // one more than the highest id taken. For saved ids 2, 2, 0 this gives 2, 3 and 4, so
            // ids stay unique and board 1 stays reserved.
            var id = bs.Id >= 2 && !taken.Contains(bs.Id) ? bs.Id : taken.Max() + 1;
            taken.Add(id);
            var board = NewCarouselBoard(id);
            board.LoadFrom(bs, "custom");
            CarouselBoards.Add(board);
        }

        // Written to the field rather than the property, with the change announced explicitly
        // next. If the edited board no longer exists, the first board is selected instead.
        _editBoard = CarouselBoards.FirstOrDefault(b => b.Id == editingId) ?? CarouselBoards[0];
        NotifyCarouselEditBoardChanged();
        UpdateOverlayServer();
        RefreshCarousel();
    }

    /// <summary>
    /// The inverse of ApplyCarouselSettings: the first board goes back into the flat fields and the
    /// rest into CarouselBoards.
    /// </summary>
    private void CollectCarouselSettings(SettingsModel settings)
    {
        var mappings = CarouselBoards[0];
        // A name equal to the board's default is stored as empty, so only a name the user chose is
        // saved.
        settings.Carousel1Name = mappings.Name == CarouselBoard.DefaultName(1) ? string.Empty : mappings.Name;
        settings.CarouselEnabled = mappings.Enabled;
        settings.CarouselTitle = mappings.Title;
        settings.CarouselSource = mappings.Source;
        settings.CarouselSecondsPerCard = mappings.SecondsPerCard;
        settings.CarouselTheme = mappings.Theme;
        settings.CarouselShowPiShock = mappings.ShowPiShock;
        settings.CarouselShowRage = mappings.ShowRage;
        settings.CarouselShowJumpscares = mappings.ShowJumpscares;
        settings.CarouselShowRoulette = mappings.ShowRoulette;
        settings.CarouselShowWheel = mappings.ShowWheel;
        settings.CarouselShowTens = mappings.ShowTens;
        settings.CarouselShowTimedEvents = mappings.ShowTimedEvents;
        // Saved as a new list, so later edits to the board's collection do not change the settings
        // object.
        settings.CarouselCards = mappings.Cards.ToList();
        settings.CarouselBoards = CarouselBoards.Skip(1).Select(b => b.ToSettings()).ToList();
        // Cleared because the boards now live in CarouselBoards, which is always written above and
        // therefore always read first on load.
        settings.Carousel2 = null;
    }

    // ---- commands + wiring -------------------------------------------------

    private void InitializeCarousel()
    {
        // Adds a blank card to CarouselCards and refreshes the overlay right away.
        AddCarouselCardCommand = new RelayCommand(() =>
        {
            CarouselCards.Add(new CarouselCard());
            RefreshCarousel();
        });
        // A null parameter, for example from an unbound command, does nothing.
        RemoveCarouselCardCommand = new RelayCommand<CarouselCard>(card =>
        {
            if (card is null) return;
            CarouselCards.Remove(card);
            RefreshCarousel();
        });
        RefreshCarouselCommand = new RelayCommand(RefreshCarousel);
        CopyCarouselUrlCommand = new RelayCommand(() => CopyOverlayUrl(CarouselOverlayUrl));

        // Copies the enabled triggers onto the edited board as its own cards; see
        // ImportCarouselFromTriggers.
        ImportCarouselFromMappingsCommand = new RelayCommand(ImportCarouselFromTriggers);

        // Subscribes the first board here, because it is built in the field initialiser rather
        // than in ApplyCarouselSettings.
        HookCarouselBoard(CarouselBoards[0]);

        AddCarouselBoardCommand = new RelayCommand(AddCarouselBoard);
        RemoveCarouselBoardCommand = new RelayCommand(RemoveCarouselBoard);
    }

    /// <summary>A card changed — save the settings and refresh the carousel.</summary>
    private void OnCarouselCardEdited(object? sender, PropertyChangedEventArgs e)
    {
        // Writes made by a sync, by loading settings, or coming from anything that is not a card
        // cause no save and no refresh.
        if (_carouselSyncing || _isApplyingSettings || sender is not CarouselCard card) return;
        // A DisplaySummary change alone causes no save and no refresh.
        if (e.PropertyName == nameof(CarouselCard.DisplaySummary)) return;
        if (e.PropertyName == nameof(CarouselCard.GiftName))
            ResolveCarouselCardGiftId(card);
        // A hand toggle clears AutoHidden, and SyncCustomCarouselCards only switches back on cards
        // that still carry that flag, so your choice stands.
        if (e.PropertyName == nameof(CarouselCard.IsEnabled)) card.AutoHidden = false; // you've decided
        SaveSettingsDebounced();
        RefreshCarousel();
    }

    /// <summary>Keeps a card's gift id in line with its gift name, looked up in
    /// the catalogue. An id the catalogue doesn't know is left as typed.</summary>
    private void ResolveCarouselCardGiftId(CarouselCard card)
    {
        // With an empty catalogue nothing can be checked, so the id is left alone.
        if (GiftCatalogItems.Count == 0) return;
        var name = (card.GiftName ?? string.Empty).Trim();
        // A positive id is kept when the catalogue does not know it, or when the catalogue's name
        // for it matches the card's name ignoring case. In every other case the id is looked up
        // again from the name.
        if (card.GiftId > 0)
        {
            var byId = GiftCatalogItems.FirstOrDefault(g => g.GiftId == card.GiftId);
            if (byId is null)
                return; // unknown id typed by hand — export it as typed
            if (string.Equals(byId.Name, name, StringComparison.OrdinalIgnoreCase))
                return; // already right
        }
        // Name lookup only. A blank name or a name missing from the catalogue gives 0. For
        // example, a card with id 5 (catalogue name "Rose") renamed to "Lion" takes Lion's id.
        int resolved = name.Length == 0 ? 0 : CatalogFor(name)?.GiftId ?? 0;
        if (resolved != card.GiftId) card.GiftId = resolved;
    }

    /// <summary>
    /// Adds the edited board's enabled triggers as cards, applying the board's show filters and
    /// entitlements. Triggers already on the board are skipped, and matching hand-made cards are
    /// linked rather than duplicated.
    /// </summary>
    private void ImportCarouselFromTriggers()
    {
        var board = EditBoard;
        var triggers = BuildTriggerCards(board, true);
        if (triggers.Count == 0)
        {
            SetCarouselStatus(board, "Nothing to import — no enabled triggers.");
            return;
        }

        int added = 0, linked = 0, existing = 0;
        // Keeps the card-edit handler from saving and refreshing once per written card. The
        // finally block resets the flag even if an import step throws.
        _carouselSyncing = true;
        try
        {
            foreach (var t in triggers)
            {
                // A card already holding this trigger's key counts as existing and is left as it
                // is.
                if (CarouselCards.Any(c => c.SourceKey == t.SourceKey))
                {
                    existing++;
                    continue;
                }

                // The same thing may already be by hand — don't list it twice.
                var dupe = CarouselCards.FirstOrDefault(c =>
                    string.IsNullOrEmpty(c.SourceKey) && SameCarouselCard(c, t));
                if (dupe != null)
                {
                    // The hand-made card takes the trigger's key and snapshot, so it follows that
                    // trigger from now on.
                    LinkCarouselCard(dupe, t);
                    linked++;
                    continue;
                }

                // The freshly built trigger card itself is added; linking it to itself fills its
                // snapshot with its own text.
                var card = t;
                LinkCarouselCard(card, t);
                CarouselCards.Add(card);
                added++;
            }
        }
        finally { _carouselSyncing = false; }

        // Importing only makes sense for the fully manual list.
        CarouselSource = "custom";
        // Refreshed and saved once, after the source has been switched and every card has been
        // written.
        RefreshCarousel();
        SaveSettingsDebounced();

        // For example, 3 added and 1 linked reads "Added 3 card(s), linked 1 you already had. Edit
        // them freely — …".
        SetCarouselStatus(board,
            $"Added {added} card(s)" +
            (linked > 0 ? $", linked {linked} you already had" : "") +
            (existing > 0 ? $", {existing} already on the board" : "") +
            ". Edit them freely — a card follows its trigger until you reword it.");
    }

    /// <summary>
    /// Gifts are compared by id only when both ids are positive, otherwise by trimmed name ignoring
    /// case. The action must also match, trimmed and ignoring case. Ids 0 and 5 therefore fall back
    /// to comparing names.
    /// </summary>
    private static bool SameCarouselCard(CarouselCard card, CarouselCard trigger)
    {
        bool sameGift = card.GiftId > 0 && trigger.GiftId > 0
            ? card.GiftId == trigger.GiftId
            : string.Equals(card.GiftName?.Trim(), trigger.GiftName?.Trim(), StringComparison.OrdinalIgnoreCase);
        return sameGift && string.Equals(card.Action?.Trim(), trigger.Action?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the trigger's current text as the card's snapshot. A later sync treats card text
    /// that still matches this snapshot as untouched, and therefore lets it follow the trigger.
    /// </summary>
    private static void LinkCarouselCard(CarouselCard card, CarouselCard trigger)
    {
        card.SourceKey = trigger.SourceKey;
        card.SyncedGiftName = trigger.GiftName;
        card.SyncedGiftId = trigger.GiftId;
        card.SyncedAction = trigger.Action;
        card.SyncedDetail = trigger.Detail;
        card.AutoHidden = false;
    }

    private void SyncCustomCarouselCards(CarouselBoard board)
    {
        var cards = board.Cards;
        var triggers = new Dictionary<string, CarouselCard>(StringComparer.Ordinal);
        // Built without show filters or entitlements, so a card is hidden only when its trigger is
        // really off or gone, not merely filtered from the board. TryAdd keeps the first trigger
        // for each key.
        foreach (var t in BuildTriggerCards(board, applyShowFilters: false, applyEntitlements: false))
            triggers.TryAdd(t.SourceKey, t);

        int updated = 0, hidden = 0, shown = 0;
        _carouselSyncing = true;
        try
        {
            foreach (var card in cards)
            {
                // A card without a key is matched to its trigger by gift + action
                // and linked once, so it follows the trigger from now on.
                if (string.IsNullOrEmpty(card.SourceKey))
                {
                    // The extra All check skips a trigger that some card on this board already
                    // holds. Once a card is linked it holds that key too, so two keyless cards
                    // never take the same trigger.
                    var match = triggers.Values.FirstOrDefault(t =>
                        SameCarouselCard(card, t) && cards.All(c => c.SourceKey != t.SourceKey));
                    if (match is null)
                    {
                        ResolveCarouselCardGiftId(card); // hand card — still export its name→id
                        continue;
                    }
                    LinkCarouselCard(card, match);
                }

                // Reached with a key, either from before or just linked. A key with no matching
                // trigger means the trigger is disabled or deleted.
                if (!triggers.TryGetValue(card.SourceKey, out var trigger))
                {
                    // The trigger is off or was removed — hide the card (it can come
                    // back), but don't switch off one that shows nothing anyway.
                    if (card.IsEnabled) { card.IsEnabled = false; card.AutoHidden = true; hidden++; }
                    // Only a card that was showing is switched off and flagged AutoHidden; one
                    // already off is left as it is and not counted.
                    continue;
                }

                // The trigger is back — show a card this sync had switched off,
                // but never reach into one you had hidden yourself.
                if (card.AutoHidden)
                {
                    // Only cards this sync switched off come back; a card you switched off has
                    // AutoHidden false.
                    card.IsEnabled = true;
                    card.AutoHidden = false;
                    shown++;
                }

                bool changed = false;
                // Only text that's STILL the trigger's own text follows it — wording
                // you typed is never touched.
                if (Words(card.GiftName, card.SyncedGiftName)
                    && (!Words(card.GiftName, trigger.GiftName) || card.GiftId != trigger.GiftId))
                {
                    // The gift follows only while the card's name still reads like the last synced
                    // name. For example: synced "Rose", card " rose ", trigger now "Lion", so the
                    // card becomes Lion with Lion's id. A card renamed "Red Rose" is left alone.
                    card.GiftName = trigger.GiftName;
                    card.GiftId = trigger.GiftId;
                    changed = true;
                }
                // The action follows the trigger under the same rule: only when it still reads
                // like the last synced action.
                if (Words(card.Action, card.SyncedAction) && !Words(card.Action, trigger.Action))
                {
                    card.Action = trigger.Action;
                    changed = true;
                }
                // The detail follows under the same rule.
                if (Words(card.Detail, card.SyncedDetail) && !Words(card.Detail, trigger.Detail))
                {
                    card.Detail = trigger.Detail;
                    changed = true;
                }

                // A name that differs from the trigger's is the user's own wording, so its id is
                // resolved from that name instead.
                if (!Words(card.GiftName, trigger.GiftName))
                    ResolveCarouselCardGiftId(card);
                // The accent is not editable wording, so it always takes the trigger's value.
                if (card.Accent != trigger.Accent) card.Accent = trigger.Accent;
                // The snapshot moves to the trigger's current text on every sync. If you later
                // type exactly the trigger's wording again, that field starts following once more.
                card.SyncedGiftName = trigger.GiftName;
                card.SyncedGiftId = trigger.GiftId;
                card.SyncedAction = trigger.Action;
                card.SyncedDetail = trigger.Detail;
                // Only text changes count as updates; accent and snapshot changes do not.
                if (changed) updated++;
            }
        }
        finally { _carouselSyncing = false; }

        var parts = new List<string>();
        if (updated > 0) parts.Add($"{updated} card(s) updated from their triggers");
        if (hidden > 0) parts.Add($"{hidden} hidden (trigger off or deleted)");
        if (shown > 0) parts.Add($"{shown} back on (trigger on again)");
        // Empty when nothing was updated, hidden or shown, so the note clears itself.
        board.SyncNote = string.Join(", ", parts);

        // Logs and saves only when at least one count is non-zero.
        if (parts.Count > 0)
        {
            DebugLog($"[Carousel] Custom board {board.Id} refreshed: {board.SyncNote}.");
            SaveSettingsDebounced(); // the per-card sync state must be remembered too
        }
    }

    /// <summary>
    /// Gives a trigger a stable id the first time it needs one: a new GUID in "N" form (32 hex
    /// digits, no hyphens). Card keys then survive restarts. Because of this, building trigger
    /// cards can change the mappings and schedule their ids to be saved.
    /// </summary>
    private string CarouselIdFor(Func<string> get, Action<string> set)
    {
        var id = get();
        if (!string.IsNullOrEmpty(id)) return id;
        id = Guid.NewGuid().ToString("N");
        set(id);
        ScheduleMappingIdPersist();
        return id;
    }

    /// <summary>
    /// The board query parameter is added only for boards other than 1, so board 1 keeps a plain
    /// URL.
    /// </summary>
    public string CarouselOverlayUrl =>
        $"https://overlays.example/overlays/carousel.html?port={OverlayServerPort}" + (EditBoard.Id == 1 ? "" : $"&board={EditBoard.Id}");

    /// <summary>
    /// Where the edited board's HTML file goes inside the overlay folder.
    /// </summary>
    public string CarouselOverlayFilePath =>
        Path.Combine(GetOverlayFolder(), EditBoard.HtmlFileName);

    /// <summary>The cards a board shows: its triggers when it follows the
    /// mappings, then its own enabled cards — one per gift and action.</summary>
    private List<CarouselCard> BuildCarouselCards(CarouselBoard board, bool includeCustom = true)
    {
        // A mappings board starts with its filtered triggers. Own cards are added when
        // includeCustom is set or the board is custom, so a mappings board called with
        // includeCustom false shows only its triggers.
        var list = new List<CarouselCard>();
        if (board.IsMappings)
            list.AddRange(BuildTriggerCards(board, true));
        if (includeCustom || board.IsCustom)
            list.AddRange(board.Cards.Where(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.GiftName)));

        // One card per (gift + action) — never list the same thing twice.
        return list
            .GroupBy(c => (c.GiftName ?? string.Empty).Trim().ToLowerInvariant() + "|" + (c.Action ?? string.Empty).Trim().ToLowerInvariant())
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>One card per gift TRIGGER that's actually switched on. The board's
    /// show filters and the entitlements can each be left out.</summary>
    private List<CarouselCard> BuildTriggerCards(CarouselBoard board, bool applyShowFilters, bool applyEntitlements = true)
    {
        var cards = new List<CarouselCard>();
        // When applyShowFilters is false, every Show check passes. Can works the same way with
        // applyEntitlements.
        bool Show(bool tick) => !applyShowFilters || tick;
        bool Can(bool entitled) => !applyEntitlements || entitled;

        // -- PiShock gift mappings --
        if (Show(board.ShowPiShock))
        {
            // One card per enabled PiShock mapping. The key comes from the mapping's id, which is
            // created when missing.
            foreach (var m in GiftMappings.Where(m => m.IsEnabled))
            {
                // A rolled intensity reads "label — label", otherwise "label N%". The duration
                // uses 0.#, so 2.50 shows "2.5s" and 3 shows "3s". The target device is appended
                // unless it is blank or "All".
                cards.Add(new CarouselCard
                {
                    SourceKey = "pishock:" + CarouselIdFor(() => m.Id, v => m.Id = v),
                    GiftName = m.GiftName,
                    GiftId = m.GiftId,
                    Action = m.IntensityIsRolled
                        ? $"{m.ActionLabel} — {m.IntensityLabel}"
                        : $"{m.ActionLabel} {m.IntensityLabel}%",
                    Detail = $"{m.DurationSeconds:0.#}s" + (string.IsNullOrWhiteSpace(m.TargetDevice) || m.TargetDevice == "All" ? "" : $" · {m.TargetDevice}"),
                    Coins = CoinsFor(m.GiftName),
                    Accent = AccentForAction(m.ActionType),
                });
            }
        }

        // All three rage modes sit behind CanRageMode. Modes 2 and 3 also need their own
        // entitlement, and each needs to be enabled with a gift name.
        if (Show(board.ShowRage) && Can(CanRageMode))
        {
            // Rage Mode 1, 2 and 3.
            if (RageModeEnabled && !string.IsNullOrWhiteSpace(RageModeGiftName))
                cards.Add(RageCard("rage:1", RageModeGiftName, RageModeGiftId, "🔥 RAGE MODE", RageModeDurationSeconds));
            if (Can(CanRageMode2) && RageMode2Config.Enabled && !string.IsNullOrWhiteSpace(RageMode2Config.GiftName))
                cards.Add(RageCard("rage:2", RageMode2Config.GiftName, RageMode2Config.GiftId, "🔥 RAGE MODE 2", RageMode2Config.DurationSeconds));
            if (Can(CanRageMode3) && RageMode3Config.Enabled && !string.IsNullOrWhiteSpace(RageMode3Config.GiftName))
                cards.Add(RageCard("rage:3", RageMode3Config.GiftName, RageMode3Config.GiftId, "🔥 RAGE MODE 3", RageMode3Config.DurationSeconds));
        }

        if (Show(board.ShowJumpscares) && Can(CanJumpscares))
        {
            // Only enabled jumpscares that have a gift name become cards.
            foreach (var j in JumpscareMappings.Where(j => j.IsEnabled && !string.IsNullOrWhiteSpace(j.GiftName)))
            {
                cards.Add(new CarouselCard
                {
                    SourceKey = "jumpscare:" + CarouselIdFor(() => j.Id, v => j.Id = v),
                    GiftName = j.GiftName,
                    GiftId = j.GiftId,
                    Action = "💀 Jumpscare",
                    Detail = "Full-screen scare",
                    Coins = CoinsFor(j.GiftName),
                    Accent = "#7c3aed",
                });
            }
        }

        // Roulette needs its show tick, to be enabled, the pro-features entitlement and a gift
        // name.
        if (Show(board.ShowRoulette) && RouletteEnabled && Can(CanProFeatures) && !string.IsNullOrWhiteSpace(RouletteGiftName))
        {
            cards.Add(new CarouselCard
            {
                SourceKey = "roulette",
                GiftName = RouletteGiftName,
                GiftId = RouletteGiftId,
                Action = "🎲 Russian Roulette",
                Detail = RouletteOddsText,
                Coins = CoinsFor(RouletteGiftName),
                Accent = "#f59e0b",
            });
        }

        // The main wheel has the fixed key wheel:1; each extra wheel is keyed by its config id.
        if (Show(board.ShowWheel) && Can(CanWheelSpin))
        {
            // The main wheel, then any extra wheels.
            if (WheelSpinEnabled && !string.IsNullOrWhiteSpace(WheelGiftName))
                cards.Add(new CarouselCard
                {
                    SourceKey = "wheel:1",
                    GiftName = WheelGiftName,
                    GiftId = WheelGiftId,
                    Action = string.IsNullOrWhiteSpace(WheelName) ? "🎡 Spin the wheel" : $"🎡 {WheelDisplayName}",
                    Detail = "Anything on the wheel",
                    Coins = CoinsFor(WheelGiftName),
                    Accent = "#22d3ee",
                });
            // Extra wheels come from _extraWheelSnapshot; each needs to be enabled and to have a
            // gift name.
            foreach (var wh in _extraWheelSnapshot)
            {
                var cfg = wh.Config;
                if (cfg.Enabled && !string.IsNullOrWhiteSpace(cfg.GiftName))
                    cards.Add(new CarouselCard
                    {
                        SourceKey = $"wheel:{cfg.Id}",
                        GiftName = cfg.GiftName,
                        GiftId = cfg.GiftId,
                        Action = $"🎡 {cfg.Name}",
                        Detail = "Anything on that wheel",
                        Coins = CoinsFor(cfg.GiftName),
                        Accent = "#22d3ee",
                    });
            }
        }

        // TENS needs its show tick, the entitlement and TensEnabled before any mapping is listed.
        if (Show(board.ShowTens) && Can(CanTens) && TensEnabled)
        {
            foreach (var t in TensMappings.Where(t => t.IsEnabled && !string.IsNullOrWhiteSpace(t.GiftName)))
            {
                cards.Add(new CarouselCard
                {
                    SourceKey = "tens:" + CarouselIdFor(() => t.Id, v => t.Id = v),
                    GiftName = t.GiftName,
                    GiftId = t.GiftId,
                    Action = "⚡ TENS",
                    Detail = string.IsNullOrWhiteSpace(t.PresetName) ? "TENS programme" : t.PresetName,
                    Coins = CoinsFor(t.GiftName),
                    Accent = "#14b8a6",
                });
            }
        }

        // Timed events — one card for the gift that opens the window and one
        // for the gift that triggers while it's open.
        if (Show(board.ShowTimedEvents))
        {
            // Gives up to two cards per event, keyed ":open" and ":trigger", each only when its
            // gift name is set and the event is enabled. The open card's detail names the trigger
            // gift, or says "it" when there is none.
            void TimedCard(TimedEventConfig cfg, string key, string accent)
            {
                if (!cfg.Enabled) return;
                if (!string.IsNullOrWhiteSpace(cfg.OpenGiftName))
                    cards.Add(new CarouselCard
                    {
                        SourceKey = "timed:" + key + ":open",
                        GiftName = cfg.OpenGiftName,
                        GiftId = cfg.OpenGiftId,
                        Action = "⏱ Start " + cfg.DisplayName,
                        Detail = $"{cfg.WindowMinutes} min of {(string.IsNullOrWhiteSpace(cfg.TriggerGiftName) ? "it" : cfg.TriggerGiftName)}",
                        Coins = CoinsFor(cfg.OpenGiftName),
                        Accent = accent,
                    });
                if (!string.IsNullOrWhiteSpace(cfg.TriggerGiftName))
                    cards.Add(new CarouselCard
                    {
                        SourceKey = "timed:" + key + ":trigger",
                        GiftName = cfg.TriggerGiftName,
                        GiftId = cfg.TriggerGiftId,
                        Action = "⏱ " + cfg.DisplayName,
                        Detail = "While the window is open",
                        Coins = CoinsFor(cfg.TriggerGiftName),
                        Accent = accent,
                    });
            }
            // The three timed events are added in this fixed order, each with its own key and
            // accent.
            TimedCard(OpenSeason, "openseason", "#0e7490");
            TimedCard(FuzzyBuzzy, "fuzzybuzzy", "#be185d");
            TimedCard(TriggerHappy, "triggerhappy", "#c2410c");
        }

        return cards;
    }

    /// <summary>
    /// Callers only pass gift names they have checked are not blank, which is why the
    /// null-forgiving operator is used. The seconds use 0.#, so 4.0 shows "4s barrage".
    /// </summary>
    private CarouselCard RageCard(string key, string? gift, int giftId, string action, double seconds) => new()
    {
        SourceKey = key,
        GiftName = gift!,
        GiftId = giftId,
        Action = action,
        Detail = $"{seconds:0.#}s barrage",
        Coins = CoinsFor(gift),
        Accent = "#dc2626",
    };

    /// <summary>
    /// A null action counts as "Shock" and the match ignores case. Vibrate and beep get their own
    /// accents; anything else gets the default.
    /// </summary>
    private static string AccentForAction(string? action) => (action ?? "Shock").ToLowerInvariant() switch
    {
        "vibrate" => "#8b5cf6",
        "beep" => "#0891b2",
        _ => "#ef4444",
    };

    /// <summary>
    /// The catalogue's diamond cost as invariant-culture digits. A gift that is not found, or costs
    /// 0 or less, gives an empty string.
    /// </summary>
    private string CoinsFor(string? giftName, int giftId = 0)
    {
        var item = CatalogFor(giftName, giftId);
        return item is not null && item.DiamondCost > 0
            ? item.DiamondCost.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>Image URL the overlay/panel should load for a gift.</summary>
    private string ImageFor(string? giftName, int giftId = 0) => WebImageUrl(CatalogFor(giftName, giftId)?.ImageUrl);

    /// <summary>
    /// A positive id found in the catalogue wins. Otherwise the trimmed name is matched ignoring
    /// case, and the first match is used. A blank name with no usable id gives null.
    /// </summary>
    private GiftCatalogItem? CatalogFor(string? giftName, int giftId = 0)
    {
        if (giftId > 0)
        {
            var byId = GiftCatalogItems.FirstOrDefault(g => g.GiftId == giftId);
            if (byId is not null) return byId;
        }

        return string.IsNullOrWhiteSpace(giftName)
            ? null
            : GiftCatalogItems.FirstOrDefault(g => string.Equals(g.Name, giftName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A catalogue image path (a file:// URI from the gift cache) turned
    /// into something the overlay page can actually load in a browser. Remote
    /// URLs pass straight through; anything else gives an empty string.</summary>
    private string WebImageUrl(string? raw)
    {
        // A blank value gives an empty string; http and https URLs are returned trimmed.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var path = raw.Trim();
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return path;
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            var local = path.Replace('\\', '/').TrimEnd('/');
            var i = local.LastIndexOf('/');
            if (i >= 0) local = local.Substring(i + 1);
            return string.IsNullOrWhiteSpace(local)
                ? string.Empty
                : $"http://127.0.0.1:{OverlayServerPort}/gift-icon/" + Uri.EscapeDataString(local);
        }
        // Any other scheme or a bare path gives an empty string.
        return string.Empty;
    }

    /// <summary>A gift's image off TikTok's CDN, built from its content hash in
    /// the catalogue. Empty when the catalogue has no hash for the gift.</summary>
    private string CdnImageFor(string? giftName, int giftId = 0)
    {
        // The trimmed image hash is inserted into a fixed CDN address with a .png suffix. A gift
        // with no hash gives an empty string.
        var hash = CatalogFor(giftName, giftId)?.ImageHash;
        return string.IsNullOrWhiteSpace(hash)
            ? string.Empty
            : "https://p16-webcast.tiktokcdn.com/img/maliva/webcast-va/resource/" + hash.Trim() + ".png~tplv-obj.png";
    }
}
