/*
 * Drives two page view models. The team navigation page is loaded from the stub backend as a plain
 * signed-in user, then after a sign-on code makes the session a team member, then with a token the
 * backend rejects. The settings page is loaded with the startup-launch service on a system without
 * startup support.
 */
using System.Web;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DrasaVex.Tests;

[Collection("backend")]
public class PagesTests(BackendFixture backend)
{
    [Fact]
    public async Task TeamNavShowsFixedLinksToAVisitorAndServedLinksToAMemberAndKeepsThemOnFailure()
    {
        using var services = backend.CreateServices();
        var userService = services.GetRequiredService<UserService>();

        await backend.SignUpAndLogInAsync(userService);
        // Before joining a team, the page shows its intro and the two built-in links.
        var visitor = new TeamNavPageViewModel(userService, NullLogger<TeamNavPageViewModel>.Instance);
        await visitor.RetryCommand.ExecuteAsync(null);
        Assert.True(visitor.ShowIntro);
        Assert.Equal(["示例云官网", "示例云控制台"], visitor.Links.Select(link => link.Name));

        // The code sits in the query of the authorize link; exchanging it turns the session into a
        // team member's.
        var link = await backend.AuthorizeInBrowserAsync(userService, "demo-team");
        Assert.True((await userService.SsoTokenAsync(HttpUtility.ParseQueryString(new Uri(link).Query)["code"]!)).IsSuccess);
        var member = new TeamNavPageViewModel(userService, NullLogger<TeamNavPageViewModel>.Instance);
        await member.RetryCommand.ExecuteAsync(null);
        Assert.False(member.ShowIntro);
        Assert.Equal(["团队 Wiki", "工单系统"], member.Links.Select(l => l.Name));
        // Initial is the first character of the link's name.
        Assert.Equal("团", member.Links[0].Initial);

        // A later load that fails leaves the shown links in place.
        SettingsHelper.Current.CurrentToken = new TunnelToken { Token = "revoked-token" };
        await member.RetryCommand.ExecuteAsync(null);
        // The reload with the rejected token neither marks the page failed nor clears its two
        // links.
        Assert.False(member.IsFailed);
        Assert.True(member.HasLinks);
        Assert.Equal(2, member.Links.Count);
    }

    [Fact]
    public void SettingsReportRunAtStartupUnsupportedOffWindows()
    {
        // On a non-Windows runner the startup-launch service reports no support. The page shows
        // this as a status text, not as an error.
        var viewModel = new SettingsViewModel(new WindowsStartupLaunchService(NullLogger<WindowsStartupLaunchService>.Instance));

        viewModel.OnNavigatedTo();

        Assert.False(viewModel.IsStartupLaunchSupported);
        Assert.Equal("当前系统不支持开机启动。", viewModel.StartupLaunchStatusText);
        Assert.False(viewModel.HasStartupLaunchError);
    }
}
