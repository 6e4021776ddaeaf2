using System.Diagnostics;
using System.Net.NetworkInformation;
using DrasaVex.Models;
using DrasaVex.Services.Wintun;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 检测正在运行的 WireGuard、Tailscale、OpenVPN：看进程和处于启用状态的网卡。本应用自己的虚拟网卡不算。
/// </summary>
public sealed class ThirdPartyNetworkSoftwareDetector(ILogger<ThirdPartyNetworkSoftwareDetector> logger)
    : IThirdPartyNetworkSoftwareDetector
{
    /// <summary>
    /// Process names must equal a running process's name, ignoring case; adapter marks only need to
    /// appear somewhere in an adapter's name or description.
    /// </summary>
    private static readonly (string Name, string[] Processes, string[] AdapterMarks)[] KnownSoftware =
    [
        ("WireGuard", ["wireguard", "wg-quick", "wireguard-go"], ["WireGuard"]),
        ("Tailscale", ["tailscaled", "tailscale-ipn", "tailscale"], ["Tailscale"]),
        ("OpenVPN", ["openvpn", "openvpn-gui", "openvpnserv", "openvpnserv2"], ["TAP-Windows", "OpenVPN"]),
    ];

    /// <summary>
    /// Never throws except for cancellation: a check that fails only leaves out its evidence.
    /// </summary>
    public Task<IReadOnlyList<DetectedThirdPartyNetworkSoftware>> DetectActiveAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each Process is disposed once its name is read. Any failure here leaves the process list
        // empty instead of throwing.
        var processNames = Safe(() => Process.GetProcesses().Select(process =>
        {
            using (process)
            {
                return process.ProcessName;
            }
        }).ToList(), "读取进程列表失败");
        // Only adapters that are up count, and this app's own Wintun adapter is skipped by name so
        // it never reports itself. ToList runs the query inside Safe, so enumeration errors are
        // caught there too.
        var adapters = Safe(() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                              !adapter.Name.Contains(WintunPacketDevice.AdapterName, StringComparison.OrdinalIgnoreCase))
            .Select(adapter => (adapter.Name, adapter.Description))
            .ToList(), "读取网卡列表失败");

        var found = new List<DetectedThirdPartyNetworkSoftware>();
        foreach (var (name, processes, marks) in KnownSoftware)
        {
            // Several instances of one process give a single line. An adapter gives one line even
            // when more than one mark matches it.
            var evidence = processNames
                .Where(processName => processes.Contains(processName, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(processName => $"进程 {processName} 正在运行")
                .Concat(adapters
                    .Where(adapter => marks.Any(mark => adapter.Name.Contains(mark, StringComparison.OrdinalIgnoreCase) ||
                                                        adapter.Description.Contains(mark, StringComparison.OrdinalIgnoreCase)))
                    .Select(adapter => $"网卡 {adapter.Name}（{adapter.Description}）已启用"))
                .ToList();
            // Software with no evidence is left out, so the result is empty when nothing is found.
            if (evidence.Count > 0)
            {
                found.Add(new DetectedThirdPartyNetworkSoftware { Name = name, Evidence = evidence });
            }
        }

        // All work is synchronous; the result comes back as an already completed task.
        return Task.FromResult<IReadOnlyList<DetectedThirdPartyNetworkSoftware>>(found);
    }

    /// <summary>
    /// Any exception is logged at debug level and turns into an empty list.
    /// </summary>
    private List<T> Safe<T>(Func<List<T>> read, string failure)
    {
        try
        {
            return read();
        }
        catch (Exception exception)
        {
            logger.LogDebug(exception, failure);
            return [];
        }
    }
}
