/*
 * A fixed-size diagnosis window. When the application's main window exists and is visible, the
 * constructor sets it as Owner. The resize border is turned off in OnSourceInitialized and again
 * on Loaded, after which diagnosis starts. On closing, the view model's cancellation is released.
 */
using System.Windows;
using DrasaVex.Helpers;
using DrasaVex.ViewModels.Windows;
using Wpf.Ui.Controls;

namespace DrasaVex.Views.Windows
{
    /// <summary>
    /// 网络诊断窗口
    /// </summary>
    public partial class NetworkDiagnosisWindow : FluentWindow
    {
        public NetworkDiagnosisWindowViewModel ViewModel { get; }

        public NetworkDiagnosisWindow(NetworkDiagnosisWindowViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

            FluentWindowResizeHelper.ApplyFixedSize(this);

            // 设置为子窗口，显示在父窗口上方
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // 句柄建好后关掉调整大小边框
            FluentWindowResizeHelper.DisableResizeBorder(this);
        }
        // 窗口加载完成后自动开始诊断
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded 触发时再关一次调整大小边框
            FluentWindowResizeHelper.DisableResizeBorder(this);

            // Awaited inside an async void handler, so Loaded returns to the dispatcher while
            // diagnosis is still running.
            await ViewModel.StartDiagnosisAsync();
        }

        // 窗口关闭时的清理工作
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, whether or not diagnosis has finished.
            ViewModel.DisposeCancellation();
        }
    }
}
