using DrasaVex.Crypto;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services.Network;
using DrasaVex.Services.Notifications;
using DrasaVex.Services.Tunnel;
using DrasaVex.Services.Wintun;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 异地组网：获取组网配置与节点，连接节点，启用虚拟网卡，收发报文，按服务端的 ttl 续期；
/// 与节点的连接中断时保持组网地址不变，持续重连（换节点）直到恢复或断开。
/// </summary>
public sealed class TunnelNetworkService : ITunnelNetworkService
{
    private static readonly TimeSpan DefaultRenewInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxRelinkDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Static, so session ids are unique within the process and start at 1; 0 means no session.
    /// </summary>
    private static long _lastSessionId;

    private readonly UserService _userService;
    private readonly ITrayNotificationService _trayNotificationService;
    private readonly ILogger<TunnelNetworkService> _logger;
    private readonly ITunnelPacketDevice _device;
    private readonly TunnelDirectPeerManager _directPeers;
    /// <summary>
    /// _gate serializes StartAsync and StopAsync; _stateLock guards the fields that connection
    /// callbacks and the relink task also touch.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _stateLock = new();
    private readonly TunnelRateLimiter _uploadLimiter = new();
    private readonly TunnelRateLimiter _downloadLimiter = new();

    private volatile bool _isRunning;
    private volatile bool _isRelinking;
    private DateTimeOffset? _connectedAt;
    private TunnelNode? _selectedNode;
    private TunnelNetwork? _network;
    private IReadOnlyList<TunnelNode> _nodes = [];
    private int _prefixLength;
    private long _sessionId;
    private TunnelPeerConnection? _primary;
    private CancellationTokenSource? _runCts;
    private Task? _pumpTask;
    private long _uploadBytes;
    private long _downloadBytes;

    /// <param name="packetDevice">The virtual adapter; the Wintun adapter when none is given.</param>
    public TunnelNetworkService(
        UserService userService,
        ITrayNotificationService trayNotificationService,
        ILogger<TunnelNetworkService> logger,
        ITunnelPacketDevice? packetDevice = null)
    {
        _userService = userService;
        _trayNotificationService = trayNotificationService;
        _logger = logger;
        _device = packetDevice ?? new WintunPacketDevice(logger);
        _directPeers = new TunnelDirectPeerManager(logger);
    }

    public bool IsRunning => _isRunning;

    public bool IsRelinking => _isRelinking;

    public DateTimeOffset? ConnectedAt => _connectedAt;

    public TunnelNode? SelectedNode => _selectedNode;

    public TunnelNetwork? Network => _network;

    public int? NodeType => _selectedNode?.NodeType;

    /// <summary>
    /// Each counter is read atomically, but the two are not one snapshot.
    /// </summary>
    public TunnelTrafficStatistics GetTrafficStatistics() =>
        new(Interlocked.Read(ref _uploadBytes), Interlocked.Read(ref _downloadBytes));

    /// <summary>
    /// Does nothing when already running. Failures throw with a message meant for the user.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Also returns while relinking, because _isRunning stays true during a relink.
            if (_isRunning)
            {
                return;
            }

