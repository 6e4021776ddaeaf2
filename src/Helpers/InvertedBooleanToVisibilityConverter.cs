/*
 * Maps true to Collapsed, and false or any non-bool value to Visible. Converting back yields true
 * only for Collapsed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DrasaVex.Helpers;

/// <summary>
/// 将布尔值转换为相反的可见性。
/// </summary>
public sealed class InvertedBooleanToVisibilityConverter : IValueConverter {
  /// <inheritdoc />
  public object Convert(
      object value,
      Type targetType,
      object parameter,
      CultureInfo culture ) {
    return value is bool booleanValue && booleanValue ? Visibility.Collapsed : Visibility.Visible;
  }

  /// <inheritdoc />
  public object ConvertBack(
      object value,
      Type targetType,
      object parameter,
      CultureInfo culture ) {
    // Hidden converts back to false, the same as Visible.
    return value is Visibility visibility && visibility == Visibility.Collapsed;
  }
}
