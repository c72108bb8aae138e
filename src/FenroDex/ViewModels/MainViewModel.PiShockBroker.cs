/*
 * Sends one PiShock action to a set of devices in two stages. First, every eligible target is
 * grouped by account, and each group goes out as a single batch through that account's broker,
 * with the groups running concurrently. Then any target still unconfirmed is sent one at a time
 * over HTTP. Two arrays, indexed like the target list, record which targets a broker attempted and
 * which succeeded, and the pending predicate reads both, so each stage sees only what is still
 * outstanding. OpenShock entries are left out of both stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using Application = System.Windows.Application;
using System.Windows.Input;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // Sends the action to each device through its account's broker session, one batch per broker.
    // Targets whose broker send did not succeed fall back to plain HTTP, unless noRetry is set.
    async Task SendPiShockWsActionsAsync(string actionType, int op, int intensity, int durationMs,
        IReadOnlyList<PiShockDeviceEntry> targets, bool noRetry = false)
    {
        // Null or empty input returns before any arrays are built or any broker is contacted.
        if (targets == null || targets.Count == 0)
        {
            return;
        }

        var results = new bool[targets.Count];
        var tried = new bool[targets.Count];

        // A target stays pending while it has not succeeded, is not an OpenShock device, and
        // either retries are allowed or no broker has attempted it. Every pending index is handed
        // to some broker group first, so when noRetry is set, no target reaches the HTTP pass.
        Func<int, bool> pending = i => !results[i] && !targets[i].IsOpenShock && (!noRetry || !tried[i]);
        Func<int, Task<bool>> sendHttp = i => ExecutePiShockSingleHttpAsync(actionType, op, intensity, durationMs, targets[i], noRetry);

        async Task run(IGrouping<int, int> group)
        {
            var list = group.ToList();
            // Key 1 is the second account, as set by the grouping below; it only picks the log
            // tag.
            string tag = group.Key == 1 ? "[PiShock 2]" : "[PiShock]";
            // Marked before the await, so the later pending check already sees these targets as
            // attempted, even if the send throws.
            foreach (var index in list) tried[index] = true;
            try
            {
                var batch = list.Select(i => (targets[i].HubId, targets[i].ShockerId)).ToArray();
                // One call carries every (hub, shocker) pair of the group, and its single bool
                // either marks the whole group succeeded or leaves all of it pending.
                if (await BrokerFor(group.Key).SendOperationsAsync(batch, actionType, intensity, durationMs).ConfigureAwait(false))
                {
                    foreach (var index in list) results[index] = true;
                    DebugLog($"{tag} via WS OK for {list.Count} shocker(s): Op={op}, Intensity={intensity}, Duration={durationMs}ms");
                }
                else
                {
                    DebugLog(noRetry ? $"{tag} WS send returned false (Plinko: not retried)" : $"{tag} WS send returned false, falling back to HTTP");
                }
            }
            catch (Exception ex)
            {
                DebugLog(noRetry ? $"{tag} WS error: {ex.Message} (Plinko: not retried)" : $"{tag} WS error: {ex.Message}, falling back to HTTP");
            }
        }

        // Key 0 is the first account and 1 the second, so there are at most two groups.
        var byBroker = Enumerable.Range(0, targets.Count)
            .Where(pending)
            .GroupBy(i => targets[i].IsSecondAccount ? 1 : 0);

        // Each group writes only its own indices into results and tried, so the concurrent runs
        // never touch the same slot.
        await Task.WhenAll(byBroker.Select(run)).ConfigureAwait(false);

        // The pending set is snapshotted with ToList before the loop, and the HTTP sends then run
        // one after another.
        foreach (var i in Enumerable.Range(0, targets.Count).Where(pending).ToList())
        {
            results[i] = await sendHttp(i).ConfigureAwait(false);
        }
    }
}
