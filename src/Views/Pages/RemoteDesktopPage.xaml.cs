/*
 * Hosts the remote desktop page. DataContext is the page itself, so XAML bindings reach the
 * injected view-model through the ViewModel property.
 */
using DrasaVex.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace DrasaVex.Views.Pages;

public partial class RemoteDesktopPage : INavigableView<RemoteDesktopPageViewModel>
{
    public RemoteDesktopPageViewModel ViewModel { get; }

    public RemoteDesktopPage(RemoteDesktopPageViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }
}
