using System;
using System.Collections.Generic;
using System.Linq;
using FenroDex.Models;

namespace FenroDex.Services.Fishing;

/// <summary>The timed #cast/#reel fishing minigame. All timing in one clock so it
/// can replay deterministically in tests.
/// <para>A cast costs a bait or a #cast (free, with a cooldown); a line in the water
/// waits, then rolls on the bait's odds — empty, an easy catch, or a real fight.
/// A catch's weight is rolled inside its species' range, and where it falls in
/// that range sets the prize's intensity, length and wheel spins between their
/// bounds. Only the Kraken needs a group of reelers.</para></summary>
public sealed class FishingEngine
{
    // Pacing. One engine, one clock: Now is whatever the caller's clock reads
    // (millisecond ticks), so a test can walk a whole game forward in a loop.
    public const long BiteTwitchMs = 1600;    // number shown on a strike, before the line goes tight.
    public const long EasyLandMs = 2200;      // ..on an easy catch: a short flash, then it's in.
    public const long LandedShowMs = 1500, LostShowMs = 1300;  // result slides that stay in the grid a little.
    public const long ResultsMs = 12000;      // results-only page after the water closes.
    public const long ClosingCapMs = 360000;  // a safety cap on "coming in": six minutes after casting closes, whatever is left comes in.
    public const double StartProgress = 30;   // every ordinary fight starts here, and #reel adds the rest.

    private readonly Func<FishingConfig> _config;
    private readonly Func<long> _clock;
    private readonly Random _rng;
    /// <summary>Which species can be caught right now — a species only enters the
    /// pool while this says it's available.</summary>
    private readonly Func<FishSpecies, bool> _available;

    private readonly object _lock = new();
    private readonly List<FishingLine> _lines = new();
    /// <summary>
    /// Dry is fixed when the cast is made and carried through the queue.
    /// </summary>
    private readonly LinkedList<(string Viewer, string Bait, bool Dry)> _queue = new();
    private readonly List<FishCatch> _catches = new();
    private readonly List<FishEscape> _escapes = new();
    private readonly List<FishingEvent> _events = new();
    /// <summary>When each viewer last fired a free cast, for the cooldown —
    /// kept per viewer, and cleared with the rest when a game starts.</summary>
    private readonly Dictionary<string, long> _freeCastAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Per viewer: the times of the two most recent #reel sends. A send
    /// within a second of the earlier one is dropped as spam.</summary>
    private readonly Dictionary<string, (long Prev, long Last)> _reelTimes = new(StringComparer.OrdinalIgnoreCase);

    private long _nextId;
    private long _gameId;
    /// <summary>
    /// Shared by all viewers, not kept per viewer.
    /// </summary>
    private long _tapWindowStart;  // one-second bucket for the global Tap cap.
    private double _tapWindowUsed;
    private long _lastStep;
    /// <summary>Who opened the current game ("" for automatic starts).</summary>
    public string StartedBy { get; private set; } = "";
    /// <summary>Why the last game ended (for the overlay and the log).</summary>
    public string EndReason { get; private set; } = "";
    /// <summary>When the Kraken can next take a bite.</summary>
    public long KrakenReadyAt { get; private set; } = long.MinValue;
    public FishingPhase Phase { get; private set; } = FishingPhase.Off;
    public long GameId { get { lock (_lock) return _gameId; } }
    public long StartedAt { get; private set; }
    public long CastUntil { get; private set; }   // when casting closes — lines already in the water still play on.
    public long ClosedAt { get; private set; }    // when casting closed — the safety cap counts from this.
    public long ResultsUntil { get; private set; }
    /// <summary>FISHING FRENZY: until this moment, free casts have no cooldown and bites come twice as fast. 0 = off.</summary>
    public long FrenzyUntil { get; private set; }
    /// <summary>True when no-one should pay out — set by a dry test start, carried by every cast for its whole life.</summary>
    public bool GameDry { get; private set; }
    public int Casts { get; private set; }
    /// <summary>The biggest catch so far, if anything has been landed.</summary>
    public FishCatch? SessionBest { get; private set; }

    /// <summary>Which prize tier the next bite rolls (test hook, consumed on a roll).</summary>
    public string? ForceRarity { get; set; }
    /// <summary>Which catch the next bite lands (test hook, consumed on a roll) —
    /// lets a bite be verified against one known fish.</summary>
    public string? ForceKey { get; set; }
    /// <summary>Maps a Wheel prize's WheelId to the machine's name for the feed
    /// text; null falls back to "Wheel N".</summary>
    public Func<int, string?>? WheelName { get; set; }
    /// <summary>A game is open or its last lines are coming in.</summary>
    public bool IsRunning => Phase is FishingPhase.Open or FishingPhase.Closing;
    /// <summary>Free and queued casts are accepted.</summary>
    public bool AcceptingCasts => Phase == FishingPhase.Open;

