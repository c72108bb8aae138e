using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.BattleTwists;
using FenroDex.Services.Fishing;

namespace FenroDex.ViewModels;

// Go Fishing: a battle opens your lake until the battle ends. The biggest single fish wins, and the loser's app
// takes the winning fish and pays its prize.
//
// Wire: each app sends its best record to the partner:
//   what | best key | best kg | best viewer | best name | casts | total kg
//   (followed by the best fish's own prize fields when there is one)
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // Go Fishing race state: our lake's best fish and the partner's, the casts and totals on each side.
    private bool _goFishing;
    private bool _goFishingSim;
    private bool _goFishingClosed;
    private bool _goFishingTheirFinal;
    private string _goFishingBattleId = string.Empty;
    private string _goFishingPartner = string.Empty;
    private string _goFishingResult = string.Empty;
    private long _goFishingGameId = -1L;
    private long _goFishingEndsWall;
    private GoFishingBest? _goFishingMine;
    private GoFishingBest? _goFishingTheirs;
    private int _goFishingMyCount;
    private int _goFishingTheirCount;
    private double _goFishingMyTotal;
    private double _goFishingTheirTotal;
    private CancellationTokenSource? _goFishingSimCts;

    // Hangman set-up (backed by SettingsModel's Hangman* values).
    private string _hangmanStatus = string.Empty;
    private bool _hangmanEnabled;
    private string _hangmanCommand = "hangman";
    private string _hangmanCategories = string.Empty;
    private string _hangmanDifficulty = "mixed";
    private int _hangmanMaxWrong = 6;
    private string _hangmanActionType = "Shock";
    private string _hangmanTargetDevice = "All";
    private double _hangmanDurationSeconds = 1.5;
    private string _hangmanIntensityMode = "escalate";
    private int _hangmanFlatIntensity = 25;
    private int _hangmanStartIntensity = 2;
    private int _hangmanStepIntensity = 2;
    private int _hangmanMaxIntensity = 100;
    private int _hangmanGiveUpPenalty = 6;
    private bool _hangmanTieToDifficulty;
    private int _hangmanRoundCooldownSeconds = 5;
    private int _hangmanMaxShocksPerHour;
    private bool _hangmanShocksEnabled = true;
    private bool _hangmanShowGuesserNames = true;

    // Build the transport prize from a fish's tuning, resolving a tens fish through its mapping rule.
    private GoFishingPrize GoFishingPrizeOf(FishPrize p, int intensity, double seconds, int spins)
        => new(p.Kind, intensity, seconds, spins, p.WheelId, p.RageProfile,
               p.Kind == "tens" ? (ResolveFishingTens(p)?.TargetIntensity ?? p.TensAutoLevel ?? 0) : 0);

    // ---- Battle Twist: Go Fishing — battle start opens your lake until the battle ends; biggest fish wins, the loser
    //      takes the winning fish. ----

    private void StartGoFishing(bool sim)
    {
        // Resetting first cancels any simulated opponent left from an earlier race and clears both
        // records.
        ResetGoFishing();
        _goFishing = true;
        _goFishingSim = sim;
        _goFishingBattleId = _twistBattleId;
        _goFishingPartner = BattleIsLinked ? _linkState.Partner : sim ? "partner" : string.Empty;
        // The race window is the twist's end time when that is still ahead, otherwise five minutes
        // from now, and never less than 30 s. A twist ending in 10 s gives a 30 s window.
        var ends = _twistEndsUtc > DateTime.UtcNow ? _twistEndsUtc : DateTime.UtcNow.AddMinutes(5);
        if (ends < DateTime.UtcNow.AddSeconds(30)) ends = DateTime.UtcNow.AddSeconds(30);
        _goFishingEndsWall = new DateTimeOffset(ends).ToUnixTimeMilliseconds();

        // Your own lake: keep it open if it's still running; otherwise cast now for the race window — but only when Live Bait is ON.
        if (_fishing is null || !CanFishing || !Fishing.Enabled)
        {
            BattleLogLine("Go Fishing rolled, but Live Bait is switched off here — your lake stays closed (switch it on on the Live Bait page).");
            return;
        }
        else
        {
            // The window is rounded up to whole seconds, so 89.2 s casts for 90 s.
            var casting = (int)Math.Ceiling((ends - DateTime.UtcNow).TotalSeconds);
            var dry = TwistSimDry || Fishing.DryRun;
            if (_fishing.IsRunning)
            {
                // The deadline is on the TickCount64 millisecond clock. Multiplying by 1000L keeps
                // the product in long.
                _fishing.ExtendCasting(Environment.TickCount64 + casting * 1000L);
                // The running game's id is adopted so its catches count toward the race.
                _goFishingGameId = _fishing.GameId;
                BattleLogLine($"Go Fishing: your lake was already open — casting now stays open until the battle ends ({casting} s).");
            }
            else
            {
                // "Disable triggers" only blocks a live start; a dry run still opens the lake.
                if (!dry && DisablePiShockTriggers)
                {
                    BattleLogLine("Go Fishing: \"Disable triggers\" is on, so your lake stays closed.");
                    return;
                }
                UpdateOverlayServer();
                WriteFishingHtml();
                var (started, err) = _fishing.Start("Battle Twist — Go Fishing", dry, casting);
                // On failure the id stays -1, which no catch's GameId matches.
                _goFishingGameId = started ? _fishing.GameId : -1L;
                BattleLogLine(started ? $"Go Fishing: your lake is open for the battle ({casting} s){(dry ? " — dry run" : "")}."
                                      : "Go Fishing: the lake didn't open: " + err);
            }
            _fishingDirty = true;
        }

        // The simulated opponent only starts when the lake step did not return early.
        if (sim) StartGoFishingSimOpponent();
    }

    // Clear all Go Fishing battle state.
    private void ResetGoFishing()
    {
        _goFishing = false;
        _goFishingClosed = false;
        _goFishingSim = false;
        _goFishingGameId = -1L;
        _goFishingMine = _goFishingTheirs = null;
        _goFishingMyCount = _goFishingTheirCount = 0;
        _goFishingMyTotal = _goFishingTheirTotal = 0;
        _goFishingResult = string.Empty;
        _goFishingTheirFinal = false;
        _goFishingPartner = string.Empty;
        // Any exception from Cancel is swallowed so the reset always completes.
        try { _goFishingSimCts?.Cancel(); } catch { }
        _goFishingSimCts = null;
    }

    // The battle got a new end time (ran late): stretch our own lake's casting window to match so it doesn't lock early.
    private void RetimeGoFishing(DateTime ends)
    {
        if (!_goFishing || _goFishingClosed) return;
        _goFishingEndsWall = new DateTimeOffset(ends).ToUnixTimeMilliseconds();
        // The casting window is only extended when the new end is still ahead and the lake is
        // still the battle's game.
        var ms = (long)(ends - DateTime.UtcNow).TotalMilliseconds;
        if (_fishing is not null && _fishing.GameId == _goFishingGameId && ms > 0)
            _fishing.ExtendCasting(Environment.TickCount64 + ms);
        _fishingDirty = true;
    }

    // The partner a catch from our battle lake is staked against (empty when there is none).
    private string GoFishingTargetFor(FishCatch cat)
    {
        // A catch is staked only when it comes from the battle's game and a partner is known.
        if (_goFishingGameId < 0 || cat.GameId != _goFishingGameId || _goFishingPartner.Length == 0) return string.Empty;
        return _goFishingPartner;
    }

    // The partner's app sent a Go Fishing prize: play it here (a wheel spin or a timed event) when partner commands are allowed.
    private void OnGoFishingPrizeFromPartner(JsonElement data)
    {
        var from = JStr(data, "from");
        // Rejected messages return before the rate limiter, so they use no slots.
        if (!CanBattleTwists || !_bt.Enabled || !BattleIsLinked || !string.Equals(from, _linkState.Partner, StringComparison.OrdinalIgnoreCase))
        { BattleLogLine($"Ignored a Go Fishing prize from @{from} (not your linked partner, or Battle Twists is off)."); return; }
        if (!_bt.AllowIncoming)
        { BattleLogLine($"@{from} sent a Go Fishing prize — ignored, partner commands are off."); return; }
        if (DisablePiShockTriggers)
        { BattleLogLine($"@{from} sent a Go Fishing prize — not played, \"Disable triggers\" is on."); return; }
        // Rate limit: at most 10 partner prizes per 10 seconds.
        var now = DateTime.UtcNow;
        while (_partnerIncoming.Count > 0 && (now - _partnerIncoming.Peek()).TotalSeconds > 10) _partnerIncoming.Dequeue();
        if (_partnerIncoming.Count >= 10) { BattleLogLine($"@{from} is sending too fast — ignored a Go Fishing prize."); return; }
        _partnerIncoming.Enqueue(now);
        var p = JStr(data, "text").Split('|');
        // Records with fewer than six fields are dropped after they have used a rate slot.
        if (p.Length < 6) return;
        var kind = p[0].Trim();                                  // wheel | triggerhappy | openseason
        // The wheel id is clamped to 1–50 and spins to 1–10. A missing or unreadable field gives
        // the lower bound.
        var wheelId = JInt(p, 1, 1, 50);
        var spins = JInt(p, 2, 1, 10);
        var who = $"@{from}'s chat ({p[4].Trim()})";
        if (kind is "wheel")
        {
            BattleLogLine($"@{from} → {spins} spin{(spins == 1 ? "" : "s")} on {WheelNameById(wheelId)} (Go Fishing: {p[4].Trim()}).");
            _ = Task.Run(() => PlayWheel(wheelId, spins, who, default, "cheer"));
        }
        else if (kind is "triggerhappy" or "openseason")
        {
            var ev = kind == "triggerhappy" ? TriggerHappy : OpenSeason;
            if (!ev.Enabled || !EntitledFor(ev))
            { BattleLogLine($"@{from} sent {ev.DisplayName} (Go Fishing) — it's switched off here."); return; }
            BattleLogLine($"@{from} → {ev.DisplayName} (Go Fishing: {p[4].Trim()}).");
            OpenTimedWindow(ev, who);
        }
        else return;
        AddTriggerFeedItem(who, "⚔ 🎣 GO FISHING — " + p[4].Trim(), kind == "wheel" ? $"{spins} spin{(spins == 1 ? "" : "s")}" : kind, 0, 0, false);
        StatusMessage = $"⚔ @{from}: Go Fishing prize ({p[4].Trim()})";
    }

    // A catch on our battle lake: count it and, when it's our new biggest fish, tell the partner.
    private void OnGoFishingCatch(FishCatch cat)
    {
        if (!_goFishing || _goFishingClosed || cat.GameId != _goFishingGameId) return;
        _goFishingMyCount++;
        _goFishingMyTotal += cat.Kg;
        // Strictly greater, so a fish of equal weight never replaces the earlier best.
        var biggest = _goFishingMine is null || cat.Kg > _goFishingMine.Kg;
        if (biggest)
            _goFishingMine = new(cat.Key, cat.Name, cat.Kg, cat.Viewer, GoFishingPrizeOf(cat.Prize, cat.Intensity, cat.Seconds, cat.Spins));
        _fishingDirty = true;
        // Only a new best is pushed to the partner. Counts and totals ride along with the next
        // message.
        if (!biggest) return;
        _dispatcher.BeginInvoke(new Action(() =>
        {
            BattleLogLine($"Go Fishing: new biggest fish — @{cat.Viewer}'s {cat.Name}, {FishingEngine.FormatKg(cat.Kg)} kg.");
            SendGoFishing("best");
            UpdateBattleNowText();
        }));
    }

    // Our battle lake's game ended: refresh the readout.
    private void OnGoFishingGameEnded(long gameId)
    {
        if (_goFishing && gameId == _goFishingGameId) _fishingDirty = true;
    }

    // Send our best record to the partner ("best" on a new biggest fish, "final" when the battle is over).
    private void SendGoFishing(string what)
    {
        // A simulated race never sends anything to a partner.
        if (_goFishingSim) return;
        var best = _goFishingMine;
        // Record layout: what|key|kg|viewer|name|casts|total. The kg field keeps two decimals and
        // the total one, so 12.3456 kg is sent as "12.35".
        var text = string.Join("|",
            what, best?.Key ?? "", (best?.Kg ?? 0).ToString("0.##", CultureInfo.InvariantCulture),
            WireText(best?.Viewer), WireText(best?.Name),
            _goFishingMyCount.ToString(CultureInfo.InvariantCulture), _goFishingMyTotal.ToString("0.#", CultureInfo.InvariantCulture));
        // Prize fields are appended only when the best fish has a prize. The receiver needs at
        // least the seven base fields.
        if (best?.Prize is { } prize) text += "|" + GoFishingWire.Fields(prize);
        if (_battleLink is null || !BattleIsLinked) return;
        _ = _battleLink.SendAsync("event", 0, 0, "Go Fishing", "gofishing", text, _goFishingBattleId, 1, 0, 1);
    }

    // A partner's Go Fishing message: a prize to play here, or their best-fish record.
    private bool TryGoFishingMessage(JsonElement data)
    {
        string S(string n) => data.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        if (S("twist") == "gofishing-prize") { OnGoFishingPrizeFromPartner(data); return true; }
        if (S("twist") != "gofishing") return false;
        var from = S("from");
        // Returning true marks the message as handled even when it is ignored, so it is not
        // handled elsewhere.
        if (!BattleIsLinked || !string.Equals(from, _linkState.Partner, StringComparison.OrdinalIgnoreCase))
            return true;                                          // not our battle's partner — swallow
        if (!_goFishing) return true;                             // ours already ended (finish/timeout) — late news moves nothing
        var bid = S("battleId");
        // Battle ids are only compared when both sides have one.
        if (bid.Length > 0 && _goFishingBattleId.Length > 0 && bid != _goFishingBattleId) return true;   // an older battle's straggler

        var p = S("text").Split('|');
        if (p.Length < 7) return true;
        // A field that fails to parse leaves 0, and the clamps below then bound it.
        _ = double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var kg);
        _ = int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var casts);
        _ = double.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var total);
        // Clamp the partner's numbers to sane ranges.
        kg = double.IsFinite(kg) ? Math.Clamp(kg, 0, 100_000) : 0;
        casts = Math.Clamp(casts, 0, 1000);
        total = double.IsFinite(total) ? Math.Clamp(total, 0, 10_000_000) : 0;

        _goFishingTheirCount = casts;
        _goFishingTheirTotal = total;
        // The partner's best is only replaced when a key and a positive weight arrive. It is
        // replaced outright, not compared, since they send their own running best. The name falls
        // back to the key.
        if (p[1].Length > 0 && kg > 0)
            _goFishingTheirs = new(p[1].Trim(), p[4].Trim().Length > 0 ? p[4].Trim() : p[1].Trim(), kg, p[3].Trim(), GoFishingWire.Parse(p));
        if (p[0] == "final") _goFishingTheirFinal = true;
        // A "request" that arrives after we closed is answered with our final record.
        if (p[0] == "request" && _goFishingClosed) SendGoFishing("final");   // they're waiting on our final record
        BattleLogLine(_goFishingTheirs is null
            ? $"Go Fishing: @{from} hasn't landed anything yet."
            : $"Go Fishing: @{from}'s biggest is @{_goFishingTheirs.Viewer}'s {_goFishingTheirs.Name}, {FishingEngine.FormatKg(_goFishingTheirs.Kg)} kg.");
        _fishingDirty = true;
        UpdateBattleNowText();
        // Only decide once our lake is closed and no result exists yet, so a late "final" cannot
        // decide twice.
        if (p[0] == "final" && _goFishingClosed && _goFishingResult.Length == 0) DecideGoFishing();
        return true;
    }

    // Battle over: close our lake, send our final record, and decide now when we already hold theirs; otherwise wait for it.
    private void FinishGoFishing()
    {
        if (!_goFishing || _goFishingClosed) return;
        // Closed is set first so late catches and repeat calls are ignored.
        _goFishingClosed = true;
        if (_fishing is not null && _fishing.GameId == _goFishingGameId) _fishing.CloseCasting();
        _fishingDirty = true;
        if (_goFishingSim)
        {
            try { _goFishingSimCts?.Cancel(); } catch { }
            DecideGoFishing();
            return;
        }
        SendGoFishing("final");
        ShowBattleTwistResult("Go Fishing", "Weighing the catch…");
        if (_goFishingTheirFinal)
        {
            DecideGoFishing();
            return;
        }
        // The battle id is captured so a timer from this battle cannot decide a later one.
        var bid = _goFishingBattleId;
        _ = Task.Run(async () =>
        {
            await RequestGoFishingFinalAsync().ConfigureAwait(false);
            // If their final record has not arrived after 9 s, the race is decided with what is
            // held.
            await AwaitBattleReply(bid, 9000);
        });
    }

    // Pick the winner from both best records; when the partner won, take their fish here.
    private void DecideGoFishing()
    {
        var me = BattleMyUsername;
        var them = _goFishingSim ? "partner" : BattleIsLinked ? _linkState.Partner : "partner";
        var mine = _goFishingMine;
        var theirs = _goFishingTheirs;
        int d;
        // d > 0 means we win, d < 0 means they win, and 0 means a dead heat.
        if (mine is null && theirs is null) d = 0;
        else if (theirs is null) d = 1;
        else if (mine is null) d = -1;
        else
        {
            // Weights within 1e-6 kg count as equal: ties fall to total weight, then a dead heat.
            d = Math.Abs(mine.Kg - theirs.Kg) > 1e-6 ? mine.Kg.CompareTo(theirs.Kg) : _goFishingMyTotal.CompareTo(_goFishingTheirTotal);
        }
        if (mine is null && theirs is null)
        {
            _goFishingResult = "Nobody landed a fish — no winner.";
            BattleLogLine("Go Fishing: nobody landed anything — no winner.");
            ShowBattleTwistResult("Go Fishing", "Nobody landed a fish!");
        }
        else if (d == 0)
        {
            _goFishingResult = "Dead heat — nobody pays.";
            BattleLogLine("Go Fishing: a dead heat — nobody pays.");
            ShowBattleTwistResult("Go Fishing: dead heat", "Same weight — nobody pays.");
        }
        else if (d > 0)
        {
            _goFishingResult = $"@{me} wins with a {FishingEngine.FormatKg(mine!.Kg)} kg {mine.Name}!";
            BattleLogLine($"Go Fishing: you win — {mine!.Name} {FishingEngine.FormatKg(mine.Kg)} kg{(theirs is null ? " (they caught nothing)." : $" beats their {theirs.Name} {FishingEngine.FormatKg(theirs.Kg)} kg.")} @{them} takes your fish.");
            ShowBattleTwistResult($"@{me} wins Go Fishing", $"{mine.Name} · {FishingEngine.FormatKg(mine.Kg)} kg — @{them} takes it!");
        }
        else
        {
            _goFishingResult = $"@{them} wins with a {FishingEngine.FormatKg(theirs!.Kg)} kg {theirs.Name} — @{me} takes it!";
            BattleLogLine($"Go Fishing: they win — their {theirs.Name} {FishingEngine.FormatKg(theirs.Kg)} kg{(mine is null ? " (you caught nothing)." : $" beats your {mine.Name} {FishingEngine.FormatKg(mine.Kg)} kg.")} You take their fish.");
            ShowBattleTwistResult($"@{them} wins Go Fishing", $"{theirs.Name} · {FishingEngine.FormatKg(theirs.Kg)} kg — @{me} takes it!");
            // Only a partner win queues a payout here. When we win, our fish is paid on their
            // side.
            TakeWinnersFish(theirs, them);
        }
        StatusMessage = "🎣 Go Fishing: " + _goFishingResult;
        _fishingDirty = true;
        UpdateBattleNowText();
    }

    // Queue the partner's winning fish for payout here: with the prize their app sent, or else with our own prize for
    // that species, scaled by where the fish's weight sits in the species' size range.
    private void TakeWinnersFish(GoFishingBest theirs, string winner)
    {
        var sp = Fishing.Fish.FirstOrDefault(f => f.Key.Equals(theirs.Key, StringComparison.OrdinalIgnoreCase));
        FishPrize prize;
        double fraction;
        // A prize sent by the partner fires at full scale, with fraction 1.
        if (theirs.Prize is { } tp)
        {
            // The partner sent the winning fish's own prize: it fires as-is.
            prize = GoFishingWire.ToFishPrize(tp);
            fraction = 1;
        }
        else if (sp is not null)
        {
            prize = sp.Prize.Clone();
            // Example: a species spanning 2–10 kg with a 6 kg fish gives a fraction of 0.5. A
            // zero-width range gives 0.
            fraction = sp.MaxKg > sp.MinKg ? Math.Clamp((theirs.Kg - sp.MinKg) / (sp.MaxKg - sp.MinKg), 0, 1) : 0;
            BattleLogLine("Go Fishing: their app is an older version and didn't say what the fish paid, so your own prize for it is used.");
        }
        else
        {
            BattleLogLine($"Go Fishing: '{theirs.Name}' isn't in your lake and their app sent no prize, so nothing fires.");
            return;
        }
        var (intensity, seconds, spins, text) = FishingEngine.Resolve(prize, fraction, WheelNameById);
        var dry = TwistSimDry || Fishing.DryRun;
        var cat = new FishCatch
        {
            Id = -Environment.TickCount64,
            GameId = _goFishingGameId,
            Viewer = $"@{winner}'s catch",
            Key = theirs.Key,
            Name = sp?.Name ?? theirs.Name,
            Rarity = sp?.Rarity ?? "rare",
            Boss = sp?.IsBoss ?? false,
            Kg = theirs.Kg,
            Fraction = fraction,
            Bait = "gold",
            At = Environment.TickCount64,
            Dry = dry,
            Prize = prize,
            Intensity = intensity,
            Seconds = seconds,
            Spins = spins,
            PrizeText = text,
            Pay = dry ? "dry" : "queued"
        };
        // This check runs after the catch is built and blocks only live payouts; dry runs still
        // queue.
        if (!dry && DisablePiShockTriggers)
        {
            BattleLogLine("Go Fishing: you'd take their fish, but \"Disable triggers\" is on.");
            return;
        }
        _fishingPayouts.Enqueue(new FishingPayout { Catch = cat, QueuedAt = Environment.TickCount64, Gen = Volatile.Read(ref _fishingCancelGen), Dry = dry });
        BattleLogLine($"Go Fishing: you take @{winner}'s {cat.Name} — {text}{(dry ? " (dry run)" : "")}.");
    }

    // Stop Go Fishing without deciding it.
    private void EndGoFishing()
    {
        // The result and both records are kept, so the overlay can still show a result after
        // stopping.
        if (!_goFishing) return;
        try { _goFishingSimCts?.Cancel(); } catch { }
        _goFishing = false;
        _fishingDirty = true;
    }

    // Overlay state for Go Fishing (null while idle).
    private object? GoFishingOverlayState()
    {
        // The overlay stays up after the race for as long as a result string exists.
        if (!_goFishing && _goFishingResult.Length == 0) return null;
        return new
        {
            me = BattleMyUsername,
            them = _goFishingSim ? "partner" : BattleIsLinked ? _linkState.Partner : "partner",
            mine = OverlayFish(_goFishingMine),
            theirs = OverlayFish(_goFishingTheirs),
            myCasts = _goFishingMyCount,
            theirCasts = _goFishingTheirCount,
            endsAt = _goFishingEndsWall,
            closed = _goFishingClosed,
            result = _goFishingResult
        };
    }

    // Simulated opponent: lands a random fish for the partner every 15–30 s to rehearse the race locally.
    private void StartGoFishingSimOpponent()
    {
        var cts = new CancellationTokenSource();
        _goFishingSimCts = cts;
        var rng = new Random();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(rng.Next(15_000, 30_000), cts.Token).ConfigureAwait(false);
                    var pool = Fishing.Fish.Where(b => !b.IsBoss && b.Enabled).ToList();
                    if (pool.Count == 0) continue;
                    var sp = pool[rng.Next(pool.Count)];
                    // Raising the random value to 1.8 skews weights light: a draw of 0.5 lands at
                    // about 29% of the species range.
                    var kg = FishingEngine.RoundKg(sp.MinKg + (sp.MaxKg - sp.MinKg) * Math.Pow(rng.NextDouble(), 1.8));
                    // The closed check runs on the dispatcher because the race may end during the
                    // delay.
                    await _dispatcher.InvokeAsync(() =>
                    {
                        if (!_goFishing || _goFishingClosed) return;
                        _goFishingTheirCount++;
                        _goFishingTheirTotal += kg;
                        var fraction = sp.MaxKg > sp.MinKg ? Math.Clamp((kg - sp.MinKg) / (sp.MaxKg - sp.MinKg), 0, 1) : 0;
                        var (iv, sec, spn, _) = FishingEngine.Resolve(sp.Prize, fraction, WheelNameById);
                        if (_goFishingTheirs is null || kg > _goFishingTheirs.Kg)
                            _goFishingTheirs = new(sp.Key, sp.Name, kg, "sim_viewer", GoFishingPrizeOf(sp.Prize, iv, sec, spn));
                        BattleLogLine($"(sim) The partner's chat landed a {sp.Name}, {FishingEngine.FormatKg(kg)} kg.");
                        _fishingDirty = true;
                    });
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    // Rule line: the result once decided, otherwise the race so far.
    private string GoFishingRuleNow()
    {
        var mine = _goFishingMine is null ? "nothing yet" : _goFishingMine.Name + " " + FishingEngine.FormatKg(_goFishingMine.Kg) + " kg";
        var theirs = _goFishingTheirs is null ? "nothing yet" : _goFishingTheirs.Name + " " + FishingEngine.FormatKg(_goFishingTheirs.Kg) + " kg";
        return _goFishingResult.Length > 0
            ? _goFishingResult
            : $"Both lakes are open — biggest single fish wins, and the loser takes it. You: {mine} · them: {theirs}.";
    }

    // Ask the partner's app for its final record: it answers once its own lake has closed.
    private Task RequestGoFishingFinalAsync()
    {
        SendGoFishing("request");
        return Task.CompletedTask;
    }

    // Wait for the partner's final record on this battle; when it hasn't come in time, decide with what we hold.
    private async Task AwaitBattleReply(string battleId, int timeoutMs)
    {
        await Task.Delay(timeoutMs).ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // The timeout does nothing if a result already exists or a different battle has
            // started.
            if (!_goFishing || !_goFishingClosed || _goFishingBattleId != battleId || _goFishingResult.Length > 0) return;
            BattleLogLine("Go Fishing: the partner's final record didn't arrive — deciding with what we have.");
            DecideGoFishing();
        });
    }

    // A catch from our battle lake goes to the partner: a device, TENS or rage prize as a partner command (their
    // limits apply), a wheel or timed-game prize as a Go Fishing prize their app plays. True when the relay took it.
    private async Task<bool> SendFishToPartnerAsync(FishCatch c)
    {
        var link = _battleLink;
        // The catch is only sent while SendTo still matches the current linked partner.
        if (link is null || !BattleIsLinked || !string.Equals(c.SendTo, _linkState.Partner, StringComparison.OrdinalIgnoreCase))
        {
            FishingLogAsync($"@{c.Viewer}'s {c.Name} couldn't go to @{c.SendTo}: you're not linked with them any more.");
            return false;
        }
        var p = c.Prize;
        var reason = $"Go Fishing: @{c.Viewer}'s {c.Name}";
        var bid = _goFishingBattleId;
        bool sent;
        switch (p.Kind)
        {
            // A "nothing" prize counts as delivered without sending anything.
            case FishPrize.KindNothing:
                sent = true;
                break;
            case FishPrize.KindBeep or FishPrize.KindVibrate or FishPrize.KindShock:
                sent = await link.SendAsync(p.Kind, c.Intensity, c.Seconds, reason, "gofishing", battleId: bid).ConfigureAwait(false);
                break;
            case FishPrize.KindTens:
                var tens = ResolveFishingTens(p);
                var level = tens?.TargetIntensity ?? p.TensAutoLevel ?? 0;
                // A TENS prize that resolves to level 0 is not sent and counts as a failure.
                sent = level > 0 && await link.SendAsync("tens", level, tens?.DurationSeconds ?? c.Seconds, reason, "gofishing",
                    battleId: bid, program: tens?.ProgramId ?? 0).ConfigureAwait(false);
                break;
            case FishPrize.KindRage:
                sent = await link.SendAsync("rage", 0, 0, reason, "gofishing", battleId: bid, profile: p.RageProfile).ConfigureAwait(false);
                break;
            default:   // wheel | triggerhappy | openseason
                // Six fields: kind|wheel|spins|viewer|name|kg. The receiver needs at least six and
                // reads the name from field 4.
                var text = string.Join("|", p.Kind, p.WheelId.ToString(CultureInfo.InvariantCulture), c.Spins.ToString(CultureInfo.InvariantCulture),
                    WireText(c.Viewer), WireText(c.Name), c.Kg.ToString("0.##", CultureInfo.InvariantCulture));
                sent = await link.SendAsync("event", 0, 0, "Go Fishing", "gofishing-prize", text, bid).ConfigureAwait(false);
                break;
        }
        FishingLogAsync(sent ? $"@{c.Viewer}'s {c.Name} went to @{c.SendTo}: {c.PrizeText}."
                             : $"@{c.Viewer}'s {c.Name} couldn't go to @{c.SendTo}: {link.LastError}");
        return sent;
    }

    // Spin a wheel by id for a partner's prize, the way a fish prize spins it.
    private int PlayWheel(int wheelId, int spins, string who, bool dryRun, string source)
    {
        // Partner prizes bypass the wheel cooldown. A result of 0 queued spins is logged.
        var queued = TriggerWheelById(wheelId, who, spins, dryRun, bypassCooldown: true);
        if (queued == 0) BattleLogLine($"{WheelNameById(wheelId)} didn't spin for {who} ({source}).");
        return queued;
    }

    // A string field of a partner message ("" when it's missing).
    private static string JStr(JsonElement data, string name) => data.S(name);

    // Field i of a wire record as a whole number in lo..hi (lo when missing or unreadable).
    private static int JInt(string[] p, int i, int lo, int hi) =>
        i < p.Length && int.TryParse(p[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? Math.Clamp(v, lo, hi) : lo;

    // Free text for a '|'-separated wire record: no separators or line breaks.
    private static string WireText(string? text) =>
        (text ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();

    // A best fish as the overlay shows it (null when there is none).
    private static object? OverlayFish(GoFishingBest? f) =>
        f is null ? null : new { viewer = f.Viewer, key = f.Key, name = f.Name, kg = f.Kg, kgText = FishingEngine.FormatKg(f.Kg) };

    // Hangman: chat guesses a hidden word or phrase.
    public RelayCommand StartHangmanCommand { get; private set; } = null!;
    public RelayCommand StopHangmanCommand { get; private set; } = null!;
    public RelayCommand SkipHangmanCommand { get; private set; } = null!;
    public RelayCommand ShowHangmanCommand { get; private set; } = null!;
    public RelayCommand ShowHangmanLifetimeCommand { get; private set; } = null!;
    public RelayCommand ShowHangmanStreamCommand { get; private set; } = null!;
    public RelayCommand ResetHangmanLeaderboardCommand { get; private set; } = null!;

    public bool HangmanRunning => _hmRunning;
    public bool IsHangmanPage => CurrentPage == AppPage.Hangman;
    public bool CanHangman => _discordTier is "elite" or "owner";

    public string HangmanStatus
    {
        get => _hangmanStatus;
        private set => SetField(ref _hangmanStatus, value);
    }

    // The current strength in percent: the flat intensity, or the escalation capped at the max intensity.
    public int HangmanCurrentPercent =>
        string.Equals(HangmanIntensityMode, "flat", StringComparison.OrdinalIgnoreCase)
            ? Math.Clamp(HangmanFlatIntensity, 1, 100)
            : Math.Clamp((int)Math.Round(_hmEscalationPct), 1, Math.Clamp(HangmanMaxIntensity, 1, 100));

    public string HangmanOverlayUrl => $"https://overlays.example/overlays/wordhunt.html?port={OverlayServerPort}";

    public string HangmanOverlayFilePath => Path.Combine(GetOverlayFolder(), "wordhunt.html");

    private void InitHangman()
    {
        StartHangmanCommand = new RelayCommand(StartHangman);
        StopHangmanCommand = new RelayCommand(StopHangman);
        SkipHangmanCommand = new RelayCommand(SkipHangmanWord);
        ShowHangmanCommand = new RelayCommand(() =>
        {
            // The word bank and leaderboard refresh only when entitled, but navigation is still
            // attempted through the gate.
            if (CanHangman)
            {
                RefreshWordBankStatus();
                RefreshHangmanLeaderboard();
            }
            NavigateGated(AppPage.Hangman, CanHangman, "Hangman");
        });
        ShowHangmanLifetimeCommand = new RelayCommand(() => HangmanShowLifetime = true);
        ShowHangmanStreamCommand = new RelayCommand(() => HangmanShowLifetime = false);
        ResetHangmanLeaderboardCommand = new RelayCommand(ResetHangmanLeaderboard);
    }

    public bool HangmanEnabled
    {
        get => _hangmanEnabled;
        // The overlay server is only updated when the value actually changes.
        set { if (SetField(ref _hangmanEnabled, value)) UpdateOverlayServer(); }
    }

    public string HangmanCommand
    {
        get => _hangmanCommand;
        // The leading '!' is stripped, so "!guess" is stored as "guess". A blank value falls back
        // to "hangman".
        set => SetField(ref _hangmanCommand, string.IsNullOrWhiteSpace(value) ? "hangman" : value.Trim().TrimStart('!'));
    }

    public string HangmanCategories
    {
        get => _hangmanCategories;
        set => SetField(ref _hangmanCategories, value ?? string.Empty);
    }

    public string HangmanDifficulty
    {
        get => _hangmanDifficulty;
        set => SetField(ref _hangmanDifficulty, string.IsNullOrWhiteSpace(value) ? "mixed" : value);
    }

    public int HangmanMaxWrong
    {
        get => _hangmanMaxWrong;
        set => SetField(ref _hangmanMaxWrong, Math.Clamp(value, 1, 12));
    }

    public string HangmanActionType
    {
        get => _hangmanActionType;
        set => SetField(ref _hangmanActionType, value ?? "Shock");
    }

    public string HangmanTargetDevice
    {
        get => _hangmanTargetDevice;
        set => SetField(ref _hangmanTargetDevice, value ?? "All");
    }

    public double HangmanDurationSeconds
    {
        get => _hangmanDurationSeconds;
        set => SetField(ref _hangmanDurationSeconds, Math.Clamp(value, 0.1, 15));
    }

    public string HangmanIntensityMode
    {
        get => _hangmanIntensityMode;
        set => SetField(ref _hangmanIntensityMode, value ?? "escalate");
    }

    public int HangmanFlatIntensity
    {
        get => _hangmanFlatIntensity;
        set => SetField(ref _hangmanFlatIntensity, Math.Clamp(value, 1, 100));
    }

    public int HangmanStartIntensity
    {
        get => _hangmanStartIntensity;
        set => SetField(ref _hangmanStartIntensity, Math.Clamp(value, 1, 100));
    }

    public int HangmanStepIntensity
    {
        get => _hangmanStepIntensity;
        set => SetField(ref _hangmanStepIntensity, Math.Clamp(value, 0, 100));
    }

    public int HangmanMaxIntensity
    {
        get => _hangmanMaxIntensity;
        set => SetField(ref _hangmanMaxIntensity, Math.Clamp(value, 1, 100));
    }

    public int HangmanGiveUpPenalty
    {
        get => _hangmanGiveUpPenalty;
        set => SetField(ref _hangmanGiveUpPenalty, Math.Clamp(value, 0, 100));
    }

    public bool HangmanTieToDifficulty
    {
        get => _hangmanTieToDifficulty;
        set => SetField(ref _hangmanTieToDifficulty, value);
    }

    public int HangmanRoundCooldownSeconds
    {
        get => _hangmanRoundCooldownSeconds;
        set => SetField(ref _hangmanRoundCooldownSeconds, Math.Clamp(value, 0, 3600));
    }

    public int HangmanMaxShocksPerHour
    {
        get => _hangmanMaxShocksPerHour;
        set => SetField(ref _hangmanMaxShocksPerHour, Math.Clamp(value, 0, 1000));
    }

    public bool HangmanShocksEnabled
    {
        get => _hangmanShocksEnabled;
        set => SetField(ref _hangmanShocksEnabled, value);
    }

    public bool HangmanShowGuesserNames
    {
        get => _hangmanShowGuesserNames;
        set => SetField(ref _hangmanShowGuesserNames, value);
    }
}
