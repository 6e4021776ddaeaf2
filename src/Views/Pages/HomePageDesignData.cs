/*
 * Supplies fixed sample values for the designer preview of the home page. HomePageDesignContext
 * has the same shape as the page's real DataContext, a ViewModel property, so bindings written as
 * ViewModel.X resolve against HomePageDesignViewModel at design time. Every bound property is
 * expression-bodied and returns the same constant on each read, together describing one steady
 * state: connected, not busy, no network or member errors, and a non-empty member list. Members is
 * built once, when the object is created, and holds two cards, one device and one site, so both
 * card layouts show up in the preview.
 */
using Wpf.Ui.Controls;
using DrasaVex.Models;
using DrasaVex.ViewModels.Pages;
using DrasaVex.ViewModels.Windows;
using DrasaVex.Views.Windows;

namespace DrasaVex.Views.Pages
{
    /// <summary>
    /// 设计时/预览用的首页 ViewModel（对应 HomePage.xaml.cs 的 DataContext=this）
    /// 绑定属性返回示例值
    /// </summary>
    public sealed class HomePageDesignViewModel
    {
        /// <summary>已连接状态（开关显示开启）</summary>
        public bool IsNetworkRunning => true;

        /// <summary>开关文字</summary>
        public string ConnectionButtonText => "已连接";

        /// <summary>开关可点</summary>
        public bool CanToggleNetwork => true;

        /// <summary>不处于繁忙状态</summary>
        public bool IsNetworkBusy => false;

        /// <summary>无异常</summary>
        public string? NetworkErrorMessage => null;

        /// <summary>无错误</summary>
        public bool HasNetworkError => false;

        /// <summary>连接耗时文案</summary>
        public string OnlineDurationText => "01:24:07";

        /// <summary>当前节点</summary>
        public string NodeText => "香港节点01";

        /// <summary>节点类型</summary>
        public string NodeTypeText => "付费";


        /// <summary>左侧问候语</summary>
        public string GreetingText => "下午好，user1";

        /// <summary>左侧 NOTE 公告文案（设计时示例）</summary>
        public string CurrentNote => "系统将于本周六 02:00-04:00 维护，期间可能短暂断连。";

        /// <summary>是否有 NOTE 公告</summary>
        public bool HasNotes => true;

        /// <summary>上传流量文案</summary>
        public string UploadTrafficText => "128.5 MB";

        /// <summary>下载流量文案</summary>
        public string DownloadTrafficText => "2.4 GB";

        /// <summary>刷新按钮</summary>
        public bool CanRefreshMembers => true;

        /// <summary>成员加载中</summary>
        public bool IsMembersLoading => false;

        /// <summary>无成员错误</summary>
        public string? MembersErrorMessage => null;

        /// <summary>无成员错误文案</summary>
        public bool HasMembersError => false;

        /// <summary>成员列表不为空</summary>
        public bool ShowMembersEmpty => false;

        /// <summary>成员卡片列表</summary>
        public IReadOnlyList<NetworkMemberCardItem> Members { get; } =
        [
            new NetworkMemberCardItem
            {
                // The first card is the device variant: IsDevice and IsCurrentDevice are true, and
                // ProbeAddress, SiteCidrs, ProbeStatus and ProbeLatencyMs are not set, so they
                // keep NetworkMemberCardItem's defaults. The site card below sets all four of
                // these, so the preview shows both the probed and the unprobed layout side by
                // side.
                Title = "DESKTOP-9F2K1A",
                KindLabel = "客户端",
                IsDevice = true,
                IsOnline = true,
                StatusText = "在线",
                NetworkLabel = "内网IP",
                NetworkValue = "10.20.0.3",
                LastActiveText = "刚刚",
                IsCurrentDevice = true,
                DetailLabel = "操作系统",
                DetailValue = "Windows"
            },
            new NetworkMemberCardItem
            {
                Title = "上海办公室",
                KindLabel = "站点",
                IsDevice = false,
                IsOnline = true,
                StatusText = "在线",
                NetworkLabel = "网段",
                NetworkValue = "192.168.10.0/24",
                LastActiveText = "今天 09:12",
                IsCurrentDevice = false,
                DetailLabel = "虚拟IP",
                DetailValue = "10.20.0.9",
                // 设计时给一条可 Ping 的 virtual_ip，预览里就能看到虚拟IP 标签
                ProbeAddress = "10.20.0.9",
                SiteCidrs = "192.168.10.0/24",
                ProbeStatus = SiteProbeStatus.Connected,
                ProbeLatencyMs = 18
            }
        ];
    }

    /// <summary>
    /// 首页页面级 DataContext（HomePage.xaml 的 d:DataContext），内含成员子模型
    /// </summary>
    public sealed class HomePageDesignContext
    {
        /// <summary>首页使用的 ViewModel</summary>
        public HomePageDesignViewModel ViewModel { get; } = new();
    }
}