    public FishingEngine(Func<FishingConfig> config, Func<long> clock, int seed,
                         Func<FishSpecies, bool>? available = null)
    {
        _config = config;
        _clock = clock;
        _rng = new Random(seed);
        _available = available ?? (_ => true);
    }

    /// <summary>
    /// Config is read fresh on every use, so changes take effect mid-game.
    /// </summary>
    private FishingConfig Cfg => _config();
    private long Now => _clock();

    // ────────────────────────────────────────────────────────── game control

    /// <summary>Opens the water. A manual start may set how many seconds casting
    /// stays open; otherwise CastWindowSeconds is used.</summary>
    public (bool Ok, string Message) Start(string? by, bool dry = false,
                                           int? castSeconds = null)
    {
        lock (_lock)
        {
            if (IsRunning) return (false, "A game is already running.");
            var c = Cfg;
            long now = Now;
            _lines.Clear();
            _queue.Clear();
            _catches.Clear();
            _escapes.Clear();
            _freeCastAt.Clear();
            _reelTimes.Clear();
            _gameId++;
            Phase = FishingPhase.Open;
            StartedAt = now;
            // Held to 10 s – 3 h: 5 becomes 10 and 20000 becomes 10800.
            int seconds = Math.Clamp(castSeconds ?? c.CastWindowSeconds, 10, 3 * 3600);
            CastUntil = now + seconds * 1000L;
            ClosedAt = 0;
            ResultsUntil = 0;
            FrenzyUntil = 0;
            Casts = 0;
            _lastStep = 0;
            GameDry = dry;
            StartedBy = by ?? "";
            EndReason = "";
            string msg = $"The lake is open for {Clock(seconds * 1000L)}: type #cast or send bait.";
            Emit(FishingEventKind.Started, by ?? "", msg);
            return (true, msg);
        }
    }

    /// <summary>Stops the running game now: every line is pulled in, queued casts
    /// are dropped, and the game reports its results.</summary>
    public (bool Ok, string Message) Stop(string why)
    {
        lock (_lock)
        {
            if (!IsRunning) return (false, "No game is running.");
            // Counted before the clear, for the message.
            int rods = _lines.Count(l => l.State is not (FishingLineState.Landed or FishingLineState.Lost));
            int dropped = _queue.Count;
            _lines.Clear();
            _queue.Clear();
            EndGame(string.IsNullOrWhiteSpace(why) ? "stopped" : why);
            return (true, $"Game stopped ({why}). {rods} line{(rods == 1 ? "" : "s")} pulled in, {dropped} waiting cast{(dropped == 1 ? "" : "s")} dropped.");
        }
    }

    /// <summary>Ends the game at once and leaves the engine idle. Lines and
    /// queued casts simply go.</summary>
    public void Abort(string why)
    {
        lock (_lock)
        {
            // From Results, Abort goes straight to Off without a second Ended event.
            if (Phase == FishingPhase.Off) return;
            bool wasRunning = IsRunning;
            _lines.Clear();
            _queue.Clear();
            FrenzyUntil = 0;
            if (wasRunning) EndGame(why);
            Phase = FishingPhase.Off;
            ResultsUntil = 0;
        }
    }

    /// <summary>Closes the cast window now: no new casts, live lines play on.
    /// Returns false when nothing is open to close.</summary>
    public bool CloseCasting()
    {
        lock (_lock)
        {
            if (Phase != FishingPhase.Open) return false;
            // Casting closes on the next Tick, which moves the phase to Closing.
            CastUntil = Now;
            return true;
        }
    }

    /// <summary>Pushes the end of casting out while the water is open. Never
    /// shortens the window and does nothing when casting isn't open.</summary>
    public void ExtendCasting(long untilMs)
    {
        lock (_lock)
        {
            if (Phase != FishingPhase.Open) return;
            if (untilMs > CastUntil) CastUntil = untilMs;
        }
    }

    private void EndGame(string why)
    {
        Phase = FishingPhase.Results;
        ResultsUntil = Now + ResultsMs;
        FrenzyUntil = 0;
        EndReason = why;
        FishCatch? best = _catches.OrderByDescending(c => c.Kg).FirstOrDefault();
        string summary = best != null
            ? $"Live Bait is over! {_catches.Count} catch{(_catches.Count == 1 ? "" : "es")}. Biggest: {best.Name} {FormatKg(best.Kg)} kg by @{best.Viewer}."
            : "Live Bait is over. Nothing was landed this time.";
        Emit(FishingEventKind.Ended, "", summary);
    }

    // ────────────────────────────────────────────────────────── inputs

