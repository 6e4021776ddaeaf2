using DrasaVex.Services.Logging;
using Serilog;
using Serilog.Events;

namespace DrasaVex.Tests;

public class LoggingTests
{
    [Fact]
    public void StoreKeepsTheNewestLinesUpToItsCapacityAndRaisesItsEvents()
    {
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

        var text = File.ReadAllText(Directory.GetFiles(folder).Single());
        Directory.Delete(folder, true);

        Assert.Contains("\"email\":\"alice\"", text);
        Assert.Contains("uniq_id=***", text);
        Assert.DoesNotContain("hash-of-secret", text);
        Assert.DoesNotContain("device-7", text);
        Assert.DoesNotContain("tok-abc123", text);
        Assert.Equal(2, store.Count);
        Assert.Contains("ip=198.18.0.2", store.GetSnapshot()[0]);
        Assert.DoesNotContain("tok-abc123", store.GetSnapshot()[1]);
    }
}
