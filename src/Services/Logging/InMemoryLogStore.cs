namespace DrasaVex.Services.Logging;

/// <summary>
/// 内存中的日志行缓冲：容量满时丢弃最旧的行。可在任意线程写入。
/// </summary>
public sealed class InMemoryLogStore : IInMemoryLogStore
{
    private readonly object _sync = new();
    private readonly Queue<string> _lines;

    public InMemoryLogStore(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Capacity = capacity;
        _lines = new Queue<string>(Math.Min(capacity, 1024));
    }

    public int Capacity { get; }

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _lines.Count;
            }
        }
    }

    public event Action<string>? LineAppended;

    public event Action? Cleared;

    /// <summary>
    /// Adds one line, dropping the oldest when full, then raises <see cref="LineAppended"/> on the
    /// calling thread.
    /// </summary>
    public void Append(string line)
    {
        lock (_sync)
        {
            if (_lines.Count == Capacity)
            {
                _lines.Dequeue();
            }

            _lines.Enqueue(line);
        }

        LineAppended?.Invoke(line);
    }

    public IReadOnlyList<string> GetSnapshot()
    {
        lock (_sync)
        {
            return _lines.ToArray();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _lines.Clear();
        }

        Cleared?.Invoke();
    }
}
