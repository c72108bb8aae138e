/*
 * Posts wheel-landing status text, picks a random gift for a twist, paces the word-hunt and
 * emoji-hunt games with delayed callbacks, writes the word-hunt overlay files and drives the
 * jumpscare window. Work that is slow or waits runs through Task.Run, then returns to the UI
 * thread through _dispatcher before it touches bound properties or the window. Delayed callbacks
 * read the game flags again when they fire, so a game that was stopped during the wait is not
 * moved on. The jumpscare window is created in three places with the same event wiring, and its
 * Closed handler clears the field so the next use builds a new window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Views;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void ShowWheelTimerLanding(string wheelName, string username)
    {
        _dispatcher.Invoke(() => StatusMessage =
            $"🎡 {wheelName} — {username} landed on ⏱ {TriggerHappy.DisplayName}!");
    }

    private void ShowWheelSpinWon(string wheelName, string username, string otherName, int queued)
    {
        // A queued count of zero or below picks the failure wording.
        _dispatcher.Invoke(() => StatusMessage = queued > 0
            ? $"🎡 {wheelName} — {username} won a spin of {otherName}!"
            : $"🎡 {wheelName} — {username} won a spin of {otherName}, but it couldn't be queued (switched off or full).");
    }

    private void ShowWheelTensLanding(string wheelName, string username, string label, bool fired)
    {
        _dispatcher.Invoke(() => StatusMessage = fired
            ? $"🎡 {wheelName} — {username} landed on ⚡ {label}!"
            : $"🎡 {wheelName} — {username} landed on ⚡ {label}, but the TENS isn't armed and connected (see the log).");
    }

    private void ShowWheelPlainLanding(string wheelName, string username, string segmentLabel, bool isDare)
    {
        _dispatcher.Invoke(() => StatusMessage = isDare
            ? $"🎡 {wheelName} — {username} landed on 📝 {segmentLabel}"
            : $"🎡 {wheelName} — {username} got lucky: no shock.");
    }

    private void ShowWheelActionLanding(string wheelName, string username, string action, int intensity, double duration)
    {
        _dispatcher.Invoke(() => StatusMessage =
            $"🎡 {wheelName} — {username} landed on {action} {intensity}% / {duration:0.#}s.");
    }

    private void PickTwistGift(Dictionary<string, object> result, string key, int maxCoins, int minCoins = 1)
    {
        // Lower bound example: minCoins 5 and maxCoins 3 give lo 3, and maxCoins 0 gives lo 1, so
        // with an upper bound of Math.Max(1, maxCoins) the range is never empty by construction.
        int lo = Math.Max(1, Math.Min(minCoins, maxCoins));
        var candidates = GiftCatalogItems
            .Where(g => g.GiftId > 0 && g.DiamondCost >= lo && !(g.DiamondCost > Math.Max(1, maxCoins)))
            .Where(g => !IsGiftAlreadyATrigger(g))
            .ToList();
        // With no candidates the key is left absent from result rather than set to null.
        if (candidates.Count == 0) return;

        // Next(Count) yields an index from 0 to Count-1, so every candidate is equally likely.
        var pick = candidates[_twistRandom.Next(candidates.Count)];
        result[key] = new Dictionary<string, object>
        {
            ["id"] = pick.GiftId,
            ["name"] = pick.Name,
            ["coins"] = pick.DiamondCost,
            ["image"] = CdnImageFor(pick.Name, pick.GiftId)
        };
    }

    private void ScheduleNextWord(int delayMs)
    {
        // Runs without being awaited, and an exception from the delay is swallowed so the callback
        // is still queued.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
            }
            catch
            {
            }
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // The running flag is read on the UI thread when the timer ends, so stopping the
                // game during the delay cancels the next word.
                if (_wordGameRunning) StartNextWord();
            }));
        });
    }

    private void FireWordHuntAction(string action, int intensity, double duration, string target, int delayMs)
    {
        // The shock is started without waiting for it, so the game timer below starts at once.
        _ = Task.Run(() => ExecutePiShockActionAsync(action, intensity, duration, target, false));

        // A won game is stopped after a fixed six seconds, and otherwise the next word follows
        // after delayMs.
        if (_wgGameWon)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(6000).ConfigureAwait(false);
                }
                catch
                {
                }
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is read again when the callback runs, so if it was cleared during
                    // the six seconds the game is not stopped here.
                    if (_wgGameWon) StopWordGame();
                }));
            });
        }
        else
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
                catch
                {
                }
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_wordGameRunning) StartNextWord();
                }));
            });
        }
    }

    private void WriteWordHuntOverlay(object state)
    {
        // File writes happen off the UI thread, and failures only reach the debug log.
        _ = Task.Run(() =>
        {
            try
            {
                string folder = GetOverlayFolder();
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "wordhunt.html"), BuildWordGameHtml());
                File.WriteAllText(Path.Combine(folder, "wordhunt-state.json"), JsonSerializer.Serialize(state));
            }
            catch (Exception ex)
            {
                DebugLog("[WordHunt] overlay write failed: " + ex.Message);
            }
        });
    }

    private void ApplyJumpscareClips(IReadOnlyList<JumpscareClip> clips)
    {
        // The bound collection is rebuilt on the UI thread because its changes raise notifications
        // to the view.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            JumpscareClips.Clear();
            // The random entry is only offered when there is at least one real clip, and it is
            // always placed first.
            if (clips.Count > 0)
            {
                JumpscareClips.Add(new JumpscareClip
                {
                    IsRandom = true,
                    FileName = "__random__",
                    DisplayName = "🎲 Random (any clip)"
                });
            }
            foreach (var clip in clips)
            {
                JumpscareClips.Add(clip);
            }
            JumpscareStatus = clips.Count == 0
                ? "No clips found. Bundled clips missing? Drop .mp4/.webm files into the folder, then Refresh."
                : $"{clips.Count} clip(s) available (bundled + your folder).";
            // Warm-up follows the rebuild so it sees the new list.
            WarmUpJumpscares();
        }));
    }

    private void PreDecryptJumpscarePack(EncryptedPackJumpscareSource pack)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // Clips belong to the pack when their source name matches case-insensitively, and
                // the random entry is skipped.
                var packClips = _jumpscareService.Clips
                    .Where(c => !c.IsRandom && string.Equals(c.SourceName, pack.Name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var paths = new List<string>();
                foreach (var clip in packClips)
                {
                    string? path = _jumpscareService.ResolvePlayablePath(clip);
                    // Clips whose path does not resolve or whose file is absent are dropped rather
                    // than failing the warm-up.
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        paths.Add(path);
                    }
                }
                if (paths.Count == 0) return;

                // Only the first path's folder is taken, and every file name is passed with that
                // one folder.
                string folder = Path.GetDirectoryName(paths[0]) ?? string.Empty;
                List<string> files = paths
                    .Select(p => Path.GetFileName(p))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();
                if (string.IsNullOrEmpty(folder) || files.Count == 0) return;

                _dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // These settings are checked when the callback runs, not when the work
                        // began, so a switch-off or shutdown in between skips the warm-up.
                        if (_isShuttingDown || !JumpscareEnabled || !CanJumpscares) return;
                        if (_jumpscareWindow is null)
                        {
                            _jumpscareWindow = new JumpscareWindow(GetJumpscareWebViewFolder());
                            _jumpscareWindow.PlaybackFinished += OnJumpscareFinished;
                            _jumpscareWindow.WebViewFailed += OnJumpscareWebViewFailed;
                            // Clearing the field on close makes the next caller build a fresh
                            // window.
                            _jumpscareWindow.Closed += (_, _) => _jumpscareWindow = null;
                        }
                        _jumpscareWindow.WarmUp(folder, files);
                    }
                    catch (Exception ex)
                    {
                        DebugLog("[Jumpscare] warm-up failed: " + ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                DebugLog("[Jumpscare] pre-decrypt failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// The one shared jumpscare window, null until first use and again after it closes.
    /// </summary>
    private JumpscareWindow? _jumpscareWindow;

    /// <summary>The jumpscare window the pack plays on, made on first use and again after it was closed.</summary>
    private JumpscareWindow JumpscareHost()
    {
        if (_jumpscareWindow is null)
        {
            _jumpscareWindow = new JumpscareWindow(GetJumpscareWebViewFolder());
            _jumpscareWindow.PlaybackFinished += OnJumpscareFinished;
            _jumpscareWindow.WebViewFailed += OnJumpscareWebViewFailed;
            _jumpscareWindow.Closed += (_, _) => _jumpscareWindow = null;
        }
        return _jumpscareWindow;
    }

    private Task PlayJumpscareInWindowAsync(string path, int volume)
    {
        // The returned task completes through _jumpscarePlayTcs, which this call overwrites, and
        // on a failed start it is completed here so an awaiting caller does not hang.
        var tcs = new TaskCompletionSource();
        _dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_jumpscareWindow is null)
                {
                    _jumpscareWindow = new JumpscareWindow(GetJumpscareWebViewFolder());
                    _jumpscareWindow.PlaybackFinished += OnJumpscareFinished;
                    _jumpscareWindow.WebViewFailed += OnJumpscareWebViewFailed;
                    _jumpscareWindow.Closed += (_, _) => _jumpscareWindow = null;
                }
                _jumpscarePlayTcs = tcs;
                // The cap on playback length is clamped, so JumpscareMaxSeconds 0 becomes 1 and
                // 300 becomes 120.
                _jumpscareWindow.Play(path, volume, Math.Clamp(JumpscareMaxSeconds, 1, 120));
            }
            catch (Exception ex)
            {
                DebugLog("[Jumpscare] Failed to play: " + ex.Message);
                _jumpscarePlayTcs = null;
                tcs.TrySetResult();
            }
        }));
        return tcs.Task;
    }

    private static string ReadJsonString(JsonElement data, string name)
    {
        // A missing property, a value that is not a string, and a JSON null all give an empty
        // string.
        if (!data.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    private static int ReadJsonInt(JsonElement data, string name, int fallback)
    {
        // A missing property, or a number that does not fit an int such as 2.5 or 3000000000,
        // returns the fallback.
        if (!data.TryGetProperty(name, out var value) || !value.TryGetInt32(out int result))
        {
            return fallback;
        }
        return result;
    }

    private void FireOnAllShockers(string action, int finalIntensity, double finalDuration)
    {
        // Sent to the "All" target without waiting for the result.
        _ = Task.Run(() => ExecutePiShockActionAsync(action, finalIntensity, finalDuration, "All", true));
    }

    private void FinishEmojiHuntRun(string action, int intensity, double duration, string target, string username, int finalPct)
    {
        // The shock goes out at once, while the results screen waits 4.5 seconds and the stop
        // waits 6 seconds after that.
        _ = Task.Run(() => ExecutePiShockActionAsync(action, intensity, duration, target, false));

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(4500).ConfigureAwait(false);
            }
            catch
            {
            }
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A run stopped during the wait gets no results screen, but the second wait still
                // takes place.
                if (!_ehRunning) return;
                _ehGameWon = true;
                // Example: EmojiHuntMaxIntensity 80 and finalPct 85 give the maxed-out text, and a
                // setting of 0 is clamped to 1.
                bool maxedOut = finalPct >= Math.Clamp(EmojiHuntMaxIntensity, 1, 100);
                EmojiHuntStatus = maxedOut
                    ? $"🏆 MAXED OUT — chat took you to {finalPct}% over {_ehSolvedTotal} puzzles! Press Start for a new run."
                    : $"🏁 RUN COMPLETE — chat's score: {finalPct}% over {_ehSolvedTotal} puzzles. Press Start for a new run.";
                StatusMessage = "🧩 " + EmojiHuntStatus;
                WriteEmojiHuntState(true, username, finalPct);
            }));

            try
            {
                await Task.Delay(6000).ConfigureAwait(false);
            }
            catch
            {
            }
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Both flags are checked so a run already stopped, or reset in between, is not
                // stopped again.
                if (_ehGameWon && _ehRunning) StopEmojiHunt();
            }));
        });
    }
}
