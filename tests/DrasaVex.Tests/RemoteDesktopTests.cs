/*
 * Runs the remote desktop service end to end on loopback, inside a provider built from the backend
 * fixture with an in-memory packet device. The host is switched on and off through SetEnabled and
 * observed by polling State with Until, which fails the test after ten seconds. StateChanged and
 * ViewerFailed are collected along the way. Dispose stops the host, resets the remote desktop
 * settings on the global SettingsHelper.Current, and then disposes the provider.
 */
using DrasaVex.Helpers;
using DrasaVex.Services;
using DrasaVex.Services.RemoteDesktop;
using DrasaVex.Services.Tunnel;
using DrasaVex.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Tests;

[Collection("backend")]
public class RemoteDesktopTests(BackendFixture backend) : IDisposable
{
    /// <summary>
    /// Upper bound for every Until poll.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly ServiceProvider _services = backend.CreateServices(services =>
    {
        services.AddSingleton<ITunnelPacketDevice>(new InMemoryPacketDevice());
        services.AddSingleton<DrasaVex.Services.Notifications.ITrayNotificationService, DrasaVex.Services.Notifications.TrayNotificationService>();
        services.AddSingleton<ITunnelNetworkService, TunnelNetworkService>();
        services.AddSingleton<IRemoteDesktopService, RemoteDesktopService>();
    });

    [Fact]
    public async Task HostAdmitsAViewerWithThePinOnlyStopsWhenDisabledAndKeepsItsOwnError()
    {
        var remoteDesktop = _services.GetRequiredService<IRemoteDesktopService>();
        var states = new List<RemoteDesktopHostState>();
        var failures = new List<string>();
        remoteDesktop.StateChanged += (state, _) =>
        {
            // The handler can run on another thread while the test polls, so additions to the list
            // are locked.
            lock (states)
            {
                states.Add(state);
            }
        };
        remoteDesktop.ViewerFailed += failures.Add;
        remoteDesktop.Start();

        remoteDesktop.SetEnabled(true);
        await Until(() => remoteDesktop.State == RemoteDesktopHostState.Listening);
        Assert.Equal(RemoteDesktopHostingMode.CurrentSession, remoteDesktop.HostingMode);

        // A viewer joins on loopback with the host's current PIN; Streaming among the recorded
        // states shows it was admitted.
        remoteDesktop.StartViewer("127.0.0.1", remoteDesktop.CurrentPin);
        await Until(() => states.Contains(RemoteDesktopHostState.Streaming));

        // Picks a six-digit PIN that differs from the current one, whichever PIN that is.
        var wrongPin = remoteDesktop.CurrentPin == "000000" ? "111111" : "000000";
        remoteDesktop.StartViewer("127.0.0.1", wrongPin);
        await Until(() => failures.Count == 1);
        Assert.Contains("PIN 不正确", failures[0]);

        remoteDesktop.SetEnabled(false);
        await Until(() => remoteDesktop.State == RemoteDesktopHostState.Stopped && remoteDesktop.HostingMode is null);

        // With the port taken the host reports why and exits 1; its own message is the one kept.
        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, RemoteDesktopService.HostPort);
        taken.Start();
        try
        {
            remoteDesktop.SetEnabled(true);
            await Until(() => remoteDesktop.State == RemoteDesktopHostState.Faulted && remoteDesktop.HostingMode is null);
            // Waiting a little longer gives any later state update time to replace Faulted or its
            // detail, which must both survive.
            await Task.Delay(500);
            Assert.Equal(RemoteDesktopHostState.Faulted, remoteDesktop.State);
            Assert.StartsWith("无法监听 47801 端口", remoteDesktop.StateDetail);
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void MalformedPinOrAddressIsRefusedWithItsMessage()
    {
        var remoteDesktop = _services.GetRequiredService<IRemoteDesktopService>();

        // A PIN with a letter is refused, and the failed SetFixedPin leaves the PIN unfixed.
        Assert.Equal("PIN 须为 6 位数字。", Assert.Throws<RemoteDesktopException>(() => remoteDesktop.SetFixedPin("12a456")).Message);
        Assert.False(remoteDesktop.IsPinFixed);
        // A host name is refused because only an IP address is accepted; a five-digit PIN is
        // refused as well.
        Assert.Contains("不是有效的 IP 地址", Assert.Throws<RemoteDesktopException>(() => remoteDesktop.StartViewer("host.example", "123456")).Message);
        Assert.Equal("PIN 须为 6 位数字。", Assert.Throws<RemoteDesktopException>(() => remoteDesktop.StartViewer("127.0.0.1", "12345")).Message);

        // Surrounding spaces are trimmed. Once the PIN is fixed, RegeneratePin throws.
        remoteDesktop.SetFixedPin(" 654321 ");
        Assert.Equal("654321", remoteDesktop.CurrentPin);
        Assert.Throws<RemoteDesktopException>(remoteDesktop.RegeneratePin);
    }

    [Fact]
    public async Task MeshOnlyHostWaitsForTheMesh()
    {
        var remoteDesktop = _services.GetRequiredService<IRemoteDesktopService>();
        // With overlay-only set, enabling is not enough: two seconds later the host has neither
        // started nor chosen a hosting mode.
        remoteDesktop.SetOverlayOnly(true);
        remoteDesktop.SetEnabled(true);

        await Task.Delay(TimeSpan.FromSeconds(2));

        Assert.Equal(RemoteDesktopHostState.Stopped, remoteDesktop.State);
        Assert.Null(remoteDesktop.HostingMode);
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on the async stop. The host is stopped before the
        // provider that owns it is disposed.
        _services.GetRequiredService<IRemoteDesktopService>().StopHostAsync().GetAwaiter().GetResult();
        SettingsHelper.Current.RemoteDesktopEnabled = false;
        SettingsHelper.Current.RemoteDesktopOverlayOnly = false;
        SettingsHelper.Current.RemoteDesktopFixedPin = null;
        _services.Dispose();
    }

    /// <summary>
    /// Polls every 50 ms and fails the test once Wait has passed without the condition holding.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }
}