            var token = SettingsHelper.Current.CurrentToken?.Token;
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("请先登录。");
            }

            var networkResult = await _userService.AcquireNetworkAsync(cancellationToken).ConfigureAwait(false);
            if (!networkResult.IsSuccess || string.IsNullOrWhiteSpace(networkResult.Data?.Ip))
            {
                throw new InvalidOperationException(Describe(networkResult.Message, "获取组网配置失败。"));
            }

            var nodesResult = await _userService.GetTunnelNodeListAsync(cancellationToken).ConfigureAwait(false);
            // Nodes without an address or with port 0 or less are dropped; the rest are tried
            // fastest ping first, nodes with unknown ping last.
            var nodes = (nodesResult.Data?.Nodes ?? [])
                .Where(node => !string.IsNullOrWhiteSpace(node.Ip) && node.Port > 0)
                .OrderBy(node => node.Ping ?? int.MaxValue)
                .ToList();
            if (!nodesResult.IsSuccess || nodes.Count == 0)
            {
                throw new InvalidOperationException(Describe(nodesResult.Message, "当前没有可用的节点。"));
            }

            var network = networkResult.Data;
            var clusterId = SettingsHelper.Current.CurrentUser?.ClusterId ?? 0;
            // The node is connected before the adapter opens, so a failed connect leaves no
            // adapter to close.
            var (connection, node) = await ConnectAnyNodeAsync(nodes, token, network.Ip!, clusterId, cancellationToken)
                .ConfigureAwait(false);

            // Set before AttachPrimary, which hands the prefix to the direct peer manager.
            _prefixLength = OverlayPrefixLength(network);
            try
            {
                _device.Open(network.Ip!, _prefixLength);
                _device.SetRoutes(BaseRoutes(network));
            }
            catch
            {
                // Adapter or route setup failed: the adapter and connection are closed and no
                // session state has been set yet.
                _device.Close();
                await connection.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            var sessionId = Interlocked.Increment(ref _lastSessionId);
            // _sessionId, _network and _runCts are set before AttachPrimary, so a close raised at
            // once is checked against this session.
            lock (_stateLock)
            {
                _sessionId = sessionId;
                _nodes = nodes;
                _network = network;
                _selectedNode = node;
                _connectedAt = DateTimeOffset.Now;
                _isRunning = true;
                _runCts = new CancellationTokenSource();
                AttachPrimary(connection, sessionId);
            }

            _directPeers.SetIncomingPacketHandler(OnIncomingPacket);
            _directPeers.StartDirectConnections(sessionId, network.DirectRoute ?? [], token, network.Ip, clusterId);
            var runToken = _runCts.Token;
            _pumpTask = Task.Run(() => PumpOutboundAsync(runToken), CancellationToken.None);
            _ = Task.Run(() => RenewLoopAsync(network, runToken), CancellationToken.None);

            _logger.LogInformation("组网已连接，节点 {Node}，地址 {Ip}", node.Name, network.Ip);
            Notify("组网已连接", $"组网地址 {network.Ip}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ends the session, closes the node connection, the routes, the team DNS rules and the adapter.
    /// Safe to call when stopped.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            TunnelPeerConnection? primary;
            long sessionId;
            lock (_stateLock)
            {
                if (!_isRunning)
                {
                    return;
                }

                // Clearing _isRunning and the session id first makes OnPrimaryClosed ignore the
                // closes this shutdown causes, so no relink starts.
                _isRunning = false;
                _isRelinking = false;
                _runCts?.Cancel();
                primary = _primary;
                _primary = null;
                sessionId = _sessionId;
                _sessionId = 0;
            }

            await _directPeers.EndSessionAsync(sessionId).ConfigureAwait(false);
            if (primary is not null)
            {
                await primary.DisposeAsync().ConfigureAwait(false);
            }

            // The pump is awaited after the adapter closes; it ends on the cancelled run token or
            // a failed read. The renew loop is not awaited and ends on the same token.
            _device.Close();
            if (_pumpTask is not null)
            {
                await _pumpTask.ConfigureAwait(false);
            }

            TeamDnsNrpt.Clear(_logger);
            // 0 is the same value used when the server sends no rate limit.
            _uploadLimiter.SetRate(0);
            _downloadLimiter.SetRate(0);
            // _nodes and _prefixLength are kept; the next start overwrites them.
            lock (_stateLock)
            {
                _runCts?.Dispose();
                _runCts = null;
                _pumpTask = null;
                _network = null;
                _selectedNode = null;
                _connectedAt = null;
            }

            _logger.LogInformation("组网已断开");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<(TunnelPeerConnection Connection, TunnelNode Node)> ConnectAnyNodeAsync(
        IReadOnlyList<TunnelNode> nodes, string token, string networkIp, long clusterId, CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        foreach (var node in nodes)
        {
            try
            {
                var connection = await TunnelConnectionHelper
                    .ConnectPeerAsync(node.Ip, node.Port, node.PublicKey, token, networkIp, clusterId, cancellationToken)
                    .ConfigureAwait(false);
                return (connection, node);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "连接节点 {Node} 失败", node.Name);
                lastError = exception;
            }
        }

        // lastError is set here because the caller passes a non-empty list and every failure
        // records one.
        throw new InvalidOperationException($"无法连接节点：{TunnelDirectPeerManager.DescribeFailure(lastError!)}", lastError);
    }

    /// <summary>
    /// Makes <paramref name="connection"/> the primary link of the session. Called under the state lock.
    /// </summary>
    private void AttachPrimary(TunnelPeerConnection connection, long sessionId)
    {
        _primary = connection;
        // Each link decrypts with its own key, so packets still in flight on an old link do not
        // use a newer link's key.
        var crypto = connection.DataCrypto;
        var processor = new TunnelStreamPacketProcessor(payload => OnIncomingPacket(payload, crypto), _logger);
        // _network must already be set, because its address is passed here.
        _directPeers.PrepareSession(sessionId, connection.Stream, crypto, () => _isRunning, _network!.Ip!, _prefixLength);
        // The closure captures this connection and session, so closes from replaced links or past
        // sessions can be ignored.
        connection.Closed += () => OnPrimaryClosed(connection, sessionId);
        connection.StartReceiving(processor.Append);
    }

    private void OnIncomingPacket(byte[] payload, DrasaVexChacha20Crypto crypto)
    {
        var packet = crypto.Decrypt(payload);
        // Packets over the download limit are dropped, not queued, and are not counted.
        if (!_downloadLimiter.TryTake(packet.Length))
        {
            return;
        }

        _device.WritePacket(packet);
        Interlocked.Add(ref _downloadBytes, packet.Length);
    }

    /// <summary>
    /// Adapter → tunnel: each packet goes to the direct site peer that covers its destination, else over
    /// the primary link; while relinking there is no route and the packet is dropped.
    /// </summary>
    private async Task PumpOutboundAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            byte[] packet;
            try
            {
                packet = await _device.ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation or any read error ends the pump for the rest of the session.
                return;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "读取虚拟网卡失败");
                return;
            }

            // False while relinking with no covering direct peer; the packet is dropped.
            if (!_directPeers.TryResolveOutbound(packet, out var route))
            {
                continue;
            }

            try
            {
                // Upload over the limit is delayed, not dropped.
                var wait = _uploadLimiter.Take(packet.Length);
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }

                await route.Stream.SendAsync(TunnelPacketCodec.Encode(TunnelPacketCodec.CommandData, route.Crypto.Encrypt(packet)))
                    .ConfigureAwait(false);
                Interlocked.Add(ref _uploadBytes, packet.Length);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "发送报文失败");
            }
        }
    }

    /// <summary>
    /// The node dropped the link: keep the address and the adapter, and reconnect in the background.
    /// </summary>
    private void OnPrimaryClosed(TunnelPeerConnection connection, long sessionId)
    {
        CancellationToken runToken;
        lock (_stateLock)
        {
            // Ignores closes after stop, from an older session, or from a connection that is no
            // longer primary.
            if (!_isRunning || _sessionId != sessionId || !ReferenceEquals(_primary, connection) || _runCts is null)
            {
                return;
            }

            _primary = null;
            _isRelinking = true;
            _directPeers.SuspendPrimary();
            runToken = _runCts.Token;
        }

        // Not awaited, so a slow dispose does not hold up the relink.
        _ = connection.DisposeAsync();
        _logger.LogWarning("与节点的连接中断，正在重连");
        Notify("组网连接中断", "与服务器的连接中断，正在持续重连，组网地址不变。");
        _ = Task.Run(() => RelinkAsync(sessionId, runToken), CancellationToken.None);
    }

    /// <summary>
    /// Tries the current node first, then the others, until one accepts or the session stops.
    /// </summary>
    private async Task RelinkAsync(long sessionId, CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!cancellationToken.IsCancellationRequested)
        {
            var current = _selectedNode;
            // OrderBy is stable, so the other nodes keep their ping order behind the current one.
            foreach (var node in _nodes.OrderBy(node => ReferenceEquals(node, current) ? 0 : 1))
            {
                try
                {
                    // The token, address and cluster id are read again on every attempt.
                    var connection = await TunnelConnectionHelper.ConnectPeerAsync(
                            node.Ip, node.Port, node.PublicKey, SettingsHelper.Current.CurrentToken?.Token ?? string.Empty,
                            _network?.Ip ?? string.Empty, SettingsHelper.Current.CurrentUser?.ClusterId ?? 0, cancellationToken)
                        .ConfigureAwait(false);
                    lock (_stateLock)
                    {
                        // The session stopped or changed while connecting, so the new link is
                        // discarded.
                        if (cancellationToken.IsCancellationRequested || _sessionId != sessionId)
                        {
                            _ = connection.DisposeAsync();
                            return;
                        }

                        _selectedNode = node;
                        AttachPrimary(connection, sessionId);
                        _isRelinking = false;
                    }

                    _logger.LogInformation("已重新连接节点 {Node}", node.Name);
                    Notify("组网已恢复", $"已重新连接节点 {node.Name}。");
                    return;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "重连节点 {Node} 失败", node.Name);
                }
            }

            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Pause between full rounds: 1, 2, 4, 8, then 10 seconds, capped.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRelinkDelay.Ticks));
        }
    }

    /// <summary>
    /// Renews at once and then every half ttl; the answer brings the routes, the team DNS and the rate
    /// limit. A failed renew keeps the tunnel and tries again sooner.
    /// </summary>
    private async Task RenewLoopAsync(TunnelNetwork network, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Used when the renew fails; a success replaces it.
            var interval = TimeSpan.FromSeconds(10);
            var result = await _userService.RenewNetworkAsync(new TunnelRenewRequest
            {
                Ip = network.Ip!,
                UniqueId = DeviceInfo.DeviceId,
                OrgId = (SettingsHelper.Current.CurrentOrganization?.Id ?? 0).ToString()
            }, cancellationToken).ConfigureAwait(false);

            // A renew answer that arrives after stop changes nothing.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (result is { IsSuccess: true, Data: { } renewed })
            {
                // The route set is replaced each time: base routes plus the server's, duplicates
                // removed.
                _device.SetRoutes(BaseRoutes(network).Concat(renewed.Routes ?? []).Distinct().ToList());
                TeamDnsNrpt.Apply(renewed.TeamDns, _logger);
                _uploadLimiter.SetRate(renewed.RateLimit?.UploadBytesPerSecond ?? 0);
                _downloadLimiter.SetRate(renewed.RateLimit?.DownloadBytesPerSecond ?? 0);
                // Half the ttl, at least 5 seconds: ttl 30 gives 15 s, ttl 8 gives 5 s; ttl of 0
                // or less gives 60 s.
                interval = renewed.Ttl > 0 ? TimeSpan.FromSeconds(Math.Max(renewed.Ttl / 2, 5)) : DefaultRenewInterval;
            }
            else
            {
                _logger.LogWarning("组网续期失败：{Message}", result.Message);
            }

            try
            {
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A tray notification, shown only while the user keeps notifications on.
    /// </summary>
    private void Notify(string title, string message)
    {
        if (SettingsHelper.Current.NotificationsEnabled)
        {
            _trayNotificationService.Show(title, message);
        }
    }

    /// <summary>
    /// The prefix of the overlay network that holds this device's address, so the whole overlay is
    /// reached through the adapter; a lone address (/32) when none does.
    /// </summary>
    private static int OverlayPrefixLength(TunnelNetwork network)
    {
        if (CidrHelper.TryParse(network.Ip, out var own))
        {
            foreach (var cidr in network.Cidrs)
            {
                if (CidrHelper.TryParse(cidr, out var subnet) && CidrHelper.Contains(subnet, own.Network))
                {
                    return subnet.PrefixLength;
                }
            }
        }

        return 32;
    }

    /// <summary>
    /// The overlay networks and the direct sites' subnets always go into the adapter.
    /// </summary>
    private static List<string> BaseRoutes(TunnelNetwork network) =>
        network.Cidrs.Concat(network.DirectRoute?.Keys ?? Enumerable.Empty<string>()).Distinct().ToList();

    /// <summary>
    /// A blank server message falls back to the local text.
    /// </summary>
    private static string Describe(string? message, string fallback) =>
        string.IsNullOrWhiteSpace(message) ? fallback : message;
}
