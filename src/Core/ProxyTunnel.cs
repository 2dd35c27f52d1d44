/*
 * The VPN tunnel on the sing-box engine. ProxyTunnel installs the engine into engine/ beside the
 * app when it is missing, writes the engine's config (a tun inbound with automatic routing and a
 * SOCKS5 outbound to the chosen server), runs sing-box.exe from that folder, where wintun.dll is
 * loaded, and checks that the server still answers.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using FenriVan.Desktop;

namespace FenriVan.Core;

public interface IClientTunnel : IDisposable
{
    bool Running { get; }
    /// <summary>Returns the route shown once connected.</summary>
    Task<string> ConnectAsync(ProxyEndpoint endpoint, CancellationToken cancellation);
    Task DisconnectAsync();
    Task VerifyExitAsync();
}

public sealed class ProxyTunnel : IClientTunnel
{
    private Process? engine;
    private ProxyEndpoint? endpoint;

    /// <summary>Creating the Windows tunnel needs an elevated process.</summary>
    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    public bool Running => engine is { HasExited: false };

    public async Task<string> ConnectAsync(ProxyEndpoint endpoint, CancellationToken cancellation)
    {
        if (!IsAdministrator)
            throw new InvalidOperationException("Le tunnel exige le mode administrateur. Activez-le dans Paramètres.");
        var folder = EngineInstaller.Folder;
        if (!File.Exists(Path.Combine(folder, "sing-box.exe")) || !File.Exists(Path.Combine(folder, "wintun.dll")))
            await EngineInstaller.InstallAsync(cancellation);
        var config = Path.Combine(folder, "config.json");
        await File.WriteAllTextAsync(config, JsonSerializer.Serialize(new
        {
            log = new { level = "warn" },
            inbounds = new[] { new { type = "tun", tag = "tun-in", address = new[] { "172.19.0.1/30" }, auto_route = true, strict_route = true } },
            outbounds = new[] { new { type = "socks", tag = "proxy", server = endpoint.Host, server_port = endpoint.Port, version = "5", username = endpoint.Username, password = endpoint.Password } },
            route = new { auto_detect_interface = true, final = "proxy" }
        }), cancellation);
        this.endpoint = endpoint;
        var start = new ProcessStartInfo(Path.Combine(folder, "sing-box.exe")) { WorkingDirectory = folder, CreateNoWindow = true, UseShellExecute = false };
        foreach (var argument in new[] { "run", "-c", config })
            start.ArgumentList.Add(argument);
        engine = Process.Start(start)!;
        // An engine that refuses its config or cannot create the adapter exits within a moment.
        await Task.WhenAny(engine.WaitForExitAsync(cancellation), Task.Delay(TimeSpan.FromSeconds(1), cancellation));
        cancellation.ThrowIfCancellationRequested();
        if (engine.HasExited)
            throw new IOException($"Le moteur s’est arrêté au démarrage (code {engine.ExitCode}).");
        await VerifyExitAsync();
        cancellation.ThrowIfCancellationRequested();
        return $"{endpoint.Host}:{endpoint.Port}";
    }

    /// <summary>Stops the engine and its children, and waits until it has ended.</summary>
    public async Task DisconnectAsync()
    {
        var process = engine;
        if (process is null)
            return;
        engine = null;
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
    }

    /// <summary>
    /// The exit counts as working while the engine runs and its server accepts a TCP connection
    /// within a few seconds.
    /// </summary>
    public async Task VerifyExitAsync()
    {
        if (!Running || endpoint is null)
            throw new IOException("Le moteur du tunnel ne fonctionne plus.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(endpoint.Host, endpoint.Port, timeout.Token);
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException)
        {
            throw new IOException($"Le serveur {endpoint.Host}:{endpoint.Port} ne répond pas.", error);
        }
    }

    public void Dispose()
    {
        engine?.Kill(entireProcessTree: true);
        engine?.Dispose();
        engine = null;
    }
}
