using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// One wheel wedge (and one Plinko slot payout): what it does when it lands.
    /// </summary>
    public sealed class WheelSegment : INotifyPropertyChanged
    {
        private string _kind = "shock";
        private string _label = "";
        private string _actionType = "Shock";
        private int _intensity;
        private double _durationSeconds;
        private string _targetDevice = "All";
        private string _color = "";
        private int _rageProfile = 1;
        private int _jumpscareGiftId;
        private string _jumpscareGiftName = "";
        private int _spinWheelId;

        /// <summary>shock, vibrate, beep, rage, jumpscare, spinwheel1/2, spinwheel, tens, nothing...</summary>
        public string Kind
        {
            get => _kind;
            set => Set(ref _kind, value);
        }

        public string Label
        {
            get => _label;
            set => Set(ref _label, value);
        }

        public string ActionType
        {
            get => _actionType;
            set => Set(ref _actionType, value);
        }

        public int Intensity
        {
            get => _intensity;
            set => Set(ref _intensity, value);
        }

        public double DurationSeconds
        {
            get => _durationSeconds;
            set => Set(ref _durationSeconds, value);
        }

        public string TargetDevice
        {
            get => _targetDevice;
            set => Set(ref _targetDevice, value);
        }

        /// <summary>Wedge colour; empty = the theme's colour for the kind.</summary>
        public string Color
        {
            get => _color;
            set => Set(ref _color, value);
        }

        /// <summary>Which Rage Mode (1..3) a "rage" segment runs.</summary>
        public int RageProfile
        {
            get => _rageProfile;
            set => Set(ref _rageProfile, value);
        }

        /// <summary>The jumpscare mapping (by gift) a "jumpscare" segment plays.</summary>
        public int JumpscareGiftId
        {
            get => _jumpscareGiftId;
            set => Set(ref _jumpscareGiftId, value);
        }

        public string JumpscareGiftName
        {
            get => _jumpscareGiftName;
            set => Set(ref _jumpscareGiftName, value);
        }

        /// <summary>The wheel a "spinwheel" segment spins.</summary>
        public int SpinWheelId
        {
            get => _spinWheelId;
            set => Set(ref _spinWheelId, value);
        }

        /// <summary>The MEGA ULTRA RAGE rule a "megaultra" segment fires (built at spin time, not saved).</summary>
        [JsonIgnore]
        public MegaUltraRageRule? MegaRule { get; set; }

        /// <summary>The TENS combo a "tens" segment fires (built at spin time, not saved).</summary>
        [JsonIgnore]
        public TensMappingRule? TensRule { get; set; }

        /// <summary>True for the kinds that spin another wheel.</summary>
        public static bool IsSpinWheel(string? kind) => kind is "spinwheel" or "spinwheel1" or "spinwheel2";

        /// <summary>The kind of a segment that spins wheel <paramref name="wheelId"/>.</summary>
        public static string SpinWheelKindFor(int wheelId) => wheelId switch
        {
            1 => "spinwheel1",
            2 => "spinwheel2",
            _ => "spinwheel"
        };

        /// <summary>The wheel a spin-wheel segment spins: 1 / 2 for the fixed kinds, else <see cref="SpinWheelId"/>.</summary>
        [JsonIgnore]
        public int SpinWheelTarget => _kind switch
        {
            "spinwheel1" => 1,
            "spinwheel2" => 2,
            _ => _spinWheelId
        };

        /// <summary>Short text for a segment without a label, e.g. "⚡ Shock 30% / 1.0s".</summary>
        [JsonIgnore]
        public string DisplaySummary => _kind switch
        {
            "shock" or "vibrate" => $"{(_kind == "shock" ? "⚡" : "📳")} {_actionType} {_intensity}% / {_durationSeconds:0.0}s",
            "beep" => $"🔔 Beep / {_durationSeconds:0.0}s",
            "rage" => _rageProfile > 1 ? $"RAGE {_rageProfile}" : "RAGE",
            "jumpscare" => string.IsNullOrWhiteSpace(_jumpscareGiftName) ? "💀 Jumpscare" : "💀 " + _jumpscareGiftName,
            "spinwheel" or "spinwheel1" or "spinwheel2" => $"🎡 Spin wheel {SpinWheelTarget}",
            "nothing" => "No shock",
            _ => _kind
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplaySummary)));
        }
    }
}
