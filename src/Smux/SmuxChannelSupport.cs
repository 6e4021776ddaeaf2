/*
 * Takes the IdleStateHandler out of the channel's pipeline before closing it, so no idle timeout
 * fires during the close. The task ends only after the channel's close completion. A channel that
 * is already inactive is returned from untouched.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;

namespace DrasaVex.Smux;

/// <summary>
/// SMUX Channel 关闭支持
/// </summary>
internal static class SmuxChannelSupport
{
    /// <summary>
    /// 关闭 Channel，移除 IdleStateHandler 以避免误报空闲超时
    /// </summary>
    internal static async Task CloseAsync(IChannel channel)
    {
        if (!channel.Active)
        {
            return;
        }

        RemoveIdleStateHandler(channel.Pipeline);
        await channel.CloseAsync().ConfigureAwait(false);
        await channel.CloseCompletion.ConfigureAwait(false);
    }

    internal static void RemoveIdleStateHandler(IChannelPipeline pipeline)
    {
        IdleStateHandler? handler = pipeline.Get<IdleStateHandler>();
        if (handler != null)
        {
            pipeline.Remove(handler);
        }
    }
}
