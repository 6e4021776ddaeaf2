namespace DrasaVex.Services.Logging;

public interface IInMemoryLogStore
{
    /// <summary>
    /// Upper bound on the number of buffered lines. Count never exceeds it.
    /// </summary>
    int Capacity { get; }

    /// <summary>
    /// 当前已缓冲的行数（至多为 <see cref="Capacity"/>）。
    /// </summary>
    int Count { get; }

    /// <summary>
    /// 按时间顺序返回当前缓存中的日志行（最旧的在前）。
    /// </summary>
    IReadOnlyList<string> GetSnapshot();

    /// <summary>
    /// 清空内存中的缓冲日志，并触发 <see cref="Cleared"/>。
    /// </summary>
    void Clear();

    /// <summary>
    /// Raised for each new line, independent of snapshots taken earlier.
    /// </summary>
    event Action<string>? LineAppended;

    event Action? Cleared;
}
