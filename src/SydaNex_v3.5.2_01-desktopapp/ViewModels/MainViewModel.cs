using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private void WriteCarouselHtml()
    {
        try
        {
            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            foreach (var board in CarouselBoards.ToList())
                File.WriteAllText(Path.Combine(folder, board.HtmlFileName), BuildCarouselHtml(board.StateFileName));
        }
        catch (Exception ex)
        {
            DebugLog("[Carousel] overlay html write failed: " + ex.Message);
        }
    }

    private string BuildCarouselHtml(string stateFile) =>
        CarouselHtmlTemplate.Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/{stateFile}")
                            .Replace("__POLL_MS__", CarouselPollMs.ToString())
                            .Replace("__TPL__", 3.ToString());

    /// <summary>
    /// Rebuild what every board currently holds and what the overlay should be showing.
    /// </summary>
    public void RefreshCarousel()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(RefreshCarousel));
            return;
        }

        // Several of them is the whole point — each has its own code and its own spot on screen.
        foreach (var board in CarouselBoards.ToList()) RefreshCarouselBoard(board);
        OnPropertyChanged(nameof(CarouselPreview));
    }

    private void RefreshCarouselBoard(CarouselBoard board)
    {
        // Reset each pass: a note describes a sync that JUST happened, so it has to go once the board is no
        // longer the thing on screen.
        board.SyncNote = string.Empty;

        // The Custom board is a LIVE view of every event that has cards — syncing folds in events administered
        // since last time and forms new ones. Skipped while a whole configuration is being pushed: that is a
        // replace, not an edit, and syncing mid-load would briefly add cards the file hasn't decided on.
        if (board.IsCustom && !_isApplyingSettings)
            SyncCustomCarouselCards(board);

        var cards = BuildCarouselCards(board, persist: true);
        SetCarouselStatus(board, !board.Enabled
            ? "Switched off — nothing is being served."
            : cards.Count == 0
                ? $"Nothing to show yet. {(board.IsCustom ? "Add a card below." : "Turn a trigger on, or add a card below.")}"
                : $"{cards.Count} card(s) · about {cards.Count * board.SecondsPerCard}s for a full lap."
                  + (board.SyncNote.Length > 0 ? " Just now: " + board.SyncNote + "." : ""));

        var title = board.Title;
        var theme = board.Theme;
        var seconds = board.SecondsPerCard;
        var enabled = board.Enabled;
        var stateFile = board.StateFileName;

        Task.Run(() =>
        {
            try
            {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                var state = new
                {
                    v = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    // Which carousel this is — the page only takes the state file meant for THIS one, so a
                    // second browser source never reads the first one's cards, title or theme.
                    board = board.Id,
                    title, theme, seconds, enabled,
                    cards = cards.Select(c => new
                    {
                        name = c.GiftName,
                        action = c.Action,
                        detail = c.Detail,
                        // Local copy first; the alternate (TikTok's own image URL) is there in case
                        // that copy has been cleared, used by the page before giving up on the emoji.
                        image = string.IsNullOrWhiteSpace(c.Image) ? ImageFor(c.GiftName, c.GiftId) : WebImageUrl(c.Image),
                        image2 = CdnImageFor(c.GiftName, c.GiftId),
                        accent = string.IsNullOrWhiteSpace(c.Accent) ? "#22d3ee" : c.Accent
                    }).ToArray()
                };
                if (enabled)
                {
                    foreach (var c in cards)
                        if (string.IsNullOrWhiteSpace(c.Image) && string.IsNullOrWhiteSpace(ImageFor(c.GiftName, c.GiftId)))
                            DebugLog($"[Carousel] No icon for \"{c.GiftName}\" (id {c.GiftId}) on the \"{c.Action}\" card of carousel {board.Id} — "
                                   + "it is not in the gift catalogue, so the board falls back to an emoji. Refresh the catalogue, or re-pick the gift so its id is saved.");
                }
                // Atomic — the overlay's loopback fetch must never see half a file.
                WriteOverlayStateAtomic(Path.Combine(folder, stateFile), JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { DebugLog($"[Carousel] board {board.Id} state write failed: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Blank ONE board.
    /// </summary>
    private void WriteCarouselStateOff(CarouselBoard board)
    {
        var stateFile = board.StateFileName;
        var id = board.Id;
        Task.Run(() =>
        {
            try
            {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                var state = new { v = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), board = id, enabled = false, cards = Array.Empty<object>() };
                WriteOverlayStateAtomic(Path.Combine(folder, stateFile), JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { DebugLog($"[Carousel] board {id} blanking failed: {ex.Message}"); }
        });
    }

    /// <summary>What the carousel will actually show, with each gift's icon resolved — the preview row.</summary>
    public IReadOnlyList<CarouselCard> CarouselPreview => BuildCarouselCards(EditBoard, persist: true);
}
