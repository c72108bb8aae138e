using System.Threading;
using System.Threading.Tasks;
using FenroDex.Services.BattleTwists;

namespace FenroDex.Services;

/// <summary>
/// The app's handle on its live Battle Link, for sending a command to the linked partner.
/// </summary>
public sealed class ManagementClient
{
    private static ManagementClient? _current;
    private readonly BattleLinkClient _link;

    private ManagementClient(BattleLinkClient link) => _link = link;

    /// <summary>Sets the link partner commands go out on; null clears it.</summary>
    public static void Attach(BattleLinkClient? link)
        => Volatile.Write(ref _current, link == null ? null : new ManagementClient(link));

    /// <summary>The client for the live link, or null while there is none.</summary>
    public static Task<ManagementClient?> TryGetAsync() => Task.FromResult(Volatile.Read(ref _current));

    /// <summary>Sends one command to the partner's app; true when the relay took it.</summary>
    public bool SendToPartner(string kind, int intensity, double duration, string reason, string twist,
        int count, int program, int profile)
        => _link.SendAsync(kind, intensity, duration, reason, twist, count: count, program: program, profile: profile)
            .GetAwaiter().GetResult();
}
