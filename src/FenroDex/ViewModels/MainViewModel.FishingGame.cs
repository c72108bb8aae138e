/*
 * Connects the Live Bait fishing game to the main view model: editor and test commands, a
 * FishingEngine, and two background loops, all set up by InitializeFishing. Gifts, chat commands,
 * likes and coin gifts come in through TryStartFishingFromGift, TryFishingGift,
 * ProcessFishingChat, FishingTaps and FishingPowerReel, each of which checks that the lake is on
 * and the game is in the right phase before calling the engine. FishingLoopAsync ticks the engine
 * about every 50 ms, turns landed catches into queued payouts stamped with the current cancel
 * generation, and writes the overlay state when _fishingDirty is set or a timer runs out. The
 * engine reads the shared Fishing config through a delegate. Editor edits renormalise that config
 * and save it after a debounce.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenroDex.Models;
using FenroDex.Services.Fishing;
namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>The Live Bait settings: the lake, the bait gifts, the timings and the overlay.</summary>
    public FishingConfig Fishing { get; private set; } = new FishingConfig().Normalize();

    /// <summary>The game; built by <see cref="InitializeFishing"/>.</summary>
    private FishingEngine? _fishing;
    /// <summary>
    /// Cancels both background loops started in InitializeFishing; ShutdownFishing triggers it.
    /// </summary>
    private CancellationTokenSource? _fishingCts;

    /// <summary>Something changed: write the overlay state on the next loop pass.</summary>
    private volatile bool _fishingDirty;

    /// <summary>Bumped by a cancel, so prizes queued before it are dropped.</summary>
    private int _fishingCancelGen;

    // The lists the fishing editor binds to.
    public System.Collections.ObjectModel.ObservableCollection<FishRow> FishingFishRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<FishingBaitGiftRow> FishingBaitRows { get; } = new();
    /// <summary>
    /// Wheel 1 comes first, then each entry of ExtraWheels, in that order.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<WheelChoice> FishingWheelOptions { get; } = new();
    /// <summary>
    /// Holds five auto-level choices, then the strongest-preset choice with an empty id, then each
    /// named preset.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FishingChoice> FishingTensOptions { get; } = new();

    /// <summary>
    /// The commands are created first, then the engine, then the two loops, and last the editor
    /// lists. The engine gets a getter for Fishing, so it always reads the current config object,
    /// even after ApplyFishingSettings replaces it. It also gets the tick-count clock, a seed made
    /// by XOR-ing the truncated tick count with a fresh GUID hash, and a filter that lets a fish
    /// through only when FishingUnavailable returns null for its prize.
    /// </summary>
    private void InitializeFishing()
    {
        ShowFishingCommand = new RelayCommand(() => NavigateGated(AppPage.Fishing, CanFishing, "Live Bait"));
        StartFishingCommand = new RelayCommand(() => StartFishingGame("You", false));
        StartFishingDryCommand = new RelayCommand(() => StartFishingGame("You (test)", true));
        StopFishingCommand = new RelayCommand(() => StopFishingGame("stopped by the streamer"));
        CloseFishingCastingCommand = new RelayCommand(() =>
        {
            // When there is no engine, the null-conditional call gives null, which is not equal to
            // true, so no note is shown.
            if (_fishing?.CloseCasting() == true)
            {
                FishingNote("Casting closed early — the lines in the water still play out.");
                _fishingDirty = true;
            }
        });
        CutFishingLineCommand = new RelayCommand(() =>
        {
            if (_fishing?.CutLine() == true)
            {
                FishingNote("You cut the line on the current fight.");
            }
        });
        CancelAllFishingCommand = new RelayCommand(() => CancelAllFishing("Cancelled by the streamer"));

        TestFishingCastCommand = new RelayCommand<string>(b => TestFishingCast(b));
        TestFishingReelCommand = new RelayCommand(() =>
        {
            if (_fishing == null)
            {
                return;
            }

            // Six pretend viewers, helper1 (test) to helper6 (test), reel once each. n counts only
            // the reels the engine accepted, so a value of 0 means no fight is running.
            var n = 0;
            for (var i = 0; i < 6; i++)
            {
                if (_fishing.Reel($"helper{i + 1} (test)"))
                {
                    n++;
                }
            }
            FishingNote(n > 0 ? $"6 pretend viewers typed #reel ({n} counted)." : "Nothing to reel: no fight is on.");
            _fishingDirty = true;
        });
        TestFishingTapsCommand = new RelayCommand(() =>
        {
            // Taps returns the progress it added as a percentage. A missing engine becomes 0,
            // which shows the hint text.
            var progress = _fishing?.Taps(50) ?? 0d;
            FishingNote(progress > 0d ? $"50 screen taps: +{progress:0.#}% on the fight." : "Taps only help during a fight.");
            _fishingDirty = true;
        });
        TestFishingGiftReelCommand = new RelayCommand(() =>
        {
            var progress = _fishing?.PowerReel("Gifter (test)", 100) ?? 0d;
            FishingNote(progress > 0d ? $"A 100-coin gift: power reel +{progress:0}%." : "A power reel only works during a fight.");
            _fishingDirty = true;
        });

        TestFishingFrenzyCommand = new RelayCommand(() =>
        {
            // "!= true" catches both a refusal from the engine and a null engine, so the hint also
            // appears when there is no engine.
            if (_fishing?.StartFrenzy("You (test)") != true)
            {
                FishingNote("A Frenzy only runs while casting is open.");
            }
            _fishingDirty = true;
        });

        TestFishingRarityCommand = new RelayCommand<string>(r =>
        {
            if (_fishing == null || string.IsNullOrEmpty(r))
            {
                return;
            }
            // EnsureFishingDryGame runs first so the cast lands in a game that is taking casts.
            // ForceRarity is set before the cast so the engine can apply it to that cast. The cast
            // is a single dry gold bait.
            EnsureFishingDryGame();
            _fishing.ForceRarity = r;
            _fishing.Cast("You (test)", "gold", 1, true);
            FishingNote("Test cast: the next bite is " + FishRarity.Name(r) + ". Dry run, nothing is sent.");
        });
        TestFishingKrakenCommand = new RelayCommand(() =>
        {
            if (_fishing == null)
            {
                return;
            }
            EnsureFishingDryGame();
            // Works the same way as the rarity test, but forces the kraken species key instead of
            // a rarity.
            _fishing.ForceKey = "kraken";
            _fishing.Cast("You (test)", "gold", 1, true);
            FishingNote("Test cast: the Kraken takes the bait. Press \"6 viewers #reel\" a lot. Dry run, nothing is sent.");
        });

        // Picking a fish forces that exact fish.
        TestFishingFishCommand = new RelayCommand<FishRow>(row =>
        {
            if (_fishing == null || row == null)
            {
                return;
            }
            EnsureFishingDryGame();
            _fishing.ForceKey = row.Species.Key;
            _fishing.Cast("You (test)", "gold", 1, true);
            FishingNote("Test cast: a " + row.Name + " bites next. Dry run, nothing is sent.");
        });

        AddFishingBaitCommand = new RelayCommand(AddFishingBait);
        RemoveFishingBaitCommand = new RelayCommand<FishingBaitGiftRow>(r =>
        {
            if (r == null)
            {
                return;
            }

            // Removes the same gift object from the config and its row from the bound list, so the
            // two stay in step without a rebuild.
            Fishing.BaitGifts.Remove(r.Gift);
            FishingBaitRows.Remove(r);
            OnFishingEdited();
        });
        ClearFishingStartGiftCommand = new RelayCommand(() =>
        {
            // Clears the id, the name and the picker's backing field directly. This skips the
            // property setter, so the change notifications are raised by hand afterwards.
            Fishing.StartGiftId = 0;
            Fishing.StartGiftName = string.Empty;
            _selectedFishingStartGift = null;
            OnPropertyChanged(nameof(SelectedFishingStartGift));
            OnPropertyChanged(nameof(FishingStartGiftText));
            OnFishingEdited();
        });
        ClearFishingFrenzyGiftCommand = new RelayCommand(() =>
        {
            Fishing.FrenzyGiftId = 0;
            Fishing.FrenzyGiftName = string.Empty;
            _selectedFishingFrenzyGift = null;
            OnPropertyChanged(nameof(SelectedFishingFrenzyGift));
            OnPropertyChanged(nameof(FishingFrenzyGiftText));
            OnFishingEdited();
        });
        OpenFishingOverlayCommand = new RelayCommand(() =>
        {
            // The overlay server is refreshed and the page written before the browser opens, so
            // the URL serves the current game. UseShellExecute makes the operating system open the
            // URL with the default browser.
            UpdateOverlayServer();
            WriteFishingHtml();
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FishingOverlayLocalUrl)
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Could not open the browser: " + ex.Message);
            }
        });
        CopyFishingOverlayCommand = new RelayCommand(() =>
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard.
                Clipboard.SetText(FishingOverlayUrl);
                StatusMessage = "🎣 Live Bait overlay link copied.";
            }
            catch { /* the clipboard is busy; harmless */ }
        });
        ResetFishingFishCommand = new RelayCommand(ResetFishingFish);

        _fishing = new FishingEngine(
            () => Fishing,
            () => Environment.TickCount64,
            (int)Environment.TickCount64 ^ Guid.NewGuid().GetHashCode(),
            f => FishingUnavailable(f.Prize) is null)
        {
            WheelName = id =>
            {
                // WheelNameById may throw for an id it cannot resolve. The engine then gets the
                // fallback text, for example "Wheel 7".
                try { return WheelNameById(id); }
                catch { return $"Wheel {id}"; }
            }
        };

        _fishingCts = new CancellationTokenSource();
        var ct = _fishingCts.Token;
        // Both loops run on the thread pool and are not awaited. FishingLoopAsync catches errors
        // on each pass, so one failed tick does not end it.
        _ = Task.Run(() => FishingLoopAsync(ct));
        _ = Task.Run(() => FishingPayoutLoopAsync(ct));

        RebuildFishingEditor();
    }

    /// <summary>
    /// Settings → in-memory model.
    /// </summary>
    private void ApplyFishingSettings(SettingsModel settings)
    {
        // A missing section gets default settings. Normalize returns the config, so the result can
        // be assigned directly. The engine's getter sees the new object on its next read.
        Fishing = (settings.Fishing ?? new FishingConfig()).Normalize();
        RaiseFishingSettings();
    }

    /// <summary>
    /// Notifies every bound property, then rebuilds the lists, because the old rows wrap objects
    /// from the replaced config.
    /// </summary>
    private void RaiseFishingSettings()
    {
        OnPropertyChanged(nameof(Fishing));
        OnPropertyChanged(nameof(FishingEnabled));
        OnPropertyChanged(nameof(FishingStartHotkey));
        OnPropertyChanged(nameof(FishingBackgroundFull));
        OnPropertyChanged(nameof(FishingBackgroundWater));
        OnPropertyChanged(nameof(FishingStartGiftText));
        OnPropertyChanged(nameof(FishingFrenzyGiftText));
        OnPropertyChanged(nameof(FishingOverlaySizeText));
        RebuildFishingEditor();
    }

    private void CollectFishingSettings()
    {
        // Stores the reference itself, so later in-place edits to Fishing also reach _settings.
        _settings.Fishing = Fishing;
    }

    /// <summary>
    /// An editor field changed. Renormalise, refresh the fish rows, and save.
    /// </summary>
    public void OnFishingEdited()
    {
        // Normalize changes the config in place; its return value is not needed here. Each row is
        // refreshed against this view model so derived text, such as availability, follows the
        // edit. The overlay is then marked dirty and a debounced save is requested.
        Fishing.Normalize();
        foreach (var row in FishingFishRows)
        {
            row.Refresh(this);
        }
        OnPropertyChanged(nameof(FishingFrenzyGiftText));
        OnPropertyChanged(nameof(FishingOverlaySizeText));
        _fishingDirty = true;
        SaveSettingsDebounced();
    }

    /// <summary>Rebuilds every list the fishing editor binds to from <see cref="Fishing"/>.</summary>
    private void RebuildFishingEditor()
    {
        FishingFishRows.Clear();
        FishingWheelOptions.Clear();
        // Wheel 1 is always listed, under whatever name WheelNameById gives it.
        FishingWheelOptions.Add(new WheelChoice(1, WheelNameById(1)));
        foreach (var extra in ExtraWheels)
        {
            FishingWheelOptions.Add(new WheelChoice(extra.Id, extra.Name));
        }

        FishingTensOptions.Clear();
        // The levels a Pike (5) and a Pufferfish (10) default to, so a hook can name one of
        // those instead of only a number.
        foreach (var level in new[] { 3, 5, 8, 10, 12 })
        {
            // Label example: level 5 becomes "Auto · about level 5 (Pike default)", while level 3
            // gets no suffix.
            FishingTensOptions.Add(new FishingChoice(FishPrize.TensAuto(level),
                $"Auto · about level {level}" + (level switch
                {
                    5 => " (Pike default)",
                    10 => " (Pufferfish default)",
                    _ => "",
                })));
        }
        // An empty id with no auto level is the case that ResolveFishingTens resolves to the
        // strongest enabled preset.
        FishingTensOptions.Add(new FishingChoice("", "Auto · your strongest preset"));
        // A hook prize can name a preset by what it does instead of by a level. Strongest first.
        foreach (var t in TensMappings.OrderByDescending(t => t.TargetIntensity).ThenByDescending(t => t.DurationSeconds))
        {
            // Presets with no id are skipped, since an empty id already means "strongest".
            if (string.IsNullOrEmpty(t.Id))
            {
                continue;
            }
            FishingTensOptions.Add(new FishingChoice(t.Id, TensPresetText(t)));
        }

        FishingFishRows.Clear();
        foreach (var fish in Fishing.Fish)
        {
            var row = new FishRow(fish);
            // Each row's Edited event goes to OnFishingEdited, so editing one fish also
            // renormalises, refreshes and saves.
            row.Edited += OnFishingEdited;
            row.Refresh(this);
            FishingFishRows.Add(row);
        }

        FishingBaitRows.Clear();
        foreach (var gift in Fishing.BaitGifts)
        {
            FishingBaitRows.Add(new FishingBaitGiftRow(gift, this));
        }

        // The picker selections are looked up in the catalog by name and id, and are null when no
        // such gift is configured.
        _selectedFishingStartGift = Fishing.HasStartGift
            ? CatalogFor(Fishing.StartGiftName, Fishing.StartGiftId)
            : null;
        _selectedFishingFrenzyGift = Fishing.HasFrenzyGift
            ? CatalogFor(Fishing.FrenzyGiftName, Fishing.FrenzyGiftId)
            : null;
        OnPropertyChanged(nameof(SelectedFishingStartGift));
        OnPropertyChanged(nameof(SelectedFishingFrenzyGift));
    }

    private void ResetFishingFish()
    {
        // Refuses while a game is running and asks the user to wait.
        if (_fishing is { IsRunning: true })
        {
            StatusMessage = "🎣 Wait until the game is over, then reset the fish.";
            return;
        }

        var choice = MessageBox.Show("Put every fish and its prize back to the shipped lake?\n\nYour bait gifts, start gift, timings and overlay settings are kept.",
            "FenroDex — Live Bait", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (choice != MessageBoxResult.OK)
        {
            return;
        }

        // Replaces only the fish list. The editor is rebuilt because its rows wrap the old fish
        // objects, and OnFishingEdited then saves.
        Fishing.Fish = FishingDefaults.Lake();
        Fishing.Normalize();
        RebuildFishingEditor();
        OnFishingEdited();
        StatusMessage = "🎣 Live Bait's fish are back to the shipped lake.";
    }

    private void AddFishingBait()
    {
        var gift = SelectedFishingGift;
        if (gift == null)
        {
            StatusMessage = "🎣 Pick a gift from the catalog first.";
            return;
        }

        // Matches by id when the picked gift has a positive id, otherwise by name ignoring case;
        // for example, id 0 "Rose" matches a stored "rose". A match only changes its bait, so each
        // gift appears at most once.
        var existing = Fishing.BaitGifts.FirstOrDefault(b => gift.GiftId > 0
            ? b.GiftId == gift.GiftId
            : b.GiftName.Equals(gift.Name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            existing.Bait = SelectedFishingBait;
        }
        else
        {
            Fishing.BaitGifts.Add(new FishingBaitGift
            {
                GiftId = gift.GiftId,
                GiftName = gift.Name,
                Bait = SelectedFishingBait,
            });
        }

        // The rows are rebuilt from the config so an updated entry shows its new bait.
        FishingBaitRows.Clear();
        foreach (var g in Fishing.BaitGifts)
        {
            FishingBaitRows.Add(new FishingBaitGiftRow(g, this));
        }
        OnFishingEdited();
    }

    /// <summary>
    /// Why a prize cannot fire, or null when it can.
    /// </summary>
    private string FishingUnavailable(FishPrize p)
    {
        // Returns null when the prize can fire. The engine uses it as its fish filter, and the
        // editor uses it through FishPrizeUnavailableText. For TENS: TENS off or not allowed
        // reports switched off; a resolved preset is fine; a named id with no auto level that
        // resolves to nothing reports deleted; anything else reports no presets on. For example,
        // an auto level 8 prize with every preset off gets "there are no TENS presets switched
        // on". A rage profile other than 2 or 3 uses the first Rage Mode page. Unknown kinds are
        // always available.
        return p.Kind switch
        {
            // A wheel a catch points at can be turned off or deleted after the catch was saved.
            "wheel" => WheelIsOn(p.WheelId) ? null : $"{WheelNameById(p.WheelId)} is switched off or deleted",
            "tens" => !TensEnabled || !CanTens
                ? "the TENS is switched off"
                : ResolveFishingTens(p) != null ? null
                : p.TensMappingId.Length > 0 && p.TensAutoLevel is null
                    ? "its TENS preset was deleted"
                    : "there are no TENS presets switched on",
            // Each Rage Mode page has its own switch.
            "rage" => p.RageProfile switch
            {
                2 => RageMode2Config.Enabled && CanRageMode2 ? null : "Rage Mode 2 is switched off",
                3 => RageMode3Config.Enabled && CanRageMode3 ? null : "Rage Mode 3 is switched off",
                _ => RageModeEnabled && CanRageMode ? null : "Rage Mode is switched off",
            },
            "triggerhappy" => TriggerHappy.Enabled && CanTriggerHappy ? null : "Trigger Happy is switched off",
            "openseason" => OpenSeason.Enabled && CanOpenSeason ? null : "Open Season is switched off",
            _ => null,
        };
    }

    private string FishingWheelName(int id)
    {
        return WheelNameById(id);
    }

    /// <summary>What a prize names; for a TENS prize, also which preset runs.</summary>
    internal string DescribeFishPrize(FishPrize p)
    {
        // Prizes that are not TENS describe themselves, using WheelNameById to name wheels.
        if (p.Kind != "tens")
        {
            return p.Describe(WheelNameById);
        }
        var preset = ResolveFishingTens(p);
        // The request text is "TENS about level N" for an auto level, "TENS" for a named preset,
        // and the strongest-preset wording otherwise. The resolved preset's text is added after an
        // arrow.
        var request = p.TensAutoLevel is { } level ? $"TENS about level {level}"
            : p.TensMappingId.Length > 0 ? "TENS" : "TENS: your strongest preset";
        return preset is null ? request + " (no preset to run)" : request + " → " + TensPresetText(preset);
    }

    /// <summary>
    /// One Tens Mapping as the Fish Prize dropdown and the Tens hint read it.
    /// </summary>
    private static string TensPresetText(TensMappingRule t) =>
        (string.IsNullOrWhiteSpace(t.GiftName) ? "TENS preset" : t.GiftName) + " · " + t.EffectSummary
        + (t.IsEnabled ? "" : " (switched off)");

    /// <summary>
    /// The preset a Tens prize resolves to. A prize that names a preset must not be reported as
    /// running the strongest one.
    /// </summary>
    private TensMappingRule ResolveFishingTens(FishPrize p)
    {
        // Only enabled presets count for auto-level and strongest choices.
        var on = TensMappings.Where(t => t.IsEnabled).ToList();
        if (p.TensAutoLevel is { } level)
        {
            // Picks the preset whose TargetIntensity is nearest the level, breaking ties by longer
            // duration. For level 8, presets at 5 and 10 are 3 and 2 away, so 10 wins. Presets at
            // 6 and 10 are both 2 away, so the longer one wins.
            return on.OrderBy(t => Math.Abs(t.TargetIntensity - level))
                .ThenByDescending(t => t.DurationSeconds).FirstOrDefault();
        }
        if (p.TensMappingId.Length > 0)
        {
            // Searches all presets, switched on or not, by exact id. It returns null only when no
            // preset has that id.
            return TensMappings.FirstOrDefault(t => t.Id == p.TensMappingId);
        }
        // With no level and no id, returns the enabled preset with the highest intensity, then the
        // longest duration; null if none is on.
        return on.OrderByDescending(t => t.TargetIntensity).ThenByDescending(t => t.DurationSeconds).FirstOrDefault();
    }
    internal string FishPrizeUnavailableText(FishPrize p) => FishingUnavailable(p);

    /// <summary>Hotkey: open the lake or end the running game, whichever fits.</summary>
    public void ToggleFishingGame()
    {
        if (_fishing == null)
        {
            return;
        }
        // Decides from the engine's own running flag, so a running dry game is stopped too.
        if (_fishing.IsRunning)
        {
            StopFishingGame("ended with the hotkey");
        }
        else
        {
            StartFishingGame("You", false);
        }
    }

    /// <summary>
    /// The checks run in order: engine present, owner access, then the triggers-off switch, which
    /// blocks only real games. After that the lake is switched on through FishingEnabled, the
    /// overlay is prepared, and the engine starts. A game is dry when the caller asks for it or the
    /// config sets DryRun. castSeconds is passed straight to the engine.
    /// </summary>
    private void StartFishingGame(string by, bool dry, int? castSeconds = null)
    {
        if (_fishing == null)
        {
            return;
        }
        if (!CanFishing)
        {
            StatusMessage = "🎣 Live Bait is Owner only.";
            return;
        }
        if (!dry && DisablePiShockTriggers)
        {
            FishingNote("Triggers are disabled, so the lake stays closed. Use Start a test game to try it.");
            return;
        }
        // Switch the lake on rather than refusing to start.
        if (!Fishing.Enabled)
        {
            FishingEnabled = true;
        }
        UpdateOverlayServer();
        WriteFishingHtml();
        var (ok, msg) = _fishing.Start(by, dry || Fishing.DryRun, castSeconds);
        FishingNote(ok ? (dry ? "Test game (dry run): " : "") + msg
            : "Could not start: " + msg);
        _fishingDirty = true;
    }

    /// <summary>
    /// End the running game.
    /// </summary>
    private void StopFishingGame(string why)
    {
        if (_fishing == null)
        {
            return;
        }
        // A note is shown only when the engine reports it stopped something, but the overlay is
        // refreshed either way.
        var (ok, msg) = _fishing.Stop(why);
        if (ok)
        {
            FishingNote(msg);
        }
        _fishingDirty = true;
    }

    /// <summary>
    /// A test cast opens a dry-run game if none is running, so nothing is sent.
    /// </summary>
    private void EnsureFishingDryGame()
    {
        // Does nothing when casts are already accepted.
        if (_fishing == null || _fishing.AcceptingCasts)
        {
            return;
        }
        if (_fishing.IsRunning)
        {
            // A running game that is not taking casts gets its casting window extended.
            _fishing.ExtendCasting(Environment.TickCount64 + 60_000);
        }
        else
        {
            // With no game running, a dry test game is opened so test casts never send anything.
            StartFishingGame("You (test)", true);
        }
    }

    /// <summary>One cast from the editor, as if a gift had arrived; free ones get pretend viewer names.</summary>
    private void TestFishingCast(string bait)
    {
        if (_fishing == null)
        {
            return;
        }
        EnsureFishingDryGame();
        // Any bait other than worm, lure or gold, null included, becomes free. Free casts get a
        // name from viewer1 (test) to viewer98 (test), since Random.Next excludes its upper bound.
        var b = bait == "worm" || bait == "lure" || bait == "gold" ? bait : "free";
        var name = b == "free"
            ? $"viewer{Random.Shared.Next(1, 99)} (test)"
            : "Gifter (test)";
        var r = _fishing.Cast(name, b, 1, true);
        FishingNote(r.Message + " (dry run)");
        _fishingDirty = true;
    }

    /// <summary>
    /// Cancel every state Live Bait could still be acting on: a fight or cast in progress and every
    /// payout still waiting to be fired. The generation bump marks anything queued before it as
    /// cancelled.
    /// </summary>
    public void CancelAllFishing(string reason)
    {
        if (_fishing == null)
        {
            return;
        }
        // The generation is bumped before the queue is drained, so any payout already taken from
        // the queue carries the older generation. Each drained payout is marked "dropped" and
        // counted for the message.
        Interlocked.Increment(ref _fishingCancelGen);
        var droppedCount = 0;
        while (_fishingPayouts.TryDequeue(out var dropped))
        {
            dropped.Catch.Pay = "dropped";
            droppedCount++;
        }
        // The phase is read before Abort so the log reflects what was on screen at the moment of
        // the cancel.
        var showedSomething = _fishing.Phase != FishingPhase.Idle;
        _fishing.Abort(reason);
        _fishingDirty = true;
        // Log only when something was actually cancelled.
        if (showedSomething || droppedCount > 0)
        {
            var droppedPart = droppedCount > 0
                ? $" {droppedCount} prize{(droppedCount == 1 ? "" : "s")} still waiting were dropped."
                : "";
            var line = $"Lake closed ({reason}).{droppedPart}";
            DebugLog("[Fishing] " + line);
            // The note is queued on the UI dispatcher so this method can be called from any
            // thread.
            _ = _dispatcher.BeginInvoke(new Action(() => FishingNote(line)));
        }
    }

    /// <summary>Cancel the game and stop the loops.</summary>
    private void ShutdownFishing()
    {
        // Each step has its own try block, so a failed cancel still stops the loops.
        try { CancelAllFishing("the app is closing"); } catch { }
        try { _fishingCts?.Cancel(); } catch { }
    }

    private bool TryStartFishingFromGift(string username, int giftId, string giftName, string giftHash, int count)
    {
        var cfg = Fishing;
        // Does nothing while a game runs, when no start gift is set, or when triggers are off.
        if (_fishing == null || !cfg.Enabled || !CanFishing || !cfg.HasStartGift || _fishing.IsRunning || DisablePiShockTriggers)
        {
            return false;
        }
        if (!GiftMatchesConfig(cfg.StartGiftId, cfg.StartGiftName, giftId, giftName, giftHash))
        {
            return false;
        }

        // Starts with the config's DryRun setting and the engine's default casting time.
        var (ok, msg) = _fishing.Start(username, cfg.DryRun, null);
        if (!ok)
        {
            return false;
        }

        // The opening gift also casts, using its mapped bait or worm when none is mapped, with the
        // gift's count.
        var bait = BaitFor(giftId, giftName, giftHash) ?? "worm";
        var cast = _fishing.Cast(username, bait, count, cfg.DryRun);
        DebugLog($"[Fishing] {username} opened the lake with {giftName}: {msg} {cast.Message}");
        // Overlay work and the note run on the UI thread; the debug log is written right away on
        // the calling thread.
        _ = _dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateOverlayServer();
            WriteFishingHtml();
            FishingNote($"@{username} opened the lake with {giftName}! " + msg);
        }));
        _fishingDirty = true;
        return true;
    }

    private string BaitFor(int giftId, string giftName, string giftHash)
    {
        return Fishing.BaitGifts
            .FirstOrDefault(b => GiftMatchesConfig(b.GiftId, b.GiftName, giftId, giftName, giftHash))?.Bait;
    }

    private bool TryFishingGift(string username, int giftId, string giftName, string giftHash, int count)
    {
        var cfg = Fishing;
        // Applies only while the engine is accepting casts. Bait gifts are checked before the
        // frenzy gift, so a gift set up as both counts as bait.
        if (_fishing == null || !cfg.Enabled || !CanFishing || !_fishing.AcceptingCasts)
        {
            return false;
        }

        var bait = BaitFor(giftId, giftName, giftHash);
        if (bait != null)
        {
            var r = _fishing.Cast(username, bait, count, cfg.DryRun);
            DebugLog($"[Fishing] {username} sent {giftName} x{count}: {r.Message}");
            _fishingDirty = true;
            return true;
        }

        if (cfg.HasFrenzyGift && GiftMatchesConfig(cfg.FrenzyGiftId, cfg.FrenzyGiftName, giftId, giftName, giftHash))
        {
            // The gift counts as handled even if the engine declines the frenzy.
            _fishing.StartFrenzy(username);
            DebugLog($"[Fishing] {username} sent {giftName}: Fishing Frenzy.");
            _fishingDirty = true;
            return true;
        }

        return false;
    }

    private void FishingPowerReel(string username, int unitDiamonds, int count)
    {
        if (_fishing == null || !Fishing.Enabled || !CanFishing || !_fishing.IsRunning)
        {
            return;
        }
        // Each factor is at least 1: unit 0 × count 5 gives 5, and unit 10 × count 3 gives 30.
        var diamonds = Math.Max(1, unitDiamonds) * Math.Max(1, count);
        if (_fishing.PowerReel(username, diamonds) > 0d)
        {
            _fishingDirty = true;
        }
    }

    private bool ProcessFishingChat(string username, string message)
    {
        if (_fishing == null || !Fishing.Enabled || !CanFishing || !_fishing.IsRunning)
        {
            return false;
        }
        var text = message.Trim();
        // The message needs the prefix character and at least one more character after trimming.
        if (text.Length < 2 || text[0] != ShockPassPrefixChar)
        {
            return false;
        }

        // Only the first word after the prefix counts, in lowercase; the prefix followed by "Fish
        // now" gives "fish". Reel returns true even when the engine did not count it, so the
        // message is still treated as a game command.
        switch (text.Substring(1).Split(' ', 2, StringSplitOptions.None)[0].ToLowerInvariant())
        {
            case "cast":
            case "fish":
                _fishing.Cast(username, "free", 1, Fishing.DryRun);
                _fishingDirty = true;
                return true;
            case "reel":
            case "r":
                if (_fishing.Reel(username))
                {
                    _fishingDirty = true;
                }
                return true;
            default:
                return false;
        }
    }

    private void FishingTaps(int likes)
    {
        if (_fishing == null || likes <= 0 || !Fishing.Enabled || !CanFishing || !_fishing.IsRunning)
        {
            return;
        }
        if (_fishing.Taps(likes) > 0d)
        {
            _fishingDirty = true;
        }
    }

    /// <summary>
    /// Runs one pass about every 50 ms until cancelled: tick the engine, handle its events, maybe
    /// write the overlay state, maybe refresh the UI.
    /// </summary>
    private async Task FishingLoopAsync(CancellationToken ct)
    {
        long lastWrite = 0;
        long lastUi = 0;
        var wasOn = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_fishing != null)
                {
                    foreach (var ev in _fishing.Tick())
                    {
                        OnFishingEvent(ev);
                    }

                    var now = Environment.TickCount64;
                    var active = _fishing.Phase != FishingPhase.Idle || !_fishingPayouts.IsEmpty;
                    // Writes happen while the lake is on or active. wasOn also lets the pass right
                    // after activity ends write the final state, if its timing test passes.
                    if (Fishing.Enabled || active || wasOn)
                    {
                        // A dirty flag writes once at least 100 ms have passed since the last
                        // write. Without it, state is rewritten after 500 ms while active or 1000
                        // ms while idle.
                        if ((_fishingDirty && now - lastWrite >= 100) || now - lastWrite > (active ? 500 : 1000))
                        {
                            _fishingDirty = false;
                            WriteFishingState();
                            lastWrite = now;
                        }
                    }
                    wasOn = active;

                    // The UI refreshes at most every 300 ms while its page is shown, and otherwise
                    // at most once a second while active.
                    if ((IsFishingPage && now - lastUi >= 300) || (active && now - lastUi >= 1000))
                    {
                        lastUi = now;
                        _ = _dispatcher.BeginInvoke(new Action(RefreshFishingLive));
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog("[Fishing] loop: " + ex.Message);
            }

            try
            {
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs on the loop thread. A landed catch is marked dry when either the catch or the current
    /// config is dry, gets its target, and is queued with the current cancel generation.
    /// CancelAllFishing can then recognise it as older than a cancel.
    /// </summary>
    private void OnFishingEvent(FishingEvent ev)
    {
        if (ev.Kind == FishingEventKind.Started)
        {
            _ = _dispatcher.BeginInvoke(new Action(PlayNotificationSound));
        }
        else if (ev.Kind == FishingEventKind.Landed && ev.Catch != null)
        {
            var c = ev.Catch;
            var drySource = c.Dry || Fishing.DryRun;
            if (drySource)
            {
                c.Pay = "dry";
            }
            c.SendTo = GoFishingTargetFor(c);
            _fishingPayouts.Enqueue(new FishingPayout
            {
                Catch = c,
                QueuedAt = Environment.TickCount64,
                Gen = Volatile.Read(ref _fishingCancelGen),
                Dry = drySource,
            });
        }

        if (ev.Kind == FishingEventKind.Landed && ev.Catch != null)
        {
            OnGoFishingCatch(ev.Catch);
        }
        if (ev.Kind == FishingEventKind.Ended)
        {
            OnGoFishingGameEnded(ev.GameId);
        }

        // Cast and Bite events with empty text stop here, so they are neither logged nor mark the
        // overlay dirty.
        if (ev.Kind is FishingEventKind.Cast or FishingEventKind.Bite)
        {
            if (ev.Text.Length == 0)
            {
                return;
            }
        }

        // Bite events are never logged. Every other kind is logged on the UI thread.
        if (ev.Kind != FishingEventKind.Bite)
        {
            _ = _dispatcher.BeginInvoke(new Action(() => FishingLog(ev.Text)));
        }

        // Wake the status loop now.
        _fishingDirty = true;
    }
}
