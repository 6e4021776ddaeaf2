/*
 * Asynchronous latency check for a single host, accepting a cancellation token.
 */
namespace DrasaVex.Services;

public interface INodeLatencyService
{
    /// <summary>
    /// 返回节点延迟毫秒数；无法测得时返回 null。
    /// </summary>
    Task<long?> MeasureLatencyAsync(string host, CancellationToken cancellationToken = default);
}
