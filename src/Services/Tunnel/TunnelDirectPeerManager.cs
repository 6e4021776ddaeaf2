/*
 * Sends outbound tunnel packets either over a direct connection to a site subnet or over the
 * primary relay stream, and keeps those direct connections alive. PrepareSession records the
 * session id, relay stream, crypto and overlay subnet. StartDirectConnections then swaps in a new
 * route table and connects one peer per CIDR in parallel. TryResolveOutbound prefers the connected
 * peer with the longest matching prefix. Failed or dropped peers are retried after a fixed delay
 * while the session and route remain current. Every async step rechecks the session id under the
 * lock, so work of an ended session is discarded.
 */
using System.Linq;
using System.Net.Sockets;

using DrasaVex.Crypto;
using DrasaVex.Models;
using DrasaVex.Services.Network;
using DrasaVex.Smux;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 客户端侧的子网直连连接方。
/// 管理 static.routes 下发的每一条直连会话，并负责目的地址匹配和直连失败回退。
/// </summary>
internal sealed class TunnelDirectPeerManager
{
    // 直连断开后的重连间隔。
    private static readonly TimeSpan DirectReconnectDelay = TimeSpan.FromSeconds(30);

    private ILogger _logger;
    /// <summary>
    /// A single monitor that serialises access to the peer list, the route table, the failure set
    /// and the session references.
    /// </summary>
    private readonly object _lock;
    /// <summary>
    /// Holds connected direct peers only. A peer is added after its connect succeeds and is removed
    /// on disconnect, on a route-set replacement or at session end.
    /// </summary>
    private readonly List<TunnelDirectPeer> _directPeers;
    /// <summary>
    /// Route table keyed by CIDR text, compared case-insensitively. A pending reconnect stops once
    /// its CIDR is no longer a key here.
    /// </summary>
    private readonly Dictionary<string, TunnelDirectRoute> _directRoutes;
    /// <summary>
    /// CIDR|endpoint keys whose first failure was already logged at information level. A successful
    /// connect removes the key, so the next failure is shown again.
    /// </summary>
    private readonly HashSet<string> _failureLoggedEndpoints;
    /// <summary>
    /// Zero means no session. Each async step compares the id it captured with this value and
    /// abandons its work when they differ.
    /// </summary>
    private long _activeSessionId;
    private SMuxStream? _primaryStream;
    private DrasaVexChacha20Crypto? _primaryCrypto;
    /// <summary>
    /// Null when the network IP was blank, the mask was outside 0–32 or the text did not parse. In
    /// that case no destination counts as overlay.
    /// </summary>
    private CidrHelper.IPv4Subnet? _overlaySubnet;
    private Action<byte[], DrasaVexChacha20Crypto>? _onIncomingPacket;
    private Func<bool>? _isRunning;
    /// <summary>
    /// Cancelled and replaced for each new route set, and cleared at session end. Connects that
    /// were started with the old token receive the cancellation.
    /// </summary>
    private CancellationTokenSource? _managerCts;

    /// <summary>
    /// Reused for every direct connect and reconnect. A blank token or network IP makes
    /// ConnectDirectPeerAsync skip the attempt silently.
    /// </summary>
    private string? _cachedToken;
    private string? _cachedNetworkIp;
    private long _cachedClusterId;

