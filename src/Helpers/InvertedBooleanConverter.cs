/*
 * Negates a bool in both directions, so a two-way binding round-trips. Any non-bool input,
 * including null, yields false.
 */
using System.Globalization;
using System.Windows.Data;

namespace DrasaVex.Helpers;

/// <summary>
/// 将布尔值转换为其相反的布尔值。
/// </summary>
public sealed class InvertedBooleanConverter : IValueConverter {
  /// <inheritdoc />
  public object Convert(
      object value,
      Type targetType,
      object parameter,
      CultureInfo culture ) {
    return value is bool booleanValue && !booleanValue;
  }

  /// <inheritdoc />
  public object ConvertBack(
      object value,
      Type targetType,
      object parameter,
      CultureInfo culture ) {
    // ConvertBack applies the same negation as Convert.
    return value is bool booleanValue && !booleanValue;
  }
}
