/*
 * Builds the JSON snapshot that the overlay reads, and defines the effect, round-request and bet
 * records that the Plinko runner works with. Build reads the active preset, a runner snapshot and
 * the board rounds. It turns runner-clock times into wall time by adding one offset, then fills
 * nested view objects whose lists are capped in size. Ball and effect data are read inside
 * runner.WithLock, and StatusOf turns each effect's state into the status string stored under that
 * effect's id. SystemPlinkoClock supplies the tick-based time that those offsets are applied to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

/// <summary>
/// Serialized shape of one overlay update; the JsonPropertyName attributes fix the short lowercase
/// keys the overlay reads, so renaming a property in C# does not change the wire format, but
/// changing an attribute does.
/// </summary>
public sealed class PlinkoOverlayState
{
    [JsonPropertyName("tpl")] public int Tpl { get; set; }
    /// <summary>
    /// Copied from Build's writeId argument, letting a reader tell one written snapshot from
    /// another.
    /// </summary>
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("session")] public long Session { get; set; }
    /// <summary>
    /// Wall-clock milliseconds: the runner's tick time from the snapshot plus the offset passed to
    /// Build.
    /// </summary>
    [JsonPropertyName("now")] public long Now { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("preset")] public OPreset Preset { get; set; } = new();
    [JsonPropertyName("game")] public OGame? Game { get; set; }
    [JsonPropertyName("round")] public ORound? Round { get; set; }
    [JsonPropertyName("slots")] public List<OSlot> Slots { get; set; } = new();
    [JsonPropertyName("balls")] public List<OBall> Balls { get; set; } = new();
    /// <summary>
    /// Keyed by the effect id as a string and holding StatusOf's text; only effects linked to a
    /// ball in the board rounds get an entry.
    /// </summary>
    [JsonPropertyName("effects")] public Dictionary<string, string> Effects { get; set; } = new();
    [JsonPropertyName("paused")] public string? Paused { get; set; }
    [JsonPropertyName("cancelledAt")] public long CancelledAt { get; set; }
    /// <summary>
    /// Null unless the shown preset is chaos with the charge meter on; otherwise the fraction of
    /// charge toward a bonus, e.g. charge 3 of 4 gives 0.75, while a ChargeToBonus of 0 is treated
    /// as 1 so charge 3 clamps to 1.
    /// </summary>
    [JsonPropertyName("charge")] public double? Charge { get; set; }
    [JsonPropertyName("waiting")] public int Waiting { get; set; }
    [JsonPropertyName("sinceJackpot")] public int SinceJackpot { get; set; }
    [JsonPropertyName("leaderboard")] public List<OLeader> Leaderboard { get; set; } = new();
    [JsonPropertyName("sound")] public bool Sound { get; set; }
    [JsonPropertyName("volume")] public int Volume { get; set; }
    [JsonPropertyName("sessionBalls")] public int SessionBalls { get; set; }
    /// <summary>
    /// The full queue length, while Queue below holds at most the first six entries.
    /// </summary>
    [JsonPropertyName("queued")] public int Queued { get; set; }
    [JsonPropertyName("queue")] public List<OQueued> Queue { get; set; } = new();

    public sealed class OQueued
    {
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "shock";
        /// <summary>
        /// True when the queued item carries any reason text.
        /// </summary>
        [JsonPropertyName("wait")] public bool Wait { get; set; }
    }

    public sealed class OGame
    {
        /// <summary>
        /// Set from cfg.Game.IsTimed: "timed" or "always".
        /// </summary>
        [JsonPropertyName("mode")] public string Mode { get; set; } = "timed";
        [JsonPropertyName("phase")] public string Phase { get; set; } = "off";
        [JsonPropertyName("startedAt")] public long StartedAt { get; set; }
        /// <summary>
        /// Zero when the game has no end (long.MaxValue), rather than adding the wall offset to the
        /// largest long.
        /// </summary>
        [JsonPropertyName("endsAt")] public long EndsAt { get; set; }
        [JsonPropertyName("betEndsAt")] public long BetEndsAt { get; set; }
        [JsonPropertyName("resultsUntil")] public long ResultsUntil { get; set; }
        [JsonPropertyName("lastCall")] public bool LastCall { get; set; }
        [JsonPropertyName("finale")] public bool Finale { get; set; }
        [JsonPropertyName("drops")] public int Drops { get; set; }
        [JsonPropertyName("balls")] public int Balls { get; set; }
        [JsonPropertyName("jackpots")] public int Jackpots { get; set; }
        [JsonPropertyName("poolBalls")] public int PoolBalls { get; set; }
        /// <summary>
        /// Build keeps at most 8 pool players, 5 top entries and 5 winners.
        /// </summary>
        [JsonPropertyName("pool")] public List<OPlayer> Pool { get; set; } = new();
        [JsonPropertyName("top")] public List<OLeader> Top { get; set; } = new();
        [JsonPropertyName("winners")] public List<OWinner> Winners { get; set; } = new();
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("holding")] public bool Holding { get; set; }
        [JsonPropertyName("banked")] public int Banked { get; set; }
        [JsonPropertyName("paying")] public string Paying { get; set; } = "";
    }

    public sealed class OPlayer
    {
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("balls")] public int Balls { get; set; }
        [JsonPropertyName("gold")] public bool Gold { get; set; }
    }

    public sealed class OWinner
    {
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("label")] public string Label { get; set; } = "";
    }

    public sealed class OPreset
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("mode")] public string Mode { get; set; } = "classic";
        [JsonPropertyName("rows")] public int Rows { get; set; } = 10;
        [JsonPropertyName("theme")] public string Theme { get; set; } = "arc";
        /// <summary>
        /// Taken from the look settings, not the preset: "reduced" when ReduceMotion is set.
        /// </summary>
        [JsonPropertyName("motion")] public string Motion { get; set; } = "full";
        [JsonPropertyName("oddsStrip")] public bool OddsStrip { get; set; }
        [JsonPropertyName("chaos")] public bool Chaos { get; set; }
        [JsonPropertyName("width")] public int Width { get; set; } = 90;
    }

    public sealed class OSlot
    {
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("sub")] public string Sub { get; set; } = "";
        /// <summary>
        /// "jackpot" for jackpot slots, otherwise the outcome kind name.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "safe";
        [JsonPropertyName("color")] public string Color { get; set; } = "#e9e2cf";
        [JsonPropertyName("jackpot")] public bool Jackpot { get; set; }
        /// <summary>
        /// Text for the probability of a standard ball landing in this slot.
        /// </summary>
        [JsonPropertyName("odds")] public string Odds { get; set; } = "";
        [JsonPropertyName("anim")] public string Anim { get; set; } = "pop";
    }

    public sealed class ORound
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("gift")] public string Gift { get; set; } = "";
        [JsonPropertyName("count")] public int Count { get; set; }
        [JsonPropertyName("diamonds")] public long Diamonds { get; set; }
        [JsonPropertyName("balls")] public int Balls { get; set; }
        [JsonPropertyName("startedAt")] public long StartedAt { get; set; }
        [JsonPropertyName("endsBy")] public long EndsBy { get; set; }
        [JsonPropertyName("tier")] public string Tier { get; set; } = "normal";
        [JsonPropertyName("dry")] public bool Dry { get; set; }
        [JsonPropertyName("bonus")] public bool Bonus { get; set; }
        [JsonPropertyName("done")] public bool Done { get; set; }
        [JsonPropertyName("cancelled")] public bool Cancelled { get; set; }
        [JsonPropertyName("drop")] public int Drop { get; set; }
        [JsonPropertyName("players")] public List<OPlayer> Players { get; set; } = new();
    }

    public sealed class OBall
    {
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("type")] public string Type { get; set; } = "standard";
        [JsonPropertyName("twin")] public bool Twin { get; set; }
        /// <summary>
        /// Defaults to -1 when the ball has no split row.
        /// </summary>
        [JsonPropertyName("split")] public int Split { get; set; } = -1;
        /// <summary>
        /// One letter per row: 'R' for a step of 1 and 'L' for any other value.
        /// </summary>
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("slot")] public int Slot { get; set; }
        /// <summary>
        /// The sent label when the effect is Sent or Acknowledged and that label is non-empty, else
        /// the effect's label, else empty.
        /// </summary>
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "safe";
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("anim")] public string Anim { get; set; } = "pop";
        [JsonPropertyName("releaseAt")] public long ReleaseAt { get; set; }
        [JsonPropertyName("entry")] public int Entry { get; set; }
        [JsonPropertyName("row")] public int Row { get; set; }
        [JsonPropertyName("fall")] public int Fall { get; set; }
        [JsonPropertyName("slow")] public bool Slow { get; set; }
        /// <summary>
        /// The id of the ball's effect, which matches a key in Effects when that effect is found.
        /// </summary>
        [JsonPropertyName("fx")] public long Fx { get; set; }
        [JsonPropertyName("jackpot")] public bool Jackpot { get; set; }
        [JsonPropertyName("near")] public bool Near { get; set; }
        /// <summary>
        /// Null unless the outcome is a challenge; an empty challenge text becomes "Chat
        /// challenge".
        /// </summary>
        [JsonPropertyName("challenge")] public string? Challenge { get; set; }
        [JsonPropertyName("secs")] public int Secs { get; set; }
    }

    public sealed class OLeader
    {
        [JsonPropertyName("user")] public string User { get; set; } = "";
        [JsonPropertyName("balls")] public int Balls { get; set; }
        [JsonPropertyName("jackpots")] public int Jackpots { get; set; }
        [JsonPropertyName("best")] public string Best { get; set; } = "";
    }

    /// <summary>The status string the overlay uses. 'held:reason'
    /// carries the reason in the status, so a held fx needs no schema
    /// change.</summary>
    public static string StatusOf(PlinkoEffect e)
    {
        // A scheduled effect whose reason starts with "Waiting" reports "waiting"; any state not
        // listed reports "shown".
        var status = e.State switch
        {
            PlinkoEffectState.Scheduled => e.Reason.StartsWith("Waiting", StringComparison.Ordinal)
                ? "waiting" : "scheduled",
            PlinkoEffectState.Sent => "sent",
            PlinkoEffectState.Acknowledged => "acknowledged",
            PlinkoEffectState.Held => "held",
            PlinkoEffectState.Late => "late",
            PlinkoEffectState.Cancelled => "cancelled",
            PlinkoEffectState.Failed => "failed",
            _ => "shown"
        };
        // Only Held carries its reason, e.g. Held with "Sound is off" gives "held:Sound is off",
        // while Held with no reason gives plain "held"; reasons on other states are dropped.
        return status + (e.Reason.Length > 0 && e.State == PlinkoEffectState.Held ? ":" + e.Reason : "");
    }

    /// <summary>
    /// Assembles a full snapshot; times in the result are wall times, while cancelledAtWall is used
    /// as given.
    /// </summary>
    public static PlinkoOverlayState Build(PlinkoRunner runner, PlinkoConfig cfg, PlinkoCaps caps,
        int tpl, long writeId, long wallOffsetMs, bool enabled, string? paused, long cancelledAtWall)
    {
        // Turns runner-clock milliseconds into wall milliseconds by adding the fixed offset.
        long Wall(long t) => t + wallOffsetMs;
        var preset = cfg.ActivePreset;
        var view = runner.Snapshot();
        var rounds = runner.BoardRounds();
        var live = rounds.LastOrDefault();
        // The newest board round's preset wins over the configured one, so slots and board
        // settings match the round on screen even after the config changes.
        var shown = live?.Preset ?? preset;
        var st = new PlinkoOverlayState
        {
            Tpl = tpl,
            Id = writeId,
            Session = runner.SessionSeed,
            Now = Wall(view.Now),
            Enabled = enabled,
            Paused = paused,
            CancelledAt = cancelledAtWall,
            Waiting = view.WaitingBalls,
            SinceJackpot = view.SinceJackpot,
            Sound = cfg.Look.Sound,
            Volume = cfg.Look.SoundVolume,
            Preset = new OPreset
            {
                Id = shown.Id,
                Mode = shown.Mode,
                Rows = shown.Rows, Theme = shown.Theme,
                Motion = cfg.Look.ReduceMotion ? "reduced" : "full",
                OddsStrip = shown.ShowOddsStrip,
                Chaos = shown.IsChaos, Width = cfg.Look.Width
            },
            Charge = shown.IsChaos && shown.Chaos.ChargeMeter
                ? Math.Clamp((double)view.Charge / Math.Max(1, shown.Chaos.ChargeToBonus), 0, 1)
                : (double?)null,
            SessionBalls = view.Stats.Balls,
            Queued = view.Queue.Count,
            Queue = view.Queue.Take(6).Select(q => new OQueued
            {
                User = q.Viewer, Label = q.Label,
                Kind = PlinkoOutcomes.KindName(q.Kind), Wait = q.Reason.Length > 0
            }).ToList()
        };
        // Game data comes from the snapshot, while the mode and finale flags come from the current
        // config.
        var g = view.Game;
        st.Game = new OGame
        {
            Mode = cfg.Game.IsTimed ? "timed" : "always",
            Phase = g.Phase switch
            {
                PlinkoGamePhase.Betting => "betting",
                PlinkoGamePhase.Dropping => "dropping",
                PlinkoGamePhase.Results => "results",
                _ => "off"
            },
            StartedAt = Wall(g.StartedAt),
            EndsAt = g.EndsAt == long.MaxValue ? 0 : Wall(g.EndsAt),
            BetEndsAt = Wall(g.BetEndsAt),
            ResultsUntil = Wall(g.ResultsUntil),
            LastCall = g.LastCall,
            Finale = cfg.Game.FinaleDoubleBalls,
            Drops = g.Drops,
            Balls = g.Balls,
            Jackpots = g.Jackpots,
            PoolBalls = g.PoolBalls,
            Pool = g.Pool.Take(8).Select(p => new OPlayer
            {
                User = p.Viewer, Balls = p.Balls, Gold = p.Gold
            }).ToList(),
            Top = g.Top.Take(5).Select(v => new OLeader
            {
                User = v.Viewer, Balls = v.Balls, Jackpots = v.Jackpots, Best = v.Best
            }).ToList(),
            Winners = g.JackpotWinners.Take(5).Select(w => new OWinner
            {
                User = w.Viewer, Label = w.Label
            }).ToList(),
            Reason = g.EndReason,
            Holding = g.Holding,
            Banked = g.JackpotsBanked,
            Paying = g.JackpotPaying
        };

        // The loop is inclusive, so a board with n rows has n+1 slots, e.g. 10 rows give 11 slots.
        for (var r = 0; r <= shown.Rows; r++)
        {
            var slot = shown.SlotAt(r);
            var (label, sub) = PlinkoOutcomes.BoardLabel(slot, caps, r);
            // This outcome is built only to get the slot's kind name; it is not a played result.
            var outcome = PlinkoOutcomes.FromSlot(slot, r, slot.IsJackpot, false, null);
            st.Slots.Add(new OSlot
            {
                Label = label, Sub = sub,
                Kind = slot.IsJackpot ? "jackpot" : PlinkoOutcomes.KindName(outcome.Kind),
                Color = PlinkoOutcomes.Colour(slot, r),
                Jackpot = slot.IsJackpot,
                Odds = PlinkoOdds.StripText(PlinkoOdds.SlotProbability(shown, r, "standard", false)),
                Anim = slot.Animation
            });
        }

        // Same pick as live above: the last board round, or none when there are no rounds.
        var current = rounds.LastOrDefault();
        if (current != null)
        {
            // Done is true once the round is Finished or Cancelled; players are capped at 8.
            st.Round = new ORound
            {
                Id = current.Id,
                User = current.Viewer, Gift = current.Gift,
                Count = current.Count, Diamonds = current.Diamonds,
                Balls = current.BallCount,
                StartedAt = Wall(current.T0), EndsBy = Wall(current.MaxEnd),
                Tier = current.Tier, Dry = current.IsDry, Bonus = current.IsBonus,
                Done = current.State is PlinkoRoundState.Finished or PlinkoRoundState.Cancelled,
                Cancelled = current.Cancelled,
                Drop = current.Root.DropNumber,
                Players = current.Players.Take(8).Select(p => new OPlayer
                {
                    User = p.Viewer, Balls = p.Balls, Gold = p.Gold
                }).ToList()
            };
        }

        // Ball lifetime: the rounds this overlay has shown.
        runner.WithLock(() =>
        {
            // Balls from every board round are listed, not only the current one, each with its
            // effect looked up while the runner lock is held.
            foreach (var round in rounds)
                foreach (var ball in round.Balls)
                {
                    // Finds the effect by id; when none matches, the ball's own outcome is used
                    // below.
                    var effect = round.Effects.FirstOrDefault(x => x.Id == ball.EffectId);
                    var outcome = effect?.Outcome ?? ball.Outcome;
                    // The user falls back to the round's viewer when the ball has none.
                    st.Balls.Add(new OBall
                    {
                        Key = ball.Key, Type = ball.Type,
                        Twin = ball.IsTwin, Split = ball.SplitRow,
                        Path = string.Concat(ball.Path.Select(x => x == 1 ? 'R' : 'L')),
                        Slot = ball.Slot, ReleaseAt = Wall(ball.ReleaseAt),
                        Entry = ball.Tier.EntryMs, Row = ball.Tier.RowMs,
                        Fall = ball.Tier.FallMs, Slow = ball.Slow, Fx = ball.EffectId,
                        Label = effect?.State is PlinkoEffectState.Sent or PlinkoEffectState.Acknowledged
                            && effect.SentLabel.Length > 0 ? effect.SentLabel : effect?.Label ?? "",
                        Kind = PlinkoOutcomes.KindName(outcome.Kind),
                        Jackpot = outcome.IsJackpotWin, Near = outcome.IsNearJackpot,
                        User = ball.Viewer.Length > 0 ? ball.Viewer : round.Viewer,
                        Challenge = outcome.Kind == PlinkoOutcomeKind.Challenge
                            ? (outcome.ChallengeText.Length > 0 ? outcome.ChallengeText : "Chat challenge")
                            : null,
                        Secs = outcome.ChallengeSeconds,
                        Anim = outcome.IsJackpotWin ? "jackpot" : outcome.Animation
                    });
                    // Balls that share an effect id write the same entry, so the later write
                    // replaces an equal value.
                    if (effect != null)
                        st.Effects[effect.Id.ToString()] = StatusOf(effect);
                }
            // The returned value is not used; WithLock is given a delegate that returns one.
            return 0;
        });

        // Left empty unless the look settings show the leaderboard and it has entries; at most
        // five are kept, and Best is not filled.
        if (cfg.Look.ShowLeaderboard && view.Leaderboard.Count > 0)
            st.Leaderboard = view.Leaderboard.Take(5).Select(v => new OLeader
            {
                User = v.Viewer, Balls = v.Balls, Jackpots = v.Jackpots
            }).ToList();

        return st;
    }
}

/// <summary>Tick-count clock for the runner.</summary>
public sealed class SystemPlinkoClock : IPlinkoClock
{
    /// <summary>
    /// Milliseconds since system start; this time is monotonic but not wall time, which is why
    /// Build adds an offset.
    /// </summary>
    public long NowMs => Environment.TickCount64;
}

/// <summary>
/// One scheduled output tied to a ball; the state, timing and label setters are internal, so
/// outside code can only read them, except Label.
/// </summary>
public sealed class PlinkoEffect
{
    public long Id { get; init; }
    public string BallKey { get; init; } = string.Empty;
    public string Viewer { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public PlinkoOutcome Outcome { get; init; } = new();
    public long RoundId { get; init; }
    public long LandAt { get; init; }
    public long DueAt { get; init; }
    public bool IsDevice { get; init; }
    public bool IsDry { get; init; }
    public long RoundEnd { get; init; }
    /// <summary>
    /// Starts as Scheduled; StatusOf maps each state to the overlay's status string.
    /// </summary>
    public PlinkoEffectState State { get; internal set; } = PlinkoEffectState.Scheduled;
    /// <summary>Why the effect is held back. 'held:Sound is off' — the
    /// reason rides in the overlay status string.</summary>
    public string Reason { get; internal set; } = string.Empty;
    public long SentAt { get; internal set; }
    public long DispatchedAt { get; internal set; }
    /// <summary>
    /// Comes from Cts, so cancelling that source signals every holder of this token.
    /// </summary>
    public CancellationToken Token => Cts.Token;
    internal CancellationTokenSource Cts { get; init; } = new();
    internal bool IsInFlight { get; set; }
    public bool Landed { get; internal set; }
    public bool Banked { get; internal set; }
    public long ReleasedAt { get; internal set; }
    /// <summary>What actually reached the wire and the screen.</summary>
    public string SentLabel { get; internal set; } = string.Empty;
    public PlinkoGateDecision? Decision { get; internal set; }
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// A shallow copy: Outcome, Decision and the cancellation source are shared with the original,
    /// so cancelling through the copy also cancels the original.
    /// </summary>
    public PlinkoEffect Copy() => (PlinkoEffect)MemberwiseClone();
}

public sealed class PlinkoRoundRequest
{
    /// <summary>Forces one exact outcome slot; -1 follows the
    /// configured picker.</summary>
    public int ForceSlot { get; init; } = -1;
    public string EventKey { get; init; } = string.Empty;
    public string Viewer { get; init; } = "viewer";
    public string GiftName { get; init; } = "Gift";
    public int GiftId { get; init; }
    public int Count { get; init; } = 1;
    public int UnitDiamonds { get; init; }
    public bool Dry { get; init; }
    public bool IsBonus { get; init; }
    /// <summary>
    /// Null leaves the ball mix to the runner.
    /// </summary>
    public Dictionary<string, int>? Mix { get; init; }
    public bool ForceTurbo { get; init; }
    public PlinkoRound? Parent { get; init; }
    public List<PlinkoBet>? Bets { get; init; }
    /// <summary>The drop number to show on the board.</summary>
    public int DropNumber { get; init; }
}

/// <summary>
/// One bet message; Mix keys ignore case, so keys that differ only in case share one count.
/// </summary>
public sealed class PlinkoBet
{
    public string EventKey { get; init; } = string.Empty;
    public string Viewer { get; init; } = "viewer";
    public string GiftName { get; set; } = "Gift";
    public int Count { get; set; } = 1;
    public int GiftId { get; set; }
    public int UnitDiamonds { get; set; }
    public long Diamonds { get; set; }
    public long Value { get; set; }
    /// <summary>How many gifts this message combined.</summary>
    public int Gifts { get; set; } = 1;
    public Dictionary<string, int> Mix { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Open { get; set; }
    public bool Finale { get; set; }
    /// <summary>
    /// The total of all mix counts, e.g. entries of 2 and 3 give 5, and an empty mix gives 0.
    /// </summary>
    public int Balls => Mix.Values.Sum();
}
