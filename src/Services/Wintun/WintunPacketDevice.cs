using System.Diagnostics;
using System.Runtime.InteropServices;
using DrasaVex.Services.Network;
using DrasaVex.Services.Tunnel;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services.Wintun;

/// <summary>
/// Windows 上的虚拟网卡，基于 Wintun 驱动（wintun.dll 需放在程序目录，且需要管理员权限）。
/// 地址与路由通过 netsh 配置。
/// </summary>
public sealed partial class WintunPacketDevice(ILogger logger) : ITunnelPacketDevice
{
    public const string AdapterName = "DrasaVex";

    /// <summary>
    /// This is 4 MiB. Wintun accepts only a power of two within its ring size limits.
    /// </summary>
    private const int RingCapacity = 0x400000;
    /// <summary>
    /// WintunReceivePacket sets this when the ring is empty.
    /// </summary>
    private const int ErrorNoMoreItems = 259;

    private readonly object _sync = new();
    private readonly HashSet<string> _routes = new(StringComparer.OrdinalIgnoreCase);
    private IntPtr _adapter;
    private IntPtr _session;

    public void Open(string address, int prefixLength)
    {
        lock (_sync)
        {
            // A fixed GUID gives the adapter the same identity on every Open.
            var guid = Guid.Parse("5f1ad4c3-7c2e-4f8b-9d0a-2b6f3e8c1d47");
            _adapter = WintunCreateAdapter(AdapterName, AdapterName, ref guid);
            if (_adapter == IntPtr.Zero)
            {
                throw new InvalidOperationException($"创建虚拟网卡失败（错误 {Marshal.GetLastWin32Error()}），请以管理员身份运行。");
            }

            _session = WintunStartSession(_adapter, RingCapacity);
            if (_session == IntPtr.Zero)
            {
                // Read before the cleanup call so that the session's error is the one reported.
                var error = Marshal.GetLastWin32Error();
                WintunCloseAdapter(_adapter);
                _adapter = IntPtr.Zero;
                throw new InvalidOperationException($"启动虚拟网卡会话失败（错误 {error}）。");
            }
        }

        // Prefix 0 is special-cased because a uint shift by 32 is taken mod 32 and would leave all
        // ones. Example: /24 gives 0xFFFFFF00, which is 255.255.255.0.
        var mask = CidrHelper.ToAddress(prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength));
        Netsh($"interface ipv4 set address name=\"{AdapterName}\" static {address} {mask}");
    }

    public void SetRoutes(IReadOnlyCollection<string> cidrs)
    {
        lock (_sync)
        {
            // Materialised first because _routes changes inside the loop. An entry leaves the set
            // even when netsh fails to delete the route.
            foreach (var stale in _routes.Except(cidrs, StringComparer.OrdinalIgnoreCase).ToList())
            {
                Netsh($"interface ipv4 delete route {stale} \"{AdapterName}\"");
                _routes.Remove(stale);
            }

            // Add in the filter skips invalid and already-present routes and records a new one
            // before netsh runs. Entries match as text, ignoring case.
            foreach (var cidr in cidrs.Where(cidr => CidrHelper.TryParse(cidr, out _) && _routes.Add(cidr)))
            {
                Netsh($"interface ipv4 add route {cidr} \"{AdapterName}\" store=active");
            }
        }
    }

    public async ValueTask<byte[]> ReadPacketAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IntPtr readEvent;
            lock (_sync)
            {
                if (_session == IntPtr.Zero)
                {
                    throw new OperationCanceledException("虚拟网卡已关闭。");
                }

                // Receiving and releasing under the lock keeps Close from ending the session while
                // a packet is held.
                var packet = WintunReceivePacket(_session, out var size);
                if (packet != IntPtr.Zero)
                {
                    var bytes = new byte[size];
                    Marshal.Copy(packet, bytes, 0, (int)size);
                    WintunReleaseReceivePacket(_session, packet);
                    return bytes;
                }

                if (Marshal.GetLastWin32Error() != ErrorNoMoreItems)
                {
                    throw new InvalidOperationException("虚拟网卡读取失败。");
                }

                // The wait happens outside the lock, so writes and Close are not blocked
                // meanwhile.
                readEvent = WintunGetReadWaitEvent(_session);
            }

            // The event belongs to the session; it is only waited on here, never closed.
            using var handle = new ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(readEvent, false) };
            // The 500 ms limit bounds each wait. Every wake-up, a timeout included, leads to
            // another receive attempt and a fresh cancellation and close check.
            await Task.Run(() => WaitHandle.WaitAny([handle, cancellationToken.WaitHandle], 500), CancellationToken.None).ConfigureAwait(false);
        }
    }

    public void WritePacket(ReadOnlySpan<byte> packet)
    {
        lock (_sync)
        {
            if (_session == IntPtr.Zero)
            {
                return;
            }

            var buffer = WintunAllocateSendPacket(_session, (uint)packet.Length);
            if (buffer == IntPtr.Zero)
            {
                logger.LogDebug("虚拟网卡发送缓冲已满，丢弃 {Length} 字节报文。", packet.Length);
                return;
            }

            unsafe
            {
                packet.CopyTo(new Span<byte>((void*)buffer, packet.Length));
            }

            WintunSendPacket(_session, buffer);
        }
    }

    public void Close()
    {
        lock (_sync)
        {
            _routes.Clear();
            // The session ends before the adapter that owns it is closed.
            if (_session != IntPtr.Zero)
            {
                WintunEndSession(_session);
                _session = IntPtr.Zero;
            }

            // Closing the adapter removes it together with its address and routes.
            if (_adapter != IntPtr.Zero)
            {
                WintunCloseAdapter(_adapter);
                _adapter = IntPtr.Zero;
            }
        }
    }

    private void Netsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // Netsh failures are logged and never thrown, so Open and SetRoutes carry on.
        process?.WaitForExit(10000);
        if (process is { ExitCode: not 0 })
        {
            logger.LogWarning("netsh {Arguments} 失败：{Output}", arguments, process.StandardOutput.ReadToEnd().Trim());
        }
    }

    [LibraryImport("wintun.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial IntPtr WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

    [LibraryImport("wintun.dll")]
    private static partial void WintunCloseAdapter(IntPtr adapter);

    [LibraryImport("wintun.dll", SetLastError = true)]
    private static partial IntPtr WintunStartSession(IntPtr adapter, int capacity);

    [LibraryImport("wintun.dll")]
    private static partial void WintunEndSession(IntPtr session);

    [LibraryImport("wintun.dll")]
    private static partial IntPtr WintunGetReadWaitEvent(IntPtr session);

    [LibraryImport("wintun.dll", SetLastError = true)]
    private static partial IntPtr WintunReceivePacket(IntPtr session, out uint packetSize);

    [LibraryImport("wintun.dll")]
    private static partial void WintunReleaseReceivePacket(IntPtr session, IntPtr packet);

    [LibraryImport("wintun.dll", SetLastError = true)]
    private static partial IntPtr WintunAllocateSendPacket(IntPtr session, uint packetSize);

    [LibraryImport("wintun.dll")]
    private static partial void WintunSendPacket(IntPtr session, IntPtr packet);
}
