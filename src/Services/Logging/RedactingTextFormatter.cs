using System.IO;
using System.Text.RegularExpressions;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace DrasaVex.Services.Logging;

/// <summary>
/// 按输出模板渲染日志，并把敏感字段（令牌、密码等，见 <see cref="HttpLoggingDelegatingHandler"/>）的值替换为 ***。
/// </summary>
public sealed partial class RedactingTextFormatter : ITextFormatter
{
    private const string Mask = "***";

    private readonly MessageTemplateTextFormatter _inner;

    private RedactingTextFormatter(string outputTemplate)
    {
        _inner = new MessageTemplateTextFormatter(outputTemplate);
    }

    public static ITextFormatter ForTemplate(string outputTemplate) => new RedactingTextFormatter(outputTemplate);

    /// <summary>
    /// Properties named like a secret are masked before rendering; secrets written into the text itself
    /// (JSON pairs, query parameters) are masked after it.
    /// </summary>
    public void Format(LogEvent logEvent, TextWriter output)
    {
        var properties = logEvent.Properties.Select(p => new LogEventProperty(p.Key, Redact(p.Key, p.Value)));
        var redacted = new LogEvent(logEvent.Timestamp, logEvent.Level, logEvent.Exception, logEvent.MessageTemplate, properties);

        using var writer = new StringWriter();
        _inner.Format(redacted, writer);
        var text = JsonPairPattern().Replace(writer.ToString(), match => IsSensitive(match.Groups["key"].Value)
            ? $"{match.Groups["head"].Value}\"{Mask}\""
            : match.Value);
        text = QueryPairPattern().Replace(text, match => IsSensitive(match.Groups["key"].Value)
            ? $"{match.Groups["key"].Value}={Mask}"
            : match.Value);
        output.Write(text);
    }

    private static bool IsSensitive(string name) => HttpLoggingDelegatingHandler.SensitiveKeys.Contains(name);

    private static LogEventPropertyValue Redact(string name, LogEventPropertyValue value) => value switch
    {
        ScalarValue { Value: not null } when IsSensitive(name) => new ScalarValue(Mask),
        StructureValue structure => new StructureValue(
            structure.Properties.Select(p => new LogEventProperty(p.Name, Redact(p.Name, p.Value))), structure.TypeTag),
        DictionaryValue dictionary => new DictionaryValue(dictionary.Elements.Select(e =>
            new KeyValuePair<ScalarValue, LogEventPropertyValue>(e.Key, Redact(e.Key.Value?.ToString() ?? string.Empty, e.Value)))),
        SequenceValue sequence => new SequenceValue(sequence.Elements.Select(e => Redact(name, e))),
        _ => value
    };

    [GeneratedRegex("(?<head>\"(?<key>[A-Za-z_]+)\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"")]
    private static partial Regex JsonPairPattern();

    [GeneratedRegex("(?<![A-Za-z_])(?<key>[A-Za-z_]+)=(?<value>[^&\\s\"]+)")]
    private static partial Regex QueryPairPattern();
}
