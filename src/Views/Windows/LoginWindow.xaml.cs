/*
 * Fixed-size login window that can open or reuse the registration window. Closing it quits the
 * whole application unless PrepareForClose was called first or a MainWindow is already open.
 */
using DrasaVex.Helpers;
using DrasaVex.Services;
using DrasaVex.ViewModels.Windows;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

namespace DrasaVex.Views.Windows;

public partial class LoginWindow : FluentWindow
{
    /// <summary>
    /// Set only by PrepareForClose. It lets OnWindowClosing close this window without shutting the
    /// app down.
    /// </summary>
    private bool _allowClose;
    private readonly WindowsProviderService _windowsProviderService;

    public LoginWindow(LoginViewModel viewModel, WindowsProviderService windowsProviderService)
    {
        ViewModel = viewModel;
        _windowsProviderService = windowsProviderService;
        DataContext = this;

        InitializeComponent();
        FluentWindowResizeHelper.ApplyFixedSize(this, ResizeMode.NoResize);

        ViewModel.LoadRememberedCredentials();
    }

    public LoginViewModel ViewModel { get; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        FluentWindowResizeHelper.DisableResizeBorder(this);
    }

    internal void PrepareForClose()
    {
        _allowClose = true;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        FluentWindowResizeHelper.DisableResizeBorder(this);
    }

    private void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        // An open RegisterWindow is reused, so repeated clicks never create a second one.
        var registerWindow = Application.Current.Windows.OfType<RegisterWindow>().FirstOrDefault();
        if (registerWindow is not null)
        {
            registerWindow.Show();
            registerWindow.Activate();
            return;
        }

        _windowsProviderService.Show<RegisterWindow>();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // With either condition met, the window closes and the app keeps running.
        if (_allowClose || Application.Current.Windows.OfType<MainWindow>().Any())
        {
            return;
        }

        // 未登录时关闭窗口即退出应用。
        Application.Current.Shutdown();
    }

    private void OnForgetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
    }
}
