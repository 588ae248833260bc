/*
 * Hosts the Markdown preview in a WebView2 control and keeps it in step with the editor. At load a
 * WebView2 environment is created, the preview folder is mapped to a virtual host, and an empty
 * template page is loaded. That page's first successful completion sets _isPreviewReady, after
 * which RenderPreviewAsync pushes rendered HTML into #content through script. Scroll positions
 * travel both ways as fractional 1-based line numbers: editor scrolls call the page's
 * dorvovioScrollToLine, and the page posts "scroll:line" messages back. Each side keeps a short
 * suppression window (_scrollFromPreviewUntil here, dorvovioSuppress in the page) so a scroll is
 * not echoed back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Markdig;
using Microsoft.Web.WebView2.Core;

namespace IxviNor;

/// <summary>
/// プレビュー(WebView2)の表示とスクロール同期。
/// </summary>
public partial class MainWindow
{
    /// <summary>HTML の書き出しで埋め込む画像の上限(10 MB)。</summary>
    private const long MaxEmbeddedImageBytes = 10L * 1024 * 1024;

    /// <summary>PDF の用紙(A4)と余白。単位はインチ。</summary>
    private const double PdfPageWidthInches = 8.27, PdfPageHeightInches = 11.69, PdfMarginInches = 0.5;

    /// <summary>先頭の URI スキーム("https:" など)。</summary>
    private static readonly Regex SchemePattern = new("^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.Compiled);

    /// <summary>プレビューのフォルダを割り当てる仮想ホスト名。</summary>
    private const string PreviewHostName = "preview.ixvinor.example";

    /// <summary>この時刻(Environment.TickCount64)までのエディタのスクロールは、プレビューから来たものとみなす。</summary>
    private long _scrollFromPreviewUntil;

    /// <summary>プレビューが使えて、分割側に表示されているか。</summary>
    private bool IsPreviewShown =>
        _isPreviewReady && ActiveGroup is { IsSecondaryVisible: true, SecondaryMode: SecondaryMode.Preview };

    /// <summary>
    /// ウィンドウを表示したら、プレビューを用意し、起動時の更新確認をする。
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // WebView2 は隠れている間は準備が終わらないことがあるので、更新確認はその完了を待たない
        _ = InitializePreviewAsync();
        await CheckUpdateOnStartupAsync();
    }

    /// <summary>
    /// WebView2 を用意してプレビューのページを読み込む。使えないときはステータスバーに出し、プレビューなしで続ける。
    /// </summary>
    private async Task InitializePreviewAsync()
    {
        try
        {
            // Passing an explicit user data folder fixes where WebView2 keeps its profile and
            // cache: a per-user folder under local application data.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldaVio", "IxviNor", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            // CoreWebView2 stays null until this completes, and every later use of
            // Preview.CoreWebView2 depends on it.
            await Preview.EnsureCoreWebView2Async(environment);
            var core = Preview.CoreWebView2;
            // Relative image paths in the rendered Markdown resolve against the base URL on this
            // virtual host, which serves files from _previewFolder. UpdatePreviewFolder replaces
            // this mapping when the folder changes.
            core.SetVirtualHostNameToFolderMapping(PreviewHostName, _previewFolder, CoreWebView2HostResourceAccessKind.Allow);
            // Handlers are attached before NavigateToString so the template page's own
            // NavigationStarting and NavigationCompleted are seen. NavigationCompleted is what
            // sets _isPreviewReady.
            core.NavigationStarting += Preview_NavigationStarting;
            core.NavigationCompleted += Preview_NavigationCompleted;
            core.WebMessageReceived += Preview_WebMessageReceived;
            // The page is loaded with an empty #content. The body arrives later through
            // RenderPreviewAsync.
            core.NavigateToString(PreviewTemplate.CreatePreviewPage("https://" + PreviewHostName + "/", _theme.IsDark, _fontSize));
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or IOException)
        {
            // For the listed exception types the preview stays unready, so IsPreviewShown remains
            // false and rendering and scroll sync do nothing.
            StatusText.Text = "プレビューを表示できません: " + ex.Message;
        }
    }

    /// <summary>
    /// 最初のページを読み込めたら、テーマを伝えて本文を表示する。
    /// (止めたページ移動の完了通知もここに来るので、2回目以降は何もしない。)
    /// 読み込み直す途中で次の読み込みに替わったページ(失敗の通知)は待たない。
    /// </summary>
    private async void Preview_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_isPreviewReady || !e.IsSuccess)
        {
            return;
        }

        // Set before the awaits so IsPreviewShown is already true when RenderPreviewAsync checks
        // it. The style is applied before the body is inserted.
        _isPreviewReady = true;
        await ApplyPreviewStyleAsync();
        await RenderPreviewAsync();
    }

    /// <summary>
    /// 読み込み後のページ移動(リンクのクリック)は止める。ページ内の見出しへのリンクはその位置へスクロールし、
    /// http / https / mailto のリンクは既定のアプリで開く。
    /// </summary>
    private void Preview_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // プレビューにドロップしたファイルは、ページを移らずにタブで開く
        Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri);
        // This runs before the readiness test, so a dropped file opens as a tab even while the
        // template page is still loading.
        if (uri is { IsFile: true })
        {
            e.Cancel = true;
            OpenExternalFiles([uri.LocalPath]);
            return;
        }
        // Before readiness the navigation is let through, which is what allows the template page
        // from NavigateToString to load.
        if (!_isPreviewReady)
        {
            return;
        }

        // From here on every navigation is cancelled, so the page itself never changes and links
        // are handled below instead.
        e.Cancel = true;
        if (uri == null)
        {
            return;
        }

        // 相対リンクは <base> の仮想ホストを指す。ページ内リンク(#見出し)だけを扱う。
        if (uri.Host == PreviewHostName && uri.Scheme is "http" or "https")
        {
            // Example: a link "#setup" resolves against the base to the host root with fragment
            // "#setup", so AbsolutePath is "/" and the id is "setup". A bare "#" (length 1) and
            // links to other files on the host are dropped.
            if (uri.AbsolutePath == "/" && uri.Fragment.Length > 1)
            {
                // The fragment is percent-decoded and then JSON-serialized, so the id goes into
                // the script as a quoted JavaScript string literal with its quotes and backslashes
                // escaped.
                var id = JsonSerializer.Serialize(Uri.UnescapeDataString(uri.Fragment[1..]));
                _ = Preview.CoreWebView2.ExecuteScriptAsync("document.getElementById(" + id + ")?.scrollIntoView();");
            }
            return;
        }

        if (uri.Scheme is "http" or "https" or "mailto")
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the application
                // registered for its scheme.
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // A shell failure only reaches the status bar; the navigation stays cancelled.
                StatusText.Text = "リンクを開けませんでした: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// 表示中の文書のフォルダ(無ければグループのフォルダ、それも無ければ現在のフォルダ)をプレビューの基準にする。
    /// 相対パスの画像はここから読む。
    /// </summary>
    private void UpdatePreviewFolder()
    {
        var filePath = ActiveTab?.FilePath;
        // Path.GetDirectoryName returns null for a root path, so that case falls through to the
        // group's root folder, the same as a tab without a FilePath.
        var folder = (filePath != null ? Path.GetDirectoryName(filePath) : null)
            ?? ActiveGroup?.RootFolder
            ?? Environment.CurrentDirectory;
        // The comparison ignores case, as Windows paths do. An unchanged folder returns early, so
        // switching between tabs in one folder does not reload the page.
        if (string.Equals(folder, _previewFolder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _previewFolder = folder;
        // Before WebView2 is initialized only the field changes; InitializePreviewAsync reads
        // _previewFolder when it sets the first mapping.
        if (Preview.CoreWebView2 == null)
        {
            return;
        }

        Preview.CoreWebView2.ClearVirtualHostNameToFolderMapping(PreviewHostName);
        Preview.CoreWebView2.SetVirtualHostNameToFolderMapping(PreviewHostName, folder, CoreWebView2HostResourceAccessKind.Allow);

        // 読み込み済みのページには新しい割り当てが効かないことがあるので、ページを読み込み直す(完了時に本文を表示し直す)
        _isPreviewReady = false;
        // The reload restarts the cycle: NavigationStarting lets it through because
        // _isPreviewReady is now false, and NavigationCompleted marks the page ready and renders
        // again.
        Preview.CoreWebView2.NavigateToString(PreviewTemplate.CreatePreviewPage("https://" + PreviewHostName + "/", _theme.IsDark, _fontSize));
    }

    /// <summary>
    /// 表示中のタブの HTML(各ブロックに data-line 付き)。Markdown 以外のファイルは整形済みテキストとして出す。
    /// </summary>
    private string BuildPreviewHtml()
    {
        var tab = ActiveTab;
        if (tab == null)
        {
            return string.Empty;
        }

        var text = tab.Document.Text;
        // Other text is HTML-encoded inside <pre>, so "<b>" shows literally and line breaks are
        // kept. It has no data-line anchors, so syncing from the editor scrolls the page to its
        // top.
        return FileTypes.IsMarkdown(tab.FilePath)
            ? Markdown.ToHtml(text, _pipeline)
            : "<pre>" + WebUtility.HtmlEncode(text) + "</pre>";
    }

    /// <summary>
    /// プレビューが表示されているときに本文を描き直す。同期する設定なら、エディタの先頭行の位置へスクロールする。
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        if (!IsPreviewShown)
        {
            return;
        }

        // 描き直しによるスクロールをエディタへ送り返さないよう、通知を少し止める
        var script = "window.dorvovioSuppress(300);"
            + "document.getElementById('content').innerHTML = " + JsonSerializer.Serialize(BuildPreviewHtml()) + ";";
        // Scrolling to the line is appended to the same script, so the preview lands on the
        // editor's top line right after innerHTML replaces the content, inside the 300 ms
        // suppression window.
        if (_scrollSyncMode is ScrollSyncMode.Both or ScrollSyncMode.EditorToPreview)
        {
            script += "window.dorvovioScrollToLine(" + GetEditorTopLine().ToString(CultureInfo.InvariantCulture) + ");";
        }
        await Preview.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// 入力が落ち着いたらプレビューとアウトラインを更新する。
    /// </summary>
    private void RenderTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping makes each tick one-shot, so the preview and outline refresh once per quiet
        // period and do not keep repeating.
        _renderTimer.Stop();
        _ = RenderPreviewAsync();
        RefreshOutline();
    }

    /// <summary>
    /// 画像ファイルの拡張子から MIME タイプを決める。
    /// </summary>
    private static string GetContentType(string path)
    {
        // Example: "Photo.JPG" lowers to ".jpg" and maps to image/jpeg. A file with no extension,
        // or an unknown one, gets application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// スクロール同期の向きを設定する。オフ以外は、オンに戻すときの向きとして覚えておく。
    /// </summary>
    private void SetScrollSyncMode(ScrollSyncMode mode)
    {
        _scrollSyncMode = mode;
        // Off leaves _scrollSyncModeWhenOn alone, so turning sync back on restores the last
        // direction. For example, PreviewToEditor followed by Off still remembers PreviewToEditor.
        if (mode != ScrollSyncMode.Off)
        {
            _scrollSyncModeWhenOn = mode;
        }
    }

    /// <summary>
    /// エディタをスクロールしたら、プレビューを同じ行へスクロールする(プレビューに合わせて動いた分は送り返さない)。
    /// </summary>
    private void Editor_ScrollOffsetChanged(object? sender, EventArgs e)
    {
        // The time check drops editor scrolls that fall within 200 ms of a preview message moving
        // the editor, so the preview is not told to go where it already is.
        if (!IsPreviewShown
            || _scrollSyncMode is not (ScrollSyncMode.Both or ScrollSyncMode.EditorToPreview)
            || Environment.TickCount64 < _scrollFromPreviewUntil)
        {
            return;
        }

        // Invariant culture writes "12.5" rather than "12,5", which JavaScript would read as two
        // arguments.
        var line = GetEditorTopLine().ToString(CultureInfo.InvariantCulture);
        _ = Preview.CoreWebView2.ExecuteScriptAsync("window.dorvovioScrollToLine(" + line + ");");
    }

    /// <summary>
    /// プレビューをスクロールしたときの「scroll:行」で、エディタを同じ行へスクロールする。
    /// </summary>
    private void Preview_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_scrollSyncMode is not (ScrollSyncMode.Both or ScrollSyncMode.PreviewToEditor))
        {
            return;
        }

        const string prefix = "scroll:";
        var message = e.TryGetWebMessageAsString();
        if (!message.StartsWith(prefix, StringComparison.Ordinal)
            || !double.TryParse(message.AsSpan(prefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var line))
        {
            return;
        }

        // これから起きるエディタのスクロールはプレビューへ送り返さない
        _scrollFromPreviewUntil = Environment.TickCount64 + 200;
        // The window was set before this call so that the editor scroll event it causes falls
        // inside it.
        ScrollEditorToLine(line);
    }

    /// <summary>
    /// エディタの上端にある位置を、1 始まりの行番号(行内の位置を小数部)で返す。
    /// </summary>
    private double GetEditorTopLine()
    {
        var view = Editor.TextArea.TextView;
        var count = Editor.Document.LineCount;
        var offset = view.VerticalOffset;

        // 上端より上で始まる最後の行を二分探索で探す
        var low = 1;
        var high = count;
        while (low < high)
        {
            // Rounding the midpoint up makes low = middle always move, so the loop ends. With low
            // 4 and high 5 the middle is 5, not 4.
            var middle = (low + high + 1) / 2;
            if (view.GetVisualTopByDocumentLine(middle) <= offset)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        // Example: with line tops 0, 20 and 40 and an offset of 30, low is 2, top 20 and bottom
        // 40, so the result is 2 + 10/20 = 2.5.
        var top = view.GetVisualTopByDocumentLine(low);
        // The last line has no following line, so the document height closes its span.
        var bottom = low < count ? view.GetVisualTopByDocumentLine(low + 1) : view.DocumentHeight;
        // A zero-height span returns the whole line number and avoids dividing by zero.
        return bottom > top ? low + Math.Clamp((offset - top) / (bottom - top), 0, 1) : low;
    }

    /// <summary>
    /// <see cref="GetEditorTopLine"/> の逆。小数部の行番号の位置がエディタの上端に来るようスクロールする。
    /// </summary>
    private void ScrollEditorToLine(double line)
    {
        var view = Editor.TextArea.TextView;
        var count = Editor.Document.LineCount;
        var number = Math.Clamp((int)Math.Floor(line), 1, count);
        var fraction = Math.Clamp(line - number, 0, 1);
        var top = view.GetVisualTopByDocumentLine(number);
        var bottom = number < count ? view.GetVisualTopByDocumentLine(number + 1) : view.DocumentHeight;
        Editor.ScrollToVerticalOffset(top + fraction * (bottom - top));
    }
}
