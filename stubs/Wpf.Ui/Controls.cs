// Stand-in for the WPF UI control library (package WPF-UI, not served here): the controls DrasaVex
// names, each a plain WPF control; their looks are in Themes/Generic.xaml.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml/tray", "Wpf.Ui.Tray.Controls")]

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public enum WindowBackdropType
{
    None,
    Mica
}

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error
}

public enum ControlAppearance
{
    Primary,
    Secondary,
    Danger
}

public enum InfoBadgeSeverity
{
    Attention,
    Informational
}

public enum ContentDialogButton
{
    Primary,
    Secondary,
    Close
}

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary
}

public enum SymbolRegular
{
    ArrowExit20,
    ChatWelcomeSparkle24,
    Connector48,
    Dismiss24,
    FileShare48,
    History32,
    Home24,
    LockOpen24,
    Power24,
    Settings24,
    SignOut20
}

/// <summary>
/// A window whose content extends into the title bar: it draws its own caption (title, minimise,
/// maximise, close) under a WindowChrome, and takes the theme's background and text brushes (see
/// ApplicationThemeManager.Apply).
/// </summary>
[TemplatePart(Name = "PART_Minimize", Type = typeof(Button))]
[TemplatePart(Name = "PART_Maximize", Type = typeof(Button))]
[TemplatePart(Name = "PART_Close", Type = typeof(Button))]
public class FluentWindow : Window
{
    static FluentWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FluentWindow), new FrameworkPropertyMetadata(typeof(FluentWindow)));
    }

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 32,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            UseAeroCaptionButtons = false
        });
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Minimize") is Button minimize)
        {
            minimize.Click += (_, _) => SystemCommands.MinimizeWindow(this);
        }

        if (GetTemplateChild("PART_Maximize") is Button maximize)
        {
            maximize.Click += (_, _) =>
            {
                if (WindowState == WindowState.Maximized)
                {
                    SystemCommands.RestoreWindow(this);
                }
                else
                {
                    SystemCommands.MaximizeWindow(this);
                }
            };
        }

        if (GetTemplateChild("PART_Close") is Button close)
        {
            close.Click += (_, _) => SystemCommands.CloseWindow(this);
        }
    }
}

public class TextBox : System.Windows.Controls.TextBox
{
    /// <summary>
    /// In this stub the placeholder only becomes the box's tooltip, while the WPF UI TextBox draws
    /// it inside the box while the box is empty.
    /// </summary>
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox),
        new PropertyMetadata(string.Empty, (box, e) => ((TextBox)box).ToolTip = e.NewValue));

    /// <summary>Hint for the box, shown as its tooltip.</summary>
    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}

public class TextBlock : System.Windows.Controls.TextBlock;

public class MenuItem : System.Windows.Controls.MenuItem;

public class SnackbarPresenter : ContentPresenter;

public abstract class IconElement : Control;

/// <summary>An icon drawn from the Segoe MDL2 Assets font.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.Home24));

    static SymbolIcon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolIcon), new FrameworkPropertyMetadata(typeof(SymbolIcon)));
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    /// <summary>The glyph for <see cref="Symbol"/>.</summary>
    public string Glyph => Symbol switch
    {
        SymbolRegular.ArrowExit20 => "\uE7E8",
        SymbolRegular.ChatWelcomeSparkle24 => "\uE8BD",
        SymbolRegular.Connector48 => "\uE968",
        SymbolRegular.Dismiss24 => "\uE711",
        SymbolRegular.FileShare48 => "\uE8A5",
        SymbolRegular.History32 => "\uE81C",
        SymbolRegular.LockOpen24 => "\uE785",
        SymbolRegular.Power24 => "\uE7E8",
        SymbolRegular.Settings24 => "\uE713",
        SymbolRegular.SignOut20 => "\uF3B1",
        _ => "\uE80F"
    };
}

/// <summary>A small badge such as "New" next to a navigation item.</summary>
public class InfoBadge : Control
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(InfoBadge), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InfoBadgeSeverity), typeof(InfoBadge), new PropertyMetadata(InfoBadgeSeverity.Attention));

    static InfoBadge()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBadge), new FrameworkPropertyMetadata(typeof(InfoBadge)));
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public InfoBadgeSeverity Severity
    {
        get => (InfoBadgeSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }
}

/// <summary>An entry of <see cref="NavigationView"/>; clicking one with a target page navigates to it.</summary>
public class NavigationViewItem : ButtonBase
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem));

    public static readonly DependencyProperty InfoBadgeProperty = DependencyProperty.Register(
        nameof(InfoBadge), typeof(InfoBadge), typeof(NavigationViewItem));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem));

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public NavigationViewItem()
    {
    }

    public NavigationViewItem(string name, SymbolRegular icon, Type targetPageType)
    {
        Content = name;
        Icon = new SymbolIcon { Symbol = icon };
        TargetPageType = targetPageType;
    }

    public Type? TargetPageType { get; set; }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public InfoBadge? InfoBadge
    {
        get => (InfoBadge?)GetValue(InfoBadgeProperty);
        set => SetValue(InfoBadgeProperty, value);
    }

    /// <summary>True while this item's page is shown.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
}

public class NavigatedEventArgs : RoutedEventArgs
{
    public required object Page { get; init; }
}

public interface INavigationView
{
    void SetPageProviderService(INavigationViewPageProvider pageProvider);

    bool Navigate(Type pageType);
}

