/*
 * Two HTML page templates held as raw string literals: a directory listing page and an error page.
 * Variable parts are marked with double-underscore tokens such as __PATH__ and __TITLE__, and
 * neither literal is interpolated, so the CSS braces are plain text. Several tokens occur more
 * than once, so replacing only the first occurrence would leave the others visible in the page.
 */
namespace DrasaVex.Services.FileShare;

/// <summary>
/// Holds only constants, so both templates are fixed at compile time and visible only inside this
/// assembly.
/// </summary>
internal static class FileSharePageTemplate
{
    /// <summary>
    /// __PATH__ appears in the title, heading and breadcrumb, where it follows __HOST__ after //
    /// with no separator, so any slash between them must come from the values. __NAV__ fills a flex
    /// row spread to both ends, __ROWS__ must be table rows for three columns (name, right-aligned
    /// size, modified date), and __TIME__ ends the footer. The classes dir, size, mtime, file-icon,
    /// empty-message and back-link exist only in the stylesheet, so inserted markup must use them
    /// to be styled; back-link already prepends an arrow.
    /// </summary>
    internal const string Listing = """
            <!DOCTYPE html>
            <html>
            <head>
                <title>Index of __PATH__</title>
                <meta name="viewport" content="width=device-width, initial-scale=1.0">
                <style>
                    :root {
                        --primary-color: #4285f4;
                        --hover-color: #3367d6;
                        --text-color: #333;
                        --light-text: #666;
                        --border-color: #e0e0e0;
                        --bg-color: #f9f9f9;
                        --dir-color: #0d904f;
                    }
                    
                    body {
                        font-family: 'Segoe UI', Roboto, Oxygen, Ubuntu, Cantarell, sans-serif;
                        line-height: 1.6;
                        color: var(--text-color);
                        max-width: 1000px;
                        margin: 0 auto;
                        padding: 20px;
                        background-color: var(--bg-color);
                    }
                    
                    header {
                        margin-bottom: 20px;
                        padding-bottom: 10px;
                        border-bottom: 1px solid var(--border-color);
                    }
                    
                    h1 {
                        color: var(--primary-color);
                        font-size: 1.8rem;
                        margin: 0;
                    }
                    
                    .breadcrumb {
                        color: var(--light-text);
                        font-size: 0.9rem;
                        margin: 5px 0 15px;
                    }
                    
                    .file-list {
                        background: white;
                        border-radius: 8px;
                        box-shadow: 0 2px 4px rgba(0,0,0,0.05);
                        overflow: hidden;
                    }
                    
                    .file-list table {
                        width: 100%;
                        border-collapse: collapse;
                    }
                    
                    .file-list th {
                        text-align: left;
                        padding: 12px 15px;
                        background-color: var(--primary-color);
                        color: white;
                        font-weight: 500;
                    }
                    
                    .file-list td {
                        padding: 10px 15px;
                        border-bottom: 1px solid var(--border-color);
                    }
                    
                    .file-list tr:last-child td {
                        border-bottom: none;
                    }
                    
                    .file-list tr:hover {
                        background-color: #f5f5f5;
                    }
                    
                    .file-list a {
                        color: var(--primary-color);
                        text-decoration: none;
                        display: flex;
                        align-items: center;
                    }
                    
                    .file-list a:hover {
                        color: var(--hover-color);
                    }
                    
                    .file-icon {
                        margin-right: 8px;
                        width: 20px;
                        text-align: center;
                    }
                    
                    .dir {
                        color: var(--dir-color);
                        font-weight: 500;
                    }
                    
                    .size {
                        color: var(--light-text);
                        font-family: monospace;
                        text-align: right;
                    }
                    
                    .mtime {
                        color: var(--light-text);
                        font-size: 0.9rem;
                    }
                    
                    .empty-message {
                        padding: 20px;
                        text-align: center;
                        color: var(--light-text);
                    }
                    
                    footer {
                        margin-top: 20px;
                        padding-top: 10px;
                        border-top: 1px solid var(--border-color);
                        color: var(--light-text);
                        font-size: 0.8rem;
                        text-align: center;
                    }

            		.nav-actions {
                        display: flex;
                        justify-content: space-between;
                        align-items: center;
                        margin-bottom: 15px;
                    }
                    
                    .back-link {
                        display: inline-flex;
                        align-items: center;
                        padding: 8px 12px;
                        background-color: #f0f0f0;
                        border-radius: 4px;
                        color: var(--primary-color);
                        text-decoration: none;
                        transition: background-color 0.2s;
                    }
                    
                    .back-link:hover {
                        background-color: #e0e0e0;
                    }
                    
                    .back-link::before {
                        content: "←";
                        margin-right: 5px;
                    }
                </style>
            </head>
            <body>
                <header>
                    <h1>Index of __PATH__</h1>
                    <div class="breadcrumb">//__HOST____PATH__</div>
                </header>

                <div class="nav-actions">
                    __NAV__
                </div>
                
                <div class="file-list">
                    <table>
                        <thead>
                            <tr>
                                <th>名称</th>
                                <th style="text-align: right">大小</th>
                                <th>修改日期</th>
                            </tr>
                        </thead>
                        <tbody>
            __ROWS__
                        </tbody>
                    </table>
                </div>
                
                <footer>
                    Served by <a href="https://www.vendor-portal.example" target="_blank">TorbeLia</a> • __TIME__
                </footer>
            </body>
            </html>
            """;

    /// <summary>
    /// __TITLE__ fills both the title element and the red heading, and __MESSAGE__ fills a single
    /// paragraph inside a centred box at most 600 pixels wide. As with the listing page, whitespace
    /// matching the closing delimiter's indentation is removed from every line.
    /// </summary>
    internal const string Error = """
            <!DOCTYPE html>
            <html>
            <head>
                <title>Error - __TITLE__</title>
                <style>
                    body { font-family: Arial, sans-serif; margin: 20px; }
                    .error-container { 
                        border: 1px solid #ffcccc; 
                        background: #fff0f0; 
                        padding: 20px; 
                        border-radius: 5px;
                        max-width: 600px;
                        margin: 0 auto;
                    }
                    .error-title { color: #d9534f; }
                </style>
            </head>
            <body>
                <div class="error-container">
                    <h2 class="error-title">__TITLE__</h2>
                    <p>__MESSAGE__</p>
                </div>
            </body>
            </html>
            """;
}
