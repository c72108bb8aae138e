/*
 * Works out the slices a wheel spin can land on, carries out whichever slice a spin landed on, and
 * writes the wheel's overlay files. ComputeWheelSegments builds the slice list from the current
 * mode, lets the Add… helpers add or strip game-changing slices, and always calls
 * ArrangeWheelSegments last. ExecuteWheelSegmentAsync takes one landed slice and either queues a
 * PiShock action or starts the feature named by its Kind. Two flags are shared across spins so
 * that each "slices removed" or "back on the wheel" note is logged once per change rather than on
 * every spin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Views;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // Executes one wheel spin outcome — shock actions go through the
        // shared EnqueuePiShockActionAsync; rage / jumpscare / timed events
        // start their own features.
        private async Task ExecuteWheelSegmentAsync(WheelSegment seg, string label, string username, string wheelName,
            WheelStyleConfig? style = null, bool chainLimited = false)
        {
            // In a limited chain, chain-wide features are held instead of fired.
            if (chainLimited && seg.Kind is "rage" or "sale" or "spinwheel1" or "spinwheel2" or "openseason" or "fuzzybuzzy" or "spinwheel" or "megaultra" or "triggerhappy" or "doubletrouble" or "shockbox")
            {
                // A held outcome still gets a feed entry with zero intensity and duration, and the
                // method returns before the switch, so nothing fires. Kinds not in this pattern,
                // such as tens, jumpscare, nothing and plain shocks, still run in a limited chain.
                AddTriggerFeedItem(username, $"🎡 {wheelName} — {label}", "Held (chain limit)", 0, 0, false);
                _dispatcher.Invoke(() => WheelStatus = "Held by the chain limit.");
                return;
            }

            // Any Kind not matched by a case falls through to default and is treated as a device
            // action.
            switch (seg.Kind)
            {
                case "spinwheel1":
                case "spinwheel2":
                case "spinwheel":
                {
                    // All three spin-wheel kinds read the target from SpinWheelTarget.
                    // TriggerWheelById returns how many spins it queued, and 0 is reported as "not
                    // queued".
                    int otherId = seg.SpinWheelTarget;
                    string otherName = WheelNameById(otherId);
                    int queued = TriggerWheelById(otherId, username, 1);
                    AddTriggerFeedItem(username, $"🎡 {wheelName} — spins {otherName}", queued > 0 ? "queued" : "not queued", 0, 0, false);
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → spins {otherName}");
                    break;
                }
                case "megaultra":
                    // Both a MegaRule and CanTens are required. If either is missing, the slice
                    // only leaves a "not available" feed entry and WheelStatus is not changed.
                    if (seg.MegaRule is { } megaUltra && CanTens)
                    {
                        TriggerMegaUltraRage(megaUltra, username, 1, chainStart: false, fromWheel: true);
                        _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → MEGA ULTRA Rage");
                    }
                    else
                    {
                        AddTriggerFeedItem(username, $"🎡 {wheelName} — {label}", "not available", 0, 0, false);
                    }
                    break;
                case "tens":
                {
                    // The && short-circuits, so a null TensRule gives fired = false without
                    // calling FireTensRule. The null-forgiving TensRule! in the status text is
                    // reached only when fired is true, which means the rule was non-null.
                    bool fired = seg.TensRule != null && FireTensRule(seg.TensRule, username, $"the {wheelName} wheel", 1);
                    if (!fired)
                    {
                        AddTriggerFeedItem(username, $"🎡 {wheelName} — {label}", "TENS not ready", 0, 0, false);
                    }
                    _dispatcher.Invoke(() => WheelStatus = fired ? $"{wheelName} → {seg.TensRule!.GiftName} TENS" : $"{wheelName} — TENS not ready");
                    break;
                }
                case "doubletrouble":
                    // When StartDoubleTrouble refuses to start, WheelStatus is left unchanged. On
                    // success, the remaining time is cast to int and so truncated: 29.8 seconds
                    // shows as 29s.
                    if (!StartDoubleTrouble(username, wheelName))
                    {
                        break;
                    }
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → ⚡ DOUBLE TROUBLE ({(int)DoubleTroubleRemaining.TotalSeconds}s)");
                    break;
                case "shockbox":
                    StartShockBoxFromWheel(username, wheelName);
                    break;
                case "sale":
                    // Without a style config the SALE slice does nothing at all: there is no feed
                    // entry and no status change.
                    if (style == null)
                    {
                        break; // SALE needs a style config.
                    }
                    StartWheelSale(style, wheelName, username, GameShowLabel(seg));
                    break;
                case "rage":
                    // Only profiles 2 and 3 use their own configs. Any other RageProfile value,
                    // including 1 and 0, runs the base TriggerRageMode.
                    if (seg.RageProfile == 2)
                    {
                        _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → RAGE 2");
                        await TriggerRageProfile(RageMode2Config, 2, username, 1).ConfigureAwait(false);
                        break;
                    }
                    if (seg.RageProfile == 3)
                    {
                        _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → RAGE 3");
                        await TriggerRageProfile(RageMode3Config, 3, username, 1).ConfigureAwait(false);
                        break;
                    }
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → RAGE");
                    await TriggerRageMode(username, 1).ConfigureAwait(false);
                    break;
                case "jumpscare":
                {
                    // Returns null only when no jumpscare mapping is enabled; that case is
                    // reported as "no clip".
                    var jump = ResolveWheelJumpscare(seg);
                    if (jump == null)
                    {
                        _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → Jumpscare (none available)");
                        AddTriggerFeedItem(username, $"🎡 {wheelName} — Jumpscare", "no clip", 0, 0, false);
                        break;
                    }
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → Jumpscare");
                    await EnqueueJumpscare(jump, username, "💀 Jumpscare").ConfigureAwait(false);
                    break;
                }
                case "openseason":
                    // The three timed events are opened without awaiting, so the spin finishes as
                    // soon as the window is started.
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → {OpenSeason.DisplayName}");
                    OpenTimedWindow(OpenSeason, username);
                    break;
                case "fuzzybuzzy":
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → {FuzzyBuzzy.DisplayName}");
                    OpenTimedWindow(FuzzyBuzzy, username);
                    break;
                case "triggerhappy":
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → {TriggerHappy.DisplayName}");
                    OpenTimedWindow(TriggerHappy, username);
                    break;
                case "nothing":
                {
                    // Any non-blank label makes the slice a dare shown with its text and "no
                    // trigger". Only a blank label produces the "No shock" / "Safe" entry.
                    bool isDare = !string.IsNullOrWhiteSpace(seg.Label);
                    AddTriggerFeedItem(username, isDare ? $"🎡 {wheelName} — 📝 {seg.Label}" : $"🎡 {wheelName} — No shock",
                        isDare ? "no trigger" : "Safe", 0, 0, false);
                    _dispatcher.Invoke(() => WheelStatus = isDare ? $"{wheelName} → {seg.Label}" : $"{wheelName} → No shock");
                    break;
                }
                default:
                {
                    // The kinds "vibrate", "beep" and "shock" fix the action name regardless of
                    // ActionType. Any other kind uses ActionType, or "Shock" when that is null.
                    string action = seg.Kind switch { "vibrate" => "Vibrate", "beep" => "Beep", "shock" => "Shock", _ => seg.ActionType ?? "Shock" };
                    // Clamping keeps device values in range: intensity 130 becomes 100, a duration
                    // of 20 becomes 15, and a duration of 0 becomes 0.1.
                    int intensity = Math.Clamp(seg.Intensity, 0, 100);
                    double duration = Math.Clamp(seg.DurationSeconds, 0.1, 15);
                    string target = string.IsNullOrWhiteSpace(seg.TargetDevice) ? "All" : seg.TargetDevice;
                    // The device call is started first so that recording, stats, the TikTok
                    // announcement and the status update happen while it runs. Awaiting it last
                    // lets its failure reach the caller after all of that is done.
                    var task = EnqueuePiShockActionAsync(action, intensity, duration, target);
                    RecordRecentShock(username, $"🎡 {wheelName} — {label}", action, intensity, duration, true);
                    RecordActionStat(action, intensity, duration);
                    AnnounceToTikTok(TikTokAnnounceKind.WheelSpin, username, null, action, intensity, duration, label);
                    _dispatcher.Invoke(() => WheelStatus = $"{wheelName} → {action} {intensity}% {duration:0.0}s");
                    await task.ConfigureAwait(false);
                    break;
                }
            }
        }

        // The chance slices for one spin, derived from the creation mode.
        private List<WheelSegment> ComputeWheelSegments()
        {
            // _wheelMode "escalator" and "custom" have their own branches; any other value builds
            // the wheel from gift mappings.
            var list = new List<WheelSegment>();
            switch (_wheelMode)
            {
                case "escalator":
                    list.Add(new WheelSegment { Kind = "nothing", Label = "No shock" });
                    // Percent runs 5, 10, … 100, which gives 20 shock slices after the one "No
                    // shock" slice, so 21 base slices in all.
                    for (int percent = 5; percent <= 100; percent += 5)
                    {
                        list.Add(new WheelSegment { Kind = "shock", ActionType = "Shock", Intensity = percent, DurationSeconds = WheelShockDurationSeconds, TargetDevice = WheelTargetDevice, Label = $"{percent}%" });
                    }

                    AddWheelRageSlices(list);
                    AddWheelTimedEventSlices(list, WheelIncludeOpenSeason, WheelIncludeFuzzyBuzzy, WheelIncludeTriggerHappy);
                    // Here the jumpscare slice depends only on the include flag and at least one
                    // enabled mapping. It adds one generic slice with no gift id or name, so
                    // ResolveWheelJumpscare picks a random enabled clip.
                    if (WheelIncludeJumpscares && JumpscareMappings.Any(j => j.IsEnabled))
                    {
                        list.Add(new WheelSegment { Kind = "jumpscare", Label = "💀 Jumpscare" });
                    }
                    AddWheelDoubleTroubleSlice(list, WheelIncludeDoubleTrouble);
                    AddWheelShockBoxSlice(list, WheelIncludeShockBox);
                    AddWheelTensSlices(list, WheelIncludeTens);
                    AddWheelMegaUltraSlices(list, WheelIncludeMegaUltra);
                    // Arranging runs after every slice is added, so the game-changing slices added
                    // above are spread around the wheel along with the base ones.
                    ArrangeWheelSegments(list);
                    break;
                case "custom":
                    // The custom slices are added as the same instances held in
                    // WheelCustomSegments. The helpers below may therefore remove some of them
                    // from this spin's list, but they never change the collection itself.
                    foreach (var seg in WheelCustomSegments)
                    {
                        list.Add(seg);
                    }

                    AddWheelRageSlices(list);
                    AddWheelTimedEventSlices(list, WheelIncludeOpenSeason, WheelIncludeFuzzyBuzzy, WheelIncludeTriggerHappy);
                    AddWheelGenericJumpscareSlice(list, WheelIncludeJumpscares);
                    AddWheelDoubleTroubleSlice(list, WheelIncludeDoubleTrouble);
                    AddWheelShockBoxSlice(list, WheelIncludeShockBox);
                    AddWheelTensSlices(list, WheelIncludeTens);
                    AddWheelMegaUltraSlices(list, WheelIncludeMegaUltra);
                    ArrangeWheelSegments(list);
                    break;
                default:
                    // Each enabled gift mapping becomes one action slice. Its Kind comes from
                    // ActionKindOf, a blank ActionType becomes "Shock", and a null target becomes
                    // "All".
                    foreach (var gift in GiftMappings)
                    {
                        if (gift.IsEnabled)
                        {
                            list.Add(new WheelSegment
                            {
                                Kind = ActionKindOf(gift.ActionType),
                                ActionType = string.IsNullOrWhiteSpace(gift.ActionType) ? "Shock" : gift.ActionType,
                                Intensity = gift.Intensity,
                                DurationSeconds = gift.DurationSeconds,
                                TargetDevice = gift.TargetDevice ?? "All",
                                Label = $"{gift.GiftName} {gift.Intensity}%"
                            });
                        }
                    }

                    AddWheelRageSlices(list);
                    AddWheelTimedEventSlices(list, WheelIncludeOpenSeason, WheelIncludeFuzzyBuzzy, WheelIncludeTriggerHappy);
                    // Gift mode adds one jumpscare slice per enabled mapping. Each slice carries
                    // that mapping's gift id and name, so ResolveWheelJumpscare plays that mapping
                    // while it stays enabled.
                    if (WheelIncludeJumpscares)
                    {
                        foreach (var rule in JumpscareMappings)
                        {
                            if (rule.IsEnabled)
                            {
                                list.Add(new WheelSegment
                                {
                                    Kind = "jumpscare",
                                    JumpscareGiftId = rule.GiftId,
                                    JumpscareGiftName = rule.GiftName,
                                    Label = string.IsNullOrWhiteSpace(rule.GiftName) ? "💀 Jumpscare" : $"💀 {rule.GiftName}"
                                });
                            }
                        }
                    }
                    AddWheelDoubleTroubleSlice(list, WheelIncludeDoubleTrouble);
                    AddWheelShockBoxSlice(list, WheelIncludeShockBox);
                    AddWheelTensSlices(list, WheelIncludeTens);
                    AddWheelMegaUltraSlices(list, WheelIncludeMegaUltra);
                    ArrangeWheelSegments(list);
                    break;
            }

            return list;
        }

        private void AddWheelRageSlices(List<WheelSegment> list) // all the rage profiles that are both enabled and configured for the wheel — work in every mode
        {
            // Nothing is added unless rage is ticked for the wheel. Each of the three profiles
            // then needs both its enabled setting and its Can flag, giving zero to three slices.
            if (!WheelIncludeRage)
            {
                return;
            }

            if (RageModeEnabled && CanRageMode)
            {
                list.Add(new WheelSegment { Kind = "rage", RageProfile = 1, Label = "RAGE" });
            }

            if (RageMode2Config.Enabled && CanRageMode2)
            {
                list.Add(new WheelSegment { Kind = "rage", RageProfile = 2, Label = "RAGE 2" });
            }

            if (RageMode3Config.Enabled && CanRageMode3)
            {
                list.Add(new WheelSegment { Kind = "rage", RageProfile = 3, Label = "RAGE 3" });
            }
        }

        private void AddWheelGenericJumpscareSlice(List<WheelSegment> list, bool include) // the “pop a random clip” slice
        {
            // The slice carries no gift id or name, so landing on it picks a random enabled
            // mapping in ResolveWheelJumpscare.
            if (!include || !CanJumpscares)
            {
                return;
            }

            if (!JumpscareMappings.Any(j => j.IsEnabled))
            {
                return;
            }

            list.Add(new WheelSegment { Kind = "jumpscare", Label = "💀 Jumpscare" });
        }

        // Open Season / Fuzzy Buzzy / Trigger Happy: while a game event is running, their slices leave the wheel;
        // once none is running, the ticked ones come back on the next spin.
        private void AddWheelTimedEventSlices(List<WheelSegment> list, bool includeOpenSeason, bool includeFuzzyBuzzy, bool includeTriggerHappy)
        {
            // A running Shock Box also counts as a game event here, so it pulls the three timed
            // slices as well.
            var whileRunning = WheelGameInEffect();
            if (whileRunning != null)
            {
                // RemoveAll strips timed slices already in the list, such as those from the custom
                // mode. The note is logged if any of them was ticked or any was removed.
                int removed = list.RemoveAll(s => s.Kind is "openseason" or "fuzzybuzzy" or "triggerhappy");
                if (includeOpenSeason || includeFuzzyBuzzy || includeTriggerHappy || removed > 0)
                {
                    NoteTimedEventSlicesHeld(whileRunning);
                }
                return;
            }

            // Called only when no game is in effect, so it can log the "back on the wheel" note.
            ResetTimedEventSliceHold();
            if (includeOpenSeason && OpenSeason.Enabled && CanOpenSeason)
            {
                list.Add(new WheelSegment { Kind = "openseason", Label = OpenSeason.DisplayName });
            }
            if (includeFuzzyBuzzy && FuzzyBuzzy.Enabled && CanFuzzyBuzzy)
            {
                list.Add(new WheelSegment { Kind = "fuzzybuzzy", Label = FuzzyBuzzy.DisplayName });
            }
            if (includeTriggerHappy && TriggerHappy.Enabled && CanTriggerHappy)
            {
                list.Add(new WheelSegment { Kind = "triggerhappy", Label = TriggerHappy.DisplayName });
            }
        }

        /// <summary>The game event running right now, or null when none is.</summary>
        private string? WheelGameInEffect() => IsOpenSeasonInEffect ? OpenSeason.DisplayName
            : IsFuzzyBuzzyInEffect ? FuzzyBuzzy.DisplayName
            : IsTriggerHappyInEffect ? TriggerHappy.DisplayName
            : IsShockBoxInEffect ? "Shock Box" : null;

        // Whether the "slices removed" notes have been logged, so each is logged once per hold.
        private bool _timedEventSlicesHeldLogged;
        private bool _doubleTroubleSliceHeldLogged;

        /// <summary>
        /// The flag is shared by the timed-event and Shock Box paths. When both call this in the
        /// same spin, only the first call logs.
        /// </summary>
        private void NoteTimedEventSlicesHeld(string whileRunning)
        {
            if (_timedEventSlicesHeldLogged)
            {
                return;
            }

            _timedEventSlicesHeldLogged = true;
            DebugLog($"[Wheel] {TimedSliceNames} slices removed from the wheel until {whileRunning} " +
                     "has finished and its backlog clears.");
        }

        /// <summary>
        /// Does nothing unless a "removed" note was logged, so the "back" note only ever follows a
        /// "removed" note.
        /// </summary>
        private void ResetTimedEventSliceHold()
        {
            if (!_timedEventSlicesHeldLogged)
            {
                return;
            }

            // Only back to "idle" once nothing is running either — one can end while another one has already started.
            if (WheelGameInEffect() != null)
            {
                return;
            }

            // Clearing the flag allows the next hold to log its own "removed" note.
            _timedEventSlicesHeldLogged = false;
            DebugLog("[Wheel] " + TimedSliceNames + " slices are back on the wheel.");
        }

        // Shock Box: its wheel slice when ticked and usable; otherwise every Shock Box slice leaves the wheel.
        private void AddWheelShockBoxSlice(List<WheelSegment> list, bool include)
        {
            // When Shock Box cannot run or is disabled, every shockbox slice is removed, custom
            // ones included, whatever the include flag says.
            if (!CanShockBox || !ShockBox.Enabled)
            {
                list.RemoveAll(s => s.Kind == "shockbox");
                return;
            }

            var whileRunning = WheelGameInEffect();
            if (whileRunning != null)
            {
                // Shock Box slices leave while any game event is running, the Shock Box included.
                // That shares the timed-event note and its flag.
                if (list.RemoveAll(s => s.Kind == "shockbox") > 0 || include)
                {
                    NoteTimedEventSlicesHeld(whileRunning);
                }
                return;
            }

            // Idle: add the slice when ticked and not already present.
            if (include && !list.Exists(s => s.Kind == "shockbox"))
            {
                // The Exists check stops a second slice when a custom segment already supplies
                // one.
                list.Add(new WheelSegment { Kind = "shockbox", Label = "Shock Box" });
            }
        }

        // Double Trouble: one wheel row, present only while Double Trouble can run; while it is running the slice
        // leaves the wheel and comes back on the next spin after it ends.
        private void AddWheelDoubleTroubleSlice(List<WheelSegment> list, bool include)
        {
            // If Double Trouble cannot run, every doubletrouble slice goes, including custom ones.
            if (!CanDoubleTrouble)
            {
                list.RemoveAll(s => s.Kind == "doubletrouble");
                return;
            }

            // While Double Trouble is running, its slice is pulled for this spin and the "removed"
            // note is logged once.
            if (IsDoubleTroubleOn)
            {
                // Hold it until the running one ends; the notice goes out once per hold.
                if (list.RemoveAll(s => s.Kind == "doubletrouble") > 0 || include)
                {
                    NoteDoubleTroubleSliceHeld(true);
                }
                return;
            }

            // Calling with false logs "back on the wheel" only when the last note was "removed";
            // otherwise it returns at once.
            NoteDoubleTroubleSliceHeld(false);
            if (include && !list.Exists(s => s.Kind == "doubletrouble"))
            {
                list.Add(new WheelSegment { Kind = "doubletrouble", Label = "Double Trouble" });
            }
        }

        /// <summary>Logs the Double Trouble slice being pulled when Double Trouble is up and restored when it ends — same shape as the Open Season / Fuzzy Buzzy notes.</summary>
        private void NoteDoubleTroubleSliceHeld(bool held)
        {
            // Logs only when the state changes. Two held spins in a row produce one note, and the
            // first spin after the hold produces the single "back" note.
            if (held == _doubleTroubleSliceHeldLogged)
            {
                return;
            }

            _doubleTroubleSliceHeldLogged = held;
            DebugLog(held
                ? "[Wheel] Double Trouble slice removed from the wheel while Double Trouble is running."
                : "[Wheel] Double Trouble slice is back on the wheel.");
        }

        // TENS combos: one slice per enabled TENS combo that names a gift.
        private void AddWheelTensSlices(List<WheelSegment> list, bool include)
        {
            // TENS slices need the include flag, CanTens and TensEnabled all set.
            if (!include || !CanTens || !TensEnabled)
            {
                return;
            }

            // The rules are copied on the dispatcher thread because TensMappings is an
            // ObservableCollection tied to the UI thread. CheckAccess avoids an Invoke when the
            // code already runs there.
            List<TensMappingRule> rules = _dispatcher.CheckAccess()
                ? TensMappings.ToList()
                : _dispatcher.Invoke(() => TensMappings.ToList());
            foreach (var t in rules)
            {
                // A rule needs either a positive GiftId or a non-blank GiftName to get a slice.
                if (!t.IsEnabled || (t.GiftId <= 0 && string.IsNullOrWhiteSpace(t.GiftName))) // combos without a concrete gift get no wheel slice
                {
                    continue;
                }

                list.Add(new WheelSegment
                {
                    Kind = "tens",
                    Label = $"{t.GiftName} TENS",
                    TensRule = t
                });
            }
        }

        // Game-changing segments and the shocks are each shuffled on their
        // own, then the game-changing ones are spread evenly around the wheel
        // and the shocks fill the gaps.
        private static bool IsSpecialSegment(WheelSegment s) => s.Kind is "rage" or "openseason" or "fuzzybuzzy" or "triggerhappy" or "doubletrouble" or "megaultra" or "shockbox";

        /// <summary>
        /// Only the kinds in IsSpecialSegment are spread out. Tens, jumpscare, nothing and
        /// spin-wheel slices are grouped with the shocks as filler.
        /// </summary>
        private static void ArrangeWheelSegments(List<WheelSegment> list)
        {
            var special = list.Where(IsSpecialSegment).ToList();
            var shocks = list.Where(s => !IsSpecialSegment(s)).ToList();
            void Shuffle(List<WheelSegment> listToShuffle)
            {
                // This is a Fisher–Yates shuffle: each position i swaps with a random index from 0
                // to i inclusive.
                for (int i = listToShuffle.Count - 1; i > 0; i--)
                {
                    int j = Random.Shared.Next(i + 1);
                    (listToShuffle[i], listToShuffle[j]) = (listToShuffle[j], listToShuffle[i]);
                }
            }
            Shuffle(special);
            Shuffle(shocks);

            // The total is read before Clear so that the result array has room for every slice.
            int total = list.Count;
            list.Clear();
            // With only one group present there is nothing to spread, so the shuffled groups are
            // simply joined.
            if (special.Count == 0 || shocks.Count == 0)
            {
                list.AddRange(special);
                list.AddRange(shocks);
                return;
            }

            // Specials go at evenly spaced slots from a random start; the shocks fill the remaining slots in order.
            var result = new WheelSegment[total];
            // For example, total 10 with 2 specials gives spacing 5. An offset of 3.2 puts the
            // specials at slots 3 and 8.
            double specialSpacing = (double)total / special.Count;
            double offset = Random.Shared.NextDouble() * specialSpacing; // randomizes which slot a special lands on
            for (int i = 0; i < special.Count; i++)
            {
                // Spacing is at least 1 and each step adds one spacing, so every special lands on
                // its own slot. The largest index is below total, so the modulo never wraps, and
                // exactly shocks.Count slots stay empty.
                result[((int)(offset + i * specialSpacing)) % total] = special[i];
            }
            int shockIndex = 0;
            for (int slot = 0; slot < total; slot++)
            {
                if (result[slot] == null)
                {
                    // The filler slices keep their shuffled order, and the empty slots match the
                    // shock count exactly, so shockIndex never runs past the end.
                    result[slot] = shocks[shockIndex++];
                }
            }
            foreach (var s in result)
            {
                list.Add(s);
            }
        }

        /// <summary>
        /// The match ignores case, and null, blank or unknown action types all map to "shock".
        /// </summary>
        private static string ActionKindOf(string? actionType)
            => (actionType ?? "Shock").ToLowerInvariant() switch { "vibrate" => "vibrate", "beep" => "beep", _ => "shock" };

        /// <summary>
        /// A slice that names a gift plays that mapping only while it is still enabled. Otherwise
        /// it falls back to a random enabled mapping, and it returns null when none is enabled.
        /// </summary>
        private JumpscareMappingRule? ResolveWheelJumpscare(WheelSegment seg)
        {
            if (seg.JumpscareGiftId > 0 || !string.IsNullOrWhiteSpace(seg.JumpscareGiftName))
            {
                var rule = FindJumpscareMapping(seg.JumpscareGiftId, seg.JumpscareGiftName);
                if (rule != null && rule.IsEnabled)
                {
                    return rule;
                }
            }
            var enabled = JumpscareMappings.Where(j => j.IsEnabled).ToList();
            return enabled.Count == 0 ? null : enabled[Random.Shared.Next(enabled.Count)];
        }

        /// <summary>
        /// This file updates the status through _dispatcher.Invoke, so the setter runs on the UI
        /// thread.
        /// </summary>
        private string _wheelStatus = string.Empty;

        /// <summary>What the last wheel outcome did, for the wheel page.</summary>
        public string WheelStatus
        {
            get => _wheelStatus;
            private set => SetField(ref _wheelStatus, value);
        }

        /// <summary>Wheel 1's own slices in the "custom" mode.</summary>
        public ObservableCollection<WheelSegment> WheelCustomSegments { get; } = new();

        private void AddWheelSegment(string kind)
        {
            // Adding a slice takes the wheel's current default duration and target and switches
            // the wheel into custom mode.
            WheelCustomSegments.Add(BuildWheelSegment(kind, WheelShockDurationSeconds, WheelTargetDevice));
            WheelModeCustom = true;
        }

        // The one place wheel-segment defaults live.
        private WheelSegment BuildWheelSegment(string kind, double defaultDuration, string defaultTarget)
        {
            // A blank kind becomes "shock". An unknown kind keeps its own string but gets Shock
            // defaults, and ExecuteWheelSegmentAsync then runs it through its default branch using
            // ActionType.
            string normalized = string.IsNullOrWhiteSpace(kind) ? "shock" : kind;
            // The target defaults to "All" for every kind, even kinds that never use a device.
            var seg = new WheelSegment { Kind = normalized, TargetDevice = string.IsNullOrWhiteSpace(defaultTarget) ? "All" : defaultTarget };
            switch (normalized)
            {
                case "rage":
                    seg.Label = "RAGE";
                    break;
                case "jumpscare":
                    seg.Label = "Jumpscare";
                    break;
                case "nothing":
                    seg.Label = "No shock";
                    break;
                case "openseason":
                    seg.Label = OpenSeason.DisplayName;
                    break;
                case "fuzzybuzzy":
                    seg.Label = FuzzyBuzzy.DisplayName;
                    break;
                case "triggerhappy":
                    seg.Label = TriggerHappy.DisplayName;
                    break;
                case "doubletrouble":
                    seg.Label = "Double Trouble";
                    break;
                case "shockbox":
                    seg.Label = "Shock Box";
                    break;
                case "vibrate":
                    seg.ActionType = "Vibrate";
                    seg.Intensity = 50;
                    seg.DurationSeconds = defaultDuration;
                    break;
                case "beep":
                    seg.ActionType = "Beep";
                    // Beep sets no intensity, so it keeps whatever default WheelSegment gives, and
                    // it always lasts 0.5 seconds.
                    seg.DurationSeconds = 0.5;
                    break;
                default:
                    seg.ActionType = "Shock";
                    seg.Intensity = 50;
                    seg.DurationSeconds = defaultDuration;
                    break;
            }
            return seg;
        }

        private void RemoveWheelSegment(WheelSegment? seg)
        {
            // A null selection is ignored, and removing a slice does not change the wheel mode.
            if (seg != null)
            {
                WheelCustomSegments.Remove(seg);
            }
        }

        private void WriteWheelHtml()
        {
            // Write failures are logged and swallowed, so a missing overlay folder or a locked
            // file never stops the caller.
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "wheel.html"), BuildWheelHtml());
            }
            catch (Exception ex)
            {
                DebugLog($"[Wheel] overlay html write failed: {ex.Message}");
            }
        }

        // Writes a starting state file for every wheel that has none yet, then the wheel index.
        private void SeedWheelStateIfMissing()
        {
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // The main wheel always uses wheel-state.json. Extra wheels take their file names
                // from _extraWheelSnapshot.
                var wheels = new (string File, string Name)[] { ("wheel-state.json", WheelDisplayName) }
                    .Concat(_extraWheelSnapshot.Select(w => (w.StateFileName, w.Name)));
                foreach (var (file, name) in wheels)
                {
                    string statePath = Path.Combine(folder, file);
                    // Existing state files are left as they are, so only a wheel's first run
                    // writes a seed.
                    if (File.Exists(statePath))
                    {
                        continue;
                    }

                    // The seed starts at version 0 with no segments, an empty message and
                    // feedSequence 0, and it carries the current template version and the wheel's
                    // name.
                    var seed = new
                    {
                        version = 0,
                        baseVersion = WheelTemplateVersion,
                        outcome = 0,
                        message = string.Empty,
                        segments = Array.Empty<object>(),
                        wheelName = name,
                        feedSequence = 0L,
                        carousel = string.Empty
                    };
                    // The JSON goes through WriteOverlayStateAtomic rather than a plain write.
                    WriteOverlayStateAtomic(statePath, JsonSerializer.Serialize(seed));
                }
            }
            catch (Exception ex)
            {
                DebugLog($"[Wheel] seed state failed: {ex.Message}");
            }

            // The index is written outside the try, so it is still written after seeding fails.
            WriteWheelIndex();
        }

        private void WriteTikFinityCarouselHtml()
        {
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                var asm = Assembly.GetExecutingAssembly();
                // The resource is found by a case-insensitive file-name suffix, and the first
                // match in manifest order is used.
                string? resourceName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("tikfinity-carousel.html", StringComparison.OrdinalIgnoreCase));
                if (resourceName == null)
                {
                    DebugLog("[TikFinity] embedded carousel html not found");
                    return;
                }
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    // A null resource stream returns quietly without a log entry, unlike the
                    // not-found case above.
                    if (stream == null) return;
                    using (var reader = new StreamReader(stream))
                        File.WriteAllText(Path.Combine(folder, "tikfinity-carousel.html"), reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                DebugLog($"[TikFinity] carousel html write failed: {ex.Message}");
            }
        }
    }
}
