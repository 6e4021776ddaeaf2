/*
 * Shuts down a DotNetty event loop group with one fixed pair of settings, a 100 ms quiet period
 * and a 1 second timeout, for every caller of this helper.
 */
using DotNetty.Transport.Channels;

namespace DrasaVex.Smux;

/// <summary>
/// SMUX 事件循环组关闭支持
/// </summary>
internal static class SmuxEventLoopSupport
{
    internal static readonly TimeSpan ShutdownQuietPeriod = TimeSpan.FromMilliseconds(100);
    internal static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// 优雅关闭事件循环组，使用统一的超时参数
    /// </summary>
    internal static Task ShutdownGracefullyAsync(IEventLoopGroup group)
    {
        return group.ShutdownGracefullyAsync(ShutdownQuietPeriod, ShutdownTimeout);
    }
}