    /// <summary>A cast costs a bait or a #cast (free, with a cooldown): put it in
    /// the water if a line is free, otherwise queue it.</summary>
    public CastResult Cast(string viewer, string bait, int count = 1, bool dry = false)
    {
        lock (_lock)
        {
            viewer = string.IsNullOrWhiteSpace(viewer) ? "someone" : viewer.Trim();
            FishingConfig c = Cfg;
            long now = Now;
            if (Phase != FishingPhase.Open)
                return Refuse(viewer, Phase == FishingPhase.Closing
                    ? "casting is closed — the last lines are coming in" : "no game is running");

            bool free = bait == "free";
            if (free)
            {
                if (!c.FreeCasts) return Refuse(viewer, "free casts are off");
                // One in the water at a time (in the line or queued): a free
                // cast stands in, it never stacks up.
                if (_lines.Any(l => l.Viewer.Equals(viewer, StringComparison.OrdinalIgnoreCase) && l.Bait == "free" && IsActive(l))
                    || _queue.Any(q => q.Bait == "free" && q.Viewer.Equals(viewer, StringComparison.OrdinalIgnoreCase)))
                    return Refuse(viewer, "already has a free line in the water", silent: true);
                // The cooldown counts from the last accepted free cast. With a 60 s cooldown, a
                // last cast at 0 and now at 45 000 ms, the message reads "again in 15 s".
                if (now >= FrenzyUntil  // no cooldown during a FISHING FRENZY.
                    && _freeCastAt.TryGetValue(viewer, out long last)
                    && now - last < c.FreeCastCooldownSeconds * 1000L)
                    return Refuse(viewer,
                        $"can cast for free again in {Math.Ceiling((c.FreeCastCooldownSeconds * 1000L - (now - last)) / 1000.0)} s",
                        silent: true);
                // Recorded during a frenzy too, so the cooldown picks up again once the frenzy
                // ends.
                _freeCastAt[viewer] = now;
                count = 1;  // one chat command, one cast
            }
            // A bought batch is held to 1–500 casts.
            count = Math.Clamp(count, 1, 500);

            int placed = 0, queued = 0, refused = 0;
            for (int n = 0; n < count; n++)
            {
                // Nothing is placed while the Kraken is on; those casts queue instead.
                if (KrakenUp() == null && TryPlace(viewer, bait, dry || GameDry, now)) { placed++; continue; }
                // The queue cap is shared by all viewers. Casts past it are refused, not kept.
                if (_queue.Count >= c.MaxQueuedCasts) { refused++; continue; }
                _queue.AddLast((viewer, bait, dry || GameDry));
                queued++;
            }
            // Refused casts don't count.
            Casts += placed + queued;
            string kind = free ? "cast for free"
                : count == 1 ? "cast with a " + FishBait.Name(bait).ToLowerInvariant()
                : $"cast {count} × {FishBait.Name(bait).ToLowerInvariant()}";
            string line = $"@{viewer} {kind}" + (queued > 0 ? $" ({queued} waiting for a spot)" : "")
                          + (refused > 0 ? $" — {refused} refused, the queue is full" : "");
            if (placed + queued > 0) Emit(FishingEventKind.Cast, viewer, line);
            if (refused > 0)
                Emit(FishingEventKind.Refused, viewer, $"@{viewer}: {refused} cast{(refused == 1 ? "" : "s")} refused, the queue is full ({c.MaxQueuedCasts}).");
            return new CastResult(placed, queued, refused, line);
        }
    }

    private CastResult Refuse(string viewer, string why, bool silent = false)
    {
        string line = $"@{viewer} {why}";
        if (!silent) Emit(FishingEventKind.Refused, viewer, line);
        return new CastResult(0, 0, 1, line);
    }

    private static bool IsActive(FishingLine l) => l.State is not (FishingLineState.Landed or FishingLineState.Lost);

    /// <summary>Puts a cast in the water on a free line, with a bite wait of four
    /// to twelve seconds — the FISHING FRENZY halves it; false when no line is
    /// free.</summary>
    private bool TryPlace(string viewer, string bait, bool dry, long now)
    {
        int slot = FreeSlot();
        if (slot < 0) return false;
        FishingConfig c = Cfg;
        // Next's upper bound is exclusive, so the wait is 4000–12000 ms inclusive.
        int wait = 4000 + _rng.Next(0, 8001);
        if (now < FrenzyUntil) wait /= 2;
        _lines.Add(new FishingLine
        {
            Id = ++_nextId, Slot = slot, Viewer = viewer, Bait = bait, Dry = dry,
            State = FishingLineState.Waiting, StateAt = now, CastAt = now,
            BiteAt = now + wait,
        });
        return true;
    }

    private int FreeSlot()
    {
        // A slot stays taken while any line holds it, including a landed or lost one still on
        // show, until that line is removed at RemoveAt.
        int rods = Cfg.Lines;
        for (int i = 0; i < rods; i++)
            if (!_lines.Any(l => l.Slot == i)) return i;
        return -1;
    }