/// <summary>
/// A menu column beside a frame that shows the current page. Pages come from the page provider, and
/// the view models of the page left and the page entered get their navigation calls; unloading the
/// view leaves the page it shows.
/// </summary>
[TemplatePart(Name = "PART_Frame", Type = typeof(Frame))]
public class NavigationView : Control, INavigationView
{
    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource), typeof(IEnumerable), typeof(NavigationView));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty = DependencyProperty.Register(
        nameof(FooterMenuItemsSource), typeof(IEnumerable), typeof(NavigationView));

    private INavigationViewPageProvider? _pageProvider;
    private Frame? _frame;
    private object? _currentPage;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public NavigationView()
    {
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
        Unloaded += (_, _) => LeaveCurrentPage();
    }

    public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

    public IEnumerable? MenuItemsSource
    {
        get => (IEnumerable?)GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public IEnumerable? FooterMenuItemsSource
    {
        get => (IEnumerable?)GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    public void SetPageProviderService(INavigationViewPageProvider pageProvider) => _pageProvider = pageProvider;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _frame = GetTemplateChild("PART_Frame") as Frame;
        if (_frame is not null)
        {
            _frame.Navigated += (_, _) =>
            {
                // Pages are kept by the container, not by the frame's journal.
                while (_frame.CanGoBack)
                {
                    _frame.RemoveBackEntry();
                }
            };
            _frame.Content = _currentPage;
        }
    }

    public bool Navigate(Type pageType)
    {
        var provider = _pageProvider ?? throw new InvalidOperationException("No page provider was set.");
        var page = provider.GetPage(pageType) ?? throw new InvalidOperationException($"{pageType.Name} could not be created.");

        LeaveCurrentPage();
        _currentPage = page;
        if (page is Page shown)
        {
            // A frame passes no inherited values to its page, so the page gets the window's text
            // brush and font here.
            shown.SetResourceReference(Page.ForegroundProperty, "TextFillColorPrimaryBrush");
            shown.FontFamily = FontFamily;
        }

        ApplyTemplate();
        if (_frame is not null)
        {
            _frame.Content = page;
        }

        foreach (var item in (MenuItemsSource?.OfType<NavigationViewItem>() ?? []).Concat(FooterMenuItemsSource?.OfType<NavigationViewItem>() ?? []))
        {
            item.IsActive = item.TargetPageType == pageType;
        }

        if (page is INavigableView<object> { ViewModel: INavigationAware entered })
        {
            _ = entered.OnNavigatedToAsync();
        }

        Navigated?.Invoke(this, new NavigatedEventArgs { Page = page, RoutedEvent = null });
        return true;
    }

    private void LeaveCurrentPage()
    {
        if (_currentPage is INavigableView<object> { ViewModel: INavigationAware left })
        {
            _ = left.OnNavigatedFromAsync();
        }
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
        {
            Navigate(pageType);
        }
    }
}

public class ContentDialogClosedEventArgs(ContentDialogResult result) : RoutedEventArgs
{
    public ContentDialogResult Result { get; } = result;
}

/// <summary>
/// A modal panel shown over the window by <see cref="IContentDialogService"/>; it closes when one of
/// its buttons is pressed and raises <see cref="Closed"/> with the result.
/// </summary>
[TemplatePart(Name = "PART_PrimaryButton", Type = typeof(Button))]
[TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
public class ContentDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(ContentDialog));

    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata("关闭"));

    public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register(
        nameof(DefaultButton), typeof(ContentDialogButton), typeof(ContentDialog), new PropertyMetadata(ContentDialogButton.Primary));

    private TaskCompletionSource<ContentDialogResult>? _result;

    static ContentDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog), new FrameworkPropertyMetadata(typeof(ContentDialog)));
    }

    public event TypedEventHandler<ContentDialog, ContentDialogClosedEventArgs>? Closed;

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    public string CloseButtonText
    {
        get => (string)GetValue(CloseButtonTextProperty);
        set => SetValue(CloseButtonTextProperty, value);
    }

    public ContentDialogButton DefaultButton
    {
        get => (ContentDialogButton)GetValue(DefaultButtonProperty);
        set => SetValue(DefaultButtonProperty, value);
    }

    /// <summary>
    /// This stub has no secondary button, so a dialog never closes with Secondary, unlike the WPF
    /// UI ContentDialog, which also offers a secondary button.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PrimaryButton") is Button primary)
        {
            primary.IsDefault = DefaultButton == ContentDialogButton.Primary;
            primary.Click += (_, _) => Close(ContentDialogResult.Primary);
        }

        if (GetTemplateChild("PART_CloseButton") is Button close)
        {
            close.IsDefault = DefaultButton == ContentDialogButton.Close;
            close.IsCancel = true;
            close.Click += (_, _) => Close(ContentDialogResult.None);
        }
    }

    internal async Task<ContentDialogResult> WaitForResultAsync(CancellationToken cancellationToken)
    {
        _result = new TaskCompletionSource<ContentDialogResult>();
        await using var registration = cancellationToken.Register(() => Close(ContentDialogResult.None));
        return await _result.Task;
    }

    internal void Close(ContentDialogResult result)
    {
        var pending = Interlocked.Exchange(ref _result, null);
        if (pending is null)
        {
            return;
        }

        // Closed is raised before the task completes, so its handlers see the result first.
        Closed?.Invoke(this, new ContentDialogClosedEventArgs(result));
        pending.TrySetResult(result);
    }
}
