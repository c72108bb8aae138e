using FenroDex.Models;

namespace FenroDex.Services.ShockBox;

/// <summary>
/// The ShockBox game: sixteen cases are packed from a prize pool and the player
/// holds one of them. Cases are opened over five rounds - 4, 4, 3, 2 and 1 - and
/// after each round the House makes an offer: take it now, or risk the rest.
/// Taking ends the game with the offered prize. Risking through every offer
/// leaves two cases, and the player keeps their own or swaps to the other.
///
/// The offer follows the average value of the cases still sealed, scaled by the
/// round and a little noise, and is capped by <see cref="MaxOfferPercent"/>.
///
/// Either the player decides alone or chat votes; when time runs out a vote
/// winner, or a random legal move, is taken.
/// </summary>
public sealed class ShockBoxGame
{
    public const int CaseCount = 16;
    /// <summary>
    /// Commands are ignored for this long after a case opens.
    /// </summary>
    public const int RevealMs = 1800;

    /// <summary>Cases opened per round: 4, 4, 3, 2 and 1.</summary>
    public static readonly int[] Rounds = [4, 4, 3, 2, 1];

    /// <summary>The share of the sealed cases' average value the House offers,
    /// by round.</summary>
    public static readonly double[] Factors = [0.80, 0.90, 1.00, 1.05, 1.10];

    private readonly Func<ShockBoxConfig> _cfg;
    private readonly Func<long> _clock;
    private readonly Random _rng;
    /// <summary>
    /// Guards all mutable state, _pending included. The private Do* methods assume the caller holds
    /// it.
    /// </summary>
    private readonly object _lock = new();

    private SbPhase _phase = SbPhase.Off;
    private int _gameId;
    private string _player = string.Empty;
    private bool _chat;
    private bool _dry;
    private SbCase[] _cases = [];
    private int _mine;
    private int _round;
    private int _toOpen;
    private int _lastOpened;
    private int _finalOther;
    private readonly List<int> _offers = [];
    private int _offer;
    private SbPrize? _offerPrize;
    private long _deadline;
    private long _revealUntil;
    private long _resultsUntil;
    private long _nextAllowedAt;
    private SbResult? _result;
    private readonly Dictionary<string, string> _votes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _line = [];
    private string _endReason = string.Empty;
    /// <summary>Which offers may be made this game, picked per game.</summary>
    private List<SbPrize> _offerPool = [];

    /// <summary>The highest strength, in percent, an offer may have. It never
    /// sinks below the configured minimum offer.</summary>
    public int MaxOfferPercent { get; set; } = 100;

    public ShockBoxGame(Func<ShockBoxConfig> cfg, Func<long> clock, int seed)
    {
        _cfg = cfg;
        _clock = clock;
        _rng = new Random(seed);
    }

    public SbPhase Phase { get { lock (_lock) return _phase; } }
    public bool IsRunning { get { lock (_lock) return _phase != SbPhase.Off; } }
    public bool IsPlaying { get { lock (_lock) return _phase is SbPhase.Pick or SbPhase.Open or SbPhase.Offer or SbPhase.Final; } }
    public int LineCount { get { lock (_lock) return _line.Count; } }

    /// <summary>Packs sixteen cases from a pool, or says why it cannot.</summary>
    public static (List<SbPrize>? boxes, string reason) Pack(SbPool pool, ShockBoxConfig cfg, Random rng)
    {
        if (pool.Big.Count == 0)
            return (null, "none of the big prizes (Rage 3, Rage 2, Open Season, Trigger Happy) can run right now");

        var boxes = new List<SbPrize>(CaseCount);
        // The big group is drawn first, so the medium and safe counts only fill the room left
        // over.
        boxes.AddRange(Draw(pool.Big, cfg.BigCases, rng));

        var need = Math.Min(cfg.MediumCases, CaseCount - boxes.Count);
        if (pool.Med.Count > 0)
            boxes.AddRange(Draw(pool.Med, need, rng));
        for (var i = 0; i < cfg.SafeCases && boxes.Count < CaseCount; i++)
            boxes.Add(SbPrize.Safe());

        var rest = CaseCount - boxes.Count;
        // Day prizes fill whatever is left; without any, the rest becomes safe cases.
        if (pool.Day.Count > 0)
            boxes.AddRange(Draw(pool.Day, rest, rng));
        else
            while (boxes.Count < CaseCount)
                boxes.Add(SbPrize.Safe());

        // The shuffle keeps case numbers from revealing the order the groups were packed in.
        for (var i = boxes.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (boxes[i], boxes[j]) = (boxes[j], boxes[i]);
        }
        return (boxes, string.Empty);
    }

