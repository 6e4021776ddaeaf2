/*
 * Tests the tunnel's data path: framing packets behind an 8-byte header, a stream processor that
 * rebuilds packets from arbitrary chunks and recovers after bytes that form no header, sealing
 * with a key made from a secret, and IPv4 CIDR parsing with destination lookup in raw packets.
 */
using System.Security.Cryptography;
using DrasaVex.Crypto;
using DrasaVex.Services.Network;
using DrasaVex.Services.Tunnel;

namespace DrasaVex.Tests;

public class TunnelDataPathTests
{
    [Fact]
    public void CodecGivesNoLengthForForeignHeadersAndRejectsTruncatedPackets()
    {
        var packet = TunnelPacketCodec.Encode(TunnelPacketCodec.CommandData, [1, 2, 3]);
        // Three payload bytes plus the 8-byte header give 11, and the header alone is enough to
        // know that length.
        Assert.Equal(11, TunnelPacketCodec.TryGetPacketLength(packet[..8]));
        Assert.Equal(new byte[] { 1, 2, 3 }, TunnelPacketCodec.Decode(packet));

        var wrongVersion = (byte[])packet.Clone();
        // Byte 4 is the version; an unknown value makes the header foreign, so no length is given.
        wrongVersion[4] = 9;
        Assert.Null(TunnelPacketCodec.TryGetPacketLength(wrongVersion[..8]));
        // A length below the header would make the reader loop on nothing; a huge one would stall it.
        Assert.Null(TunnelPacketCodec.TryGetPacketLength([0, 0, 0, 4, 1, 2, 0, 0]));
        // Read big-endian, the first four bytes give 4 in the line above, below the header size,
        // and 0x7F000000 here, far too large.
        Assert.Null(TunnelPacketCodec.TryGetPacketLength([0x7F, 0, 0, 0, 1, 2, 0, 0]));
        // Ten of the eleven bytes: Decode refuses a packet shorter than its stated length.
        Assert.Throws<InvalidDataException>(() => TunnelPacketCodec.Decode(packet[..10]));
    }

    [Fact]
    public void StreamProcessorSkipsACorruptHeaderAndDeliversTheNextPacket()
    {
        var payloads = new List<byte[]>();
        var processor = new TunnelStreamPacketProcessor(payloads.Add, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        var packet = TunnelPacketCodec.Encode(TunnelPacketCodec.CommandData, [1, 2, 3]);

        // Bytes that give no valid length are skipped. The real packet then arrives split after
        // five bytes, inside its header, and is delivered exactly once.
        processor.Append([0xFF, 0xFF, 0xFF, 0xFF, 9, 9, 9, 9, 9]);
        processor.Append(packet[..5]);
        processor.Append(packet[5..]);

        Assert.Equal([new byte[] { 1, 2, 3 }], payloads);
    }

    [Fact]
    public void CryptoOpensOnlyWhatTheSameSecretSealed()
    {
        using var crypto = DrasaVexChacha20Crypto.FromSecret("shared-secret");
        using var other = DrasaVexChacha20Crypto.FromSecret("another-secret");
        var sealedPacket = crypto.Encrypt("payload"u8);

        Assert.Equal("payload"u8.ToArray(), crypto.Decrypt(sealedPacket));
        // Encrypting the same bytes twice gives different output.
        Assert.NotEqual(sealedPacket, crypto.Encrypt("payload"u8));
        Assert.ThrowsAny<CryptographicException>(() => other.Decrypt(sealedPacket));
        // Flipping one bit of the last byte must make decryption fail.
        sealedPacket[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(sealedPacket));
        // Input shorter than Overhead cannot hold the bytes sealing adds and is refused as invalid
        // data.
        Assert.Throws<InvalidDataException>(() => crypto.Decrypt(new byte[DrasaVexChacha20Crypto.Overhead - 1]));
    }

    [Fact]
    public void CidrParsingMasksHostBitsAndRefusesMalformedText()
    {
        // Host bits are cleared: /15 keeps the top 15 bits, so the third octet becomes 0 and the
        // even second octet stays as it is.
        Assert.True(CidrHelper.TryParse("198.18.3.7/15", out var overlay));
        Assert.Equal("198.18.0.0/15", overlay.Cidr);
        Assert.True(CidrHelper.TryParse("0.0.0.0/0", out var everything));
        Assert.True(CidrHelper.Contains(everything, CidrHelper.ToUInt32(System.Net.IPAddress.Parse("8.8.8.8"))));
        // Text without a prefix is read as a single host with prefix 32.
        Assert.True(CidrHelper.TryParse("10.0.0.5", out var host));
        Assert.Equal(32, host.PrefixLength);

        Assert.True(CidrHelper.TryParse("10.1.0.0/16", out var wide));
        Assert.True(CidrHelper.TryParse("10.1.2.0/24", out var narrow));
        Assert.True(CidrHelper.TryParse("10.2.0.0/16", out var apart));
        Assert.True(CidrHelper.Overlap(wide, narrow) && CidrHelper.Overlap(narrow, wide));
        Assert.False(CidrHelper.Overlap(wide, apart));

        // Empty text, prefixes outside 0 to 32, a non-numeric prefix, IPv6 and a double prefix are
        // all refused.
        foreach (var bad in new[] { "", "10.0.0.0/33", "10.0.0.0/-1", "10.0.0.0/x", "fe80::1/64", "10.0.0.0/8/8" })
        {
            Assert.False(CidrHelper.TryParse(bad, out _), bad);
        }

        // 19 bytes is shorter than the 20-byte minimum IPv4 header, and a first nibble of 6 marks
        // IPv6, so both give no address.
        Assert.False(CidrHelper.TryGetIPv4DestinationAddress(new byte[19], out _));
        var ipv6 = new byte[40];
        ipv6[0] = 0x60;
        Assert.False(CidrHelper.TryGetIPv4DestinationAddress(ipv6, out _));
        // The destination read from the built packet must lie inside the /24 parsed above.
        Assert.True(CidrHelper.TryGetIPv4DestinationAddress(TunnelNetworkTests.Ipv4("10.0.0.1", "10.1.2.3", "x"), out var destination));
        Assert.True(CidrHelper.Contains(narrow, destination));
    }
}
