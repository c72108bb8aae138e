/*
 * Turns a board slot and its wheel segment into a PlinkoOutcome, then derives descriptions, board
 * labels, colours and category names from it. FromSlot is the single builder, and Resolve,
 * BoardLabel and Colour all go through it. Sent applies the caps that FiresAs and BoardLabel
 * display and that PlinkoOdds.Summarise totals. Device values are clamped when the outcome is
 * built and capped again by Sent.
 */
using System.Globalization;
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

public static class PlinkoOutcomes
{
    public static PlinkoOutcomeKind KindOf(WheelSegment seg)
    {
        // A null segment, or any kind string not listed here, including differently cased ones,
        // maps to Nothing.
        if (seg is null) return PlinkoOutcomeKind.Nothing;
        return seg.Kind switch
        {
            "shock" => PlinkoOutcomeKind.Shock,
            "vibrate" => PlinkoOutcomeKind.Vibrate,
            "beep" => PlinkoOutcomeKind.Beep,
            "rage" => PlinkoOutcomeKind.Rage,
            "jumpscare" => PlinkoOutcomeKind.Jumpscare,
            "openseason" => PlinkoOutcomeKind.OpenSeason,
            "fuzzybuzzy" => PlinkoOutcomeKind.FuzzyBuzzy,
            "triggerhappy" => PlinkoOutcomeKind.TriggerHappy,
            "doubletrouble" => PlinkoOutcomeKind.DoubleTrouble,
            "spinwheel1" => PlinkoOutcomeKind.SpinWheel1,
            "spinwheel2" => PlinkoOutcomeKind.SpinWheel2,
            "tens" => PlinkoOutcomeKind.Tens,
            _ => PlinkoOutcomeKind.Nothing
        };
    }

    public static PlinkoOutcome FromSlot(PlinkoSlot slot, int k, bool jackpotWin = false, bool near = false,
        WheelSegment? overrideSeg = null)
    {
        // Segment precedence is the override, then the slot's Action, then a fresh nothing
        // segment.
        var seg = overrideSeg ?? slot.Action ?? new WheelSegment { Kind = "nothing" };
        // An override takes its kind from its own segment alone; without one, a slot Extra of
        // challenge or bonusround wins over the Action's kind.
        var kind = overrideSeg is not null ? KindOf(seg) : slot.Extra switch
        {
            "challenge" => PlinkoOutcomeKind.Challenge,
            "bonusround" => PlinkoOutcomeKind.BonusRound,
            _ => KindOf(seg)
        };
        // Beep always carries intensity 0; other intensities are clamped to 0–100 and durations to
        // 0.1–15 s, so 0 becomes 0.1 and 20 becomes 15. A jackpot win replaces the slot animation
        // with "jackpot".
        return new PlinkoOutcome
        {
            Kind = kind,
            Intensity = kind == PlinkoOutcomeKind.Beep ? 0 : Math.Clamp(seg.Intensity, 0, 100),
            DurationSeconds = Math.Clamp(seg.DurationSeconds, 0.1, 15),
            RageProfile = seg.RageProfile,
            Target = string.IsNullOrWhiteSpace(seg.TargetDevice) ? "All" : seg.TargetDevice,
            SlotIndex = k,
            IsJackpotWin = jackpotWin,
            IsNearJackpot = near,
            Label = seg.Label ?? "",
            BonusBalls = slot.BonusBalls,
            BonusBallType = slot.BonusBallType,
            ChallengeText = slot.ChallengeText,
            ChallengeSeconds = slot.ChallengeSeconds,
            Animation = jackpotWin ? "jackpot" : slot.Animation,
            SoundPath = slot.SoundPath,
            SoundVolume = slot.SoundVolume,
            TensMappingId = slot.TensMappingId,
            Segment = seg
        };
    }

