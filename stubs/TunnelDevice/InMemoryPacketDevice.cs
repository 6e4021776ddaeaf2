// Stand-in for the Wintun virtual adapter (a device this machine lacks): the packets "the system"
// sends into the adapter are injected here, and the packets the tunnel hands to the system are kept.
using System.Threading.Channels;
using DrasaVex.Services.Tunnel;

namespace DrasaVex.Stubs;

public sealed class InMemoryPacketDevice : ITunnelPacketDevice
{
    private Channel<byte[]> _fromSystem = Channel.CreateUnbounded<byte[]>();

    /// <summary>What the tunnel wrote to the system, in order.</summary>
    public Channel<byte[]> Sent { get; } = Channel.CreateUnbounded<byte[]>();

    public string? Address { get; private set; }

    public int PrefixLength { get; private set; }

    public IReadOnlyCollection<string> Routes { get; private set; } = [];

    public bool IsOpen { get; private set; }

    /// <summary>Plays the system sending a packet into the adapter.</summary>
    public void Inject(byte[] packet) => _fromSystem.Writer.TryWrite(packet);

    public void Open(string address, int prefixLength)
    {
        _fromSystem = Channel.CreateUnbounded<byte[]>();
        Address = address;
        PrefixLength = prefixLength;
        IsOpen = true;
    }

    public void SetRoutes(IReadOnlyCollection<string> cidrs) => Routes = cidrs.ToArray();

    public ValueTask<byte[]> ReadPacketAsync(CancellationToken cancellationToken) => _fromSystem.Reader.ReadAsync(cancellationToken);

    public void WritePacket(ReadOnlySpan<byte> packet) => Sent.Writer.TryWrite(packet.ToArray());

    public void Close()
    {
        IsOpen = false;
        Routes = [];
        _fromSystem.Writer.TryComplete();
    }
}
