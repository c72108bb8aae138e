using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Fishing;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ═══════════════════════════════ EMOJI HUNT ═══════════════════════════════

    /// <summary>Start the next emoji puzzle after a pause, unless the round changed or the game stopped meanwhile.</summary>
    private void QueueNextEmojiPuzzle(EmojiHuntRound round, int delayMs)
    {
        _ = Task.Run(async () =>
        {
            // If the delay throws (a negative delayMs other than -1, for example), the error is
            // swallowed and the check below runs straight away.
            try { await Task.Delay(delayMs).ConfigureAwait(false); } catch { }
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A new round object means the game restarted during the pause, so a start queued
                // by the old round is dropped.
                if (_ehRunning && ReferenceEquals(_ehRound, round)) StartNextEmojiPuzzle();
            }));
        });
    }

    /// <summary>Write the word-game overlay page and its state file for the emoji hunt.</summary>
    private void WriteEmojiHuntOverlay(object state)
    {
        _ = Task.Run(() =>
        {
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // Emoji hunt and hangman write the same two files, so the overlay shows whichever
                // game wrote last.
                File.WriteAllText(Path.Combine(folder, "wordhunt.html"), BuildWordGameHtml());
                File.WriteAllText(Path.Combine(folder, "wordhunt-state.json"), JsonSerializer.Serialize(state));
            }
            catch (Exception ex)
            {
                DebugLog("[EmojiHunt] overlay write failed: " + ex.Message);
            }
        });
    }

    // ═══════════════════════════════ HANGMAN ═══════════════════════════════

    /// <summary>Start the next hangman word after a pause, while the game is still running.</summary>
    private void QueueNextHangmanWord(int delayMs)
    {
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delayMs).ConfigureAwait(false); } catch { }
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the running flag is checked, with no round identity, so a stop and restart
                // within the pause still lets this start a word.
                if (_hmRunning) StartNextHangmanWord();
            }));
        });
    }

    /// <summary>Write the word-game overlay page and its state file for hangman.</summary>
    private void WriteHangmanOverlay(object state)
    {
        _ = Task.Run(() =>
        {
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "wordhunt.html"), BuildWordGameHtml());
                File.WriteAllText(Path.Combine(folder, "wordhunt-state.json"), JsonSerializer.Serialize(state));
            }
            catch (Exception ex)
            {
                DebugLog("[Hangman] overlay write failed: " + ex.Message);
            }
        });
    }

    // ═══════════════════════════════ FISHING ═══════════════════════════════

    /// <summary>The actions a caught prize can fire: its wheel spins, the two timed windows, and Live Bait tens rules.</summary>
    private (Func<int> Spin, Action TriggerHappyWindow, Action OpenSeasonWindow, Func<TensMappingRule, Func<bool>> LiveBait)
        FishPrizeActions(FishPrize p, string who, FishCatch cat)
    {
        // Nothing fires here; each action runs only when the caller invokes it.
        return (
            () => TriggerWheelById(p.WheelId, who, cat.Spins, false, null, null, false, false, true, false),
            () => OpenTimedWindow(TriggerHappy, who, null),
            () => OpenTimedWindow(OpenSeason, who, null),
            rule => () => FireTensRule(rule, who, "Live Bait", 1));
    }

    /// <summary>Decide the Go Fishing battle 8 seconds on, if it is still the same battle and undecided.</summary>
    private void ScheduleGoFishingDecision(string bid)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(8000).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                // A newer battle id, or a result that is already set, means this timer is stale
                // and must not decide.
                if (_goFishingBattleId == bid && _goFishingResult.Length == 0) DecideGoFishing();
            });
        });
    }

    // ═══════════════════════════════ COMMAND HELPERS ═══════════════════════════════

    /// <summary>A string property of a JSON payload, or "" when missing or not a string.</summary>
    private static string JsonString(JsonElement data, string name)
    {
        // A JSON null or a number also yields "".
        if (!data.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    /// <summary>A numeric command argument clamped to [lo, hi]; lo when it doesn't parse.</summary>
    private static int ParseClampedArg(string[] parts, int index, int lo, int hi)
    {
        // parts must have an element at index. With lo 1 and hi 100, "250" gives 100 and "abc"
        // gives 1.
        if (!int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return lo;
        return Math.Clamp(n, lo, hi);
    }

    /// <summary>Spin a wheel by id for a user.</summary>
    private Func<int> WheelSpin(int wheel, string who, int spins)
        => () => TriggerWheelById(wheel, who, spins, false, null, null, false, false, true, false);

    // ═══════════════════════════════ PLINKO & WHEELS ═══════════════════════════════

    /// <summary>Whether the preset's slot at an index is a jackpot.</summary>
    private static Func<int, bool> JackpotSlots(PlinkoPreset p) => k => p.SlotAt(k).IsJackpot;

    /// <summary>Progress lines from a wheel go to the status bar and the shock box log.</summary>
    private Action<string> WheelProgress(string wheelName) => t =>
        _dispatcher.BeginInvoke(new Action(() =>
        {
            StatusMessage = $"🎡 {wheelName} — {t}";
            ShockBoxLog(t);
        }));

    // ═══════════════════════════════ SHOCK PASS ═══════════════════════════════

    /// <summary>
    /// A chat command from a pass holder: checks the pass (dev pass first), its state, the allowed action and
    /// the cooldown, then fires tens/spin directly or a shock/beep clamped to the pass and global limits.
    /// </summary>
    private void HandleShockPassCommand(string userId, string username, bool passesOn, ShockPassParseOutcome outcome,
        string message, string parseError, ShockPassCommand? command, string nickname)
    {
        // The dev pass is matched first, so it wins over a regular grant for the same user; both
        // need passesOn.
        var grant = (passesOn && DevCommandsEnabled ? ShockPassService.Match(new[] { _devShockPass }, userId, username) : null)
                    ?? (passesOn ? ShockPassService.Match(ShockPassGrants, userId, username) : null);
        bool isDev = ReferenceEquals(grant, _devShockPass);
        // Non-holders are ignored silently, even when their command failed to parse.
        if (grant == null) return;

        if (outcome == ShockPassParseOutcome.Invalid)
        {
            DenyShockPass(grant, username, $"couldn't use \"{message.Trim()}\" — {parseError}");
            return;
        }
        if (command is null) return;

        // The first real id seen latches an unconfirmed grant; "unknown" and blank ids are
        // skipped. Only the dev grant saves settings here.
        if (!grant.IsIdentityConfirmed && !string.IsNullOrWhiteSpace(userId) && userId != "unknown")
        {
            grant.UserId = userId;
            if (isDev)
            {
                DebugLog($"[ShockPass] Dev commands: @{username} latched to TikTok id {userId}");
                SaveSettingsDebounced();
            }
        }
        if (!string.IsNullOrWhiteSpace(nickname) && grant.DisplayName != nickname) grant.DisplayName = nickname;

        if (!grant.IsEnabled)
        {
            DenyShockPass(grant, username, "their pass is paused");
            return;
        }
        if (!grant.Allows(command.Action))
        {
            DenyShockPass(grant, username, $"{command.ActionType.ToLowerInvariant()} isn't allowed on their pass");
            return;
        }

        // The cooldown is keyed by grant id; zero or less turns it off. With a 30s cooldown and
        // 12.4s elapsed, the user sees 18s left.
        int cooldown = ShockPassCooldownSeconds;
        if (cooldown > 0 && _shockPassLastUse.TryGetValue(grant.Id, out var lastUse))
        {
            double since = (DateTime.UtcNow - lastUse).TotalSeconds;
            if (since < cooldown)
            {
                int left = (int)Math.Ceiling(cooldown - since);
                DenyShockPass(grant, username, $"on cooldown ({left}s left of {cooldown}s)");
                return;
            }
        }

        // Tens and spin bypass the intensity and duration limits below.
        if (command.Action is ShockPassActionKind.Tens or ShockPassActionKind.Spin)
        {
            string fired;
            string? error = command.Action == ShockPassActionKind.Tens
                ? FireShockPassTens(grant, username, command, out fired)
                : FireShockPassSpin(grant, username, command, out fired);
            if (error != null)
            {
                DenyShockPass(grant, username, error);
                return;
            }
            // A use is spent only after the action fired without error.
            SpendShockPassUse(grant);
            string devNote = isDev ? " (Dev commands — untick in Settings › Connectivity to turn off)" : string.Empty;
            StatusMessage = $"🎟\uFE0F @{username} → {fired}{devNote}";
            LogShockPass($"@{username} → {fired}{devNote}");
            DebugLog($"[ShockPass] {username} fired {fired}{(isDev ? " [dev]" : "")}");
            return;
        }

        // A missing intensity counts as 0, so a command without one never trips the intensity
        // limit.
        int askedIntensity = command.Intensity.GetValueOrDefault();
        double askedSeconds = command.DurationSeconds ?? ShockPassBeepSeconds;
        // The tighter of the pass limit and the global limit applies: a pass at 60% under a 40%
        // global cap gets 40%.
        int maxIntensity = Math.Min(grant.MaxIntensity, ShockPassMaxIntensity);
        double maxSeconds = Math.Min(grant.MaxDurationSeconds, ShockPassMaxDurationSeconds);
        if (!ShockPassClampInsteadOfReject && (askedIntensity > maxIntensity || askedSeconds > maxSeconds))
        {
            DenyShockPass(grant, username,
                $"asked for {askedIntensity}%/{askedSeconds:0.#}s — over their {maxIntensity}%/{maxSeconds:0.#}s limit");
            return;
        }

        // A null intensity stays null; only a given value is capped.
        var capped = command with
        {
            Intensity = command.Intensity.HasValue ? (int?)Math.Min(askedIntensity, maxIntensity) : null,
            DurationSeconds = Math.Min(askedSeconds, maxSeconds),
        };
        if (!FireShockPass(grant, username, capped, out string firedLabel, out int gotIntensity, out double gotSeconds)) return;
        SpendShockPassUse(grant);

        bool beep = command.Action == ShockPassActionKind.Beep;
        // The 0.001 tolerance keeps float rounding from reporting a cap. Beeps ignore intensity:
        // asking 5s and getting 3s notes the cap.
        string cappedNote = (!beep && askedIntensity > gotIntensity) || askedSeconds > gotSeconds + 0.001
            ? (beep ? $" (asked {askedSeconds:0.#}s — capped)" : $" (asked {askedIntensity}%/{askedSeconds:0.#}s — capped)")
            : string.Empty;
        string dev = isDev ? " (Dev commands — untick in Settings › Connectivity to turn off)" : string.Empty;
        StatusMessage = $"🎟\uFE0F @{username} → {firedLabel}{cappedNote}{dev}";
        LogShockPass($"@{username} → {firedLabel}{cappedNote}{dev}");
        DebugLog($"[ShockPass] {username} fired {firedLabel}{cappedNote}{(isDev ? " [dev]" : "")}");
    }

    // ═══════════════════════════════ SOUND ALERTS ═══════════════════════════════

    /// <summary>Play a sound alert once its file is cached; a missing file just skips it.</summary>
    private void PlaySoundAlert(SoundAlertRule rule)
    {
        EnsureSoundFileAsync(rule).ContinueWith(t =>
        {
            var path = t.Result;
            if (path != null)
                _dispatcher.BeginInvoke(new Action(() => PlayAlertAsync(path, () => VolumeFor(rule), rule.SoundName)));
        });
    }

    /// <summary>
    /// Play a sound alert and wait for it to finish. Skipped when the alerts were reset (generation moved on)
    /// before it got its turn.
    /// </summary>
    private async Task PlaySoundAlertAsync(SoundAlertRule rule, int gen)
    {
        // Checked before the file is fetched, so alerts queued before a reset do no work.
        if (gen != Volatile.Read(ref _soundAlertGeneration)) return;
        var path = await EnsureSoundFileAsync(rule).ConfigureAwait(false);
        if (path == null) return;
        // InvokeAsync yields the play task; the first await gets that task and the second waits
        // for the sound to end.
        await (await _dispatcher.InvokeAsync(() => PlayAlertAsync(path, () => VolumeFor(rule), rule.SoundName)))
            .ConfigureAwait(false);
    }

    /// <summary>How many alert sounds are playing right now.</summary>
    private int PlayingAlertCount() => _alertPlayers.Count;

    /// <summary>
    /// Lifecycle of one alert player: logs when it opens, stops and forgets it when it ends or fails,
    /// and cuts it off when the 2-minute cap fires first.
    /// </summary>
    private void AttachAlertPlayerHandlers(MediaPlayer player, (MediaPlayer, Func<int>, TaskCompletionSource) entry,
        TaskCompletionSource done, string label, Func<int> volume, DispatcherTimer cap)
    {
        // This can run more than once, on end or fail and on the cap, so removal and completion
        // both tolerate repeats.
        void StopNow()
        {
            _alertPlayers.Remove(entry);
            // Stop or close errors are ignored so that done always completes and waiting callers
            // are released.
            try { player.Stop(); player.Close(); } catch { }
            done.TrySetResult();
        }

        player.MediaOpened += (_, _) => DebugLog($"[Sounds] playing {label} at {Math.Clamp(volume(), 0, 100)}%");
        player.MediaEnded += (_, _) => StopNow();
        player.MediaFailed += (_, e) =>
        {
            DebugLog($"[Sounds] could not play {label}: {e.ErrorException?.Message}");
            StopNow();
        };
        cap.Tick += (_, _) =>
        {
            cap.Stop();
            // The cap can fire after the sound already ended; the check avoids a second stop and a
            // false log line.
            if (!done.Task.IsCompleted)
            {
                DebugLog($"[Sounds] {label} cut off after 2 minutes.");
                StopNow();
            }
        };
        // The timer belongs to the dispatcher thread, but this continuation may run on the thread
        // pool, so it stops the timer through the dispatcher.
        done.Task.ContinueWith(_ => _dispatcher.BeginInvoke(new Action(cap.Stop)));
    }

    // ═══════════════════════════════ TIKTOK LOG ═══════════════════════════════

    /// <summary>The TikTok page's log, newest first.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> TikTokLog { get; } = new();

    /// <summary>Add a timestamped line to the top of the TikTok log, keeping it bounded.</summary>
    private void QueueTikTokLog(string line)
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // Newest lines go on top, and trimming from the end keeps the 200 newest.
            TikTokLog.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
            while (TikTokLog.Count > 200) TikTokLog.RemoveAt(TikTokLog.Count - 1);
        }));
    }
}
