/*
 * Serves one local folder over HTTP on port 30000 as HTML directory listings and raw file
 * downloads. StartListener opens an HttpListener and hands it to a background accept loop. That
 * loop runs each request on its own task through ServeAsync, which maps the URL to a path under
 * the shared root with TryResolve and then writes a listing, a file or an error page. The enabled
 * flag and the folder live in SettingsHelper.Current and are read again on each use. The listener
 * and its cancellation source are swapped under one lock, while IsRunning and ErrorMessage are set
 * after that lock and announced through StateChanged.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net;
using System.Text;
using System.IO;
using DrasaVex.Helpers;

namespace DrasaVex.Services.FileShare;

/// <summary>
/// 将用户固定的目录通过 HTTP 暴露在 30000 端口上，供对端访问。
/// 只提供用户明确选择的目录与其子目录（directory-bound）——访问者只能看到并浏览这个目录里的内容。
/// </summary>
public sealed class FileShareService(ILogger<FileShareService> logger) : IFileShareService, IDisposable
{
    /// <summary>
    /// Last segment of the default share folder under local application data.
    /// </summary>
    private const string ShareFolderName = "fileshare";
    /// <summary>
    /// Guards _listener and _cts, so start and stop cannot interleave their swaps.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set only after a listener has started and cleared by Stop; StartListener uses it to skip a
    /// second start.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Cancelled by Stop to end the accept loop that holds its token.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsEnabled => SettingsHelper.Current.FileShareEnabled;

    /// <summary>
    /// 始终返回固定目录：如果用户没有选择过自定义目录，则返回默认目录。
    /// </summary>
    public string Directory
    {
        get
        {
            // Read again on every access, so a change made through SetDirectory is seen by the
            // next request.
            var configured = SettingsHelper.Current.FileShareDirectory;
            return string.IsNullOrWhiteSpace(configured) ? DefaultDirectory : configured;
        }
    }

    public bool IsRunning { get; private set; }

    public string? ErrorMessage { get; private set; }

    public event Action? StateChanged;

    private static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "drasavex", ShareFolderName);

    public void Start()
    {
        // Starts only when sharing is on and a current token exists; otherwise nothing happens and
        // no event fires.
        if (IsEnabled && SettingsHelper.Current.CurrentToken is not null)
            StartListener();
    }

    public void SetEnabled(bool enabled)
    {
        // The setting is written and logged only on a real change, but the start or stop below
        // runs either way, so SetEnabled(true) also retries a listener that failed to start
        // earlier.
        if (SettingsHelper.Current.FileShareEnabled != enabled)
        {
            SettingsHelper.Current.FileShareEnabled = enabled;
            logger.LogInformation("文件共享已{Action}", enabled ? "开启" : "关闭");
        }

        if (enabled)
            StartListener();
        else
            Stop();
    }

    public void SetDirectory(string directory)
    {
        // Rejects null, empty and whitespace before anything is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        SettingsHelper.Current.FileShareDirectory = directory;
        logger.LogInformation("文件共享目录已更改");
        // The listener is not restarted: the new folder is resolved per request, but it is created
        // only on the next StartListener.
        NotifyStateChanged();
    }

    public void Stop()
    {
        lock (_sync)
        {
            // Cancellation comes before the listener is closed, so the accept loop's exception
            // filter sees it and exits instead of logging a failure.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            if (_listener is not null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        // State changes happen outside the lock; if the service was not running, for example after
        // a failed start, ErrorMessage is kept and no event fires.
        if (!IsRunning) return;
        IsRunning = false;
        ErrorMessage = null;
        logger.LogInformation("文件共享已停止");
        NotifyStateChanged();
    }

    private void StartListener()
    {
        lock (_sync)
        {
            if (_listener is not null) return; // Already listening.
            try
            {
                // The root is created first, so the listing of "/" has a folder to read.
                EnsureShareDirectory();

                var listener = new HttpListener();
                // The "+" host matches any host name on this port; if starting fails, for example
                // because the port is in use, the catch below records the error.
                listener.Prefixes.Add($"http://+:{IFileShareService.Port}/");
                listener.Start();

                // Stored only after Start succeeds, so a failure leaves _listener null and a later
                // call can retry.
                _listener = listener;
                _cts = new CancellationTokenSource();
                var cancellationToken = _cts.Token;
                // The loop receives the listener and token as arguments, so a later Stop and Start
                // pair does not change the objects this loop uses.
                _ = Task.Run(() => AcceptLoopAsync(listener, cancellationToken), CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "文件共享监听启动失败");
                IsRunning = false;
                ErrorMessage = $"无法在 {IFileShareService.Port} 端口上监听：{ex.Message}";
                NotifyStateChanged();
                return;
            }
        }

        // Reached only on success, because the failure path returns inside the lock.
        IsRunning = true;
        ErrorMessage = null;
        logger.LogInformation("文件共享已启动，监听端口 {Port}", IFileShareService.Port);
        NotifyStateChanged();
    }

    private void EnsureShareDirectory()
    {
        var directory = Directory;
        if (!System.IO.Directory.Exists(directory))
            System.IO.Directory.CreateDirectory(directory);
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener in Stop makes this await throw, and the filter below then
                // ends the loop.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested || !listener.IsListening)
            {
                // Stopped.
                break;
            }
            catch (Exception ex)
            {
                // Any other accept error is logged, and the loop waits for the next request.
                logger.LogWarning(ex, "文件共享接收请求失败");
                continue;
            }

            // Each request runs on its own task, so a slow download does not hold up accepting
            // others.
            _ = Task.Run(() => HandleRequestAsync(context), CancellationToken.None);
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        try
        {
            await ServeAsync(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Serving errors are logged at debug level and never reach the accept loop.
            logger.LogDebug(ex, "文件共享响应失败");
        }
        finally
        {
            // The response is closed whatever happened, and any error from closing it is ignored.
            try { context.Response.Close(); } catch { }
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        // Checked on every request, so a request that arrives while the setting is off gets a 403.
        if (!IsEnabled)
        {
            await WriteErrorAsync(context, "访问被拒绝", "对方未开启文件共享", HttpStatusCode.Forbidden).ConfigureAwait(false);
            return;
        }

        // The root is made absolute, just as TryResolve makes the combined path absolute, so the
        // prefix check compares like with like.
        var rootFullPath = Path.GetFullPath(Directory);
        var webPath = context.Request.Url?.AbsolutePath ?? "/";
        // Percent escapes are decoded before mapping to disk, for example "/a%20b" becomes "/a b".
        webPath = Uri.UnescapeDataString(webPath);

        if (!TryResolve(rootFullPath, webPath, out var fullPath))
        {
            await WriteErrorAsync(context, "访问被拒绝", "请求的路径不在共享目录内", HttpStatusCode.Forbidden).ConfigureAwait(false);
            return;
        }

        // Folders are tested first; a path that is neither a folder nor a file falls through to
        // 404.
        if (System.IO.Directory.Exists(fullPath))
        {
            await WriteListingAsync(context, fullPath, webPath).ConfigureAwait(false);
            return;
        }

        if (File.Exists(fullPath))
        {
            await WriteFileAsync(context, fullPath).ConfigureAwait(false);
            return;
        }

        await WriteErrorAsync(context, "找不到文件", "共享目录 " + fullPath + " 不存在", HttpStatusCode.NotFound).ConfigureAwait(false);
    }

    /// <summary>
    /// 把请求路径映射到目录内的真实路径。确保解析后的路径仍然在共享目录之下，
    /// 防止 <c>..</c> 跳出。
    /// </summary>
    private static bool TryResolve(string root, string webPath, out string fullPath)
    {
        fullPath = string.Empty;
        // On Windows, "/docs/a.txt" becomes "docs\a.txt", and "/" becomes empty, which resolves to
        // the root itself.
        var relative = webPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments: root "C:\share" combined with "..\x" gives "C:\x".
        var combined = Path.GetFullPath(Path.Combine(root, relative));

        // The root itself passes, and anything else must start with the root plus a separator, so
        // both "C:\shared\a" and "C:\x" are refused for root "C:\share"; the comparison ignores
        // case.
        if (!combined.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !combined.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;

        fullPath = combined;
        return true;
    }

    private async Task WriteListingAsync(HttpListenerContext context, string fullPath, string webPath)
    {
        // Links carry every segment escaped, so a folder such as "C# 笔记" is not cut at the '#'.
        var linkPath = string.Join('/', webPath.Split('/').Select(Uri.EscapeDataString));
        List<FileShareEntry> entries;
        try
        {
            // ReadEntries receives the escaped link path, so entry URLs are built from escaped
            // segments.
            entries = ReadEntries(fullPath, linkPath);
        }
        catch (Exception ex)
        {
            // A folder that cannot be read produces a 500 page carrying the exception message.
            await WriteErrorAsync(context, "目录读取失败", "获取文件列表失败: " + ex.Message).ConfigureAwait(false);
            return;
        }

        // Only the root "/" gets no parent link.
        var canGoUp = webPath != "/";
        var parentPath = string.Empty;
        if (canGoUp)
        {
            // For "/a/b%20c/", trimming gives "/a/b%20c", the last slash is at index 2 and the
            // parent is "/a"; for "/a" the slash is at index 0, so the parent is "/".
            var trimmed = linkPath.TrimEnd('/');
            var slashIndex = trimmed.LastIndexOf('/');
            parentPath = slashIndex <= 0 ? "/" : trimmed[..slashIndex];
        }

        var host = context.Request.Url?.Host ?? string.Empty;
        // The page shows the decoded path, while its links use linkPath.
        var html = FileSharePageRenderer.RenderListing(webPath, host, entries, canGoUp, parentPath, DateTimeOffset.Now);
        await WriteHtmlAsync(context, html, HttpStatusCode.OK).ConfigureAwait(false);
    }

    private static List<FileShareEntry> ReadEntries(string fullPath, string webPath)
    {
        // For "/" the base is empty, so entries get "/name"; for "/a/" it is "/a", giving
        // "/a/name".
        var basePath = webPath == "/" ? string.Empty : webPath.TrimEnd('/');

        var entries = new List<FileShareEntry>();
        var info = new DirectoryInfo(fullPath);
        // Sorting by ordinal name mixes folders with files and puts uppercase before lowercase.
        foreach (var entry in info.EnumerateFileSystemInfos().OrderBy(info => info.Name, StringComparer.Ordinal))
        {
            var isDirectory = entry.Attributes.HasFlag(FileAttributes.Directory);
            // Entries that are not folders are cast to FileInfo to read their byte length; folders
            // get no size text.
            var sizeText = isDirectory ? string.Empty : FormatFileSize(((FileInfo)entry).Length);
            entries.Add(new FileShareEntry(entry.Name, isDirectory, basePath + "/" + Uri.EscapeDataString(entry.Name), sizeText, FormatModified(entry)));
        }

        return entries;
    }

    /// <summary>
    /// LastWriteTime is local time, so the text shows the machine's clock to the minute, formatted
    /// in invariant culture.
    /// </summary>
    private static string FormatModified(FileSystemInfo info)
        => new DateTimeOffset(info.LastWriteTime).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static async Task WriteFileAsync(HttpListenerContext context, string fullPath)
    {
        // The sharing flags let other processes keep writing to or deleting the file while it is
        // being sent; the stream uses an 81920-byte buffer and async I/O.
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 81920, true);
        context.Response.StatusCode = (int)HttpStatusCode.OK;
        context.Response.ContentType = ResolveContentType(fullPath);
        // The length is taken when the file is opened, and the content type comes from the
        // extension.
        context.Response.ContentLength64 = stream.Length;
        await stream.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
    }

    /// <summary>
    /// Without an explicit status, the page is sent with 500.
    /// </summary>
    private static Task WriteErrorAsync(HttpListenerContext context, string title, string message,
        HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        => WriteHtmlAsync(context, FileSharePageRenderer.RenderError(title, message), statusCode);

    private static async Task WriteHtmlAsync(HttpListenerContext context, string html, HttpStatusCode statusCode)
    {
        // The body is encoded once, so its exact byte count can be set as Content-Length before
        // writing.
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.StatusCode = (int)statusCode;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }

    /// <summary>
    /// The extension is lowercased, so matching ignores case; unknown or missing extensions are
    /// sent as application/octet-stream.
    /// </summary>
    private static string ResolveContentType(string fullPath)
     => Path.GetExtension(fullPath).ToLowerInvariant() switch
     {
         ".txt" or ".log" or ".md" => "text/plain; charset=utf-8",
         ".htm" or ".html" => "text/html; charset=utf-8",
         ".css" => "text/css; charset=utf-8",
         ".js" => "text/javascript; charset=utf-8",
         ".json" => "application/json; charset=utf-8",
         ".xml" => "application/xml; charset=utf-8",
         ".csv" => "text/csv; charset=utf-8",
         ".png" => "image/png",
         ".jpg" or ".jpeg" => "image/jpeg",
         ".gif" => "image/gif",
         ".webp" => "image/webp",
         ".svg" => "image/svg+xml",
         ".ico" => "image/x-icon",
         ".pdf" => "application/pdf",
         ".zip" => "application/zip",
         ".mp4" => "video/mp4",
         ".mp3" => "audio/mpeg",
         _ => "application/octet-stream"
     };

    private static string FormatFileSize(long size)
    {
        const long kb = 1024;
        const long mb = 1024 * 1024;
        const long gb = 1024 * 1024 * 1024;

        // Picks the largest unit the size reaches and shows one decimal: 1536 gives "1.5 KB", 1023
        // gives "1023 B", and 1048576 gives "1.0 MB".
        return size switch
        {
            >= gb => string.Format(CultureInfo.InvariantCulture, "{0:F1} GB", size / (double)gb),
            >= mb => string.Format(CultureInfo.InvariantCulture, "{0:F1} MB", size / (double)mb),
            >= kb => string.Format(CultureInfo.InvariantCulture, "{0:F1} KB", size / (double)kb),
            _ => string.Format(CultureInfo.InvariantCulture, "{0} B", size)
        };
    }

    /// <summary>
    /// Handlers run synchronously on whichever thread changed the state.
    /// </summary>
    private void NotifyStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Disposing only stops the listener and leaves the settings unchanged.
    /// </summary>
    public void Dispose() => Stop();
}

/// <summary>
/// Url is already percent-escaped and rooted at "/"; SizeText is empty for folders.
/// </summary>
internal readonly record struct FileShareEntry(string Name, bool IsDirectory, string Url, string SizeText, string ModifiedText);

/// <summary>
/// 把用户选定的一个目录暴露在 HTTP 30000 端口，供对端访问。只提供最终用户在 UI 里选的目录，
/// 对端永远看不到系统里其它位置。
/// </summary>
public interface IFileShareService
{
    bool IsEnabled { get; }

    string Directory { get; }

    bool IsRunning { get; }

    string? ErrorMessage { get; }

    event Action? StateChanged;

    /// <summary>
    /// 根据当前开关启动或保持监听。
    /// </summary>
    void Start();

    void SetEnabled(bool enabled);

    void SetDirectory(string directory);

    void Stop();

    /// <summary>
    /// A static interface member, read as IFileShareService.Port without an instance.
    /// </summary>
    static int Port => 30000;
}
