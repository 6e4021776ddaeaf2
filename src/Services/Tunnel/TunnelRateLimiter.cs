namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 令牌桶限速：每秒补充 rate 字节，桶容量为一秒的量；rate 为 0 表示不限速。
/// </summary>
internal sealed class TunnelRateLimiter
{
    private readonly object _sync = new();
    private long _bytesPerSecond;
    private double _allowance;
    private long _lastRefill = Environment.TickCount64;

    public void SetRate(long bytesPerSecond)
    {
        lock (_sync)
        {
            _bytesPerSecond = Math.Max(0, bytesPerSecond);
            _allowance = _bytesPerSecond;
        }
    }

    /// <summary>
    /// Takes the bytes and says how long the sender should wait to stay within the rate.
    /// </summary>
    public TimeSpan Take(int bytes)
    {
        lock (_sync)
        {
            if (!Refill())
            {
                return TimeSpan.Zero;
            }

            _allowance -= bytes;
            return _allowance >= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(-_allowance / _bytesPerSecond);
        }
    }

    /// <summary>
    /// Takes the bytes only when they fit now; a receiver that cannot wait drops the packet instead.
    /// </summary>
    public bool TryTake(int bytes)
    {
        lock (_sync)
        {
            if (!Refill())
            {
                return true;
            }

            if (_allowance < bytes)
            {
                return false;
            }

            _allowance -= bytes;
            return true;
        }
    }

    /// <returns>False when no limit is set.</returns>
    private bool Refill()
    {
        var now = Environment.TickCount64;
        if (_bytesPerSecond > 0)
        {
            _allowance = Math.Min(_bytesPerSecond, _allowance + (now - _lastRefill) / 1000.0 * _bytesPerSecond);
        }

        _lastRefill = now;
        return _bytesPerSecond > 0;
    }
}