    /// <summary>#reel: adds the viewer's effort to the fight on the water.
    /// Returns false when nothing is pulling.</summary>
    public bool Reel(string viewer)
    {
        lock (_lock)
        {
            FishingLine? f = ActiveFight();
            if (f == null) return false;
            long now = Now;
            // Every null viewer shares the "" key.
            string key = viewer ?? "";
            if (_reelTimes.TryGetValue(key, out var times))
            {
                // The check is against the send before the last, so at most two sends count in any
                // second. Sends at 0 and 200 ms count, one at 600 ms is dropped, and one at 1000
                // ms counts. A dropped send leaves the stored times as they were.
                if (now - times.Prev < 1000) return false;  // too soon: spam, not effort
                _reelTimes[key] = (times.Last, now);
            }
            else _reelTimes[key] = (long.MinValue / 4, now);  // the first send sets the rate window's base
            FishingConfig c = Cfg;
            // A Kraken is never the caster's own fish, so everyone on it adds ReelPercent.
            bool own = !f.Boss && f.Viewer.Equals(key, StringComparison.OrdinalIgnoreCase);
            f.Reelers.Add(key);
            Add(f, own ? c.OwnReelPercent : c.ReelPercent);
            return true;
        }
    }

    /// <summary>Tap: a burst of taps during a fight becomes real progress, up to
    /// the second-by-second cap. Returns how much the batch was worth.</summary>
    public double Taps(int count)
    {
        lock (_lock)
        {
            FishingConfig c = Cfg;
            if (!c.TapsHelp || count <= 0) return 0;
            FishingLine? f = ActiveFight();
            if (f == null) return 0;
            long now = Now;
            // The cap window is a fixed second counted from its first tap and shared by everyone,
            // not a rolling window.
            if (now - _tapWindowStart >= 1000) { _tapWindowStart = now; _tapWindowUsed = 0; }
            // With TapPercent 0.5 and a 10% cap, a 30-tap batch is worth 10, and the rest of that
            // second is worth nothing. Max(0, …) stops a cap lowered mid-window from going
            // negative.
            double amount = Math.Min(count * c.TapPercent, Math.Max(0, c.TapMaxPercentPerSecond - _tapWindowUsed));
            if (amount <= 0) return 0;
            _tapWindowUsed += amount;
            Add(f, amount);
            return amount;
        }
    }

    /// <summary>A gift boosts the fight on the water: coins at or above the
    /// configured size use the bigger amount.</summary>
    public double PowerReel(string viewer, int coins)
    {
        lock (_lock)
        {
            FishingConfig c = Cfg;
            if (!c.GiftsPowerReel) return 0;
            FishingLine? f = ActiveFight();
            if (f == null) return 0;
            double amount = coins >= c.BigPowerReelCoins ? c.BigPowerReelPercent : c.PowerReelPercent;
            if (!string.IsNullOrWhiteSpace(viewer)) f.Reelers.Add(viewer);
            Add(f, amount);
            return amount;
        }
    }

    private void Add(FishingLine f, double pct)
    {
        // Progress never goes past 100.
        f.Progress = Math.Min(100, f.Progress + pct);
        if (f.Boss && f.Reelers.Count < Cfg.KrakenReelers)
            // a boss waits for its reelers: progress stalls just short of the
            // landing point until the group is there.
            f.Progress = Math.Min(f.Progress, 95);
    }

    /// <summary>FISHING FRENZY: for FrenzySeconds more, free casts have no
    /// cooldown and bites come twice as fast — never past the end of casting.</summary>
    public bool StartFrenzy(string by)
    {
        lock (_lock)
        {
            if (Phase != FishingPhase.Open) return false;
            long now = Now;
            // A running frenzy is extended from its end rather than restarted. With 30 s left and
            // FrenzySeconds 60, it runs for 90 s.
            FrenzyUntil = Math.Max(FrenzyUntil, now) + Cfg.FrenzySeconds * 1000L;
            if (FrenzyUntil > CastUntil) FrenzyUntil = CastUntil;  // never runs past the casting window
            // Bites already waiting come twice as fast.
            foreach (var l in _lines.Where(l => l.State == FishingLineState.Waiting))
                l.BiteAt = Math.Min(l.BiteAt, now + Math.Max(500, (l.BiteAt - now) / 2));
            Emit(FishingEventKind.Frenzy, by ?? "", $"@{by} started a FISHING FRENZY: free casts have no cooldown and bites come twice as fast!");
            return true;
        }
    }

    /// <summary>The Cut the Line gift: the fish being fought gets away and pays no
    /// prize. Returns false when nothing is pulling.</summary>
    public bool CutLine()
    {
        lock (_lock)
        {
            FishingLine? f = ActiveFight();
            if (f == null) return false;
            f.Cut = true;
            Lose(f, Now);
            return true;
        }
    }

    // ────────────────────────────────────────────────────────── clock

