using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

public sealed class FanbaseMember : INotifyPropertyChanged
{
    private string _username = string.Empty;
    private string _userId = string.Empty;
    private string _displayName = string.Empty;
    private string _note = string.Empty;
    /// <summary>
    /// Defaults to the construction time in UTC.
    /// </summary>
    private DateTime _addedUtc = DateTime.UtcNow;
    private DateTime? _birthDate;
    private DateTime? _lastRedeemedUtc;
    private string _periodKey = string.Empty;
    private int _redemptionsThisPeriod;
    private int _lifetimeRedemptions;

    /// <summary>
    /// The chatter's @-handle — trimmed, no leading @, lowercase.
    /// </summary>
    [Required]
    [StringLength(100)]
    public string Username
    {
        get => _username;
        set
        {
            // Stored via Normalize: " @@Foo" becomes "foo", since trimming runs before every
            // leading '@' is stripped. DisplayUsername refreshes only when that form changes.
            if (SetField(ref _username, Normalize(value)))
            {
                OnPropertyChanged(nameof(DisplayUsername));
            }
        }
    }

    /// <summary>Always shown as @handle. "(unknown)" when there is no username on record.</summary>
    public string DisplayUsername =>
        string.IsNullOrWhiteSpace(Username) ? "(unknown)" : "@" + Username;

    /// <summary>
    /// The chatter's account id.
    /// </summary>
    [StringLength(50)]
    public string UserId
    {
        get => _userId;
        set
        {
            if (SetField(ref _userId, value?.Trim() ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsIdentityConfirmed));
            }
        }
    }

    /// <summary>True when an account id other than "unknown" is on record.</summary>
    public bool IsIdentityConfirmed =>
        !string.IsNullOrWhiteSpace(UserId) && UserId != "unknown";

    [StringLength(150)]
    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value?.Trim() ?? string.Empty);
    }

    /// <summary>The member's birthday. Null until known.
    /// </summary>
    public DateTime? BirthDate
    {
        get => _birthDate;
        set
        {
            if (SetField(ref _birthDate, value))
            {
                OnPropertyChanged(nameof(BirthDateLabel));
                OnPropertyChanged(nameof(HasBirthDate));
            }
        }
    }

    public bool HasBirthDate => BirthDate is not null;

    /// <summary>
    /// Day and abbreviated month only, in the current culture; the year is not shown. Example: 3
    /// March 1990 gives "3 Mar".
    /// </summary>
    public string BirthDateLabel => BirthDate is not { } date
        ? "(no date set)"
        : date.ToString("d MMM");

    [StringLength(200)]
    public string Note
    {
        get => _note;
        set => SetField(ref _note, value?.Trim() ?? string.Empty);
    }

    public DateTime AddedUtc
    {
        get => _addedUtc;
        set => SetField(ref _addedUtc, value);
    }

    /// <summary>When the member last redeemed.
    /// </summary>
    public DateTime? LastRedeemedUtc
    {
        get => _lastRedeemedUtc;
        set
        {
            if (SetField(ref _lastRedeemedUtc, value))
            {
                OnPropertyChanged(nameof(LastRedeemedLabel));
            }
        }
    }

    /// <summary>
    /// ToLocalTime treats a value of unspecified kind as UTC; the label shows day, short month and
    /// year.
    /// </summary>
    public string LastRedeemedLabel => LastRedeemedUtc is { } date
        ? date.ToLocalTime().ToString("d MMM yyyy")
        : "never";

    /// <summary>Which period the RedemptionsThisPeriod count belongs to.
    /// </summary>
    [StringLength(20)]
    public string PeriodKey
    {
        get => _periodKey;
        set => SetField(ref _periodKey, value ?? string.Empty);
    }

    /// <summary>How many of this member's redemptions came in the current PeriodKey period.
    /// </summary>
    public int RedemptionsThisPeriod
    {
        get => _redemptionsThisPeriod;
        // Negative counts are stored as 0.
        set => SetField(ref _redemptionsThisPeriod, Math.Max(0, value));
    }

    /// <summary>Total redemptions.</summary>
    public int LifetimeRedemptions
    {
        get => _lifetimeRedemptions;
        set => SetField(ref _lifetimeRedemptions, Math.Max(0, value));
    }

    /// <summary>
    /// Canonical form used everywhere a username is compared — "@Foo", "foo" and
    /// " FOO " are the same chatter.
    /// </summary>
    public static string Normalize(string? username) =>
        (username ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();

    /// <summary>
    /// Call after PeriodKey/RedemptionsThisPeriod/LastRedeemedUtc change outside a setter,
    /// so bound views refresh.
    /// </summary>
    public void NotifyLedgerChanged()
    {
        // Raises the counters, the last-redeemed label and IsIdentityConfirmed; PeriodKey and
        // LastRedeemedUtc themselves are not raised here.
        OnPropertyChanged(nameof(RedemptionsThisPeriod));
        OnPropertyChanged(nameof(LastRedeemedLabel));
        OnPropertyChanged(nameof(LifetimeRedemptions));
        OnPropertyChanged(nameof(IsIdentityConfirmed));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Compares with object.Equals, so nullable dates compare by value and assigning an equal value
    /// raises nothing.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
