/*
 * Hosts the file-sharing page. The constructor stores the supplied view model and makes the page
 * its own DataContext, so XAML reaches data through ViewModel, and then builds the XAML tree.
 */
using System.Windows.Controls;
using DrasaVex.Helpers;
using DrasaVex.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace DrasaVex.Views.Pages
{
    /// <summary>
    /// 文件共享页面
    /// </summary>
    public partial class FileSharePage : Page, INavigableView<FileSharePageViewModel>
    {
        /// <summary>文件共享页面的 ViewModel</summary>
        public FileSharePageViewModel ViewModel { get; }

        /// <summary>
        /// 构造函数（ViewModel 由调用方注入）
        /// </summary>
        public FileSharePage(FileSharePageViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
        }
    }
}
