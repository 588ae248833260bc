/*
 * Builds the HTML pages for the preview and for export around one shared stylesheet, whose colors
 * come from CSS variables selected by the data-theme attribute. The export page is fixed to the
 * light theme and has no script. The preview page starts with an empty #content, a base href for
 * relative paths, the chosen theme and font size, and a script the host drives through
 * window.dorvovioSuppress and window.dorvovioScrollToLine. That script maps between source line
 * numbers, read from data-line attributes, and vertical page positions. When the user scrolls, it
 * posts "scroll:line" to the host through window.chrome.webview.
 */
using System.Globalization;
using System.Net;

namespace IxviNor;

/// <summary>
/// プレビューのページと HTML の書き出しに使う HTML の枠。スタイルシートは両方で同じものを使い、
/// ネットワーク上のスクリプト、フォント、画像は読まない。
/// </summary>
public static class PreviewTemplate
{
    /// <summary>
    /// 色は <c>data-theme</c>("light" / "dark")、本文の文字サイズは変数 <c>--font-size</c> に従う。
    /// </summary>
    private const string StyleSheet = """
        :root,
        html[data-theme="light"] {
            color-scheme: light;
            --bg: #FFFFFF;
            --fg: #1F1F1F;
            --muted: #6A6A6A;
            --link: #0066B8;
            --border: #D0D7DE;
            --code-bg: #F3F3F3;
            --header-bg: #F3F3F3;
            --quote-bar: #C8C8C8;
        }
        html[data-theme="dark"] {
            color-scheme: dark;
            --bg: #1E1E1E;
            --fg: #D4D4D4;
            --muted: #9D9D9D;
            --link: #4FB4FF;
            --border: #3C3C3C;
            --code-bg: #2D2D2D;
            --header-bg: #252526;
            --quote-bar: #555555;
        }
        html { background: var(--bg); }
        body {
            margin: 0;
            background: var(--bg);
            color: var(--fg);
            font-family: "Segoe UI", "Yu Gothic UI", "Meiryo", sans-serif;
            font-size: var(--font-size, 16px);
            line-height: 1.7;
            overflow-wrap: break-word;
        }
        #content { max-width: 960px; margin: 0 auto; padding: 1em 1.5em 3em; }
        #content > :first-child { margin-top: 0; }
        h1, h2, h3, h4, h5, h6 { margin: 1.4em 0 0.6em; line-height: 1.3; font-weight: 600; }
        h1 { font-size: 2em; padding-bottom: 0.25em; border-bottom: 1px solid var(--border); }
        h2 { font-size: 1.5em; padding-bottom: 0.25em; border-bottom: 1px solid var(--border); }
        h3 { font-size: 1.25em; }
        h4 { font-size: 1em; }
        h5 { font-size: 0.9em; }
        h6 { font-size: 0.85em; color: var(--muted); }
        p, ul, ol, dl, blockquote, pre, table { margin: 0 0 1em; }
        a { color: var(--link); text-decoration: none; }
        a:hover { text-decoration: underline; }
        ul, ol { padding-left: 2em; }
        li > ul, li > ol, li > p { margin: 0.25em 0; }
        ul.contains-task-list { list-style: none; padding-left: 1.5em; }
        li.task-list-item > input[type="checkbox"] { margin: 0 0.4em 0.2em -1.3em; vertical-align: middle; }
        blockquote {
            padding: 0 1em;
            color: var(--muted);
            border-left: 0.25em solid var(--quote-bar);
        }
        blockquote > :last-child { margin-bottom: 0; }
        code, kbd, pre, samp {
            font-family: "Consolas", "BIZ UDGothic", monospace;
            font-size: 0.9em;
        }
        code {
            padding: 0.15em 0.35em;
            background: var(--code-bg);
            border-radius: 4px;
        }
        pre {
            padding: 0.8em 1em;
            overflow: auto;
            line-height: 1.45;
            background: var(--code-bg);
            border-radius: 6px;
        }
        pre code { padding: 0; font-size: 1em; background: none; border-radius: 0; }
        table { border-collapse: collapse; display: block; max-width: 100%; overflow: auto; }
        th, td { padding: 0.35em 0.8em; border: 1px solid var(--border); }
        th { font-weight: 600; background: var(--header-bg); }
        hr { height: 0; margin: 1.5em 0; border: 0; border-top: 1px solid var(--border); }
        img { max-width: 100%; height: auto; }
        @media print {
            body { background: #FFFFFF; }
            #content { max-width: none; padding: 0; }
            pre { white-space: pre-wrap; }
            pre, blockquote, tr, img { break-inside: avoid; }
            h1, h2, h3, h4, h5, h6 { break-after: avoid; }
        }
        """;

