using System.Windows;
using DrasaVex.Views.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.Services;

/// <summary>
/// 从容器创建并显示窗口。调用可来自任意线程，窗口总在界面线程上创建。
/// The type parameters name windows; they are constrained to classes only, so that this service can be
/// loaded where WPF is not installed.
/// </summary>
public class WindowsProviderService(IServiceProvider serviceProvider)
{
    public void Show<T>() where T : class => Show<T>(_ => { });

    /// <summary>
    /// Lets the caller set up the window before it is shown.
    /// </summary>
    public void Show<T>(Action<T> configure) where T : class => OnUiThread(() =>
    {
        var window = serviceProvider.GetRequiredService<T>();
        configure(window);
        ((Window)(object)window).Show();
    });

    /// <summary>
    /// Closes every open window of type <typeparamref name="T"/>, telling it first that the close is
    /// deliberate (MainWindow would otherwise hide to the tray, LoginWindow would end the app).
    /// </summary>
    public void Close<T>() where T : class => OnUiThread(() =>
    {
        foreach (var window in Application.Current.Windows.OfType<T>().ToList())
        {
            switch (window)
            {
                case MainWindow mainWindow:
                    mainWindow.PrepareForClose();
                    break;
                case LoginWindow loginWindow:
                    loginWindow.PrepareForClose();
                    break;
            }

            ((Window)(object)window).Close();
        }
    });

    /// <summary>
    /// Shows the main window; when asked, it hides itself to the tray once loaded (it must still be shown
    /// so that loading registers the tray icon).
    /// </summary>
    public void ShowMainWindow(bool startHiddenToTray) => OnUiThread(() =>
    {
        var window = serviceProvider.GetRequiredService<MainWindow>();
        if (startHiddenToTray)
        {
            window.RequestHiddenToTrayOnLoad();
        }

        window.Show();
    });

    /// <summary>
    /// Off the UI thread the work is queued, never waited for: during start-up the UI thread is itself
    /// blocked in the host start, so waiting would deadlock. Without a running application there are no
    /// windows to show.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        if (Application.Current?.Dispatcher is not { } dispatcher)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