    public TunnelDirectPeerManager(ILogger logger)
    {
        this._logger = logger;
        this._lock = new object();
        this._directPeers = new List<TunnelDirectPeer>();
        this._directRoutes = new Dictionary<string, TunnelDirectRoute>(StringComparer.OrdinalIgnoreCase);
        this._failureLoggedEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Must run before StartDirectConnections with the same id, because that method and every
    /// connect step return early on a mismatch. A mask of 24 builds the text ip/24 for the overlay
    /// subnet.
    /// </summary>
    public void PrepareSession(
        long sessionId,
        SMuxStream primaryStream,
        DrasaVexChacha20Crypto primaryCrypto,
        Func<bool> isRunning,
        string networkIp,
        int networkMask)
    {
        lock (_lock)
        {
            _activeSessionId = sessionId;
            _primaryStream = primaryStream;
            _primaryCrypto = primaryCrypto;
            _isRunning = isRunning;
            _overlaySubnet = TryParseOverlaySubnet(networkIp, networkMask);
        }
    }

    /// <summary>
    /// Drops only the relay stream and crypto. The session id and direct peers stay, so matching
    /// destinations still use direct peers, but TryResolveOutbound returns false for everything
    /// else until PrepareSession supplies a new primary.
    /// </summary>
    public void SuspendPrimary()
    {
        lock (_lock)
        {
            _primaryStream = null;
            _primaryCrypto = null;
        }
    }

    public void SetIncomingPacketHandler(Action<byte[], DrasaVexChacha20Crypto> onIncomingPacket)
    {
        lock (_lock)
        {
            _onIncomingPacket = onIncomingPacket;
        }
    }

    public void SetReconnectContext(string? token, string? networkIp, long clusterId)
    {
        _cachedToken = token;
        _cachedNetworkIp = networkIp;
        _cachedClusterId = clusterId;
    }

    /// <summary>
    /// Ignored when sessionId is not the active one. The route table is replaced under the lock,
    /// while stale peers are disposed and the new connects are started outside it without awaiting,
    /// so the caller returns at once.
    /// </summary>
    public void StartDirectConnections(
        long sessionId,
        IReadOnlyDictionary<string, TunnelDirectRoute> directRoutes,
        string? token,
        string? networkIp,
        long clusterId)
    {
        SetReconnectContext(token, networkIp, clusterId);

        CancellationTokenSource managerCts;
        List<TunnelDirectPeer> stalePeers;
        lock (_lock)
        {
            if (_activeSessionId != sessionId)
            {
                return;
            }

            // Peers of the earlier route set are dropped and closed; the new set connects afresh.
            stalePeers = _directPeers.ToList();
            _directPeers.Clear();
            _directRoutes.Clear();
            foreach (var (cidr, route) in directRoutes)
            {
                _directRoutes[cidr] = route;
            }

            // Cancelling the previous token lets ConnectPeerAsync calls that were started for the
            // old set end early.
            _managerCts?.Cancel();
            _managerCts?.Dispose();
            managerCts = new CancellationTokenSource();
            _managerCts = managerCts;
        }

        foreach (var peer in stalePeers)
        {
            // Disposal is fire-and-forget. The peer is already out of the list, so if its
            // disconnect callback fires, Remove returns false and no reconnect is scheduled.
            _ = peer.DisposeAsync();
        }

        // Not awaited. The connects run with the new token captured above.
        _ = ConnectAllDirectPeersAsync(sessionId, managerCts.Token);
    }

    /// <summary>
    /// Longest-prefix match: if connected peers for a /8 and a /16 both contain the destination,
    /// the /16 peer wins because 16 &gt; 8. Packets whose IPv4 destination cannot be read, overlay
    /// destinations and unmatched addresses fall back to the primary stream. The result is false
    /// only when that stream is missing or closed.
    /// </summary>
    public bool TryResolveOutbound(
        ReadOnlyMemory<byte> packet,
        out TunnelOutboundRoute route)
    {
        route = default;
        SMuxStream? primaryStream;
        DrasaVexChacha20Crypto? primaryCrypto;
        TunnelDirectPeer? bestPeer = null;

        lock (_lock)
        {
            primaryStream = _primaryStream;
            primaryCrypto = _primaryCrypto;

            if (CidrHelper.TryGetIPv4DestinationAddress(packet.Span, out uint destinationAddress) &&
                !IsOverlayDestination(destinationAddress))
            {
                // Starts at -1 so that a /0 peer can still match.
                int bestPrefix = -1;
                foreach (var peer in _directPeers)
                {
                    if (peer.IsConnected && CidrHelper.Contains(peer.Subnet, destinationAddress) &&
                        peer.Subnet.PrefixLength > bestPrefix)
                    {
                        bestPrefix = peer.Subnet.PrefixLength;
                        bestPeer = peer;
                    }
                }
            }
        }

        // The route is built outside the lock from references copied inside it.
        if (bestPeer is not null)
        {
            route = new TunnelOutboundRoute(bestPeer.Stream, bestPeer.DataCrypto);
            return true;
        }

        return TryCreatePrimaryRoute(primaryStream, primaryCrypto, out route);
    }

    /// <summary>
    /// Returns the relay route whatever the packet destination is. It is false when the primary
    /// stream is missing or closed.
    /// </summary>
    public bool TryResolvePrimaryOutbound(out TunnelOutboundRoute route)
    {
        lock (_lock)
        {
            return TryCreatePrimaryRoute(_primaryStream, _primaryCrypto, out route);
        }
    }

    /// <summary>
    /// Ignored for a stale id. Resetting the id to zero makes every pending connect and reconnect
    /// of this session give up at its next check. Peers are disposed outside the lock, one after
    /// another, and each disposal is awaited.
    /// </summary>
    public async Task EndSessionAsync(long sessionId)
    {
        CancellationTokenSource? managerCts;
        List<TunnelDirectPeer> peers;

        lock (_lock)
        {
            if (_activeSessionId != sessionId)
            {
                return;
            }

            _activeSessionId = 0;
            managerCts = _managerCts;
            _managerCts = null;
            peers = _directPeers.ToList();
            _directPeers.Clear();
            _directRoutes.Clear();
            _primaryStream = null;
            _primaryCrypto = null;
            _overlaySubnet = null;
            _isRunning = null;
        }

        managerCts?.Cancel();
        managerCts?.Dispose();

        foreach (var peer in peers)
        {
            await peer.DisposeAsync().ConfigureAwait(false);
        }
    }

    // 测试用：直接添加一个已连接的 direct peer，绕过正常的连接建立流程。
    internal void RegisterDirectPeerForTesting(TunnelDirectPeer peer)
    {
        lock (_lock)
        {
            _directPeers.Add(peer);
        }
    }

    /// <summary>
    /// Works on a copy of the route table so the lock is not held across awaits. The task completes
    /// when every concurrent attempt has returned or thrown.
    /// </summary>
    private async Task ConnectAllDirectPeersAsync(long sessionId, CancellationToken cancellationToken)
    {
        IReadOnlyList<KeyValuePair<string, TunnelDirectRoute>> directRoutes;
        lock (_lock)
        {
            if (_activeSessionId != sessionId)
            {
                return;
            }

            directRoutes = _directRoutes.ToList();
        }

        if (directRoutes.Count == 0)
        {
            return;
        }

        _logger.LogInformation("开始建立 {Count} 条直连站点连接。", directRoutes.Count);

        await Task.WhenAll(directRoutes.Select(routeEntry =>
            ConnectDirectPeerAsync(sessionId, routeEntry.Key, routeEntry.Value, cancellationToken)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Invalid input (a CIDR that does not parse, no endpoint, or a cipher blank or shorter than 5
    /// characters) logs a warning and returns with no retry. A connection error logs and schedules
    /// a retry.
    /// </summary>
    private async Task ConnectDirectPeerAsync(
        long sessionId,
        string cidr,
        TunnelDirectRoute route,
        CancellationToken cancellationToken)
    {
        if (!TryGetReconnectContext(out string token, out string networkIp, out long clusterId))
        {
            return;
        }

        if (!CidrHelper.TryParse(cidr, out var subnet))
        {
            _logger.LogWarning("直连网段 {Cidr} 格式无效，已跳过。", cidr);
            return;
        }

        if (string.IsNullOrWhiteSpace(route.Ip) || route.Port <= 0)
        {
            _logger.LogWarning("直连站点 {SiteName}（{Cidr}）缺少有效端点，已跳过。", ResolveDisplayName(route, cidr), cidr);
            return;
        }

        // 这里只做最轻的合法性检查。
        if (string.IsNullOrWhiteSpace(route.Cipher) || route.Cipher.Length is < 5)
        {
            _logger.LogWarning("直连站点 {SiteName}（{Cidr}）cipher 无效，已跳过。", ResolveDisplayName(route, cidr), cidr);
            return;
        }

        // Throws rather than returning, so the reconnect task sees OperationCanceledException and
        // ends quietly.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var connection = await TunnelConnectionHelper
                .ConnectPeerAsync(route.Ip, route.Port, route.Cipher, token, networkIp, clusterId, cancellationToken)
                .ConfigureAwait(false);

            // 会话相关的外部回调在持锁状态下捕获。
            Action<byte[], DrasaVexChacha20Crypto>? onIncomingPacket;
            lock (_lock)
            {
                // The session may have ended during the connect. A handler that was never set
                // through SetIncomingPacketHandler also leaves null, and the new connection is
                // then closed.
                if (_activeSessionId != sessionId)
                {
                    onIncomingPacket = null;
                }
                else
                {
                    onIncomingPacket = _onIncomingPacket;
                }
            }

            if (onIncomingPacket is null)
            {
                await connection.Client.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // Each received payload is passed to the handler together with this connection's own
            // data crypto, not the primary one.
            var peer = new TunnelDirectPeer(
                cidr,
                subnet,
                route,
                connection,
                payload => onIncomingPacket(payload, connection.DataCrypto),
                HandleDirectPeerDisconnected,
                _logger);

            lock (_lock)
            {
                // Checked again because the session can end between the two lock blocks.
                if (_activeSessionId != sessionId)
                {
                    _ = peer.DisposeAsync();
                    return;
                }
                _directPeers.Add(peer);
            }

            lock (_lock)
            {
                // 这条直连恢复了，下次再断开时可以再给一次提示。
                _failureLoggedEndpoints.Remove(FailureKey(cidr, route));
            }

            _logger.LogInformation("已直连站点 {SiteName}（{Cidr}），地址 {Endpoint}",
                peer.DisplayName, cidr, FormatEndpoint(route));
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect skips both the failure log and the retry.
            throw;
        }
        catch (Exception ex)
        {
            bool firstFailure;
            lock (_lock)
            {
                // HashSet.Add returns true only for a key not yet present, so only the first
                // failure per CIDR and endpoint is logged at information level.
                firstFailure = _failureLoggedEndpoints.Add(FailureKey(cidr, route));
            }

            if (firstFailure)
            {
                // 同一条直连（网段 + 端点）第一次连接失败给一条可见的信息，并附明确原因方便排查。
                _logger.LogInformation(
                    "直连站点 {SiteName}（{Cidr}）连不上，地址 {Endpoint}，原因：{Reason}。先走服务器中继，后台继续重试",
                    ResolveDisplayName(route, cidr), cidr, FormatEndpoint(route), DescribeFailure(ex));
            }
            else
            {
                _logger.LogDebug(
                    "直连站点 {SiteName}（{Cidr}）连接失败，回退服务器中继: {Message}",
                    ResolveDisplayName(route, cidr), cidr, ex.Message);
            }
            // Every failure other than cancellation schedules a retry, so an unreachable site is
            // tried again every 30 seconds while the session and its route remain.
            ScheduleDirectReconnect(sessionId, cidr, route);
        }
    }

    /// <summary>
    /// Called by the peer when it disconnects. Only the call that actually removes the peer from
    /// the list can lead to a reconnect.
    /// </summary>
    private void HandleDirectPeerDisconnected(TunnelDirectPeer peer)
    {
        bool wasActive;
        lock (_lock)
        {
            wasActive = _directPeers.Remove(peer);
        }

        _ = peer.DisposeAsync();

        // A peer already dropped (by a new route set or the session end) is not reconnected. Null
        // (session ended) and false both skip the reconnect too.
        if (!wasActive || _isRunning?.Invoke() != true)
        {
            return;
        }

        long sessionId;
        lock (_lock)
        {
            sessionId = _activeSessionId;
        }

        // Zero means EndSessionAsync ran in between.
        if (sessionId == 0)
        {
            return;
        }

        ScheduleDirectReconnect(sessionId, peer.Cidr, peer.Route);
    }

    // 直连一旦断开就按固定间隔重连，确保断链时能自动从中转回滚到直连。
    private void ScheduleDirectReconnect(long sessionId, string cidr, TunnelDirectRoute route)
    {
        // Runs on the thread pool and is not tracked. After the delay it re-reads the running
        // check, the session id, the current token and the route table, and gives up if any of
        // them rules out the retry. A retry that fails schedules the next one.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DirectReconnectDelay).ConfigureAwait(false);

                if (_isRunning?.Invoke() != true)
                {
                    return;
                }

                CancellationToken cancellationToken;
                lock (_lock)
                {
                    if (_activeSessionId != sessionId)
                    {
                        return;
                    }

                    // Takes the token of the route set that is current now, not the one that
                    // existed when the retry was scheduled.
                    cancellationToken = _managerCts?.Token ?? CancellationToken.None;
                    // A route set without this CIDR ends the retry chain.
                    if (!_directRoutes.ContainsKey(cidr))
                    {
                        return;
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                _logger.LogDebug("正在重试直连站点 {SiteName}（{Cidr}）。", ResolveDisplayName(route, cidr), cidr);
                await ConnectDirectPeerAsync(sessionId, cidr, route, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "重连直连站点 {Cidr} 时发生异常。", cidr);
            }
        });
    }

    // 目的 IP 落在 Overlay 网内的流量只能走中转主连接，
    // 哪怕子网直连路由里恰好有覆盖它的 CIDR。
    private bool IsOverlayDestination(uint destinationAddress)
    {
        // No overlay, or an overlay with prefix length 0, counts as none. A /0 would otherwise
        // contain every address and send all traffic to the relay.
        if (_overlaySubnet is not { PrefixLength: > 0 } overlaySubnet)
        {
            return false;
        }

        return CidrHelper.Contains(overlaySubnet, destinationAddress);
    }

    private static bool TryCreatePrimaryRoute(SMuxStream? primaryStream, DrasaVexChacha20Crypto? primaryCrypto, out TunnelOutboundRoute route)
    {
        route = default;
        // A closed primary stream gives no route, so the caller sees false.
        if (primaryStream is not null && primaryCrypto is not null && !primaryStream.IsClosed)
        {
            route = new TunnelOutboundRoute(primaryStream, primaryCrypto);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The IP is trimmed and joined with the mask, so mask 24 gives ip/24. A blank IP or a mask of
    /// 33 returns null without parsing.
    /// </summary>
    private static CidrHelper.IPv4Subnet? TryParseOverlaySubnet(string networkIp, int networkMask)
    {
        if (string.IsNullOrWhiteSpace(networkIp) || networkMask is < 0 or > 32)
        {
            return null;
        }

        return CidrHelper.TryParse($"{networkIp.Trim()}/{networkMask}", out var subnet) ? subnet : null;
    }

    /// <summary>
    /// Returns false when the cached token or network IP is blank. The out strings are then empty,
    /// never null.
    /// </summary>
    private bool TryGetReconnectContext(out string token, out string networkIp, out long clusterId)
    {
        token = _cachedToken ?? string.Empty;
        networkIp = _cachedNetworkIp ?? string.Empty;
        clusterId = _cachedClusterId;
        return !string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(networkIp);
    }

    /// <summary>
    /// Uses the base exception's message when no SocketException is found. Otherwise a listed
    /// SocketError gets a readable reason and any other error keeps the socket message. Both forms
    /// end with the error name and its numeric ErrorCode in parentheses.
    /// </summary>
    internal static string DescribeFailure(Exception ex)
    {
        var socketException = FindSocketException(ex);
        if (socketException is null)
        {
            return ex.GetBaseException().Message;
        }

        string? reason = socketException.SocketErrorCode switch
        {
            SocketError.TimedOut => "连接超时，对方没有响应（多半是对方网络不允许从外面连进去）",
            SocketError.ConnectionRefused => "对方拒绝连接（端口没在监听）",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable => "网络不可达（本机可能没有可用的 IPv6）",
            SocketError.AddressFamilyNotSupported or SocketError.AddressNotAvailable => "本机不支持这种地址",
            _ => null
        };
        var detail = $"{socketException.SocketErrorCode} {socketException.ErrorCode}";
        return reason is null ? $"{socketException.Message}（{detail}）" : $"{reason}（{detail}）";
    }

    /// <summary>
    /// Walks the InnerException chain. At an AggregateException it searches each inner exception
    /// depth-first and stops there, returning null if none of them holds one.
    /// </summary>
    private static SocketException? FindSocketException(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketException)
            {
                return socketException;
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    if (FindSocketException(inner) is { } found)
                    {
                        return found;
                    }
                }

                return null;
            }
        }

        return null;
    }

    // 失败记录按“网段 + 端点”去重：只要端点没换，就只提示一次。
    private static string FailureKey(string cidr, TunnelDirectRoute route)
    {
        return cidr + "|" + FormatEndpoint(route);
    }

    private static string FormatEndpoint(TunnelDirectRoute route)
    {
        // An IP containing a colon, as IPv6 addresses do, is wrapped in brackets before the port.
        // Any other IP is joined to the port with a plain colon.
        return (route.Ip?.Contains(':') ?? false) ? $"[{route.Ip}]:{route.Port}" : $"{route.Ip}:{route.Port}";
    }

    // 优先用控制面发来的站点名；没有名字时才退回到网段。
    private static string ResolveDisplayName(TunnelDirectRoute route, string cidr)
    {
        return string.IsNullOrWhiteSpace(route.Name) ? cidr : route.Name;
    }
}
