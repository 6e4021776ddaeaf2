/*
 * Tests the logging pieces: the in-memory store as a bounded list of lines with events, a Serilog
 * logger that writes through a redacting file formatter and the in-memory sink, and the HTTP
 * logging handler masking secret form fields. The second test reads the file back after the logger
 * is disposed to see which values were masked.
 */
using System.Net;
using System.Net.Http;
using DrasaVex.Services;
using DrasaVex.Services.Logging;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace DrasaVex.Tests;

public class LoggingTests
{
    [Fact]
    public void StoreKeepsTheNewestLinesUpToItsCapacityAndRaisesItsEvents()
    {
        // With capacity 3, the fourth append drops the oldest line, yet LineAppended still fires
        // for all four.
        var store = new InMemoryLogStore(3);
        var appended = new List<string>();
        var cleared = 0;
        store.LineAppended += appended.Add;
        store.Cleared += () => cleared++;

        foreach (var line in new[] { "1", "2", "3", "4" })
        {
            store.Append(line);
        }

        Assert.Equal(["2", "3", "4"], store.GetSnapshot());
        Assert.Equal(3, store.Count);
        Assert.Equal(["1", "2", "3", "4"], appended);
        // Clear empties the snapshot and raises Cleared exactly once.
        store.Clear();
        Assert.Empty(store.GetSnapshot());
        Assert.Equal(1, cleared);
    }

    [Fact]
    public void LoggerBuiltAsTheAppBuildsItFeedsTheStoreAndMasksSecretsInTheFile()
    {
        var folder = Directory.CreateTempSubdirectory("drasavex-logs-").FullName;
        var store = new InMemoryLogStore(100);
        const string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}{NewLine}{Message:lj}{NewLine}{Exception}";
        // The using block disposes the logger, which flushes and closes the file before it is
        // read.
        using (var logger = new LoggerConfiguration()
                   .MinimumLevel.Verbose()
                   .WriteTo.File(RedactingTextFormatter.ForTemplate(template), Path.Combine(folder, "log-.txt"), LogEventLevel.Verbose,
                       fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
                   .WriteTo.Sink(new InMemoryLogSink(store), LogEventLevel.Verbose)
                   .CreateLogger())
        {
            logger.Information("HTTP → {Method} {Path} {Body}", "POST", "/api/v1/tunnel/smartwan/network/renew?ip=198.18.0.2&uniq_id=device-7",
                "{\"email\":\"alice\",\"password\":\"hash-of-secret\"}");
            logger.Information("令牌 {Token} 已刷新", "tok-abc123");
        }

        // Daily rolling adds the date to the 'log-' name, so the file is found by listing the
        // folder; Single requires that exactly one file was written.
        var text = File.ReadAllText(Directory.GetFiles(folder).Single());
        Directory.Delete(folder, true);

        // Only secret values are masked: a plain body field survives, while the password value,
        // the uniq_id query value and the token argument are gone.
        Assert.Contains("\"email\":\"alice\"", text);
        Assert.Contains("uniq_id=***", text);
        Assert.DoesNotContain("hash-of-secret", text);
        Assert.DoesNotContain("device-7", text);
        Assert.DoesNotContain("tok-abc123", text);
        // The store holds both lines. The ip query value stays in the first line, and the token
        // argument is absent from the stored second line too.
        Assert.Equal(2, store.Count);
        Assert.Contains("ip=198.18.0.2", store.GetSnapshot()[0]);
        Assert.DoesNotContain("tok-abc123", store.GetSnapshot()[1]);
    }

    [Fact]
    public async Task HttpLogMasksSecretFieldsOfAFormBody()
    {
        var logger = new RecordingLogger();
        // HttpMessageInvoker drives the handler chain directly. OkHandler ends it with a 200, so
        // no request leaves the process.
        using var client = new HttpMessageInvoker(new HttpLoggingDelegatingHandler(logger) { InnerHandler = new OkHandler() });
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/oauth/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code_verifier"] = "verifier-123", ["password"] = "hunter2"
            })
        };

        await client.SendAsync(request, CancellationToken.None);

        // The encoded form is logged in field order, with the code_verifier and password values
        // replaced by *** and grant_type kept.
        Assert.Contains("grant_type=authorization_code&code_verifier=***&password=***", logger.Lines[0]);
        Assert.DoesNotContain("verifier-123", logger.Lines[0]);
    }

    /// <summary>
    /// Collects each formatted message with every level enabled, so the test reads exactly what the
    /// handler logged.
    /// </summary>
    private sealed class RecordingLogger : ILogger<HttpLoggingDelegatingHandler>
    {
        public List<string> Lines { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Lines.Add(formatter(state, exception));
    }

    private sealed class OkHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
    }
}
