/*
 * Tests sign-on handling: which launch arguments count as the app's sign-in links, a full sign-in
 * with a code the stub backend issues, refusal of a reused or invented code, and an unknown
 * organisation. The session lives on SettingsHelper.Current, so tests clear it with
 * BackendFixture.ClearSession before checking what a link left behind.
 */
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Tests;

[Collection("backend")]
public class SsoTests(BackendFixture backend)
{
    /// <summary>
    /// The scheme match ignores case; plain switches, empty text and web links are refused.
    /// </summary>
    [Theory]
    [InlineData("drasavex://sso/callback?code=abc", true)]
    [InlineData("DrasaVex://sso/callback", true)]
    [InlineData("--startup", false)]
    [InlineData("", false)]
    [InlineData("https://example.org/?code=abc", false)]
    public void IsSsoUrlAcceptsOnlyTheAppsProtocolLinks(string argument, bool expected)
    {
        Assert.Equal(expected, SsoService.IsSsoUrl(argument));
    }

    [Fact]
    public async Task CodeFromTheAuthorizePageSignsInOnceOnly()
    {
        BackendFixture.ClearSession();
        using var services = CreateServices();
        var sso = services.GetRequiredService<SsoService>();
        var link = await backend.AuthorizeInBrowserAsync(services.GetRequiredService<UserService>(), "demo-team");

        // Off Windows the window switch that follows the stored session cannot load WPF.
        await Record.ExceptionAsync(() => sso.Handle(link));

        Assert.Equal("demo-team-member", SettingsHelper.Current.CurrentUser?.Username);
        Assert.Equal("演示团队", SettingsHelper.Current.CurrentOrganization?.Name);
        Assert.Equal(1, SettingsHelper.Current.LoginMode);
        Assert.Null(sso.ErrorMessage);

        // The same code a second time, and a made-up one, sign in nobody.
        BackendFixture.ClearSession();
        // The same code used again after clearing the session gives the invalid-or-used error.
        await sso.Handle(link);
        Assert.Equal("授权码无效或已使用，请重新登录", sso.ErrorMessage);
        await sso.Handle("drasavex://sso/callback?code=made-up");
        // Neither the reused code nor the invented one leaves a token, and the service is no
        // longer waiting.
        Assert.Null(SettingsHelper.Current.CurrentToken);
        Assert.False(sso.IsWaiting);
    }

    [Fact]
    public async Task UnknownOrganisationIsReportedWithoutOpeningTheBrowser()
    {
        using var services = CreateServices();
        var sso = services.GetRequiredService<SsoService>();

        // An unknown organisation sets the error message and leaves IsWaiting false.
        await sso.StartAsync("no-such-team");

        Assert.Equal("企业标识不存在，请向管理员确认", sso.ErrorMessage);
        Assert.False(sso.IsWaiting);
    }

    /// <summary>
    /// Adds the services SsoService depends on to the fixture's provider.
    /// </summary>
    private ServiceProvider CreateServices() => backend.CreateServices(services =>
    {
        services.AddSingleton<WindowsProviderService>();
        services.AddSingleton<ITunnelAutoConnectService, TunnelAutoConnectService>();
        services.AddSingleton<ITunnelNetworkService, TunnelNetworkService>();
        services.AddSingleton<DrasaVex.Services.Notifications.ITrayNotificationService, DrasaVex.Services.Notifications.TrayNotificationService>();
        services.AddSingleton<SsoService>();
    });
}