    /// <summary>Draws n prizes from a shuffled bag, refilling the bag whenever
    /// it runs empty.</summary>
    private static IEnumerable<SbPrize> Draw(List<SbPrize> from, int n, Random rng)
    {
        var bag = new List<SbPrize>();
        for (var i = 0; i < n; i++)
        {
            // Each pass hands out every prize once before any repeats. With 3 prizes and n = 5:
            // all 3, then 2 from a fresh shuffle. An empty list with n > 0 would throw, so Pack
            // only calls this for non-empty pools.
            if (bag.Count == 0) bag = from.OrderBy(_ => rng.Next()).ToList();
            yield return bag[^1];
            bag.RemoveAt(bag.Count - 1);
        }
    }

    /// <summary>A viewer buying in, or the streamer starting one. Refuses rather
    /// than queueing when a game is already running.</summary>
    public (bool ok, string reason) Start(string player, SbPool pool, bool dry)
    {
        lock (_lock)
        {
            if (_phase != SbPhase.Off) return (false, "a game is already running");
            var cfg = _cfg();
            var (boxes, why) = Pack(pool, cfg, _rng);
            if (boxes == null) return (false, why);

            var now = _clock();
            _gameId++;
            // A blank name shows as "You".
            _player = string.IsNullOrWhiteSpace(player) ? "You" : player.Trim();
            _chat = cfg.ChatDecides;
            _dry = dry;
            // Case numbers are 1-based: case No sits at index No - 1.
            _cases = boxes.Select((p, i) => new SbCase { No = i + 1, Prize = p }).ToArray();
            // 0 means no case is held yet.
            _mine = 0;
            _round = 0;
            _toOpen = 0;
            _lastOpened = 0;
            _finalOther = 0;
            _offers.Clear();
            _offer = 0;
            _votes.Clear();
            _result = null;
            _endReason = string.Empty;
            _revealUntil = 0;
            // Offers this game may make: shocks with a strength set.
            _offerPool = pool.Offers.Where(o => o.Kind == "shock" && o.Intensity > 0).ToList();
            _offerPrize = null;
            _phase = SbPhase.Pick;
            _deadline = now + cfg.PickSeconds * 1000L;

            var big = string.Join(", ", _cases.Where(c => c.Prize.Group == "big").Select(c => c.Prize.Label));
            Emit(SbEventKind.Started, _chat
                ? $"Game {_gameId}: @{_player} bought in. Chat decides: vote #pick 1-16 for the case you hold. Big prize in play: {big}."
                : $"Game {_gameId}: @{_player} bought in and is playing. They pick your case with #pick 1-16. Big prize in play: {big}.");
            return (true, _chat ? $"@{_player} bought in; chat decides." : $"@{_player} is playing.");
        }
    }

    /// <summary>Someone wanting in. Returns their place in line, or 0 when the
    /// line is closed (LineSize zero or negative) or full.</summary>
    public int JoinLine(string viewer)
    {
        lock (_lock)
        {
            var cfg = _cfg();
            // A LineSize of zero or less keeps the line closed.
            if (cfg.LineSize <= 0 || _line.Count >= cfg.LineSize) return 0;
            _line.Add(viewer);
            Emit(SbEventKind.Queued, $"@{viewer} bought in and is number {_line.Count} in line.");
            return _line.Count;
        }
    }

    public bool CanStartNow
    {
        get { lock (_lock) return _phase == SbPhase.Off && _clock() >= _nextAllowedAt; }
    }

    public string? TakeNextInLine()
    {
        lock (_lock)
        {
            // Null while a game runs, while the line is empty or during the pause.
            if (_phase != SbPhase.Off || _line.Count == 0 || _clock() < _nextAllowedAt) return null;
            var next = _line[0];
            _line.RemoveAt(0);
            return next;
        }
    }

    /// <summary>Puts a viewer back at the FRONT of the line and holds the next game
    /// off for a short pause, so a game that cannot start right now is not retried
    /// once per message. The refused viewer keeps their place.</summary>
    public void ReturnToLine(string viewer, int retryMs = 5000)
    {
        lock (_lock)
        {
            _line.Insert(0, viewer);
            // A negative retry counts as no pause.
            _nextAllowedAt = _clock() + Math.Max(0, retryMs);
        }
    }

