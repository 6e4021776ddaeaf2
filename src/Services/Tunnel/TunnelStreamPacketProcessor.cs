/*
 * Rebuilds tunnel frames from a byte stream that may split or merge them, and hands each data
 * payload to the callback given at construction. Append adds bytes to the buffer under a lock and
 * drains every complete frame. Partial frames wait for the next Append, and Clear discards
 * whatever is buffered. TunnelPacketCodec reads the frame length from the header and decodes the
 * frame. Non-data commands are logged and dropped, and decode or callback errors are logged
 * without stopping the loop.
 */
using System.IO;
using DrasaVex.Models;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 隧道数据面的报文重组与分发核心。
/// </summary>
internal sealed class TunnelStreamPacketProcessor
{
    private Action<byte[]> _onDataPayload;
    private ILogger _logger;
    // 接收缓冲区（由 _bufferLock 保护）
    private readonly List<byte> _receiveBuffer;
    private readonly object _bufferLock;

    public TunnelStreamPacketProcessor(Action<byte[]> onDataPayload, ILogger logger)
    {
        this._onDataPayload = onDataPayload;
        this._logger = logger;
        this._receiveBuffer = new List<byte>();
        this._bufferLock = new object();
    }

    public void Append(byte[] data)
    {
        // An empty chunk cannot complete a frame, so it skips the lock and the parse.
        if (data.Length == 0)
        {
            return;
        }

        lock (_bufferLock)
        {
            // 将新接收到的数据追加到末尾
            _receiveBuffer.AddRange(data);
            // 处理缓冲区中的所有完整报文
            ProcessReceiveBuffer();
        }
    }

    /// <summary>
    /// Drops any partial frame, so the next Append starts parsing from an empty buffer.
    /// </summary>
    public void Clear()
    {
        lock (_bufferLock)
        {
            _receiveBuffer.Clear();
        }
    }

    // 循环解析和处理接收缓冲中的所有完整报文
    private void ProcessReceiveBuffer()
    {
        while (_receiveBuffer.Count >= TunnelPacketCodec.HeaderLength)
        {
            // A header that gives no length is not ours: one byte is skipped and parsing realigns on
            // the next header. An incomplete frame stops parsing here; the bytes stay buffered until
            // more data arrives.
            int? packetLength = TunnelPacketCodec.TryGetPacketLength(_receiveBuffer.GetRange(0, TunnelPacketCodec.HeaderLength).ToArray());
            if (packetLength is null)
            {
                _receiveBuffer.RemoveAt(0);
                continue;
            }

            // The length covers the whole frame including its header, since the frame is cut from
            // offset 0.
            if (_receiveBuffer.Count < packetLength.Value)
            {
                // 当前缓冲区不包含完整报文，退出循环等待更多数据
                break;
            }

            // 提取一个完整报文
            byte[] packet = _receiveBuffer.GetRange(0, packetLength.Value).ToArray();
            // 从缓冲区移除已处理的报文（无论成功与否）
            _receiveBuffer.RemoveRange(0, packetLength.Value);

            // stream 数据面只转发数据命令（0x02）报文，其余命令报文直接忽略。
            if (packet[5] != TunnelPacketCodec.CommandData)
            {
                _logger.LogWarning("收到非数据命令报文 0x{Command:X2}，已忽略。", packet[5]);
                continue;
            }

            try
            {
                byte[] payload = TunnelPacketCodec.Decode(packet);
                // Invoked while _bufferLock is held, so payloads are delivered one at a time in
                // arrival order.
                _onDataPayload(payload);
            }
            catch (InvalidDataException ex)
            {
                _logger.LogWarning(ex, "收到无效 stream 报文，已丢弃。");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "处理 stream 报文时发生异常。");
            }
        }
    }
}
