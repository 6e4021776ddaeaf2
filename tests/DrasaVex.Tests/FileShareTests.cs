/*
 * Runs the file-share HTTP server on its fixed port over a temporary folder and checks it with an
 * HttpClient, following links the way a browser would. The test covers the HTML listing with
 * encoded names and sizes, file downloads, links to folders with special characters, refusal of
 * paths that climb out of the root, refusal once the setting is switched off, and the port closing
 * on Stop. The settings live on the global SettingsHelper.Current, so Dispose resets them and
 * deletes the folder and the file placed beside it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DrasaVex.Helpers;
using DrasaVex.Services.FileShare;
using Microsoft.Extensions.Logging.Abstractions;

namespace DrasaVex.Tests;

[Collection("backend")]
public class FileShareTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("drasavex-share-").FullName;
    private readonly FileShareService _service = new(NullLogger<FileShareService>.Instance);
    /// <summary>
    /// The client targets loopback on the interface's constant port, the one the service listens
    /// on.
    /// </summary>
    private readonly HttpClient _browser = new() { BaseAddress = new Uri($"http://127.0.0.1:{IFileShareService.Port}/") };

    [Fact]
    public async Task SharedFolderIsListedAndServedUntilStopped()
    {
        // The '<' and '>' in the name must be HTML-encoded in the listing. The 11 bytes of content
        // produce the '11 B' size cell.
        File.WriteAllText(Path.Combine(_root, "报告 <1>.txt"), "hello share");
        Directory.CreateDirectory(Path.Combine(_root, "photos"));
        Directory.CreateDirectory(Path.Combine(_root, "C# 笔记"));
        File.WriteAllText(Path.Combine(_root, "C# 笔记", "a.txt"), "inside");
        // This file sits one level above the root and is the target of the traversal request
        // below.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_root)!, "outside-secret.txt"), "secret");
        SettingsHelper.Current.FileShareDirectory = _root;

        _service.SetEnabled(true);
        Assert.True(_service.IsRunning, _service.ErrorMessage);

        var listing = await _browser.GetStringAsync("/");
        Assert.Contains("报告 &lt;1&gt;.txt", listing);
        Assert.Contains("<td class=\"size\">11 B</td>", listing);
        Assert.Contains("photos/", listing);
        // The row placeholder of the page template must be replaced.
        Assert.DoesNotContain("__ROWS__", listing);
        Assert.Equal("hello share", await _browser.GetStringAsync("/" + Uri.EscapeDataString("报告 <1>.txt")));

        // Followed as a browser would: every segment of a listed link is escaped, '#' included.
        var folderLink = Regex.Match(listing, "href=\"(/C[^\"]*)\"").Groups[1].Value;
        // The folder page's own link to a.txt is followed too, so the escaping of the nested link
        // is checked as well.
        var fileLink = Regex.Match(await _browser.GetStringAsync(folderLink), "href=\"([^\"]*a\\.txt)\"").Groups[1].Value;
        Assert.Equal("inside", await _browser.GetStringAsync(fileLink));

        // Each %2f decodes to '/', so the path climbs from photos past the root to the file beside
        // it and must get 403 with the out-of-share message.
        var climb = await _browser.GetAsync("/photos/..%2f..%2foutside-secret.txt");
        Assert.Equal(HttpStatusCode.Forbidden, climb.StatusCode);
        Assert.Contains("请求的路径不在共享目录内", await climb.Content.ReadAsStringAsync());

        // Switched off elsewhere while the listener still runs: requests are refused.
        SettingsHelper.Current.FileShareEnabled = false;
        var refused = await _browser.GetAsync("/");
        Assert.Contains("对方未开启文件共享", await refused.Content.ReadAsStringAsync());

        // After Stop, a TCP connection to the port must be refused.
        _service.Stop();
        Assert.False(_service.IsRunning);
        using var probe = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, IFileShareService.Port));
    }

    public void Dispose()
    {
        _service.Dispose();
        _browser.Dispose();
        SettingsHelper.Current.FileShareEnabled = false;
        SettingsHelper.Current.FileShareDirectory = null;
        Directory.Delete(_root, true);
        File.Delete(Path.Combine(Path.GetDirectoryName(_root)!, "outside-secret.txt"));
    }
}
