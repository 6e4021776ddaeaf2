/*
 * Integration tests that run tunnel clients against a shared test backend and node, with in-memory
 * packet devices in place of a real interface. Each client gets its own service provider from
 * ConnectAsync, which registers the device, a recording tray and the tunnel service, signs a user
 * up, logs in and starts the tunnel. Tests then inject hand-built IPv4/UDP packets into one device
 * and read what the tunnel writes out of another device's Sent channel. The node's session and
 * client lists confirm that sessions open, close and relink. Waits go through Until or WaitAsync,
 * both bounded by the shared five-second Wait.
 */
using System.Buffers.Binary;
using System.Net;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.Services.Notifications;
using DrasaVex.Services.Tunnel;
using DrasaVex.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Tests;

/// <summary>
/// xUnit runs tests in the same collection one at a time and gives them one BackendFixture, so node
/// session counts are not mixed with other tests in the collection.
/// </summary>
[Collection("backend")]
public class TunnelNetworkTests(BackendFixture backend)
{
    /// <summary>
    /// The single deadline for channel reads and for Until polling.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task TwoClientsExchangePacketsThroughTheNodeAndStopLeavesNoSession()
    {
        var (a, deviceA, servicesA) = await ConnectAsync();
        await using var stopA = new StopOnDispose(a);
        var (b, deviceB, servicesB) = await ConnectAsync();
        await using var stopB = new StopOnDispose(b);
        using (servicesA)
        using (servicesB)
        {
            Assert.True(a.IsRunning && b.IsRunning);
            Assert.NotNull(a.ConnectedAt);
            Assert.Equal("本机节点", a.SelectedNode?.Name);
            Assert.Equal(1, a.NodeType);
            Assert.Equal(15, deviceA.PrefixLength);
            Assert.Contains("203.0.113.0/24", deviceA.Routes);
            // The node holds one session per connected client, so two clients give two sessions.
            Assert.Equal(2, (await backend.NodeStateAsync()).Sessions);

            var ping = Ipv4(a.Network!.Ip!, b.Network!.Ip!, "ping");
            deviceA.Inject(ping);
            Assert.Equal(ping, await deviceB.Sent.Reader.ReadAsync().AsTask().WaitAsync(Wait));
            var pong = Ipv4(b.Network.Ip!, a.Network.Ip!, "pong!");
            deviceB.Inject(pong);
            Assert.Equal(pong, await deviceA.Sent.Reader.ReadAsync().AsTask().WaitAsync(Wait));

            // Each packet is 28 header bytes plus its text, so ping is 32 bytes and pong is 33.
            // Each side's pair is the other's pair reversed, which shows that both directions are
            // counted on both ends.
            Assert.Equal(new TunnelTrafficStatistics(ping.Length, pong.Length), a.GetTrafficStatistics());
            Assert.Equal(new TunnelTrafficStatistics(pong.Length, ping.Length), b.GetTrafficStatistics());

            await a.StopAsync();
            await b.StopAsync();
            // A second stop on a stopped tunnel must not throw.
            await a.StopAsync();
            Assert.False(a.IsRunning);
            Assert.Null(a.Network);
            Assert.Null(a.ConnectedAt);
            Assert.False(deviceA.IsOpen);
            // The node drops the sessions after the clients stop, so the test polls instead of
            // asserting at once.
            await Until(async () => (await backend.NodeStateAsync()).Sessions == 0);
        }
    }

    [Fact]
    public async Task DroppedLinkIsRelinkedWithTheSameAddressAndNotified()
    {
        var tray = new RecordingTray();
        var (tunnel, device, services) = await ConnectAsync(tray);
        using (services)
        {
            try
            {
                var address = tunnel.Network!.Ip;
                // The tray gets the tunnel only after the first notification, so the connected
                // notice is recorded as not relinking.
                tray.Tunnel = tunnel;

                await backend.KickNodeSessionsAsync();
                // Relinking happens in the background. Three notices are expected: connected,
                // interrupted, recovered.
                await Until(() => Task.FromResult(tray.Shown.Count == 3));

                Assert.Equal(["组网已连接", "组网连接中断", "组网已恢复"], tray.Shown.Select(n => n.Title));
                // The interruption notice must be shown while the tunnel is still relinking.
                Assert.True(tray.Shown[1].Relinking);
                Assert.False(tunnel.IsRelinking);
                Assert.True(tunnel.IsRunning);
                Assert.Equal(address, tunnel.Network!.Ip);
                Assert.Contains(address, (await backend.NodeStateAsync()).Clients);
                Assert.True(device.IsOpen);

                // With notifications off the next drop passes silently.
                SettingsHelper.Current.NotificationsEnabled = false;
                await backend.KickNodeSessionsAsync();
                // The test waits for the address to be registered again and for relinking to end
                // before it counts notices. Otherwise a late notice could arrive after the check.
                await Until(async () => (await backend.NodeStateAsync()).Clients.Contains(address) && !tunnel.IsRelinking);
                Assert.Equal(3, tray.Shown.Count);
            }
            finally
            {
                SettingsHelper.Current.NotificationsEnabled = true;
                await tunnel.StopAsync();
            }
        }
    }

