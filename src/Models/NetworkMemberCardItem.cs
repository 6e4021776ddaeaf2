using CommunityToolkit.Mvvm.ComponentModel;

namespace DrasaVex.Models;

/// <summary>
/// 首页成员列表中的一张卡片：一台客户端设备或一个站点。探测结果在卡片加入列表后才写入，所以这些字段会通知界面。
/// </summary>
public sealed partial class NetworkMemberCardItem : ObservableObject
{
    public string Title { get; init; } = string.Empty;

    public string KindLabel { get; init; } = string.Empty;

    public bool IsDevice { get; init; }

    public bool IsOnline { get; init; }

    public string StatusText { get; init; } = string.Empty;

    public string NetworkLabel { get; init; } = string.Empty;

    public string NetworkValue { get; init; } = string.Empty;

    public string LastActiveText { get; init; } = string.Empty;

    public bool IsCurrentDevice { get; init; }

    /// <summary>
    /// 探测用的组网地址：站点的虚拟 IP，或设备的内网 IP。
    /// </summary>
    public string? ProbeAddress { get; init; }

    public string DetailLabel { get; init; } = string.Empty;

    public string DetailValue { get; init; } = string.Empty;

    /// <summary>
    /// 站点的网段（逗号分隔），设备为空。
    /// </summary>
    public string? SiteCidrs { get; init; }

    [ObservableProperty]
    public partial SiteProbeStatus ProbeStatus { get; set; }

    [ObservableProperty]
    public partial long ProbeLatencyMs { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnectRemoteDesktop))]
    public partial bool IsRemoteDesktopAvailable { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenFileShare))]
    public partial bool IsFileShareAvailable { get; set; }

    /// <summary>
    /// 有地址的站点显示连通性探测。
    /// </summary>
    public bool ShowProbe => !IsDevice && !string.IsNullOrWhiteSpace(ProbeAddress);

    /// <summary>
    /// 站点可以打开详情窗口。
    /// </summary>
    public bool CanOpenDetail => !IsDevice;

    /// <summary>
    /// 在线的其它设备，且其远程桌面端口探测成功。
    /// </summary>
    public bool CanConnectRemoteDesktop => IsDevice && IsOnline && !IsCurrentDevice && IsRemoteDesktopAvailable;

    /// <summary>
    /// 在线的其它设备，且其文件共享端口探测成功。
    /// </summary>
    public bool CanOpenFileShare => IsDevice && IsOnline && !IsCurrentDevice && IsFileShareAvailable;
}
