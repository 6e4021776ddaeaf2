/*
 * Shared string constants for the remote desktop control channel: command names in one class and
 * event kind values in the other. Both sides must use exactly these lowercase strings for them to
 * match.
 */
namespace DrasaVex.RemoteDesktop.Protocol;

/// <summary>控制通道命令名。</summary>
public static class ControlCommands
{
    public const string Start = "start";
    public const string Stop = "stop";
    public const string Ping = "ping";
}

/// <summary>控制通道事件 kind。</summary>
public static class ControlEventKinds
{
    public const string Ack = "ack";
    public const string HostStatus = "host-status";
    public const string HostCommentary = "host-commentary";
    public const string HostExited = "host-exited";
    public const string SessionMoved = "session-moved";
    public const string NoSession = "no-session";
    public const string ServiceError = "service-error";
}