    /// <summary>Advance the clock: closing, fight progress (0–100%), bites,
    /// landings and the queue. Returns the events since the last tick.</summary>
    public List<FishingEvent> Tick()
    {
        lock (_lock)
        {
            long now = Now;
            FishingConfig c = Cfg;
            if (Phase == FishingPhase.Off) return Drain();
            // Results stays up until ResultsUntil, then the engine idles.
            if (Phase == FishingPhase.Results) { if (now >= ResultsUntil) Phase = FishingPhase.Off; return Drain(); }

            if (Phase == FishingPhase.Open && now >= CastUntil)
            {
                Phase = FishingPhase.Closing;
                ClosedAt = now;
                FrenzyUntil = 0;
                int inFlight = _lines.Count(IsActive) + _queue.Count;
                Emit(FishingEventKind.Info, "", inFlight > 0
                    ? $"Casting is closed! {inFlight} line{(inFlight == 1 ? "" : "s")} still to come in — keep reeling."
                    : "Casting is closed!");
            }

            Step(now, c);

            // Coming in: once every line is in, the game reports its results;
            // six minutes after the cast window closes whatever is left comes
            // in whatever it is.
            if (Phase == FishingPhase.Closing)
            {
                // This needs _lines to be empty, so results wait until even the landed and lost
                // slides have been removed.
                if (!_lines.Any(IsActive) && _queue.Count == 0 && !_lines.Any())
                    EndGame("every line is in");
                else if (now - ClosedAt > ClosingCapMs)
                {
                    // Lines cleared here end with no Landed or Escaped event and no escape record.
                    _lines.Clear();
                    _queue.Clear();
                    EndGame("time ran out for the last lines");
                }
            }
            return Drain();
        }
    }

    private void Step(long now, FishingConfig c)
    {
        // Seconds since the last step, held to 0–1. The first step after a start counts as 0, and
        // a five-second stall pulls only one second's worth. Ticks 250 ms apart give 0.25.
        double dt = _lastStep > 0 ? Math.Clamp((now - _lastStep) / 1000.0, 0, 1) : 0;
        _lastStep = now;

        // Fight progress first — the fish pulls against the effort counted up
        // to this reading — then bites, then new fights, then cleanup, then the
        // queue streams in.
        var f = ActiveFight();
        if (f != null)
        {
            // The small tolerance lets percent sums that float just under 100 still land. A Kraken
            // needs its reelers here as well as in Add.
            if (f.Progress >= 100 - 1e-9 && (!f.Boss || f.Reelers.Count >= c.KrakenReelers)) Land(f, now);
            else
            {
                // The fish takes back Pull points per second, never below 0. Pull 8 over a 0.5 s
                // step costs 4 points.
                f.Progress = Math.Max(0, f.Progress - f.Pull * dt);
                if (now >= f.FightEndsAt) Lose(f, now);
            }
        }

        // Iterate over a copy, because a Kraken bite removes other waiting lines from _lines
        // partway through the loop.
        foreach (var l in _lines.ToList())
        {
            // Skips lines the Kraken sent back to the queue earlier in this same pass.
            if (!_lines.Contains(l)) continue;
            switch (l.State)
            {
                case FishingLineState.Waiting:
                    if (now < l.BiteAt || KrakenUp() != null) break;
                    Bite(l, now, c);
                    break;
                case FishingLineState.Bite:
                    if (now - l.StateAt >= (FishRarity.Fights(l.Fish!.Rarity) || l.Boss ? BiteTwitchMs : EasyLandMs))
                    {
                        // The number's shown: a fight starts now; an easy fish lands quietly.
                        if (l.Boss || FishRarity.Fights(l.Fish.Rarity)) { l.State = FishingLineState.Hooked; l.StateAt = now; }
                        else Land(l, now);
                    }
                    break;
            }
        }

        if (ActiveFight() == null)
        {
            // Only one fight on the water at a time — the Kraken jumps the
            // queue above an ordinary fish that's already tight.
            var next = _lines.Where(l => l.State == FishingLineState.Hooked)
                             .OrderByDescending(l => l.Boss).ThenBy(l => l.StateAt).FirstOrDefault();
            // Bosses come first, since true sorts above false when descending, then the line that
            // went tight earliest.
            if (next != null) StartFight(next, now, c);
        }
        // Landed and lost lines stay for their show time, then free their slot.
        _lines.RemoveAll(l => l.State is FishingLineState.Landed or FishingLineState.Lost && now >= l.RemoveAt);

        // The queue streams in as lines free: FIFO, one cast per free line.
        while (_queue.Count > 0 && KrakenUp() == null && FreeSlot() >= 0)
        {
            // FreeSlot was just checked under the lock, so this placement succeeds.
            var q = _queue.First!.Value; _queue.RemoveFirst();
            TryPlace(q.Viewer, q.Bait, q.Dry, now);
        }
    }

