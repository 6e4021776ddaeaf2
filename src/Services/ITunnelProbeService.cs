/*
 * Probes a single host and port, and scans hosts within CIDR ranges passed as one string.
 */
using DrasaVex.Models;

namespace DrasaVex.Services;

public interface ITunnelProbeService
{
    Task<TunnelProbeResult> ProbeAsync(string host, int port, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SiteHostScanItem>> ScanHostsAsync(string cidrs, CancellationToken cancellationToken = default);
}