    /// <summary>
    /// スクロールの同期。<c>data-line</c> の値(元の行番号)と要素の位置を結び、行と位置を相互に補間する。
    /// ページを自分でスクロールしたときは <c>scroll:行</c> を送る。
    /// </summary>
    private const string Script = """
        (function () {
            'use strict';
            var suppressUntil = 0;
            var pending = false;

            function isSuppressed() {
                return performance.now() < suppressUntil;
            }

            // 文書順に、行も位置も戻らない要素だけを拾う。同じ行なら外側の要素を使う。
            function anchors() {
                var points = [];
                var end = null;
                var elements = document.querySelectorAll('#content [data-line]');
                for (var i = 0; i < elements.length; i++) {
                    var line = parseFloat(elements[i].getAttribute('data-line'));
                    var rect = elements[i].getBoundingClientRect();
                    if (!isFinite(line) || (rect.width === 0 && rect.height === 0)) {
                        continue;
                    }
                    var top = rect.top + window.scrollY;
                    var last = points[points.length - 1];
                    if (last && (line <= last.line || top < last.top)) {
                        continue;
                    }
                    points.push({ line: line, top: top });
                    end = { line: line + 1, top: Math.max(top, rect.bottom + window.scrollY) };
                }
                return { points: points, end: end };
            }

            // points を key の昇順とみて、value の位置を挟む 2 点の間で value の key を other に写す。
            function interpolate(found, key, other, value) {
                var points = found.points;
                var i = 0;
                while (i + 1 < points.length && points[i + 1][key] <= value) {
                    i++;
                }
                var from = points[i];
                var to = points[i + 1] || found.end;
                if (to[key] <= from[key]) {
                    return from[other];
                }
                var t = Math.min(1, Math.max(0, (value - from[key]) / (to[key] - from[key])));
                return from[other] + t * (to[other] - from[other]);
            }

            function topLine() {
                var found = anchors();
                if (found.points.length === 0) {
                    return null;
                }
                var y = window.scrollY;
                var first = found.points[0];
                if (y < first.top) {
                    return first.top > 0 ? 1 + (first.line - 1) * Math.max(0, y) / first.top : 1;
                }
                return Math.max(1, interpolate(found, 'top', 'line', y));
            }

            function report() {
                if (isSuppressed() || !(window.chrome && window.chrome.webview)) {
                    return;
                }
                var line = topLine();
                if (line !== null) {
                    window.chrome.webview.postMessage('scroll:' + (Math.round(line * 1000) / 1000));
                }
            }

            window.dorvovioSuppress = function (ms) {
                suppressUntil = Math.max(suppressUntil, performance.now() + (Number(ms) || 0));
            };

            window.dorvovioScrollToLine = function (line) {
                line = Number(line);
                if (!isFinite(line)) {
                    return;
                }
                window.dorvovioSuppress(150);
                var found = anchors();
                var y = found.points.length === 0 || line < found.points[0].line
                    ? 0
                    : interpolate(found, 'line', 'top', line);
                window.scrollTo(0, Math.max(0, y));
            };

            window.addEventListener('scroll', function () {
                if (pending || isSuppressed()) {
                    return;
                }
                pending = true;
                window.requestAnimationFrame(function () {
                    pending = false;
                    report();
                });
            }, { passive: true });
        })();
        """;

    /// <summary>書き出し用の、単独で開ける HTML 文書を作る。スクリプトは含めない。</summary>
    public static string CreateExport(string title, string bodyHtml) => $"""
        <!DOCTYPE html>
        <html lang="ja" data-theme="light">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>{WebUtility.HtmlEncode(title)}</title>
        <style>
        {StyleSheet}
        </style>
        </head>
        <body>
        <div id="content">
        {bodyHtml}
        </div>
        </body>
        </html>

        """;

    /// <summary>
    /// プレビューのページを作る。本文は空で、あとから <c>#content</c> に入れる。
    /// 相対パスの画像は <paramref name="baseUrl" /> を基準に読む。
    /// </summary>
    public static string CreatePreviewPage(string baseUrl, bool isDark, double fontSize)
    {
        // The value selects one of the stylesheet's two variable sets. Export always uses "light",
        // and the print styles force a white background in either case.
        string theme = isDark ? "dark" : "light";
        // Invariant culture keeps a dot decimal that CSS can read. "0.##" gives "16" for 16,
        // "14.5" for 14.5 and "13.33" for 13.333. Without this inline variable, as in export, the
        // body falls back to 16px.
        string size = fontSize.ToString("0.##", CultureInfo.InvariantCulture);
        return $"""
            <!DOCTYPE html>
            <html lang="ja" data-theme="{theme}" style="--font-size:{size}px">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <base href="{WebUtility.HtmlEncode(baseUrl)}">
            <style>
            {StyleSheet}
            </style>
            </head>
            <body>
            <div id="content"></div>
            <script>
            {Script}
            </script>
            </body>
            </html>

            """;
    }
}
