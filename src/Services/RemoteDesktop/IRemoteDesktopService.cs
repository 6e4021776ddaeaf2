/*
 * Host-side remote desktop contract. Enabling, overlay-only mode, viewer quality and PIN handling
 * pair read-only properties with setter methods, alongside starting the host or a viewer and
 * stopping the host asynchronously. State, its detail text, hosting mode and the current PIN are
 * readable. StateChanged carries a state with a detail string, and ViewerFailed carries a string.
 */
namespace DrasaVex.Services.RemoteDesktop;

/// <summary>主机端远程桌面能力（服务模式 / 当前会话模式）。</summary>
public interface IRemoteDesktopService
{
    RemoteDesktopHostState State { get; }
    string StateDetail { get; }

    /// <summary>当前承载模式。</summary>
    RemoteDesktopHostingMode? HostingMode { get; }

    /// <summary>当前连接码。</summary>
    string CurrentPin { get; }

    event Action<RemoteDesktopHostState, string>? StateChanged;
    event Action<string>? ViewerFailed;

    /// <summary>是否开启主机端承载。</summary>
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);

    /// <summary>是否仅叠加遮罩。</summary>
    bool IsOverlayOnly { get; }

    void SetOverlayOnly(bool overlayOnly);

    /// <summary>主控端发起连接时使用的画质档位。</summary>
    RemoteDesktopQuality ViewerQuality { get; }

    void SetViewerQuality(RemoteDesktopQuality quality);

    void Start();

    /// <summary>停止承载远程桌面。</summary>
    Task StopHostAsync();

    void StartViewer(string hostAddress, string pin);

    /// <summary>固定 PIN 是否已开启。</summary>
    bool IsPinFixed { get; }

    /// <summary>设置固定 PIN。</summary>
    void SetFixedPin(string pin);

    /// <summary>清除固定 PIN，恢复随机验证码。</summary>
    void ClearFixedPin();

    /// <summary>换一个新的随机验证码。</summary>
    void RegeneratePin();
}

/// <summary>
/// Host lifecycle states, from stopped through starting and listening to streaming, plus a faulted
/// state.
/// </summary>
public enum RemoteDesktopHostState
{
    Stopped,
    Starting,
    Listening,
    Streaming,
    Faulted
}

/// <summary>主机承载模式。</summary>
public enum RemoteDesktopHostingMode
{
    /// <summary>服务模式。</summary>
    Service,

    /// <summary>仅当前会话。</summary>
    CurrentSession
}
