/*
 * Holds one chat command that plays an audio file, as a bindable settings object. Each setter
 * cleans its input and raises PropertyChanged through SetField only when the stored value really
 * changes; it then also notifies the computed display properties that read it. IsCooldownActive
 * measures the time since LastTriggeredUtc, so it only gates repeats if callers update that
 * timestamp when the command fires. Normalize pushes the current values back through the setters
 * to reapply their rules.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace FenroDex.Models;

public sealed class ChatCommand : INotifyPropertyChanged
{
    private string _command = string.Empty;
    private bool _modOnly;
    private string _audioFilePath = string.Empty;
    private string _label = "New Command";
    private int _cooldownSeconds = 30;
    private int _volume = 80;
    private bool _isEnabled = true;
    private DateTime _lastTriggeredUtc = DateTime.MinValue;
    private string _lastTriggeredBy = string.Empty;

    [Required]
    [StringLength(100)]
    public string Command
    {
        get => _command;
        set
        {
            // Trims, then strips every leading '!', so "  !!hello " is stored as "hello" and null
            // as empty; only a real change re-notifies DisplayCommand and DisplayLabel.
            if (SetField(ref _command, value?.Trim().TrimStart('!') ?? string.Empty))
            {
                OnPropertyChanged(nameof(DisplayCommand));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    public string DisplayCommand => string.IsNullOrWhiteSpace(Command) ? "!command" : "!" + Command;

    [StringLength(500)]
    public string AudioFilePath
    {
        get => _audioFilePath;
        set
        {
            if (SetField(ref _audioFilePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(AudioFileName));
            }
        }
    }

    /// <summary>
    /// Keeps only the name part, e.g. "C:\sounds\airhorn.mp3" shows as "airhorn.mp3".
    /// </summary>
    public string AudioFileName => !string.IsNullOrWhiteSpace(AudioFilePath)
        ? Path.GetFileName(AudioFilePath)
        : "(no file selected)";

    [StringLength(200)]
    public string Label
    {
        get => _label;
        set => SetField(ref _label, value ?? "New Command");
    }

    [Range(0, 86400)]
    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set
        {
            // Negative input is stored as 0, which switches the cooldown off in IsCooldownActive.
            if (SetField(ref _cooldownSeconds, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    [Range(0, 100)]
    public int Volume
    {
        get => _volume;
        // Clamped, so 150 is stored as 100 and -5 as 0.
        set => SetField(ref _volume, Math.Clamp(value, 0, 100));
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public bool ModOnly
    {
        get => _modOnly;
        set => SetField(ref _modOnly, value);
    }

    public DateTime LastTriggeredUtc
    {
        get => _lastTriggeredUtc;
        set => SetField(ref _lastTriggeredUtc, value);
    }

    public string LastTriggeredBy
    {
        get => _lastTriggeredBy;
        set => SetField(ref _lastTriggeredBy, value ?? string.Empty);
    }

    /// <summary>
    /// A never-triggered command keeps DateTime.MinValue, so the elapsed time is huge and it is not
    /// cooling down; with a 30 s cooldown fired 12 s ago, 12 &lt; 30 means active.
    /// </summary>
    public bool IsCooldownActive => CooldownSeconds > 0 && (DateTime.UtcNow - LastTriggeredUtc).TotalSeconds < CooldownSeconds;

    public string DisplayLabel => $"!{Command} -> {AudioFileName} ({CooldownSeconds}s cooldown)";

    public void Normalize()
    {
        // Going through the setters repeats their cleanup and notifies only what changes; a blank
        // Label becomes "Command" and others are trimmed, which the Label setter alone does not
        // do.
        Command = Command?.Trim().TrimStart('!') ?? string.Empty;
        Label = string.IsNullOrWhiteSpace(Label) ? "Command" : Label.Trim();
        CooldownSeconds = Math.Max(0, CooldownSeconds);
        Volume = Math.Clamp(Volume, 0, 100);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The static Equals copes with null on either side; returning false lets callers skip
        // their dependent notifications.
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
