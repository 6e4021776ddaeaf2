/*
 * Connects to a remote SMux endpoint over TCP on a single event loop and exposes the resulting
 * session. ConnectAsync builds a pipeline of frame decoder, frame encoder, idle timer, heartbeat
 * writer and client handler. The handler's activation callback binds the session and completes the
 * task that ConnectAsync awaits, and its deactivation callback unbinds it. Streams opened by the
 * remote side are forwarded from the bound session to this client's OnStreamOpened event.
 * DisconnectAsync and DisposeAsync share CloseConnectionAsync, and only disposal shuts the event
 * loop down.
 */
using DotNetty.Buffers;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using System.Net;

namespace DrasaVex.Smux;

/// <summary>
/// DotNetty 版 SMux 客户端。
/// </summary>
public sealed class SMuxClient : IAsyncDisposable, IDisposable
{
    private readonly string host;
    private readonly int port;

    /// <summary>
    /// One event loop thread runs every connection this client makes, including the handler
    /// callbacks that set _channel and session.
    /// </summary>
    private readonly IEventLoopGroup workerGroup = new SingleThreadEventLoop();
    /// <summary>
    /// Seconds of read, write or combined idleness before IdleStateHandler raises an event and the
    /// heartbeat handler sends a NOP frame.
    /// </summary>
    private readonly int keepAliveInterval = 3;

    private IChannel? _channel;
    private SmuxSession? session;
    /// <summary>
    /// 0 while usable and 1 once DisposeAsync has started; it is changed only through
    /// Interlocked.CompareExchange, so disposal runs once.
    /// </summary>
    private int disposed;

    /// <summary>
    /// 创建 SMux 客户端。
    /// </summary>
    /// <param name="host">远端主机。</param>
    /// <param name="port">远端端口。</param>
    public SMuxClient(string host, int port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        this.host = host;
        this.port = port;
    }

    /// <summary>
    /// 当前连接产生的 SMux 会话。
    /// </summary>
    public SmuxSession? Session => session;

    /// <summary>
    /// 当前是否已连接且会话可用。
    /// </summary>
    public bool IsConnected => session is { IsClosed: false } && _channel is { Active: true };

    /// <summary>
    /// 会话建立后触发。
    /// </summary>
    public event Action<SmuxSession>? OnConnected;

    /// <summary>
    /// 会话断开后触发。
    /// </summary>
    public event Action<SmuxSession>? OnDisconnected;

    /// <summary>
    /// 远端创建新流后触发。
    /// </summary>
    public event Action<SmuxSession, SMuxStream>? OnStreamOpened;

    /// <summary>
    /// 连接远端并完成 SMux 会话初始化。
    /// </summary>
    /// <param name="cancellationToken">取消令牌。</param>
    public async Task<SmuxSession> ConnectAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        if (IsConnected)
        {
            throw new InvalidOperationException("Client is already connected.");
        }

        // Completed by the handler when the channel becomes active, not when the TCP connect
        // returns; asynchronous continuations keep the caller's code off the event loop thread.
        var connectTcs = new TaskCompletionSource<SmuxSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling the token cancels only the wait for the session; the registration is removed
        // when the method returns.
        using var registration = cancellationToken.Register(() => connectTcs.TrySetCanceled(cancellationToken));

        var bootstrap = new Bootstrap()
            .Group(workerGroup)
            .Channel<TcpSocketChannel>()
            .Option(ChannelOption.TcpNodelay, true)
            .Handler(new ActionChannelInitializer<IChannel>(channel =>
            {
                var pipeline = channel.Pipeline;
                pipeline.AddLast(new SMuxFrameDecoder());
                pipeline.AddLast(new SMuxFrameEncoder());
                pipeline.AddLast(new IdleStateHandler(keepAliveInterval, keepAliveInterval, keepAliveInterval));
                pipeline.AddLast(new SMuxHeartbeatHandler());
                // A new handler, and so a new SmuxSession, is created for each channel; the first
                // callback runs from ChannelActive and the second from ChannelInactive.
                pipeline.AddLast(new SMuxClientHandler(connectedSession =>
                {
                    _channel = channel;
                    BindSession(connectedSession);
                    connectTcs.TrySetResult(connectedSession);
                    OnConnected?.Invoke(connectedSession);
                }, disconnectedSession =>
                {
                    UnbindSession(disconnectedSession);
                    _channel = null;
                    OnDisconnected?.Invoke(disconnectedSession);
                }));
            }));

        try
        {
            var channel = IPAddress.TryParse(host, out var ipAddress)
                ? await bootstrap.ConnectAsync(ipAddress, port).ConfigureAwait(false)
                : await bootstrap.ConnectAsync(host, port).ConfigureAwait(false);
            _channel = channel;
        }
        catch
        {
            // On connect failure the exception propagates and the session task is never awaited.
            _channel = null;
            throw;
        }

        // Waits until ChannelActive has bound the session, which can come after the connect await
        // above.
        return await connectTcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// 关闭当前会话和连接。
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (disposed != 0)
        {
            return;
        }

        await CloseConnectionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the session or, before one exists, the bare channel. Also used by DisposeAsync, which has
    /// already marked the client disposed.
    /// </summary>
    private async Task CloseConnectionAsync()
    {
        // With a session bound, closing it closes the channel, and the disconnect callback then
        // clears session and _channel.
        var currentSession = session;
        if (currentSession is not null)
        {
            await currentSession.CloseAsync().ConfigureAwait(false);
            return;
        }

        // Before a session is bound only the raw channel exists, so it is taken, cleared here and
        // closed directly.
        var channel = _channel;
        _channel = null;
        if (channel is not null)
        {
            await SmuxChannelSupport.CloseAsync(channel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 释放客户端资源。
    /// </summary>
    public async Task DisposeAsync()
    {
        // Only the first caller flips 0 to 1 and proceeds; repeated or concurrent calls return at
        // once.
        if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0)
        {
            return;
        }

        await CloseConnectionAsync().ConfigureAwait(false);
        // The event loop is shut down only after the connection close has been awaited.
        await SmuxEventLoopSupport.ShutdownGracefullyAsync(workerGroup).ConfigureAwait(false);
    }

    /// <summary>
    /// 释放客户端资源。
    /// </summary>
    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous disposal finishes.
        DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await DisposeAsync().ConfigureAwait(false);
    }

    private void BindSession(SmuxSession connectedSession)
    {
        session = connectedSession;
        connectedSession.OnStreamOpened += HandleStreamOpened;
    }

    private void UnbindSession(SmuxSession disconnectedSession)
    {
        disconnectedSession.OnStreamOpened -= HandleStreamOpened;
        // A disconnect from an older session leaves a newer bound session in place; only the
        // matching instance is cleared.
        if (session == disconnectedSession)
        {
            session = null;
        }
    }

    private void HandleStreamOpened(SMuxStream stream)
    {
        // Reads the field once; when no session is bound the stream event is dropped.
        var currentSession = session;
        if (currentSession is not null)
        {
            OnStreamOpened?.Invoke(currentSession, stream);
        }
    }
}
