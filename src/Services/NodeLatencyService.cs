/*
 * Measures round-trip time to a host with one ICMP ping. It returns milliseconds on success, and
 * null when the host is blank, the ping does not succeed within the timeout or the ping throws.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 节点连接时延服务实现
/// </summary>
public sealed class NodeLatencyService : INodeLatencyService
{
    /// <summary>
    /// Ping 超时时间（毫秒）
    /// </summary>
    private const int TimeoutMilliseconds = 3000;

    private readonly ILogger<NodeLatencyService> _logger;

    /// <summary>
    /// 使用指定的日志记录器初始化服务
    /// </summary>
    /// <param name="logger">日志记录器。</param>
    public NodeLatencyService(ILogger<NodeLatencyService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// ping 对应主机，成功时返回往返时延（毫秒），失败时返回 null。
    /// </summary>
    /// <param name="host">ip，不带端口</param>
    public async Task<long?> MeasureLatencyAsync(string host, CancellationToken cancellationToken = default)
    {
        // Blank input returns null without sending a ping.
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        try
        {
            using var ping = new Ping();
            // WaitAsync lets the caller's token end the wait; otherwise the 3000 ms ping timeout
            // bounds it.
            var reply = await ping.SendPingAsync(host, TimeoutMilliseconds).WaitAsync(cancellationToken);

            // Any status other than Success, such as a timeout, maps to null.
            return reply.Status is IPStatus.Success
                ? reply.RoundtripTime
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter keeps cancellation out of this catch so it reaches the caller; other
            // errors are logged and return null.
            _logger.LogDebug(ex, "节点延迟探测失败");
            return null;
        }
    }
}
