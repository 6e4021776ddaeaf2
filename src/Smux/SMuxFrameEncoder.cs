/*
 * Writes each outgoing SMuxFrame as the 8-byte little-endian header followed by the payload bytes,
 * the same layout SMuxFrameDecoder reads.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;

namespace DrasaVex.Smux;

/// <summary>
/// SMux 帧结构：
/// [Version(1)][Cmd(1)][Length(2, little-endian)][StreamId(4, little-endian)][Payload...]
/// </summary>
public sealed class SMuxFrameEncoder : MessageToByteEncoder<SMuxFrame> {
    protected override void Encode(
        DotNetty.Transport.Channels.IChannelHandlerContext context,
        SMuxFrame message,
        IByteBuffer output)
    {
        output.WriteByte(message.Version);
        output.WriteByte(message.Command);
        // The header length comes from the Length field, not from the payload, so senders must set
        // it to the payload size.
        WriteUInt16LittleEndian(output, message.Length);
        WriteUInt32LittleEndian(output, message.StreamId);

        if (message.Payload is not null && message.Payload.Length > 0)
        {
            output.WriteBytes(message.Payload);
        }
    }

    private static void WriteUInt16LittleEndian(IByteBuffer output, ushort value)
    {
        // Low byte first: 0x1234 is written as 0x34 then 0x12.
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }

    private static void WriteUInt32LittleEndian(IByteBuffer output, uint value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)(value >> 16));
        output.WriteByte((byte)(value >> 24));
    }
}
