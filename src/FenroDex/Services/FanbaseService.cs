using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// The fanbase groups and their members' redemption ledger — persisted to fanbase.json with
/// the same debounced save as the other stores — and the redeem rule: a member may use a
/// group's command a set number of times per reset period (birthday groups only on the day).
/// </summary>
public sealed class FanbaseService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex");
    private static string FilePath => Path.Combine(Folder, "fanbase.json");

    private readonly object _lock = new();
    private string _snapshot = string.Empty;
    private readonly Timer _flushTimer;
    private bool _dirty;

    public FanbaseService()
    {
        _flushTimer = new Timer(_ =>
        {
            if (_dirty) FlushNow();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public List<FanbaseGroup> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<FanbaseGroup>();
            var file = JsonSerializer.Deserialize<FanbaseFile>(File.ReadAllText(FilePath), JsonOptions) ?? new FanbaseFile();
            var list = new List<FanbaseGroup>();
            foreach (var g in file.Groups ?? new List<FanbaseGroup>())
            {
                try
                {
                    g.Normalize();
                    list.Add(g);
                }
                catch (Exception) { /* skip one bad group, keep the rest */ }
            }
            return list;
        }
        catch (Exception) { return new List<FanbaseGroup>(); }
    }

    /// <summary>Record the current groups; the debounced flush persists them later.</summary>
    public void SaveSnapshot(IEnumerable<FanbaseGroup> groups)
    {
        var json = JsonSerializer.Serialize(new FanbaseFile { Groups = groups.ToList() }, JsonOptions);
        lock (_lock)
        {
            _snapshot = json;
            _dirty = true;
        }
    }

    /// <summary>
    /// A chatter used a group's command. Finds them among the members (by account id once
    /// confirmed, else by username), starts a new count when the period has turned over, and
    /// spends one redemption when any are left.
    /// </summary>
    public FanbaseRedeemResult TryRedeem(FanbaseGroup group, string userId, string username, string nickname, DateTime now)
    {
        var member = Match(group.Members, userId, username);
        if (member == null)
            return new FanbaseRedeemResult(FanbaseRedeemOutcome.NotAMember, null,
                $"@{FanbaseMember.Normalize(username)} isn't in {group.Name}.");

        if (!member.IsIdentityConfirmed && !string.IsNullOrWhiteSpace(userId) && userId != "unknown")
            member.UserId = userId;
        if (!string.IsNullOrWhiteSpace(nickname)) member.DisplayName = nickname;

        if (group.RequiresBirthday && (member.BirthDate is not { } birthday
                                       || birthday.Month != now.Month || birthday.Day != now.Day))
            return new FanbaseRedeemResult(FanbaseRedeemOutcome.NotBirthday, member,
                $"{member.DisplayUsername}'s {group.Name} perk only works on their birthday.");

        var key = PeriodKey(group.ResetPeriod, now);
        if (member.PeriodKey != key)
        {
            member.PeriodKey = key;
            member.RedemptionsThisPeriod = 0;
        }

        if (member.RedemptionsThisPeriod >= group.RedemptionsPerPeriod)
            return new FanbaseRedeemResult(FanbaseRedeemOutcome.LimitReached, member,
                $"{member.DisplayUsername} has used all {group.RedemptionsPerPeriod} of their {group.Name} perks {group.ResetPeriodLabel}.");

        member.RedemptionsThisPeriod++;
        member.LifetimeRedemptions++;
        member.LastRedeemedUtc = now.ToUniversalTime();
        member.NotifyLedgerChanged();
        return new FanbaseRedeemResult(FanbaseRedeemOutcome.Granted, member,
            $"🎉 {member.DisplayUsername} redeemed {group.Name} ({member.RedemptionsThisPeriod}/{group.RedemptionsPerPeriod} {group.ResetPeriodLabel}).");
    }

    /// <summary>Gives a member their whole allowance for the current period back.</summary>
    public static void ResetMember(FanbaseMember member)
    {
        member.RedemptionsThisPeriod = 0;
        member.NotifyLedgerChanged();
    }

    private static FanbaseMember? Match(IEnumerable<FanbaseMember> members, string userId, string username)
    {
        var norm = FanbaseMember.Normalize(username);
        var list = members.ToList();
        if (!string.IsNullOrWhiteSpace(userId) && userId != "unknown")
        {
            var idMatch = list.FirstOrDefault(m => m.IsIdentityConfirmed &&
                string.Equals(m.UserId, userId, StringComparison.Ordinal));
            if (idMatch != null) return idMatch;
            return string.IsNullOrEmpty(norm) ? null : list.FirstOrDefault(m => !m.IsIdentityConfirmed && m.Username == norm);
        }
        return string.IsNullOrEmpty(norm) ? null : list.FirstOrDefault(m => !m.IsIdentityConfirmed && m.Username == norm);
    }

    /// <summary>Names the period <paramref name="now"/> falls in, e.g. "2025-W07", "2025-07", "2025".</summary>
    private static string PeriodKey(FanbaseResetPeriod period, DateTime now) => period switch
    {
        FanbaseResetPeriod.Weekly => $"{System.Globalization.ISOWeek.GetYear(now)}-W{System.Globalization.ISOWeek.GetWeekOfYear(now):00}",
        FanbaseResetPeriod.Monthly => $"{now:yyyy-MM}",
        FanbaseResetPeriod.Yearly => $"{now:yyyy}",
        _ => "ever",
    };

    /// <summary>Write pending changes now — called on exit; no-op while clean.</summary>
    public void FlushNow()
    {
        string json;
        lock (_lock)
        {
            if (!_dirty) return;
            _dirty = false;
            json = _snapshot;
        }
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            lock (_lock) { _dirty = true; }
        }
    }

    public void Dispose()
    {
        _flushTimer.Dispose();
        FlushNow();
    }

    private sealed class FanbaseFile
    {
        public List<FanbaseGroup> Groups { get; set; } = new();
    }
}
