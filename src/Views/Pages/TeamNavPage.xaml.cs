/*
 * DataContext is set to the page before InitializeComponent runs, so XAML bindings resolve the
 * injected view-model through the ViewModel property.
 */
using System.Windows.Controls;
using DrasaVex.ViewModels;
using DrasaVex.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace DrasaVex.Views.Pages;

public partial class TeamNavPage : INavigableView<TeamNavPageViewModel>
{
    public TeamNavPageViewModel ViewModel { get; }

    public TeamNavPage(TeamNavPageViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }
}
