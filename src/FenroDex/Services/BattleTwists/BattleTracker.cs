using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FenroDex.Services.BattleTwists;

/// <summary>
/// Follows the streamer's TikTok battles from the connector's <c>battle</c>, <c>battle_score</c> and
/// <c>battle_task</c> messages (README, "Connector messages") and tells the battle twists what happens:
/// a battle starts, the scores move, the lead changes hands, TikTok's bonus round comes and goes, the battle ends.
/// Events are raised on the thread that calls <see cref="Handle"/> or <see cref="Tick"/>.
/// </summary>
public sealed class BattleTracker
{
    /// <summary>How long a new leader must hold before the lead counts as changed.</summary>
    public static readonly TimeSpan LeadConfirmTime = TimeSpan.FromSeconds(3);

    /// <summary>How long past its planned end a battle that TikTok never ended is kept.</summary>
    public static readonly TimeSpan EndGrace = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private readonly Func<DateTime> _utcNow;
    private int _pendingLeader;
    private DateTime _pendingSinceUtc;
    private bool _bonusWasActive;

    public BattleTracker(Func<DateTime>? utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);

    /// <summary>The streamer's own TikTok username: which of a battle's anchors is "me".</summary>
    public string MyUsername { get; set; } = "";

    /// <summary>The battle being watched, or null between battles.</summary>
    public BattleSnapshot? Current { get; private set; }

    /// <summary>-1 behind, 0 level, 1 ahead: the leader once it has held for <see cref="LeadConfirmTime"/>.</summary>
    public int ConfirmedLeader { get; private set; }

    public event Action<string>? Log;
    public event Action<BattleSnapshot>? Started;
    public event Action<BattleSnapshot>? ScoreChanged;
    /// <summary>The confirmed leader changed; the flag is true when we held the lead and no longer do.</summary>
    public event Action<BattleSnapshot, bool>? LeadChanged;
    /// <summary>The other side went ahead.</summary>
    public event Action<BattleSnapshot>? FellBehind;
    public event Action<BattleSnapshot>? BonusChanged;
    public event Action<BattleEnded>? Ended;

    /// <summary>Takes one connector message of type battle, battle_score or battle_task.</summary>
    public void Handle(string type, JsonElement msg)
    {
        lock (_gate)
        {
            switch (type)
            {
                case "battle": OnBattle(msg); break;
                case "battle_score": OnScore(msg); break;
                case "battle_task": OnTask(msg); break;
            }
        }
    }