    /// <summary>The bite. When the roll finds nothing the line comes up empty.
    /// Otherwise it's a catch: its weight is rolled, the strike is shown, and
    /// when it's the Kraken every other waiting line goes back to the queue.</summary>
    private void Bite(FishingLine l, long now, FishingConfig c)
    {
        FishSpecies? fish = Roll(l, now, c);
        if (fish == null)
        {
            // Nothing took the bait: the line shows as lost for a moment.
            l.State = FishingLineState.Lost;
            l.StateAt = now;
            l.RemoveAt = now + LostShowMs;
            Emit(FishingEventKind.Escaped, l.Viewer, $"@{l.Viewer}'s hook came up empty.", line: l);
            return;
        }

        l.Fish = fish;
        // One deviate per catch: the weight falls between the species' light
        // and heavy ends, weighted toward the light side.
        double deviate = Math.Pow(_rng.NextDouble(), 1.8);
        double kg = fish.MinKg + (fish.MaxKg - fish.MinKg) * deviate;
        l.Kg = RoundKg(kg);
        // Fraction comes from the rounded weight so the prize matches the kg shown. The clamp
        // keeps it in 0–1 if rounding steps past an end, and a species with no weight range scores
        // 0.
        l.Fraction = fish.MaxKg > fish.MinKg ? Math.Clamp((l.Kg - fish.MinKg) / (fish.MaxKg - fish.MinKg), 0, 1) : 0;
        l.State = FishingLineState.Bite;  // the strike, then off we go
        l.StateAt = now;
        Emit(FishingEventKind.Bite, l.Viewer, $"Something took @{l.Viewer}'s bait…", line: l);

        if (fish.IsBoss)
        {
            // The cooldown runs from the bite, not from the end of the fight.
            KrakenReadyAt = now + c.KrakenCooldownMinutes * 60000L;
            // While the Kraken is on, every other waiting line goes back to the
            // front of the queue — nobody on it loses their bait.
            foreach (var w in _lines.Where(o => !ReferenceEquals(o, l) && o.State == FishingLineState.Waiting).ToList())
            {
                _lines.Remove(w);
                // Each line goes to the front with its own bait and dry flag. Adding to the front
                // in list order leaves the last of these lines first.
                _queue.AddFirst((w.Viewer, w.Bait, w.Dry));
            }
            Emit(FishingEventKind.KrakenStarted, l.Viewer,
                $"THE KRAKEN took @{l.Viewer}'s bait! Everyone type #reel — it needs {c.KrakenReelers} reelers.", line: l);
        }
    }