    /// <summary>Why a new game is not being taken right now; empty when nothing
    /// is in the way.</summary>
    public string WaitReason
    {
        get
        {
            lock (_lock)
            {
                if (_phase == SbPhase.Results) return "the last game's result is on screen";
                if (_phase != SbPhase.Off) return "a game is being played";
                var left = _nextAllowedAt - _clock();
                // Rounds up to whole seconds: 1 ms left shows 1 s, 1001 ms shows 2 s.
                return left > 0 ? $"the pause between games ({(left + 999) / 1000} s)" : string.Empty;
            }
        }
    }

    /// <summary>A chat command, given a prefix: pick/open N, take/risk, keep/swap
    /// or a bare number. Unknown words are ignored rather than answered, so banter
    /// that happens to parse cannot flip a round.</summary>
    public static (string cmd, int n)? Parse(string? text, char prefix)
    {
        var s = (text ?? string.Empty).Trim();
        // The 16-character cap is checked before the prefix is removed, so longer messages are
        // never commands.
        if (s.Length == 0 || s.Length > 16) return null;
        // The prefix is optional, so "#take" and "take" parse the same.
        if (s[0] == prefix) s = s[1..].TrimStart();
        var parts = s.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Length > 2) return null;

        if (parts.Length == 1 && int.TryParse(parts[0], out var bare)) return ("case", bare);

