using DrasaVex.Services;

namespace DrasaVex.Helpers;

/// <summary>
/// 应用启动过程的上下文容器。
/// </summary>
public static class ApplicationLaunchContext {
  /// <summary>
  /// 获取一个值，该值指示当前进程是否由 Windows 开机自启动启动。
  /// </summary>
  public static bool IsStartupLaunch { get; private set; }

  /// <summary>
  /// 原始的 SSO 协议 URL，从命令行参数中提取。
  /// 为空表示不是协议激活启动。
  /// </summary>
  public static string? ProtocolUrl { get; private set; }

  /// <summary>
  /// 在应用启动时记录启动参数。
  /// </summary>
  /// <param name="args">原始命令行参数。</param>
  public static void Initialize( IReadOnlyList<string> args ) {
    // A switch is matched case-insensitively anywhere in the list; only the first argument that
    // SsoService accepts becomes the protocol URL, the rest are ignored.
    IsStartupLaunch = args.Contains( "--startup", StringComparer.OrdinalIgnoreCase );
    ProtocolUrl = args.FirstOrDefault( argument => SsoService.IsSsoUrl( argument ) );
  }
}
