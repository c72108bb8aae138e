using System.ComponentModel;
using System.Runtime.CompilerServices;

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
            set => Set(ref _sidesMatch, value);
        }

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

        public double SaleMinutes
        {
            get => _saleMinutes;
            set => Set(ref _saleMinutes, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
