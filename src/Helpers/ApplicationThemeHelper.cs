/*
 * Resolves the theme to use: a saved AppTheme other than Unknown wins; otherwise the Windows
 * system theme is mapped to Dark, HighContrast or Light. ApplySavedTheme applies that result with
 * a Mica backdrop and updates the accent.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace DrasaVex.Helpers;

/// <summary>
/// 应用程序主题辅助工具。
/// </summary>
public static class ApplicationThemeHelper {
  /// <summary>
  /// 获取当前真实生效的程序主题。跟随系统时会穿透到浅色或深色主题。
  /// </summary>
  public static ApplicationTheme GetEffectiveTheme() {
    ApplicationTheme appTheme = SettingsHelper.Current.AppTheme;
    // Unknown stands for following the system, so the system theme is queried only in that case.
    if ( appTheme != ApplicationTheme.Unknown )
      return appTheme;

    return MapSystemTheme( ApplicationThemeManager.GetSystemTheme() );
  }

  /// <summary>
  /// 将 Windows 系统主题映射为程序主题。
  /// </summary>
  private static ApplicationTheme MapSystemTheme( SystemTheme systemTheme ) {
    if ( systemTheme == SystemTheme.Dark )
      return ApplicationTheme.Dark;

    if ( systemTheme is SystemTheme.HC1 or SystemTheme.HC2 or SystemTheme.HCBlack or SystemTheme.HCWhite )
      return ApplicationTheme.HighContrast;

    // Any other system theme falls back to Light.
    return ApplicationTheme.Light;
  }

  /// <summary>
  /// 应用已保存的主题。
  /// </summary>
  public static void ApplySavedTheme() {
    ApplicationThemeManager.Apply( GetEffectiveTheme(), WindowBackdropType.Mica, updateAccent: true );
  }
}
