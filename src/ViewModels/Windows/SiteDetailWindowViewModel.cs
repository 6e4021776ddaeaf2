/*
 * Backs a site detail window: Load stores the site's name, CIDR list and virtual address, checks
 * synchronously for a local subnet overlap, then starts a tunnel probe and a host scan through
 * ITunnelProbeService without awaiting either. Their results land in observable properties, and
 * changes to those properties raise notifications for the derived texts and flags the window binds
 * to. The Recheck and Rescan commands rerun the probe or the scan. Load should run first, because
 * both runs return early while the address or CIDR list is blank.
 */
using System.Collections.ObjectModel;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.Services.Network;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace DrasaVex.ViewModels.Windows;

/// <summary>
/// 站点详情弹窗 ViewModel。
/// 连通性检测直接访问站点网关的虚拟IP（:51258）。
/// </summary>
public sealed partial class SiteDetailWindowViewModel : ViewModel
{
    private readonly ITunnelProbeService _tunnelProbeService;
    private readonly ILogger<SiteDetailWindowViewModel> _logger;
    /// <summary>
    /// Used both as the probe target port and in ConnectivityTitle, so the shown port always
    /// matches the probed one.
    /// </summary>
    private const int SiteProbePort = 51258;
    /// <summary>
    /// The comparison is strict: 300 ms is not flagged, 301 ms is.
    /// </summary>
    private const long HighLatencyThresholdMs = 300;

    public SiteDetailWindowViewModel(ITunnelProbeService tunnelProbeService, ILogger<SiteDetailWindowViewModel> logger)
    {
        _tunnelProbeService = tunnelProbeService;
        _logger = logger;
        // Starting from empty strings keeps the generated properties non-null before Load runs.
        _siteName = string.Empty;
        _siteCidrs = string.Empty;
        _siteAddress = string.Empty;
        AliveHosts = [];
    }

    /// <summary>连通检测目标说明（含虚拟IP:端口）。</summary>
    public string ConnectivityTitle =>
        string.IsNullOrWhiteSpace(SiteAddress) ? "隧道连通性" : $"隧道连通性（虚拟IP {SiteAddress}:{SiteProbePort}）";

    [ObservableProperty] private string _siteName;
    [ObservableProperty] private string _siteCidrs;
    [ObservableProperty] private string _siteAddress;

    /// <summary>探测状态，变更时刷新派生文字。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectivityText), nameof(IsConnected), nameof(HasHighLatency), nameof(ShowProbeHint))]
    private SiteProbeStatus _probeStatus;

    /// <summary>探测延迟(ms)，变更时刷新派生文字。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectivityText), nameof(HighLatencyText), nameof(HasHighLatency))]
    private long _latencyMs;

    /// <summary>扫描中标志。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyHosts))]
    private bool _isScanning;

    /// <summary>已完成过一次扫描标志，用于区分“扫描中”与“无主机”。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyHosts))]
    private bool _hasScanned;

    /// <summary>网段重叠提示文字，为空表示无重叠。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOverlap))]
    private string? _overlapMessage;

    /// <summary>扫描发现的存活主机列表。</summary>
    public ObservableCollection<SiteHostScanItem> AliveHosts { get; }

    /// <summary>探测结果文字。</summary>
    public string ConnectivityText => ProbeStatus switch
    {
        SiteProbeStatus.Checking => "检测中…",
        SiteProbeStatus.Connected => $"已连通 · 延迟 {LatencyMs}ms",
        SiteProbeStatus.Failed => "不通",
        SiteProbeStatus.Idle when string.IsNullOrWhiteSpace(SiteAddress) => "站点未分配虚拟IP，无法检测",
        _ => "未检测"
    };

    /// <summary>连通状态（驱动结果角标颜色）。</summary>
    public bool IsConnected => ProbeStatus == SiteProbeStatus.Connected;

    /// <summary>是否存在本机网段与站点网段重叠。</summary>
    public bool HasOverlap => !string.IsNullOrWhiteSpace(OverlapMessage);

    /// <summary>是否存在高延迟风险。</summary>
    public bool HasHighLatency => IsConnected && LatencyMs > HighLatencyThresholdMs;

    /// <summary>探测失败时提示「站点诊断端口启动慢」。</summary>
    public bool ShowProbeHint => ProbeStatus == SiteProbeStatus.Failed;

