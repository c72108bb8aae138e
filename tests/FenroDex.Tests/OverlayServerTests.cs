/*
 * Starts OverlayServer on a free loopback port over a temporary overlays folder and a gift icon
 * folder. It checks that a state file is served with a permissive CORS header and that plinko
 * state reads are counted. It also checks that icons are served under gift-icon/, that encoded
 * paths climbing out of either folder get 404, and that connections fail after Stop. A second test
 * checks that a taken port leaves the server not running with an error set.
 */
using System.Net;
using System.Net.Sockets;
using FenroDex.Services.OverlayServer;

namespace FenroDex.Tests;

public class OverlayServerTests
{
    /// <summary>
    /// Port 0 asks the OS for a free port; the probe is stopped before returning so the server can
    /// bind that port.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task ServesAWrittenStateFileAndNothingOutsideItsFolders()
    {
        var root = Directory.CreateTempSubdirectory("fenrodex-overlay-").FullName;
        try
        {
            var overlays = Directory.CreateDirectory(Path.Combine(root, "overlays")).FullName;
            var icons = Directory.CreateDirectory(Path.Combine(root, "gift-cache")).FullName;
            File.WriteAllText(Path.Combine(overlays, "plinko-state.json"), "{\"drops\":3}");
            File.WriteAllText(Path.Combine(icons, "rose.png"), "png");
            // secret.txt sits in the parent of both served folders, so reaching it would show a
            // path escaping them.
            File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");

            using var server = new OverlayServer(overlays, icons);
            int port = FreePort();
            server.Start(port);
            Assert.True(server.IsRunning, server.LastError);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

            var state = await http.GetAsync("plinko-state.json");
            Assert.Equal("{\"drops\":3}", await state.Content.ReadAsStringAsync());
            Assert.Equal("*", state.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(1, server.PlinkoReads);
            Assert.NotNull(server.LastPlinkoReadUtc);
            Assert.Equal("png", await http.GetStringAsync("gift-icon/rose.png"));

            // %2F keeps the slash encoded, so HttpClient does not collapse the .. segment and the
            // server itself must reject it.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("..%2Fsecret.txt")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("gift-icon/..%2F..%2Fsecret.txt")).StatusCode);

            server.Stop();
            Assert.False(server.IsRunning);
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("plinko-state.json"));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void AStartOnABusyPortFailsWithItsError()
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            using var server = new OverlayServer(Path.GetTempPath(), Path.GetTempPath());
            server.Start(((IPEndPoint)busy.LocalEndpoint).Port);
            Assert.False(server.IsRunning);
            Assert.False(string.IsNullOrEmpty(server.LastError));
        }
        finally
        {
            busy.Stop();
        }
    }
}
