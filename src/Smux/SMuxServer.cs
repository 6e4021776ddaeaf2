/*
 * Accepts SMux connections on a TCP port and keeps a set of live sessions. StartAsync binds a
 * listener whose child channels each get the same pipeline as the client, with a server handler
 * that adds its session to the set on activation, removes it on deactivation and raises the
 * connect and disconnect events. StopAsync and DisposeAsync share CloseListenerAndSessionsAsync,
 * which closes the listener before the sessions. Only disposal shuts down the two event loop
 * groups.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using System.Net;
using System.Collections.Concurrent;

namespace DrasaVex.Smux;

/// <summary>
/// 基于 DotNetty 的 SMux TCP 服务端。
/// </summary>
public sealed class SMuxServer : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The boss group accepts connections and the worker group runs each accepted channel's
    /// pipeline, so session callbacks arrive on worker threads.
    /// </summary>
    private readonly IEventLoopGroup bossGroup = new MultithreadEventLoopGroup();
    private readonly IEventLoopGroup workerGroup = new MultithreadEventLoopGroup();
    /// <summary>
    /// Used as a concurrent set: the byte value is ignored and only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<SmuxSession, byte> sessions = new();
    /// <summary>
    /// Idle seconds before a heartbeat is sent on an accepted connection.
    /// </summary>
    private readonly int keepAliveInterval = 10;

    private IChannel? channel;
    private int disposed;
    private readonly int port;
    private readonly IPAddress bindAddress;

    /// <summary>
    /// 创建 SMux 服务端。
    /// </summary>
    /// <param name="port">监听端口。</param>
    /// <param name="bindAddress">绑定地址，默认监听所有网卡。</param>
    public SMuxServer(int port, IPAddress? bindAddress = null)
    {
        this.port = port;
        this.bindAddress = bindAddress ?? IPAddress.Any;
    }

    /// <summary>
    /// 当前已建立连接的 SMux 会话快照。
    /// </summary>
    public IReadOnlyCollection<SmuxSession> Sessions => sessions.Keys.ToArray();

    /// <summary>
    /// 当前在线会话数量。
    /// </summary>
    public int SessionCount => sessions.Count;

    /// <summary>
    /// 服务端是否已经启动。
    /// </summary>
    public bool IsStarted => channel is { Active: true };

    /// <summary>
    /// 服务端实际绑定端口。
    /// </summary>
    public int BoundPort => (channel?.LocalAddress as IPEndPoint)?.Port ?? port;

    /// <summary>
    /// 会话建立后触发。
    /// </summary>
    public event Action<SmuxSession>? OnSessionConnected;

    /// <summary>
    /// 会话断开后触发。
    /// </summary>
    public event Action<SmuxSession>? OnSessionDisconnected;

    /// <summary>
    /// 释放服务端资源。
    /// </summary>
    public async Task DisposeAsync()
    {
        // Only the first caller flips 0 to 1 and proceeds; repeated or concurrent calls return at
        // once.
        if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0)
        {
            return;
        }

        await CloseListenerAndSessionsAsync().ConfigureAwait(false);
        await SmuxEventLoopSupport.ShutdownGracefullyAsync(bossGroup).ConfigureAwait(false);
        await SmuxEventLoopSupport.ShutdownGracefullyAsync(workerGroup).ConfigureAwait(false);
    }

    /// <summary>
    /// 释放服务端资源。
    /// </summary>
    public void Dispose()
    {
        DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 启动 TCP 监听。
    /// </summary>
    public async Task StartAsync()
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        // A restart is allowed after StopAsync, because closing the listener leaves channel null.
        if (channel is { Active: true })
        {
            throw new InvalidOperationException("Server is already started.");
        }

        var bootstrap = new ServerBootstrap()
            .Group(bossGroup, workerGroup)
            .Channel<TcpServerSocketChannel>()
            .ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
            {
                var pipeline = channel.Pipeline;
                pipeline.AddLast(new SMuxFrameDecoder());
                pipeline.AddLast(new SMuxFrameEncoder());
                pipeline.AddLast(new IdleStateHandler(keepAliveInterval, keepAliveInterval, keepAliveInterval));
                pipeline.AddLast(new SMuxHeartbeatHandler());
                pipeline.AddLast(new SMuxServerHandler(RegisterSession, UnregisterSession));
            }));

        // A bind failure such as a port in use propagates and leaves channel unchanged.
        channel = await bootstrap.BindAsync(bindAddress, port).ConfigureAwait(false);
    }

    /// <summary>
    /// 停止监听并关闭所有活动会话。
    /// </summary>
    public async Task StopAsync()
    {
        if (disposed != 0)
        {
            return;
        }

        await CloseListenerAndSessionsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Also used by DisposeAsync, which has already marked the server disposed.
    /// </summary>
    private async Task CloseListenerAndSessionsAsync()
    {
        var currentChannel = channel;
        // Clearing the field first makes IsStarted false and lets a later StartAsync bind again.
        channel = null;
        if (currentChannel is not null)
        {
            await SmuxChannelSupport.CloseAsync(currentChannel).ConfigureAwait(false);
        }

        // The snapshot is taken after the listener is closed; each session closed here later
        // removes itself through UnregisterSession.
        var activeSessions = sessions.Keys.ToArray();
        if (activeSessions.Length == 0)
        {
            return;
        }

        // Sessions close concurrently and the method waits for all of them.
        await Task.WhenAll(activeSessions.Select(session => session.CloseAsync()));
    }

    private void RegisterSession(SmuxSession session)
    {
        // TryAdd ignores a repeated add of the same session.
        sessions.TryAdd(session, 0);
        OnSessionConnected?.Invoke(session);
    }

    private void UnregisterSession(SmuxSession session)
    {
        sessions.TryRemove(session, out _);
        OnSessionDisconnected?.Invoke(session);
    }
}