    /// <summary>ShowProbeHint 的具体提示文字。</summary>
    public string ProbeHintText =>
        "站点侧的诊断端口启动较慢，站点配置更新或刚连上组网时，通常要等 3-5 分钟才会连通，可以稍后再点「重新检测」。若一直不通，请确认站点网关在线。";

    /// <summary>高延迟风险提示文案。</summary>
    public string HighLatencyText => $"隧道延迟较高（{LatencyMs}ms），站点内服务可能出现卡顿。";

    /// <summary>显示“无存活主机”展示区：已扫描完成、未在扫描且列表为空。</summary>
    public bool ShowEmptyHosts => HasScanned && !IsScanning && AliveHosts.Count == 0;

    /// <summary>加载站点信息并启动一次探测与扫描。</summary>
    public void Load(string siteName, string siteCidrs, string siteAddress)
    {
        SiteName = siteName;
        SiteCidrs = siteCidrs;
        SiteAddress = siteAddress;
        // ConnectivityTitle reads SiteAddress but no attribute notifies it, so it is raised by
        // hand here.
        OnPropertyChanged(nameof(ConnectivityTitle));

        CheckOverlap();
        // Both tasks are discarded rather than awaited, so Load returns before either finishes and
        // the two run concurrently.
        _ = RunProbeAsync();
        _ = RunScanAsync();
    }

    [RelayCommand]
    private Task Recheck() => RunProbeAsync();

    [RelayCommand]
    private Task Rescan() => RunScanAsync();

    /// <summary>
    /// 检测隧道连通性：ProbeAsync 直接访问虚拟IP:端口。
    /// </summary>
    private async Task RunProbeAsync()
    {
        // A blank address leaves the status at Idle, which makes ConnectivityText show the
        // no-virtual-IP message.
        if (string.IsNullOrWhiteSpace(SiteAddress))
        {
            return;
        }

        ProbeStatus = SiteProbeStatus.Checking;
        var result = await _tunnelProbeService.ProbeAsync(SiteAddress, SiteProbePort);
        // Latency is set before the status, so the final ConnectivityText refresh sees both new
        // values.
        LatencyMs = result.LatencyMs;
        ProbeStatus = result.Connected ? SiteProbeStatus.Connected : SiteProbeStatus.Failed;
    }

    /// <summary>扫描站点网段内的主机，把存活地址加入列表。</summary>
    private async Task RunScanAsync()
    {
        if (string.IsNullOrWhiteSpace(SiteCidrs))
        {
            return;
        }

        IsScanning = true;
        // Clearing before the await hides the previous results during the scan; collection changes
        // do not notify ShowEmptyHosts, hence the manual raise.
        AliveHosts.Clear();
        OnPropertyChanged(nameof(ShowEmptyHosts));

        try
        {
            var hosts = await _tunnelProbeService.ScanHostsAsync(SiteCidrs);
            // Only hosts reported as alive are kept; the rest of the scan result is dropped.
            foreach (var host in hosts.Where(host => host.Alive))
            {
                AliveHosts.Add(host);
            }
        }
        catch (Exception ex)
        {
            // A failed scan is only logged at debug level and leaves the list empty.
            _logger.LogDebug(ex, "站点主机扫描失败");
        }
        finally
        {
            IsScanning = false;
            // Set in finally so that a failed scan still shows the empty-hosts area.
            HasScanned = true;
            OnPropertyChanged(nameof(ShowEmptyHosts));
        }
    }

    /// <summary>
    /// 检查本机任一网卡子网是否与站点网段重叠，命中则提示。
    /// </summary>
    private void CheckOverlap()
    {
        OverlapMessage = null;

        var firstCidr = SiteCidrs
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        // An empty or unparsable CIDR list leaves OverlapMessage null, so no overlap is shown.
        if (firstCidr is null || !CidrHelper.TryParse(firstCidr, out var siteSubnet))
        {
            return;
        }

        foreach (var (_, localSubnet) in CidrHelper.GetLocalIPv4Subnets())
        {
            if (CidrHelper.Overlap(localSubnet, siteSubnet))
            {
                OverlapMessage = $"本机网段 {localSubnet.Cidr} 与站点网段 {siteSubnet.Cidr} 重合，可能导致访问站点异常。";
                // Stops at the first overlapping local subnet, so the message names only that one.
                return;
            }
        }
    }
}
