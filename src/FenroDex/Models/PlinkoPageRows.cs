using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>One gate of the Plinko settings editor: its slot, and the odds and payout notes shown beside it.</summary>
public sealed class PlinkoSlotRow : INotifyPropertyChanged
{
    private string _chanceText = string.Empty;
    private string _goldChanceText = string.Empty;
    private string _firesAsText = string.Empty;
    private string _warningText = string.Empty;

    public PlinkoSlotRow(PlinkoSlot slot, int index, string slotText)
    {
        Slot = slot;
        Index = index;
        SlotText = slotText;
    }

    /// <summary>Raised when the streamer edits this gate, so the board is normalised, re-priced and saved.</summary>
    public event Action? Edited;

    public PlinkoSlot Slot { get; }
    public int Index { get; }
    public string SlotText { get; }

    public string SoundPath
    {
        get => Slot.SoundPath;
        set
        {
            if (Slot.SoundPath == (value ?? string.Empty)) return;
            Slot.SoundPath = value ?? string.Empty;
            OnPropertyChanged();
            Edited?.Invoke();
        }
    }

    public string ChanceText { get => _chanceText; set => SetField(ref _chanceText, value ?? string.Empty); }
    public string GoldChanceText { get => _goldChanceText; set => SetField(ref _goldChanceText, value ?? string.Empty); }
    public string FiresAsText { get => _firesAsText; set => SetField(ref _firesAsText, value ?? string.Empty); }
    public string WarningText { get => _warningText; set => SetField(ref _warningText, value ?? string.Empty); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>A safety meter on the Plinko live view: what is used against its limit, and how full it is (0..1).</summary>
public sealed class PlinkoMeter : INotifyPropertyChanged
{
    private string _text;
    private double _fraction;

    public PlinkoMeter(string label, string text, double fraction)
    {
        Label = label;
        _text = text;
        _fraction = Math.Clamp(fraction, 0, 1);
    }

    public string Label { get; }
    public string Text { get => _text; private set => SetField(ref _text, value); }
    public double Fraction { get => _fraction; private set => SetField(ref _fraction, value); }

    /// <summary>Takes a fresh reading in place, so the meter keeps its place in the list.</summary>
    public void Update(PlinkoMeter m)
    {
        Text = m.Text;
        Fraction = m.Fraction;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

/// <summary>One statistic tile on the Plinko live view.</summary>
public sealed class PlinkoStatTile : INotifyPropertyChanged
{
    private string _value;

    public PlinkoStatTile(string label, string value)
    {
        Label = label;
        _value = value;
    }

    public string Label { get; }

    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One effect in the Plinko live view's table, newest first.</summary>
public sealed class PlinkoEffectRow
{
    public string When { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string Effect { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    /// <summary>The overlay's status word (sent, held, late...), for the row's colour.</summary>
    public string StatusKey { get; init; } = string.Empty;
}

/// <summary>One gift size in the jackpot table: balls it drops and its jackpot odds.</summary>
public sealed class PlinkoJackpotBandRow
{
    public string Band { get; init; } = string.Empty;
    public string Eligible { get; init; } = string.Empty;
    public string Land { get; init; } = string.Empty;
    public string RoundChance { get; init; } = string.Empty;
    public string Award { get; init; } = string.Empty;
}

/// <summary>What a gift of a given size drops, for the ball rules' examples.</summary>
public sealed class PlinkoBallExample
{
    public string Sent { get; init; } = string.Empty;
    public string Gets { get; init; } = string.Empty;
}
