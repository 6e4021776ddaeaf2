/*
 * Tests start-up plumbing: registering view models by namespace, the single-instance lock with its
 * activation channel, which hands a second launch's link to the first instance, and parsing launch
 * arguments into a startup flag and a sign-in link.
 */
using System.Reflection;
using DrasaVex.DependencyModel;
using DrasaVex.Helpers;
using DrasaVex.Services;
using DrasaVex.ViewModels;
using DrasaVex.ViewModels.Pages;
using DrasaVex.ViewModels.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Tests;

public class StartupTests
{
    [Fact]
    public void AddTransientFromNamespaceRegistersConcreteViewModelsOnly()
    {
        var services = new ServiceCollection();

        // Each registration must be transient. The base ViewModel and
        // NetworkDiagnosisStepItemViewModel must not appear among them.
        services.AddTransientFromNamespace("DrasaVex.ViewModels", typeof(HomePageViewModel).Assembly);

        var registered = services.Select(descriptor => descriptor.ServiceType).ToList();
        Assert.Contains(typeof(HomePageViewModel), registered);
        Assert.Contains(typeof(SettingsViewModel), registered);
        Assert.DoesNotContain(typeof(ViewModel), registered);
        Assert.DoesNotContain(typeof(NetworkDiagnosisStepItemViewModel), registered);
        Assert.All(services, descriptor => Assert.Equal(ServiceLifetime.Transient, descriptor.Lifetime));
    }

    [Fact]
    public async Task SecondInstanceIsRefusedAndHandsItsLinkToTheFirst()
    {
        using var first = new SingleInstanceApplication();
        Assert.True(first.TryAcquire());
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The listener starts before the second launch sends, because the message is delivered to
        // this callback.
        first.StartActivationListener(message => received.TrySetResult(message));

        // The lock belongs to the thread that took it, so the second launch is played on another thread.
        var secondAcquired = await Task.Run(() =>
        {
            using var second = new SingleInstanceApplication();
            // TryAcquire fails while the first instance holds the lock, and NotifyExistingInstance
            // still delivers the link.
            var acquired = second.TryAcquire();
            second.NotifyExistingInstance("drasavex://sso/callback?code=abc");
            return acquired;
        });

        Assert.False(secondAcquired);
        Assert.Equal("drasavex://sso/callback?code=abc", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void LaunchContextReadsTheStartupSwitchAndTheFirstSsoLink()
    {
        // The switch match ignores case, unrelated switches are skipped, and of two sign-in links
        // only the first is kept.
        ApplicationLaunchContext.Initialize(["--STARTUP", "--other", "drasavex://sso/callback?code=1", "drasavex://sso/callback?code=2"]);
        Assert.True(ApplicationLaunchContext.IsStartupLaunch);
        Assert.Equal("drasavex://sso/callback?code=1", ApplicationLaunchContext.ProtocolUrl);

        // Initialize resets both values: a web link is not a sign-in link, and there is no switch.
        ApplicationLaunchContext.Initialize(["https://example.org/?code=1"]);
        Assert.False(ApplicationLaunchContext.IsStartupLaunch);
        Assert.Null(ApplicationLaunchContext.ProtocolUrl);
    }
}