    /// <summary>Called about once a second: confirms a lead change, notices the end of a bonus round,
    /// and ends a battle that is long past its end without TikTok saying so.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            var snap = Current;
            if (snap == null) return;
            var now = _utcNow();
            if (now > snap.StartedUtc.AddSeconds(Math.Max(60, snap.DurationSeconds)) + EndGrace)
            {
                Log?.Invoke($"Battle {snap.BattleId} is long past its end and TikTok never closed it — treating it as over.");
                Finish(snap, null);
                return;
            }
            if (_bonusWasActive && !snap.BonusActive)
            {
                _bonusWasActive = false;
                BonusChanged?.Invoke(snap);
            }
            ConfirmLead(snap, now);
        }
    }

    private void OnBattle(JsonElement msg)
    {
        var battleId = Str(msg, "battleId");
        var anchors = msg.TryGetProperty("anchors", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => new BattleAnchor(Str(x, "userId"), Str(x, "username"), Str(x, "nickname"))).ToList()
            : new List<BattleAnchor>();
        var current = Current != null && Current.BattleId == battleId ? Current : null;

        var me = current?.Me ?? FindMe(anchors);
        if (me == null)
        {
            Log?.Invoke($"Battle {battleId}: none of its streamers is @{MyUsername.TrimStart('@')} — not followed.");
            return;
        }
        var opponent = anchors.FirstOrDefault(x => x.UserId != me.UserId) ?? current?.Opponent;
        var started = msg.TryGetProperty("startedAt", out var s) && s.TryGetDateTime(out var t) ? t.ToUniversalTime() : _utcNow();
        var snap = (current ?? new BattleSnapshot(battleId, me, opponent, anchors.Count == 2, 0, 0, false, started, 0,
            Array.Empty<BattleGifter>(), 1, DateTime.MinValue)) with
        {
            Opponent = opponent,
            OneVsOne = anchors.Count > 0 ? anchors.Count == 2 : current?.OneVsOne ?? false,
            StartedUtc = started,
            DurationSeconds = msg.TryGetProperty("durationSeconds", out _) ? Int(msg, "durationSeconds") : current?.DurationSeconds ?? 0,
        };

        if (Str(msg, "status") == "ended")
        {
            if (current == null && Current != null) return;
            Finish(snap, msg.TryGetProperty("results", out var r) && r.ValueKind == JsonValueKind.Array ? r : null);
            return;
        }
        if (current == null && Current != null) Log?.Invoke("A new battle started before the last one ended.");
        Current = snap;
        if (current != null) { ScoreChanged?.Invoke(snap); return; }
        ConfirmedLeader = 0;
        _pendingLeader = 0;
        _bonusWasActive = false;
        Log?.Invoke($"Battle {battleId} started vs {opponent?.Label ?? "?"} ({snap.DurationSeconds}s).");
        Started?.Invoke(snap);
    }

    private void OnScore(JsonElement msg)
    {
        var snap = Current;
        if (snap == null || Str(msg, "battleId") != snap.BattleId) return;
        if (!msg.TryGetProperty("scores", out var scores) || scores.ValueKind != JsonValueKind.Array) return;
        JsonElement? mine = null, theirs = null;
        foreach (var side in scores.EnumerateArray())
        {
            var id = Str(side, "userId");
            if (id == snap.Me.UserId) mine = side;
            else if (snap.Opponent != null && id == snap.Opponent.UserId) theirs = side;
        }
        if (mine == null) return;

        var gifters = mine.Value.TryGetProperty("topGifters", out var g) && g.ValueKind == JsonValueKind.Array
            ? g.EnumerateArray().Select(x => new BattleGifter(Str(x, "userId"), Str(x, "nickname"), Int(x, "score")))
                .OrderByDescending(x => x.Score).ToList()
            : snap.MyTopGifters;
        var next = snap with
        {
            MyScore = Int(mine.Value, "score"),
            TheirScore = theirs == null ? snap.TheirScore : Int(theirs.Value, "score"),
            ScoresKnown = snap.ScoresKnown || theirs != null,
            MyTopGifters = gifters,
        };
        Current = next;
        if (next.MyScore != snap.MyScore || next.TheirScore != snap.TheirScore || next.ScoresKnown != snap.ScoresKnown
            || !next.MyTopGifters.SequenceEqual(snap.MyTopGifters))
            ScoreChanged?.Invoke(next);
        ConfirmLead(next, _utcNow());
    }

    private void OnTask(JsonElement msg)
    {
        var snap = Current;
        if (snap == null || Str(msg, "battleId") != snap.BattleId || Str(msg, "phase") != "settle") return;
        var multiplier = Math.Max(1, Int(msg, "bonusMultiplier"));
        var ends = msg.TryGetProperty("bonusEndsAt", out var e) && e.TryGetDateTime(out var t) ? t.ToUniversalTime() : DateTime.MinValue;
        Current = snap with { BonusMultiplier = multiplier, BonusEndsUtc = ends };
        _bonusWasActive = Current.BonusActive;
        Log?.Invoke(_bonusWasActive
            ? $"TikTok bonus round: x{multiplier} for your side until {ends:HH:mm:ss} UTC."
            : $"Battle task {Str(msg, "result")} — no bonus round for your side.");
        BonusChanged?.Invoke(Current);
    }

    /// <summary>Raises the lead events once a new leader has held for <see cref="LeadConfirmTime"/>.</summary>
    private void ConfirmLead(BattleSnapshot snap, DateTime now)
    {
        int leader = snap.Leader;
        if (leader == ConfirmedLeader) { _pendingLeader = leader; return; }
        if (leader != _pendingLeader) { _pendingLeader = leader; _pendingSinceUtc = now; return; }
        if (now - _pendingSinceUtc < LeadConfirmTime) return;
        int was = ConfirmedLeader;
        ConfirmedLeader = leader;
        Log?.Invoke(leader > 0 ? "You took the lead." : leader < 0 ? "They went ahead." : "The scores are level.");
        LeadChanged?.Invoke(snap, was > 0);
        if (leader < 0) FellBehind?.Invoke(snap);
    }

    /// <summary>Ends the battle: our result from TikTok's results when it sent them, else from the last scores.</summary>
    private void Finish(BattleSnapshot snap, JsonElement? results)
    {
        int my = snap.MyScore, their = snap.TheirScore;
        BattleResultKind? kind = null;
        if (results != null)
        {
            foreach (var r in results.Value.EnumerateArray())
            {
                var id = Str(r, "userId");
                if (id == snap.Me.UserId)
                {
                    my = Int(r, "score");
                    kind = Str(r, "result") switch { "won" => BattleResultKind.Won, "lost" => BattleResultKind.Lost, _ => BattleResultKind.Draw };
                }
                else if (snap.Opponent != null && id == snap.Opponent.UserId) their = Int(r, "score");
            }
        }
        kind ??= !snap.ScoresKnown || my == their ? BattleResultKind.Draw : my > their ? BattleResultKind.Won : BattleResultKind.Lost;
        Current = null;
        ConfirmedLeader = 0;
        _pendingLeader = 0;
        _bonusWasActive = false;
        Log?.Invoke($"Battle {snap.BattleId} ended: {kind} {my}–{their}.");
        Ended?.Invoke(new BattleEnded(snap.BattleId, kind.Value, my, their, snap.Opponent));
    }

    private BattleAnchor? FindMe(List<BattleAnchor> anchors)
    {
        var me = MyUsername.Trim().TrimStart('@');
        return me.Length == 0 ? null
            : anchors.FirstOrDefault(x => string.Equals(x.Username, me, StringComparison.OrdinalIgnoreCase));
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int)Math.Clamp(v.GetDouble(), int.MinValue, int.MaxValue) : 0;
}
