/*
 * The home page binds to itself and reaches its data through ViewModel. It owns a
 * NavigationScrollSuppressor that is attached on every Loaded and detached on every Unloaded, so
 * the suppressor only acts while the page is in the visual tree.
 */
using System.Windows.Controls;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace DrasaVex.Views.Pages
{
    /// <summary>
    /// 首页
    /// </summary>
    public partial class HomePage : Page, INavigableView<HomePageViewModel>
    {
        /// <summary>页面 ViewModel</summary>
        public HomePageViewModel ViewModel { get; }

        /// <summary>
        /// A single instance lives for the page's lifetime and is reused across every
        /// Loaded/Unloaded cycle instead of being recreated.
        /// </summary>
        private readonly NavigationScrollSuppressor _scrollSuppressor = new();

        /// <summary>
        /// 构造函数（ViewModel 由调用方注入）
        /// </summary>
        public HomePage(HomePageViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        private void OnPageLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _scrollSuppressor.Attach(this);
        }

        private void OnPageUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _scrollSuppressor.Detach();
        }
    }
}
