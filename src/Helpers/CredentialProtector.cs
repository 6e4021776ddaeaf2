using System.Security.Cryptography;
using System.Text;

namespace DrasaVex.Helpers;

/// <summary>
/// 用户凭据保护器。
/// 基于 Windows DPAPI 的 CurrentUser 范围加解密，密文仅可被当前 Windows 用户解密。
/// </summary>
internal static class CredentialProtector {
  /// <summary>
  /// 附加熵，降低与 DrasaVex 以外数据的复用风险。
  /// </summary>
  private static readonly byte[] AdditionalEntropy =
    "DrasaVex.Credentials.v1"u8.ToArray();

  /// <summary>
  /// 加密字符串并返回 Base64 密文。
  /// </summary>
  public static string Protect( string plainText ) {
    if ( string.IsNullOrEmpty( plainText ) )
      return string.Empty;

    byte[] encrypted = ProtectedData.Protect(
        Encoding.UTF8.GetBytes( plainText ),
        AdditionalEntropy,
        DataProtectionScope.CurrentUser );

    return Convert.ToBase64String( encrypted );
  }

  /// <summary>
  /// 解密 Base64 密文并返回原字符串。
  /// 密文损坏或跨用户/机器无法解密时返回空字符串。
  /// </summary>
  public static string Unprotect( string protectedText ) {
    // Empty input maps to empty output, mirroring Protect, so an unset setting round-trips without
    // touching DPAPI.
    if ( string.IsNullOrEmpty( protectedText ) )
      return string.Empty;

    // Bad Base64, a different Windows user or a different entropy all throw; callers get an empty
    // string and cannot tell that apart from no stored value.
    try {
      byte[] decrypted = ProtectedData.Unprotect(
          Convert.FromBase64String( protectedText ),
          AdditionalEntropy,
          DataProtectionScope.CurrentUser );

      return Encoding.UTF8.GetString( decrypted );
    } catch ( Exception ) {
      return string.Empty;
    }
  }
}
