using System.Windows;
using System.Windows.Controls;

namespace DrasaVex.Helpers;

/// <summary>
/// 让 PasswordBox 的密码可以双向绑定（PasswordBox.Password 本身不是依赖属性）。
/// </summary>
public static class PasswordBoxHelper {
  /// <summary>
  /// The default is null, not empty, so that binding an empty password still attaches the change handler.
  /// </summary>
  public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
      "BoundPassword", typeof( string ), typeof( PasswordBoxHelper ),
      new FrameworkPropertyMetadata( null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged ) );

  public static string? GetBoundPassword( DependencyObject element ) => (string?)element.GetValue( BoundPasswordProperty );

  public static void SetBoundPassword( DependencyObject element, string value ) => element.SetValue( BoundPasswordProperty, value );

  private static void OnBoundPasswordChanged( DependencyObject element, DependencyPropertyChangedEventArgs e ) {
    if ( element is not PasswordBox passwordBox )
      return;

    // Re-subscribing once per change keeps exactly one handler; the guard skips the echo of our own write.
    passwordBox.PasswordChanged -= OnPasswordChanged;
    string value = (string?)e.NewValue ?? string.Empty;
    if ( passwordBox.Password != value )
      passwordBox.Password = value;
    passwordBox.PasswordChanged += OnPasswordChanged;
  }

  private static void OnPasswordChanged( object sender, RoutedEventArgs e ) {
    var passwordBox = (PasswordBox)sender;
    SetBoundPassword( passwordBox, passwordBox.Password );
  }
}
