// Stand-in for the WPF UI control library's tray package (WPF-UI.Tray, not served here): a shell
// notification-area icon registered against a hidden message window named wpfui_th_{owner}_{id}.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Tray;

namespace Wpf.Ui.Tray.Controls
{
    /// <summary>
    /// The tray icon of the main window: a left click brings the window back, a right click opens
    /// <see cref="Menu"/>. Nothing is added to the shell until <see cref="Register"/> is called, and the
    /// icon is removed when its window closes.
    /// </summary>
    public class NotifyIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register(
            nameof(Menu), typeof(ContextMenu), typeof(NotifyIcon));

        public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register(
            nameof(TooltipText), typeof(string), typeof(NotifyIcon), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(ImageSource), typeof(NotifyIcon));

        public static readonly DependencyProperty MenuOnRightClickProperty = DependencyProperty.Register(
            nameof(MenuOnRightClick), typeof(bool), typeof(NotifyIcon), new PropertyMetadata(true));

        public static readonly DependencyProperty FocusOnLeftClickProperty = DependencyProperty.Register(
            nameof(FocusOnLeftClick), typeof(bool), typeof(NotifyIcon), new PropertyMetadata(true));

        private static int _lastId;
        private HwndSource? _messageWindow;

        public NotifyIcon()
        {
            Id = Interlocked.Increment(ref _lastId);
            Visibility = Visibility.Collapsed;
        }

        public ContextMenu? Menu
        {
            get => (ContextMenu?)GetValue(MenuProperty);
            set => SetValue(MenuProperty, value);
        }

        public string TooltipText
        {
            get => (string)GetValue(TooltipTextProperty);
            set => SetValue(TooltipTextProperty, value);
        }

        /// <summary>Not drawn by this stand-in: the shell gets the default application icon.</summary>
        public ImageSource? Icon
        {
            get => (ImageSource?)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool MenuOnRightClick
        {
            get => (bool)GetValue(MenuOnRightClickProperty);
            set => SetValue(MenuOnRightClickProperty, value);
        }

        public bool FocusOnLeftClick
        {
            get => (bool)GetValue(FocusOnLeftClickProperty);
            set => SetValue(FocusOnLeftClickProperty, value);
        }

        public int Id { get; }

        public bool IsRegistered { get; private set; }

        /// <summary>Adds the icon to the notification area, owned by the application's main window.</summary>
        public void Register()
        {
            var owner = Application.Current?.MainWindow ?? throw new InvalidOperationException("The icon needs a main window.");
            var ownerHwnd = new WindowInteropHelper(owner).EnsureHandle();
            _messageWindow ??= new HwndSource(new HwndSourceParameters($"wpfui_th_{ownerHwnd}_{Id}")
            {
                WindowStyle = unchecked((int)0x80000000), // WS_POPUP: an owned, never shown top-level window
                ParentWindow = ownerHwnd,
                Width = 0,
                Height = 0
            });
            // Removed before it is added, so a second Register keeps one hook.
            _messageWindow.RemoveHook(OnMessage);
            _messageWindow.AddHook(OnMessage);

            var data = ShellInterop.CreateData(_messageWindow.Handle, Id);
            data.uFlags = ShellInterop.NIF_MESSAGE | ShellInterop.NIF_ICON | ShellInterop.NIF_TIP;
            data.uCallbackMessage = ShellInterop.CallbackMessage;
            data.hIcon = ShellInterop.LoadIcon(IntPtr.Zero, ShellInterop.IDI_APPLICATION);
            // In this stub the tooltip is sent to the shell only here, at Register, so a later
            // change to TooltipText is not shown. In the WPF UI library, a change to this property
            // updates the icon's tooltip.
            data.szTip = TooltipText ?? string.Empty;
            IsRegistered = ShellInterop.Shell_NotifyIcon(ShellInterop.NIM_ADD, ref data);
        }

        public void Unregister()
        {
            if (_messageWindow is null)
            {
                IsRegistered = false;
                return;
            }

            var data = ShellInterop.CreateData(_messageWindow.Handle, Id);
            ShellInterop.Shell_NotifyIcon(ShellInterop.NIM_DELETE, ref data);
            _messageWindow.RemoveHook(OnMessage);
            _messageWindow.Dispose();
            _messageWindow = null;
            IsRegistered = false;
        }

        public void Dispose()
        {
            Unregister();
            GC.SuppressFinalize(this);
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ShellInterop.WM_DESTROY)
            {
                // The message window goes with its owner window; the shell keeps a dead icon
                // unless it is removed here.
                var data = ShellInterop.CreateData(hwnd, Id);
                ShellInterop.Shell_NotifyIcon(ShellInterop.NIM_DELETE, ref data);
                _messageWindow = null;
                IsRegistered = false;
                return IntPtr.Zero;
            }

            if (msg != ShellInterop.CallbackMessage)
            {
                return IntPtr.Zero;
            }

            switch ((int)lParam)
            {
                case ShellInterop.WM_LBUTTONUP when FocusOnLeftClick && Application.Current?.MainWindow is { } window:
                    window.Show();
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }

                    window.Activate();
                    break;
                case ShellInterop.WM_RBUTTONUP when MenuOnRightClick && Menu is { } menu:
                    // The menu is outside the visual tree, so it takes this element's data context.
                    menu.DataContext ??= DataContext;
                    ShellInterop.SetForegroundWindow(hwnd);
                    menu.Placement = PlacementMode.MousePoint;
                    menu.IsOpen = true;
                    break;
            }

            handled = true;
            return IntPtr.Zero;
        }
    }
}

namespace Wpf.Ui.Tray
{
    /// <summary>Shell_NotifyIcon access shared by the icon and by balloon notifications on it.</summary>
    internal static class ShellInterop
    {
        public const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
        public const int NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
        public const int NIIF_INFO = 0x1;
        public const int WM_DESTROY = 0x0002, WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205;
        public const int CallbackMessage = 0x0400 + 0x101;
        internal const int IDI_APPLICATION = 32512;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public int uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        public static NOTIFYICONDATA CreateData(IntPtr hwnd, int id) => new()
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = hwnd,
            uID = id,
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty
        };

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

        [DllImport("user32.dll")]
        internal static extern IntPtr LoadIcon(IntPtr instance, int iconName);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hwnd);
    }
}
