namespace DrasaVex.Services;

/// <summary>
/// 后台自动连接调度器：按设置自动连接 Tunnel 节点并在掉线时重连。
/// </summary>
public interface ITunnelAutoConnectService
{
    /// <summary>当前是否正在执行自动连接。</summary>
    bool IsAutoConnecting { get; }

    /// <summary>启动自动连接逻辑。</summary>
    void Start();

    /// <summary>停止自动连接逻辑。</summary>
    void Stop();
}