        var word = parts[0] switch
        {
            "pick" or "open" or "case" or "box" => "case",
            "take" => "take",
            "risk" => "risk",
            "keep" => "keep",
            "swap" => "swap",
            _ => (string?)null
        };
        if (word == null) return null;
        if (word == "case")
            return parts.Length == 2 && int.TryParse(parts[1], out var cno) ? ("case", cno) : null;
        return parts.Length == 1 ? (word, 0) : null;
    }

    /// <summary>Applies one command, false when it was not legal right now. In
    /// votes mode it is recorded; in solo mode only the player's own count.</summary>
    public bool Command(string viewer, string? word, int no)
    {
        lock (_lock)
        {
            if (_phase is SbPhase.Off or SbPhase.Results) return false;
            var now = _clock();
            // Votes and moves sent during a reveal are dropped, not queued.
            if (now < _revealUntil) return false;     // ignored while a case is revealed
            // In solo mode only the player counts, matched without case.
            if (!_chat && !string.Equals(viewer, _player, StringComparison.OrdinalIgnoreCase))
                return false;

            switch (_phase)
            {
                case SbPhase.Pick when word == "case" && no is >= 1 and <= CaseCount:
                    // One vote per viewer: a later vote replaces the earlier one.
                    if (_chat) { _votes[viewer] = no.ToString(); return true; }
                    DoPick(no, now, true);
                    return true;

                // Illegal case numbers fall through the switch and return false.
                case SbPhase.Open when word == "case" && CanOpen(no):
                    if (_chat) { _votes[viewer] = no.ToString(); return true; }
                    DoOpen(no, now, true);
                    return true;

                case SbPhase.Offer when word is "take" or "risk":
                    if (_chat) { _votes[viewer] = word; return true; }
                    if (word == "take") DoTake(now, false);
                    else DoRisk(now, false);
                    return true;

                case SbPhase.Final when word is "keep" or "swap":
                    if (_chat) { _votes[viewer] = word; return true; }
                    DoFinal(word == "swap", now, false);
                    return true;
            }
            return false;
        }
    }

    /// <summary>You can open any case that is still in play and not your own.</summary>
    private bool CanOpen(int no) => no >= 1 && no <= _cases.Length && no != _mine && !_cases[no - 1].Open;

    /// <summary>Advances timers, opens cases as they come due and reports what
    /// happened. The host runs this on a pump and turns the events into TTS and
    /// player commands.</summary>
    public List<SbEvent> Tick()
    {
        lock (_lock)
        {
            var now = _clock();
            switch (_phase)
            {
                case SbPhase.Pick:
                    if (now >= _deadline)
                    {
                        // chose is true only when a vote won; a random draw is announced as one.
                        var win = _chat ? TopCaseVote(n => n is >= 1 and <= CaseCount) : 0;
                        DoPick(win > 0 ? win : _rng.Next(1, CaseCount + 1), now, win > 0);
                    }
                    break;

                case SbPhase.Open:
                    if (now < _revealUntil) break;
                    // Once the round's cases are open, the House makes its offer.
                    if (_toOpen <= 0) { EnterOffer(now); break; }
                    // A zero deadline means a reveal just ended, so the step timer starts now.
                    if (_deadline == 0) { _deadline = now + StepMs(); break; }
                    if (now >= _deadline)
                    {
                        var win = _chat ? TopCaseVote(CanOpen) : 0;
                        // Never empty here: five rounds always leave the held case and one other
                        // sealed.
                        var pool = _cases.Where(c => !c.Open && c.No != _mine).Select(c => c.No).ToList();
                        DoOpen(win > 0 ? win : pool[_rng.Next(pool.Count)], now, win > 0);
                    }
                    break;

                case SbPhase.Offer:
                    if (now >= _deadline)
                    {
                        // In chat mode a tie goes to risk. It is reported as timed out in solo
                        // mode, or when nobody voted risk.
                        if (_chat && Tally("take") > Tally("risk")) DoTake(now, false);
                        else DoRisk(now, !_chat || Tally("risk") == 0);
                    }
                    break;

                case SbPhase.Final:
                    // A tie or no votes means keep.
                    if (now >= _deadline) DoFinal(_chat && Tally("swap") > Tally("keep"), now, !_chat || Tally("swap") + Tally("keep") == 0);
                    break;

                case SbPhase.Results:
                    if (now >= _resultsUntil)
                    {
                        _phase = SbPhase.Off;
                        _nextAllowedAt = now + _cfg().SecondsBetweenGames * 1000L;
                    }
                    break;
            }
            // Events raised by Start, Command or Abort since the last Tick are drained here as
            // well.
            var events = _pending.ToList();
            _pending.Clear();
            return events;
        }
    }

    private long StepMs() => (_chat ? _cfg().VoteSeconds : _cfg().OpenSeconds) * 1000L;
    private int Tally(string choice) => _votes.Values.Count(v => v == choice);

    /// <summary>The legal case with the most votes, ties broken at random; 0 when
    /// nobody voted for a legal case.</summary>
    private int TopCaseVote(Func<int, bool> ok)
    {
        // Votes that are not numbers become 0, which no ok check accepts.
        var tallies = _votes.Values
            .Select(v => int.TryParse(v, out var n) ? n : 0)
            .Where(ok)
            .GroupBy(n => n)
            .Select(g => (no: g.Key, count: g.Count()))
            .ToList();
        if (tallies.Count == 0) return 0;
        var top = tallies.Max(c => c.count);
        var tied = tallies.Where(c => c.count == top).Select(c => c.no).ToList();
        return tied[_rng.Next(tied.Count)];
    }

    private void DoPick(int no, long now, bool chose)
    {
        _mine = no;
        _votes.Clear();
        _phase = SbPhase.Open;
        _round = 0;
        _toOpen = Rounds[0];
        _deadline = now + StepMs();
        _revealUntil = 0;
        Emit(SbEventKind.Picked, chose
            ? $"@{_player} picked case {no} for you to hold."
            : $"No pick in time: case {no} was drawn for you to hold.");
    }

    private void DoOpen(int no, long now, bool chose)
    {
        var c = _cases[no - 1];
        c.Open = true;
        c.OpenedAt = now;
        _lastOpened = no;
        _toOpen--;
        _votes.Clear();
        _revealUntil = now + RevealMs;
        _deadline = 0;              // restarted when the reveal ends
        Emit(SbEventKind.Opened, $"{(chose ? "" : "Time's up: ")}case {no} held {c.Prize.Label}.");
    }

    /// <summary>The offer is read against the average value of the cases still
    /// sealed, scaled by the round's factor and a few percent of noise.</summary>
    private void EnterOffer(long now)
    {
        var cfg = _cfg();
        // The held case counts among the sealed ones.
        var left = _cases.Where(c => !c.Open).ToList();
        // Example: an average of 40 points in round 0 gives 40 * 0.8 = 32, then ±5% noise, so 30.4
        // to 33.6.
        var target = left.Average(c => c.Prize.Points) * Factors[Math.Clamp(_round, 0, Factors.Length - 1)] * (1.0 + (_rng.NextDouble() * 0.10 - 0.05));
        // Example: OfferMinPercent 20 and MaxOfferPercent 10 give a max of 20.
        var max = Math.Max(cfg.OfferMinPercent, Math.Min(100, MaxOfferPercent));   // the cap cannot sink below the floor
        _offerPrize = PickOffer(target, cfg, max);
        _offer = _offerPrize.Intensity;
        _offers.Add(_offer);
        _votes.Clear();
        _phase = SbPhase.Offer;
        _deadline = now + cfg.OfferSeconds * 1000L;
        _revealUntil = 0;

        var big = left.Where(c => c.Prize.Group == "big").Select(c => c.Prize.Label).FirstOrDefault();
        Emit(SbEventKind.Offered, $"Offer {_offers.Count} of {Rounds.Length}: the House offers {_offerPrize.Label}. {left.Count} cases sealed{(big == null ? ", the big prize is gone" : ", " + big + " is still in one")}. #take or #risk.");
    }

    /// <summary>The offer as a prize: the game's own offer closest to the target
    /// when one fits the allowed strength range, otherwise a shock built from the
    /// target and kept within that range.</summary>
    private SbPrize PickOffer(double target, ShockBoxConfig cfg, int max)
    {
        var packed = _offerPool.Where(o => o.Intensity >= cfg.OfferMinPercent && o.Intensity <= max).ToList();
        if (packed.Count > 0)
        {
            // The nearest points win; on a tie, the higher points win.
            var best = packed.OrderBy(o => Math.Abs(o.Points - target)).ThenByDescending(o => o.Points).First();
            return new SbPrize { Kind = "shock", Group = "day", Label = best.Label, Intensity = best.Intensity, Seconds = best.Seconds, Points = best.Points, TargetDevice = best.TargetDevice, Tag = best.Tag };
        }
        // Example: OfferShockSeconds 1 and a pct of 40 give 1 + 2.4 = 3.4 s. pct then becomes
        // target / 0.952, rounded and clamped. Seconds never exceed 15.
        var pct = (int)Math.Clamp(Math.Round(target), cfg.OfferMinPercent, max);
        var seconds = Math.Round(Math.Min(15, cfg.OfferShockSeconds + pct * 0.06), 1);
        // Re-derive the strength against the rounded duration.
        pct = (int)Math.Clamp(Math.Round(target / (0.85 + 0.03 * seconds)), cfg.OfferMinPercent, max);
        return new SbPrize { Kind = "shock", Group = "day", Label = $"Shock {pct}% · {seconds:0.#}s", Intensity = pct, Seconds = seconds, Points = SbPrize.PointsFor("shock", pct, seconds, 1) };
    }

    private void DoTake(long now, bool timedOut)
    {
        var offer = _offerPrize ?? SbPrize.Safe();
        var mine = _cases[_mine - 1];
        Emit(SbEventKind.Took, $"@{_player} took the offer: {offer.Label}. Your case {_mine} held {mine.Prize.Label}.");
        // Only the refused offers count, so the last offer, which was taken, is left out; with
        // none it is 0.
        Finish(new SbResult { How = "took", Prize = offer, MineNo = _mine, BestRefused = _offers.Take(_offers.Count - 1).DefaultIfEmpty(0).Max() }, now);
    }

    private void DoRisk(long now, bool timedOut)
    {
        _votes.Clear();
        _round++;
        Emit(SbEventKind.Risked, timedOut ? "No answer in time: that counts as risk." : $"@{_player} risked it.");
        if (_round >= Rounds.Length)
        {
            _phase = SbPhase.Final;
            // the only other case still sealed besides the player's own
            _finalOther = _cases.First(c => !c.Open && c.No != _mine).No;
            _deadline = now + _cfg().FinalSeconds * 1000L;
            Emit(SbEventKind.LastTwo, $"Two cases left: case {_mine} (yours) and case {_finalOther}. #keep or #swap.");
            return;
        }
        _phase = SbPhase.Open;
        _toOpen = Rounds[_round];
        _deadline = now + StepMs();
        _revealUntil = 0;
    }

    private void DoFinal(bool swap, long now, bool timedOut)
    {
        var chosen = swap ? _finalOther : _mine;
        var other = swap ? _mine : _finalOther;
        var prize = _cases[chosen - 1].Prize;
        // Every case is laid bare once the game has an answer.
        foreach (var c in _cases) if (!c.Open) { c.Open = true; c.OpenedAt = now; }
        Emit(SbEventKind.FinalChoice, $"{(timedOut ? "No answer in time: that counts as keep." : $"@{_player} chose to {(swap ? "swap" : "keep")}.")}");
        // Here every offer was refused.
        Finish(new SbResult { How = swap ? "swapped" : "kept", Prize = prize, MineNo = chosen, OtherNo = other, BestRefused = _offers.DefaultIfEmpty(0).Max() }, now);
    }

    private void Finish(SbResult result, long now)
    {
        _result = result;
        // Every case is laid bare once the game has an answer.
        foreach (var c in _cases) if (!c.Open) { c.Open = true; c.OpenedAt = now; }
        _phase = SbPhase.Results;
        _resultsUntil = now + _cfg().ResultsSeconds * 1000L;
        _deadline = 0;
        _votes.Clear();
        var fate = result.Prize.Kind == "safe" ? "nothing happens" : result.Prize.Label + " fires now";
        // Only Ended carries a prize; the host fires it unless the event is Dry.
        _pending.Add(new SbEvent
        {
            Kind = SbEventKind.Ended,
            GameId = _gameId,
            Player = _player,
            Prize = result.Prize,
            Dry = _dry,
            Text = result.How == "took"
                ? $"Game {_gameId} over: @{_player} took {result.Prize.Label}."
                : $"Game {_gameId} over: @{_player} {(result.How == "swapped" ? "swapped to" : "kept")} case {result.MineNo}, which held {result.Prize.Label}: {fate}."
        });
    }

    /// <summary>Game over without a result: a running game ends and, unless asked
    /// to keep it, the line is emptied. True when there was a game or a line to
    /// stop.</summary>
    public bool Abort(string reason, bool keepLine = false)
    {
        lock (_lock)
        {
            var wasGame = _phase != SbPhase.Off;
            // && binds first: a game, or a line that is about to be cleared.
            var stopped = wasGame || !keepLine && _line.Count > 0;
            if (wasGame)
                _pending.Add(new SbEvent { Kind = SbEventKind.Aborted, GameId = _gameId, Player = _player, Text = $"Game {_gameId} ended ({reason}). Nothing fires." });
            _phase = SbPhase.Off;
            _endReason = reason;
            if (!keepLine) _line.Clear();
            _votes.Clear();
            // Abort always pauses the next game for 3 s.
            _nextAllowedAt = _clock() + 3000;
            return stopped;
        }
    }

    /// <summary>A legal move for the current step, for auto play. null when the
    /// game is not waiting on a move.</summary>
    public (string cmd, int n)? RandomMove()
    {
        // Auto play takes an offer about one time in three.
        lock (_lock) return _phase switch
        {
            SbPhase.Pick => ("case", _rng.Next(1, CaseCount + 1)),
            SbPhase.Open => _cases.Where(c => !c.Open && c.No != _mine).Select(c => c.No).ToList() is { Count: > 0 } pool
                ? ("case", pool[_rng.Next(pool.Count)]) : null,
            SbPhase.Offer => (_rng.Next(3) == 0 ? "take" : "risk", 0),
            SbPhase.Final => (_rng.Next(2) == 0 ? "keep" : "swap", 0),
            _ => null
        };
    }

    public string Player { get { lock (_lock) return _player; } }

    public SbSnapshot Snapshot()
    {
        lock (_lock)
        {
            var tally = new Dictionary<string, int>();
            foreach (var v in _votes.Values) tally[v] = tally.TryGetValue(v, out var n) ? n + 1 : 1;
            var big = _cases.FirstOrDefault(c => !c.Open && c.Prize.Group == "big");
            return new SbSnapshot
            {
                Phase = _phase,
                GameId = _gameId,
                Player = _player,
                ChatDecides = _chat,
                Dry = _dry,
                Now = _clock(),
                Deadline = _deadline,
                RevealUntil = _revealUntil,
                Round = _round,
                ToOpen = _toOpen,
                Mine = _mine,
                LastOpened = _lastOpened,
                FinalOther = _finalOther,
                Cases = _cases.Select(c => new SbCase { No = c.No, Prize = c.Prize, Open = c.Open, OpenedAt = c.OpenedAt }).ToList(),
                Offers = _offers.ToList(),
                Offer = _offer,
                OfferLabel = _offerPrize?.Label ?? string.Empty,
                BigSealed = big != null,
                BigSealedLabel = big?.Prize.Label ?? string.Empty,
                Votes = tally,
                Line = _line.ToList(),
                Result = _result,
                ResultsUntil = _resultsUntil,
                EndReason = _endReason
            };
        }
    }

    /// <summary>
    /// Written only under _lock and drained by Tick.
    /// </summary>
    private List<SbEvent> _pending = [];
    private void Emit(SbEventKind kind, string text) => _pending.Add(new SbEvent { Kind = kind, Text = text, GameId = _gameId, Player = _player, Dry = _dry });
}
