/*
 * ProxyTunnel with the stand-in engine copied into the test's engine/ folder and a TcpListener as
 * the server. Run as root, as CI does, so that the administrator check holds.
 */
using System.Net;
using System.Net.Sockets;
using FenriVan.Core;
using Xunit;

namespace FenriVan.Tests;

public class ProxyTunnelTests
{
    [Fact]
    public async Task ConnectsVerifiesTheExitAndDisconnects()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        using var tunnel = new ProxyTunnel();

        var route = await tunnel.ConnectAsync(new ProxyEndpoint("fr", "Paris", "France", 18, "127.0.0.1", port, "u", "p"), CancellationToken.None);

        Assert.Equal($"127.0.0.1:{port}", route);
        Assert.Contains($"\"server_port\":{port}", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "engine", "config.json")));
        Assert.True(tunnel.Running);
        server.Stop();
        await Assert.ThrowsAsync<IOException>(tunnel.VerifyExitAsync);
        await tunnel.DisconnectAsync();
        Assert.False(tunnel.Running);
    }

    [Fact]
    public async Task AnEngineThatExitsWhileStartingFailsTheConnect()
    {
        using var tunnel = new ProxyTunnel();

        var error = await Assert.ThrowsAsync<IOException>(() => tunnel.ConnectAsync(new ProxyEndpoint("x", "Vide", "Nulle part", 0, "", 1, "", ""), CancellationToken.None));

        Assert.Contains("arrêté au démarrage", error.Message);
        Assert.False(tunnel.Running);
        await tunnel.DisconnectAsync();
    }
}