    /// <summary>Picks which fish the bait found: a forced key first, then the
    /// rolled rarity tier, walking down the tiers until one has a fish.</summary>
    private FishSpecies? Roll(FishingLine l, long now, FishingConfig c)
    {
        var pool = c.Fish.Where(f => f.Enabled && _available(f)).ToList();

        if (ForceKey is string key)
        {
            ForceKey = null;
            // A forced key searches every configured fish, so it lands even a disabled or
            // unavailable species. The key is cleared first, so one that matches nothing is still
            // used up and the roll carries on.
            FishSpecies? forced = c.Fish.FirstOrDefault(f => f.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (forced != null) return forced;
        }

        // When a forced key matched, this line was never reached, so ForceRarity stays set for the
        // next bite.
        string rarity = ForceRarity ?? RollRarity(l.Bait, c);
        ForceRarity = null;

        // The Kraken only bites on bought bait, after its cooldown, and while
        // no Kraken is already on the line.
        bool kraken = c.Kraken && l.Bait != "free" && now >= KrakenReadyAt && KrakenUp() == null;

        // Walks from the rolled tier down to rank 0. If no tier down there has a fish, the hook
        // comes up empty.
        for (int r = FishRarity.Rank(rarity); r >= 0; r--)
        {
            string rr = FishRarity.Order[r];
            var tier = pool.Where(f => f.Rarity == rr).ToList();
            var boss = tier.Where(f => f.IsBoss).ToList();
            var normal = tier.Where(f => !f.IsBoss).ToList();
            // When bosses and ordinary fish share a tier, the Kraken takes 35% of the rolls. With
            // only bosses in the tier it always comes when allowed. When it isn't allowed, a
            // boss-only tier falls through to the tier below.
            if (boss.Count > 0 && kraken && (normal.Count == 0 || _rng.NextDouble() < 0.35))
                return boss[_rng.Next(boss.Count)];
            if (normal.Count > 0) return normal[_rng.Next(normal.Count)];
        }
        return null;
    }

    /// <summary>One spin of the prize odds before the weight is known: the
    /// rarity tier the bite lands in. A free cast's odds are capped at
    /// FreeCastMaxRarity.</summary>
    public string RollRarity(string bait, FishingConfig c)
    {
        // A new dictionary, so zeroing tiers for a free cast leaves the defaults alone.
        var odds = FishingDefaults.Odds(bait).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (bait == "free")
        {
            int max = FishRarity.Rank(c.FreeCastMaxRarity);  // the ceiling on a free cast's odds
            foreach (string k in odds.Keys.ToList())
                if (FishRarity.Rank(k) > max) odds[k] = 0;
        }
        double total = odds.Values.Sum();
        if (total <= 0) return "trash";
        // A weighted pick in FishRarity.Order. With weights 60, 30 and 10, x = 75 drops to 15
        // after the first tier and below zero at the second, which wins.
        double x = _rng.NextDouble() * total;
        foreach (string r in FishRarity.Order)
        {
            if (!odds.TryGetValue(r, out double w) || w <= 0) continue;
            x -= w;
            if (x <= 0) return r;
        }
        // Only reached when rounding leaves x a hair above zero after the last tier; the
        // highest-ranked tier with weight takes it.
        return odds.Where(kv => kv.Value > 0).Select(kv => kv.Key).OrderBy(FishRarity.Rank).Last();
    }

    /// <summary>The fight: how long the fish pulls and how hard. Progress meets
    /// 100% when the fish comes to the rod; the Kraken starts from zero.</summary>
    private void StartFight(FishingLine l, long now, FishingConfig c)
    {
        var (seconds, pull) = FishingDefaults.Fight(l.Fish!.Rarity, l.Boss);
        l.State = FishingLineState.Fighting;
        l.StateAt = now;
        // Ordinary fights start at StartProgress. The Kraken starts from 0 and stalls at 95 until
        // enough reelers are on.
        l.Progress = l.Boss ? 0 : StartProgress;
        l.Pull = pull;
        // Fractional milliseconds are dropped.
        l.FightEndsAt = now + (long)(seconds * 1000);
        if (!l.Boss)
            Emit(FishingEventKind.FightStarted, l.Viewer,
                $"@{l.Viewer} has a fish on! Type #reel to help pull it in.", line: l);
    }

    /// <summary>Resolves the prize (intensity/seconds/spins) from where the
    /// weight fell in the species' range, counts the helpers, marks dry casts as
    /// "dry", and adds the catch.</summary>
    private void Land(FishingLine l, long now)
    {
        FishSpecies fish = l.Fish!;
        var (intensity, seconds, spins, prizeText) = Resolve(fish.Prize, l.Fraction, WheelName);
        // Helpers are reelers other than the caster, so the caster's own #reel doesn't count.
        int helpers = l.Reelers.Count(r => !r.Equals(l.Viewer, StringComparison.OrdinalIgnoreCase));
        var cat = new FishCatch
        {
            Id = ++_nextId, GameId = _gameId, Viewer = l.Viewer,
            Key = fish.Key, Name = fish.Name, Rarity = fish.Rarity, Boss = fish.IsBoss,
            Kg = l.Kg, Fraction = l.Fraction, Bait = l.Bait,
            Helpers = helpers, At = now, Dry = l.Dry,
            Prize = fish.Prize.Clone(), Intensity = intensity, Seconds = seconds, Spins = spins,
            PrizeText = prizeText, Pay = l.Dry ? "dry" : "queued",
        };
        _catches.Add(cat);
        // Start doesn't reset SessionBest, so it spans games.
        if (SessionBest == null || cat.Kg > SessionBest.Kg) SessionBest = cat;
        l.State = FishingLineState.Landed;
        l.StateAt = now;
        l.RemoveAt = now + LandedShowMs;
        // A name with no first letter gets "a".
        string article = "aeiou".Contains(char.ToLowerInvariant(fish.Name.FirstOrDefault())) ? "an" : "a";
        string who = fish.IsBoss ? $"@{l.Viewer} and {l.Reelers.Count} reelers landed THE KRAKEN"
                                  : $"@{l.Viewer} landed {article} {fish.Name}";
        Emit(FishingEventKind.Landed, l.Viewer, $"{who} ({FormatKg(l.Kg)} kg) → {prizeText}", catch_: cat, line: l);
    }

    private void Lose(FishingLine l, long now)
    {
        l.State = FishingLineState.Lost;
        l.StateAt = now;
        l.RemoveAt = now + LostShowMs;
        // Only fights that get away are recorded; an empty hook in Bite adds no FishEscape.
        _escapes.Add(new FishEscape { Id = l.Id, Viewer = l.Viewer, Rarity = l.Fish?.Rarity ?? "", Key = l.Fish?.Key ?? "", Boss = l.Boss, Cut = l.Cut, At = now });
        string kind = l.Boss ? "THE KRAKEN pulled free and sank back down" : $"@{l.Viewer}'s {FishRarity.Name(l.Fish?.Rarity ?? "").ToLowerInvariant()} fish got away";
        Emit(FishingEventKind.Escaped, l.Viewer, l.Cut ? $"The streamer cut @{l.Viewer}'s line!" : kind, line: l);
    }

    // ────────────────────────────────────────────────────────── adapters (pure)

    // Intensity, seconds and spins are all read between the prize's bounds at
    // the SAME fraction of the catch's weight range. Seconds go in 0.5 s steps.
    public static (int Intensity, double Seconds, int Spins, string Text) Resolve(FishPrize p, double fraction, Func<int, string?>? wheelName = null)
    {
        // A NaN or infinite fraction counts as 0, the light end.
        double f = Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1);
        // A 20–80 intensity prize at fraction 0.25 gives 35. The result is held to 1–100 whatever
        // the prize says.
        int intensity = Math.Clamp((int)Math.Round(p.MinIntensity + (p.MaxIntensity - p.MinIntensity) * f), 1, 100);
        // Doubling, rounding and halving gives 0.5 s steps. A 3–9 s prize at fraction 0.55 reads
        // 6.3 and becomes 6.5. Math.Round goes to even on a tie, so 6.25 becomes 6.0.
        double seconds = Math.Clamp(Math.Round((p.MinSeconds + (p.MaxSeconds - p.MinSeconds) * f) * 2) / 2, 2, 15);
        int spins = Math.Clamp((int)Math.Round(p.MinSpins + (p.MaxSpins - p.MinSpins) * f), 1, 10);
        string text = p.Kind switch
        {
            "nothing" => "nothing, a free pass",
            "beep" => $"Beep for {seconds:0.#} s",
            "vibrate" => $"Vibrate {intensity}% for {seconds:0.#} s",
            "shock" => $"Shock {intensity}% for {seconds:0.#} s",
            "wheel" => $"{spins} spin{(spins == 1 ? "" : "s")} on {wheelName?.Invoke(p.WheelId) ?? $"Wheel {p.WheelId}"}",
            "tens" => "a TENS hit",
            "rage" => $"RAGE {p.RageProfile}",
            "triggerhappy" => "TRIGGER HAPPY",
            "openseason" => "OPEN SEASON",
            _ => p.Kind,
        };
        return (intensity, seconds, spins, text);
    }

