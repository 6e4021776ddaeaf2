/*
 * Sends a NOP frame on stream 0 whenever the IdleStateHandler ahead of it reports reader, writer
 * or combined idleness, so quiet connections keep carrying traffic.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;

namespace DrasaVex.Smux;

/// <summary>
/// 基于 DotNetty 的 IdleState 事件生成 SMux 心跳帧。
/// </summary>
public sealed class SMuxHeartbeatHandler : ChannelHandlerAdapter
{
    /// <inheritdoc />
    public override void UserEventTriggered(IChannelHandlerContext context, object evt)
    {
        // This override never calls the base method, so no user event, idle or not, reaches later
        // handlers.
        if (evt is IdleStateEvent)
        {
            var heartbeat = new SMuxFrame
            {
                Command = SMuxCommand.CMD_NOP,
                Length = 0,
                StreamId = 0,
                Payload = Array.Empty<byte>()
            };

            context.WriteAndFlushAsync(heartbeat);
        }
    }
}
