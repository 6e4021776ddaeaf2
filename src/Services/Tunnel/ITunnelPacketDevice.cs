namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 虚拟网卡：隧道从这里读取本机发往组网的 IP 报文，并把收到的报文写回系统。
/// </summary>
public interface ITunnelPacketDevice
{
    /// <summary>
    /// Brings the adapter up with this device's overlay address.
    /// </summary>
    void Open(string address, int prefixLength);

    /// <summary>
    /// Routes exactly these subnets into the adapter, replacing the previous set.
    /// </summary>
    void SetRoutes(IReadOnlyCollection<string> cidrs);

    /// <summary>
    /// The next IP packet the system sent into the adapter.
    /// </summary>
    ValueTask<byte[]> ReadPacketAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Hands one received IP packet to the system.
    /// </summary>
    void WritePacket(ReadOnlySpan<byte> packet);

    /// <summary>
    /// Removes the routes and takes the adapter down; a pending read ends.
    /// </summary>
    void Close();
}
