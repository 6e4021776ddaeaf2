/*
 * Tunnel connection lifecycle: asynchronous start and stop, and running and relinking flags. It
 * also exposes the connection time, selected node, network and node type as nullable values, and a
 * synchronous traffic statistics snapshot.
 */
using DrasaVex.Models;

namespace DrasaVex.Services;

public interface ITunnelNetworkService
{
    bool IsRunning { get; }

    /// <summary>
    /// 正在执行换节点重连。
    /// </summary>
    bool IsRelinking { get; }

    DateTimeOffset? ConnectedAt { get; }

    TunnelNode? SelectedNode { get; }

    TunnelNetwork? Network { get; }

    int? NodeType { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    TunnelTrafficStatistics GetTrafficStatistics();
}