    /// <summary>Rounds kg the way the board shows it: two decimals below 1 kg,
    /// one below 1000, whole beyond.</summary>
    public static double RoundKg(double kg) =>
        kg < 1 ? Math.Round(kg, 2)
        : kg < 1000 ? Math.Round(kg, 1)
        : Math.Round(kg);

    /// <summary>"0.34", "5.8", "472", "1,472" — catch lines and the board.</summary>
    public static string FormatKg(double kg) =>
        kg < 1 ? kg.ToString("0.00")
        : kg < 1000 ? kg.ToString("0.#")
        : kg.ToString("#,0");

    // ────────────────────────────────────────────────────────── snapshot

    private FishingLine? ActiveFight() => _lines.FirstOrDefault(l => l.State == FishingLineState.Fighting);

    /// <summary>The Kraken from its bite to the end of its fight: while it is on
    /// the line, no other lines enter.</summary>
    private FishingLine? KrakenUp() => _lines.FirstOrDefault(l => l.Boss && l.State is FishingLineState.Bite or FishingLineState.Hooked or FishingLineState.Fighting);

    public FishingSnapshot Snapshot()
    {
        // The lists are new, but the FishCatch objects in them are the engine's own.
        lock (_lock) return new FishingSnapshot
        {
            Now = Now, Phase = Phase, GameId = _gameId, StartedAt = StartedAt,
            CastUntil = CastUntil, ClosedAt = ClosedAt, ResultsUntil = ResultsUntil,
            FrenzyUntil = FrenzyUntil, Dry = GameDry, StartedBy = StartedBy, EndReason = EndReason,
            Casts = Casts, KrakenReadyAt = KrakenReadyAt,  // the Kraken line on the board
            Lines = _lines.Select(l => new FishingLineView
            {
                Id = l.Id,
                Slot = l.Slot, Viewer = l.Viewer, Bait = l.Bait, State = l.State,
                StateAt = l.StateAt, BiteAt = l.BiteAt,
                Key = l.Fish?.Key ?? "", Name = l.Fish?.Name ?? "", Rarity = l.Fish?.Rarity ?? "",
                Kg = l.Kg, Progress = l.Progress, FightEndsAt = l.FightEndsAt,
                Reelers = l.Reelers.Count, Boss = l.Boss, Cut = l.Cut, Dry = l.Dry,
            }).ToList(),
            Queue = _queue.Select(q => q.Viewer).ToList(),
            Catches = _catches.ToList(),
            Escapes = _escapes.ToList(),
            SessionBest = SessionBest,
        };
    }

    /// <summary>This game's catches, biggest first — the results board.</summary>
    public List<FishCatch> CatchesOf(long gameId)
    {
        lock (_lock)
            return _catches.Where(c => c.GameId == gameId).OrderByDescending(c => c.Kg).ToList();
    }

    // ────────────────────────────────────────────────────────── infrastructure

    private void Emit(FishingEventKind kind, string viewer, string text, FishCatch? catch_ = null, FishingLine? line = null)
        => _events.Add(new FishingEvent { Kind = kind, Viewer = viewer, Text = text, Catch = catch_, Line = line, GameId = _gameId });

    private List<FishingEvent> Drain()
    {
        // Copied before clearing, so each event is handed out once.
        var events = _events.ToList();
        _events.Clear();
        return events;
    }

    /// <summary>h:mm:ss from an hour up, m:ss below.</summary>
    public static string Clock(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // 90 000 ms gives "1:30" and 3 725 000 gives "1:02:05"; negatives show as 0:00.
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }
}
