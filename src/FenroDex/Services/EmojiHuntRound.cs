using System.Globalization;
using System.Text;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// One Emoji Hunt round: the puzzle, the hints given so far, the answer words chat has locked
/// in, and the checks a guess goes through.
/// </summary>
public sealed class EmojiHuntRound
{
    /// <summary>The hints a round can give, in the order they are handed out.</summary>
    public enum HintKind { None, Shape, Tip, Reading, Part }

    /// <summary>One cell of the answer's shape: the glyph shown (C) and its kind (K):
    /// "open" a shown letter, "blank" a hidden one, "sym" punctuation shown as it is.</summary>
    public readonly record struct ShapeCell(string C, string K);

    private readonly bool _partLockIn;
    private readonly List<string> _parts;
    private readonly HashSet<string> _locked = new(StringComparer.Ordinal);
    private int _readingsShown;
    private bool _allRevealed;

    public EmojiHuntRound(EmojiPuzzle puzzle, bool shapeVisible, bool partLockIn)
    {
        Puzzle = puzzle;
        ShapeVisible = shapeVisible;
        _partLockIn = partLockIn;
        var parts = puzzle.Parts.Count > 0 ? puzzle.Parts : Normalize(puzzle.Answer).Split(' ');
        _parts = parts.Select(Normalize).Where(p => p.Length > 0).Distinct().ToList();
        // A one-word answer has no separate words to find: finding it is solving it.
        if (_parts.Count < 2) _parts.Clear();
    }

    public EmojiPuzzle Puzzle { get; }

    /// <summary>Whether the answer's letter blanks are on show.</summary>
    public bool ShapeVisible { get; private set; }

    public int HintsUsed { get; private set; }

    public bool TipRevealed { get; private set; }

    public string TipText => Puzzle.Tip;

    /// <summary>What the last reading or part hint gave away.</summary>
    public string LastHintDetail { get; private set; } = string.Empty;

    /// <summary>The answer's words found so far, in answer order.</summary>
    public IReadOnlyList<string> LockedParts => _parts.Where(_locked.Contains).ToList();

    public IReadOnlyList<string> RevealedReadings => Puzzle.Readings.Take(_readingsShown).ToList();

    /// <summary>Each emoji with its reading, for the solved card.</summary>
    public IEnumerable<(string emoji, string answer)> Breakdown =>
        Puzzle.Emojis.Select((e, i) => (e, i < Puzzle.Readings.Count ? Puzzle.Readings[i] : string.Empty));

    /// <summary>The hint <see cref="ApplyHint"/> would give next; None when there are none left.</summary>
    public HintKind PeekHint()
    {
        if (_allRevealed) return HintKind.None;
        if (!ShapeVisible) return HintKind.Shape;
        if (!TipRevealed && !string.IsNullOrWhiteSpace(Puzzle.Tip)) return HintKind.Tip;
        if (_readingsShown < Puzzle.Readings.Count) return HintKind.Reading;
        // The last word is never handed out: that would give the answer away.
        if (_parts.Count - _locked.Count > 1) return HintKind.Part;
        return HintKind.None;
    }

    public HintKind ApplyHint()
    {
        var kind = PeekHint();
        LastHintDetail = string.Empty;
        switch (kind)
        {
            case HintKind.None:
                return kind;
            case HintKind.Shape:
                ShapeVisible = true;
                break;
            case HintKind.Tip:
                TipRevealed = true;
                break;
            case HintKind.Reading:
                var emoji = _readingsShown < Puzzle.Emojis.Count ? Puzzle.Emojis[_readingsShown] + " = " : string.Empty;
                LastHintDetail = emoji + Puzzle.Readings[_readingsShown++];
                break;
            case HintKind.Part:
                var part = _parts.First(p => !_locked.Contains(p));
                _locked.Add(part);
                LastHintDetail = part;
                break;
        }
        HintsUsed++;
        return kind;
    }

    public string HintLabel(HintKind kind) => kind switch
    {
        HintKind.Shape => "the answer's shape",
        HintKind.Tip => "a tip",
        HintKind.Reading => "how an emoji reads",
        HintKind.Part => "a word of the answer",
        _ => "no hint",
    };

    /// <summary>True when the guess is the answer or one of its alternates, ignoring case, accents, punctuation and spaces.</summary>
    public bool IsCorrect(string guess)
    {
        var g = Normalize(guess).Replace(" ", string.Empty);
        if (g.Length == 0) return false;
        return g == Puzzle.Key.Replace(" ", string.Empty)
               || Puzzle.Alternates.Any(a => Normalize(a).Replace(" ", string.Empty) == g);
    }

    /// <summary>
    /// Locks in the answer's words that the guess names (with part lock-in on) and returns the new ones.
    /// <paramref name="almost"/> is set when the guess names a word of the answer that lock-in doesn't keep.
    /// </summary>
    public List<string> TryLockParts(string guess, out bool almost)
    {
        almost = false;
        var found = new List<string>();
        var padded = " " + Normalize(guess) + " ";
        foreach (var part in _parts)
        {
            if (_locked.Contains(part) || !padded.Contains(" " + part + " ", StringComparison.Ordinal)) continue;
            if (_partLockIn)
            {
                _locked.Add(part);
                found.Add(part);
            }
            else
            {
                almost = true;
            }
        }
        return found;
    }

    /// <summary>The answer with unfound letters as underscores, e.g. "N E W  _ _ _ _".</summary>
    public string ShapeText() =>
        string.Join("   ", BuildShape().Select(row => string.Join(" ", row.Select(c => c.K == "blank" ? "_" : c.C))));

    /// <summary>The answer's shape, a row per word.</summary>
    public IReadOnlyList<IReadOnlyList<ShapeCell>> BuildShape()
    {
        var rows = new List<IReadOnlyList<ShapeCell>>();
        foreach (var word in Puzzle.Answer.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var open = _allRevealed || _locked.Contains(Normalize(word));
            rows.Add(word.Select(ch => !char.IsLetterOrDigit(ch)
                    ? new ShapeCell(ch.ToString(), "sym")
                    : open ? new ShapeCell(char.ToUpperInvariant(ch).ToString(), "open") : new ShapeCell(string.Empty, "blank"))
                .ToList());
        }
        return rows;
    }

    /// <summary>Shows everything: the round is over.</summary>
    public void RevealAll()
    {
        _allRevealed = true;
        ShapeVisible = true;
        TipRevealed = true;
        _readingsShown = Puzzle.Readings.Count;
        foreach (var part in _parts) _locked.Add(part);
    }

    /// <summary>
    /// The form answers and guesses are compared in: lower case, accents and apostrophes dropped,
    /// any other punctuation a space, runs of spaces one.
    /// </summary>
    public static string Normalize(string? text)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark || ch is '\'' or '’') continue;
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }
}
