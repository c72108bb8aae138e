/*
 * Links and unlinks a Discord account through the license service, with a busy flag guarding the
 * work. Each method sets the flag, awaits the service off the UI context, then uses the dispatcher
 * to apply the result and clear the flag.
 */
using System;
using System.Threading.Tasks;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    private async Task LinkDiscordAsync()
    {
        // A second link request while one is pending returns at once, so two browser
        // authorizations never run together.
        if (DiscordLinkBusy) return;
        DiscordLinkBusy = true;
        DiscordStatusText = "Waiting for Discord authorization in your browser…";
        try
        {
            var r = await _license.LinkAsync().ConfigureAwait(false);
            _dispatcher.Invoke(() =>
            {
                if (r.Ok)
                {
                    ProcessValidationResult(r);
                    StatusMessage = $"Discord linked — {DiscordTierLabel}.";
                }
                else
                {
                    DiscordStatusText = r.Error ?? "Link failed.";
                    StatusMessage = $"Discord link failed: {r.Error}";
                }
            });
        }
        finally
        {
            // Runs in finally, so the flag clears even when LinkAsync throws; the exception still
            // propagates to the caller.
            _dispatcher.Invoke(() => DiscordLinkBusy = false);
        }
    }

    private async Task UnlinkDiscordAsync()
    {
        // Unlike linking, unlinking does not check the busy flag before setting it.
        DiscordLinkBusy = true;
        try
        {
            await _license.ClearAsync().ConfigureAwait(false);
            _dispatcher.Invoke(() =>
            {
                ResetLicenseState("Not linked");
                PersistLicenseState();
                StatusMessage = "Discord unlinked.";
            });
        }
        finally
        {
            _dispatcher.Invoke(() => DiscordLinkBusy = false);
        }
    }
}
