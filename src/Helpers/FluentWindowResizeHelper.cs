/*
 * Locks a window to its current size and removes the resize hit-test border. The border is removed
 * by editing an existing WindowChrome or by attaching a new one.
 */
using System.Windows.Shell;
using WindowsFluentWindow = System.Windows.Window;
using WindowsResizeMode = System.Windows.ResizeMode;
using WindowsThickness = System.Windows.Thickness;

namespace DrasaVex.Helpers;

/// <summary>
/// FluentWindow 尺寸策略辅助类。
/// </summary>
internal static class FluentWindowResizeHelper {
  /// <summary>
  /// 应用固定尺寸策略。
  /// </summary>
  /// <param name="window">目标窗口。</param>
  /// <param name="resizeMode">固定尺寸时使用的缩放模式。</param>
  public static void ApplyFixedSize( WindowsFluentWindow window, WindowsResizeMode resizeMode = WindowsResizeMode.NoResize ) {
    window.ResizeMode = resizeMode;
    // Copying the current size into both the minimum and maximum bounds stops resizing even when
    // the chosen resize mode would allow it, so call this only after Width and Height hold their
    // final values.
    window.MinWidth = window.MaxWidth = window.Width;
    window.MinHeight = window.MaxHeight = window.Height;
  }

  /// <summary>
  /// 固定尺寸窗口禁用缩放命中边框，避免标题栏按钮区域被判定为窗口边缘。
  /// </summary>
  /// <param name="window">目标窗口。</param>
  public static void DisableResizeBorder( WindowsFluentWindow window ) {
    WindowChrome? windowChrome = WindowChrome.GetWindowChrome( window );
    if ( windowChrome is not null ) {
      // An existing chrome keeps all its other settings; only its resize border is zeroed.
      windowChrome.ResizeBorderThickness = new WindowsThickness( 0 );
      return;
    }

    // With no chrome yet, a new one is created that has no caption area and a zero resize border.
    WindowChrome.SetWindowChrome(
        window,
        new WindowChrome {
          CaptionHeight = 0,
          CornerRadius = default,
          GlassFrameThickness = new WindowsThickness( -1 ),
          ResizeBorderThickness = new WindowsThickness( 0 ),
          UseAeroCaptionButtons = false
        } );
  }
}
