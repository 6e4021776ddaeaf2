using DotNetty.Buffers;

namespace DrasaVex.Smux;

/// <summary>
/// SMux 帧结构。
/// </summary>
public sealed class SMuxFrame
{
    /// <summary>
    /// 协议默认版本。
    /// </summary>
    public const byte DefaultVersion = 1;

    /// <summary>
    /// 协议版本。
    /// </summary>
    public byte Version = DefaultVersion;

    /// <summary>
    /// 命令类型。
    /// </summary>
    public byte Command;

    /// <summary>
    /// 载荷长度。
    /// </summary>
    public ushort Length;

    /// <summary>
    /// 流 ID。
    /// </summary>
    public uint StreamId;

    /// <summary>
    /// 载荷数据。
    /// </summary>
    public byte[]? Payload;
}
