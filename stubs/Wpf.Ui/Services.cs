// Stand-in for the WPF UI control library (package WPF-UI, not served here): the navigation,
// snackbar and content dialog services DrasaVex registers, in plain WPF.
using System.Windows.Controls;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface INavigationService
{
    void SetNavigationControl(INavigationView navigation);
}

/// <summary>Hands the DI page provider to each navigation control it is given.</summary>
public class NavigationService(INavigationViewPageProvider pageProvider) : INavigationService
{
    public void SetNavigationControl(INavigationView navigation) => navigation.SetPageProviderService(pageProvider);
}

public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;
}

public interface IContentDialogService
{
    void SetDialogHost(ContentPresenter dialogHost);

    Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
}

/// <summary>Shows a dialog inside the host presenter until one of its buttons is pressed.</summary>
public class ContentDialogService : IContentDialogService
{
    private ContentPresenter? _host;

    public void SetDialogHost(ContentPresenter dialogHost) => _host = dialogHost;

    public async Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
    {
        var host = _host ?? throw new InvalidOperationException("The dialog host was never set.");
        // A dialog still open is replaced, and it ends as if closed.
        (host.Content as ContentDialog)?.Close(ContentDialogResult.None);
        host.Content = dialog;
        try
        {
            return await dialog.WaitForResultAsync(cancellationToken);
        }
        finally
        {
            if (ReferenceEquals(host.Content, dialog))
            {
                host.Content = null;
            }
        }
    }
}
