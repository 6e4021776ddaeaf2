/*
 * Holds the stream table and stream id allocation for one multiplexed connection. A handler
 * attaches the channel context on activation, feeds it each decoded frame, and on deactivation
 * calls HandleSessionClosed then Detach. Incoming SYN, FIN and PSH frames create streams, remove
 * them and deliver data to them, while OpenStreamAsync and SendPushAsync write SYN and PSH frames
 * through the attached context. Clients allocate odd ids and servers even ids, both stepping by
 * two.
 */
using DotNetty.Transport.Channels;
using System.Collections.Concurrent;

namespace DrasaVex.Smux;

/// <summary>
/// 管理单个 TCP 连接内的多路流。
/// </summary>
public sealed class SmuxSession
{
    /// <summary>
    /// Default number of payload bytes per PSH frame; larger sends are split.
    /// </summary>
    public const int DefaultMaxFrameSize = 32768;

    private readonly bool isClient;
    private uint nextStreamId;
    /// <summary>
    /// Set once the id space is used up; every later allocation fails until HandleSessionClosed
    /// resets it.
    /// </summary>
    private bool goAway;

    /// <summary>
    /// Present only between Attach and Detach; the sending methods throw while it is null.
    /// </summary>
    private IChannelHandlerContext? context;
    private readonly ConcurrentDictionary<uint, SMuxStream> streams = new();
    /// <summary>
    /// Guards nextStreamId and goAway together so concurrent OpenStreamAsync calls get distinct
    /// ids.
    /// </summary>
    private readonly object streamIdLock = new();
    private int maxFrameSize = DefaultMaxFrameSize;

    /// <summary>
    /// 创建 SMux 会话。
    /// </summary>
    /// <param name="isClient">当前端点是否为客户端。</param>
    public SmuxSession(bool isClient = false)
    {
        this.isClient = isClient;
        nextStreamId = (uint)(isClient ? 1 : 0);
    }

    /// <summary>
    /// 远端创建新流后触发。
    /// </summary>
    public event Action<SMuxStream>? OnStreamOpened;

    /// <summary>
    /// 单帧数据片最大载荷长度。
    /// </summary>
    public int MaxFrameSize
    {
        get => maxFrameSize;
        set
        {
            // The upper bound matches the ushort Length header field, so every chunk size fits it.
            if (value is <= 0 or > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Max frame size must be between 1 and 65535.");
            }

            maxFrameSize = value;
        }
    }

    /// <summary>
    /// 当前会话是否已关闭。
    /// </summary>
    public bool IsClosed { get; private set; }

    internal void Attach(IChannelHandlerContext ctx)
    {
        context = ctx;
    }

    internal void Detach()
    {
        context = null;
    }

    /// <summary>
    /// 关闭底层 TCP 连接。
    /// </summary>
    public async Task CloseAsync()
    {
        // With a live channel, closing it brings the handler's ChannelInactive, which does the
        // session cleanup; otherwise the cleanup is done here directly.
        if (context is { Channel: { Active: true } channel })
        {
            await SmuxChannelSupport.CloseAsync(channel).ConfigureAwait(false);
        }
        else
        {
            HandleSessionClosed();
            Detach();
        }
    }

