/*
 * Small helpers for the main view model: they read a named string or int from a JSON element,
 * build display text for revolver chambers and Plinko records, tag queue errors for the debug log,
 * and set connection status text. On each periodic timer tick while connected, the gift catalog
 * refetch is handed to the dispatcher, which then clears the last attempt key and starts a refresh
 * without awaiting it.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Windows;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;
using FenroDex.Services.Fishing;
using FenroDex.Services.BattleTwists;
using FenroDex.Services.ShockBox;
using System.ComponentModel.DataAnnotations;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private string GetJsonString(System.Text.Json.JsonElement data, string name)
    {
        System.Text.Json.JsonElement value;
        // A missing property or one holding a non-string value, such as a number or null, yields
        // "" instead of throwing.
        if (!data.TryGetProperty(name, out value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }
    private int GetJsonInt(System.Text.Json.JsonElement data, string name)
    {
        System.Text.Json.JsonElement value;
        int result;
        // Numbers with a fraction or outside int range, such as 3.5 or 3000000000, also fall back
        // to 0, the same as a missing property.
        if (!data.TryGetProperty(name, out value) || !value.TryGetInt32(out result))
        {
            return 0;
        }
        return result;
    }
    private void FlashBangChamberUpdate(bool bang, string target, int chamber, int chambers)
    {
        // Only the survive text shows the count, so chamber 2 of 6 reads "(2/6)"; the bang text
        // has no numbers.
        FlashTwistDetail(!bang ? $"🔫 click — @{target} survived ({chamber}/{chambers})" : $"💥 BANG — @{target} took the bullet!");
    }
    private System.Threading.Tasks.Task RunQueuedRevolverSpinAsync(string label, RevolverShot shot)
    {
        return RunRouletteSpinAsync(label, false, true, shot, true);
    }
    private static bool IsTwistSegment(WheelSegment segment)
    {
        string kind = segment.Kind;
        // Only these three kind strings count as twists, compared exactly and case-sensitively.
        return kind == "openseason" || kind == "fuzzybuzzy" || kind == "triggerhappy";
    }
    private static string FormatPlinkoViewerStat(PlinkoViewerStat stat, int index)
    {
        // The index is zero-based, so index 0 is shown as rank "1.".
        string head = $"{index + 1}. {stat.Viewer} · {stat.Balls} balls";
        // A count of zero or less drops this part; exactly 1 gives " · 1 jackpot" and 3 gives " ·
        // 3 jackpots".
        string jackpots = stat.Jackpots <= 0 ? "" : $" · {stat.Jackpots} jackpot{(stat.Jackpots == 1 ? "" : "s")}";
        // The best entry is appended only when it is non-empty.
        return head + jackpots + (stat.Best.Length > 0 ? " · best " + stat.Best : "");
    }
    private static string FormatPlinkoWin(PlinkoWin win)
    {
        return $"{win.Viewer} · {win.Label} · {win.Gift}";
    }
    private static string FormatPlinkoJackpot(PlinkoJackpotRecord record)
    {
        // The time is shown as 24-hour hours and minutes.
        return $"{record.Time:HH:mm} · {record.Viewer} · {record.Gift} · {record.Ball} ball · {record.Outcome} → {record.Result}";
    }
    private void LogRouletteQueueError(string message)
    {
        DebugLog("[Roulette] queue job error: " + message);
    }
    private void LogRageQueueError(string message)
    {
        DebugLog("[Rage] queue job error: " + message);
    }
    private void LogJumpscareQueueError(string message)
    {
        DebugLog("[Jumpscare] queue job error: " + message);
    }
    private void LogWheelQueueError(string message)
    {
        DebugLog("[Wheel] queue job error: " + message);
    }
    private void OnGiftCatalogRefreshElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (IsConnected && !_isShuttingDown)
        {
            DebugLog("[GiftCatalog] Periodic refresh triggered");
            // BeginInvoke queues the refetch on the dispatcher, so the timer callback returns
            // without waiting for it.
            _dispatcher.BeginInvoke(new Action(AutoFetchGiftCatalogOnConnect));
        }
    }
    // Fetches the gift catalog of the connected room (again, on the periodic refresh).
    private void AutoFetchGiftCatalogOnConnect()
    {
        _giftCatalogLastAttemptKey = null;
        GiftCatalogStatus = "Fetching gift catalog...";
        // The task is discarded rather than awaited, so this returns while the fetch is still
        // running.
        _ = RequestGiftCatalogRefreshAsync();
    }
    private void SetAutoConnectingStatus(string username)
    {
        StatusText = "Connecting...";
        ConnectionSubStatus = "Connecting...";
        StatusMessage = "Auto-connecting to @" + username + "...";
    }
}
