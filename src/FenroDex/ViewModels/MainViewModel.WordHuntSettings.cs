/*
 * Reads the Actions & Events config from a local WebSocket API and turns it into a carousel
 * overlay state file. It also builds the wheel overlay page and writes per-spin wheel state for
 * it. Russian-roulette spins run through a bounded queue, and a live hit is handed to the device
 * action channel. The rest holds the Word Hunt settings and its solve leaderboard. Results reach
 * the UI through `_dispatcher`, and overlay pages read JSON state files from the overlay folder
 * through the local overlay server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services;


namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds the carousel from scratch on each call. It writes the page, starts the server
        /// and fetches the config. It keeps enabled "event" entries and flattens each into a small
        /// record. Then it writes them all as `{ items: [...] }`, replacing any earlier list. Every
        /// status change after the first await goes through `_dispatcher.Invoke`, because
        /// `ConfigureAwait(false)` lets the rest of the method resume off the UI thread.
        /// </summary>
        private async Task RefreshTikFinityCarouselAsync()
        {
            // Set before any await, so this first status is written on the caller's thread.
            TikFinityCarouselStatus = "Connecting to TikFinity…";
            try
            {
                // Make sure the combined page and its small server are up before grabbing.
                WriteTikFinityCarouselHtml();
                // The page and the server are brought up first, so the overlay URL already works
                // even if the config fetch then fails.
                _overlayServer.Start(OverlayServerPort);
                RaiseOverlayUrlProperties();

                // Null covers every failure of the fetch: a refused connection, a close frame, or
                // the 8-second timeout with no config message.
                var events = await GrabTikFinityConfigAsync().ConfigureAwait(false);
                if (events == null)
                {
                    _dispatcher.Invoke(() => TikFinityCarouselStatus =
                        "Couldn't reach TikFinity — is the desktop app running? (its API is 127.0.0.1:21213)");
                    return;
                }

                var items = new List<object>();
                foreach (var ev in events)
                {
                    // Only objects whose `type` is "event" (any letter case) are kept; any other
                    // entry in the array is skipped.
                    if (ev.ValueKind != JsonValueKind.Object ||
                        !ev.TryGetProperty("type", out var typeEl) ||
                        !string.Equals(typeEl.GetString(), "event", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only an explicit `false` disables an entry; a missing `enabled` property or
                    // any other value counts as enabled.
                    if (ev.TryGetProperty("enabled", out var enabledEl) && enabledEl.ValueKind == JsonValueKind.False)
                        continue;

                    // A missing or non-object `trigger` leaves this null. The four lookups below
                    // then fall back to "" for the type and null for the name, coins and image.
                    var trigger = ev.TryGetProperty("trigger", out var trig) && trig.ValueKind == JsonValueKind.Object
                        ? trig : (JsonElement?)null;
                    string trigType = trigger is { ValueKind: JsonValueKind.Object } tt && tt.TryGetProperty("type", out var tte)
                        ? tte.GetString() ?? "" : "";

                    string? triggerName = trigger is { ValueKind: JsonValueKind.Object } tt2 && tt2.TryGetProperty("name", out var tne)
                        ? tne.GetString() : null;
                    // Coins are kept only when the JSON number fits an `Int32`. For example, 500
                    // gives 500, while 2.5 fails `TryGetInt32` and gives null.
                    int? coins = trigger is { ValueKind: JsonValueKind.Object } tt3 && tt3.TryGetProperty("coins", out var ce) && ce.ValueKind == JsonValueKind.Number && ce.TryGetInt32(out var c)
                        ? c : null;
                    string? img = trigger is { ValueKind: JsonValueKind.Object } tt4 && tt4.TryGetProperty("imageUrl", out var ie)
                        ? ie.GetString() : null;

                    // The description joins the non-blank action names. For example,
                    // `[{name:"A"},{name:" "},{name:"B"}]` gives "A, B". With no usable names it
                    // stays "Action".
                    string desc = "Action";
                    if (ev.TryGetProperty("actions", out var actEl) && actEl.ValueKind == JsonValueKind.Array)
                    {
                        var names = new List<string>();
                        foreach (var act in actEl.EnumerateArray())
                        {
                            if (act.ValueKind != JsonValueKind.Object || !act.TryGetProperty("name", out var ane)) continue;
                            var nm = ane.GetString();
                            if (!string.IsNullOrWhiteSpace(nm)) names.Add(nm!);
                        }
                        if (names.Count > 0) desc = string.Join(", ", names);
                    }

                    // An anonymous object is serialized under its property names as written, so
                    // the overlay sees the keys trigger, name, coins, image and description. A
                    // null value is written as JSON null.
                    items.Add(new
                    {
                        trigger = trigType,
                        name = triggerName,
                        coins,
                        image = img,
                        description = desc
                    });
                }

                var overlayFolder = GetOverlayFolder();
                // The folder is created first because `WriteAllTextAsync` does not create missing
                // directories. An empty list is still written, so the overlay shows that nothing
                // is configured.
                Directory.CreateDirectory(overlayFolder);
                var stateJson = JsonSerializer.Serialize(new { items });
                await File.WriteAllTextAsync(Path.Combine(overlayFolder, "tikfinity-carousel-state.json"), stateJson).ConfigureAwait(false);

                _dispatcher.Invoke(() => TikFinityCarouselStatus = items.Count > 0
                    ? $"Loaded {items.Count} interaction(s) from TikFinity ✔  (the overlay updates automatically)"
                    : "Connected, but TikFinity has no Actions & Events configured.");
            }
            catch (Exception ex)
            {
                // The full exception, stack included, goes to the debug log; the status line shows
                // only the message.
                DebugLog($"[TikFinity] carousel refresh failed: {ex}");
                _dispatcher.Invoke(() => TikFinityCarouselStatus = "Refresh failed: " + ex.Message);
            }
        }

        // Opens a short WebSocket to TikFinity's local api and reads until the "config" event that
        // carries the Actions & Events (`data.events`). Returns a clone of that array, or null.
        private static async Task<List<JsonElement>?> GrabTikFinityConfigAsync()
        {
            // The single 8-second token bounds both the connect and the whole read loop, so a
            // server that never sends a config message ends the wait.
            using var cws = new ClientWebSocket();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // Any connect failure, including a timeout, yields null with nothing to close.
            try { await cws.ConnectAsync(new Uri("ws://127.0.0.1:21213/"), cts.Token).ConfigureAwait(false); }
            catch { return null; }

            // A 16 KiB receive buffer. Larger messages arrive in several chunks, which are joined
            // in `sb` until `EndOfMessage`.
            var buf = new byte[1 << 14];
            var sb = new StringBuilder();
            try
            {
                // Each pass reads one complete message; `sb` is cleared first so messages never
                // run together.
                while (!cts.IsCancellationRequested)
                {
                    sb.Clear();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await cws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).ConfigureAwait(false);
                        // A close frame from the server ends the search with no result; the
                        // `finally` block still runs.
                        if (r.MessageType == WebSocketMessageType.Close) return null;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    } while (!r.EndOfMessage);

                    try
                    {
                        // A message that is not valid JSON throws here and is swallowed by the
                        // inner catch, and the next message is read.
                        using var doc = JsonDocument.Parse(sb.ToString());
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Object
                            && root.TryGetProperty("event", out var evName)
                            && string.Equals(evName.GetString(), "config", StringComparison.OrdinalIgnoreCase)
                            && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                            && data.TryGetProperty("events", out var evEl) && evEl.ValueKind == JsonValueKind.Array)
                        {
                            var list = new List<JsonElement>();
                            // `Clone` is needed because the elements otherwise belong to `doc`,
                            // which is disposed when this block ends; the cloned list stays valid
                            // for the caller.
                            foreach (var it in evEl.EnumerateArray()) list.Add(it.Clone());
                            return list;
                        }
                    }
                    catch { /* keep scanning */ }
                }
            }
            catch { /* timeout / close */ }
            finally
            {
                // The close uses `CancellationToken.None`, since `cts` may already be cancelled by
                // the timeout. Close errors are ignored so they cannot hide the result. This block
                // also runs after the `return list` above.
                try { await cws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch { }
            }
            // Reached when the timeout exception (or another receive error) is caught by the outer
            // catch.
            return null;
        }

        // Wheel overlay timings: how long the landed slice stays on screen after the wheel stops.
        private const int WheelRevealMs = 4000;

        // Bumped whenever the wheel page changes; state files carry it so a page can tell it is current.
        private const int WheelTemplateVersion = 300;

        // The wheel overlay page (wheel.html). ?wheel=N shows wheel N (default 1); it polls that wheel's
        // state file and plays each new spin: the classic wheel, or the game-show ring with its split wedge.
        private const string WheelHtmlTemplate = """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Wheel</title>
<style>
html,body{margin:0;background:transparent;overflow:hidden;font-family:Segoe UI,Arial,sans-serif;color:#fff}
#stage{position:relative;width:100vmin;height:100vmin;margin:auto;opacity:0;transition:opacity .4s}
#stage.on{opacity:1}
canvas{width:100%;height:100%}
#ptr{position:absolute;top:1%;left:50%;transform:translateX(-50%);width:0;height:0;border-left:4vmin solid transparent;border-right:4vmin solid transparent;border-top:7vmin solid #fff;filter:drop-shadow(0 0 .6vmin #000)}
.box{position:absolute;left:50%;transform:translateX(-50%);background:rgba(0,0,0,.75);border-radius:2vmin;padding:1vmin 3vmin;text-align:center;white-space:nowrap}
#title{top:3%;font-size:4vmin;display:none}
#result{bottom:8%;font-size:6vmin;font-weight:700;display:none}
#sale{bottom:1%;font-size:3.2vmin;display:none;background:rgba(180,20,60,.85)}
</style></head><body>
<div id="stage"><canvas id="c" width="1000" height="1000"></canvas><div id="ptr"></div>
<div id="title" class="box"></div><div id="result" class="box"></div><div id="sale" class="box"></div></div>
<script>
const BASE="__STATE_BASE__", IDS=__WHEEL_IDS__, TPL=__TPL__, SPIN_S=__SPIN_S__, REVEAL_MS=__REVEAL_MS__, POLL_MS=__POLL_MS__;
let want=parseInt(new URLSearchParams(location.search).get("wheel")||"1",10);
if(IDS.indexOf(want)<0) want=IDS[0]||1;
const FILE=want===1?"wheel-state.json":"wheel"+want+"-state.json";
const cv=document.getElementById("c"), g=cv.getContext("2d"), stage=document.getElementById("stage");
const el=id=>document.getElementById(id);
let lastId=null, anim=null, hideT=null, audio=null;
function tick(vol){try{audio=audio||new AudioContext();const o=audio.createOscillator(),v=audio.createGain();o.frequency.value=900;v.gain.value=Math.max(0,Math.min(1,vol/100))*0.2;o.connect(v);v.connect(audio.destination);o.start();o.stop(audio.currentTime+0.03);}catch(e){}}
// wedges: [{label,color,w,parts?}], angles in turns; pointer at the top.
function draw(wedges,rot){
  const R=480,total=wedges.reduce((a,w)=>a+w.w,0);g.clearRect(0,0,1000,1000);g.save();g.translate(500,500);
  let a=rot;
  for(const w of wedges){
    const parts=w.parts||[{label:w.label,color:w.color,f:1}];let pa=a;
    for(const p of parts){const span=w.w/total*p.f*Math.PI*2;
      g.beginPath();g.moveTo(0,0);g.arc(0,0,R,pa-Math.PI/2,pa+span-Math.PI/2);g.closePath();
      g.fillStyle=p.color||"#334155";g.fill();g.strokeStyle="#111";g.lineWidth=3;g.stroke();
      g.save();g.rotate(pa+span/2-Math.PI/2);g.fillStyle="#fff";g.font="bold "+Math.max(16,Math.min(40,span*220))+"px Segoe UI";
      g.textAlign="right";g.textBaseline="middle";g.fillText(String(p.label||"").slice(0,22),R-20,0);g.restore();pa+=span;}
    a+=w.w/total*Math.PI*2;}
  g.beginPath();g.arc(0,0,50,0,Math.PI*2);g.fillStyle="#111";g.fill();g.restore();}
// Turns the wheel so that `at` (0..1 of the full circle) ends under the pointer.
function spin(wedges,at,ms,vol,done){
  cancelAnimationFrame(anim);const end=Math.PI*2*(5-at),t0=performance.now();let lastSeg=-1;
  const step=now=>{const k=Math.min(1,(now-t0)/ms),e=1-Math.pow(1-k,4),rot=end*e;draw(wedges,rot);
    if(vol>0){const seg=Math.floor(((rot/(Math.PI*2))%1)*wedges.length*2);if(seg!==lastSeg){lastSeg=seg;tick(vol);}}
    if(k<1)anim=requestAnimationFrame(step);else done();};
  anim=requestAnimationFrame(step);}
function show(s){
  clearTimeout(hideT);stage.classList.add("on");el("result").style.display="none";
  const who=s.user||s.player||"";
  if(s.motion==="gameshow"){
    const ring=s.ring||[],sw=Number(s.splitWidth)||1.5;
    const PAL=["#2563eb","#db2777","#16a34a","#ea580c","#7c3aed","#0891b2"];
    const wedges=ring.map((r,i)=>r.split?{w:sw,parts:[{label:r.split.sides.label,color:r.split.sides.color||"#2563eb",f:1/3},{label:r.split.center.label,color:r.split.center.color||"#eab308",f:1/3},{label:r.split.right.label,color:r.split.right.color||"#2563eb",f:1/3}]}:{w:1,label:r.label,color:r.color||PAL[i%PAL.length]});
    const total=wedges.reduce((a,w)=>a+w.w,0);let start=0;for(let i=0;i<s.landed&&i<wedges.length;i++)start+=wedges[i].w;
    const w=wedges[s.landed]||{w:1},inWedge=s.part>=0?(s.part+(s.pos||0.5))/3:(s.pos||0.5);
    el("title").textContent=s.title||"";el("title").style.display=s.title?"block":"none";
    el("sale").textContent=s.sale?s.sale.label+" — "+s.sale.note:"";el("sale").style.display=s.sale?"block":"none";
    spin(wedges,(start+w.w*inWedge)/total,s.spinMs||4200,s.sound?(s.volume||0):0,()=>{
      const r=ring[s.landed]||{},lab=r.split?(s.part===1?"JACKPOT — "+r.split.center.label:s.part===2?r.split.right.label:r.split.sides.label):r.label;
      result(who,lab);});
  }else{
    const segs=s.segments||[];if(!segs.length){stage.classList.remove("on");return;}
    const wedges=segs.map(x=>({w:1,label:x.label,color:x.color}));
    el("title").textContent=s.wheelName||"";el("title").style.display=s.wheelName?"block":"none";el("sale").style.display="none";
    spin(wedges,(s.landed+0.2+Math.random()*0.6)/segs.length,SPIN_S*1000,0,()=>result(who,(segs[s.landed]||{}).label));
  }}
function result(who,label){const r=el("result");r.textContent=(who?who+": ":"")+(label||"");r.style.display="block";
  hideT=setTimeout(()=>stage.classList.remove("on"),REVEAL_MS);}
async function poll(){
  try{const res=await fetch(BASE+FILE+"?t="+Date.now(),{cache:"no-store"});
    if(res.ok){const s=await res.json();
      if(s.id!==undefined&&s.id!==lastId){const first=lastId===null;lastId=s.id;
        const at=s.ts||s.wheelMs||s.startMs||0;if(!first||Date.now()-at<SPIN_S*1000)show(s);}}}catch(e){}
  setTimeout(poll,POLL_MS);}
poll();
</script></body></html>
""";

        /// <summary>
        /// Fills the template's tokens. The id list always starts with 1, followed by each extra
        /// wheel's id; for example, extras 2 and 3 give `[1,2,3]`. The page falls back to the first
        /// id when `?wheel=` names an id not in the list. Spin time is fixed at 4.2 s and polling
        /// at 150 ms.
        /// </summary>
        private string BuildWheelHtml()
        {
            var ids = new List<int> { 1 };
            ids.AddRange(_extraWheelSnapshot.Select(w => w.Id));
            var idsJson = "[" + string.Join(",", ids) + "]";
            return WheelHtmlTemplate
                .Replace("__STATE_BASE__", $"http://127.0.0.1:{OverlayServerPort}/")
                .Replace("__WHEEL_IDS__", idsJson)
                .Replace("__TPL__", WheelTemplateVersion.ToString())
                .Replace("__SPIN_S__", "4.2")
                .Replace("__REVEAL_MS__", WheelRevealMs.ToString())
                .Replace("__POLL_MS__", "150");
        }

        /// <summary>
        /// Runs as fire-and-forget on the thread pool, so callers never wait for disk and never see
        /// its errors; failures only reach the debug log. The page is rewritten on every spin, so
        /// its wheel-id list and server port follow the current settings. The state always goes to
        /// `wheel-state.json`, which the page reads for wheel 1.
        /// </summary>
        private void WriteWheelState(string user, List<WheelSegment> segments, int landed)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var folder = GetOverlayFolder();
                    Directory.CreateDirectory(folder);

                    File.WriteAllText(Path.Combine(folder, "wheel.html"), BuildWheelHtml());

                    // The page plays a spin only when `id` differs from the last one it saw.
                    // `Interlocked` gives overlapping writes distinct ids, so each write counts as
                    // a new spin.
                    var id = Interlocked.Increment(ref _wheelStateId);
                    // A blank label falls back to the segment's `DisplaySummary`, and a blank
                    // colour to the per-kind fallback from `WheelSliceColor`.
                    var segArr = segments
                        .Select(s => new
                        {
                            label = string.IsNullOrWhiteSpace(s.Label) ? s.DisplaySummary : s.Label!,
                            color = string.IsNullOrWhiteSpace(s.Color) ? WheelSliceColor(s) : s.Color!,
                            kind = s.Kind
                        })
                        .ToArray();

                    // `wheelMs` is the epoch time the page checks on its first poll. It replays a
                    // spin on load only if the spin is under `SPIN_S` (4.2 s) old, so opening the
                    // overlay late does not replay an old spin.
                    var state = new
                    {
                        id,
                        tpl = WheelTemplateVersion,
                        landed,
                        player = user,
                        segments = segArr,
                        wheelName = WheelDisplayName,
                        wheelMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        randToken = DateTime.Now.ToString("HH:mm:ss")
                    };
                    // The state is written through `WriteOverlayStateAtomic`, while the page above
                    // is written with plain `File.WriteAllText`.
                    WriteOverlayStateAtomic(Path.Combine(folder, "wheel-state.json"),
                        JsonSerializer.Serialize(state));
                }
                catch (Exception ex) { DebugLog("[Wheel] overlay write failed: " + ex.Message); }
            });
        }

        // Fallback slice color per action kind.
        private static string WheelSliceColor(WheelSegment s)
        {
            // Matches the kind with an exact, case-sensitive string switch; any kind not listed,
            // including null, takes the intensity scale under `default`.
            switch (s.Kind)
            {
                case "rage": return "#dc2626";
                case "jumpscare": return "#7c3aed";
                case "nothing": return "#334155";
                case "openseason": return "#000000";
                case "fuzzybuzzy": return "#000000";
                case "triggerhappy": return "#000000";
                case "doubletrouble": return "#000000";
                case "shockbox": return "#c28a12";
                case "tens": return "#0ea5e9";
                case "megaultra": return "#dc2626";
                case "beep": return "#0891b2";
                case "vibrate":
                    // Three bands for vibrate: 33 or less, 34 to 66, and above 66.
                    return s.Intensity <= 33 ? "#8b5cf6" : s.Intensity <= 66 ? "#7c3aed" : "#6d28d9";
                default:
                    // Bands of 15 points each. For example, intensity 50 is above 45 and at most
                    // 60, so it returns "#f59e0b". Zero or a negative value gets the same colour
                    // as "nothing", and anything above 90 gets the last colour.
                    var v = s.Intensity;
                    if (v <= 0) return "#334155";
                    if (v <= 15) return "#22c55e";
                    if (v <= 30) return "#84cc16";
                    if (v <= 45) return "#eab308";
                    if (v <= 60) return "#f59e0b";
                    if (v <= 75) return "#f97316";
                    if (v <= 90) return "#ef4444";
                    return "#b91c1c";
            }
        }

        /// <summary>
        /// Uses the same id-then-name matching as the other gift checks, fed from the roulette gift
        /// id and name settings.
        /// </summary>
        private bool IsRouletteGift(int giftId, string giftName, string? giftHash = null) =>
            GiftMatchesConfig(RouletteGiftId, RouletteGiftName, giftId, giftName, giftHash);

        // Fires a spin. Skips if roulette is on cooldown. The spin runs as soon as no other
        // roulette spin is in flight; extra triggers queue (bounded by RouletteQueueDepth) and
        // each plays in turn.
        private void TriggerRoulette(string username, int count = 1, bool dryRun = false)
        {
            // Hard stop: PiShock triggers are globally disabled, so a live gift must not roll a round.
            if (DisablePiShockTriggers && !dryRun)
            {
                _dispatcher.Invoke(() =>
                    StatusMessage = "Roulette blocked — PiShock triggers are disabled.");
                return;
            }

            if (!dryRun)
            {
                // One cooldown check per call, however large `count` is. `RecordTrigger` runs
                // right after the check, so further gifts inside the window are skipped. Test runs
                // bypass both the check and the recording.
                if (IsCooldownActive("__roulette__", RouletteCooldownSeconds))
                {
                    DebugLog($"[Roulette] On cooldown ({RouletteCooldownSeconds}s) — skipping.");
                    return;
                }
                RecordTrigger("__roulette__");
            }

            var cap = RouletteQueueDepth;
            // With a positive cap, the request is clamped to 1 through cap; for example, count 10
            // with cap 3 gives 3. A cap of 0 means no limit, but at least one spin is always
            // attempted, even for count 0.
            var burst = cap > 0 ? Math.Clamp(count, 1, cap) : Math.Max(1, count);
            int queued = 0;
            for (int i = 0; i < burst; i++)
            {
                // Each entry is a separate full spin for the same user. An entry the queue refuses
                // under the given cap counts as dropped below.
                if (_rouletteQueue.TryEnqueue(
                        () => RunRouletteSpinAsync(username, dryRun, quietMisses: false),
                        cap))
                {
                    queued++;
                }
            }

            // When any spin is dropped, the "queue full" status replaces the "queued" status, even
            // if some spins did get in.
            var dropped = burst - queued;
            if (dropped > 0)
            {
                DebugLog($"[Roulette] Queue full ({cap}) — dropped {dropped} of {burst} spin(s) for {username}.");
                _dispatcher.Invoke(() =>
                    StatusMessage = $"🎲 ROULETTE — queue full, dropped {dropped} spin(s) from {username}. Raise the queue depth (or set 0 = unlimited) on the Russian Roulette page.");
                return;
            }
            // A single spin gets no status here; the spin itself sets the status when it runs.
            if (queued > 1)
            {
                _dispatcher.Invoke(() =>
                    StatusMessage = $"🎲 ROULETTE — {queued} spins queued ({username})…");
            }
        }

        // quietMisses = a miss doesn't announce itself.
        // shot = a round that was already decided up front.
        private async Task RunRouletteSpinAsync(string username, bool dryRun = false, bool quietMisses = false,
            RevolverShot? shot = null, bool shared = true)
        {
            // Checked again when the spin actually runs, because it may have waited in the queue
            // while triggers were turned off; it returns without any status.
            if (DisablePiShockTriggers && !dryRun)
            {
                return;
            }

            // Live trigger over the shared magazine — each trigger pull draws the next chamber.
            if (!dryRun && shot is null && shared && TwistIs("sharedrevolver"))
            {
                // The shared-magazine mode handles a live pull completely on its own. It is used
                // only for a live trigger with no pre-decided shot, when `shared` is true and that
                // twist is active.
                await SharedRevolverPullAsync(username, quietMisses).ConfigureAwait(false);
                return;
            }

            // A pre-decided `shot` supplies every value; otherwise they are rolled here. `loaded`
            // holds zero-based chamber indexes. For example, with 6 chambers, loaded `[2]` and
            // landed 2, the round is a hit, and the status reads "chamber 3/6".
            var chambers = shot?.Chambers ?? Math.Clamp(RouletteChambers, 2, 100);
            var loaded = shot?.Loaded ?? RouletteLoadedChambers(chambers);
            var loadedCount = loaded.Length;
            var landed = shot?.Landed ?? Random.Shared.Next(chambers);
            var hit = shot?.Bang ?? Array.IndexOf(loaded, landed) >= 0;

            // Only live spins count toward the roulette stats; test spins leave them alone.
            if (!dryRun)
                _stats.RecordRouletteSpin(hit);

            var action = RouletteActionType ?? "Shock";
            var target = RouletteTargetDevice ?? "All";
            // Out-of-range settings are clamped, never rejected: intensity to 1–100 and duration
            // to 0.1–15 s.
            var intensity = Math.Clamp(RouletteShockIntensity, 1, 100);
            var duration = Math.Clamp(RouletteShockDurationSeconds, 0.1, 15);

            // Order matters here. The notification sound plays and the overlay state is written,
            // then the method waits for the cylinder animation before the result sound and any
            // device action.
            PlayNotificationSound();

            WriteRouletteState(username, hit, landed, chambers, loadedCount, loaded);

            // Let the cylinder spin-up animation play before the result sound + device fires.
            try { await Task.Delay(RouletteActionDelayMs).ConfigureAwait(false); } catch { }

            PlaySoundFile(hit ? RouletteHitSoundPath : RouletteMissSoundPath, () => RouletteSoundVolume);

            // A test spin plays the sounds and updates the overlay and feed, but sends nothing to
            // a device and skips stats and announcements.
            if (dryRun)
            {
                AddTriggerFeedItem(username, hit ? "🎲 ROULETTE (test) — BANG" : "🎲 ROULETTE (test) — CLICK", "no trigger", 0, 0, false);
                _dispatcher.Invoke(() => StatusMessage = hit
                    ? $"🎲 ROULETTE (test) — BANG on chamber {landed + 1}/{chambers}. Nothing was fired."
                    : $"🎲 ROULETTE (test) — *click*, chamber {landed + 1}/{chambers}. Nothing was fired.");
                try { await Task.Delay(RouletteResultHoldMs).ConfigureAwait(false); } catch { }
                return;
            }

            if (hit)
            {
                // The pending counter is raised before the write and lowered again only if the
                // channel rejects the item, so it matches the actions actually queued.
                Interlocked.Increment(ref _piShockQueuePending);
                if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, target)))
                    Interlocked.Decrement(ref _piShockQueuePending);
                RecordRecentShock(username, "🎲 ROULETTE — BANG", action, intensity, duration, true);
                RecordActionStat(action, intensity, duration);
                AnnounceToTikTok(TikTokAnnounceKind.Roulette, username, null, action, intensity, duration, "BANG");
                _dispatcher.Invoke(() => StatusMessage =
                    $"🎲 ROULETTE — BANG! {username} hit a live round ({action} {intensity}% / {duration:0.#}s).");
            }
            else
            {
                if (!quietMisses)
                    AnnounceToTikTok(TikTokAnnounceKind.Roulette, username, null, null, 0, 0, "CLICK — empty chamber");
                // The optional beep on a miss goes through the same device channel and pending
                // counter, with intensity 0 and 0.3 s, to the same target.
                if (RouletteSafeBeep)
                {
                    // Beep happens on real hardware, so it's a real action.
                    Interlocked.Increment(ref _piShockQueuePending);
                    if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync("Beep", 0, 0.3, target)))
                        Interlocked.Decrement(ref _piShockQueuePending);
                }
                AddTriggerFeedItem(username, "🎲 ROULETTE — CLICK", "Survived", 0, 0, false);
                _dispatcher.Invoke(() => StatusMessage =
                    $"🎲 ROULETTE — *click*. {username} survived (chamber {landed + 1}/{chambers}).");
            }

            if (IsStatsPage)
            {
                // `BeginInvoke` queues the stats refresh without blocking this spin on the UI
                // thread.
                _dispatcher.BeginInvoke(new Action(RefreshStatsView));
            }

            // Hold the Bang / Click display up before the next round.
            try { await Task.Delay(RouletteResultHoldMs).ConfigureAwait(false); } catch { }
        }

        // The cylinder spins for 2.1 s on the overlay; the result sound and the device fire after it.
        private const int RouletteActionDelayMs = 2100;

        // How long a Bang / Click stays up before the next round.
        private const int RouletteResultHoldMs = 2500;

        // ── Word Hunt ─────────────────────────────────────────────────────────
        private bool _wordGameEnabled;
        /// <summary>
        /// The default of 1 lies within the 0–3 range that the setter clamps to.
        /// </summary>
        private int _wordGameSeedLetters = 1;
        private string _wordGameCategories = string.Empty;
        private string _wordGameActionType = "Shock";
        private string _wordGameTargetDevice = "All";
        private double _wordGameDurationSeconds = 3;
        private string _wordGameHintGiftName = string.Empty;
        private int _wordGameHintGiftId;
        private GiftCatalogItem? _selectedWordHintGift;
        private string _wordGameCompleteGiftName = string.Empty;
        private int _wordGameCompleteGiftId;
        private GiftCatalogItem? _selectedWordCompleteGift;
        /// <summary>
        /// Only the exact string "flat" selects a constant level; every other value is treated as
        /// escalating by the two mode views below.
        /// </summary>
        private string _wordGameIntensityMode = "escalating";
        private int _wordGameFlatIntensity = 50;
        /// <summary>
        /// Defaults for the rising scale: start at 2, add 2 per step, and never go above 100. The
        /// setters clamp start and step to 0–100 and the maximum to 1–100.
        /// </summary>
        private int _wordGameStartIntensity = 2;
        private int _wordGameStepIntensity = 2;
        private int _wordGameMaxIntensity = 100;
        private bool _wordGameTieToDifficulty;
        private int _wordGameGiveUpPenalty = 10;
        private bool _wordGameProgressiveDifficulty = true;
        private string _wordGameStartDifficulty = "easy";
        private int _wordGameEasyCount = 10;
        private int _wordGameMediumCount = 15;
        private int _wordGameHardCount = 15;
        private int _wordGameVeryHardCount = 10;
        private bool _wordGameEndAfterRun = true;
        private int _wordGameGuessesPerHint = 6;
        private int _wordGameSecondsPerHint = 60;
        private int _wordGameMaxHints = 3;
        private int _wordGameSkipVotes = 3;
        private int _wordGameRoundCooldownSeconds = 5;
        private int _wordGameMaxShocksPerHour;
        private bool _wordGameShocksEnabled = true;
        private bool _wordGameShowGuesserNames = true;
        private string _wordBankStatus = string.Empty;
        private string _wordGameStatus = string.Empty;

        // Leaderboard: solves this stream (memory only) and lifetime (wordhunt-leaderboard.json, loaded once).
        private bool _wordHuntShowLifetime;
        /// <summary>
        /// Set before the load is attempted, so a missing or unreadable file is tried only once per
        /// run.
        /// </summary>
        private bool _wgLeaderboardLoaded;
        /// <summary>
        /// Both score tables use the default ordinal, case-sensitive key comparison, so "Alice" and
        /// "alice" are scored separately.
        /// </summary>
        private readonly Dictionary<string, int> _wgStreamScores = new();
        private readonly Dictionary<string, int> _wgLifetimeScores = new();

        public bool WordGameEnabled
        {
            get => _wordGameEnabled;
            // Turning the game on or off re-evaluates the overlay server.
            set { if (SetField(ref _wordGameEnabled, value)) UpdateOverlayServer(); }
        }

        public int WordGameSeedLetters
        {
            get => _wordGameSeedLetters;
            // Values outside 0–3 are clamped rather than rejected; for example, 5 is stored as 3.
            set => SetField(ref _wordGameSeedLetters, Math.Clamp(value, 0, 3));
        }

        public string WordGameCategories
        {
            get => _wordGameCategories;
            // Null is stored as an empty string, so readers never see null.
            set => SetField(ref _wordGameCategories, value ?? string.Empty);
        }

        public string WordGameActionType
        {
            get => _wordGameActionType;
            set => SetField(ref _wordGameActionType, value ?? "Shock");
        }

        public string WordGameTargetDevice
        {
            get => _wordGameTargetDevice;
            set => SetField(ref _wordGameTargetDevice, value ?? "All");
        }

        public double WordGameDurationSeconds
        {
            get => _wordGameDurationSeconds;
            // Clamped to the same 0.1–15 s range that the roulette uses for its shock duration.
            set => SetField(ref _wordGameDurationSeconds, Math.Clamp(value, 0.1, 15));
        }

        public string WordGameHintGiftName
        {
            get => _wordGameHintGiftName;
            set
            {
                // If a typed name no longer matches the gift picked from the catalog, the id is
                // reset to 0 and matching falls back to the name. The check ignores case and
                // surrounding spaces. For example, after picking "Rose", typing " rose" keeps the
                // id, while "Rosa" clears it.
                var t = value ?? string.Empty;
                if (SetField(ref _wordGameHintGiftName, t))
                {
                    if (_selectedWordHintGift == null ||
                        !string.Equals(_selectedWordHintGift.Name?.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase))
                        WordGameHintGiftId = 0;
                }
            }
        }

        /// <summary>Exact catalog gift id for the hint trigger (0 = match by name/alias only).</summary>
        public int WordGameHintGiftId
        {
            get => _wordGameHintGiftId;
            set => SetField(ref _wordGameHintGiftId, value);
        }

        /// <summary>Last gift picked from the hint autocomplete list.</summary>
        public GiftCatalogItem? SelectedWordHintGift
        {
            get => _selectedWordHintGift;
            set
            {
                // `SetField` returns false for an unchanged value, so re-picking the same gift
                // does nothing. Picking null clears the selection but leaves the name and id as
                // they were.
                if (!SetField(ref _selectedWordHintGift, value) || value == null)
                    return;
                // The name is set first because its setter can reset the id; for example, a null
                // catalog name becomes "" and fails the comparison. Setting the id last means the
                // picked gift's id always wins.
                WordGameHintGiftName = value.Name;
                WordGameHintGiftId = value.GiftId;
            }
        }

        public string WordGameCompleteGiftName
        {
            get => _wordGameCompleteGiftName;
            set
            {
                var t = value ?? string.Empty;
                if (SetField(ref _wordGameCompleteGiftName, t))
                {
                    // Same rule as the hint gift: a name that no longer matches the picked catalog
                    // gift clears the exact id.
                    if (_selectedWordCompleteGift == null ||
                        !string.Equals(_selectedWordCompleteGift.Name?.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase))
                        WordGameCompleteGiftId = 0;
                }
            }
        }

        public int WordGameCompleteGiftId
        {
            get => _wordGameCompleteGiftId;
            set => SetField(ref _wordGameCompleteGiftId, value);
        }

        public GiftCatalogItem? SelectedWordCompleteGift
        {
            get => _selectedWordCompleteGift;
            set
            {
                // As with the hint gift, the name is set before the id, so a reset in the name
                // setter cannot wipe the picked id.
                if (!SetField(ref _selectedWordCompleteGift, value) || value == null)
                    return;
                WordGameCompleteGiftName = value.Name;
                WordGameCompleteGiftId = value.GiftId;
            }
        }

        /// <summary>
        /// Hint and complete gifts use the same id-then-name matching, each with its own configured
        /// id and name.
        /// </summary>
        private bool IsWordHuntHintGift(int giftId, string giftName, string? giftHash = null) =>
            GiftMatchesConfig(WordGameHintGiftId, WordGameHintGiftName, giftId, giftName, giftHash);

        private bool IsWordHuntCompleteGift(int giftId, string giftName, string? giftHash = null) =>
            GiftMatchesConfig(WordGameCompleteGiftId, WordGameCompleteGiftName, giftId, giftName, giftHash);

        // "flat" = one constant intensity; "escalating" = rising intensity.
        public string WordGameIntensityMode
        {
            get => _wordGameIntensityMode;
            set
            {
                // A blank value becomes "escalating", while any other string is stored as given.
                // Both radio-button views are re-raised so the UI follows.
                if (SetField(ref _wordGameIntensityMode, string.IsNullOrWhiteSpace(value) ? "escalating" : value))
                {
                    OnPropertyChanged(nameof(WordGameModeFlat));
                    OnPropertyChanged(nameof(WordGameModeEscalating));
                }
            }
        }

        public bool WordGameModeFlat
        {
            // Exact, case-sensitive match, so "Flat" reads as escalating.
            get => _wordGameIntensityMode == "flat";
            // Setting false is ignored, so when one radio button unchecks as the other checks, the
            // mode does not flip back.
            set { if (value) WordGameIntensityMode = "flat"; }
        }

        public bool WordGameModeEscalating
        {
            get => _wordGameIntensityMode != "flat";
            set { if (value) WordGameIntensityMode = "escalating"; }
        }

        public int WordGameFlatIntensity
        {
            get => _wordGameFlatIntensity;
            // The flat level has a floor of 1, while the escalating start and step may be 0.
            set => SetField(ref _wordGameFlatIntensity, Math.Clamp(value, 1, 100));
        }

        public int WordGameStartIntensity
        {
            get => _wordGameStartIntensity;
            set => SetField(ref _wordGameStartIntensity, Math.Clamp(value, 0, 100));
        }

        public int WordGameStepIntensity
        {
            get => _wordGameStepIntensity;
            set => SetField(ref _wordGameStepIntensity, Math.Clamp(value, 0, 100));
        }

        public int WordGameMaxIntensity
        {
            get => _wordGameMaxIntensity;
            set => SetField(ref _wordGameMaxIntensity, Math.Clamp(value, 1, 100));
        }

        public bool WordGameTieToDifficulty
        {
            get => _wordGameTieToDifficulty;
            set => SetField(ref _wordGameTieToDifficulty, value);
        }

        public int WordGameGiveUpPenalty
        {
            get => _wordGameGiveUpPenalty;
            set => SetField(ref _wordGameGiveUpPenalty, Math.Clamp(value, 0, 100));
        }

        public bool WordGameProgressiveDifficulty
        {
            get => _wordGameProgressiveDifficulty;
            set => SetField(ref _wordGameProgressiveDifficulty, value);
        }

        public string WordGameStartDifficulty
        {
            get => _wordGameStartDifficulty;
            // Stored in lowercase, with blank input becoming "easy". The value is not checked
            // against the known difficulty names here.
            set => SetField(ref _wordGameStartDifficulty, string.IsNullOrWhiteSpace(value) ? "easy" : value.ToLowerInvariant());
        }

        public int WordGameEasyCount
        {
            get => _wordGameEasyCount;
            // Each difficulty's round count is clamped to 0–1000.
            set => SetField(ref _wordGameEasyCount, Math.Clamp(value, 0, 1000));
        }

        public int WordGameMediumCount
        {
            get => _wordGameMediumCount;
            set => SetField(ref _wordGameMediumCount, Math.Clamp(value, 0, 1000));
        }

        public int WordGameHardCount
        {
            get => _wordGameHardCount;
            set => SetField(ref _wordGameHardCount, Math.Clamp(value, 0, 1000));
        }

        public int WordGameVeryHardCount
        {
            get => _wordGameVeryHardCount;
            set => SetField(ref _wordGameVeryHardCount, Math.Clamp(value, 0, 1000));
        }

        public bool WordGameEndAfterRun
        {
            get => _wordGameEndAfterRun;
            set => SetField(ref _wordGameEndAfterRun, value);
        }

        public int WordGameGuessesPerHint
        {
            get => _wordGameGuessesPerHint;
            set => SetField(ref _wordGameGuessesPerHint, Math.Clamp(value, 0, 1000));
        }

        public int WordGameSecondsPerHint
        {
            get => _wordGameSecondsPerHint;
            set => SetField(ref _wordGameSecondsPerHint, Math.Clamp(value, 0, 3600));
        }

        public int WordGameMaxHints
        {
            get => _wordGameMaxHints;
            set => SetField(ref _wordGameMaxHints, Math.Clamp(value, 0, 10));
        }

        public int WordGameSkipVotes
        {
            get => _wordGameSkipVotes;
            // At least one skip vote is always required.
            set => SetField(ref _wordGameSkipVotes, Math.Clamp(value, 1, 100));
        }

        public int WordGameRoundCooldownSeconds
        {
            get => _wordGameRoundCooldownSeconds;
            set => SetField(ref _wordGameRoundCooldownSeconds, Math.Clamp(value, 0, 3600));
        }

        public int WordGameMaxShocksPerHour
        {
            get => _wordGameMaxShocksPerHour;
            set => SetField(ref _wordGameMaxShocksPerHour, Math.Clamp(value, 0, 1000));
        }

        public bool WordGameShocksEnabled
        {
            get => _wordGameShocksEnabled;
            set => SetField(ref _wordGameShocksEnabled, value);
        }

        public bool WordGameShowGuesserNames
        {
            get => _wordGameShowGuesserNames;
            set => SetField(ref _wordGameShowGuesserNames, value);
        }

        public string WordBankStatus
        {
            get => _wordBankStatus;
            // Settable only from inside the view model; the UI just shows it.
            private set => SetField(ref _wordBankStatus, value);
        }

        public string WordGameStatus
        {
            get => _wordGameStatus;
            private set => SetField(ref _wordGameStatus, value);
        }

        // Whether a round is in progress.
        public bool WordGameRunning => _wordGameRunning;

        /// <summary>
        /// The hosted overlay page is pointed at the local overlay server through the port in its
        /// query string.
        /// </summary>
        public string WordGameOverlayUrl =>
            $"https://overlay-hub.example/overlays/wordhunt.html?port={OverlayServerPort}";

        /// <summary>
        /// Derived from the overlay folder on every read, so it follows changes to that folder.
        /// </summary>
        public string WordGameOverlayFilePath =>
            Path.Combine(GetOverlayFolder(), "wordhunt.html");

        // ── Leaderboard ──────────────────────────────────────────────────────────
        public bool WordHuntShowLifetime
        {
            get => _wordHuntShowLifetime;
            set
            {
                // A change raises the two dependent labels and rebuilds the shown list in the
                // newly chosen scope.
                if (SetField(ref _wordHuntShowLifetime, value))
                {
                    OnPropertyChanged(nameof(WordHuntShowStream));
                    OnPropertyChanged(nameof(WordHuntLeaderboardScope));
                    RefreshWordHuntLeaderboard();
                }
            }
        }

        public bool WordHuntShowStream => !_wordHuntShowLifetime;

        public string WordHuntLeaderboardScope => _wordHuntShowLifetime ? "Lifetime" : "This stream";

        private void EnsureLeaderboardLoaded()
        {
            // Loads the lifetime table at most once per run; later calls return at once.
            if (_wgLeaderboardLoaded) return;
            _wgLeaderboardLoaded = true;
            try
            {
                var path = Path.Combine(GetAppDataFolder(), "wordhunt-leaderboard.json");
                if (File.Exists(path))
                {
                    // The file holds a JSON object mapping user names to solve counts. Entries are
                    // merged into the in-memory table by key, overwriting any entry with the same
                    // name.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path));
                    if (dict != null)
                        foreach (var kv in dict) _wgLifetimeScores[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex) { DebugLog("[WordHunt] leaderboard load failed: " + ex.Message); }
        }

        // A viewer solved the word: count it for this stream and lifetime, and persist.
        private void RecordWordHuntSolve(string username)
        {
            // Blank names are not scored.
            if (string.IsNullOrWhiteSpace(username)) return;
            // The file is loaded before incrementing, because loading after would overwrite this
            // solve's lifetime count with the stored value.
            EnsureLeaderboardLoaded();
            // `GetValueOrDefault` gives 0 for a new name, so a first solve stores 1 in each of the
            // three tables.
            _wgSolveCounts[username] = _wgSolveCounts.GetValueOrDefault(username) + 1;
            _wgStreamScores[username] = _wgStreamScores.GetValueOrDefault(username) + 1;
            _wgLifetimeScores[username] = _wgLifetimeScores.GetValueOrDefault(username) + 1;
            // Saved after every solve, so the lifetime table on disk is current even if the app
            // closes mid-stream.
            SaveWordHuntLeaderboard();

            // The visible list is rebuilt only while the Word Hunt page is shown.
            if (IsWordHuntPage)
                RefreshWordHuntLeaderboard();
        }
    }
}
