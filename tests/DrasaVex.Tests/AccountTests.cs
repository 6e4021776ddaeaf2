using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.ViewModels.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DrasaVex.Tests;

[Collection("backend")]
public class AccountTests(BackendFixture backend)
{
    [Fact]
    public async Task SignUpThenLoginStoresTheSessionAndRaisesSessionChanged()
    {
        // A token left by an earlier test would make IsLoggedIn true before this login.
        BackendFixture.ClearSession();
        using var services = backend.CreateServices();
        var userService = services.GetRequiredService<UserService>();
        var changes = new List<bool>();
        void OnChanged(bool loggedIn) => changes.Add(loggedIn);
        // The event is static, so without the unsubscribe in finally, logins in later tests would
        // keep adding to this list.
        UserService.SessionChanged += OnChanged;
        try
        {
            var name = await backend.SignUpAndLogInAsync(userService);

            Assert.Equal(name, SettingsHelper.Current.CurrentUser?.Username);
            Assert.False(string.IsNullOrWhiteSpace(SettingsHelper.Current.CurrentToken?.Token));
            Assert.Null(SettingsHelper.Current.CurrentOrganization);
            Assert.True(userService.IsLoggedIn());
            // Exactly one entry: the login raised SessionChanged(true) and the sign-up before it
            // raised nothing.
            Assert.Equal([true], changes);
            // The stored token opens the session calls.
            Assert.True((await userService.GetClientNotesAsync()).IsSuccess);
        }
        finally
        {
            UserService.SessionChanged -= OnChanged;
        }
    }

    [Fact]
    public async Task WrongPasswordReturnsTheServerMessageAndStoresNothing()
    {
        BackendFixture.ClearSession();
        using var services = backend.CreateServices();
        var userService = services.GetRequiredService<UserService>();
        var name = await backend.SignUpAndLogInAsync(userService);
        // Clearing after the successful login lets the asserts below show that the failed login
        // stored no token of its own.
        BackendFixture.ClearSession();

        var result = await userService.LoginAsync(new LoginRequest { UserName = name, Password = "not-the-password" });

        Assert.False(result.IsSuccess);
        Assert.Equal("账号或密码错误", result.Message);
        Assert.Null(SettingsHelper.Current.CurrentToken);
        Assert.False(userService.IsLoggedIn());
    }

    [Fact]
    public async Task UnauthorizedSessionCallClearsTheSessionAndRaisesSessionExpiredOnce()
    {
        BackendFixture.ClearSession();
        using var services = backend.CreateServices();
        var userService = services.GetRequiredService<UserService>();
        await backend.SignUpAndLogInAsync(userService);
        // The server no longer knows this token, as after an expiry on its side.
        SettingsHelper.Current.CurrentToken = new TunnelToken { Token = "revoked-token" };
        var expired = 0;
        void OnExpired() => expired++;
        UserService.SessionExpired += OnExpired;
        try
        {
            // The second call runs after the first has cleared the session, so the count of 1
            // shows that a failure on an already cleared session raises no further SessionExpired.
            var first = await userService.GetUserPeersAsync();
            var second = await userService.GetUserPeersAsync();

            Assert.Equal("登录已失效，请重新登录。", first.Message);
            Assert.False(second.IsSuccess);
            Assert.Null(SettingsHelper.Current.CurrentToken);
            Assert.Null(SettingsHelper.Current.CurrentUser);
            Assert.Equal(1, expired);
        }
        finally
        {
            UserService.SessionExpired -= OnExpired;
        }
    }

    [Fact]
    public async Task RegisterViewModelRefusesBadInputWithItsMessagesAndSendsNothing()
    {
        using var services = backend.CreateServices();
        var userService = services.GetRequiredService<UserService>();
        // The name is "r" plus the first 10 hex digits of a new Guid, so reruns against the same
        // backend do not collide.
        var name = "r" + Guid.NewGuid().ToString("N")[..10];
        var viewModel = new RegisterViewModel(userService, NullLogger<RegisterViewModel>.Instance)
        {
            UserName = name,
            Email = "not-an-email",
            Password = "secret-pass",
            ConfirmPassword = "secret-pass"
        };

        await viewModel.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("请输入有效的邮箱地址。", viewModel.ErrorMessage);

        viewModel.Email = name + "@test.example";
        viewModel.Password = viewModel.ConfirmPassword = "12345";
        await viewModel.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("密码长度不能少于 6 位。", viewModel.ErrorMessage);

        viewModel.Password = "secret-pass";
        // The passwords differ only in the case of one letter, so the match must be case-sensitive
        // to be refused.
        viewModel.ConfirmPassword = "secret-pasS";
        await viewModel.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("两次输入的密码不一致。", viewModel.ErrorMessage);
        Assert.False(viewModel.IsRegistered);

        // Nothing reached the server: the account does not exist yet, so this first real sign-up works.
        Assert.False((await userService.LoginAsync(new LoginRequest { UserName = name, Password = "secret-pass" })).IsSuccess);
        viewModel.ConfirmPassword = "secret-pass";
        await viewModel.RegisterCommand.ExecuteAsync(null);
        // ErrorMessage is the assertion message, so a refused sign-up shows why.
        Assert.True(viewModel.IsRegistered, viewModel.ErrorMessage);
    }
}