    [Fact]
    public async Task DirectSiteRouteCarriesItsSubnetsPackets()
    {
        var (tunnel, device, services) = await ConnectAsync();
        await using var stop = new StopOnDispose(tunnel);
        using (services)
        {
            var toSite = Ipv4(tunnel.Network!.Ip!, "203.0.113.9", "hello site");
            // The direct session comes up in the background; until then the packet goes to the node,
            // which has no client at that address.
            await Until(async () =>
            {
                device.Inject(toSite);
                // The 300 ms timeout faults the wait, and ContinueWith turns that fault into
                // false, so Until injects the packet again until a reply appears.
                return await device.Sent.Reader.WaitToReadAsync().AsTask().WaitAsync(TimeSpan.FromMilliseconds(300))
                    .ContinueWith(t => t.IsCompletedSuccessfully);
            });

            var echo = await device.Sent.Reader.ReadAsync();
            // The reply has source and destination swapped but the same payload.
            Assert.Equal(Ipv4("203.0.113.9", tunnel.Network.Ip!, "hello site"), echo);
        }
    }

    [Fact]
    public async Task DirectRoutesPushedAgainReplaceTheirPeers()
    {
        var (tunnel, _, services) = await ConnectAsync();
        await using var stop = new StopOnDispose(tunnel);
        using (services)
        {
            var network = tunnel.Network!;
            var token = SettingsHelper.Current.CurrentToken!.Token;
            var manager = new TunnelDirectPeerManager(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            // Session id 1 ties this call to the StartDirectConnections and EndSessionAsync calls
            // that follow.
            manager.PrepareSession(1, null!, null!, () => true, network.Ip!, 15);
            manager.SetIncomingPacketHandler((_, _) => { });
            var toSite = Ipv4(network.Ip!, "203.0.113.9", "x");
            // Gives the stream of the direct route that would carry toSite, or null while no route
            // resolves it.
            Smux.SMuxStream? Direct() => manager.TryResolveOutbound(toSite, out var route) ? route.Stream : null;

            manager.StartDirectConnections(1, network.DirectRoute, token, network.Ip, 0);
            await Until(() => Task.FromResult(Direct() is not null));
            var first = Direct()!;
            manager.StartDirectConnections(1, network.DirectRoute, token, network.Ip, 0);
            // Pushing the same routes again must close the first peer stream and install a
            // different one.
            await Until(() => Task.FromResult(first.IsClosed && Direct() is { } next && next != first));
            await manager.EndSessionAsync(1);
        }
    }

    [Fact]
    public async Task AutoConnectReconnectsAfterADropUntilStopped()
    {
        using var services = backend.CreateServices(services =>
        {
            Register(new InMemoryPacketDevice(), new RecordingTray())(services);
            services.AddSingleton<ITunnelAutoConnectService, TunnelAutoConnectService>();
        });
        await backend.SignUpAndLogInAsync(services.GetRequiredService<UserService>());
        var tunnel = services.GetRequiredService<ITunnelNetworkService>();
        var autoConnect = services.GetRequiredService<ITunnelAutoConnectService>();
        await using var stop = new StopOnDispose(tunnel);

        autoConnect.Start();
        // The attempt ends just after the tunnel reports running.
        await Until(() => Task.FromResult(tunnel.IsRunning && !autoConnect.IsAutoConnecting));

        // A stop that does not come from Stop() is a drop: the service connects again.
        await tunnel.StopAsync();
        await Until(() => Task.FromResult(tunnel.IsRunning));

        autoConnect.Stop();
        await tunnel.StopAsync();
        // Leaves the service time to reconnect if Stop() had not disabled it, so the following
        // assertion is meaningful.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.False(tunnel.IsRunning);
    }

    [Fact]
    public async Task BadTokenIsRefusedByTheNode()
    {
        using var services = backend.CreateServices(Register(new InMemoryPacketDevice(), new RecordingTray()));
        await backend.SignUpAndLogInAsync(services.GetRequiredService<UserService>());
        var nodes = (await services.GetRequiredService<UserService>().GetTunnelNodeListAsync()).Data!.Nodes;

        // A token the backend never issued must make the handshake fail with InvalidDataException.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => TunnelConnectionHelper.ConnectPeerAsync(
            nodes[0].Ip, nodes[0].Port, nodes[0].PublicKey, "forged-token", "198.18.0.77", 0, CancellationToken.None));

