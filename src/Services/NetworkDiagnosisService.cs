/*
 * Runs four network checks in a fixed order and turns each into a NetworkDiagnosisStepResult with
 * a name, a status and a multi-line detail text. RunAsync passes each check through RunStepAsync.
 * That method reports a Running placeholder before the check and the finished result after it, so
 * a progress listener sees every step start and end. The two connectivity checks also report
 * progress for each target they probe. Latency comes from the injected latency service, node and
 * site lists from the user API, and other networking software from the detector. Failed lookups
 * are logged at debug level and become empty data, which the checks turn into Skipped results or
 * leave out of the summary.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DrasaVex.Models;
using DrasaVex.Services.Network;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 网络诊断服务实现
/// </summary>
public sealed class NetworkDiagnosisService : INetworkDiagnosisService
{
    /// <summary>
    /// 公网 IP 查询端点。
    /// </summary>
    private const string PublicIpEndpoint = "https://ipinfo.io/json";

    /// <summary>
    /// 公网 IP 查询超时。
    /// </summary>
    private static readonly TimeSpan PublicIpTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 互联网探测目标：代表性网站与服务方网站，确保本地网络对外可达。
    /// 仅检测网络连通性，不涉及服务器端探针。
    /// </summary>
    private static readonly (string DisplayName, string Host)[] InternetProbeTargets =
    [
        ("百度", "www.baidu.com"),
        ("腾讯", "www.qq.com"),
        ("示例云", "www.vendor-portal.example"),
    ];

    /// <summary>
    /// Used for both the website probes and the node probes; a null latency from it is treated as
    /// unreachable.
    /// </summary>
    private readonly INodeLatencyService _nodeLatencyService;

    /// <summary>
    /// Source of both the tunnel node list and the peer list whose entries carry site CIDRs.
    /// </summary>
    private readonly UserService _userService;

    private readonly IThirdPartyNetworkSoftwareDetector _thirdPartyNetworkSoftwareDetector;

    private readonly IHttpClientFactory _httpClientFactory;

    private readonly ILogger<NetworkDiagnosisService> _logger;

    /// <summary>
    /// 使用指定延迟探测服务、API 客户端、公网 IP 检查所需依赖初始化诊断服务。
    /// </summary>
    /// <param name="nodeLatencyService">节点延迟探测服务。</param>
    /// <param name="userService">用户 API 服务。</param>
    /// <param name="thirdPartyNetworkSoftwareDetector">第三方对等网络软件探测服务。</param>
    /// <param name="httpClientFactory">HTTP 客户端工厂。</param>
    /// <param name="logger">诊断日志记录器。</param>
    public NetworkDiagnosisService(
        INodeLatencyService nodeLatencyService,
        UserService userService,
        IThirdPartyNetworkSoftwareDetector thirdPartyNetworkSoftwareDetector,
        IHttpClientFactory httpClientFactory,
        ILogger<NetworkDiagnosisService> logger)
    {
        _nodeLatencyService = nodeLatencyService;
        _userService = userService;
        _thirdPartyNetworkSoftwareDetector = thirdPartyNetworkSoftwareDetector;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// 按网络诊断选项页显示顺序依次执行每一项诊断并返回结果。
    /// 每完成一项即通过 <paramref name="progress"/> 上报，使界面逐项刷新。
    /// </summary>
    /// <param name="progress">每完成一项诊断即上报其结果的回调（可为 <see langword="null"/>）。</param>
    /// <param name="cancellationToken">用于取消等待的令牌。</param>
    /// <returns>按固定顺序排列的诊断结果列表。</returns>
    public async Task<IReadOnlyList<NetworkDiagnosisStepResult>> RunAsync(
        IProgress<NetworkDiagnosisStepResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Capacity matches the four steps below; the order of the Add calls is the order of the
        // returned list and of the progress reports.
        var results = new List<NetworkDiagnosisStepResult>(4);

        // Each step is awaited before the next starts, so the checks run strictly one after
        // another; cancellation between steps is checked inside RunStepAsync.
        results.Add(await RunStepAsync(
            "互联网检测", () => CheckInternetConnectivityAsync(progress, cancellationToken),
            progress, cancellationToken).ConfigureAwait(false));

        results.Add(await RunStepAsync(
            "节点连通性检测", () => CheckNodeConnectivityAsync(progress, cancellationToken),
            progress, cancellationToken).ConfigureAwait(false));

        // The last two checks get no progress callback, so between start and finish the listener
        // sees only the Running placeholder from RunStepAsync.
        results.Add(await RunStepAsync(
            "站点网段冲突检测", () => CheckRouteConflictsAsync(cancellationToken),
            progress, cancellationToken).ConfigureAwait(false));

        results.Add(await RunStepAsync(
            "其它组网软件检测", () => CheckThirdPartyNetworkSoftwareAsync(cancellationToken),
            progress, cancellationToken).ConfigureAwait(false));

        return results;
    }

    /// <summary>
    /// Throws on cancellation before reporting anything, then reports a Running placeholder under
    /// the given name, awaits the check and reports its result before returning it. Exceptions from
    /// the check are not caught here and propagate out of RunAsync.
    /// </summary>
    private static async Task<NetworkDiagnosisStepResult> RunStepAsync(
        string name,
        Func<Task<NetworkDiagnosisStepResult>> executeAsync,
        IProgress<NetworkDiagnosisStepResult>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new NetworkDiagnosisStepResult
        {
            Name = name,
            Status = NetworkDiagnosisStepStatus.Running,
            Detail = "正在检测…"
        });

        // The reported result carries the name set by the check itself, not the name passed in
        // here.
        var result = await executeAsync().ConfigureAwait(false);
        progress?.Report(result);
        return result;
    }

    /// <summary>
    /// 探测本机可用于访问互联网的代表性网站（百度、腾讯等）及服务方网站的网络连通性。
    /// 本项仅判断本地互联网是否可达，与节点及服务器端探针无关。
    /// </summary>
    /// <param name="progress">每探测完一个网站即上报当前进度的回调（可为 <see langword="null"/>）。</param>
    /// <param name="cancellationToken">用于取消探测的令牌。</param>
    /// <returns>互联网连通性诊断结果。</returns>
    private async Task<NetworkDiagnosisStepResult> CheckInternetConnectivityAsync(
        IProgress<NetworkDiagnosisStepResult>? progress,
        CancellationToken cancellationToken)
    {
        // Reachable and unreachable targets are collected separately, each line already formatted
        // for the detail text.
        var reachableLines = new List<string>();
        var unreachableLines = new List<string>();

        for (var index = 0; index < InternetProbeTargets.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (displayName, host) = InternetProbeTargets[index];

            // The counter is one-based, e.g. the second of three targets shows 2/3.
            progress?.Report(new NetworkDiagnosisStepResult
            {
                Name = "互联网检测",
                Status = NetworkDiagnosisStepStatus.Running,
                Detail = $"正在检测 {displayName}…（{index + 1}/{InternetProbeTargets.Length}）"
            });

            // Passes the host name rather than an address; a null result counts as unreachable.
            var latency = await _nodeLatencyService.MeasureLatencyAsync(host, cancellationToken).ConfigureAwait(false);

            if (latency is not null)
            {
                reachableLines.Add($"{displayName}：{latency} ms");
            }
            else
            {
                unreachableLines.Add($"{displayName}：不可达");
            }
        }

        // Total is the fixed target count, since every target is probed and none is skipped; the
        // step is Passed only if all of them answered.
        return BuildConnectivityResult(
            "互联网检测",
            InternetProbeTargets.Length,
            reachableLines,
            unreachableLines,
            "站点");
    }

    /// <summary>
    /// 检测用户所属节点的网络连通性，并在详情中附带公网 IP 与所有可达节点中的最大延迟。
    /// </summary>
    /// <param name="progress">每探测完一个节点即上报当前进度的回调（可为 <see langword="null"/>）。</param>
    /// <param name="cancellationToken">用于取消探测的令牌。</param>
    /// <returns>节点连通性诊断结果。</returns>
    private async Task<NetworkDiagnosisStepResult> CheckNodeConnectivityAsync(
        IProgress<NetworkDiagnosisStepResult>? progress,
        CancellationToken cancellationToken)
    {
        // Only nodes with a non-blank IP come back, and an empty list stands for both API failure
        // and no usable nodes.
        var nodes = await ResolveAllNodesAsync(cancellationToken).ConfigureAwait(false);
        if (nodes.Count == 0)
        {
            return CreateResult("节点连通性检测", NetworkDiagnosisStepStatus.Skipped, "没有可用节点，无法检测。");
        }

        // 公网 IP 查询与节点探测并发执行，提高整体检测速度。
        var publicIpTask = ResolvePublicIpAsync(cancellationToken);

        var reachableLines = new List<string>();
        var unreachableLines = new List<string>();
        // Stays null until a node answers, so the summary leaves out the maximum when no node is
        // reachable.
        long? maxLatency = null;

        for (var index = 0; index < nodes.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var node = nodes[index];
            var ip = node.Ip;
            var nodeName = ResolveNodeDisplayName(node);

            progress?.Report(new NetworkDiagnosisStepResult
            {
                Name = "节点连通性检测",
                Status = NetworkDiagnosisStepStatus.Running,
                Detail = $"正在检测 {nodeName}…（{index + 1}/{nodes.Count}）"
            });

            // Probes the node's IP, while the progress and result lines use its display name.
            var latency = await _nodeLatencyService.MeasureLatencyAsync(ip, cancellationToken).ConfigureAwait(false);

            if (latency is not null)
            {
                reachableLines.Add($"{nodeName}：{latency} ms");
                // Running maximum over reachable nodes, e.g. 12, 40 and 25 ms give 40.
                maxLatency = maxLatency is null ? latency : Math.Max(maxLatency.Value, latency.Value);
            }
            else
            {
                unreachableLines.Add($"{nodeName}：不可达");
            }
        }

        var summary = new List<string>();
        // Awaited only after all node probes, so the IP lookup overlaps with them; lookup failures
        // do not throw here because ResolvePublicIpAsync turns them into an empty string.
        var publicIp = await publicIpTask.ConfigureAwait(false);
        // A blank result from a failed lookup leaves the IP out of the summary.
        if (!string.IsNullOrWhiteSpace(publicIp))
        {
            summary.Add("公网 IP：" + publicIp);
        }

        if (maxLatency is not null)
        {
            summary.Add($"最大延迟 {maxLatency} ms");
        }

        // The summary becomes one header line joined with " · ", with the IP info first and the
        // maximum latency second.
        return BuildConnectivityResult(
            "节点连通性检测",
            nodes.Count,
            reachableLines,
            unreachableLines,
            "节点",
            summaryLines: summary);
    }

    /// <summary>
    /// 根据可达与不可达清单构建连通性诊断结果，并支持在详情头部附带摘要行。
    /// </summary>
    /// <param name="stepName">诊断项名称。</param>
    /// <param name="totalCount">探测目标总数。</param>
    /// <param name="reachableLines">可达目标明细行。</param>
    /// <param name="unreachableLines">不可达目标明细行。</param>
    /// <param name="targetLabel">目标类别名称（如“站点”“节点”），用于结果描述。</param>
    /// <param name="summaryLines">附加在详情头部的摘要行（可为 <see langword="null"/>）。</param>
    private static NetworkDiagnosisStepResult BuildConnectivityResult(
        string stepName,
        int totalCount,
        IReadOnlyList<string> reachableLines,
        IReadOnlyList<string> unreachableLines,
        string targetLabel,
        IReadOnlyList<string>? summaryLines = null)
    {
        // Layout is an optional summary line, then either an all-reachable header with every
        // reachable line, or a reachable count with its lines followed by an unreachable count
        // with its lines.
        var builder = new StringBuilder();

        if (summaryLines is not null && summaryLines.Count > 0)
        {
            builder.AppendLine(string.Join(" · ", summaryLines));
        }

        // Any unreachable target makes the step Failed and none makes it Passed; with 3 targets
        // and 1 unreachable the detail holds "2/3 … reachable" with two lines, then "1 …
        // unreachable" with one.
        if (unreachableLines.Count == 0)
        {
            builder.AppendLine($"全部 {totalCount} 个{targetLabel}可达。");
            builder.Append(string.Join(Environment.NewLine, reachableLines));
            return CreateResult(stepName, NetworkDiagnosisStepStatus.Passed, builder.ToString());
        }

        // When every target failed, the reachable section is left out entirely.
        if (reachableLines.Count > 0)
        {
            builder.AppendLine($"{reachableLines.Count}/{totalCount} 个{targetLabel}可达：");
            builder.AppendLine(string.Join(Environment.NewLine, reachableLines));
        }

        builder.AppendLine($"{unreachableLines.Count} 个{targetLabel}不可达：");
        builder.Append(string.Join(Environment.NewLine, unreachableLines));

        return CreateResult(stepName, NetworkDiagnosisStepStatus.Failed, builder.ToString());
    }

    /// <summary>
    /// 通过公网 IP 查询服务解析当前出口公网 IP 及归属信息，失败时返回空字符串。
    /// </summary>
    /// <param name="cancellationToken">用于取消查询的令牌。</param>
    private async Task<string> ResolvePublicIpAsync(CancellationToken cancellationToken)
    {
        // Every failure, including HTTP errors, timeouts, invalid JSON and cancellation, is caught
        // and becomes an empty string, so callers get no exception from this lookup.
        try
        {
            using var client = _httpClientFactory.CreateClient();
            // The factory hands out a new client per call, so the 5-second limit applies to this
            // request only.
            client.Timeout = PublicIpTimeout;

            using var response = await client.GetAsync(PublicIpEndpoint, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

            // A body without an ip property yields an empty string, even if city or org are
            // present.
            if (!document.RootElement.TryGetProperty("ip", out var ipElement))
            {
                return string.Empty;
            }

            // A JSON null ip becomes an empty string and is dropped by the final filter, leaving
            // only city and org if present.
            var parts = new List<string> { ipElement.GetString() ?? string.Empty };

            if (document.RootElement.TryGetProperty("city", out var cityElement)
                && cityElement.GetString() is { Length: > 0 } city)
            {
                parts.Add(city);
            }

            if (document.RootElement.TryGetProperty("org", out var orgElement)
                && orgElement.GetString() is { Length: > 0 } org)
            {
                parts.Add(org);
            }

            // Result is ip, city and org joined with " · ", skipping empty parts; a non-string
            // value makes GetString throw, which ends in the catch below.
            return string.Join(" · ", parts.Where(part => part.Length > 0));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "获取公网 IP 失败");
            return string.Empty;
        }
    }

    /// <summary>
    /// 检测本地网卡网段与用户所属站点网段是否存在冲突（重叠）。
    /// </summary>
    /// <param name="cancellationToken">用于取消请求的令牌。</param>
    /// <returns>站点网段冲突诊断结果。</returns>
    private async Task<NetworkDiagnosisStepResult> CheckRouteConflictsAsync(CancellationToken cancellationToken)
    {
        // An empty list covers API failure, no peers and peers without parseable CIDRs, and all of
        // these give Skipped.
        var siteSubnets = await ResolveSiteSubnetsAsync(cancellationToken).ConfigureAwait(false);
        if (siteSubnets.Count == 0)
        {
            return CreateResult("站点网段冲突检测", NetworkDiagnosisStepStatus.Skipped, "未获取到站点网段，无法检测。");
        }

        var conflicts = new List<(string SiteName, string SiteCidr, string LocalCidr)>();

        // Compares every local IPv4 subnet with every site subnet; a pair counts as a conflict
        // whenever CidrHelper.Overlap returns true.
        foreach (var (_, localSubnet) in CidrHelper.GetLocalIPv4Subnets())
        {
            foreach (var (siteName, siteSubnet) in siteSubnets)
            {
                if (CidrHelper.Overlap(localSubnet, siteSubnet))
                {
                    conflicts.Add((siteName, siteSubnet.Cidr, localSubnet.Cidr));
                }
            }
        }

        if (conflicts.Count == 0)
        {
            return CreateResult("站点网段冲突检测", NetworkDiagnosisStepStatus.Passed, "未检测到网段冲突。");
        }

        var builder = new StringBuilder();
        // Distinct drops identical (site, site CIDR, local CIDR) triples, since value tuples
        // compare by their items.
        foreach (var (siteName, siteCidr, localCidr) in conflicts.Distinct())
        {
            builder.AppendLine($"站点名称：{siteName}");
            builder.AppendLine($"站点网段：{siteCidr}");
            builder.AppendLine($"本地网段：{localCidr}");
            builder.AppendLine();
        }

        // The advice text names only the first conflict's site CIDR, even when several sites
        // conflict.
        var conflictCidr = conflicts[0].SiteCidr;
        builder.AppendLine("检测到网段冲突，可能导致网络连接异常，请选择以下方式处理：");
        builder.AppendLine($"· 登录控制台，修改站点 {conflictCidr} 的网段配置");
        builder.AppendLine($"· 修改本机所在路由器的局域网网段，避开 {conflictCidr}");
        builder.Append("· 在控制台为站点分配虚拟 IP，通过虚拟 IP 访问站点（注意：此方式无法访问站点内的非站点设备）");

        // A subnet conflict is Failed, while detected networking software is only a Warning.
        return CreateResult("站点网段冲突检测", NetworkDiagnosisStepStatus.Failed, builder.ToString());
    }

    /// <summary>
    /// 通过用户对等节点 API 获取所有站点网段列表；
    /// 返回元组，站点名置于 <c>Item1</c>，IPv4 网段信息置于 <c>Item2</c>。
    /// </summary>
    /// <param name="cancellationToken">用于取消请求的令牌。</param>
    private async Task<IReadOnlyList<(string SiteName, CidrHelper.IPv4Subnet Subnet)>> ResolveSiteSubnetsAsync(
        CancellationToken cancellationToken)
    {
        // Filled as parsing goes on; on an exception the entries added so far are still returned.
        var sites = new List<(string SiteName, CidrHelper.IPv4Subnet Subnet)>();

        try
        {
            var result = await _userService.GetUserPeersAsync(cancellationToken).ConfigureAwait(false);
            // An unsuccessful result, missing data or an empty edge list returns the empty list.
            if (!result.IsSuccess || result.Data?.Edges is not { Count: > 0 } edges)
            {
                return sites;
            }

            foreach (var edge in edges)
            {
                // Edges without CIDRs add nothing and are not named in the result.
                if (string.IsNullOrWhiteSpace(edge.Cidrs))
                {
                    continue;
                }

                var siteName = string.IsNullOrWhiteSpace(edge.Name) ? $"站点 {edge.Id}" : edge.Name;
                // CIDRs are comma-separated and trimmed, so "a/24, b/16" yields two candidates;
                // any that CidrHelper.TryParse rejects is skipped, and each accepted one becomes
                // its own entry under the same site name.
                var cidrs = edge.Cidrs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var cidr in cidrs)
                {
                    if (CidrHelper.TryParse(cidr, out var parsed))
                    {
                        sites.Add((siteName, parsed));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "获取站点网段失败");
        }

        return sites;
    }

    /// <summary>
    /// 检测本机是否存在处于活跃状态的 WireGuard、Tailscale 或 OpenVPN。
    /// </summary>
    private async Task<NetworkDiagnosisStepResult> CheckThirdPartyNetworkSoftwareAsync(CancellationToken cancellationToken)
    {
        // Any match gives Warning status rather than Failed.
        var detected = await _thirdPartyNetworkSoftwareDetector.DetectActiveAsync(cancellationToken).ConfigureAwait(false);
        if (detected.Count == 0)
        {
            return CreateResult("其它组网软件检测", NetworkDiagnosisStepStatus.Passed, "未检测到 WireGuard、Tailscale、OpenVPN 处于活跃状态。");
        }

        var builder = new StringBuilder("检测到以下组网软件正在运行：");
        builder.AppendLine();

        // Each detected item is listed by name with its evidence lines indented beneath it.
        foreach (var software in detected)
        {
            builder.AppendLine(software.Name);
            foreach (var item in software.Evidence)
            {
                builder.AppendLine($"  - {item}");
            }
        }

        builder.Append("建议关闭后再进行组网，以避免路由或 DNS 冲突。");

        return CreateResult("其它组网软件检测", NetworkDiagnosisStepStatus.Warning, builder.ToString());
    }

    /// <summary>
    /// 通过 API 获取节点列表，仅保留带有 IP 的节点；失败时返回空列表。
    /// </summary>
    private async Task<IReadOnlyList<TunnelNode>> ResolveAllNodesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Reads the tunnel node list, not the peer list used for site subnets.
            var result = await _userService.GetTunnelNodeListAsync(cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                return [];
            }

            // Null data or a null node list also give an empty list; nodes with blank IPs are
            // dropped because there is nothing to ping.
            return result.Data?.Nodes?.Where(node => !string.IsNullOrWhiteSpace(node.Ip)).ToList()
                ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "获取节点列表失败");
            return [];
        }
    }

    /// <summary>
    /// 解析节点展示名称：优先使用节点名称，否则退回“节点 {ID}”格式，避免诊断结果仅呈现裸 ID。
    /// </summary>
    private static string ResolveNodeDisplayName(TunnelNode node)
    {
        // Blank names fall back to a label built from the node ID.
        return !string.IsNullOrWhiteSpace(node.Name)
            ? node.Name
            : $"节点 {node.Id}";
    }

    private static NetworkDiagnosisStepResult CreateResult(string name, NetworkDiagnosisStepStatus status, string detail)
    {
        return new()
        {
            Name = name,
            Status = status,
            Detail = detail
        };
    }
}
