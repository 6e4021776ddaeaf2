// Stand-in for the WPF UI control library (package WPF-UI, not served here): navigation abstractions.
namespace Wpf.Ui.Abstractions
{
    /// <summary>Creates the page instance for a page type.</summary>
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    /// <summary>A view model told when its page is shown and left.</summary>
    public interface INavigationAware
    {
        Task OnNavigatedToAsync();

        Task OnNavigatedFromAsync();
    }

    /// <summary>A page that exposes its view model.</summary>
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }
}
