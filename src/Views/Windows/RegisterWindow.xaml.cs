/*
 * A fixed-size registration window that binds to itself through ViewModel; its resize border is
 * disabled once the window handle exists.
 */
using System.Windows;
using DrasaVex.Helpers;
using DrasaVex.ViewModels.Windows;
using Wpf.Ui.Controls;

namespace DrasaVex.Views.Windows
{
    /// <summary>
    /// 注册窗口
    /// </summary>
    public partial class RegisterWindow : FluentWindow
    {
        public RegisterViewModel ViewModel { get; }

        public RegisterWindow(RegisterViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

            FluentWindowResizeHelper.ApplyFixedSize(this);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // 句柄建好后关掉调整大小边框
            FluentWindowResizeHelper.DisableResizeBorder(this);
        }

        private void OnBackToLoginClick(object sender, RoutedEventArgs e)
        {
            // The handler only closes this window; it does not open a login window itself.
            Close();
        }
    }
}
