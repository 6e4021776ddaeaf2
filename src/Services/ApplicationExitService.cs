/*
 * Asks the user to confirm quitting through a content dialog, and only when the primary button is
 * chosen prepares the main window for closing and shuts down the WPF application.
 */
using System.Linq;
using System.Windows;
using DrasaVex.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace DrasaVex.Services;

public sealed class ApplicationExitService : IApplicationExitService
{
    private readonly IContentDialogService _contentDialogService;

    public ApplicationExitService(IContentDialogService contentDialogService)
    {
        _contentDialogService = contentDialogService;
    }

    public async Task RequestExitAsync()
    {
        // GetMainWindow throws InvalidOperationException when no MainWindow is found, so the
        // request fails before any dialog appears.
        GetMainWindow().ShowMainWindow();

        var dialog = new ContentDialog
        {
            Title = "退出应用",
            Content = new TextBlock
            {
                Text = "确定要退出应用吗？退出后将断开组网并结束后台运行。",
                TextWrapping = System.Windows.TextWrapping.Wrap,
            },
            PrimaryButtonText = "退出",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        // Starting at None means a dialog that closes without reporting a result counts as a
        // cancel.
        var dialogResult = ContentDialogResult.None;
        dialog.Closed += (_, args) => dialogResult = args.Result;

        await _contentDialogService.ShowAsync(dialog, CancellationToken.None);
        if (dialogResult != ContentDialogResult.Primary)
        {
            return;
        }

        GetMainWindow().PrepareForClose();
        Shutdown();
    }

    private static void Shutdown()
    {
        System.Windows.Application.Current.Shutdown();
    }

    private static MainWindow GetMainWindow()
    {
        // Prefers an open MainWindow from the application's window list, falling back to
        // Application.MainWindow only when it is a MainWindow.
        return System.Windows.Application.Current.Windows
                   .OfType<MainWindow>()
                   .FirstOrDefault()
               ?? System.Windows.Application.Current.MainWindow as MainWindow
               ?? throw new InvalidOperationException("Main window is not open.");
    }
}
