/*
 * Connects the view model to the PiShock account API and backs the diagnostics, manual test and
 * gift-mapping commands. Validation and refresh both call FetchShockersForCredentialsAsync, which
 * tries the modern header-authenticated endpoint and then a legacy two-step lookup (user ID, then
 * devices), returning a list, a source label and an error text. A non-empty list is merged into
 * the shared PiShockShockers collection by SyncShockersFromApi on the UI dispatcher. Only after
 * that is the WebSocket broker connected and subscribed to the shockers' hubs. Network work
 * resumes off the UI thread, so the async paths write bound properties only inside
 * _dispatcher.Invoke, while the remaining commands run directly on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // Hands chat, gift and status events on to whoever listens.
        private readonly AppEventBus _eventBus;

        // --- Helpers ---
        private bool TryGetPiShockCredentials(out string apiKey, out string username)
        {
            // Both values pass through the Normalize helpers before the blank check, so the check
            // and the out parameters both use the normalized forms rather than the raw bound text.
            apiKey = NormalizePiShockApiKey(PiShockApiKey);
            username = NormalizePiShockUsername(PiShockUsername);
            // True only when both values are non-blank; a key without a username, or a username
            // without a key, fails.
            return !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(username);
        }

        /// <summary>
        /// Resets validation state for one account's shockers, account 0 by default. Entries with
        /// ShockerId 0 or below are left untouched, because that value marks a slot not yet filled
        /// from the API.
        /// </summary>
        private void MarkShockersAsPendingValidation(int account = 0)
        {
            foreach (PiShockDeviceEntry shocker in PiShockShockers.Where(s => s.ShockerId > 0 && s.Account == account))
            {
                shocker.IsValidated = false;
                shocker.ValidationStatus = "Needs validation";
            }
        }

        /// <summary>
        /// Synchronous entry point for the validate command. It starts the second-account
        /// validation when those credentials are present, then the first account's, and does not
        /// wait for either.
        /// </summary>
        private void ValidatePiShockKey()
        {
            bool validatedAdditional = TryGetPiShock2Credentials(out _, out _);
            if (validatedAdditional)
            {
                ValidatePiShock2Async();
            }

            // The "fill in" prompt appears only when neither account has credentials, so a second
            // account's validation status isn't overwritten by a complaint about the first.
            if (!TryGetPiShockCredentials(out _, out _))
            {
                IsPiShockApiValidated = false;
                if (!validatedAdditional)
                    StatusMessage = "Fill in API key and username first.";
                return;
            }

            StatusMessage = "Validating PiShock connection...";
            // The task is discarded because ValidatePiShockKeyAsync catches its own exceptions and
            // reports every outcome through StatusMessage.
            _ = ValidatePiShockKeyAsync();
        }

        private async Task ValidatePiShockKeyAsync()
        {
            // Credentials are read again here because the method can run on its own; every UI
            // update in this method goes through the dispatcher.
            if (!TryGetPiShockCredentials(out var apiKey, out var username))
            {
                _dispatcher.Invoke(() =>
                {
                    IsPiShockApiValidated = false;
                    PiShockValidationMessage = "Fill in API key and username first.";
                    StatusMessage = PiShockValidationMessage;
                });
                return;
            }

            DebugLog("[PiShock] Validating credentials via api.pishock.com/Shockers...");

            try
            {
                // ConfigureAwait(false) lets the rest of the method continue on a pool thread,
                // which is why each property write below is wrapped in _dispatcher.Invoke.
                var (shockers, source, error) = await FetchShockersForCredentialsAsync(apiKey, username).ConfigureAwait(false);
                // A null list means both endpoints failed; error then holds the modern endpoint's
                // message, which is written for the user.
                if (shockers == null)
                {
                    _dispatcher.Invoke(() =>
                    {
                        IsPiShockApiValidated = false;
                        PiShockValidationMessage = error;
                        StatusMessage = PiShockValidationMessage;
                    });
                    return;
                }

                // An empty list shows the key was accepted, but it still counts as not validated
                // because there is nothing to control.
                if (shockers.Count == 0)
                {
                    _dispatcher.Invoke(() =>
                    {
                        IsPiShockApiValidated = false;
                        PiShockValidationMessage = $"Your API key works ({source}), but no shockers are on this account. Claim or share a device at pishock.com, then validate again.";
                        StatusMessage = PiShockValidationMessage;
                    });
                    return;
                }

                // Returns one count per API shocker applied, not per new entry: a response with 3
                // shockers gives 3 even if only one of them was new to the list.
                int validCount = SyncShockersFromApi(shockers);

                _dispatcher.Invoke(() =>
                {
                    IsPiShockApiValidated = true;
                    PiShockValidationMessage = $"Connected ({source}) — {validCount} shocker(s) loaded from account.";
                    StatusMessage = PiShockValidationMessage;
                    DebugLog("[PiShock] Validation complete: " + PiShockValidationMessage);
                });

                // The broker connects only after a successful load, using the shockers for their
                // hub IDs. Its failures are caught inside ConnectPiShockWebSocketAsync, so
                // validation stays marked as successful.
                await ConnectPiShockWebSocketAsync(shockers, username, apiKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DebugLog("[PiShock] Validation error: " + ex.Message);
                _dispatcher.Invoke(() =>
                {
                    IsPiShockApiValidated = false;
                    PiShockValidationMessage = "Error: " + ex.Message;
                    StatusMessage = PiShockValidationMessage;
                });
            }
        }

        /// <summary>
        /// Same credential gate as ValidatePiShockKey, but for the refresh command and with no
        /// second-account branch.
        /// </summary>
        private void FetchShockers()
        {
            if (!TryGetPiShockCredentials(out _, out _))
            {
                StatusMessage = "Fill in API key and username first.";
                return;
            }

            StatusMessage = "Fetching shockers from PiShock...";
            _ = FetchShockersAsync();
        }

        private async Task FetchShockersAsync()
        {
            if (!TryGetPiShockCredentials(out var apiKey, out var username))
            {
                _dispatcher.Invoke(() => StatusMessage = "Fill in API key and username first.");
                return;
            }

            try
            {
                var (shockers, source, error) = await FetchShockersForCredentialsAsync(apiKey, username).ConfigureAwait(false);

                if (shockers == null)
                {
                    // Unlike validation, a failed or empty fetch leaves IsPiShockApiValidated as
                    // it was.
                    _dispatcher.Invoke(() => StatusMessage = error);
                    return;
                }

                if (shockers.Count == 0)
                {
                    _dispatcher.Invoke(() => StatusMessage = $"Your API key works, but no shockers are on this account. Claim or share a device at pishock.com, then refresh ({source}).");
                    return;
                }

                int loadedCount = SyncShockersFromApi(shockers);

                _dispatcher.Invoke(() =>
                {
                    StatusMessage = $"Loaded {loadedCount} shocker(s) from PiShock ({source}).";
                    // A successful fetch also counts as validation, so the flag is set here as
                    // well.
                    IsPiShockApiValidated = true;
                });

                await ConnectPiShockWebSocketAsync(shockers, username, apiKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DebugLog("[PiShock] Fetch shockers error: " + ex.Message);
                _dispatcher.Invoke(() => StatusMessage = "Error fetching shockers: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns (list, source, error). On success, source names the host that answered and error
        /// is empty. When both attempts fail, the list is null, source is "none" and error is the
        /// modern attempt's message, because the legacy errors are raw status text or exception
        /// messages.
        /// </summary>
        private async Task<(List<PiShockApiShocker>? shockers, string source, string error)> FetchShockersForCredentialsAsync(string apiKey, string username)
        {
            var modern = await TryFetchShockersModernAsync(apiKey, username).ConfigureAwait(false);
            if (modern.shockers != null)
                return (modern.shockers, "api.pishock.com", string.Empty);

            // The legacy path is tried after any modern failure, including 401/404 rejections,
            // non-JSON bodies and network errors.
            DebugLog("[PiShock] Modern API fetch failed, trying legacy endpoint: " + modern.error);

            var legacy = await TryFetchShockersLegacyAsync(apiKey, username).ConfigureAwait(false);
            if (legacy.shockers != null)
                return (legacy.shockers, "ps.pishock.com", string.Empty);

            // The legacy error only reaches the debug log and is never shown to the user.
            if (!string.IsNullOrWhiteSpace(legacy.error))
                DebugLog("[PiShock] Legacy fallback also failed: " + legacy.error);

            return (null, "none", modern.error);
        }

        // Returns shockers plus an optional, user-facing error message for when none could be loaded.
        private async Task<(List<PiShockApiShocker>? shockers, string error)> TryFetchShockersModernAsync(string apiKey, string username)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.pishock.com/Shockers");
                // The modern endpoint takes the credentials as request headers, unlike the legacy
                // calls, which put them in the query string.
                request.Headers.Add("X-PiShock-Api-Key", apiKey);
                request.Headers.Add("X-PiShock-Username", username);

                var response = await s_httpClient.SendAsync(request).ConfigureAwait(false);
                // The body is read before the status check so the log line carries the server's
                // text for failed requests too.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                DebugLog($"[PiShock] Modern shockers response: {response.StatusCode} — {body}");

                if (!response.IsSuccessStatusCode)
                {
                    // Known status codes map to advice shown in the UI. Any other code reports its
                    // number and name, for example 500 gives "PiShock returned 500
                    // (InternalServerError).".
                    string reason = (int)response.StatusCode switch
                    {
                        401 => "PiShock rejected your API key. Regenerate it at pishock.com → Account → API Key, then paste it in again.",
                        404 => "PiShock didn't recognise your API key. Check it's the API Key (a long xxxxxxxx-xxxx-xxxx-… code) and NOT a Share Code, and that a shocker is claimed on the account.",
                        403 => "PiShock denied access for this API key (403).",
                        _ => $"PiShock returned {(int)response.StatusCode} ({response.StatusCode}).",
                    };
                    return (null, reason);
                }

                // Case-insensitive matching lets the JSON field names differ in case from
                // PiShockApiShocker's properties. A literal null body yields null, and malformed
                // JSON throws into the catch below.
                var shockers = System.Text.Json.JsonSerializer.Deserialize<List<PiShockApiShocker>>(body,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (shockers == null)
                    return (null, "Modern API returned an empty/invalid JSON payload.");

                return (shockers, string.Empty);
            }
            catch (Exception ex)
            {
                DebugLog("[PiShock] Modern endpoint unreachable: " + ex.Message);
                // Any exception from sending, reading or parsing returns the same connection
                // advice; the exception text goes only to the debug log.
                return (null, "Couldn't reach PiShock (api.pishock.com). Check your internet connection, VPN or firewall, then try again.");
            }
        }

        private async Task<(List<PiShockApiShocker>? shockers, string error)> TryFetchShockersLegacyAsync(string apiKey, string username)
        {
            try
            {
                // The legacy lookup takes two calls: first the account's user ID, then the device
                // list for that ID. The helper returns 0 for any failure.
                int userId = await FetchPiShockUserIdLegacyAsync(apiKey, username).ConfigureAwait(false);
                if (userId <= 0)
                    return (null, "Could not resolve legacy UserID.");

                // The key travels as a query parameter here, so it is escaped so that characters
                // such as '+' or '&' survive.
                string legacyUrl = $"https://ps.pishock.com/PiShock/GetUserDevices?UserId={userId}&Token={Uri.EscapeDataString(apiKey)}&api=true";
                using var request = new HttpRequestMessage(HttpMethod.Get, legacyUrl);

                var response = await s_httpClient.SendAsync(request).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                DebugLog($"[PiShock] Legacy devices response: {response.StatusCode} — {body}");

                if (!response.IsSuccessStatusCode)
                    return (null, $"({(int)response.StatusCode}) {response.StatusCode}: {body}");

                // Accepts either a bare array or an object with a devices array; null covers JSON
                // that can't be parsed as well as other shapes.
                var devices = DeserializeLegacyDevices(body);
                if (devices == null)
                    return (null, "Legacy endpoint returned an empty/invalid JSON payload.");

                // Keyed by ShockerId, so a shocker listed under more than one device is kept only
                // once, with the last device seen supplying its HubId.
                var loadedShockers = new Dictionary<int, PiShockApiShocker>();
                foreach (var device in devices)
                {
                    if (device.Shockers == null || device.Shockers.Count == 0)
                        continue;

                    foreach (var legacyShocker in device.Shockers)
                    {
                        // Non-positive IDs are skipped because an ID of 0 or below marks an empty
                        // slot in SyncShockersFromApi.
                        if (legacyShocker.ShockerId <= 0)
                            continue;

                        // From the legacy data only the shocker ID, its name and the device's
                        // ClientId are used. Capabilities get fixed values: all actions allowed,
                        // intensity up to 100, and 15000 in MaxDuration, which later lands in
                        // MaxDurationMs. A blank name becomes a placeholder such as "Shocker #42".
                        loadedShockers[legacyShocker.ShockerId] = new PiShockApiShocker
                        {
                            HubId = device.ClientId,
                            ShockerId = legacyShocker.ShockerId,
                            Name = string.IsNullOrWhiteSpace(legacyShocker.Name)
                                ? $"Shocker #{legacyShocker.ShockerId}"
                                : legacyShocker.Name,
                            IsV3 = true,
                            CanBeep = true,
                            CanVibrate = true,
                            CanShock = true,
                            CanPause = true,
                            MaxDuration = 15000,
                            MaxIntensity = 100,
                        };
                    }
                }

                // The list order follows the dictionary's enumeration, not any order given by the
                // server.
                return (loadedShockers.Values.ToList(), string.Empty);
            }
            catch (Exception ex)
            {
                // The exception message becomes the legacy error, which the caller only logs.
                return (null, ex.Message);
            }
        }

        // Legacy endpoint returns a JSON array, or that array wrapped inside { "devices": [...] }.
        private static List<LegacyPiShockDevice>? DeserializeLegacyDevices(string body)
        {
            try
            {
                // The body is parsed once to inspect its root kind; unparsable text throws and the
                // catch returns null. In the array case the raw body is deserialized a second time
                // into the typed list.
                using var json = System.Text.Json.JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    return System.Text.Json.JsonSerializer.Deserialize<List<LegacyPiShockDevice>>(body,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }

                if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // The property name is compared ignoring case, so "Devices" also matches. The
                    // first match decides the result, and a non-array value there returns null
                    // instead of searching further.
                    foreach (var property in json.RootElement.EnumerateObject())
                    {
                        if (!string.Equals(property.Name, "devices", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                            return null;

                        return System.Text.Json.JsonSerializer.Deserialize<List<LegacyPiShockDevice>>(property.Value.GetRawText(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                }
            }
            catch
            {
                return null;
            }

            // Reached for any other root kind, such as a string or number, or for an object with
            // no devices property.
            return null;
        }

        /// <summary>
        /// Resolves the account's numeric ID from the legacy auth endpoint. Every failure (HTTP
        /// error, blank body, bad JSON, missing or non-integer UserID) ends in 0, so callers test
        /// for a positive value.
        /// </summary>
        private async Task<int> FetchPiShockUserIdLegacyAsync(string apiKey, string username)
        {
            try
            {
                const string endpoint = "https://auth.pishock.com/Auth/GetUserIfAPIKeyValid";
                string url = endpoint
                    + "?apikey=" + Uri.EscapeDataString(apiKey)
                    + "&username=" + Uri.EscapeDataString(username);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                var response = await s_httpClient.SendAsync(request).ConfigureAwait(false);

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                DebugLog($"[PiShock] Legacy auth response: {response.StatusCode} — {body}");

                if (!response.IsSuccessStatusCode)
                    return 0;

                if (string.IsNullOrWhiteSpace(body))
                {
                    DebugLog("[PiShock] Legacy auth: credentials not recognised (empty response = no matching user).");
                    return 0;
                }

                using var json = System.Text.Json.JsonDocument.Parse(body);
                // UserID is matched ignoring case and may be a JSON number or a numeric string, so
                // a property named userid holding "123" yields 123.
                if (TryGetJsonInt32CaseInsensitive(json.RootElement, "UserID", out int userId))
                    return userId;
            }
            catch (Exception ex)
            {
                DebugLog("[PiShock] Legacy auth failed: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns false for a non-object root or a missing property. Only the first property whose
        /// name matches ignoring case is examined, even if its value isn't an integer.
        /// </summary>
        private static bool TryGetJsonInt32CaseInsensitive(System.Text.Json.JsonElement root, string propertyName, out int value)
        {
            value = 0;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return false;

            foreach (var property in root.EnumerateObject())
            {
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                return TryGetJsonInt32(property.Value, out value);
            }

            return false;
        }

        private static bool TryGetJsonInt32(System.Text.Json.JsonElement element, out int value)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Number:
                    // TryGetInt32 fails on fractions and on values outside Int32, such as 12.5 or
                    // 3000000000.
                    return element.TryGetInt32(out value);
                case System.Text.Json.JsonValueKind.String:
                    // Numeric strings are parsed with the invariant culture and integer style,
                    // which allows surrounding whitespace and a leading sign, so " -42 " gives
                    // -42. Any other kind, such as null or boolean, returns false with value 0.
                    return int.TryParse(element.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
                default:
                    value = 0;
                    return false;
            }
        }

        /// <summary>
        /// Copies identity and capability fields from the API record onto a list entry and marks it
        /// validated. The entry's Account is never changed here.
        /// </summary>
        private static void ApplyApiShockerToEntry(PiShockDeviceEntry entry, PiShockApiShocker apiShocker)
        {
            entry.ShockerId = apiShocker.ShockerId;
            entry.HubId = apiShocker.HubId;
            // A non-null API name always wins. With no API name, an existing non-blank label is
            // kept; otherwise a placeholder such as "Shocker #7" is used.
            entry.Label = apiShocker.Name ?? (string.IsNullOrWhiteSpace(entry.Label) ? $"Shocker #{apiShocker.ShockerId}" : entry.Label);
            entry.CanShock = apiShocker.CanShock;
            entry.CanVibrate = apiShocker.CanVibrate;
            entry.CanBeep = apiShocker.CanBeep;
            entry.MaxIntensity = apiShocker.MaxIntensity;
            entry.MaxDurationMs = apiShocker.MaxDuration;
            entry.IsValidated = true;
            entry.ValidationStatus = "Validated";
        }

        // A new shocker goes in after the last one of its own account, so each account's shockers stay together.
        private void InsertShockerInAccountGroup(PiShockDeviceEntry entry)
        {
            // Scans the whole list for the last index with the same Account. With accounts 0, 0, 1
            // and a new account-0 entry, last is 1 and the entry goes in at index 2, ahead of the
            // account-1 entry. With no match, it is appended.
            int last = -1;
            for (int i = 0; i < PiShockShockers.Count; i++)
            {
                if (PiShockShockers[i].Account == entry.Account) last = i;
            }

            if (last < 0) PiShockShockers.Add(entry);
            else PiShockShockers.Insert(last + 1, entry);
        }

        /// <summary>
        /// Runs entirely through the UI dispatcher because it changes the bound PiShockShockers
        /// collection. The dispatcher returns the count to the calling thread.
        /// </summary>
        private int SyncShockersFromApi(List<PiShockApiShocker> shockerList, int account = 0)
            => _dispatcher.Invoke(() =>
            {
                int validCount = 0;
                bool addedNew = false;
                // Every entry of this account starts out unvalidated, and matched entries are
                // marked valid again below. Shockers missing from the response stay in the list
                // but are no longer validated.
                foreach (PiShockDeviceEntry? existing in PiShockShockers.Where(s => s.Account == account))
                    existing.IsValidated = false;

                foreach (PiShockApiShocker shocker in shockerList)
                {
                    // Lookup order: an existing entry of this account with the same ShockerId,
                    // then an unfilled slot (ShockerId 0 or below), then a new entry. Once any
                    // shocker has filled a slot or been added, later unmatched shockers skip the
                    // slot search. With IDs 5 and 6 and one blank slot, 5 fills the slot and 6
                    // gets a new entry.
                    PiShockDeviceEntry? target = PiShockShockers.FirstOrDefault(s => s.Account == account && s.ShockerId > 0 && s.ShockerId == shocker.ShockerId)
                        ?? (addedNew ? null : PiShockShockers.FirstOrDefault(s => s.Account == account && s.ShockerId <= 0));
                    if (target == null)
                    {
                        target = new PiShockDeviceEntry { Account = account };
                        InsertShockerInAccountGroup(target);
                        addedNew = true;
                    }
                    else if (target.ShockerId <= 0)
                    {
                        addedNew = true; // an unknown slot was just filled by this new shocker
                    }
                    ApplyApiShockerToEntry(target, shocker);
                    validCount++;
                }

                // Runs once after all entries are updated, still on the UI thread.
                RefreshShockerTargetOptions();
                return validCount;
            });

        /// <summary>
        /// Uses the given broker, or _piShockWs when none is passed. The tag only tells the default
        /// broker's log lines apart from those of another broker.
        /// </summary>
        private async Task ConnectPiShockWebSocketAsync(List<PiShockApiShocker> shockers, string username, string apiKey, PiShockWebSocketService? broker = null)
        {
            broker ??= _piShockWs;
            string tag = ReferenceEquals(broker, _piShockWs) ? "[PiShock-WS]" : "[PiShock-WS 2]";
            try
            {
                // Resolve account UserId for WS
                int userId = await FetchPiShockUserIdAsync(apiKey, username).ConfigureAwait(false);

                // userId is 0 when both the modern and the legacy lookups failed, and it is passed
                // on unchanged.
                await broker.ConnectAsync(username, apiKey, userId).ConfigureAwait(false);
                // Shockers on the same hub share one subscription, so three shockers on two hubs
                // give two IDs. With no shockers, nothing is subscribed.
                var hubIds = shockers.Select(s => s.HubId).Distinct().ToList();
                if (hubIds.Count > 0)
                {
                    await broker.SubscribeToHubsAsync(hubIds).ConfigureAwait(false);
                    DebugLog($"{tag} Subscribed to {hubIds.Count} hub(s)");
                }
            }
            catch (Exception ex)
            {
                // Any connect or subscribe failure is logged and swallowed, so callers never see
                // it.
                DebugLog($"{tag} Failed to connect broker (will use HTTP fallback): " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the modern account endpoint first. A non-success status, a parse error or a
        /// missing UserId falls through to the legacy lookup, and 0 means both failed.
        /// </summary>
        private async Task<int> FetchPiShockUserIdAsync(string apiKey, string username)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.pishock.com/Account");
                request.Headers.Add("X-PiShock-Api-Key", apiKey);
                request.Headers.Add("X-PiShock-Username", username);

                var response = await s_httpClient.SendAsync(request).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                DebugLog($"[PiShock] Account response: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    using var json = System.Text.Json.JsonDocument.Parse(body);
                    if (TryGetJsonInt32CaseInsensitive(json.RootElement, "UserId", out int userId))
                    {
                        DebugLog($"[PiShock] UserId: {userId}");
                        return userId;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog("[PiShock] Failed to fetch userId: " + ex.Message);
            }

            int legacyUserId = await FetchPiShockUserIdLegacyAsync(apiKey, username).ConfigureAwait(false);
            if (legacyUserId > 0)
            {
                DebugLog($"[PiShock] Legacy UserID fallback: {legacyUserId}");
                return legacyUserId;
            }

            return 0;
        }

        private void CopyApiKey()
        {
            // With no key there is nothing to copy, so nothing is copied and the status is not
            // changed.
            if (string.IsNullOrWhiteSpace(PiShockApiKey)) return;

            Clipboard.SetText(PiShockApiKey);
            StatusMessage = "Copied (10s clipboard).";

            // After 10 seconds the clipboard is cleared only if it still holds the current key, so
            // anything the user copied in the meantime stays. The clipboard is touched through the
            // dispatcher because the delay resumes off the UI thread.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                await _dispatcher.InvokeAsync(() =>
                {
                    if (Clipboard.ContainsText() && Clipboard.GetText() == PiShockApiKey)
                        Clipboard.Clear();
                });
            });
        }

        private void OpenLogsFolder()
        {
            string logsFolder = GetLogsFolder();
            // CreateDirectory does nothing when the folder exists, so Explorer always opens an
            // existing path.
            Directory.CreateDirectory(logsFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", logsFolder)
            {
                UseShellExecute = true
            });
        }

        private void CopySystemInfo()
        {
            // Version is null when the assembly declares none and is then shown as "unknown".
            string version = s_assembly.GetName().Version?.ToString() ?? "unknown";
            string info = new System.Text.StringBuilder()
                .AppendLine($"App Version: {version}")
                .AppendLine($"OS: {Environment.OSVersion}")
                .AppendLine($".NET: {Environment.Version}")
                .AppendLine($"Machine: {Environment.MachineName}")
                .AppendLine($"Runtime: {(Environment.Is64BitProcess ? "x64" : "x86")}")
                .ToString();

            Clipboard.SetText(info);
            DiagnosticsStatus = "System info copied.";
        }

        private void ExportLogs()
        {
            try
            {
                string source = GetLogsFolder();
                Directory.CreateDirectory(source);

                // Copy current sidecar.log into the folder before zipping
                string appDataLog = Path.Combine(GetAppDataFolder(), "sidecar.log");
                if (File.Exists(appDataLog))
                {
                    // The archive is built only from the logs folder, so the log is copied in
                    // first. Overwrite replaces a copy left by an earlier export.
                    File.Copy(appDataLog, Path.Combine(source, "sidecar.log"), overwrite: true);
                }

                // Saved to the desktop with a local-time stamp, to the second, in the file name.
                string exportPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    $"FenroDex-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

                // ZipFile.CreateFromDirectory throws if the target exists, so a second export
                // within the same second first deletes the earlier archive.
                if (File.Exists(exportPath)) File.Delete(exportPath);
                // With includeBaseDirectory false, the folder's files sit at the archive root.
                System.IO.Compression.ZipFile.CreateFromDirectory(source, exportPath,
                    System.IO.Compression.CompressionLevel.Fastest, includeBaseDirectory: false);

                DiagnosticsStatus = "Logs exported: " + exportPath;
            }
            catch (Exception ex)
            {
                // Any IO or zip failure is shown to the user as an error dialog.
                ShowError("Export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Backing fields for the manual test controls: 10% and 1.0 s by default. A null oscillate
        /// action is treated as Vibrate when the test runs.
        /// </summary>
        private int _testIntensity = 10;
        private double _testDurationSeconds = 1.0;
        private string? _testOscillateActionType;

        /// <summary>The manual test buttons' intensity (percent), held to the global cap when sent.</summary>
        public int TestIntensity
        {
            get => _testIntensity;
            set => SetField(ref _testIntensity, value);
        }

        /// <summary>The manual test buttons' duration in seconds, held to the global cap when sent.</summary>
        public double TestDurationSeconds
        {
            get => _testDurationSeconds;
            set => SetField(ref _testDurationSeconds, value);
        }

        /// <summary>The action the oscillate test sweeps; none chosen means vibrate.</summary>
        public string? TestOscillateActionType
        {
            get => _testOscillateActionType;
            set => SetField(ref _testOscillateActionType, value);
        }

        // Manual test button only — directly picks which PiShock action to fire.
        private void RunPiShockTest(string actionType)
        {
            // The disable switch is checked before anything is sent, published or recorded.
            if (DisablePiShockTriggers)
            {
                StatusMessage = "PiShock triggers are disabled.";
                return;
            }

            // Only an upper bound is applied. With a cap of 50 and a test value of 80, 50 is sent,
            // while values under the cap pass unchanged.
            int clampedIntensity = Math.Min(MaxIntensityAllowed, TestIntensity);
            double clampedDuration = Math.Min(MaxDurationAllowedSeconds, TestDurationSeconds);

            // The status is set first and then published, so the UI and the event-bus listeners
            // see the same text.
            StatusMessage = $"Sending {actionType} test: {clampedIntensity}% for {clampedDuration:0.0}s (target: {TestTargetDevice})...";
            _eventBus.PublishSystem(StatusMessage);
            // The action is started without waiting, and the recent-shock entry below is recorded
            // right away with the clamped values.
            ExecutePiShockActionAsync(actionType, clampedIntensity, clampedDuration, TestTargetDevice, false);
            RecordRecentShock("Test", "Manual Test", actionType, clampedIntensity, clampedDuration, true, false);
        }

        private void RunPiShockOscillateTest()
        {
            if (DisablePiShockTriggers)
            {
                StatusMessage = "PiShock triggers are disabled.";
                return;
            }

            // With no action chosen, the sweep uses Vibrate; the status text labels the intensity
            // as the peak.
            string targetAction = TestOscillateActionType ?? "Vibrate";
            int clampedIntensity = Math.Min(MaxIntensityAllowed, TestIntensity);
            double clampedDuration = Math.Min(MaxDurationAllowedSeconds, TestDurationSeconds);

            StatusMessage = $"Sending oscillate test ({targetAction}): {clampedIntensity}% peak for {clampedDuration:0.0}s (target: {TestTargetDevice})...";
            _eventBus.PublishSystem(StatusMessage);
            ExecutePiShockOscillatingAsync(targetAction, clampedIntensity, clampedDuration, TestTargetDevice);
            RecordRecentShock("Test", "Manual Test (oscillate)", targetAction, clampedIntensity, clampedDuration, true, false);
        }

        private void RunMappingTest(GiftMappingRule mapping)
        {
            if (DisablePiShockTriggers)
            {
                StatusMessage = "PiShock triggers are disabled.";
                return;
            }

            // ResolveMappingAction is called with 1 as its second argument; of its result, only
            // the display text, intensity, duration and action are used.
            var (actionText, _, _, intensity, durationSeconds, action) = ResolveMappingAction(mapping, 1);
            // A mapping with no target device is tested against "All".
            string actionTargetDevice = mapping.TargetDevice ?? "All";

            StatusMessage = $"Testing '{mapping.GiftName}': {actionText} (target: {actionTargetDevice})...";
            _eventBus.PublishSystem(StatusMessage);
            // UseOscillating sends the test down the same oscillating path as the oscillate test
            // button.
            if (mapping.UseOscillating)
                ExecutePiShockOscillatingAsync(action, intensity, durationSeconds, actionTargetDevice);
            else
                ExecutePiShockActionAsync(action, intensity, durationSeconds, actionTargetDevice, false);
            RecordRecentShock("Test", $"Test: {mapping.GiftName}", action, intensity, durationSeconds, true, false);
        }

        private bool CanAddMoreMappings()
        {
            // The limit applies only without Pro features: with 5 mappings already present, a
            // sixth is refused with an error.
            if (!CanProFeatures && GiftMappings.Count >= 5)
            {
                ShowError(
                    $"🔒 The Free plan is limited to {5} gift mappings. Upgrade to add unlimited mappings — tap Upgrade in the menu.");
                return false;
            }

            return true;
        }

        private void AddMapping()
        {
            if (!CanAddMoreMappings()) return;

            // Prefers the gift chosen in the add box, then the catalog selection. With neither,
            // the mapping is named "Gift" with GiftId 0.
            var gift = SelectedAddGift ?? SelectedGiftCatalogItem;
            string giftName = gift?.Name ?? "Gift";
            var mapping = new GiftMappingRule
            {
                GiftName = giftName,
                GiftId = gift?.GiftId ?? 0,
                ActionType = "Shock",
                Intensity = 20,
                DurationSeconds = 1.5,
                Label = "New mapping",
                IsEnabled = true,
            };
            GiftMappings.Add(mapping);
            SelectedMapping = mapping;
            // Whether export is allowed depends on the collection, so the command re-checks after
            // each add or delete.
            ExportMappingsCommand.RaiseCanExecuteChanged();
        }

        private void DeleteSelectedMapping()
        {
            if (SelectedMapping == null) return;
            GiftMappings.Remove(SelectedMapping);
            // The first remaining mapping is selected, or null when the list is now empty; the !
            // operator lets that null through.
            SelectedMapping = GiftMappings.FirstOrDefault()!;
            ExportMappingsCommand.RaiseCanExecuteChanged();
        }

        private void ImportMappings()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Import Gift Mappings",
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = ".json"
                };

            // Cancelling the dialog returns without a message.
            if (dlg.ShowDialog() != true) return;

            if (!dlg.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                ShowError("Only .json files can be imported.");
                return;
            }

            var fileInfo = new FileInfo(dlg.FileName);
            // 10 * 1024 * 1024 bytes is 10 MB. The message rounds down, so a 15.7 MB file reports
            // 15 MB.
            if (fileInfo.Length > 10 * 1024 * 1024)
            {
                ShowError($"File too large ({fileInfo.Length / 1024 / 1024} MB). Maximum is 10 MB.");
                return;
            }

            string json = System.IO.File.ReadAllText(dlg.FileName);
            // Uses default serializer options, so JSON names must match GiftMappingRule's property
            // casing. A literal null imports nothing, and malformed JSON throws to the catch
            // before the current list is cleared.
            var mappings = System.Text.Json.JsonSerializer.Deserialize<GiftMappingRule[]>(json);
            if (mappings == null) mappings = Array.Empty<GiftMappingRule>();
            // Import replaces the current mappings rather than merging with them.
            GiftMappings.Clear();
            foreach (var m in mappings)
            {
                // Each mapping is normalized before it joins the bound collection.
                m.Normalize();
                GiftMappings.Add(m);
            }

            // The catalog backfills run only after every imported mapping is in the list.
            BackfillMappingGiftIdsFromCatalog();
            BackfillMappingHashesFromCatalog();
            SelectedMapping = GiftMappings.FirstOrDefault()!;
            StatusMessage = $"Imported {GiftMappings.Count} mappings from {Path.GetFileName(dlg.FileName)}.";
            ExportMappingsCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ShowError("Mapping import failed: " + ex.Message);
            }
        }
    }
}
