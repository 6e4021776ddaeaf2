/*
 * Disables vertical scrolling on the outermost ScrollViewer above a page between Attach and
 * Detach, saving the earlier setting so Detach can restore it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DrasaVex.Helpers;

/// <summary>
/// 导航页面首次布局时临时关闭宿主滚动条。
/// </summary>
internal sealed class NavigationScrollSuppressor {
  private ScrollViewer? _scrollViewer;

  /// <summary>
  /// Holds the value read at Attach and matters only while _scrollViewer is non-null.
  /// </summary>
  private ScrollBarVisibility _previousVisibility = ScrollBarVisibility.Auto;

  /// <summary>
  /// 绑定新页面并禁用当前宿主滚动条。
  /// </summary>
  public void Attach( DependencyObject page ) {
    ArgumentNullException.ThrowIfNull( page );
    _scrollViewer = FindHostScrollViewer( page );
    if ( _scrollViewer is null )
      return;

    _previousVisibility = _scrollViewer.VerticalScrollBarVisibility;
    _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
  }

  /// <summary>
  /// 结束抑制并恢复宿主滚动条。
  /// </summary>
  public void Detach() {
    if ( _scrollViewer is null )
      return;

    _scrollViewer.VerticalScrollBarVisibility = _previousVisibility;
    // Clearing the field turns a second Detach into a no-op.
    _scrollViewer = null;
  }

  /// <summary>
  /// 查找包含页面面板的外层滚动宿主。
  /// </summary>
  private static ScrollViewer? FindHostScrollViewer( DependencyObject current ) {
    ScrollViewer? scrollViewer = null;
    // The loop walks all the way to the visual root without stopping early, so the last match, the
    // outermost ScrollViewer, wins. A page not yet in a visual tree finds none.
    for ( DependencyObject? parent = VisualTreeHelper.GetParent( current ); parent is not null; parent = VisualTreeHelper.GetParent( parent ) ) {
      if ( parent is ScrollViewer candidate )
        scrollViewer = candidate;
    }
    return scrollViewer;
  }
}
