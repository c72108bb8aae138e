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
            // Iterates a copy of the list and writes one HTML file per board. A failure stops the
            // remaining boards and is only logged.
            foreach (var board in CarouselBoards.ToList())
                File.WriteAllText(Path.Combine(folder, board.HtmlFileName), BuildCarouselHtml(board.StateFileName));
        }
        catch (Exception ex)
        {
            DebugLog("[Carousel] overlay html write failed: " + ex.Message);
        }
    }

    /// <summary>The carousel overlay: one gift card at a time from the board's state file, turning every few seconds.</summary>
    private const string CarouselHtmlTemplate = """
        <!doctype html><html><head><meta charset="utf-8"><style>
          html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
          #box{display:none;margin:16px;padding:14px 18px;border-radius:16px;width:360px;background:rgba(10,14,30,.85);border-left:6px solid #22d3ee}
          body.light #box{background:rgba(255,255,255,.92);color:#111}
          #title{font-size:16px;opacity:.8;margin-bottom:6px}
          #row{display:flex;align-items:center;gap:14px}
          #img{width:64px;height:64px;object-fit:contain}
          #emo{font-size:48px;display:none}
          #name{font-size:22px;font-weight:700}#action{font-size:20px}#detail{font-size:15px;opacity:.8}
        </style></head><body data-tpl="__TPL__"><div id="box"><div id="title"></div><div id="row">
          <img id="img"><span id="emo">🎁</span><div><div id="name"></div><div id="action"></div><div id="detail"></div></div></div></div>
        <script>
          var state = null, idx = 0, shownAt = 0, box = document.getElementById('box'), img = document.getElementById('img'), emo = document.getElementById('emo');
          function t(id, v){ document.getElementById(id).textContent = v || ''; }
          img.onerror = function(){ if (img.dataset.alt){ var a = img.dataset.alt; img.dataset.alt = ''; img.src = a; } else { img.style.display = 'none'; emo.style.display = 'inline'; } };
          function show(){
            if (!state || !state.enabled || !state.cards || state.cards.length === 0){ box.style.display = 'none'; return; }
            var c = state.cards[idx % state.cards.length];
            document.body.className = state.theme === 'light' ? 'light' : '';
            t('title', state.title); t('name', c.name); t('action', c.action); t('detail', c.detail);
            box.style.borderLeftColor = c.accent || '#22d3ee';
            emo.style.display = 'none'; img.style.display = 'block';
            img.dataset.alt = c.image2 || ''; img.src = c.image || c.image2 || '';
            if (!img.src){ img.onerror(); }
            box.style.display = 'block';
          }
          async function poll(){
            try{
              var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json();
              if (!state || s.v !== state.v){ state = s; show(); }
            }catch(e){}
            if (state && Date.now() - shownAt >= Math.max(2, state.seconds || 6) * 1000){ shownAt = Date.now(); idx++; show(); }
            setTimeout(poll, __POLL_MS__);
          }
          poll();
        </script></body></html>
        """;

    /// <summary>
    /// Each placeholder points the page at its own board's state file on the loopback server. The
    /// page redraws only when the state's v changes. It moves to the next card after the board's
    /// seconds, at least 2 and 6 when unset. A failed image tries image2 once before showing the
    /// emoji.
    /// </summary>
    private string BuildCarouselHtml(string stateFile) =>
        CarouselHtmlTemplate.Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/{stateFile}")
                            .Replace("__POLL_MS__", CarouselPollMs.ToString())
                            .Replace("__TPL__", "3");

    /// <summary>
    /// Rebuild what every board currently holds and what the overlay should be showing.
    /// </summary>
    public void RefreshCarousel()
    {
        // May be called from any thread; the work is re-queued onto the dispatcher, so boards and
        // bound properties are only touched there.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(RefreshCarousel));
            return;
        }

        // Several of them is the whole point — each has its own code and its own spot on screen.
        foreach (var board in CarouselBoards.ToList()) RefreshCarouselBoard(board);
        // Raised once after every board is refreshed, so the preview rebuilds from the edit board.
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

        // Status example: 5 cards at 6 seconds each gives "about 30s for a full lap".
        var cards = BuildCarouselCards(board, includeCustom: true);
        SetCarouselStatus(board, !board.Enabled
            ? "Switched off — nothing is being served."
            : cards.Count == 0
                ? $"Nothing to show yet. {(board.IsCustom ? "Add a card below." : "Turn a trigger on, or add a card below.")}"
                : $"{cards.Count} card(s) · about {cards.Count * board.SecondsPerCard}s for a full lap."
                  + (board.SyncNote.Length > 0 ? " Just now: " + board.SyncNote + "." : ""));

        // Copied into locals before Task.Run, so the background write uses this pass's values even
        // if the board is edited meanwhile.
        var title = board.Title;
        var theme = board.Theme;
        var seconds = board.SecondsPerCard;
        var enabled = board.Enabled;
        var stateFile = board.StateFileName;

        // Nothing awaits this write, so passes can overlap. Each write carries a new v in
        // milliseconds, which is what makes the page redraw. Failures are only logged.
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
                // Missing icons are logged only for a board that is switched on.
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
                // With enabled false and no cards, the page hides its card box.
                var state = new { v = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), board = id, enabled = false, cards = Array.Empty<object>() };
                WriteOverlayStateAtomic(Path.Combine(folder, stateFile), JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { DebugLog($"[Carousel] board {id} blanking failed: {ex.Message}"); }
        });
    }

    /// <summary>What the carousel will actually show, with each gift's icon resolved — the preview row.</summary>
    public IReadOnlyList<CarouselCard> CarouselPreview => BuildCarouselCards(EditBoard, includeCustom: true);
}