    /// <summary>
    /// Only a non-twin ball of type gold, in any letter case, is lucky.
    /// </summary>
    public static bool IsLucky(string ballType, bool twin) =>
        !twin && string.Equals(ballType, "gold", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ballType and twin don't enter the result; the outcome depends only on slot k, and jackpotWin
    /// follows whether that slot is a jackpot.
    /// </summary>
    public static PlinkoOutcome Resolve(PlinkoPreset p, int k, string ballType, bool twin = false)
    {
        var slot = p.SlotAt(k);
        return FromSlot(slot, k, jackpotWin: slot.IsJackpot);
    }

    /// <summary>
    /// Only Rage counts as heavy.
    /// </summary>
    public static bool IsDeviceHeavy(PlinkoOutcome o) => o.Kind == PlinkoOutcomeKind.Rage;

    /// <summary>
    /// Rounds to tenths with Math.Round's default to-even rule at midpoints: 1.26 gives "1.3s" and
    /// 0.25 gives "0.2s".
    /// </summary>
    public static string Fmt(double s)
    {
        double r = Math.Round(s * 10d) / 10d;
        return r.ToString("0.0", CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// Caps both values against the limits, and Beep keeps intensity 0. Example: intensity 60 for 8
    /// s with caps (40, 5) sends (40, 5.0).
    /// </summary>
    public static (int I, double S) Sent(PlinkoOutcome o, PlinkoCaps caps) => o.Kind switch
    {
        PlinkoOutcomeKind.Beep => (0, Math.Min(o.DurationSeconds, caps.MaxSeconds)),
        _ => (Math.Min(o.Intensity, caps.MaxIntensity), Math.Min(o.DurationSeconds, caps.MaxSeconds))
    };

    public static string FiresAs(PlinkoOutcome o, PlinkoCaps caps, Func<int, PlinkoRageSpec>? rage = null)
    {
        switch (o.Kind)
        {
            case PlinkoOutcomeKind.Shock:
            {
                var (i, s) = Sent(o, caps);
                return $"Shock {i}% · {Fmt(s)}";
            }
            case PlinkoOutcomeKind.Vibrate:
            {
                var (i, s) = Sent(o, caps);
                return $"Vibrate {i}% · {Fmt(s)}";
            }
            case PlinkoOutcomeKind.Beep:
            {
                var (_, s) = Sent(o, caps);
                return (o.IsNearJackpot ? "Near miss · beep " : "Beep ") + Fmt(s);
            }
            case PlinkoOutcomeKind.Rage:
                // The peak comes from the profile spec returned by the callback, or is 100 when
                // there is no callback or it returns null, and is then capped by MaxIntensity.
                var r = rage?.Invoke(o.RageProfile);
                int peak = r?.Peak ?? 100;
                return $"Rage Mode {o.RageProfile} at {Math.Min(peak, caps.MaxIntensity)}%";
            case PlinkoOutcomeKind.Jumpscare:
                return "Jumpscare";
            case PlinkoOutcomeKind.OpenSeason:
                return "Open Season opens";
            case PlinkoOutcomeKind.FuzzyBuzzy:
                return "Fuzzy Buzzy opens";
            case PlinkoOutcomeKind.TriggerHappy:
                return "Trigger Happy opens";
            case PlinkoOutcomeKind.DoubleTrouble:
                return "Double Trouble";
            case PlinkoOutcomeKind.SpinWheel1:
                return "Wheel 1 spin";
            case PlinkoOutcomeKind.SpinWheel2:
                return "Wheel 2 spin";
            case PlinkoOutcomeKind.Tens:
                return string.IsNullOrWhiteSpace(o.Label) ? "TENS" : "TENS · " + o.Label;
            case PlinkoOutcomeKind.Challenge:
                return "Chat challenge";
            case PlinkoOutcomeKind.BonusRound:
                // The ball word is pluralised unless the count is exactly 1.
                return $"Bonus round · {o.BonusBalls} {o.BonusBallType} ball{(o.BonusBalls == 1 ? "" : "s")}";
            default:
                // Any kind without its own case, Nothing included, reads "Near miss" for a
                // near-jackpot outcome, else its label or "Safe".
                if (o.IsNearJackpot) return "Near miss";
                return string.IsNullOrWhiteSpace(o.Label) ? "Safe" : o.Label;
        }
    }

    public static (string Head, string Sub) BoardLabel(PlinkoSlot slot, PlinkoCaps caps, int k)
    {
        // A mystery jackpot hides its outcome entirely. Other jackpots show "JACKPOT" with a short
        // name for the prize kind, where rage profile 1 appears as plain "rage".
        var o = FromSlot(slot, k, jackpotWin: slot.IsJackpot);
        if (slot.IsJackpot && slot.IsMystery) return ("JACKPOT", "mystery");
        if (slot.IsJackpot)
        {
            string t0 = o.Kind switch
            {
                PlinkoOutcomeKind.Rage => o.RageProfile > 1 ? $"rage {o.RageProfile}" : "rage",
                PlinkoOutcomeKind.BonusRound => "bonus",
                PlinkoOutcomeKind.OpenSeason => "open season",
                PlinkoOutcomeKind.FuzzyBuzzy => "fuzzy buzzy",
                PlinkoOutcomeKind.TriggerHappy => "trigger happy",
                PlinkoOutcomeKind.DoubleTrouble => "double trouble",
                _ => "prize"
            };
            return ("JACKPOT", t0);
        }
        switch (o.Kind)
        {
            case PlinkoOutcomeKind.Shock:
            {
                var (i, s) = Sent(o, caps);
                return ($"{i}%", Fmt(s));
            }
            case PlinkoOutcomeKind.Vibrate:
            {
                var (i, s) = Sent(o, caps);
                return ($"V {i}", Fmt(s));
            }
            case PlinkoOutcomeKind.Beep:
                return ("BEEP", Fmt(Sent(o, caps).S));
            case PlinkoOutcomeKind.Rage:
                // Non-jackpot Rage shows the intensity cap rather than a profile peak, because no
                // spec is looked up here.
                return ("RAGE", $"at {caps.MaxIntensity}%");
            case PlinkoOutcomeKind.Jumpscare:
                return ("SCARE", "no device");
            case PlinkoOutcomeKind.Challenge:
                return ("DARE", $"{o.ChallengeSeconds} s");
            case PlinkoOutcomeKind.BonusRound:
                return ("BONUS", $"{o.BonusBalls} balls");
            case PlinkoOutcomeKind.SpinWheel1:
                return ("SPIN", "wheel 1");
            case PlinkoOutcomeKind.SpinWheel2:
                return ("SPIN", "wheel 2");
            case PlinkoOutcomeKind.OpenSeason:
                return ("OPEN", "season");
            case PlinkoOutcomeKind.FuzzyBuzzy:
                return ("FUZZY", "buzzy");
            case PlinkoOutcomeKind.TriggerHappy:
                return ("TRIGGER", "happy");
            case PlinkoOutcomeKind.DoubleTrouble:
                return ("DOUBLE", "trouble");
            case PlinkoOutcomeKind.Tens:
                return ("TENS", "");
            default:
                // Kinds without a case, Nothing among them, show "DARE" when labelled and "SAFE"
                // otherwise.
                return (string.IsNullOrWhiteSpace(o.Label) ? "SAFE" : "DARE", "");
        }
    }

    public static string Colour(PlinkoSlot slot, int k)
    {
        var o = FromSlot(slot, k, jackpotWin: slot.IsJackpot);
        // Jackpots share one colour, except a non-mystery Rage jackpot, which takes the Rage
        // colour.
        if (slot.IsJackpot) return slot.IsMystery || o.Kind != PlinkoOutcomeKind.Rage
            ? "#5a3fa8"
            : "#c42a2a";
        return o.Kind switch
        {
            PlinkoOutcomeKind.Shock => o.Intensity >= 40 ? "#c9402a"
                : o.Intensity >= 30 ? "#d9532a"
                : o.Intensity >= 25 ? "#e46b2c" : "#ec8a31",
            PlinkoOutcomeKind.Vibrate => "#2d6fb0",
            PlinkoOutcomeKind.Beep => "#3a3f47",
            PlinkoOutcomeKind.Rage => "#c42a2a",
            PlinkoOutcomeKind.OpenSeason or PlinkoOutcomeKind.FuzzyBuzzy
                or PlinkoOutcomeKind.TriggerHappy or PlinkoOutcomeKind.DoubleTrouble => "#17181c",
            PlinkoOutcomeKind.SpinWheel1 or PlinkoOutcomeKind.SpinWheel2 => "#17181c",
            PlinkoOutcomeKind.Challenge => "#1f7a6d",
            PlinkoOutcomeKind.Jumpscare or PlinkoOutcomeKind.Tens or PlinkoOutcomeKind.BonusRound => "#5a3fa8",
            _ => "#e9e2cf"
        };
    }

    /// <summary>
    /// Groups kinds into category names. Nothing reads "safe", and every kind without its own case,
    /// such as Jumpscare, Tens, Challenge or BonusRound, reads "event".
    /// </summary>
    public static string KindName(PlinkoOutcomeKind k) => k switch
    {
        PlinkoOutcomeKind.Shock => "shock",
        PlinkoOutcomeKind.Vibrate => "vibrate",
        PlinkoOutcomeKind.Beep => "beep",
        PlinkoOutcomeKind.Rage => "rage",
        PlinkoOutcomeKind.Nothing => "safe",
        PlinkoOutcomeKind.OpenSeason or PlinkoOutcomeKind.FuzzyBuzzy
            or PlinkoOutcomeKind.TriggerHappy or PlinkoOutcomeKind.DoubleTrouble => "game",
        PlinkoOutcomeKind.SpinWheel1 or PlinkoOutcomeKind.SpinWheel2 => "wheel",
        _ => "event"
    };
}
