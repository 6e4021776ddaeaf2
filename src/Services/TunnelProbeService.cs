using System.Diagnostics;
using System.Net.Sockets;
using DrasaVex.Models;
using DrasaVex.Services.Network;

namespace DrasaVex.Services;

/// <summary>
/// 组网内的连通性探测：TCP 建链及其耗时，以及站点网段内的主机扫描。
/// </summary>
public sealed class TunnelProbeService : ITunnelProbeService
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Ports tried on each scanned host; a host that accepts or actively refuses any of them answers.
    /// </summary>
    private static readonly int[] ScanPorts = [80, 443, 22, 445, 3389];

    private const int MaxScanHosts = 1024;
    /// <summary>
    /// Each host tries its five ports at once, taking at most about 1.5 s. 1024 hosts, 64 at a
    /// time, make 16 rounds, or about 24 s at worst.
    /// </summary>
    private const int ScanConcurrency = 64;

    /// <summary>
    /// A timed TCP connect; every failure, a timeout or cancellation included, is "not connected".
    /// </summary>
    public async Task<TunnelProbeResult> ProbeAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        // A port that actively refuses counts as not connected here, unlike in the scan.
        var (connected, _, latency) = await ConnectAsync(host, port, ProbeTimeout, cancellationToken).ConfigureAwait(false);
        return new TunnelProbeResult(connected, latency);
    }

    /// <summary>
    /// Enumerates the hosts of the comma-separated subnets (network and broadcast addresses left out,
    /// at most 1024 hosts) and checks them 64 at a time.
    /// </summary>
    public async Task<IReadOnlyList<SiteHostScanItem>> ScanHostsAsync(string cidrs, CancellationToken cancellationToken = default)
    {
        // Invalid entries are skipped and hosts of overlapping subnets are deduplicated before the
        // cap. All of it is lazy, so Take stops the enumeration at 1024 hosts.
        var hosts = cidrs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(cidr => CidrHelper.TryParse(cidr, out var subnet) ? subnet : (CidrHelper.IPv4Subnet?)null)
            .Where(subnet => subnet is not null)
            .SelectMany(subnet => EnumerateHosts(subnet!.Value))
            .Distinct()
            .Take(MaxScanHosts)
            .ToList();

        using var slots = new SemaphoreSlim(ScanConcurrency);
        var items = await Task.WhenAll(hosts.Select(async address =>
        {
            // Kept outside the try so a cancelled wait never releases a slot it did not take.
            await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var host = CidrHelper.ToAddress(address).ToString();
                var attempts = await Task.WhenAll(ScanPorts.Select(port => ConnectAsync(host, port, ScanTimeout, cancellationToken)))
                    .ConfigureAwait(false);
                // A refusal also proves the host is up. The latency is that of the fastest answer,
                // or 0 when nothing answered.
                var answered = attempts.Where(attempt => attempt.Connected || attempt.Refused).ToList();
                return new SiteHostScanItem(host, answered.Count > 0, answered.Count > 0 ? answered.Min(attempt => attempt.LatencyMs) : 0);
            }
            finally
            {
                slots.Release();
            }
        })).ConfigureAwait(false);

        return items;
    }

    private static IEnumerable<uint> EnumerateHosts(CidrHelper.IPv4Subnet subnet)
    {
        // A ulong because /0 gives 2^32. Example: /24 gives 256 addresses and offsets 1 to 254.
        var size = 1UL << (32 - subnet.PrefixLength);
        // /31 and /32 have no network or broadcast address to skip.
        var (first, last) = size <= 2 ? (0UL, size - 1) : (1UL, size - 2);
        for (var offset = first; offset <= last && offset - first < MaxScanHosts; offset++)
        {
            yield return (uint)(subnet.Network + offset);
        }
    }

    private static async Task<(bool Connected, bool Refused, long LatencyMs)> ConnectAsync(
        string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Either the timeout or the caller's token ends the connect, and that cancellation lands
        // in the last catch.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var client = new TcpClient();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, timeoutSource.Token).ConfigureAwait(false);
            return (true, false, stopwatch.ElapsedMilliseconds);
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return (false, true, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception)
        {
            return (false, false, stopwatch.ElapsedMilliseconds);
        }
    }
}
