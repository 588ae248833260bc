/*
 * Searches the text files in a folder on a worker thread, feeds matching lines into a list in
 * batches, and can then rewrite every file in that list with a replacement. Search and replace
 * share one CancellationTokenSource, and it is non-null only while either one runs. This lets the
 * search button act as a stop button and lets Escape cancel instead of closing the window. Replace
 * is offered only after a search that finished with no error or cancel, and only while the
 * pattern, case and regex inputs still equal that search's settings. Double-click or Enter on a
 * result passes its path and line number to the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxviNor;

/// <summary>
/// One matching line. FullPath is used to open or rewrite the file, DisplayPath is relative to the
/// searched folder, LineNumber counts from 1, and Text is the trimmed, possibly shortened line.
/// </summary>
public sealed class GrepMatch
{
    public GrepMatch(string fullPath, string displayPath, int lineNumber, string text)
    {
        FullPath = fullPath;
        DisplayPath = displayPath;
        LineNumber = lineNumber;
        Text = text;
    }

    public string FullPath { get; }

    public string DisplayPath { get; }

    public int LineNumber { get; }

    public string Text { get; }
}

public partial class GrepWindow : Window
{
    /// <summary>
    /// Search stops at this many matches and marks the summary truncated, so a later replace covers
    /// only the files reached so far.
    /// </summary>
    private const int MaxResults = 5000;
    /// <summary>
    /// Files over 10 MiB (10,485,760 bytes) are rejected by IsSearchableFile.
    /// </summary>
    private const long MaxFileSize = 10L * 1024 * 1024;
    /// <summary>
    /// Longer matched lines are cut for display only; replace reads the files again.
    /// </summary>
    private const int MaxLineDisplayLength = 300;
    /// <summary>
    /// These are static, so file types and options carry over to the next window in the same
    /// process; they are updated only when a search actually starts.
    /// </summary>
    private static string _lastTypes = "*.md;*.markdown;*.mdx;*.txt";
    private static bool _lastRecursive = true;
    private static bool _lastMatchCase;
    private static bool _lastUseRegex;

    /// <summary>
    /// Bound to ResultsList and changed only on the UI thread, by the progress callback or the
    /// click handlers.
    /// </summary>
    private readonly ObservableCollection<GrepMatch> _results = new();
    /// <summary>
    /// Receives a full path and a 1-based line number.
    /// </summary>
    private readonly Action<string, int> _openAction;
    /// <summary>
    /// Asked for each file before replacing; files for which it returns true are skipped.
    /// </summary>
    private readonly Func<string, bool> _isOpenWithUnsavedChanges;
    /// <summary>
    /// Called with the paths actually written, so the host can react to the changed files.
    /// </summary>
    private readonly Action<IReadOnlyCollection<string>> _filesReplaced;
    /// <summary>
    /// Non-null exactly while a search or replace runs; the buttons, Escape and UpdateReplaceButton
    /// all read it as the busy flag.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Settings of the last search. Replace rebuilds its regex from these, not from the current
    /// inputs.
    /// </summary>
    private string _searchedPattern = string.Empty;
    /// <summary>
    /// True only after a search finishes with no error or cancel; cleared when a search starts and
    /// after a replace.
    /// </summary>
    private bool _hasSearched;
    private bool _searchedTruncated;
    private bool _searchedMatchCase;
    private bool _searchedUseRegex;

    /// <summary>
    /// Restores the remembered types and options. A null folder becomes empty, and an empty
    /// searchText leaves the box as it is.
    /// </summary>
    public GrepWindow(Action<string, int> openAction, Func<string, bool> isOpenWithUnsavedChanges, Action<IReadOnlyCollection<string>> filesReplaced, string folder, string searchText, bool showReplace)
    {
        InitializeComponent();
        _openAction = openAction;
        _isOpenWithUnsavedChanges = isOpenWithUnsavedChanges;
        _filesReplaced = filesReplaced;
        ResultsList.ItemsSource = _results;
        FolderTextBox.Text = folder ?? string.Empty;
        TypesTextBox.Text = _lastTypes;
        RecursiveCheckBox.IsChecked = _lastRecursive;
        MatchCaseCheckBox.IsChecked = _lastMatchCase;
        UseRegexCheckBox.IsChecked = _lastUseRegex;
        ReplaceToggle.IsChecked = showReplace;
        if (!string.IsNullOrEmpty(searchText))
        {
            SearchTextBox.Text = searchText;
        }

        // Focus and selection are applied once the window has loaded.
        Loaded += GrepWindow_Loaded;
        Closed += GrepWindow_Closed;
    }

    public void ShowReplace()
    {
        ReplaceToggle.IsChecked = true;
    }

    /// <summary>
    /// Lets the host reuse an open window; an empty text keeps the previous query but still focuses
    /// and selects it.
    /// </summary>
    public void SetSearchText(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            SearchTextBox.Text = text;
        }

        SearchTextBox.Focus();
        SearchTextBox.SelectAll();
    }

    private void GrepWindow_Loaded(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Focus();
        SearchTextBox.SelectAll();
    }

    /// <summary>
    /// Cancels any running search or replace, so the worker stops at its next token check after the
    /// window closes.
    /// </summary>
    private void GrepWindow_Closed(object? sender, EventArgs e)
    {
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Escape first cancels a running operation and closes the window only when idle; Handled stops
    /// the key from going further.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (_cancellation is not null)
        {
            _cancellation.Cancel();
        }
        else
        {
            Close();
        }

        e.Handled = true;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        string? folder = FolderPicker.Pick(this, "検索するフォルダを選択", FolderTextBox.Text.Trim());
        if (folder is not null)
        {
            FolderTextBox.Text = folder;
        }
    }

    /// <summary>
    /// While busy this only cancels. Otherwise it checks the input, builds the regex, saves the
    /// options and runs RunSearch on the thread pool, with a Progress passing match batches back to
    /// the UI thread.
    /// </summary>
    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation is not null)
        {
            _cancellation.Cancel();
            return;
        }

        // Not trimmed, so leading and trailing spaces are part of the search.
        string searched = SearchTextBox.Text;
        if (searched.Length == 0)
        {
            StatusTextBlock.Text = "検索する文字列を入力してください。";
            return;
        }

        string folder = FolderTextBox.Text.Trim();
        if (!Directory.Exists(folder))
        {
            StatusTextBlock.Text = "フォルダが見つかりません。";
            return;
        }

        bool recursive = RecursiveCheckBox.IsChecked == true;
        bool matchCase = MatchCaseCheckBox.IsChecked == true;
        bool useRegex = UseRegexCheckBox.IsChecked == true;
        Regex regex;
        try
        {
            RegexOptions options = RegexOptions.CultureInvariant;
            if (!matchCase)
            {
                options |= RegexOptions.IgnoreCase;
            }

            // Plain text is escaped so characters like '.' match literally. The 2-second timeout
            // limits each match attempt.
            regex = new Regex(useRegex ? searched : Regex.Escape(searched), options, TimeSpan.FromSeconds(2));
        }
        catch (ArgumentException ex)
        {
            // Invalid pattern syntax is caught here, before any state changes.
            StatusTextBlock.Text = "正規表現が正しくありません: " + ex.Message;
            return;
        }

        // Options are saved only once the pattern is known to be valid.
        _lastTypes = TypesTextBox.Text;
        _lastRecursive = recursive;
        _lastMatchCase = matchCase;
        _lastUseRegex = useRegex;
        List<Regex> filters = BuildFileFilters(TypesTextBox.Text);

        _searchedPattern = searched;
        _searchedMatchCase = matchCase;
        _searchedUseRegex = useRegex;
        // Cleared before running, so the replace button stays disabled until this search finishes.
        _hasSearched = false;
        _results.Clear();
        _cancellation = new CancellationTokenSource();
        CancellationToken token = _cancellation.Token;
        SearchButton.Content = "中止";
        StatusTextBlock.Text = "検索中...";

        // Progress is created on the UI thread, so this callback runs there. RunSearch starts a
        // new list after each report, so no batch is shared between threads.
        var progress = new Progress<List<GrepMatch>>(batch =>
        {
            foreach (GrepMatch match in batch)
            {
                _results.Add(match);
            }

            StatusTextBlock.Text = $"検索中... {_results.Count} 件";
        });

        GrepSummary summary;
        try
        {
            summary = await Task.Run(() => RunSearch(folder, recursive, filters, regex, progress, token));
        }
        catch (Exception ex)
        {
            // Any failure becomes an error summary, so the busy state and the button are still
            // reset below.
            summary = new GrepSummary { ErrorMessage = ex.Message };
        }

        _cancellation.Dispose();
        _cancellation = null;
        SearchButton.Content = "検索";
        // A canceled or failed search never enables replace, even when partial results are listed.
        _hasSearched = summary.ErrorMessage is null && !summary.IsCanceled;
        _searchedTruncated = summary.IsTruncated;
        UpdateReplaceButton();
        StatusTextBlock.Text = BuildSummaryText(summary);
    }

    private void ReplaceToggle_Changed(object sender, RoutedEventArgs e)
    {
        Visibility visibility = ReplaceToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ReplaceTextBox.Visibility = visibility;
        ReplaceAllButton.Visibility = visibility;
    }

    private void SearchInputChanged(object sender, RoutedEventArgs e)
    {
        UpdateReplaceButton();
    }

    /// <summary>
    /// Enables replace only when idle, with results, and with text, case and regex inputs equal to
    /// those of the last completed search. Any edit therefore disables it until the user searches
    /// again.
    /// </summary>
    private void UpdateReplaceButton()
    {
        // Guards against ReplaceAllButton not yet being assigned when a change handler fires
        // early.
        if (ReplaceAllButton is null)
        {
            return;
        }

        bool canReplace = _hasSearched
            && SearchTextBox.Text == _searchedPattern
            && MatchCaseCheckBox.IsChecked.GetValueOrDefault() == _searchedMatchCase
            && UseRegexCheckBox.IsChecked.GetValueOrDefault() == _searchedUseRegex;
        ReplaceAllButton.IsEnabled = _cancellation is null && _results.Count > 0 && canReplace;
    }

    /// <summary>
    /// Builds the distinct files from the results, asks for confirmation, then rewrites them on the
    /// thread pool. Listed lines only choose the files; every match in each file is replaced.
    /// </summary>
    private async void ReplaceAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation is not null || !_hasSearched || _results.Count is 0)
        {
            return;
        }

        Regex regex;
        try
        {
            // Rebuilt from the search settings, so it equals the regex that produced the results.
            regex = CreateRegex(_searchedPattern, _searchedUseRegex, _searchedMatchCase);
        }
        catch (ArgumentException ex)
        {
            StatusTextBlock.Text = "正規表現が正しくありません: " + ex.Message;
            return;
        }

        string replacement = ReplaceTextBox.Text;
        // Paths are made distinct ignoring case, so 12 results spread over 3 files give 3 entries.
        var files = _results.Select(r => r.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Checked before the dialog so the warning can state how many files will be skipped;
        // RunReplace then skips these paths.
        var unsaved = new HashSet<string>(files.Where(_isOpenWithUnsavedChanges), StringComparer.OrdinalIgnoreCase);
        var warning = new StringBuilder();
        warning.Append("「").Append(_searchedPattern).Append("」を「").Append(replacement).Append("」に置換します。\n\n");
        warning.Append("対象: ").Append(files.Count).Append(" ファイル(").Append(_results.Count).Append(" 行)\n\n");
        warning.Append("この操作は元に戻せません。実行しますか？");
        if (unsaved.Count > 0)
        {
            warning.Append("\n\n※未保存の変更があるタブで開いている ").Append(unsaved.Count).Append(" ファイルは、置換しません。");
        }

        if (_searchedTruncated)
        {
            warning.Append("\n※検索結果が上限に達しているため、一部のファイルは対象に含まれていません。");
        }

        // No is the default button, so pressing Enter alone does not start the replace.
        if (MessageBox.Show(this, warning.ToString(), "フォルダ内を置換", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        bool useRegex = _searchedUseRegex;
        _cancellation = new CancellationTokenSource();
        CancellationToken token = _cancellation.Token;
        SearchButton.Content = "中止";
        ReplaceAllButton.IsEnabled = false;
        StatusTextBlock.Text = "置換中...";

        ReplaceSummary summary;
        try
        {
            summary = await Task.Run(() => RunReplace(files, unsaved, regex, replacement, useRegex, token));
        }
        catch (Exception ex)
        {
            summary = new ReplaceSummary { ErrorMessage = ex.Message };
        }

        _cancellation.Dispose();
        _cancellation = null;
        SearchButton.Content = "検索";

        // Only files actually written are reported to the host.
        if (summary.ReplacedFiles.Count > 0)
        {
            _filesReplaced(summary.ReplacedFiles);
        }

        // Results are cleared because their lines may no longer match the files; the status text
        // asks the user to search again.
        _results.Clear();
        _hasSearched = false;
        UpdateReplaceButton();
        StatusTextBlock.Text = BuildReplaceSummaryText(summary);

        if (summary.Skipped.Count > 0)
        {
            ShowSkippedFiles(summary.Skipped);
        }
    }

    private static string BuildReplaceSummaryText(ReplaceSummary summary)
    {
        if (summary.ErrorMessage is not null)
        {
            return "置換中にエラーが発生しました: " + summary.ErrorMessage;
        }

        string text = summary.ReplacedCount + " 件を置換しました (" + summary.ReplacedFiles.Count + " ファイル)";
        if (summary.Skipped.Count > 0)
        {
            text += "。" + summary.Skipped.Count + " ファイルは置換しませんでした";
        }

        if (summary.IsCanceled)
        {
            // The cancel notice goes before the counts, e.g. "中止しました。3 件を置換しました (1 ファイル)".
            text = "中止しました。" + text;
        }

        return text + "。確認するには、もう一度検索してください。";
    }

    /// <summary>
    /// Lists at most 10 entries; with 13 skipped files, 10 are shown, then a count of 3 more.
    /// </summary>
    private void ShowSkippedFiles(List<string> skipped)
    {
        var message = new StringBuilder("次のファイルは置換しませんでした。\n\n");
        foreach (string line in skipped.Take(10))
        {
            message.Append("・").Append(line).Append('\n');
        }

        if (skipped.Count > 10)
        {
            message.Append("ほか ").Append(skipped.Count - 10).Append(" ファイル");
        }

        MessageBox.Show(this, message.ToString(), "フォルダ内を置換", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Uses the same options and 2-second timeout as the search, so replace matches what the search
    /// found.
    /// </summary>
    private static Regex CreateRegex(string pattern, bool useRegex, bool matchCase)
    {
        RegexOptions options = RegexOptions.CultureInvariant;
        if (!matchCase)
        {
            options |= RegexOptions.IgnoreCase;
        }

        return new Regex(useRegex ? pattern : Regex.Escape(pattern), options, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Runs on the worker thread. For each file it checks in turn for cancel, an unsaved tab, the
    /// read-only attribute and a readable encoding. It then writes the file back in its detected
    /// encoding, but only if a replacement was made. A failure adds a reason to Skipped and moves
    /// on; cancel stops before the next file, and files already written stay written.
    /// </summary>
    private static ReplaceSummary RunReplace(List<string> files, HashSet<string> unsaved, Regex regex, string replacement, bool useRegex, CancellationToken token)
    {
        var summary = new ReplaceSummary();
        foreach (string path in files)
        {
            if (token.IsCancellationRequested)
            {
                summary.IsCanceled = true;
                break;
            }

            if (unsaved.Contains(path))
            {
                summary.Skipped.Add(path + " (未保存の変更があるタブで開いている)");
                continue;
            }

            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                {
                    summary.Skipped.Add(path + " (読み取り専用)");
                    continue;
                }

                byte[] data = File.ReadAllBytes(path);
                // Strict decoding rejects files whose encoding cannot be determined, so they are
                // skipped instead of being written back with damaged text.
                if (!TextFileEncoding.TryDecodeStrict(data, out DecodedText? decoded) || decoded is null)
                {
                    summary.Skipped.Add(path + " (文字コードを判定できない)");
                    continue;
                }

                string original = decoded.Text;
                // One CRLF anywhere makes the file count as CRLF. This only decides the line break
                // used when the replacement text is unescaped; existing breaks are kept as they
                // are.
                string lineBreak = original.Contains("\r\n") ? "\r\n" : "\n";
                // Only regex mode passes the replacement through ReplacementText.Unescape; plain
                // mode uses it exactly as typed.
                string template = useRegex ? ReplacementText.Unescape(replacement, lineBreak) : replacement;
                string updated = ReplaceLines(original, regex, template, useRegex, out int count);
                // A file with no non-empty match is not written, so its bytes stay unchanged.
                if (count is 0)
                {
                    continue;
                }

                File.WriteAllBytes(path, TextFileEncoding.Encode(updated, decoded.Encoding));
                summary.ReplacedFiles.Add(path);
                summary.ReplacedCount += count;
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout on any line abandons the whole file before writing, so no file is left
                // half replaced.
                summary.Skipped.Add(path + " (処理に時間がかかりすぎた)");
            }
            catch (EncoderFallbackException)
            {
                summary.Skipped.Add(path + " (置換後の文字を保存できない)");
            }
            catch (IOException ex)
            {
                summary.Skipped.Add(path + " (" + ex.Message + ")");
            }
            catch (UnauthorizedAccessException ex)
            {
                summary.Skipped.Add(path + " (" + ex.Message + ")");
            }
        }

        return summary;
    }

    private static readonly char[] LineBreaks = ['\r', '\n'];

    /// <summary>
    /// Splits the text at CRLF, lone CR or lone LF, runs the regex on each line's content, and
    /// rebuilds the text with each original break. Matching one line at a time keeps matches from
    /// spanning lines, as in the search. For example "a\r\nb\nc" gives a, b and c with breaks
    /// "\r\n", "\n" and none.
    /// </summary>
    private static string ReplaceLines(string text, Regex regex, string template, bool useRegex, out int count)
    {
        var builder = new StringBuilder(text.Length);
        int replaced = 0;
        int position = 0;
        while (position < text.Length)
        {
            int breakIndex = text.IndexOfAny(LineBreaks, position);
            string content;
            string lineBreak;
            if (breakIndex < 0)
            {
                content = text.Substring(position);
                lineBreak = string.Empty;
                position = text.Length;
            }
            else
            {
                // CR followed by LF is one two-character break; a CR at the end or before any
                // other character is a one-character break.
                int breakLength = text[breakIndex] == '\r' && breakIndex + 1 < text.Length && text[breakIndex + 1] == '\n' ? 2 : 1;
                content = text.Substring(position, breakIndex - position);
                lineBreak = text.Substring(breakIndex, breakLength);
                position = breakIndex + breakLength;
            }

            builder.Append(regex.Replace(content, match =>
            {
                // Empty matches are left unchanged and not counted, so a pattern such as x* does
                // not insert the replacement between every character.
                if (match.Length is 0)
                {
                    return match.Value;
                }

                replaced++;
                // Regex mode expands references such as $1 through Match.Result; plain mode
                // inserts the template as is, so a $ in it stays literal.
                return useRegex ? match.Result(template) : template;
            }));
            builder.Append(lineBreak);
        }

        count = replaced;
        return builder.ToString();
    }

    /// <summary>
    /// A cancel notice takes the place of the truncation note.
    /// </summary>
    private static string BuildSummaryText(GrepSummary summary)
    {
        if (summary.ErrorMessage is not null)
        {
            return "検索中にエラーが発生しました: " + summary.ErrorMessage;
        }

        string text = summary.MatchCount + " 件が見つかりました (" + summary.FileCount + " ファイルを検索)";
        if (summary.IsCanceled)
        {
            text = "中止しました。" + text;
        }
        else if (summary.IsTruncated)
        {
            text += " ※件数が上限(" + MaxResults + " 件)に達したため、途中で打ち切りました";
        }

        return text;
    }

    /// <summary>
    /// Turns wildcard patterns separated by ';', ',' or spaces into anchored, case-insensitive
    /// regexes, where * means any run and ? one character; "*.md" becomes ^.*\.md$. A lone * or *.*
    /// returns an empty list, and so does blank input; RunSearch treats an empty list as matching
    /// every file.
    /// </summary>
    private static List<Regex> BuildFileFilters(string text)
    {
        var filters = new List<Regex>();
        foreach (string token in text.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token == "*" || token == "*.*")
            {
                return new List<Regex>();
            }

            string pattern = "^" + Regex.Escape(token).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            filters.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        return filters;
    }

    /// <summary>
    /// Runs on the worker thread. It walks the files, filters them by name, skips large or binary
    /// files, decodes each one and tests every line. Matches are reported 50 at a time and once
    /// more at the end, even after a cancel. Any cancellation in the loop is caught below and
    /// recorded.
    /// </summary>
    private static GrepSummary RunSearch(string folder, bool recursive, List<Regex> filters, Regex regex, IProgress<List<GrepMatch>> progress, CancellationToken token)
    {
        var summary = new GrepSummary();
        var batch = new List<GrepMatch>();
        bool truncated = false;

        try
        {
            foreach (string file in EnumerateFiles(folder, recursive, token))
            {
                token.ThrowIfCancellationRequested();
                string fileName = Path.GetFileName(file);
                if (filters.Count > 0 && !filters.Any(f => f.IsMatch(fileName)))
                {
                    continue;
                }

                if (!IsSearchableFile(file))
                {
                    continue;
                }

                // Counts only files that pass both checks, including ones that then fail to read.
                summary.FileCount++;
                string relative = Path.GetRelativePath(folder, file);
                int lineNumber = 0;
                try
                {
                    // Unlike replace, this uses the lenient Decode, so files of uncertain encoding
                    // are still searched.
                    string content = TextFileEncoding.Decode(File.ReadAllBytes(file)).Text;
                    using var reader = new StringReader(content);
                    string? line;
                    // ReadLine splits at CR, LF and CRLF as ReplaceLines does, so line numbers
                    // agree.
                    while ((line = reader.ReadLine()) is not null)
                    {
                        lineNumber++;
                        // Cancellation is checked once every 256 lines to keep the cost per line
                        // low.
                        if ((lineNumber & 0xFF) is 0)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        bool isMatch;
                        try
                        {
                            isMatch = regex.IsMatch(line);
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            // A line whose match times out counts as no match, and the search
                            // continues.
                            continue;
                        }

                        if (!isMatch)
                        {
                            continue;
                        }

                        summary.MatchCount++;
                        batch.Add(new GrepMatch(file, relative, lineNumber, ShortenLine(line)));
                        if (batch.Count >= 50)
                        {
                            progress.Report(batch);
                            batch = new List<GrepMatch>();
                        }

                        // At 5000 matches the flag is set and the line loop ends; the flag then
                        // also ends the file loop.
                        if (summary.MatchCount >= MaxResults)
                        {
                            summary.IsTruncated = true;
                            truncated = true;
                            break;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                if (truncated)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            summary.IsCanceled = true;
        }

        // The last batch is sent even after a cancel, so the list shows every counted match.
        if (batch.Count > 0)
        {
            progress.Report(batch);
        }

        return summary;
    }

    /// <summary>
    /// Walks the folders depth-first with a stack. Files in the current folder come first, sorted
    /// by name ignoring case. Subfolders are pushed in descending order so they are popped in
    /// ascending order. Hidden or system entries, folders starting with '.' and node_modules are
    /// skipped, and any folder that cannot be listed is passed over without an error.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string root, bool recursive, CancellationToken token)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string current = pending.Pop();
            DirectoryInfo[] directories;
            FileInfo[] files;
            try
            {
                var info = new DirectoryInfo(current);
                files = info.GetFiles();
                directories = recursive ? info.GetDirectories() : Array.Empty<DirectoryInfo>();
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (FileInfo file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                if ((file.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    continue;
                }

                yield return file.FullName;
            }

            foreach (DirectoryInfo directory in directories.OrderByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                if ((directory.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
                    || directory.Name.StartsWith('.')
                    || string.Equals(directory.Name, "node_modules", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                pending.Push(directory.FullName);
            }
        }
    }

    /// <summary>
    /// Rejects files over MaxFileSize and files with a zero byte in their first 4096 bytes, which
    /// are treated as binary. A read error also counts as not searchable.
    /// </summary>
    private static bool IsSearchableFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length > MaxFileSize)
            {
                return false;
            }

            using FileStream stream = File.OpenRead(path);
            var buffer = new byte[4096];
            // One Read may return fewer bytes than asked; only the bytes it returned are checked.
            int read = stream.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < read; i++)
            {
                if (buffer[i] is 0)
                {
                    return false;
                }
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims whitespace, then cuts to 300 characters plus an ellipsis; a 350-character trimmed line
    /// shows its first 300.
    /// </summary>
    private static string ShortenLine(string line)
    {
        string trimmed = line.Trim();
        return trimmed.Length <= MaxLineDisplayLength ? trimmed : trimmed[..MaxLineDisplayLength] + "…";
    }

    private void OpenSelectedResult()
    {
        if (ResultsList.SelectedItem is GrepMatch match)
        {
            _openAction(match.FullPath, match.LineNumber);
        }
    }

    /// <summary>
    /// Opens the selection only when the double-click lands inside a list item, so clicks on empty
    /// space are ignored.
    /// </summary>
    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        DependencyObject? container = ItemsControl.ContainerFromElement(ResultsList, source);
        if (container is ListViewItem)
        {
            OpenSelectedResult();
            e.Handled = true;
        }
    }

    private void ResultsList_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the selected result, as a double-click does.
        if (e.Key is Key.Enter)
        {
            OpenSelectedResult();
            e.Handled = true;
        }
    }
}
