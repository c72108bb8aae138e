using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models
{
    /// <summary>
    /// How a wheel looks and spins: the classic or game-show wheel, the split jackpot wedge,
    /// and the spin sale.
    /// </summary>
    public sealed class WheelStyleConfig : INotifyPropertyChanged
    {
        private bool _isGameShow;
        private double _spinSeconds = 8;
        private int _soundVolume = 80;
        private bool _splitEnabled;
        private int _splitPosition;
        private bool _sidesMatch = true;
        private int _saleGiftId;
        private string _saleGiftName = "";
        private double _saleMinutes = 5;
        private bool _sound = true;
        private double _splitWidth = 1.5;
        private DateTime? _saleEndsUtc;
        private string _saleStatus = "";
        private GiftCatalogItem? _salePick;
        private string _prizeSummary = "";

        public WheelStyleConfig()
        {
            Sides.PropertyChanged += OnPartChanged;
            Jackpot.PropertyChanged += OnPartChanged;
            RightSide.PropertyChanged += OnPartChanged;
            SplitSides.PropertyChanged += OnPartChanged;
            SplitCenter.PropertyChanged += OnPartChanged;
            SplitRight.PropertyChanged += OnPartChanged;
        }

        public bool IsGameShow
        {
            get => _isGameShow;
            set => Set(ref _isGameShow, value);
        }

        public double SpinSeconds
        {
            get => _spinSeconds;
            set => Set(ref _spinSeconds, value);
        }

        public int SoundVolume
        {
            get => _soundVolume;
            set => Set(ref _soundVolume, value);
        }

        /// <summary>Add the split wedge (sides plus a jackpot centre) to the game-show wheel.</summary>
        public bool SplitEnabled
        {
            get => _splitEnabled;
            set => Set(ref _splitEnabled, value);
        }

        /// <summary>1-based gap the split wedge goes into; 0 = picked at each spin.</summary>
        public int SplitPosition
        {
            get => _splitPosition;
            set => Set(ref _splitPosition, value);
        }

        /// <summary>Both sides of the split wedge pay the same; otherwise the right side has its own.</summary>
        public bool SidesMatch
        {
            get => _sidesMatch;
            set { if (Set(ref _sidesMatch, value)) OnPropertyChanged(nameof(UsesSale)); }
        }

        /// <summary>Play the wheel's sounds on the overlay (at <see cref="SoundVolume"/>).</summary>
        public bool Sound
        {
            get => _sound;
            set => Set(ref _sound, value);
        }

        /// <summary>Width of the split wedge on the game-show wheel, in ordinary wedges.</summary>
        public double SplitWidth
        {
            get => _splitWidth;
            set => Set(ref _splitWidth, value);
        }

        /// <summary>What the sides of the split wedge pay (the left side when the sides differ).</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSplitPart Sides { get; } = new();

        /// <summary>What the centre of the split wedge pays.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSplitPart Jackpot { get; } = new();

        /// <summary>What the right side pays when <see cref="SidesMatch"/> is off.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSplitPart RightSide { get; } = new();

        /// <summary>The slice the sides pay when <see cref="Sides"/> is a "custom" prize.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSegment SplitSides { get; } = new() { Kind = "nothing", Label = "Safe" };

        /// <summary>The slice the jackpot pays when <see cref="Jackpot"/> is a "custom" prize.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSegment SplitCenter { get; } = new() { Kind = "shock", ActionType = "Shock", Intensity = 50, DurationSeconds = 2 };

        /// <summary>The slice the right side pays when <see cref="RightSide"/> is a "custom" prize.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public WheelSegment SplitRight { get; } = new() { Kind = "nothing", Label = "Safe" };

        /// <summary>The gift that also spins this wheel while a sale is on.</summary>
        public int SaleGiftId
        {
            get => _saleGiftId;
            set => Set(ref _saleGiftId, value);
        }

        public string SaleGiftName
        {
            get => _saleGiftName;
            set => Set(ref _saleGiftName, value ?? "");
        }

        /// <summary>How long a sale lasts; 0 or less = until the app closes.</summary>
        public double SaleMinutes
        {
            get => _saleMinutes;
            set { if (Set(ref _saleMinutes, value)) OnPropertyChanged(nameof(SaleIsUnlimited)); }
        }

        [JsonIgnore]
        public bool SaleIsUnlimited => _saleMinutes <= 0;

        /// <summary>A part of the split wedge pays a spin sale.</summary>
        [JsonIgnore]
        public bool UsesSale => Pays(Sides, SplitSides) || Pays(Jackpot, SplitCenter) || (!_sidesMatch && Pays(RightSide, SplitRight));

        /// <summary>When the running sale ends (UTC); null = no sale; <see cref="DateTime.MaxValue"/> = until the app closes.</summary>
        [JsonIgnore]
        public DateTime? SaleEndsUtc
        {
            get => _saleEndsUtc;
            set { if (Set(ref _saleEndsUtc, value)) OnPropertyChanged(nameof(IsSaleOn)); }
        }

        [JsonIgnore]
        public bool IsSaleOn => _saleEndsUtc is { } ends && ends > DateTime.UtcNow;

        /// <summary>The running sale's countdown line; empty when none runs.</summary>
        [JsonIgnore]
        public string SaleStatus
        {
            get => _saleStatus;
            set => Set(ref _saleStatus, value ?? "");
        }

        /// <summary>The sale gift as picked from the catalogue; picking one sets the sale gift.</summary>
        [JsonIgnore]
        public GiftCatalogItem? SalePick
        {
            get => _salePick;
            set
            {
                if (Set(ref _salePick, value) && value != null)
                {
                    SaleGiftName = value.Name;
                    SaleGiftId = value.GiftId;
                }
            }
        }

        /// <summary>What the split wedge pays, in words, for the wheel's page.</summary>
        [JsonIgnore]
        public string PrizeSummary
        {
            get => _prizeSummary;
            set => Set(ref _prizeSummary, value ?? "");
        }

        /// <summary>Takes over the saved look of <paramref name="other"/>, keeping this object's parts and slices.</summary>
        public void CopyFrom(WheelStyleConfig? other)
        {
            if (other == null) return;
            IsGameShow = other.IsGameShow;
            SpinSeconds = other.SpinSeconds;
            SoundVolume = other.SoundVolume;
            Sound = other.Sound;
            SplitEnabled = other.SplitEnabled;
            SplitPosition = other.SplitPosition;
            SplitWidth = other.SplitWidth;
            SidesMatch = other.SidesMatch;
            SaleGiftId = other.SaleGiftId;
            SaleGiftName = other.SaleGiftName;
            SaleMinutes = other.SaleMinutes;
            SalePick = null;
            CopyPart(Sides, other.Sides);
            CopyPart(Jackpot, other.Jackpot);
            CopyPart(RightSide, other.RightSide);
            CopySlice(SplitSides, other.SplitSides);
            CopySlice(SplitCenter, other.SplitCenter);
            CopySlice(SplitRight, other.SplitRight);
        }

        private static bool Pays(WheelSplitPart part, WheelSegment custom) =>
            part.Prize == "sale" || (part.Prize == "custom" && custom.Kind == "sale");

        private static void CopyPart(WheelSplitPart to, WheelSplitPart from)
        {
            to.Prize = from.Prize;
            to.Label = from.Label;
            to.RageProfile = from.RageProfile;
            to.TargetWheel = from.TargetWheel;
        }

        private static void CopySlice(WheelSegment to, WheelSegment from)
        {
            to.Kind = from.Kind;
            to.Label = from.Label;
            to.ActionType = from.ActionType;
            to.Intensity = from.Intensity;
            to.DurationSeconds = from.DurationSeconds;
            to.TargetDevice = from.TargetDevice;
            to.Color = from.Color;
            to.RageProfile = from.RageProfile;
            to.JumpscareGiftId = from.JumpscareGiftId;
            to.JumpscareGiftName = from.JumpscareGiftName;
            to.SpinWheelId = from.SpinWheelId;
        }

        private void OnPartChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WheelSplitPart.Prize) || e.PropertyName == nameof(WheelSegment.Kind)) OnPropertyChanged(nameof(UsesSale));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