        // The refusal reason from the node shows up in the exception message.
        Assert.Contains("拒绝", refused.Message);
        await Until(async () => (await backend.NodeStateAsync()).Sessions == 0);
    }

    /// <summary>
    /// Each call builds a separate provider and user, so two calls give two independent clients on
    /// the same node.
    /// </summary>
    private async Task<(ITunnelNetworkService Tunnel, InMemoryPacketDevice Device, ServiceProvider Services)> ConnectAsync(
        ITrayNotificationService? tray = null)
    {
        var device = new InMemoryPacketDevice();
        var services = backend.CreateServices(Register(device, tray ?? new RecordingTray()));
        await backend.SignUpAndLogInAsync(services.GetRequiredService<UserService>());
        var tunnel = services.GetRequiredService<ITunnelNetworkService>();
        await tunnel.StartAsync();
        return (tunnel, device, services);
    }

    /// <summary>
    /// Registers the given device and tray as singletons, so the tunnel service resolves with the
    /// test's own instances.
    /// </summary>
    private static Action<IServiceCollection> Register(ITunnelPacketDevice device, ITrayNotificationService tray) => services =>
    {
        services.AddSingleton(device);
        services.AddSingleton(tray);
        services.AddSingleton<ITunnelNetworkService, TunnelNetworkService>();
    };

    /// <summary>
    /// Stops the tunnel at method exit even when an assertion throws, so no session is left on the
    /// shared node.
    /// </summary>
    private sealed class StopOnDispose(ITunnelNetworkService tunnel) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() => await tunnel.StopAsync();
    }

    /// <summary>
    /// Records the notifications, and whether the tunnel was relinking when each was shown.
    /// </summary>
    private sealed class RecordingTray : ITrayNotificationService
    {
        public ITunnelNetworkService? Tunnel { get; set; }

        /// <summary>
        /// Each entry records the title and whether the tunnel was relinking at the moment of Show.
        /// </summary>
        public List<(string Title, bool Relinking)> Shown { get; } = [];

        public void Attach(int iconId)
        {
        }

        public void Detach()
        {
        }

        public void Show(string title, string message)
        {
            // Show may run on tunnel threads, so additions to the list are serialized.
            lock (Shown)
            {
                // A null Tunnel counts as not relinking.
                Shown.Add((title, Tunnel?.IsRelinking == true));
            }
        }
    }

    /// <summary>
    /// An IPv4/UDP packet from <paramref name="source"/> to <paramref name="destination"/>.
    /// </summary>
    internal static byte[] Ipv4(string source, string destination, string text)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(text);
        // Adds a 20-byte IPv4 header and an 8-byte UDP header before the payload; "ping" gives 32
        // bytes.
        var packet = new byte[28 + payload.Length];
        // Version 4 with a five-word (20-byte) header.
        packet[0] = 0x45;
        // The IPv4 total length goes at offset 2, big-endian as network order requires.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[8] = 64;
        // TTL 64; protocol 17 is UDP.
        packet[9] = 17;
        // The source address goes at offset 12 and the destination at offset 16, so both must be
        // IPv4 literals.
        IPAddress.Parse(source).GetAddressBytes().CopyTo(packet, 12);
        IPAddress.Parse(destination).GetAddressBytes().CopyTo(packet, 16);
        // The UDP length field sits at offset 24 (header start 20 plus 4) and covers the 8-byte
        // UDP header plus the payload.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), (ushort)(8 + payload.Length));
        payload.CopyTo(packet, 28);
        return packet;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so a condition that is already true passes
        // at once. A false one is polled every 50 ms until Wait runs out.
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }
}
