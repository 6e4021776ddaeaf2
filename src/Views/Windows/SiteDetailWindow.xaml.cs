using DrasaVex.ViewModels.Windows;
using Wpf.Ui.Controls;

namespace DrasaVex.Views.Windows
{
    /// <summary>
    /// 站点详情窗口
    /// </summary>
    public partial class SiteDetailWindow : FluentWindow
    {
        /// <summary>窗口 ViewModel</summary>
        public SiteDetailWindowViewModel ViewModel { get; }

        /// <summary>
        /// 构造函数（ViewModel 由调用方注入）
        /// </summary>
        public SiteDetailWindow(SiteDetailWindowViewModel viewModel)
        {
            // The view model is set before InitializeComponent so the first bindings already find
            // it.
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
        }

        /// <summary>
        /// 展示传入的站点信息
        /// </summary>
        /// <param name="siteName">站点名称</param>
        /// <param name="siteCidrs">站点网段 CIDR</param>
        /// <param name="siteAddress">站点地址</param>
        public void Load(string siteName, string siteCidrs, string siteAddress)
        {
            // Values are passed through unchanged; siteCidrs stays one string and is not split
            // here.
            ViewModel.Load(siteName, siteCidrs, siteAddress);
        }
    }
}
