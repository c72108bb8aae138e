using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// Configuration for one streamer-gift wheel, identified by <see cref="Id"/> 2..N.
    /// </summary>
    public sealed class WheelConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// This default matches the floor the Id setter enforces, so a new instance already has a
        /// valid id and reads as "Wheel 2".
        /// </summary>
        private int _id = 2;
        private bool _enabled;
        /// <summary>
        /// An empty value makes the Name getter fall back to "Wheel {Id}". Name therefore never
        /// reads back empty, and the fallback follows later Id changes.
        /// </summary>
        private string _name = "";
        private string _giftName = string.Empty;
        private int _giftId;
        private string _mode = "custom";
        private int _cooldownSeconds = 5;
        private int _queueDepth = 8;
        private double _shockDurationSeconds = 2.0;
        private string _targetDevice = "All";
        private bool _includeRage;
        private bool _includeJumpscares;
        private bool _includeOpenSeason;
        private bool _includeFuzzyBuzzy;
        private bool _includeTriggerHappy;
        private bool _includeTens;
        /// <summary>
        /// Double Trouble is the only segment included on a new wheel.
        /// </summary>
        private bool _includeDoubleTrouble = true;
        private bool _includeShockBox;
        private bool _includeMegaUltra;
        /// <summary>
        /// Per-wheel style overrides. Null = use the global theme.
        /// </summary>
        public WheelStyleConfig Style { get; set; }
        /// <summary>Wheel id; values below 2 are raised to 2.</summary>
        public int Id
        {
            get => _id;
            set => Set(ref _id, value < 2 ? 2 : value);
        }

        public bool Enabled
        {
            get => _enabled;
            set => Set(ref _enabled, value);
        }

        /// <summary>
        /// User-editable label. If empty, <c>"Wheel " + Id</c> is returned.
        /// </summary>
        public string Name
        {
            get => string.IsNullOrWhiteSpace(_name) ? $"Wheel {_id}" : _name;
            // The value is trimmed and null becomes empty, so whitespace-only input also falls
            // back to "Wheel N".
            set => Set(ref _name, value?.Trim() ?? "");
        }

        /// <summary>
        /// Human-readable label for the gift this wheel listens for.
        /// </summary>
        public string GiftName
        {
            get => _giftName;
            // A null is ignored and the previous name kept.
            set { if (value != null) Set(ref _giftName, value); }
        }

        /// <summary>
        /// Numeric gift id this wheel listens for.
        /// </summary>
        public int GiftId
        {
            get => _giftId;
            set => Set(ref _giftId, value);
        }

        /// <summary>
        /// Wheel mode: <c>alltriggers</c>, <c>escalator</c> or <c>custom</c> (the default
        /// for an empty value).
        /// </summary>
        public string Mode
        {
            get => _mode;
            // Only a blank value becomes "custom". Other unknown strings are stored as given and
            // leave all three Mode* flags false.
            set => Set(ref _mode, string.IsNullOrWhiteSpace(value) ? "custom" : value);
        }

        /// <summary>Seconds between spins on this wheel (0 = no rate limit).</summary>
        public int CooldownSeconds
        {
            get => _cooldownSeconds;
            // Negatives floor at 0.
            set => Set(ref _cooldownSeconds, value < 0 ? 0 : value);
        }

        /// <summary>Maximum pending requests held for this wheel.</summary>
        public int QueueDepth
        {
            get => _queueDepth;
            // Negatives floor at 0.
            set => Set(ref _queueDepth, value < 0 ? 0 : value);
        }

        /// <summary>How long each wheel spin shocks the device (seconds).</summary>
        public double ShockDurationSeconds
        {
            get => _shockDurationSeconds;
            set => Set(ref _shockDurationSeconds, value);
        }

        public string TargetDevice
        {
            get => _targetDevice;
            set => Set(ref _targetDevice, value ?? "All");
        }

        // -------- Segment include flags (wheel-designer tab) --------

        /// <summary>Include the "Rage" segment.</summary>
        public bool IncludeRage
        {
            get => _includeRage;
            set => Set(ref _includeRage, value);
        }

        /// <summary>Include the jumpscare segments.</summary>
        public bool IncludeJumpscares
        {
            get => _includeJumpscares;
            set => Set(ref _includeJumpscares, value);
        }

        /// <summary>Include the "Open Season" segment.</summary>
        public bool IncludeOpenSeason
        {
            get => _includeOpenSeason;
            set => Set(ref _includeOpenSeason, value);
        }

        /// <summary>Include the "Fuzzy Buzzy" segment.</summary>
        public bool IncludeFuzzyBuzzy
        {
            get => _includeFuzzyBuzzy;
            set => Set(ref _includeFuzzyBuzzy, value);
        }

        /// <summary>Include the "Trigger Happy" segment.</summary>
        public bool IncludeTriggerHappy
        {
            get => _includeTriggerHappy;
            set => Set(ref _includeTriggerHappy, value);
        }

        /// <summary>Include the "TENS" segment.</summary>
        public bool IncludeTens
        {
            get => _includeTens;
            set => Set(ref _includeTens, value);
        }

        /// <summary>
        /// Include the "Double Trouble" segment (on by default).
        /// </summary>
        public bool IncludeDoubleTrouble
        {
            get => _includeDoubleTrouble;
            set => Set(ref _includeDoubleTrouble, value);
        }

        /// <summary>Include the "Shock Box" segment.</summary>
        public bool IncludeShockBox
        {
            get => _includeShockBox;
            set => Set(ref _includeShockBox, value);
        }

        /// <summary>Include the "Mega Ultra Supa Shocker" segment.</summary>
        public bool IncludeMegaUltra
        {
            get => _includeMegaUltra;
            set => Set(ref _includeMegaUltra, value);
        }

        /// <summary>
        /// User-curated segment list.
        /// </summary>
        public List<WheelSegment> CustomSegments { get; set; } = new List<WheelSegment>();

        /// <summary>
        /// True when <see cref="Mode"/> is "alltriggers"; setting true selects that mode.
        /// </summary>
        [JsonIgnore]
        public bool ModeAllTriggers
        {
            // The comparison is ordinal and case-sensitive, so "AllTriggers" does not count.
            get => _mode == "alltriggers";
            // Unchecking is ignored; only checking a flag changes the mode. Going through Mode
            // means Set runs under the name "Mode", so all three flags are re-raised.
            set { if (value) Mode = "alltriggers"; }
        }

        [JsonIgnore]
        public bool ModeEscalator
        {
            get => _mode == "escalator";
            set { if (value) Mode = "escalator"; }
        }

        [JsonIgnore]
        public bool ModeCustom
        {
            get => _mode == "custom";
            set { if (value) Mode = "custom"; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early, so none of the dependent notifications fire either.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Name's fallback text depends on Id, so an Id change refreshes Name too.
            if (name == nameof(Id)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            // A Mode change refreshes all three Mode* accessors.
            if (name == nameof(Mode))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModeAllTriggers)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModeEscalator)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModeCustom)));
            }
        }
    }
}
