using System.Buffers.Binary;
using System.IO;
using DrasaVex.Crypto;

namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 隧道报文编解码。报文头 8 字节：
/// [0..3] 报文总长度（含报文头，大端） | [4] 版本 1 | [5] 命令 | [6..7] 保留为 0。
/// </summary>
public static class TunnelPacketCodec
{
    public const int HeaderLength = 8;
    public const byte Version = 1;

    /// <summary>客户端握手：加密的 {token, ip, cluster_id}。</summary>
    public const byte CommandHello = 0x01;

    /// <summary>数据：加密的 IP 报文。</summary>
    public const byte CommandData = 0x02;

    /// <summary>节点对握手的应答：加密的 1 字节状态，0 为接受。</summary>
    public const byte CommandHelloAck = 0x03;

    /// <summary>
    /// Largest payload: a 64 KiB IP packet plus the crypto overhead.
    /// </summary>
    public const int MaxPayloadLength = ushort.MaxValue + DrasaVexChacha20Crypto.Overhead;

    /// <summary>
    /// The whole packet length the header announces, or null when the header is not one of ours (wrong
    /// version, or a length outside 8 .. 8 + <see cref="MaxPayloadLength"/>).
    /// </summary>
    public static int? TryGetPacketLength(byte[] header)
    {
        if (header.Length < HeaderLength || header[4] != Version)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        return length is < HeaderLength or > HeaderLength + MaxPayloadLength ? null : (int)length;
    }

    public static byte[] Encode(byte command, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadLength)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), $"报文过长：{payload.Length} 字节。");
        }

        var packet = new byte[HeaderLength + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)packet.Length);
        packet[4] = Version;
        packet[5] = command;
        payload.CopyTo(packet.AsSpan(HeaderLength));
        return packet;
    }

    /// <summary>
    /// Returns the payload of one whole packet; throws <see cref="InvalidDataException"/> when the header
    /// does not describe exactly this array.
    /// </summary>
    public static byte[] Decode(byte[] packet)
    {
        if (packet.Length < HeaderLength || TryGetPacketLength(packet) != packet.Length)
        {
            throw new InvalidDataException($"报文头与报文长度 {packet.Length} 不符。");
        }

        return packet[HeaderLength..];
    }
}