    /// <summary>
    /// 处理收到的 SMux 帧。
    /// </summary>
    public void HandleFrame(SMuxFrame frame)
    {
        // The commands are static fields, not constants, so they can't be case labels and are
        // matched with when guards; NOP and unknown commands are ignored.
        switch (frame.Command)
        {
            case var cmd when cmd == SMuxCommand.CMD_SYN:
                HandleSyn(frame.StreamId);
                break;
            case var cmd when cmd == SMuxCommand.CMD_FIN:
                HandleFin(frame.StreamId);
                break;
            case var cmd when cmd == SMuxCommand.CMD_PSH:
                HandlePush(frame);
                break;
            case var cmd when cmd == SMuxCommand.CMD_NOP:
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 会话断开时清理本地 stream 状态。
    /// </summary>
    public void HandleSessionClosed()
    {
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;

        // TryRemove makes each stream close only once, even if a FIN removes it at the same time.
        foreach (var streamId in streams.Keys)
        {
            if (streams.TryRemove(streamId, out var stream))
            {
                stream.HandleClosed();
            }
        }

        lock (streamIdLock)
        {
            // Resets numbering so the object can be attached to a fresh channel; IsClosed stays
            // true.
            nextStreamId = (uint)(isClient ? 1 : 0);
            goAway = false;
        }
    }

    /// <summary>
    /// 获取本地或远端已创建的流。
    /// </summary>
    public SMuxStream? GetStream(uint streamId)
    {
        return streams.TryGetValue(streamId, out var stream) ? stream : null;
    }

    /// <summary>
    /// 创建一个新的本地 stream 并发送 SYN。
    /// </summary>
    public async Task<SMuxStream> OpenStreamAsync()
    {
        if (context is null)
        {
            throw new InvalidOperationException("Session is not connected.");
        }

        var streamId = AllocateStreamId();
        var stream = new SMuxStream(streamId, this);
        // Added before the SYN goes out so a quick reply finds the stream; it fails if an incoming
        // SYN already created this id.
        if (!streams.TryAdd(streamId, stream))
        {
            throw new InvalidOperationException($"Stream {streamId} already exists.");
        }

        try
        {
            await SendFrameAsync(new SMuxFrame
            {
                Command = SMuxCommand.CMD_SYN,
                Length = 0,
                StreamId = streamId
            });
        }
        catch
        {
            // A failed SYN send removes the entry so the id isn't left in the table.
            streams.TryRemove(streamId, out _);
            throw;
        }

        return stream;
    }

    internal async Task SendPushAsync(SMuxStream stream, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (stream.IsClosed)
        {
            throw new InvalidOperationException("Cannot send data on a closed stream.");
        }

        // An empty array sends nothing, not even an empty frame.
        if (data.Length == 0)
        {
            return;
        }

        var ctx = context ?? throw new InvalidOperationException("Session is not connected.");
        var offset = 0;
        while (offset < data.Length)
        {
            // Example with the default 32768: 70000 bytes go out as frames of 32768, 32768 and
            // 4464 bytes, each awaited before the next.
            var chunkSize = Math.Min(maxFrameSize, data.Length - offset);
            // Only a single chunk covering all the data reuses the caller's array; other chunks
            // are copied.
            var chunk = chunkSize == data.Length
                ? data
                : data.AsSpan(offset, chunkSize).ToArray();
            var frame = new SMuxFrame
            {
                Command = SMuxCommand.CMD_PSH,
                Length = (ushort)chunkSize,
                StreamId = stream.StreamId,
                Payload = chunk
            };

            await ctx.WriteAndFlushAsync(frame);
            offset += chunkSize;
        }
    }

    internal async Task SendFrameAsync(SMuxFrame frame)
    {
        var ctx = context ?? throw new InvalidOperationException("Session is not connected.");
        await ctx.WriteAndFlushAsync(frame);
    }

    private uint AllocateStreamId()
    {
        lock (streamIdLock)
        {
            if (goAway)
            {
                throw new InvalidOperationException("Stream id exhausted, start a new session.");
            }

            // Detects wrap-around: for a client at 4294967295, adding 2 gives 1, so allocation
            // stops there; the last client id handed out is 4294967293.
            if (nextStreamId + 2 < nextStreamId)
            {
                goAway = true;
                throw new InvalidOperationException("Stream id exhausted, start a new session.");
            }

            var streamId = nextStreamId;
            nextStreamId += 2;
            return streamId;
        }
    }

    private void HandleSyn(uint streamId)
    {
        // A repeated SYN for a known id returns the existing stream and still raises
        // OnStreamOpened.
        var stream = streams.GetOrAdd(streamId, id => new SMuxStream(id, this));
        OnStreamOpened?.Invoke(stream);
    }

    private void HandleFin(uint streamId)
    {
        // A FIN for an unknown or already removed id is ignored.
        if (streams.TryRemove(streamId, out var stream))
        {
            stream.HandleClosed();
        }
    }

    private void HandlePush(SMuxFrame frame)
    {
        // Empty PSH frames and frames for streams not in the table are dropped without error.
        if (frame.Payload is null || frame.Payload.Length == 0)
        {
            return;
        }

        if (!streams.TryGetValue(frame.StreamId, out var stream))
        {
            return;
        }

        stream.HandleData(frame.Payload);
    }
}
