using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenroDex.Services;

/// <summary>A small Kestrel web host on 127.0.0.1 for the app's local servers (overlay, TikFinity).</summary>
internal static class LoopbackWebHost
{
    /// <summary>Starts a host that hands every request to the handler; throws when the port can't be bound.</summary>
    public static WebApplication Start(int port, RequestDelegate handler)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Not a console app: no Ctrl+C / process-exit hooks; the owner stops the host.
        builder.Services.AddSingleton<IHostLifetime, OwnerLifetime>();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(handler);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>Stops and disposes a host, best-effort.</summary>
    public static void Stop(WebApplication? app)
    {
        if (app is null) return;
        try
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch
        {
            // best-effort
        }
    }

    private sealed class OwnerLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
