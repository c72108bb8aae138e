/*
 * Carries the Plinko side of the main view model: sending each device effect, holding the ball
 * until the action has run, firing prizes that only show on screen, and turning landed balls,
 * jackpots and settled rounds into stats and Recent shocks entries. A Plinko effect either goes
 * through ExecutePlinkoActionAsync or ExecutePlinkoRageAsync to the shockers, or is fired by
 * FirePlinkoPrize when its ball lands or its jackpot is released. It also builds the Plinko
 * overlay page, which polls a state file over the local overlay server. The Shock Box half holds
 * the game's bindable status, its commands and the settings editor; InitializeShockBox must run
 * first, since it builds the commands, the ShockBoxGame and the background loop that the rest
 * reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Ports;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;
using FenroDex.Services.ShockBox;
using FenroDex.Views;
using MessageBox = System.Windows.MessageBox;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // True while a Plinko jackpot's Rage runs, so that Rage does not hold Plinko's own effects back.
    private volatile bool _plinkoRageRunning;

    private async Task<PlinkoSendReport> ExecutePlinkoActionAsync(PlinkoEffect e, PlinkoGateDecision d,
        List<PiShockDeviceEntry> targets)
    {
        // A report with an Error and Attempted left false goes back at once, so nothing is sent
        // and nothing waits while shutting down or while device triggers are switched off.
        if (_isShuttingDown || DisablePiShockTriggers)
            return new PlinkoSendReport { Targets = targets.Count, Error = "Triggers are disabled" };

        // PiShock's limit is every API call. When the Realtime socket is up there
        // is nothing to wait for.
        if (!PiShockRealtimeConnected)
        {
            // Spaces plain API calls out by AppConfig.PiShockRateLimit. For example, with a 1000
            // ms limit and 300 ms since the last call, this waits 700 ms. The timestamp is stamped
            // after the wait, so the next call measures from when this one actually went out.
            var elapsed = DateTime.UtcNow - _lastPiShockApiCall;
            if (elapsed < AppConfig.PiShockRateLimit)
                await Task.Delay(AppConfig.PiShockRateLimit - elapsed).ConfigureAwait(false);
            _lastPiShockApiCall = DateTime.UtcNow;
        }

        // Checked after the rate-limit wait, so an effect cancelled during that wait is reported
        // as unsent instead of reaching a device.
        var ct = e.Token;
        if (ct.IsCancellationRequested)
            return new PlinkoSendReport { Targets = targets.Count, Error = "Cancelled before it was sent" };

        // Turns the action name into the numeric mode passed on to SendToShockersAsync. Shock is 0
        // and Vibrate is 1; any other name, such as Beep, is 2.
        int mode = d.Action switch { "Shock" => 0, "Vibrate" => 1, _ => 2 };

        var report = new DeviceSendReport();

        // Time the journey from here (right before the shock call) to the moment
        // we let the ball fall again.
        long fire = Stopwatch.GetTimestamp();

        // Returns one success flag per target, and fills report with whether a send was attempted,
        // the route and acknowledgement. The true count of flags is what Delivered reports.
        var results = await SendToShockersAsync(d.Action, mode, d.Intensity, d.DurationMs, targets,
                d.Reservation, "plinko", report, true)
            .ConfigureAwait(false);
        // Counts how many targets accepted the command. Zero means the hold below is skipped and
        // the report carries an error.
        int ok = results.Count(x => x);

        // This wait is why the ball stays put until the shock is over. With a 1500 ms action whose
        // send took 400 ms, remaining is 1500 + 100 - 400 = 1200 ms. If the send itself took over
        // 1600 ms, no wait happens.
        if (report.Attempted && ok > 0)
        {
            // Hold until the action's own duration has run out. The extra tenth of
            // a second covers the gap between commands to the same shocker.
            int remaining = d.DurationMs + 100
                            - (int)Stopwatch.GetElapsedTime(fire).TotalMilliseconds;
            if (remaining > 0) await Task.Delay(remaining).ConfigureAwait(false);
        }

        // Acknowledged needs at least one delivery and every send acknowledged. The error is empty
        // on success. It is a fixed message when something was attempted but no device took it,
        // and the send's own error when nothing was attempted.
        return new PlinkoSendReport
        {
            Attempted = report.Attempted,
            Targets = targets.Count,
            Delivered = ok,
            Acknowledged = ok > 0 && report.AllAcknowledged,
            Route = report.Route,
            Error = ok > 0 ? "" : (report.Attempted ? "No device accepted it" : report.Error)
        };
    }

    // ----- Plinko -------------------------------------------------------------

    private async Task<PlinkoSendReport> ExecutePlinkoRageAsync(PlinkoEffect e, PlinkoGateDecision d,
        List<PiShockDeviceEntry> targets, PlinkoRageSpec spec)
    {
        // Set for the whole Rage and cleared in the finally block, so a throwing or cancelled Rage
        // still lets other effects through afterwards.
        _plinkoRageRunning = true;
        try
        {
            // Passes this effect's token and its own target list, so cancelling the effect stops
            // the pulses. A Profile value of 3 turns on the flag in that argument position.
            int pulses = await ExecuteRageModeAsync(spec.Pattern, spec.Action, spec.Peak,
                    spec.DurationSeconds, spec.Target, spec.Profile == 3,
                    ct: e.Token, explicitTargets: targets)
                .ConfigureAwait(false);

            // Read after the Rage returns, so it reflects a cancel that arrived while pulses were
            // going out.
            bool cancelled = e.Token.IsCancellationRequested;
            return new PlinkoSendReport
            {
                Attempted = pulses > 0,
                Targets = targets.Count,
                // Every shocker took every pulse.
                Delivered = pulses > 0 ? targets.Count : 0,
                PulsesSent = cancelled ? Math.Min(pulses, Math.Max(1, d.Pulses - 1)) : d.Pulses,
                Error = pulses > 0 ? "" : "No pulse was sent"
            };
        }
        finally
        {
            _plinkoRageRunning = false;
        }
    }

    // A ball cleared the pegs and found its bin. A prize that is only shown (not
    // sent to a device) is fired right here.
    private void OnPlinkoLanded(PlinkoRound r, PlinkoBall b, PlinkoEffect e)
    {
        // The outcome drives both the stats record and the sound, and FirePlinkoPrize reads it
        // again for the prize itself.
        PlinkoOutcome outcome = e.Outcome;

        // Dry runs and cancelled rounds never count toward the stream's records.
        if (!r.IsDry && !r.Cancelled)
        {
            // Counts one ball, flagged when it won the jackpot. The sound below plays under the
            // same condition, so dry and cancelled rounds stay silent too.
            _stats.RecordPlinkoBall(outcome.IsJackpotWin);

            if (!string.IsNullOrWhiteSpace(outcome.SoundPath))
                PlaySoundFile(outcome.SoundPath, outcome.SoundVolume);
        }

        // Only on-screen prizes in the Shown state of a real round are fired here. Device effects
        // are sent elsewhere, and a dry run fires no prize.
        if (r.IsDry || e.IsDevice || e.State != PlinkoEffectState.Shown) return;

        // The ball's own viewer wins. A ball with an empty viewer name is credited to whoever
        // started the round.
        FirePlinkoPrize(b.Viewer.Length > 0 ? b.Viewer : r.Viewer, e);
    }

    // The prize itself, identical to a spin-wheel result. Longer work runs on a
    // worker so it never blocks the logic tick.
    private void FirePlinkoPrize(string who, PlinkoEffect e)
    {
        PlinkoOutcome outcome = e.Outcome;
        string label = e.Label;

        // Window prizes are opened through the dispatcher, because they change state the UI is
        // bound to. Wheel, Double Trouble and tens prizes go to the thread pool and are not
        // awaited. An outcome kind not listed here fires nothing, but still gets the feed entry
        // below.
        switch (outcome.Kind)
        {
            case PlinkoOutcomeKind.Jumpscare:
            {
                // The jumpscare comes from the outcome's wheel segment. A segment with no matching
                // rule enqueues nothing.
                var rule = ResolveWheelJumpscare(outcome.Segment);
                if (rule != null)
                    EnqueueJumpscare(rule, who, "💀 Jumpscare (Plinko)", false);
                break;
            }
            case PlinkoOutcomeKind.OpenSeason:
                _dispatcher.BeginInvoke(new Action(() => OpenTimedWindow(OpenSeason, who, null)));
                break;
            case PlinkoOutcomeKind.FuzzyBuzzy:
                _dispatcher.BeginInvoke(new Action(() => OpenTimedWindow(FuzzyBuzzy, who, null)));
                break;
            case PlinkoOutcomeKind.TriggerHappy:
                _dispatcher.BeginInvoke(new Action(() => OpenTimedWindow(TriggerHappy, who, null)));
                break;
            case PlinkoOutcomeKind.DoubleTrouble:
                _ = Task.Run(() => StartDoubleTrouble(who, "Plinko"));
                break;
            case PlinkoOutcomeKind.SpinWheel1:
                _ = Task.Run(() => TriggerWheel(who, 1, false, null, null, false, false, true, true));
                break;
            case PlinkoOutcomeKind.SpinWheel2:
                _ = Task.Run(() => TriggerWheel2(who, 1, false, true, true));
                break;
            case PlinkoOutcomeKind.Tens:
            {
                // The tens rule is matched by id. A mapping that no longer exists is skipped
                // without error.
                var tens = TensMappings.FirstOrDefault(t => t.Id == outcome.TensMappingId);
                if (tens != null)
                    _ = Task.Run(() => FireTensRule(tens, who, "Plinko", 1));
                break;
            }
        }

        // Every prize kind gets a feed entry, including a jumpscare or tens rule that was not
        // found. The tag reads "dry run" when the outcome is a device one and "no device"
        // otherwise.
        AddTriggerFeedItem(who, "🟡 PLINKO — " + label, outcome.IsDevice ? "dry run" : "no device", 0, 0, false);
    }

    // Fired when the drop has finished, i.e. at the moment the jackpot is paid.
    private void OnPlinkoJackpotReleased(PlinkoRound r, PlinkoEffect e)
    {
        // The effect's own viewer is preferred. An empty one falls back to the round's viewer.
        string who = e.Viewer.Length > 0 ? e.Viewer : r.Viewer;
        string status = $"🎰 Paying {who}'s PLINKO jackpot now: {e.Label}!";
        DebugLog("[Plinko] " + status);

        // Both status properties are bound in the UI, so they are set on the dispatcher thread
        // instead of the thread that raised this event.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            StatusMessage = status;
            PlinkoStatusLine = status;
        }));

        AnnounceToTikTok(TikTokAnnounceKind.Plinko, who, null, null, 0, 0, status);

        // A prize that does not go to a device is fired here.
        if (!e.IsDevice) FirePlinkoPrize(who, e);
    }

    // A jackpot that reached a device gets its own Recent shocks entry.
    private void OnPlinkoJackpotPaid(PlinkoRound r, PlinkoEffect e)
    {
        // Only effects that went out count: Sent or Acknowledged. A jackpot that failed or was
        // cancelled gets no entry.
        if (e.State != PlinkoEffectState.Sent && e.State != PlinkoEffectState.Acknowledged) return;
        // Also binds d. An effect without a gate decision has no intensity or action to record.
        if (e.Decision is not PlinkoGateDecision d) return;

        string who = e.Viewer.Length > 0 ? e.Viewer : r.Viewer;

        // A Rage lasts its pulse count times its on-time. For example, 8 pulses of 250 ms give 2.0
        // s. Any other action uses its own duration, so 1500 ms gives 1.5 s.
        double seconds = e.Outcome.Kind == PlinkoOutcomeKind.Rage
            ? d.Pulses * d.OnMs / 1000.0
            : d.DurationMs / 1000.0;

        RecordRecentShock(who, "🟡 PLINKO JACKPOT · " + e.Outcome.Label,
            d.Action, d.Intensity, seconds,
            logToFeed: false, isRage: e.Outcome.Kind == PlinkoOutcomeKind.Rage);
    }

    // One Recent shocks entry for the whole press, built from whatever actually
    // reached a device.
    private void OnPlinkoRoundSettled(PlinkoRound round)
    {
        // A dry run records no shock.
        if (round.IsDry) return;

        // Keeps device effects that reached a device and carry a decision, so every Decision read
        // below is non-null. A round where nothing went out records nothing.
        var fired = round.Effects
            .Where(e => e.IsDevice
                        && (e.State == PlinkoEffectState.Sent || e.State == PlinkoEffectState.Acknowledged)
                        && e.Decision != null)
            .ToList();
        if (fired.Count == 0) return;

        // Rages are counted apart and taken off the shock and vibrate counts below, so a Rage
        // appears once, as Rage, in the summary.
        var rages = fired.Where(e => e.Outcome.Kind == PlinkoOutcomeKind.Rage).ToList();
        // For example, 3 fired shocks of which 1 is a Rage give shockCount 2. Comparisons ignore
        // case, so "shock" and "Shock" count alike.
        int shockCount = fired.Count(e => string.Equals(e.Decision.Action, "Shock", StringComparison.OrdinalIgnoreCase))
                         - rages.Count(e => string.Equals(e.Decision.Action, "Shock", StringComparison.OrdinalIgnoreCase));
        int vibeCount = fired.Count(e => string.Equals(e.Decision.Action, "Vibrate", StringComparison.OrdinalIgnoreCase))
                        - rages.Count(e => string.Equals(e.Decision.Action, "Vibrate", StringComparison.OrdinalIgnoreCase));
        int beepCount = fired.Count(e => string.Equals(e.Decision.Action, "Beep", StringComparison.OrdinalIgnoreCase));

        // Builds the summary in a fixed order: Rage, then shocks, vibrates and beeps. For example,
        // one Rage, two shocks and a vibrate read "Rage, 2 shocks, 1 vibrate"; a part with a zero
        // count is left out.
        var parts = new List<string>();
        if (rages.Count > 0) parts.Add(rages.Count == 1 ? "Rage" : $"{rages.Count} Rage");
        if (shockCount > 0) parts.Add($"{shockCount} shock{(shockCount == 1 ? "" : "s")}");
        if (vibeCount > 0) parts.Add($"{vibeCount} vibrate{(vibeCount == 1 ? "" : "s")}");
        if (beepCount > 0) parts.Add($"{beepCount} beep{(beepCount == 1 ? "" : "s")}");

        // The "Recent shocks" entry carries one number, so it is the strongest and
        // longest of what was sent. Rage dominates it, since a press with a Rage
        // in it is worth naming.
        int Score(PlinkoEffect e) => e.Outcome.Kind == PlinkoOutcomeKind.Rage
            ? 3
            : string.Equals(e.Decision.Action, "Shock", StringComparison.OrdinalIgnoreCase) ? 2
            : string.Equals(e.Decision.Action, "Vibrate", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        // fired is known to be non-empty here, so First always finds an effect.
        var strongest = fired
            .OrderByDescending(Score)
            .ThenByDescending(e => e.Decision.Intensity)
            .ThenByDescending(e => e.Decision.DurationMs)
            .First();

        // The strongest effect's decision stands for the whole press in the single entry recorded
        // below.
        PlinkoGateDecision aggregate = strongest.Decision;

        double seconds = strongest.Outcome.Kind == PlinkoOutcomeKind.Rage
            ? aggregate.Pulses * aggregate.OnMs / 1000.0
            : aggregate.DurationMs / 1000.0;

        // Players with the most balls come first. A round with no player list falls back to the
        // starting viewer alone.
        var players = round.Players.Count > 0
            ? round.Players.OrderByDescending(p => p.Balls).Select(p => p.Viewer).ToList()
            : new List<string> { round.Viewer };
        // Several players show as the top player plus a count, e.g. three players read as the
        // leader's name followed by " +2".
        string who = players.Count > 1
            ? $"{players[0]} +{players.Count - 1}"
            : players.FirstOrDefault() ?? round.Viewer;

        // A bonus round outranks a drop number. A round with neither has no stage, and the extra
        // space is dropped with it.
        string stage = round.IsBonus ? "bonus round" :
                       round.Root.DropNumber > 0 ? $"drop {round.Root.DropNumber}" : "";
        // For example, drop 2 with 3 balls reads "🟡 PLINKO drop 2 · 3 balls: 2 shocks, 1 beep".
        string reaction = $"🟡 PLINKO{(stage.Length > 0 ? " " + stage : "")} · {round.BallCount} ball{(round.BallCount == 1 ? "" : "s")}: {string.Join(", ", parts)}";

        RecordRecentShock(who, reaction, aggregate.Action, aggregate.Intensity, seconds,
            logToFeed: false, isRage: strongest.Outcome.Kind == PlinkoOutcomeKind.Rage);
    }

    // The machine overlay page, pointed at the local state feed.
    private string BuildPlinkoHtml()
    {
        // Fills the page's three placeholders: the state feed on the local overlay server's port,
        // a 150 ms poll interval, and page version 6. The state file's tpl value must match 6, or
        // the page keeps reloading itself.
        return PlinkoHtmlTemplate
            .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/plinko-state.json")
            .Replace("__POLL_MS__", "150")
            .Replace("__TPL__", "6");
    }

    // The Plinko overlay page: polls the state file and draws the board, the balls along their
    // planned paths, the round and the game banner. __TPL__ is the page's version; a state file
    // written for another version makes the page reload itself.
    private const string PlinkoHtmlTemplate = """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Plinko</title>
<style>
html,body{margin:0;background:transparent;overflow:hidden;font-family:'Segoe UI',Arial,sans-serif;color:#fff}
#wrap{position:absolute;left:50%;top:0;transform:translateX(-50%);text-align:center}
#banner,#round{font-weight:700;text-shadow:0 2px 6px #000;margin:6px 0}
#banner{font-size:30px;color:#facc15}#round{font-size:20px}
#lead{position:absolute;right:12px;top:12px;font-size:16px;text-align:right;text-shadow:0 2px 4px #000}
canvas{display:block;margin:0 auto}
</style></head><body>
<div id="wrap"><div id="banner"></div><div id="round"></div><canvas id="c"></canvas></div>
<div id="lead"></div>
<script>
const URL='__STATE_URL__', POLL=__POLL_MS__, TPL=__TPL__;
let st=null, skew=0, lastId=-1, lastSession=null;
const cv=document.getElementById('c'), g=cv.getContext('2d');
const esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
const clock=ms=>{ms=Math.max(0,ms);const s=Math.ceil(ms/1000);return Math.floor(s/60)+':'+String(s%60).padStart(2,'0');};
async function poll(){
  try{
    const r=await fetch(URL+'?t='+Date.now(),{cache:'no-store'});
    if(r.ok){const s=await r.json();
      if(s.tpl!==TPL){location.reload();return;}
      if(s.session!==lastSession||s.id>lastId){lastSession=s.session;lastId=s.id;skew=s.now-Date.now();st=s;}}
  }catch(e){}
  setTimeout(poll,POLL);
}
function text(now){
  const b=document.getElementById('banner'), rd=document.getElementById('round'), ld=document.getElementById('lead');
  let t='';const gm=st.game;
  if(st.paused)t='Plinko paused';
  else if(gm&&gm.phase==='betting')t='PLINKO · bets open · drop in '+clock(gm.betEndsAt-now)+(gm.lastCall?' · LAST CALL':'');
  else if(gm&&gm.phase==='dropping')t='PLINKO · drop '+gm.drops;
  else if(gm&&gm.phase==='results')t='PLINKO over · '+gm.balls+' balls'+(gm.top.length?' · top: '+gm.top[0].user:'')
    +(gm.winners.length?' · jackpot: '+gm.winners.map(w=>w.user).join(', '):'');
  b.innerHTML=esc(t);
  const r=st.round;
  rd.innerHTML=r&&!r.done?esc((r.drop>0?'Drop '+r.drop+' · '+r.players.length+' players':r.user+' · '+r.gift+(r.count>1?' x'+r.count:''))
    +' · '+r.balls+' balls'+(r.dry?' (test)':'')+(r.bonus?' (bonus)':'')):'';
  ld.innerHTML=(st.leaderboard||[]).map((l,i)=>esc((i+1)+'. '+l.user+' · '+l.balls)).join('<br>');
}
function draw(){
  requestAnimationFrame(draw);
  if(!st||!st.enabled){cv.width=0;document.getElementById('banner').textContent='';document.getElementById('round').textContent='';return;}
  const now=Date.now()+skew, rows=st.preset.rows;
  const W=Math.round(window.innerWidth*(st.preset.width||90)/100), gap=W/(rows+2), rowH=gap*0.9;
  const H=Math.round(rowH*(rows+2)+70);
  if(cv.width!==W||cv.height!==H){cv.width=W;cv.height=H;}
  g.clearRect(0,0,W,H);text(now);
  const cx=W/2, top=gap*0.6, X=(i,k)=>cx+(k-i/2)*gap, Y=i=>top+i*rowH;
  g.fillStyle='rgba(255,255,255,.85)';
  for(let i=0;i<rows;i++)for(let k=0;k<=i+2;k++){g.beginPath();g.arc(X(i+2,k),Y(i),gap*0.08,0,7);g.fill();}
  const sy=Y(rows)+4, sh=60;
  st.slots.forEach((s,k)=>{const x=X(rows,k)-gap/2+2;
    g.fillStyle=s.color||'#e9e2cf';g.fillRect(x,sy,gap-4,sh);
    g.fillStyle='#111';g.font='bold '+Math.max(10,gap*0.22)+'px Segoe UI';g.textAlign='center';
    g.fillText(s.label,x+gap/2-2,sy+sh*0.45,gap-8);g.font=Math.max(9,gap*0.16)+'px Segoe UI';
    g.fillText(st.preset.oddsStrip?s.odds:s.sub,x+gap/2-2,sy+sh*0.8,gap-8);});
  for(const b of st.balls){
    const el=now-b.releaseAt; if(el<0)continue;
    const R=i=>{let n=0;for(let j=0;j<i&&j<b.path.length;j++)if(b.path[j]==='R')n++;return n;};
    // A slow ball takes its last row and its fall slower: 1.5 rows and 0.8 falls more in all.
    const last=b.row*(b.slow?2.5:1), fall=b.fall*(b.slow?1.8:1), mid=b.entry+(rows-2)*b.row, end=mid+last;
    let x,y;
    const hop=(i,f)=>{x=X(i,R(i))+(X(i+1,R(i+1))-X(i,R(i)))*f;y=Y(i)+rowH*f-Math.sin(f*Math.PI)*rowH*0.35;};
    if(el<b.entry){x=X(0,0);y=Y(0)-gap+(gap*el/Math.max(1,b.entry));}
    else if(el<mid){const i=Math.floor((el-b.entry)/b.row);hop(i,(el-b.entry)/b.row-i);}
    else if(el<end)hop(rows-2,(el-mid)/last);
    else if(el<end+fall){const f=(el-end)/Math.max(1,fall);x=X(rows-1,R(rows-1))+(X(rows,b.slot)-X(rows-1,R(rows-1)))*f;y=Y(rows-1)+(rowH+sh*0.5)*f;}
    else{ if(el>end+fall+4000)continue; x=X(rows,b.slot);y=Y(rows)+sh*0.5;
      const fx=st.effects[String(b.fx)]||'', cancelled=fx.startsWith('cancelled')||(st.cancelledAt&&b.releaseAt<st.cancelledAt);
      g.fillStyle=b.jackpot?'#facc15':'#fff';g.font='bold '+Math.max(12,gap*0.24)+'px Segoe UI';g.textAlign='center';
      g.fillText((b.user?b.user+': ':'')+(cancelled?'Cancelled':b.jackpot?'JACKPOT! '+b.label:b.label),x,Y(rows)-8);}
    g.fillStyle=b.type==='gold'?'#fbbf24':b.type==='spark'?'#38bdf8':'#f8fafc';
    g.beginPath();g.arc(x,y,gap*0.16,0,7);g.fill();
  }
}
poll();draw();
</script></body></html>
""";
  public bool CanShockBox => CanDev;

    /// <summary>
    /// Normalized from the start, so bindings never see an unclamped config. ApplyShockBoxSettings
    /// swaps in a new instance, and the game reads this property through a getter, so it always
    /// sees the current one.
    /// </summary>
    public ShockBoxConfig ShockBox { get; private set; } = new ShockBoxConfig().Normalize();
    public ObservableCollection<ShockBoxWheelChoice> ShockBoxWheelChoices { get; } = new();

    /// <summary>
    /// Owns the token for the background loop started in InitializeShockBox.
    /// </summary>
    private CancellationTokenSource? _shockBoxCts;
    private GiftCatalogItem? _selectedShockBoxBuyInGift;
    private string _shockBoxTitle = string.Empty;
    private string _shockBoxSub = string.Empty;
    private string _shockBoxClock = string.Empty;
    private bool _shockBoxRunning;
    private string _shockBoxStatusLine = string.Empty;
    private string _shockBoxPoolText = string.Empty;
    private string _shockBoxPoolWarning = string.Empty;
    private string _shockBoxOverlayReadText = string.Empty;

    public bool IsShockBoxInEffect
    {
        // _shockBox is read once into a local, so the null check and both reads use the same
        // instance. A game counts as in effect while it runs or while anyone waits in its line.
        get { var g = _shockBox; return g != null && (g.IsRunning || g.LineCount > 0); }
    }

    public bool IsShockBoxPage => CurrentPage == AppPage.ShockBox;

    // Start/Run a test are only for running it by hand; a viewer starts a real
    // one by sending the buy-in gift.
    public RelayCommand ShowShockBoxCommand { get; private set; }
    public RelayCommand StartShockBoxDryCommand { get; private set; }
    public RelayCommand StartShockBoxCommand { get; private set; }
    public RelayCommand EndShockBoxCommand { get; private set; }
    public RelayCommand ShockBoxMoveCommand { get; private set; }
    public RelayCommand<string> ShockBoxSayCommand { get; private set; }
    public RelayCommand ShockBoxTestBuyInCommand { get; private set; }
    public RelayCommand ClearShockBoxBuyInCommand { get; private set; }
    public RelayCommand OpenShockBoxOverlayCommand { get; private set; }
    public RelayCommand CopyShockBoxOverlayCommand { get; private set; }

    public string ShockBoxTitle
    {
        get => _shockBoxTitle;
        private set => SetField(ref _shockBoxTitle, value);
    }

    public string ShockBoxSub
    {
        get => _shockBoxSub;
        private set => SetField(ref _shockBoxSub, value);
    }

    public string ShockBoxClock
    {
        get => _shockBoxClock;
        private set => SetField(ref _shockBoxClock, value);
    }

    public bool ShockBoxRunning
    {
        get => _shockBoxRunning;
        // ShockBoxIdle is derived from this field, so it is raised only when the value really
        // changes.
        private set { if (SetField(ref _shockBoxRunning, value)) OnPropertyChanged(nameof(ShockBoxIdle)); }
    }

    public bool ShockBoxIdle => !_shockBoxRunning;

    // The last thing that happened: a win, a box lifted, a bust.
    public string ShockBoxStatusLine
    {
        get => _shockBoxStatusLine;
        private set => SetField(ref _shockBoxStatusLine, value);
    }

    public string ShockBoxPoolText
    {
        get => _shockBoxPoolText;
        private set => SetField(ref _shockBoxPoolText, value);
    }

    public string ShockBoxPoolWarning
    {
        get => _shockBoxPoolWarning;
        // ShockBoxHasPoolWarning depends on this text being non-empty, so it is raised with it.
        private set { if (SetField(ref _shockBoxPoolWarning, value)) OnPropertyChanged(nameof(ShockBoxHasPoolWarning)); }
    }

    public bool ShockBoxHasPoolWarning => _shockBoxPoolWarning.Length > 0;

    // Why the browser overlay may look empty right in the middle of a game, said plainly.
    public string ShockBoxOverlayReadText
    {
        get => _shockBoxOverlayReadText;
        private set => SetField(ref _shockBoxOverlayReadText, value);
    }

    /// <summary>
    /// The hosted overlay link carries the local overlay server's port as a query parameter, so the
    /// page can find this app's state feed.
    /// </summary>
    public string ShockBoxOverlayUrl => $"https://fenrodex.example/overlays/shockbox.html?port={OverlayServerPort}";
    public string ShockBoxOverlayLocalUrl => $"http://127.0.0.1:{OverlayServerPort}/shockbox.html";
    /// <summary>
    /// OverlayHeight comes from the config. OnShockBoxEdited and ApplyShockBoxSettings raise this
    /// text, so it follows edits.
    /// </summary>
    public string ShockBoxOverlaySizeText =>
        $"Browser source size: 1080 × {ShockBox.OverlayHeight}. On a 1080 × 1920 canvas put it at x 0, y 730: it runs from under your camera down over your bottom panel. A taller source means bigger cases.";

    // ----- settings editor ----------------------------------------------------

    // Flipping Enabled is immediate: when it goes off, a running game is
    // cancelled right there.
    public bool ShockBoxEnabled
    {
        get => ShockBox.Enabled;
        set
        {
            // Setting the same value does nothing, so bindings re-pushing a value neither cancel a
            // game nor trigger a save.
            if (ShockBox.Enabled == value) return;
            ShockBox.Enabled = value;
            OnPropertyChanged(nameof(ShockBoxEnabled));
            // Turning it off cancels any game in progress with this reason before the overlay
            // server is updated.
            if (!value) CancelShockBox("Shock Box switched off", false);
            UpdateOverlayServer();
            // Marks the game state as changed and schedules a debounced save instead of writing
            // settings on every toggle.
            _shockBoxDirty = true;
            SaveSettingsDebounced();
        }
    }

    public GiftCatalogItem? SelectedShockBoxBuyInGift
    {
        get => _selectedShockBoxBuyInGift;
        set
        {
            // An unchanged or null selection leaves the saved gift alone. Clearing the gift goes
            // through ClearShockBoxBuyInCommand.
            if (!SetField(ref _selectedShockBoxBuyInGift, value) || value == null) return;
            ShockBox.BuyInGiftId = value.GiftId;
            ShockBox.BuyInGiftName = value.Name;
            OnPropertyChanged(nameof(ShockBoxBuyInText));
            OnShockBoxEdited();
        }
    }

    /// <summary>
    /// Mentions the vote only when Chat decides is on. Without a buy-in gift it prompts for one.
    /// </summary>
    public string ShockBoxBuyInText => ShockBox.HasBuyInGift
        ? ShockBox.BuyInGiftName + " buys a game. Whoever sends it is the player" +
          (ShockBox.ChatDecides ? " (with Chat decides on, everyone votes instead)" : "") + ". It does nothing else while Shock Box is on."
        : "None yet. Pick the gift that buys a game.";

    private void InitializeShockBox()
    {
        ShowShockBoxCommand = new RelayCommand(() => NavigateGated(AppPage.ShockBox, CanShockBox, "Shock Box"));
        StartShockBoxDryCommand = new RelayCommand(() => StartShockBoxGame("You (test)", dryRun: true));
        StartShockBoxCommand = new RelayCommand(() => StartShockBoxGame("You", dryRun: false));
        EndShockBoxCommand = new RelayCommand(() => CancelShockBox("ended by the streamer", true));
        ShockBoxMoveCommand = new RelayCommand(() =>
        {
            // RandomMove gives null when there is no game. Otherwise it gives a command word and
            // number that are played as if said in chat.
            var act = _shockBox?.RandomMove();
            if (act == null) { ShockBoxNote("No move to make: start a test game first."); return; }
            ShockBoxSay(act.Value.cmd, act.Value.n);
        });
        // Empty words are ignored. A said command carries number 0.
        ShockBoxSayCommand = new RelayCommand<string>(w => { if (!string.IsNullOrEmpty(w)) ShockBoxSay(w, 0); });
        ShockBoxTestBuyInCommand = new RelayCommand(() =>
        {
            // Random.Shared.Next(10, 99) excludes 99, so test names run from viewer10 to viewer98.
            string name = $"viewer{Random.Shared.Next(10, 99)} (test)";
            // Checked after the name is drawn. Without a game object the button does nothing.
            if (_shockBox == null) return;
            if (!_shockBox.IsRunning)
            {
                // Nobody is in it yet, so this one buys it and is its first player.
                StartShockBoxGame(name, dryRun: true);
                return;
            }
            // JoinLine gives the viewer's place in line. Zero or less means the line is full or
            // its size is 0.
            int n = _shockBox.JoinLine(name);
            ShockBoxNote(n > 0 ? $"@{name} joined the line (number {n})." : "The line is full (or set to 0), so that buy-in was ignored.");
        });
        ClearShockBoxBuyInCommand = new RelayCommand(() =>
        {
            ShockBox.BuyInGiftId = 0;
            ShockBox.BuyInGiftName = string.Empty;
            // Sets the backing field directly, because the setter ignores null, then raises both
            // properties by hand.
            _selectedShockBoxBuyInGift = null;
            OnPropertyChanged(nameof(SelectedShockBoxBuyInGift));
            OnPropertyChanged(nameof(ShockBoxBuyInText));
            OnShockBoxEdited();
        });
        OpenShockBoxOverlayCommand = new RelayCommand(() =>
        {
            // Refreshes the overlay server and writes the page first, so the browser finds it when
            // it opens.
            UpdateOverlayServer();
            WriteShockBoxHtml();
            try
            {
                // UseShellExecute hands the link to the shell, so it opens in the default browser.
                Process.Start(new ProcessStartInfo(ShockBoxOverlayLocalUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Could not open the browser: " + ex.Message);
            }
        });
        CopyShockBoxOverlayCommand = new RelayCommand(() =>
        {
            // Any clipboard exception is swallowed, in which case no status message is shown.
            try
            {
                Clipboard.SetText(ShockBoxOverlayUrl);
                StatusMessage = "📦 Shock Box overlay link copied.";
            }
            catch
            {
            }
        });

        // Mixes the tick count with a GUID hash, so two starts in the same millisecond still get
        // different seeds.
        int seed = (int)Environment.TickCount64 ^ Guid.NewGuid().GetHashCode();
        // The game reads its config through a getter and its clock from TickCount64 in
        // milliseconds, so swapped settings reach a game already in progress.
        _shockBox = new ShockBoxGame(() => ShockBox, () => Environment.TickCount64, seed);
        _shockBoxCts = new CancellationTokenSource();
        var shockBoxToken = _shockBoxCts.Token;
        // The loop runs on the thread pool until _shockBoxCts is cancelled.
        _ = Task.Run(() => ShockBoxLoopAsync(shockBoxToken));
    }

    private void ApplyShockBoxSettings(SettingsModel s)
    {
        // Saved settings with no Shock Box section get a default config. It is normalized before
        // any binding reads it.
        ShockBox = (s.ShockBox ?? new ShockBoxConfig()).Normalize();
        OnPropertyChanged(nameof(ShockBox));
        OnPropertyChanged(nameof(ShockBoxEnabled));
        OnPropertyChanged(nameof(ShockBoxBuyInText));
        OnPropertyChanged(nameof(ShockBoxOverlaySizeText));
        // Rebuilds the wheel choices and buy-in selection from the new config.
        RebuildShockBoxEditor();
    }

    private void CollectShockBoxSettings()
    {
        // Hands the live config object to the settings model for saving.
        _settings.ShockBox = ShockBox;
    }

    public void OnShockBoxEdited()
    {
        // Normalizes first, so the texts and pool raised below read clamped values.
        ShockBox.Normalize();
        OnPropertyChanged(nameof(ShockBoxBuyInText));
        OnPropertyChanged(nameof(ShockBoxOverlaySizeText));
        RefreshShockBoxPool();
        _shockBoxDirty = true;
        SaveSettingsDebounced();
    }

    // The wheel checkboxes, rebuilt whenever settings are applied. A box owned
    // by a wheel that has since been removed still appears (ticked) so it can
    // be unticked rather than silently hanging around in the saved settings.
    private void RebuildShockBoxEditor()
    {
        ShockBoxWheelChoices.Clear();
        // Wheel 1 always comes first, then the extra wheels in their own order. Each is ticked
        // when its id is in MedWheels.
        var all = new List<(int Id, string Name)> { (1, WheelNameById(1)) };
        all.AddRange(ExtraWheels.Select(w => (w.Id, w.Name)));
        foreach (var (id, name) in all)
            ShockBoxWheelChoices.Add(new ShockBoxWheelChoice(
                id, name, ShockBox.MedWheels?.Contains(id) == true, OnShockBoxWheelTicked));
        // For example, MedWheels [1, 7] with one extra wheel 3 gives wheel 1 ticked, wheel 3
        // unticked, and "Wheel 7 (not set up)" ticked.
        foreach (int id in ShockBox.MedWheels ?? new List<int>())
            if (all.All(w => w.Id != id))
                ShockBoxWheelChoices.Add(new ShockBoxWheelChoice(
                    id, $"Wheel {id} (not set up)", true, OnShockBoxWheelTicked));
        // The buy-in gift is looked up by name and id. It stays null when none is set.
        _selectedShockBoxBuyInGift = ShockBox.HasBuyInGift ? CatalogFor(ShockBox.BuyInGiftName, ShockBox.BuyInGiftId) : null;
        OnPropertyChanged(nameof(SelectedShockBoxBuyInGift));
        RefreshShockBoxPool();
    }

    private void OnShockBoxWheelTicked()
    {
        // MedWheels is rebuilt from the ticked boxes, so unticking a "not set up" wheel drops it
        // from the saved settings.
        ShockBox.MedWheels = ShockBoxWheelChoices.Where(w => w.IsChecked).Select(w => w.Id).ToList();
        OnShockBoxEdited();
    }
}
