namespace DrasaVex.Helpers;

/// <summary>
/// 当前客户端设备静态信息。
/// </summary>
public static class DeviceInfo {
  /// <summary>
  /// 获取客户端设备名称。
  /// </summary>
  public static string DeviceName => Environment.MachineName;

  /// <summary>
  /// 获取并确保当前客户端设备 ID 存在。
  /// </summary>
  public static string DeviceId {
    get {
      string deviceId = SettingsHelper.Current.DeviceId;
      // Whitespace counts as missing. The new ID is only written into the current settings object
      // here; persisting it is left to whoever saves settings.
      if ( !string.IsNullOrWhiteSpace( deviceId ) )
        return deviceId;

      deviceId = Guid.NewGuid().ToString( "N" );
      SettingsHelper.Current.DeviceId = deviceId;
      return deviceId;
    }
  }
}
