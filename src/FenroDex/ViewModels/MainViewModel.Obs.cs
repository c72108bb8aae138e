/*
 * Handles the error banner, the rage-mode shocker tick lists, gift-mapping export and creation,
 * editing and account validation of the shocker list, and the OBS WebSocket link. On the OBS side,
 * a listen loop reads whole text messages and hands each to ProcessObsMessage. A
 * GetCurrentProgramScene reply stores the scene name and triggers a GetSceneItemList request,
 * whose reply rebuilds the case-insensitive name→scene-item-id map and the UI source lists.
 * Activation looks up a source in that map, shows it with SetSceneItemEnabled, waits its duration,
 * then hides it. BeginObsActivation and EndObsActivation keep the set of active sources and their
 * completion sources under _obsActivationLock. All socket sends are serialized by _obsSendLock.
 */
using Microsoft.Win32;
using FenroDex.Models;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ── OBS WebSocket state ───────────────────────────────────────────
    private ClientWebSocket? _obsSocket;
    /// <summary>
    /// Cancelled first by DisconnectObsAsync; its token is passed to every send and to the listen
    /// loop's receives, so cancelling it stops both.
    /// </summary>
    private CancellationTokenSource? _obsCts;
    /// <summary>
    /// One permit, so only one SendAsync is ever in flight on the socket; ClientWebSocket does not
    /// allow concurrent sends.
    /// </summary>
    private readonly SemaphoreSlim _obsSendLock = new(1, 1);
    /// <summary>
    /// Read and updated only by SendObsRequestAsync to space requests; MinValue makes the first
    /// request go out without waiting.
    /// </summary>
    private DateTime _lastObsSendTime = DateTime.MinValue;
    /// <summary>
    /// Bumped with Interlocked so concurrent senders get distinct ids ("1", "2", ...); replies are
    /// matched by requestType, not by this id.
    /// </summary>
    private int _obsRequestId;
    /// <summary>
    /// Set from GetCurrentProgramScene replies and CurrentProgramSceneChanged events, cleared on
    /// disconnect; activation and hiding read it without a lock.
    /// </summary>
    private string? _obsCurrentSceneName;
    private readonly object _obsSourceIdsLock = new();
    /// <summary>
    /// Replaced wholesale on each GetSceneItemList reply, on the UI thread, while activation tasks
    /// read it from the thread pool, hence _obsSourceIdsLock.
    /// </summary>
    private readonly Dictionary<string, int> _obsSourceItemIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One completion per active source, removed together with its entry in _obsActiveSources under
    /// _obsActivationLock and completed once the source's hide has finished.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> _obsActivationCompletions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose hide belongs to their duration task; a MediaInputPlaybackEnded event for one of
    /// these does not hide it. Locked on the set itself.
    /// </summary>
    private readonly HashSet<string> _obsTimerDurationSources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The current scene's sources, each with its "leave alone" box.</summary>
    public ObservableCollection<ObsSourceIgnoreItem> ObsSourceIgnoreList { get; } = new();

    /// <summary>The shocker boxes of Rage Mode 1, 2 and 3.</summary>
    public ObservableCollection<RageShockerChoice> RageShockerChoices { get; } = new();
    public ObservableCollection<RageShockerChoice> RageMode2ShockerChoices { get; } = new();
    public ObservableCollection<RageShockerChoice> RageMode3ShockerChoices { get; } = new();

    // Shows an error in the banner (on the UI thread) and in the debug log.
    private void ShowError(string message)
    {
        // From a background thread the call is re-posted with BeginInvoke, so the caller does not
        // block waiting for the UI thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => ShowError(message));
            return;
        }
        DebugLog("[Error] " + message);
        ErrorBannerText = message;
        // An empty or whitespace message still replaces the text but hides the banner, which is
        // how callers clear it.
        HasErrorBanner = !string.IsNullOrWhiteSpace(message);
    }

    // Rebuilds the three rage shocker lists from the shocker list and each slot's target and exclusions.
    private void RefreshRageShockerChoices()
    {
        // Slot 1 keeps its exclusions in a field, while slots 2 and 3 keep them in their configs.
        // The ??= stores an empty list back into a config whose list is null, so later ticks write
        // to a real list.
        FillRageShockerChoices(RageShockerChoices, 1, RageModeTargetDevice, _rageModeExcludedShockerIds);
        FillRageShockerChoices(RageMode2ShockerChoices, 2, _rageMode2Config.TargetDevice, _rageMode2Config.ExcludedShockerIds ??= []);
        FillRageShockerChoices(RageMode3ShockerChoices, 3, _rageMode3Config.TargetDevice, _rageMode3Config.ExcludedShockerIds ??= []);
    }

    // A shocker box of a rage slot changed: the unticked shockers become that slot's exclusions.
    private void OnRageShockersTicked(int slot)
    {
        // Any slot number other than 2 or 3 maps to slot 1.
        var list = slot switch { 2 => RageMode2ShockerChoices, 3 => RageMode3ShockerChoices, _ => RageShockerChoices };
        // Exclusions are stored, not inclusions. With boxes for ids 10, 11 and 12 and only 11
        // unticked, the result is [11], which replaces the slot's previous exclusion list.
        var excluded = list.Where(c => !c.IsChecked).Select(c => c.ShockerId).ToList();
        switch (slot)
        {
            case 2: _rageMode2Config.ExcludedShockerIds = excluded; break;
            case 3: _rageMode3Config.ExcludedShockerIds = excluded; break;
            default: _rageModeExcludedShockerIds = excluded; break;
        }
        SaveSettingsDebounced();
    }

    /// <summary>
    /// Writes the whole mapping list as indented JSON to a file the user picks. A cancelled dialog
    /// writes nothing. Any exception, including an I/O failure, ends up in the error banner.
    /// </summary>
    private void ExportMappings()
    {
        try
        {
            SaveFileDialog dlg = new()
            {
                Title = "Export Gift Mappings",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = ".json",
                FileName = "gift-mappings.json"
            };
            if (dlg.ShowDialog() != true) return;
            // The "All files" filter lets the user type another extension. The check ignores case,
            // so "Gifts.JSON" passes.
            if (!dlg.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            { ShowError("Please save as a .json file."); return; }

            // ToList takes a snapshot of the observable collection before it is serialized.
            string json = JsonSerializer.Serialize(GiftMappings.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);
            StatusMessage = $"Mappings exported to {dlg.FileName}";
        }
        catch (Exception ex)
        {
            ShowError($"Mapping export failed: {ex.Message}");
        }
    }

    // ── Gift catalog → mapping workflow ───────────────────────────────
    private void CreateMappingFromSelectedGift()
    {
        if (SelectedGiftCatalogItem == null) return;

        // Matching is by gift name, ignoring case, not by GiftId, so a gift renamed in the catalog
        // gets a new mapping.
        GiftMappingRule? existing = GiftMappings.FirstOrDefault(x =>
            x.GiftName.Equals(SelectedGiftCatalogItem.Name, StringComparison.OrdinalIgnoreCase));

        // If no existing mapping, check the mapping cap first.
        if (existing == null && !CanAddMoreMappings()) return;

        // A new mapping starts as an enabled 25-intensity, 1.5-second shock. An existing one is
        // only completed: its GiftId is filled when it is 0 and its image hash when it is empty,
        // and nothing else is overwritten.
        GiftMappingRule target;
        if (existing == null)
        {
            target = new GiftMappingRule
            {
                GiftName = SelectedGiftCatalogItem.Name,
                GiftId = SelectedGiftCatalogItem.GiftId,
                ImageHash = SelectedGiftCatalogItem.ImageHash ?? string.Empty,
                ImageUrl = SelectedGiftCatalogItem.ImageUrl ?? string.Empty,
                ActionType = "Shock",
                Intensity = 25,
                DurationSeconds = 1.5,
                Label = $"{SelectedGiftCatalogItem.Name} mapping",
                IsEnabled = true
            };
            GiftMappings.Add(target);
        }
        else
        {
            target = existing;
            if (target.GiftId == 0) target.GiftId = SelectedGiftCatalogItem.GiftId;

            if (target.ImageHash.Length == 0 && !string.IsNullOrWhiteSpace(SelectedGiftCatalogItem.ImageHash))
                target.ImageHash = SelectedGiftCatalogItem.ImageHash;

            // Upgrade the image URL if the catalog now has a better one.
            if (ShouldUpgradeImage(target.ImageUrl, SelectedGiftCatalogItem.ImageUrl))
                target.ImageUrl = SelectedGiftCatalogItem.ImageUrl.Trim();
        }

        // Selecting the mapping and switching to the PiShock page lets the user edit it right
        // away.
        SelectedMapping = target;
        CurrentPage = AppPage.PiShock;
        StatusMessage = $"Mapping ready for {SelectedGiftCatalogItem.Name}.";
    }

    // ── PiShock shocker CRUD ──────────────────────────────────────────
    private void AddShocker()
    {
        // Label carries a running number.
        PiShockDeviceEntry entry = new()
        {
            Label = $"Shocker {PiShockShockers.Count + 1}",
            ShareCode = string.Empty
        };
        // The number comes from the current count, so labels can repeat: with three shockers,
        // removing one and adding one gives a second "Shocker 3".
        PiShockShockers.Add(entry);
        SelectedShocker = entry;
        // Rebuilds the target dropdown so the new label can be chosen.
        RefreshShockerTargetOptions();
    }

    /// <summary>
    /// A null entry is ignored. Otherwise the flag is flipped, and the rage tick lists are rebuilt
    /// and settings saved so the change persists.
    /// </summary>
    private void ToggleShockerDisabled(PiShockDeviceEntry? entry)
    {
        if (entry == null) return;
        entry.IsDisabled = !entry.IsDisabled;
        string name = entry.DisplayLabel;
        DebugLog($"[PiShock] Shocker '{name}' (#{entry.ShockerId}) {(entry.IsDisabled ? "DISABLED — no commands will be sent to it" : "enabled again")}");
        StatusMessage = entry.IsDisabled
            ? $"{name} disabled — nothing will be sent to it"
            : $"{name} enabled";
        RefreshRageShockerChoices();
        SaveSettingsDebounced();
    }

    private void RemoveShocker()
    {
        if (SelectedShocker == null) return;
        PiShockShockers.Remove(SelectedShocker);
        // Selection moves to the first remaining shocker, or to null when the list is now empty.
        SelectedShocker = PiShockShockers.FirstOrDefault();
        // Drops the removed label from the dropdown; any mapping that targeted it is reset to
        // "All" there.
        RefreshShockerTargetOptions();
    }

    private void ValidateSingleShocker()
    {
        if (SelectedShocker == null) return;
        // Checks run in order: credentials first, then a positive ShockerId, since 0 or less is
        // treated as "no ID".
        if (!TryGetPiShockCredentials(out string apiKey, out string username))
        { StatusMessage = "Fill in API key and username first."; return; }
        if (SelectedShocker.ShockerId <= 0)
        { StatusMessage = "This shocker has no ID. Use 'Fetch Shockers' to load from your account."; return; }

        StatusMessage = "Validating " + SelectedShocker.Label + "...";
        // Runs without being awaited; the async method posts its own result to the status line.
        _ = ValidateSingleShockerAsync(SelectedShocker, apiKey, username);
    }

    private async Task ValidateSingleShockerAsync(PiShockDeviceEntry entry, string apiKey, string username)
    {
        try
        {
            (List<PiShockApiShocker>? list, string source, string err) =
                await FetchShockersForCredentialsAsync(apiKey, username).ConfigureAwait(false);
            // After ConfigureAwait(false) this runs off the UI thread, so the status update is
            // marshalled with Invoke.
            _dispatcher.Invoke(() =>
            {
                // A non-empty err means the fetch failed, and only its first line is shown.
                // Otherwise the list is searched by ShockerId: id 42 missing from three returned
                // shockers gives "... NOT found ... (got 3)".
                if (err.Length > 0)
                    StatusMessage = entry.Label + " — couldn't verify ownership: " + err.Split('\n')[0];
                else if (list.FirstOrDefault(s => s.ShockerId == entry.ShockerId) is { } shocker)
                    StatusMessage = (string.IsNullOrEmpty(shocker.Name) ? entry.Label : shocker.Name) + " owned by this account " + (shocker.Paused ? "OK (paused)" : "OK");
                else
                    StatusMessage = $"{entry.Label} #{entry.ShockerId} was NOT found among this account's shockers — wrong ID, or it belongs to a different account (got {list.Count})";
            });
        }
        catch (Exception ex)
        {
            DebugLog($"[PiShock] Validation error for '{entry.Label}': {ex.Message}");
            // Any exception from the fetch is logged and shown on the entry's status line instead
            // of escaping the unawaited task.
            _dispatcher.Invoke(() => StatusMessage = $"{entry.Label}: validation {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuild the target-device dropdown from the current shocker list:
    /// "All" plus every non-empty shocker label. A gift mapping whose
    /// target device vanished from the list snaps back to "All".
    /// </summary>
    private void RefreshShockerTargetOptions()
    {
        // "All" always comes first and is never removed by the loop below.
        List<string> labels = new() { "All" };
        bool openShockAvailable = TryGetOpenShockCredentials(out _, out _);
        foreach (PiShockDeviceEntry e in PiShockShockers)
        {
            // OpenShock shockers are hidden from the device list when no OpenShock
            // credentials are configured.
            if (e.IsOpenShock && !openShockAvailable) continue;
            if (!string.IsNullOrWhiteSpace(e.Label)) labels.Add(e.Label);
        }

        // Updating in place instead of clearing keeps entries (and any bound selection) that stay
        // valid. The reverse walk stops RemoveAt from shifting indices not yet visited.
        for (int i = ShockerTargetOptions.Count - 1; i >= 0; i--)
            if (!labels.Contains(ShockerTargetOptions[i])) ShockerTargetOptions.RemoveAt(i);
        foreach (string l in labels)
            if (!ShockerTargetOptions.Contains(l)) ShockerTargetOptions.Add(l);

        // Mappings aimed at an OpenShock shocker also fall back to "All" while OpenShock
        // credentials are missing, because those labels were skipped above.
        foreach (GiftMappingRule r in GiftMappings)
            if (!ShockerTargetOptions.Contains(r.TargetDevice)) r.TargetDevice = "All";

        // The rage tick lists depend on the same shocker list, so they are rebuilt too.
        RefreshRageShockerChoices();
    }

    // ── OBS WebSocket ─────────────────────────────────────────────────
    private void ConnectObs() => _ = ConnectObsAsync();

    /// <summary>
    /// Captures the socket and token source once, so a reconnect that replaces the fields does not
    /// redirect this loop. Runs until cancelled, until the socket leaves Open, or until a close
    /// frame arrives (null).
    /// </summary>
    private async Task ObsListenLoopAsync(CancellationToken ct)
    {
        var socket = _obsSocket;
        var cts = _obsCts;
        if (socket == null || cts == null) return;

        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                string? msg = await ReceiveObsMessageCoreAsync(socket, cts.Token).ConfigureAwait(false);
                if (msg == null) break;
                // Messages are handled inline on this loop's thread; handlers that touch bound
                // state marshal to the dispatcher themselves.
                ProcessObsMessage(msg);
            }
        }
        catch (OperationCanceledException)
        {
            DebugLog("[OBS] Listen loop cancelled");
        }
        catch (WebSocketException ex)
        {
            // Errors during shutdown are expected and not logged.
            if (!_isShuttingDown)
                DebugLog("[OBS] WebSocket error in listen loop: " + ex.Message);
        }
        catch (ObjectDisposedException ex)
        {
            if (!_isShuttingDown)
                DebugLog("[OBS] Socket disposed in listen loop: " + ex.Message);
        }
        catch (Exception ex)
        {
            if (!_isShuttingDown)
                _dispatcher.BeginInvoke(() => ShowError("OBS receive error: " + ex.Message));
        }
        finally
        {
            if (!_isShuttingDown)
            {
                _dispatcher.BeginInvoke(() =>
                {
                    // The socket comparison stops a loop of an older socket, ending after a new
                    // connection is up, from marking the new link as disconnected.
                    if (IsObsConnected && _obsSocket == socket)
                    {
                        IsObsConnected = false;
                        StatusMessage = "OBS disconnected.";
                        RefreshObsSourcesCommand.RaiseCanExecuteChanged();
                    }
                });

                // Auto-reconnect after unexpected disconnect
                if (AutoReconnectEnabled && !ct.IsCancellationRequested)
                {
                    // Reached only when ct was not cancelled; DisconnectObsAsync cancels it first,
                    // so a user disconnect never schedules a reconnect.
                    DebugLog("[OBS] Connection lost — will attempt reconnect in 5s...");
                    // The retry runs on the thread pool after AppConfig.ObsReconnectDelay, and its
                    // failure is only logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(AppConfig.ObsReconnectDelay).ConfigureAwait(false);
                            // Shutdown during the wait skips the reconnect.
                            if (_isShuttingDown) return;
                            DebugLog("[OBS] Auto-reconnecting...");
                            await ConnectObsAsync().ConfigureAwait(false);
                        }
                        catch (Exception reex)
                        {
                            DebugLog("[OBS] Auto-reconnect failed: " + reex.Message);
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Handles obs-websocket frames: op 7 (request response) and op 5 (event); other opcodes fall
    /// through. A missing "op" or "d", a wrong value type or non-JSON input throws and is swallowed
    /// by the outer catch.
    /// </summary>
    private void ProcessObsMessage(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            int op = doc.RootElement.GetProperty("op").GetInt32();

            if (op == 7)
            {
                JsonElement d = doc.RootElement.GetProperty("d");
                string? rt = d.TryGetProperty("requestType", out JsonElement rtEl) ? rtEl.GetString() : null;
                DebugLog("[OBS] Response: " + rt);

                // First step of the refresh chain: storing the scene name and asking for that
                // scene's items.
                if (string.Equals(rt, "GetCurrentProgramScene", StringComparison.Ordinal))
                {
                    if (d.TryGetProperty("responseData", out JsonElement rd) &&
                        rd.TryGetProperty("currentProgramSceneName", out JsonElement sceneEl))
                    {
                        _obsCurrentSceneName = sceneEl.GetString();
                        _ = SendObsGetSourceListAsync();
                    }
                }
                else if (string.Equals(rt, "GetSceneItemList", StringComparison.Ordinal))
                {
                    // Items without a name or without a non-negative id are skipped. A name that
                    // appears twice is listed twice, but the map keeps the last id.
                    if (d.TryGetProperty("responseData", out JsonElement rd2) &&
                        rd2.TryGetProperty("sceneItems", out JsonElement items) &&
                        items.ValueKind == JsonValueKind.Array)
                    {
                        var sourceNames = new List<string>();
                        var sourceIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        foreach (JsonElement item in items.EnumerateArray())
                        {
                            string? name = item.TryGetProperty("sourceName", out JsonElement nameEl) ? nameEl.GetString() : null;
                            // A non-numeric sceneItemId makes GetInt32 throw, which drops the
                            // whole message.
                            int id = item.TryGetProperty("sceneItemId", out JsonElement idEl) ? idEl.GetInt32() : -1;
                            if (!string.IsNullOrWhiteSpace(name) && id >= 0)
                            {
                                sourceNames.Add(name);
                                sourceIds[name] = id;
                            }
                        }

                        // Invoke, not BeginInvoke, so the map and lists are fully replaced before
                        // the listen loop reads the next message.
                        _dispatcher.Invoke(() =>
                        {
                            // Held only while copying; activation tasks take the same lock to read
                            // ids.
                            lock (_obsSourceIdsLock)
                            {
                                _obsSourceItemIds.Clear();
                                foreach (var kvp in sourceIds)
                                    _obsSourceItemIds[kvp.Key] = kvp.Value;
                            }

                            ObsAvailableSources.Clear();
                            foreach (var name in sourceNames)
                                ObsAvailableSources.Add(name);

                            // Rebuild hide-manager list, unsubscribing old handlers first.
                            UnsubscribeIgnoreItems();
                            ObsSourceIgnoreList.Clear();
                            foreach (var name in sourceNames)
                            {
                                // The ignore state comes from _obsIgnoredSourceNames by name, so
                                // ticks survive reloads and scene switches.
                                var item = new ObsSourceIgnoreItem(name, _obsIgnoredSourceNames.Contains(name));
                                item.IsIgnoredChanged += OnObsIgnoreItemChanged;
                                ObsSourceIgnoreList.Add(item);
                            }
                            TurnOffActiveSourceCommand.RaiseCanExecuteChanged();
                            StatusMessage = $"Loaded {sourceNames.Count} OBS sources from scene '{_obsCurrentSceneName}'.";
                        });
                    }
                }
            }
            else if (op == 5)
            {
                JsonElement d = doc.RootElement.GetProperty("d");
                string? et = d.TryGetProperty("eventType", out JsonElement etEl) ? etEl.GetString() : null;
                DebugLog("[OBS] Event: " + et);

                // Started media are tracked under _manualSourceLock, so a cancelled activation can
                // tell whether the source is still playing.
                if (string.Equals(et, "MediaInputPlaybackStarted", StringComparison.Ordinal))
                {
                    if (d.TryGetProperty("eventData", out JsonElement ed) &&
                        ed.TryGetProperty("inputName", out JsonElement inputEl))
                    {
                        string? inputName = inputEl.GetString();
                        if (!string.IsNullOrWhiteSpace(inputName))
                        {
                            lock (_manualSourceLock) _obsPlayingMediaSources.Add(inputName);
                        }
                    }
                }
                else if (string.Equals(et, "MediaInputPlaybackEnded", StringComparison.Ordinal))
                {
                    if (d.TryGetProperty("eventData", out JsonElement ed) &&
                        ed.TryGetProperty("inputName", out JsonElement inputEl))
                    {
                        string? inputName = inputEl.GetString();
                        if (!string.IsNullOrWhiteSpace(inputName))
                        {
                            // On playback end the name is removed and waiters are signalled, then
                            // the source is hidden unless its duration task owns the hide.
                            lock (_manualSourceLock) _obsPlayingMediaSources.Remove(inputName);

                            SignalManualSourceCleared();

                            // Timer-duration sources are hidden by their duration task,
                            // not by the end of media playback.
                            bool isTimerSource;
                            // Only the membership test is done under the lock; the hide runs
                            // outside it.
                            lock (_obsTimerDurationSources) isTimerSource = _obsTimerDurationSources.Contains(inputName);
                            if (!isTimerSource)
                                _ = DeactivateObsSourceAsync(inputName);
                        }
                    }
                }
                else if (string.Equals(et, "CurrentProgramSceneChanged", StringComparison.Ordinal))
                {
                    if (d.TryGetProperty("eventData", out JsonElement ed) &&
                        ed.TryGetProperty("sceneName", out JsonElement sceneEl))
                    {
                        // On a scene switch the playing set is emptied and waiters are released.
                        // The new item list is requested, and the id map keeps the old scene's ids
                        // until that reply arrives.
                        _obsCurrentSceneName = sceneEl.GetString();
                        lock (_manualSourceLock) _obsPlayingMediaSources.Clear();
                        SignalManualSourceCleared();
                        // Release any task still waiting on a source of the old scene.
                        CompleteAllObsActivations();
                        _ = SendObsGetSourceListAsync();
                    }
                }
            }
        }
        catch { /* Ignore parse errors for non-JSON or unexpected messages */ }
    }

    /// <summary>
    /// Only sends the request; the reply comes back through the listen loop. It neither paces sends
    /// nor updates _lastObsSendTime, and it reports failures in the banner instead of a return
    /// value.
    /// </summary>
    private async Task SendObsGetCurrentSceneAsync()
    {
        var socket = _obsSocket;
        if (socket == null || socket.State != WebSocketState.Open) return;

        // Invariant culture keeps the id as plain ASCII digits.
        string requestId = Interlocked.Increment(ref _obsRequestId)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Serializes to {"op":6,"d":{"requestType":"GetCurrentProgramScene","requestId":"1"}},
        // because the anonymous property names are used as written.
        var payload = new { op = 6, d = new { requestType = "GetCurrentProgramScene", requestId } };
        string json = JsonSerializer.Serialize(payload);
        byte[] bytes = Encoding.UTF8.GetBytes(json);

        await _obsSendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The token is read at send time; once DisconnectObsAsync has nulled _obsCts, None is
            // used.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _obsCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _dispatcher.BeginInvoke(() => ShowError("Failed to request OBS current scene: " + ex.Message));
        }
        finally
        {
            _obsSendLock.Release();
        }
    }

    /// <summary>
    /// Same pattern as the scene request, but skipped until a scene name is known.
    /// </summary>
    private async Task SendObsGetSourceListAsync()
    {
        var socket = _obsSocket;
        if (socket == null || socket.State != WebSocketState.Open || string.IsNullOrEmpty(_obsCurrentSceneName)) return;

        string requestId = Interlocked.Increment(ref _obsRequestId)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // For a scene "Main" this becomes
        // {"op":6,"d":{"requestType":"GetSceneItemList","requestId":"2","requestData":{"sceneName":"Main"}}}.
        var payload = new
        {
            op = 6,
            d = new { requestType = "GetSceneItemList", requestId, requestData = new { sceneName = _obsCurrentSceneName! } }
        };
        string json = JsonSerializer.Serialize(payload);
        byte[] bytes = Encoding.UTF8.GetBytes(json);

        await _obsSendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _obsCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _dispatcher.BeginInvoke(() => ShowError("Failed to request OBS source list: " + ex.Message));
        }
        finally
        {
            _obsSendLock.Release();
        }
    }

    /// <summary>
    /// Keeps _obsIgnoredSourceNames in step with the tick boxes; it is attached to each item in the
    /// GetSceneItemList handler.
    /// </summary>
    private void OnObsIgnoreItemChanged(object? sender, bool isIgnored)
    {
        if (sender is ObsSourceIgnoreItem item)
        {
            if (isIgnored)
                _obsIgnoredSourceNames.Add(item.Name);
            else
                _obsIgnoredSourceNames.Remove(item.Name);
        }
    }

    /// <summary>
    /// Must run before the list is cleared, so discarded items can no longer write into the
    /// ignored-name set.
    /// </summary>
    private void UnsubscribeIgnoreItems()
    {
        foreach (var item in ObsSourceIgnoreList)
            item.IsIgnoredChanged -= OnObsIgnoreItemChanged;
    }

    /// <summary>
    /// Entry point of the chain: scene name, then item list, then id map and UI lists.
    /// </summary>
    private void RefreshObsSources()
    {
        _ = SendObsGetCurrentSceneAsync();
    }

    private void DisconnectObs() => _ = DisconnectObsAsync();

    /// <summary>
    /// Cancels first, so the listen loop and in-flight sends stop and the loop's finally does not
    /// reconnect. It then closes if open, disposes the socket, releases waiters, resets fields and
    /// clears the UI asynchronously. Every step's exceptions are swallowed.
    /// </summary>
    private async Task DisconnectObsAsync()
    {
        try { _obsCts?.Cancel(); } catch { }
        
        if (_obsSocket != null)
        {
            try
            {
                // Close socket first
                if (_obsSocket.State == WebSocketState.Open)
                    await _obsSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnect", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            try { _obsSocket.Dispose(); } catch { }
        }
        // Releases activation tasks before the socket field is nulled, since their hides can no
        // longer be sent.
        CompleteAllObsActivations();
        _obsSocket = null;
        // Disposed only after Cancel above, and the field is nulled so senders fall back to
        // CancellationToken.None.
        _obsCts?.Dispose();
        _obsCts = null;
        _obsCurrentSceneName = null;
        lock (_obsSourceIdsLock) _obsSourceItemIds.Clear();

        _dispatcher.BeginInvoke(() =>
        {
            ObsAvailableSources.Clear();
            UnsubscribeIgnoreItems();
            ObsSourceIgnoreList.Clear();
            StatusMessage = "Disconnected from OBS.";
            IsObsConnected = false;
            RefreshObsSourcesCommand.RaiseCanExecuteChanged();
            TurnOffActiveSourceCommand.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Reads the current socket and token fields at call time.
    /// </summary>
    private Task<string?> ReceiveObsMessageAsync()
    {
        return ReceiveObsMessageCoreAsync(_obsSocket, _obsCts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Joins frames into one text message, returning null for a null socket or a close frame. A
    /// partial message read before a close frame is discarded.
    /// </summary>
    private static async Task<string?> ReceiveObsMessageCoreAsync(ClientWebSocket? socket, CancellationToken ct)
    {
        if (socket == null) return null;

        byte[] buffer = new byte[8192];
        StringBuilder builder = new();
        // The Decoder keeps state across frames, so a UTF-8 sequence split between two 8192-byte
        // frames is decoded correctly. Passing EndOfMessage as flush empties it at the end.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Sized by GetMaxCharCount, so one full buffer plus any bytes carried over always fits.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;

            int charsDecoded = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
            builder.Append(chars, 0, charsDecoded);
        }
        while (!result.EndOfMessage);

        return builder.ToString();
    }

    /// <summary>
    /// The delay is clamped to at least 0 and the duration to 1–60 seconds: delay -3 becomes 0,
    /// duration 0 becomes 1, and 90 becomes 60.
    /// </summary>
    private async Task ActivateObsSourceAsync(
        string sourceName, int delaySeconds, int durationSeconds,
        CancellationToken preemptToken = default)
    {
        int initialDelay = Math.Max(0, delaySeconds);
        int activeDuration = Math.Clamp(durationSeconds, 1, 60);

        try
        {
            if (initialDelay > 0)
            {
                StatusMessage = $"OBS delay {initialDelay}s for '{sourceName}'...";
                await Task.Delay(initialDelay * 1000).ConfigureAwait(false);
            }

            // This only sends the request; the scene name read next is whatever is stored when the
            // send completes.
            await SendObsGetCurrentSceneAsync().ConfigureAwait(false);
            string? sceneName = _obsCurrentSceneName;
            if (string.IsNullOrEmpty(sceneName))
            {
                DebugLog($"[OBS] Failed to get current scene for source '{sourceName}'");
                return;
            }

            int sceneItemId;
            lock (_obsSourceIdsLock)
            {
                // The source must appear in the latest item list; otherwise it is never shown and
                // nothing is marked active.
                if (!_obsSourceItemIds.TryGetValue(sourceName, out sceneItemId))
                {
                    DebugLog($"[OBS] Source '{sourceName}' not found in scene '{sceneName}'");
                    return;
                }
            }

            // False means the socket was not open, so the source is neither shown nor marked.
            if (!await SendObsRequestAsync("SetSceneItemEnabled", new { sceneName, sceneItemId, sceneItemEnabled = true }).ConfigureAwait(false))
                return;
            // Marked active, so the hide below (and a turn-off of the active sources) takes it down again.
            BeginObsActivation(sourceName);

            // ── Timer runs to the configured duration, unless a rage shock
            //    pack preempts it; then the source stays on.
            bool preempted = false;
            try
            {
                // Seconds are converted to milliseconds, so 5 waits 5000 ms, unless preemptToken
                // is cancelled first.
                await Task.Delay(activeDuration * 1000, preemptToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (preemptToken.IsCancellationRequested)
            {
                // The exception filter counts only cancellation of preemptToken as a preemption;
                // other cancellations go to the outer handlers.
                preempted = true;
                DebugLog($"[OBS] '{sourceName}' duration timer canceled by rage shock pack — leaving it on");
            }

            if (preempted)
                return;

            // The normal path: hiding also completes the activation's waiter.
            await DeactivateObsSourceAsync(sourceName).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // A TaskCanceledException escaping the steps above lands here. The source is left as
            // it is; only its active mark is dropped.
            DebugLog($"[OBS] Activation task canceled for '{sourceName}' — source stays as-is");
            // Check if the source is playing media — it is hidden on MediaInputPlaybackEnded
            bool isMedia;
            lock (_manualSourceLock) isMedia = _obsPlayingMediaSources.Contains(sourceName);
            if (isMedia)
            {
                DebugLog($"[OBS] '{sourceName}' is playing media, leaving visible");
            }
            else
            {
                DebugLog($"[OBS] '{sourceName}' timer source preempted, leaving visible");
            }

            // The completion taken out is discarded, not completed, and SignalManualSourceCleared
            // is called after it.
            EndObsActivation(sourceName, out _);
            SignalManualSourceCleared();
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the source's active mark is dropped the same way.
            DebugLog($"[OBS] Error in duration task for '{sourceName}': {ex.Message}");
            EndObsActivation(sourceName, out _);
            SignalManualSourceCleared();
        }
    }

    /// <summary>
    /// Acts only for a source that is marked active or holds a completion. A second hide of the
    /// same source, for example timer end plus playback end, finds nothing and returns without
    /// sending.
    /// </summary>
    private async Task DeactivateObsSourceAsync(string sourceName)
    {
        // Release a waiter whenever the hide is finished one way or another:
        // a failed hide is still a finished hide.
        TaskCompletionSource<bool>? activationCompletion;
        bool wasActive = EndObsActivation(sourceName, out activationCompletion);
        if (!wasActive && activationCompletion == null)
            return;

        // Read before the try, so early returns inside it still pass through the finally that
        // releases the waiter.
        string? sceneName = _obsCurrentSceneName;
        try
        {
            if (string.IsNullOrEmpty(sceneName)) return;

            int sceneItemId;
            lock (_obsSourceIdsLock)
            {
                // A source missing from the current id map cannot be addressed, so the hide ends
                // here and its waiter is still released.
                if (!_obsSourceItemIds.TryGetValue(sourceName, out sceneItemId)) return;
            }

            if (!await SendObsRequestAsync("SetSceneItemEnabled",
                    new { sceneName, sceneItemId, sceneItemEnabled = false }).ConfigureAwait(false))
            {
                // The request fails when the link is down, which would leave
                // the source visible. Wait and retry once with a fresh scene.
                await Task.Delay(1000).ConfigureAwait(false);
                // Scene name and id are read again, because a reconnect during that second may
                // have refreshed both.
                sceneName = _obsCurrentSceneName;
                if (string.IsNullOrEmpty(sceneName))
                {
                    DebugLog($"[OBS] Deactivate retry failed for '{sourceName}': no scene after reconnect");
                    return;
                }

                lock (_obsSourceIdsLock)
                {
                    if (!_obsSourceItemIds.TryGetValue(sourceName, out sceneItemId))
                    {
                        DebugLog($"[OBS] Deactivate retry failed for '{sourceName}': source not found after reconnect");
                        return;
                    }
                }

                // The second failure is final; the source stays visible and only the waiter is
                // released.
                if (!await SendObsRequestAsync("SetSceneItemEnabled",
                        new { sceneName, sceneItemId, sceneItemEnabled = false }).ConfigureAwait(false))
                {
                    DebugLog($"[OBS] Deactivate retry failed for '{sourceName}': socket still not available");
                    return;
                }
            }

            // Posted to the dispatcher because this continuation runs off the UI thread.
            _dispatcher.BeginInvoke(() => StatusMessage = $"OBS source hidden: {sourceName}");
        }
        finally
        {
            // Runs on every return path, including the early ones above.
            activationCompletion?.TrySetResult(true);
            SignalManualSourceCleared();
        }
    }

    /// <summary>
    /// Returns null when the source is already active, so a second activation does not replace the
    /// first one's completion. RunContinuationsAsynchronously keeps awaiters from running inline
    /// inside TrySetResult callers.
    /// </summary>
    private TaskCompletionSource<bool>? BeginObsActivation(string sourceName)
    {
        lock (_obsActivationLock)
        {
            if (!_obsActiveSources.Add(sourceName))
                return null;

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _obsActivationCompletions[sourceName] = completion;
            return completion;
        }
    }

    /// <summary>
    /// Removes the active mark and hands the completion to the caller, who decides whether to
    /// complete it; the return value tells whether the source was marked.
    /// </summary>
    private bool EndObsActivation(string sourceName, out TaskCompletionSource<bool>? completion)
    {
        lock (_obsActivationLock)
        {
            bool wasActive = _obsActiveSources.Remove(sourceName);
            if (_obsActivationCompletions.TryGetValue(sourceName, out completion))
                _obsActivationCompletions.Remove(sourceName);
            return wasActive;
        }
    }

    // Releases every activation task still waiting on its hide.
    private void CompleteAllObsActivations()
    {
        // The list is taken under the lock and completed after the lock is released, so no
        // TrySetResult runs while _obsActivationLock is held.
        List<TaskCompletionSource<bool>> waiters;
        lock (_obsActivationLock)
        {
            _obsActiveSources.Clear();
            waiters = _obsActivationCompletions.Values.ToList();
            _obsActivationCompletions.Clear();
        }
        foreach (TaskCompletionSource<bool> c in waiters)
            c.TrySetResult(true);
        SignalManualSourceCleared();
    }

    /// <summary>
    /// Returns false without sending when the socket is not open, and true after a send. An
    /// exception from SendAsync propagates to the caller; only the lock is released.
    /// </summary>
    private async Task<bool> SendObsRequestAsync(string requestType, object? requestData = null)
    {
        var socket = _obsSocket;
        if (socket == null || socket.State != WebSocketState.Open)
        {
            DebugLog($"[OBS] SendObsRequestAsync failed for '{requestType}': socket not open (state={socket?.State})");
            return false;
        }

        string requestId = Interlocked.Increment(ref _obsRequestId)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        string json;
        // With no data, the requestData key is left out entirely instead of being sent as null.
        if (requestData != null)
        {
            var payload = new { op = 6, d = new { requestType, requestId, requestData } };
            json = JsonSerializer.Serialize(payload);
        }
        else
        {
            var payload = new { op = 6, d = new { requestType, requestId } };
            json = JsonSerializer.Serialize(payload);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(json);

        await _obsSendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Measured inside the lock, so queued senders are spaced one after another: with an
            // interval of 100 ms and a last send 30 ms ago, it waits 70 ms.
            TimeSpan elapsed = DateTime.UtcNow - _lastObsSendTime;
            if (elapsed < AppConfig.ObsMinSendInterval)
                await Task.Delay(AppConfig.ObsMinSendInterval - elapsed).ConfigureAwait(false);

            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _obsCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            // Updated only after a successful send, so a failed send does not delay the next one.
            _lastObsSendTime = DateTime.UtcNow;
            return true;
        }
        finally
        {
            _obsSendLock.Release();
        }
    }
}
