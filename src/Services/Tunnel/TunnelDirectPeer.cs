using DrasaVex.Crypto;
using DrasaVex.Models;
using DrasaVex.Services.Network;
using DrasaVex.Smux;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 一条到站点的直连会话：负责该站点网段的出入流量，断开时通知管理器。
/// </summary>
internal sealed class TunnelDirectPeer
{
    private readonly TunnelPeerConnection _connection;
    private readonly Action<TunnelDirectPeer> _onDisconnected;
    /// <summary>
    /// 0 while connected, 1 once the disconnect has been raised; it never goes back to 0.
    /// </summary>
    private int _disconnected;
    private Task? _disposeTask;

    public TunnelDirectPeer(
        string cidr,
        CidrHelper.IPv4Subnet subnet,
        TunnelDirectRoute route,
        TunnelPeerConnection connection,
        Action<byte[]> onPacket,
        Action<TunnelDirectPeer> onDisconnected,
        ILogger logger)
    {
        Cidr = cidr;
        Subnet = subnet;
        Route = route;
        _connection = connection;
        _onDisconnected = onDisconnected;
        var processor = new TunnelStreamPacketProcessor(onPacket, logger);
        // Subscribed before receiving starts, so a close raised by the receive loop is not missed.
        _connection.Closed += RaiseDisconnected;
        _connection.StartReceiving(processor.Append);
    }

    public string Cidr { get; }

    public CidrHelper.IPv4Subnet Subnet { get; }

    public TunnelDirectRoute Route { get; }

    public SMuxStream Stream => _connection.Stream;

    public DrasaVexChacha20Crypto DataCrypto => _connection.DataCrypto;

    /// <summary>
    /// Stays false after the disconnect callback ran, whatever the connection reports.
    /// </summary>
    public bool IsConnected => _disconnected == 0 && _connection.IsConnected;

    /// <summary>
    /// The site name sent by the control plane, or the subnet when it has none.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Route.Name) ? Cidr : Route.Name;

    /// <summary>
    /// Closes the connection once; later and concurrent calls get the same task.
    /// </summary>
    public Task DisposeAsync()
    {
        lock (_connection)
        {
            // The null check and assignment under the lock make concurrent callers share one
            // dispose of the connection.
            return _disposeTask ??= _connection.DisposeAsync().AsTask();
        }
    }

    private void RaiseDisconnected()
    {
        // Exchange lets the manager callback run at most once, even if Closed fires again or from
        // several threads.
        if (Interlocked.Exchange(ref _disconnected, 1) == 0)
        {
            _onDisconnected(this);
        }
    }
}
