using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace DrasaVex.Services.Logging;

/// <summary>
/// 把每条日志渲染成文本写入 <see cref="InMemoryLogStore"/>，供日志页显示。敏感字段同样脱敏。
/// </summary>
public sealed class InMemoryLogSink(InMemoryLogStore store) : ILogEventSink
{
    private const string OutputTemplate = "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    private readonly ITextFormatter _formatter = RedactingTextFormatter.ForTemplate(OutputTemplate);

    /// <summary>
    /// The logs page counts one entry per text line, so a multi-line event (an exception with its stack)
    /// is stored as several lines.
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        _formatter.Format(logEvent, writer);
        foreach (var line in writer.ToString().Split('\n'))
        {
            var text = line.TrimEnd('\r');
            if (text.Length > 0)
            {
                store.Append(text);
            }
        }
    }
}
