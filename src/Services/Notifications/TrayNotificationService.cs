using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DrasaVex.Services.Notifications;

/// <summary>
/// 托盘气泡通知：显示在主窗口已注册的托盘图标上。
/// </summary>
public sealed partial class TrayNotificationService : ITrayNotificationService
{
    private const int NimModify = 0x1;
    private const int NifInfo = 0x10;
    private const int NiifInfo = 0x1;

    private readonly object _sync = new();
    private IntPtr _messageHwnd;
    private int _iconId;

    /// <summary>
    /// Finds the icon's message window (named wpfui_th_{main window}_{id}) so later notifications can be
    /// put on it. Called on the UI thread right after the icon is registered.
    /// </summary>
    public void Attach(int iconId)
    {
        if (!OperatingSystem.IsWindows() || Application.Current?.MainWindow is not { } mainWindow)
        {
            return;
        }

        var mainHwnd = new WindowInteropHelper(mainWindow).Handle;
        lock (_sync)
        {
            _iconId = iconId;
            _messageHwnd = FindWindow(null, $"wpfui_th_{mainHwnd}_{iconId}");
        }
    }

    public void Detach()
    {
        lock (_sync)
        {
            _messageHwnd = IntPtr.Zero;
            _iconId = 0;
        }
    }

    /// <summary>
    /// A balloon on the tray icon; nothing while no icon is attached. Any thread.
    /// </summary>
    public void Show(string title, string message)
    {
        lock (_sync)
        {
            if (_messageHwnd == IntPtr.Zero)
            {
                return;
            }

            var data = new NotifyIconData
            {
                cbSize = Marshal.SizeOf<NotifyIconData>(),
                hWnd = _messageHwnd,
                uID = _iconId,
                uFlags = NifInfo,
                szTip = string.Empty,
                szInfo = message,
                szInfoTitle = title,
                dwInfoFlags = NiifInfo
            };
            Shell_NotifyIcon(NimModify, ref data);
        }
    }

    /// <summary>
    /// Asks the shell whether the icon (window, id) is in the notification area.
    /// </summary>
    public static bool IsIconPresent(IntPtr messageHwnd, int iconId)
    {
        var identifier = new NotifyIconIdentifier
        {
            cbSize = Marshal.SizeOf<NotifyIconIdentifier>(),
            hWnd = messageHwnd,
            uID = iconId
        };
        return Shell_NotifyIconGetRect(ref identifier, out _) == 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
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

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out Rect iconLocation);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string? windowName);
}
