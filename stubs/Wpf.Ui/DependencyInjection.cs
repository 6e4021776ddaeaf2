// Stand-in for the WPF UI control library (package WPF-UI, not served here): DI registration of the page provider.
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>Pages are resolved from the container, so their constructors get their view models.</summary>
    public static IServiceCollection AddNavigationViewPageProvider(this IServiceCollection services)
    {
        services.AddSingleton<INavigationViewPageProvider, DependencyInjectionNavigationViewPageProvider>();
        return services;
    }
}

public class DependencyInjectionNavigationViewPageProvider(IServiceProvider serviceProvider) : INavigationViewPageProvider
{
    public object? GetPage(Type pageType) => serviceProvider.GetService(pageType);
}
