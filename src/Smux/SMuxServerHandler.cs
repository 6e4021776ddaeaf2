/*
 * Ties one server-side SmuxSession to one accepted channel. Activation attaches the context and
 * reports the session, every decoded frame goes to the session, and deactivation closes its
 * streams, detaches the context and reports the disconnect.
 */
using DotNetty.Transport.Channels;

namespace DrasaVex.Smux;

/// <summary>
/// 绑定 DotNetty 管线与 SMux 会话生命周期。
/// </summary>
public sealed class SMuxServerHandler : SimpleChannelInboundHandler<SMuxFrame>
{
    private Action<SmuxSession>? onConnected;
    private Action<SmuxSession>? onDisconnected;
    private readonly SmuxSession session;

    /// <summary>
    /// 创建 DotNetty SMux 服务端处理器。
    /// </summary>
    /// <param name="onConnected">Channel 激活后的回调。</param>
    /// <param name="onDisconnected">Channel 断开后的回调。</param>
    public SMuxServerHandler(Action<SmuxSession> onConnected, Action<SmuxSession> onDisconnected)
    {
        this.onConnected = onConnected;
        this.onDisconnected = onDisconnected;
        // isClient false makes locally opened stream ids even, starting at 0.
        session = new SmuxSession(isClient: false);
    }

    /// <summary>
    /// 当前处理器关联的 SMux 会话。
    /// </summary>
    public SmuxSession Session => session;

    /// <inheritdoc />
    public override void ChannelActive(IChannelHandlerContext context)
    {
        session.Attach(context);
        onConnected?.Invoke(session);
        base.ChannelActive(context);
    }

    /// <inheritdoc />
    protected override void ChannelRead0(IChannelHandlerContext ctx, SMuxFrame msg)
    {
        session.HandleFrame(msg);
    }

    /// <inheritdoc />
    public override void ChannelInactive(IChannelHandlerContext context)
    {
        // Streams are closed before the context is cleared, and the disconnect callback then sees
        // a session already marked closed.
        session.HandleSessionClosed();
        session.Detach();
        onDisconnected?.Invoke(session);
        base.ChannelInactive(context);
    }
}
