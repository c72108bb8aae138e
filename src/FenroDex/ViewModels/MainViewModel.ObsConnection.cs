/*
 * Status and lifecycle helpers for the OBS WebSocket connection. Each Report method sets
 * StatusMessage to one step of the connect handshake and returns it. OnObsConnected and
 * OnObsDisconnected flip IsObsConnected and refresh the two OBS commands, and the disconnect path
 * also drops the cached scene name, source ids and ignore list. Two more helpers release pending
 * waits for a manual source and for a jumpscare.
 */
using System.Threading.Tasks;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ================================================================= OBS connection

    private string ReportObsAlreadyConnected() => StatusMessage = "Already connected to OBS.";

    private string ReportObsConnecting(System.Uri uri) => StatusMessage = $"OBS: Connecting to {uri}...";

    private string ReportObsWaitingForHello() => StatusMessage = "OBS: Waiting for Hello...";

    private string ReportObsSendingIdentify() => StatusMessage = "OBS: Sending Identify...";

    private string ReportObsWaitingForIdentified() => StatusMessage = "OBS: Waiting for Identified...";

    private void ReportObsConnectFailed(System.Exception ex)
    {
        // The failure goes to the debug log as well as to the status line.
        DebugLog($"[OBS] Connection failed: {ex.Message}");
        StatusMessage = $"OBS connection failed: {ex.Message}";
    }

    private void OnObsConnected()
    {
        IsObsConnected = true;
        StatusMessage = "Connected to OBS WebSocket.";
        RefreshObsSourcesCommand.RaiseCanExecuteChanged();
        TurnOffActiveSourceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// _obsCts.Token is read at the moment of the call, so replacing _obsCts later does not reach a
    /// loop that has already started.
    /// </summary>
    private Task StartObsListenLoop() => ObsListenLoopAsync(_obsCts.Token);

    private void OnObsDisconnected()
    {
        IsObsConnected = false;

        // Cleared under _obsSourceIdsLock so the clear does not run alongside other code that
        // holds that lock.
        lock (_obsSourceIdsLock)
            _obsSourceItemIds.Clear();

        _obsCurrentSceneName = null;
        UnsubscribeIgnoreItems();
        ObsSourceIgnoreList.Clear();
        RefreshObsSourcesCommand.RaiseCanExecuteChanged();
        TurnOffActiveSourceCommand.RaiseCanExecuteChanged();
    }

    // ================================================================= Manual source

    private void CancelManualSourceWait()
    {
        lock (_manualSourceLock)
        {
            var cleared = _manualSourceClearedTcs;

            if (cleared == null)
                return;

            // TrySetCanceled does nothing on a task that has already finished, so repeated calls
            // are harmless. The field itself is left set.
            cleared.TrySetCanceled();
        }
    }

    // ================================================================= Jumpscare

    private void ClearJumpscareDisplay()
    {
        var play = _jumpscarePlayTcs;
        // The field is cleared before the task completes, so continuations that run inside
        // TrySetResult already see no pending play.
        _jumpscarePlayTcs = null;
        play?.TrySetResult();

        if (_jumpscareWindow == null)
            return;

        var window = _jumpscareWindow;
        // The same clear-then-act order is used for the window.
        _jumpscareWindow = null;
        window.ShutdownClose();
    }
}
