using System.Globalization;
using System.Net;
using System.Text;

namespace DrasaVex.Services.FileShare;

/// <summary>
/// Fills the file-share page templates. Every name, path and message is HTML-encoded.
/// </summary>
internal static class FileSharePageRenderer
{
    public static string RenderListing(string webPath, string host, List<FileShareEntry> entries, bool canGoUp, string parentPath, DateTimeOffset now)
    {
        var nav = canGoUp
            ? $"<a class=\"back-link\" href=\"{Encode(parentPath)}\">返回上级目录</a>"
            : string.Empty;

        var rows = new StringBuilder();
        if (entries.Count == 0)
        {
            rows.AppendLine("<tr><td colspan=\"3\" class=\"empty-message\">此目录为空</td></tr>");
        }

        // Folders first, each group in the order given.
        foreach (var entry in entries.OrderBy(entry => entry.IsDirectory ? 0 : 1))
        {
            var name = entry.IsDirectory ? entry.Name + "/" : entry.Name;
            rows.Append("<tr><td>")
                .Append($"<span class=\"file-icon\">{(entry.IsDirectory ? "📁" : "📄")}</span>")
                .Append($"<a href=\"{Encode(entry.Url)}\"{(entry.IsDirectory ? " class=\"dir\"" : string.Empty)}>{Encode(name)}</a>")
                .Append($"</td><td class=\"size\">{Encode(entry.SizeText)}</td><td class=\"mtime\">{Encode(entry.ModifiedText)}</td></tr>")
                .AppendLine();
        }

        return FileSharePageTemplate.Listing
            .Replace("__PATH__", Encode(webPath))
            .Replace("__HOST__", Encode(host))
            .Replace("__NAV__", nav)
            .Replace("__ROWS__", rows.ToString())
            .Replace("__TIME__", Encode(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
    }

    public static string RenderError(string title, string message) =>
        FileSharePageTemplate.Error
            .Replace("__TITLE__", Encode(title))
            .Replace("__MESSAGE__", Encode(message));

    private static string Encode(string text) => WebUtility.HtmlEncode(text);
}
