/*
 * Loads team navigation data each time the page is shown and fills a link list from it. Team
 * members see the links the service returns; visitors see two fixed links plus an intro-document
 * card. Loading, failure, empty and has-links flags drive the view. The link commands open only
 * absolute http or https addresses in the system browser.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using DrasaVex.Models;
using DrasaVex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace DrasaVex.ViewModels.Pages;

/// <summary>
/// 团队导航页 ViewModel。进入页面时请求导航页接口，按团队状态以及链接列表渲染对应内容。
/// </summary>
public sealed partial class TeamNavPageViewModel : ViewModel
{
    /// <summary>
    /// 非团队用户的固定链接：接口返回 <c>team=false</c> 时展示。
    /// </summary>
    private static readonly TeamNavLink[] DefaultLinks =
    [
        new() { Name = "示例云官网", Url = "https://www.vendor.example", InitialOverride = "官" },
        new() { Name = "示例云控制台", Url = "https://dash.vendor.example", InitialOverride = "控" },
    ];

    private readonly UserService userService;
    private readonly ILogger<TeamNavPageViewModel> logger;

    /// <summary>
    /// 介绍文档的地址，由接口返回；通过「介绍文档」入口在浏览器中打开。
    /// </summary>
    private string _introUrl = string.Empty;

    /// <summary>
    /// 有请求在途时为真，静默刷新（IsLoading 不亮）也算。
    /// </summary>
    private bool _isRequesting;

    public TeamNavPageViewModel(UserService userService, ILogger<TeamNavPageViewModel> logger)
    {
        this.userService = userService;
        this.logger = logger;

        Links = [];
    }

    /// <summary>
    /// 当前展示的导航链接列表，绑定到列表区视图。
    /// </summary>
    public ObservableCollection<TeamNavLink> Links { get; }

    /// <summary>
    /// 页面导航到时（进入/通过菜单切入）自动请求导航页接口。
    /// </summary>
    public override void OnNavigatedTo()
    {
        // Not awaited, and a call made while a load is in flight returns at once.
        LoadAsync();
    }

    [RelayCommand]
    private Task Retry()
    {
        return LoadAsync();
    }

    [RelayCommand]
    private void OpenLink(TeamNavLink? link)
    {
        if (link != null)
        {
            Open(link.Url);
        }
    }

    [RelayCommand]
    private void OpenIntro()
    {
        Open(_introUrl);
    }

    /// <summary>
    /// 请求团队导航页接口并按结果渲染页面。
    /// </summary>
    private async Task LoadAsync()
    {
        // Blocks overlapping loads, for example a retry while a navigation-triggered load or a
        // quiet refresh is still running.
        if (_isRequesting)
        {
            return;
        }

        _isRequesting = true;

        // 已有数据（或 team 兜底链接）时静默刷新，保留已有内容展示；无数据时才切为加载态
        bool hasResult = ShowIntro || IsEmpty || HasLinks;
        // On a first visit nothing is shown yet, so IsLoading turns on. Later visits keep the old
        // content visible without the spinner.
        IsLoading = !hasResult;
        IsFailed = false;

        // Exceptions from the service call are not caught here, but the finally block still clears
        // both flags.
        try
        {
            var result = await userService.GetTeamNavAsync();
            if (!result.IsSuccess || result.Data == null)
            {
                logger.LogWarning("团队导航页：接口失败 {Message}", result.Message);
                // Failure is shown only when nothing was displayed before; otherwise the previous
                // content stays.
                IsFailed = !hasResult;
                return;
            }

            var data = result.Data;
            _introUrl = data.IntroUrl;

            // The list is cleared only after a successful response, so a failed refresh keeps the
            // old links.
            Links.Clear();
            var isVisitor = !data.Team;
            // 访客（team=false）忽略接口下发的链接，只展示固定的官网 + 控制台两个入口
            IEnumerable<TeamNavLink> links = isVisitor ? DefaultLinks : data.Links;
            foreach (var link in links)
            {
                Links.Add(link);
            }

            // 访客模式：头部展示「介绍文档」卡片
            ShowIntro = isVisitor;
            // A team member whose link list is empty gets the empty state instead of the list.
            IsEmpty = Links.Count == 0;
            HasLinks = Links.Count > 0;
        }
        finally
        {
            IsLoading = false;
            _isRequesting = false;
        }
    }

    /// <summary>
    /// 交由系统默认浏览器打开网址。
    /// </summary>
    private void Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Relative strings and schemes other than http or https are logged and ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            logger.LogWarning("团队导航页网址不是 http/https 地址，已忽略 {Url}", url);
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the address in the default browser. Launch
            // errors are logged, not thrown.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            logger.LogError(e, "打开团队导航页网址失败");
        }
    }

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private bool _showIntro;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private bool _hasLinks;
}
