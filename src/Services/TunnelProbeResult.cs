namespace DrasaVex.Services;

/// <summary>
/// 探测某个服务器地址建立隧道的结果。
/// </summary>
/// <param name="Connected">是否成功建立隧道。</param>
/// <param name="LatencyMs">建链耗时（毫秒），仅在 <paramref name="Connected"/> 为 true 时有意义。</param>
public readonly record struct TunnelProbeResult(bool Connected, long LatencyMs);
