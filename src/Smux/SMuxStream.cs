/*
 * Represents one multiplexed stream. Data sent on it is handed to the parent session for framing,
 * and the session pushes received data and the close signal back in through HandleData and
 * HandleClosed.
 */
namespace DrasaVex.Smux;

/// <summary>
/// 与 smux 语义一致的虚拟流，负责写入、接收和关闭事件。
/// </summary>
public sealed class SMuxStream
{
    private readonly SmuxSession session;

    internal SMuxStream(uint streamId, SmuxSession session)
    {
        StreamId = streamId;
        this.session = session;
    }

    /// <summary>
    /// 当前流的唯一标识。
    /// </summary>
    public uint StreamId { get; }

    /// <summary>
    /// 当前流是否已关闭。
    /// </summary>
    public bool IsClosed { get; private set; }

    /// <summary>
    /// 当前虚拟流收到推送数据后触发。
    /// </summary>
    public event Action<byte[]>? OnData;

    /// <summary>
    /// 当前虚拟流关闭后触发。
    /// </summary>
    public event Action? OnClosed;

    /// <summary>
    /// 通过父会话向当前流对应的虚拟连接写入数据。
    /// </summary>
    public Task SendAsync(byte[] data)
    {
        return session.SendPushAsync(this, data);
    }

    internal void HandleData(byte[] payload)
    {
        // Data arriving after close is dropped.
        if (IsClosed)
        {
            return;
        }

        OnData?.Invoke(payload);
    }

    internal void HandleClosed()
    {
        // OnClosed fires at most once, whichever of a FIN or session teardown comes first.
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;
        OnClosed?.Invoke();
    }
}
