using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DrasaVex.Models;
using Wpf.Ui.Appearance;

namespace DrasaVex.Helpers;

/// <summary>
/// 应用设置：首次访问时从本机应用数据目录的 settings.json 读取，每次赋值立即写回文件。
/// 可在任意线程读写。
/// </summary>
public sealed class SettingsHelper {
  private static readonly Lazy<SettingsHelper> CurrentSettings = new( Load );

  /// <summary>
  /// 设置文件路径：%LocalAppData%\drasavex\settings.json。
  /// </summary>
  public static string FilePath { get; } = Path.Combine(
      Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "drasavex", "settings.json" );

  /// <summary>
  /// 当前设置实例。
  /// </summary>
  public static SettingsHelper Current => CurrentSettings.Value;

  private readonly object _sync = new();

  /// <summary>
  /// Off while the file is being read, so the setters the deserializer calls do not write it back.
  /// </summary>
  private bool _persist;

  private ApplicationTheme _appTheme;
  private string _deviceId = string.Empty;
  private int _loginMode;
  private bool _rememberMe;
  private string _userName = string.Empty;
  private string _password = string.Empty;
  private bool _runAtStartup;
  private bool _startMinimizedOnBoot;
  private bool _notificationsEnabled = true;
  private TunnelUser? _currentUser;
  private TunnelToken? _currentToken;
  private TunnelOrganization? _currentOrganization;
  private double _mainWindowWidth;
  private double _mainWindowHeight;
  private bool _remoteDesktopBadgeSeen;
  private bool _fileShareEnabled;
  private string? _fileShareDirectory;
  private bool _remoteDesktopEnabled;
  private bool _remoteDesktopOverlayOnly;
  private string? _remoteDesktopFixedPin;
  private string? _remoteDesktopQualityId;

  /// <summary>主题，Unknown 表示跟随系统。</summary>
  public ApplicationTheme AppTheme { get => Read( ref _appTheme ); set => Write( ref _appTheme, value ); }

  public string DeviceId { get => Read( ref _deviceId ); set => Write( ref _deviceId, value ?? string.Empty ); }

  /// <summary>0 为个人登录，非 0 为团队登录。</summary>
  public int LoginMode { get => Read( ref _loginMode ); set => Write( ref _loginMode, value ); }

  public bool RememberMe { get => Read( ref _rememberMe ); set => Write( ref _rememberMe, value ); }

  public string UserName { get => Read( ref _userName ); set => Write( ref _userName, value ?? string.Empty ); }

  /// <summary>DPAPI 加密后的 Base64 密码。</summary>
  public string Password { get => Read( ref _password ); set => Write( ref _password, value ?? string.Empty ); }

  public bool RunAtStartup { get => Read( ref _runAtStartup ); set => Write( ref _runAtStartup, value ); }

  public bool StartMinimizedOnBoot { get => Read( ref _startMinimizedOnBoot ); set => Write( ref _startMinimizedOnBoot, value ); }

  public bool NotificationsEnabled { get => Read( ref _notificationsEnabled ); set => Write( ref _notificationsEnabled, value ); }

  public TunnelUser? CurrentUser { get => Read( ref _currentUser ); set => Write( ref _currentUser, value ); }

  public TunnelToken? CurrentToken { get => Read( ref _currentToken ); set => Write( ref _currentToken, value ); }

  public TunnelOrganization? CurrentOrganization { get => Read( ref _currentOrganization ); set => Write( ref _currentOrganization, value ); }

  /// <summary>0 或更小表示没有保存过。</summary>
  public double MainWindowWidth { get => Read( ref _mainWindowWidth ); set => Write( ref _mainWindowWidth, value ); }

  public double MainWindowHeight { get => Read( ref _mainWindowHeight ); set => Write( ref _mainWindowHeight, value ); }

  public bool RemoteDesktopBadgeSeen { get => Read( ref _remoteDesktopBadgeSeen ); set => Write( ref _remoteDesktopBadgeSeen, value ); }

  public bool FileShareEnabled { get => Read( ref _fileShareEnabled ); set => Write( ref _fileShareEnabled, value ); }

  public string? FileShareDirectory { get => Read( ref _fileShareDirectory ); set => Write( ref _fileShareDirectory, value ); }

  public bool RemoteDesktopEnabled { get => Read( ref _remoteDesktopEnabled ); set => Write( ref _remoteDesktopEnabled, value ); }

  public bool RemoteDesktopOverlayOnly { get => Read( ref _remoteDesktopOverlayOnly ); set => Write( ref _remoteDesktopOverlayOnly, value ); }

  /// <summary>固定 PIN；为空表示每次随机生成。</summary>
  public string? RemoteDesktopFixedPin { get => Read( ref _remoteDesktopFixedPin ); set => Write( ref _remoteDesktopFixedPin, value ); }

  public string? RemoteDesktopQualityId { get => Read( ref _remoteDesktopQualityId ); set => Write( ref _remoteDesktopQualityId, value ); }

  private T Read<T>( ref T field ) {
    lock ( _sync )
      return field;
  }

  private void Write<T>( ref T field, T value ) {
    lock ( _sync ) {
      field = value;
      if ( _persist )
        Save();
    }
  }

  /// <summary>
  /// A missing or unreadable file gives the defaults, so a broken file never keeps the app from starting.
  /// </summary>
  private static SettingsHelper Load() {
    SettingsHelper? settings = null;
    try {
      if ( File.Exists( FilePath ) )
        settings = JsonSerializer.Deserialize( File.ReadAllText( FilePath ), SettingsJsonContext.Default.SettingsHelper );
    } catch ( Exception exception ) when ( exception is IOException or JsonException or UnauthorizedAccessException ) {
      settings = null;
    }

    settings ??= new SettingsHelper();
    settings._persist = true;
    return settings;
  }

  /// <summary>
  /// Written to a temporary file first and then moved over the old one, so a crash mid-write keeps the old settings.
  /// </summary>
  private void Save() {
    try {
      Directory.CreateDirectory( Path.GetDirectoryName( FilePath )! );
      string temporaryPath = FilePath + ".tmp";
      File.WriteAllText( temporaryPath, JsonSerializer.Serialize( this, SettingsJsonContext.Default.SettingsHelper ) );
      File.Move( temporaryPath, FilePath, true );
    } catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException ) {
      Serilog.Log.Warning( exception, "保存设置失败" );
    }
  }
}
