using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// One viewer's Shock Pass: who holds it, its ceiling, the actions it allows and its use ledger.
/// Persisted in shock-pass.json; usernames are stored normalized (see <see cref="Normalize(string?)"/>).
/// </summary>
public sealed class ShockPassGrant : INotifyPropertyChanged
{
    /// <summary>The target meaning "every device".</summary>
    public const string TargetDeviceAny = "All";

    private string _username = string.Empty;
    private string _displayName = string.Empty;
    private string _userId = string.Empty;
    private bool _isEnabled = true;
    private int _maxIntensity = 100;
    private double _maxDurationSeconds = 15;
    private bool _allowShock = true;
    private bool _allowVibrate = true;
    private bool _allowBeep = true;
    private bool _allowTens = true;
    private bool _allowSpin = true;
    private int _usesThisStream;
    private string _targetDevice = TargetDeviceAny;
    private string _notes = string.Empty;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Username
    {
        get => _username;
        set => SetField(ref _username, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    /// <summary>The TikTok user id, latched from the holder's first command when chat carries one.</summary>
    public string UserId
    {
        get => _userId;
        set
        {
            if (SetField(ref _userId, value ?? string.Empty))
                OnPropertyChanged(nameof(IsIdentityConfirmed));
        }
    }

    /// <summary>Matched by id from now on: a viewer renaming into the username can't take the pass.</summary>
    [JsonIgnore] public bool IsIdentityConfirmed => !string.IsNullOrWhiteSpace(UserId);

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public DateTime GrantedUtc { get; set; }

    public int MaxIntensity
    {
        get => _maxIntensity;
        set => SetField(ref _maxIntensity, value);
    }

    public double MaxDurationSeconds
    {
        get => _maxDurationSeconds;
        set => SetField(ref _maxDurationSeconds, value);
    }

    public bool AllowShock
    {
        get => _allowShock;
        set => SetField(ref _allowShock, value);
    }

    public bool AllowVibrate
    {
        get => _allowVibrate;
        set => SetField(ref _allowVibrate, value);
    }

    public bool AllowBeep
    {
        get => _allowBeep;
        set => SetField(ref _allowBeep, value);
    }

    public bool AllowTens
    {
        get => _allowTens;
        set => SetField(ref _allowTens, value);
    }

    public bool AllowSpin
    {
        get => _allowSpin;
        set => SetField(ref _allowSpin, value);
    }

    public int UsesThisStream
    {
        get => _usesThisStream;
        set => SetField(ref _usesThisStream, value);
    }

    /// <summary>Ledger: announced together through <see cref="NotifyLedgerChanged"/> after a use.</summary>
    public int LifetimeUses { get; set; }
    public DateTime? LastUsedUtc { get; set; }

    public string TargetDevice
    {
        get => _targetDevice;
        set => SetField(ref _targetDevice, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    /// <summary>"@Some_User " → "some_user": how usernames are stored and compared.</summary>
    public static string Normalize(string? username) =>
        (username ?? string.Empty).Trim().TrimStart('@').Trim().ToLowerInvariant();

    /// <summary>Tidies a grant read from disk.</summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = Guid.NewGuid().ToString("N");
        Username = Normalize(Username);
        DisplayName ??= string.Empty;
        UserId ??= string.Empty;
        Notes ??= string.Empty;
        if (string.IsNullOrWhiteSpace(TargetDevice)) TargetDevice = TargetDeviceAny;
        MaxIntensity = Math.Clamp(MaxIntensity, 0, 100);
        MaxDurationSeconds = double.IsFinite(MaxDurationSeconds) ? Math.Clamp(MaxDurationSeconds, 0.1, 60) : 0.1;
    }

    /// <summary>Whether a chatter holds this pass: by id once the identity is confirmed and chat
    /// carries an id, otherwise by username.</summary>
    public bool Matches(string username, string? userId)
    {
        if (IsIdentityConfirmed && !string.IsNullOrWhiteSpace(userId) && userId != "unknown")
            return string.Equals(UserId, userId, StringComparison.Ordinal);
        var norm = Normalize(username);
        return norm.Length > 0 && Username == norm;
    }

    /// <summary>Whether this pass lets its holder fire the action.</summary>
    public bool Allows(ShockPassActionKind action) => action switch
    {
        ShockPassActionKind.Shock => AllowShock,
        ShockPassActionKind.Vibrate => AllowVibrate,
        ShockPassActionKind.Beep => AllowBeep,
        ShockPassActionKind.Tens => AllowTens,
        ShockPassActionKind.Spin => AllowSpin,
        _ => false,
    };

    /// <summary>Re-announces the pass's state after a re-grant.</summary>
    public void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(IsIdentityConfirmed));
    }

    /// <summary>Announces the use ledger after a use.</summary>
    public void NotifyLedgerChanged()
    {
        OnPropertyChanged(nameof(UsesThisStream));
        OnPropertyChanged(nameof(LifetimeUses));
        OnPropertyChanged(nameof(LastUsedUtc));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
