/*
 * Turns inbound bytes into SMuxFrame objects, one frame per Decode call, waiting until a full
 * header and payload are buffered. A bad version byte closes the channel and stops all further
 * decoding.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;

namespace DrasaVex.Smux;

/// <summary>
/// SMux 帧结构：
/// [Version(1)][Cmd(1)][Length(2, little-endian)][StreamId(4, little-endian)][Payload...]
/// </summary>
public sealed class SMuxFrameDecoder : ByteToMessageDecoder {
    private const int HeaderLength = 8;
    /// <summary>
    /// Set after a version error so later Decode calls ignore any bytes left in the buffer.
    /// </summary>
    private bool closed;

    protected override void Decode(
        DotNetty.Transport.Channels.IChannelHandlerContext context,
        IByteBuffer input,
        List<object> output)
    {
        if (closed)
        {
            return;
        }

        if (input.ReadableBytes < HeaderLength)
        {
            return;
        }

        // The mark lets an incomplete payload rewind to the start of the header.
        input.MarkReaderIndex();

        byte version = input.ReadByte();
        if (version != SMuxFrame.DefaultVersion)
        {
            closed = true;
            context.CloseAsync();
            throw new CorruptedFrameException($"Invalid Version: {version}");
        }

        byte cmd = input.ReadByte();
        ushort length = input.ReadUnsignedShortLE();
        uint streamId = input.ReadUnsignedIntLE();

        // Example: the header says length 10 but only 5 payload bytes are buffered, so the reader
        // rewinds and the frame is retried when more data arrives.
        if (input.ReadableBytes < length)
        {
            input.ResetReaderIndex();
            return;
        }

        // A zero-length frame carries a null payload.
        byte[]? payload = null;
        if (length > 0)
        {
            payload = new byte[length];
            input.ReadBytes(payload);
        }

        output.Add(new SMuxFrame
        {
            Version = version,
            Command = cmd,
            Length = length,
            StreamId = streamId,
            Payload = payload
        });
    }
}
