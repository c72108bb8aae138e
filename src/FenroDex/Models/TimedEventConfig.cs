using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// One timed-event trigger rule. Three kinds share this record:
    /// <para><see cref="KindWheelUnlock"/> — a gift opens/extends a window during which the
    /// configured wheel slot can spin.</para>
    /// <para><see cref="KindShockBurst"/> — a gift fires a fixed or random-intensity shock
    /// during a window.</para>
    /// <para><see cref="KindRouletteUnlock"/> — a gift turns Russian Roulette on for a window.</para>
    /// <para>Every kind may gate on a separate "open" gift set up in
    /// <see cref="OpenGiftId" />/<see cref="OpenGiftName" />, and may have an optional
    /// "reducer" gift that takes something off the running event.</para>
    /// </summary>
    public sealed class TimedEventConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Kind is compared to these with ordinal, case-sensitive ==, so a stored "Shock" matches
        /// none of them.
        /// </summary>
        public const string KindWheelUnlock = "wheel";
        public const string KindShockBurst = "shock";
        public const string KindRouletteUnlock = "roulette";
        /// <summary>The overlay look used when none is chosen.</summary>
        public const string DefaultOverlayStyle = "classic";

        private bool _enabled;
        private string _kind = KindWheelUnlock;
        private string _displayName = "Open Season";
        private string _openGiftName = string.Empty;
        private int _openGiftId;
        private int _windowMinutes = 30;
        private string _triggerGiftName = string.Empty;
        private int _triggerGiftId;
        private bool _announceToChat = true;
        private bool _extendOnRepeat = true;

        // Used when Kind == KindWheelUnlock.
        private int _wheelSlot = 1;

        // Used when Kind == KindShockBurst.
        private string _actionType = "Shock";
        private bool _randomIntensity = true;
        private int _minIntensity = 1;
        private int _maxIntensity = 100;
        private int _fixedIntensity = 25;
        private double _triggerDurationSeconds = 1.0;
        private string _targetDevice = "All";

        // Per-event cooldown and per-window cap.
        private double _triggerCooldownSeconds;
        private int _maxTriggersPerWindow;

        // Optional "reducer" gift; an empty name and a 0 id mean none is set up.
        private string _reducerGiftName = string.Empty;
        private int _reducerGiftId;
        private int _reducerAmount = 1;
        /// <summary>
        /// The setter clamps to 0..600, so -1 holds only until ReducerFightBackSeconds is first
        /// assigned. DescribeReducer prints nothing for either -1 or 0.
        /// </summary>
        private int _reducerFightBackSeconds = -1;     // -1 = not configured

        // Optional sound played alongside the shock.
        private string _soundPath = string.Empty;
        private int _soundVolume = 80;

        // How the event's card looks on the timed-events overlay.
        private string _overlayStyle = DefaultOverlayStyle;
        private string _colour = "#f59e0b";
        private bool _glow = true;

        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
        public string Kind
        {
            get => _kind;
            // Only a blank value falls back to wheel. Any other unmatched string is kept, and
            // DescribeRule then words the rule as a shock.
            set => Set(ref _kind, string.IsNullOrWhiteSpace(value) ? KindWheelUnlock : value);
        }
        public string DisplayName
        {
            get => _displayName;
            // A blank name gives "Timed event", not the "Open Season" field default. Other names
            // are trimmed.
            set => Set(ref _displayName, string.IsNullOrWhiteSpace(value) ? "Timed event" : value.Trim());
        }
        /// <summary>Optional gift that OPENS the window.</summary>
        public string OpenGiftName
        {
            get => _openGiftName;
            // A null is ignored and the old name kept. ActionType differs: there a null becomes
            // "Shock".
            set { if (value != null) Set(ref _openGiftName, value); }
        }
        public int OpenGiftId { get => _openGiftId; set => Set(ref _openGiftId, value); }
        public int WindowMinutes
        {
            get => _windowMinutes;
            // Clamped to 1..240 minutes: 0 becomes 1 and 300 becomes 240.
            set => Set(ref _windowMinutes, Math.Clamp(value, 1, 240));
        }
        /// <summary>
        /// <c>true</c> (default): another open-gift while the window is still open pushes the
        /// expiry back by another <see cref="WindowMinutes"/>. <c>false</c>: further
        /// open-gifts while it's open are ignored.
        /// </summary>
        public bool ExtendOnRepeat
        {
            get => _extendOnRepeat;
            set => Set(ref _extendOnRepeat, value);
        }
        public bool AnnounceToChat
        {
            get => _announceToChat;
            set => Set(ref _announceToChat, value);
        }

        public string TriggerGiftName
        {
            get => _triggerGiftName;
            set { if (value != null) Set(ref _triggerGiftName, value); }
        }
        public int TriggerGiftId { get => _triggerGiftId; set => Set(ref _triggerGiftId, value); }

        public double TriggerCooldownSeconds
        {
            get => _triggerCooldownSeconds;
            set => Set(ref _triggerCooldownSeconds, Math.Clamp(value, 0, 600));
        }
        public int MaxTriggersPerWindow
        {
            get => _maxTriggersPerWindow;
            // Negatives floor at 0.
            set => Set(ref _maxTriggersPerWindow, Math.Max(0, value));
        }

        public string ReducerGiftName
        {
            get => _reducerGiftName;
            set { if (value != null) Set(ref _reducerGiftName, value); }
        }
        public int ReducerGiftId { get => _reducerGiftId; set => Set(ref _reducerGiftId, value); }
        [JsonIgnore]
        public bool HasReducerGift => _reducerGiftId > 0 || !string.IsNullOrWhiteSpace(_reducerGiftName);
        /// <summary>
        /// How much each reducer gift takes off.
        /// </summary>
        public int ReducerAmount
        {
            get => _reducerAmount;
            // The floor of 1 means the stored amount is never 0 or negative.
            set => Set(ref _reducerAmount, Math.Clamp(value, 1, 100000));
        }
        /// <summary>
        /// Seconds given to fight back after a reducer gift. <c>0</c> = none; the default
        /// <c>-1</c> means not configured.
        /// </summary>
        public int ReducerFightBackSeconds
        {
            get => _reducerFightBackSeconds;
            set => Set(ref _reducerFightBackSeconds, Math.Clamp(value, 0, 600));
        }

        public int WheelSlot { get => _wheelSlot; set => Set(ref _wheelSlot, value < 1 ? 1 : value); }

        public string ActionType { get => _actionType; set => Set(ref _actionType, value ?? "Shock"); }

        public bool RandomIntensity { get => _randomIntensity; set => Set(ref _randomIntensity, value); }

        /// <summary>
        /// Min and Max are clamped separately, so Min may exceed Max. RollIntensity and
        /// DescribeRule order the pair themselves.
        /// </summary>
        public int MinIntensity { get => _minIntensity; set => Set(ref _minIntensity, Math.Clamp(value, 0, 100)); }

        public int MaxIntensity { get => _maxIntensity; set => Set(ref _maxIntensity, Math.Clamp(value, 0, 100)); }

        public int FixedIntensity { get => _fixedIntensity; set => Set(ref _fixedIntensity, Math.Clamp(value, 0, 100)); }

        public double TriggerDurationSeconds
        {
            get => _triggerDurationSeconds;
            // Clamped to 0.1..15 seconds, so the stored duration is never 0.
            set => Set(ref _triggerDurationSeconds, Math.Clamp(value, 0.1, 15.0));
        }

        public string TargetDevice { get => _targetDevice; set => Set(ref _targetDevice, value ?? "All"); }

        /// <summary>
        /// Audio file played alongside the shock when this rule fires. Empty = none.
        /// </summary>
        public string SoundPath
        {
            get => _soundPath;
            set
            {
                Set(ref _soundPath, value ?? string.Empty);
                // Raised after Set, even when the path is unchanged, because SoundName has no
                // field of its own and is derived from _soundPath.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SoundName)));
            }
        }

        public int SoundVolume { get => _soundVolume; set => Set(ref _soundVolume, Math.Clamp(value, 0, 100)); }

        /// <summary>The overlay look for this event's card; empty = <see cref="DefaultOverlayStyle"/>.</summary>
        public string OverlayStyle { get => _overlayStyle; set => Set(ref _overlayStyle, value ?? string.Empty); }

        /// <summary>The card's accent colour on the overlay (CSS colour).</summary>
        public string Colour { get => _colour; set => Set(ref _colour, value ?? string.Empty); }

        /// <summary>Whether the card glows on the overlay.</summary>
        public bool Glow { get => _glow; set => Set(ref _glow, value); }

        /// <summary>
        /// File name of <see cref="SoundPath"/> for display, or "(none)".
        /// </summary>
        [JsonIgnore]
        public string SoundName => string.IsNullOrWhiteSpace(_soundPath) ? "(none)" : Path.GetFileName(_soundPath);

        /// <summary>Roll a concrete intensity honouring the Random toggle.
        /// </summary>
        public int RollIntensity()
        {
            // FixedIntensity is already clamped by its setter. Clamping again keeps the result in
            // 0..100 regardless.
            if (!RandomIntensity) return Math.Clamp(FixedIntensity, 0, 100);
            int lo = Math.Min(MinIntensity, MaxIntensity);
            int hi = Math.Max(MinIntensity, MaxIntensity);
            // Random.Next excludes its upper bound, hence hi + 1. With Min 80 and Max 20 this
            // rolls 20..80 inclusive. When lo == hi it returns without rolling.
            return lo == hi ? lo : Random.Shared.Next(lo, hi + 1);
        }

        /// <summary>
        /// One-line human summary shown in the event list, e.g.
        /// "Ice Cream spins wheel 1 for 30 minute(s)." or
        /// "Doughnut fires a random 30–100% shock for 1s, for 30 minute(s).".
        /// </summary>
        public string DescribeRule()
        {
            string trigger = string.IsNullOrWhiteSpace(TriggerGiftName) ? "(no gift set)" : TriggerGiftName;
            if (Kind == KindWheelUnlock)
                return $"{trigger} spins wheel {WheelSlot} for {WindowMinutes} minute(s)." + DescribeReducer();
            if (Kind == KindRouletteUnlock)
                return $"{trigger} spins Russian Roulette for {WindowMinutes} minute(s)." + DescribeReducer();

            // Orders Min and Max the same way RollIntensity does, so the text shows the range that
            // is actually rolled.
            string intensity = RandomIntensity
                ? $"a random {Math.Min(MinIntensity, MaxIntensity)}–{Math.Max(MinIntensity, MaxIntensity)}%"
                : $"{FixedIntensity}%";
            // "0.#" drops a trailing zero: 1.0 prints "1s" and 2.5 prints "2.5s". ActionType is
            // never null here, because its setter maps null to "Shock".
            return $"{trigger} fires {intensity} {ActionType.ToLowerInvariant()} for {TriggerDurationSeconds:0.#}s, " +
                   $"for {WindowMinutes} minute(s)." + DescribeReducer();
        }

        private string DescribeReducer()
        {
            if (!HasReducerGift) return string.Empty;
            // Shock rules count hits. Wheel, roulette and any other kind count spins.
            string action = Kind == KindShockBurst ? "hit" : "spin";
            string gift = string.IsNullOrWhiteSpace(ReducerGiftName) ? $"Gift #{ReducerGiftId}" : ReducerGiftName;
            string fightBack = ReducerFightBackSeconds > 0
                ? $" ({ReducerFightBackSeconds}s to fight back)"
                : "";
            // Pluralises on ReducerAmount. An amount of 1 gives "takes 1 hit off", and 3 with 10
            // fight-back seconds gives "takes 3 spins off (10s to fight back)."
            return $" {gift} takes {ReducerAmount} {action}{(ReducerAmount == 1 ? "" : "s")} off{fightBack}.";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early, so reassigning the same value raises no notification.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Every real change also raises DescribeRule, so listeners keyed on that name refresh
            // the summary line.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DescribeRule)));
        }
    }
}
