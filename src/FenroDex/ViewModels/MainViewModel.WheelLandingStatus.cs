/*
 * Each helper formats one wheel outcome, assigns it to StatusMessage, and returns that same
 * string, because an assignment expression yields the assigned value. Callers can therefore both
 * show and reuse the message.
 */
using System.Threading.Channels;
using System.Net.Sockets;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ---- Wheel landing / held labels ------------------------------------------------
    string WheelHeldChainLimit(string wheelName, string username, string label) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on {label}: Held (chain limit — this spin was won in Plinko, so it can't start another game).";
    /// <summary>
    /// The generic form, naming whatever label the wheel stopped on.
    /// </summary>
    string WheelLanded(string wheelName, string username, string label) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on {label}!";
    string WheelLandedDoubleTrouble(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on 🎲🎲 DOUBLE TROUBLE!";
    string WheelLandedRage2(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on 🔥 RAGE MODE 2!";
    string WheelLandedRage3(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on 🔥 RAGE MODE 3!";
    string WheelLandedRage(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on 🔥 RAGE MODE!";
    /// <summary>
    /// This message names no user, unlike the others.
    /// </summary>
    string WheelLandedJumpscareNoClip(string wheelName) =>
        StatusMessage = $"🎡 {wheelName} — landed on Jumpscare, but no jumpscare clip/mapping is available.";
    string WheelLandedJumpscare(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on 💀 Jumpscare!";
    /// <summary>
    /// The text takes the event's DisplayName, so it follows whatever name that event currently
    /// has.
    /// </summary>
    string WheelLandedOpenSeason(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on ⏱ {OpenSeason.DisplayName}!";
    /// <summary>
    /// Same pattern as above, using the FuzzyBuzzy event's DisplayName.
    /// </summary>
    string WheelLandedFuzzyBuzzy(string wheelName, string username) =>
        StatusMessage = $"🎡 {wheelName} — {username} landed on ⏱ {FuzzyBuzzy.DisplayName}!";
}
