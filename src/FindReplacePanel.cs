/*
 * Provides an incremental find-and-replace panel that sits over an AvalonEdit editor as an
 * adorner. Typing in the search box and editing the document schedule Refresh through a 150 ms
 * debounce timer, while option toggles call it directly. Refresh rebuilds a Regex from the box and
 * toggles, collects up to MaxMatches non-empty matches, and passes them to a background highlight
 * renderer and a match ruler. Navigation and replacement find the current match by comparing it
 * with the editor's selection, so selecting a match is what marks it current. Open hooks the
 * editor events and Close unhooks them and clears all highlight state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using System.Text.RegularExpressions;

namespace IxviNor;

public partial class FindReplacePanel : UserControl
{
    /// <summary>
    /// Caps how many matches CollectMatches keeps. Once the cap is reached, _truncated makes the
    /// count show a trailing "+", for example "20000+".
    /// </summary>
    private const int MaxMatches = 20000;

    private readonly TextEditor _editor;
    private readonly MatchHighlightRenderer _renderer;
    private readonly MatchRuler _ruler;
    /// <summary>
    /// Matches are stored in ascending document order, as the regex scan produces them. The
    /// FindIndex and FindLastIndex lookups in Navigate and Refresh rely on that order.
    /// </summary>
    private readonly List<MatchRange> _matches = new();
    private readonly DispatcherTimer _refreshTimer;
    private FindReplaceAdorner? _adorner;
    /// <summary>
    /// Index into _matches of the match shown as current, or -1 when none is current. Every Refresh
    /// resets it.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Refresh with selectNearest picks the first match at or after this offset. It is set from the
    /// caret by Open, from the selected match, past the inserted text after a single replace, and
    /// reset to 0 when the document object is swapped.
    /// </summary>
    private int _anchorOffset;
    /// <summary>
    /// Set while a debounced refresh still owes a nearest-match selection. It is OR-ed in
    /// ScheduleRefresh, so a later text-change schedule cannot cancel a pending request from the
    /// search box.
    /// </summary>
    private bool _pendingSelectNearest;
    /// <summary>
    /// These status values are read only by UpdateCountText, and a non-null _message takes priority
    /// over all of them.
    /// </summary>
    private bool _truncated;
    private bool _timedOut;
    private string? _regexError;
    private string? _message;

    // キーボードからの操作中はフォーカス復帰を行わない。クリック直後はフォーカスが TextBox から外れるため、
    // クリックした瞬間の入力元で判定する。
    private bool _keyboardInput;

    /// <summary>
    /// The highlight renderer is added to the text view once, here. Close does not remove it; Close
    /// hands the renderer an empty match list instead.
    /// </summary>
    public FindReplacePanel( TextEditor editor )
    {
        InitializeComponent();
        _editor = editor;
        _renderer = new MatchHighlightRenderer();
        _ruler = new MatchRuler( editor );
        _editor.TextArea.TextView.BackgroundRenderers.Add( _renderer );

        // Each ScheduleRefresh restarts this timer, so a burst of keystrokes or edits produces a
        // single Refresh 150 ms after the last one.
        _refreshTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds( 150 ) };
        _refreshTimer.Tick += RefreshTimer_Tick;
        SetTheme( isDark: false );
    }

    public bool IsOpen { get; private set; }

    public bool HighlightMatchLines
    {
        get => _renderer.HighlightLines;
        // Invalidating the Selection layer redraws the highlights at once instead of waiting for
        // the next edit or scroll.
        set
        {
            _renderer.HighlightLines = value;
            _editor.TextArea.TextView.InvalidateLayer( KnownLayer.Selection );
        }
    }

    /// <summary>
    /// Swaps every highlight and ruler brush between the light and dark palettes, then redraws the
    /// ruler and the Selection layer so the new colours show immediately.
    /// </summary>
    public void SetTheme( bool isDark )
    {
        _renderer.MatchBrush = BrushHelper.Create( isDark ? "#515C6A" : "#FFE08A" );
        _renderer.CurrentBrush = BrushHelper.Create( isDark ? "#8C6A2E" : "#FFB454" );
        _renderer.LineBrush = BrushHelper.Create( isDark ? "#2EFFC857" : "#33FFD54F" );
        var pen = new Pen( BrushHelper.Create( "#3794FF" ), 1.5 );
        pen.Freeze();
        _renderer.CurrentPen = pen;
        _ruler.MatchBrush = BrushHelper.Create( isDark ? "#D8A040" : "#E0A030" );
        _ruler.CurrentBrush = BrushHelper.Create( "#3794FF" );
        _ruler.InvalidateVisual();
        _editor.TextArea.TextView.InvalidateLayer( KnownLayer.Selection );
    }

    /// <summary>
    /// When the panel is closed, the replaceMode argument sets whether the replace row is expanded.
    /// On an already open panel the argument can only expand the row, never collapse it.
    /// </summary>
    public void Open( bool replaceMode, string? initialText = null )
    {
        if ( !IsOpen )
        {
            AttachToEditor();
            ExpandToggle.IsChecked = replaceMode;
        }
        else if ( replaceMode )
        {
            ExpandToggle.IsChecked = true;
        }

        // 現在のキャレット位置を基準に前後を検索する。
        _anchorOffset = _editor.SelectionStart;

        // 引数がなければ選択範囲を初期候補にする。正規表現モードでは選択文字列がそのまま式として
        // 解釈されないよう、エスケープして渡す。
        string candidate = string.IsNullOrEmpty( initialText ) ? _editor.SelectedText : initialText;
        // Only candidates of 1 to 200 characters with no line break are used. A multi-line
        // selection or a longer one leaves the previous search term in place.
        if ( candidate.Length > 0 && candidate.Length <= 200 && candidate.IndexOfAny( new[] { '\r', '\n' } ) < 0 )
        {
            FindBox.Text = RegexToggle.IsChecked == true ? Regex.Escape( candidate ) : candidate;
        }

        // Setting FindBox.Text above also schedules a debounced refresh through
        // FindBox_TextChanged. This synchronous Refresh stops that timer and selects the match
        // nearest the caret right away.
        Refresh( selectNearest: true );
        _adorner?.UpdateLayout();
        FocusFindBox();
        // The second focus attempt runs at Input priority, after the current input has been
        // handled. It refocuses only if neither box holds keyboard focus by then.
        Dispatcher.BeginInvoke( DispatcherPriority.Input, new Action( FocusFindBoxIfNeeded ) );
    }

    private void FocusFindBox()
    {
        FindBox.Focus();
        Keyboard.Focus( FindBox );
        FindBox.SelectAll();
    }

    private void FocusFindBoxIfNeeded()
    {
        if ( IsOpen && !FindBox.IsKeyboardFocusWithin && !ReplaceBox.IsKeyboardFocusWithin )
        {
            FocusFindBox();
        }
    }

    /// <summary>
    /// The timer is stopped before detaching so a pending tick cannot refresh a closed panel. The
    /// empty match list is then pushed to the renderer and ruler, and focus goes back to the
    /// editor.
    /// </summary>
    public void Close()
    {
        if ( !IsOpen )
        {
            return;
        }

        IsOpen = false;
        _refreshTimer.Stop();
        DetachFromEditor();
        _matches.Clear();
        _currentIndex = -1;
        UpdateHighlights();
        _editor.Focus();
    }

    public void FindNext() => Navigate( 1 );

    public void FindPrevious() => Navigate( -1 );

    private void AttachToEditor()
    {
        var layer = AdornerLayer.GetAdornerLayer( _editor );
        // Without an adorner layer this returns with IsOpen still false, so nothing is hooked and
        // a later Open tries to attach again.
        if ( layer == null )
        {
            return;
        }

        _adorner = new FindReplaceAdorner( _editor, this, _ruler );
        layer.Add( _adorner );
        _ruler.Attach();
        _editor.TextChanged += Editor_TextChanged;
        _editor.DocumentChanged += Editor_DocumentChanged;
        IsOpen = true;
    }

    private void DetachFromEditor()
    {
        _editor.TextChanged -= Editor_TextChanged;
        _editor.DocumentChanged -= Editor_DocumentChanged;
        _ruler.Detach();

        if ( _adorner != null )
        {
            // The adorner is removed from whichever layer currently parents it before Release is
            // called on it.
            if ( VisualTreeHelper.GetParent( _adorner ) is AdornerLayer layer )
            {
                layer.Remove( _adorner );
            }

            _adorner.Release();
            _adorner = null;
        }
    }

    /// <summary>
    /// Opens the panel first if it is closed. With no match selected, forward picks the first match
    /// starting at or after the selection end and backward picks the last match ending at or before
    /// the selection start, each wrapping to the other end. For example, with 4-character matches
    /// at offsets 10, 40 and 90 and the caret at 50, next gives 90 and previous gives 40.
    /// </summary>
    private void Navigate( int direction )
    {
        if ( !IsOpen )
        {
            Open( replaceMode: false );
        }

        // 検索条件を入力した直後のデバウンス待ち中にキー操作された場合は、対象が分からず無視されるため
        // その場で確定する。
        if ( _pendingSelectNearest || _refreshTimer.IsEnabled )
        {
            Refresh( selectNearest: false );
        }

        if ( _matches.Count == 0 )
        {
            return;
        }

        int index = IndexOfSelectedMatch();
        if ( index < 0 )
        {
            if ( direction > 0 )
            {
                int selectionEnd = _editor.SelectionStart + _editor.SelectionLength;
                index = _matches.FindIndex( m => m.Offset >= selectionEnd );
                index = index < 0 ? 0 : index;
            }
            else
            {
                int selectionStart = _editor.SelectionStart;
                index = _matches.FindLastIndex( m => m.Offset + m.Length <= selectionStart );
                index = index < 0 ? _matches.Count - 1 : index;
            }
        }
        else
        {
            // Adding the count before the modulo keeps the result non-negative. From index 0 with
            // direction -1 and 5 matches, (0 - 1 + 5) % 5 = 4, the last match.
            index = ( index + direction + _matches.Count ) % _matches.Count;
        }

        // Clears a replace-all message so the count text shows the position again.
        _message = null;
        SelectMatch( index );
    }

    /// <summary>
    /// The editor selection is the record of the current match: IndexOfSelectedMatch later recovers
    /// it from the exact offset and length set here.
    /// </summary>
    private void SelectMatch( int index )
    {
        _currentIndex = index;
        var match = _matches[index];
        _editor.Select( match.Offset, match.Length );
        _editor.TextArea.Caret.BringCaretToView();
        CenterOnOffset( match.Offset );
        EnsureMatchStartVisible( match.Offset );
        _anchorOffset = match.Offset;
        UpdateHighlights();
        UpdateCountText();
    }

    private void UpdateHighlights()
    {
        _renderer.Update( _matches, _currentIndex );
        _ruler.Update( _matches, _currentIndex );
        _editor.TextArea.TextView.InvalidateLayer( KnownLayer.Selection );
    }

    // BringCaretToView は一致が画面内にあれば何もしないため、画面の中央帯から外れた時だけ中央へ寄せる。
    private void CenterOnOffset( int offset )
    {
        var textView = _editor.TextArea.TextView;
        var document = textView.Document;
        if ( document == null || offset > document.TextLength )
        {
            return;
        }

        var line = document.GetLineByOffset( offset );
        double lineTop = textView.GetVisualTopByDocumentLine( line.LineNumber );
        double viewHeight = textView.ActualHeight;
        double viewTop = textView.VerticalOffset;
        if ( viewHeight <= 0 )
        {
            return;
        }
        // The band is the middle 60% of the view. With a 500-pixel viewport scrolled to 1000, a
        // line whose top lies between 1100 and 1400 stays put. Any other line is scrolled so its
        // top sits at mid-height.
        if ( lineTop < viewTop + viewHeight * 0.2 || lineTop > viewTop + viewHeight * 0.8 )
        {
            _editor.ScrollToVerticalOffset( Math.Max( 0, lineTop - viewHeight / 2 ) );
        }
    }

    private void EnsureMatchStartVisible( int offset )
    {
        var textView = _editor.TextArea.TextView;
        var document = textView.Document;
        if ( document == null || offset > document.TextLength )
        {
            return;
        }

        // Visual lines must be valid after the vertical scroll above before GetVisualPosition can
        // measure the match's horizontal position.
        textView.EnsureVisualLines();
        var location = document.GetLocation( offset );
        var point = textView.GetVisualPosition( new TextViewPosition( location ), VisualYPosition.LineTop );
        double viewLeft = _editor.HorizontalOffset;
        // Only a match starting left of the visible area is handled here. It is scrolled into view
        // with a 40-pixel margin before it.
        if ( point.X < viewLeft )
        {
            _editor.ScrollToHorizontalOffset( Math.Max( 0, point.X - 40 ) );
        }
    }

    /// <summary>
    /// Returns -1 for an empty selection. Otherwise it returns the match whose offset and length
    /// equal the selection exactly, so a selection covering only part of a match counts as none.
    /// </summary>
    private int IndexOfSelectedMatch()
    {
        int selectionStart = _editor.SelectionStart;
        int selectionLength = _editor.SelectionLength;
        if ( selectionLength == 0 )
        {
            return -1;
        }
        return _matches.FindIndex( m => m.Offset == selectionStart && m.Length == selectionLength );
    }

    /// <summary>
    /// Returns null with no error for an empty find box, and null with the parser message for an
    /// invalid pattern. Plain text is escaped unless regex mode is on. Multiline lets ^ and $ match
    /// at line breaks, and the 2-second timeout turns a runaway pattern into
    /// RegexMatchTimeoutException, which the callers catch.
    /// </summary>
    private Regex? BuildRegex( out string? error )
    {
        error = null;
        string text = FindBox.Text;
        if ( text.Length == 0 )
        {
            return null;
        }

        string pattern = RegexToggle.IsChecked == true ? text : Regex.Escape( text );
        if ( WordToggle.IsChecked == true )
        {
            // 前後に単語文字が続かない位置だけに一致させる。
            pattern = @"(?<!\w)(?:" + pattern + @")(?!\w)";
        }

        var options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if ( CaseToggle.IsChecked != true )
        {
            options |= RegexOptions.IgnoreCase;
        }

        try
        {
            return new Regex( pattern, options, TimeSpan.FromSeconds( 2 ) );
        }
        catch ( ArgumentException ex )
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Rescans the whole document from scratch. It resets every status value, recolours the find
    /// box border, and collects the matches. It then either selects the first match at or after
    /// _anchorOffset, wrapping to the first match, or keeps a current index only if the selection
    /// still equals a match.
    /// </summary>
    private void Refresh( bool selectNearest )
    {
        _refreshTimer.Stop();
        _pendingSelectNearest = false;
        _matches.Clear();
        _currentIndex = -1;
        _truncated = false;
        _timedOut = false;
        _message = null;

        var regex = BuildRegex( out _regexError );
        if ( _regexError != null )
        {
            FindBox.BorderBrush = System.Windows.Media.Brushes.IndianRed;
        }
        else
        {
            // The resource reference replaces the local red brush set on error and restores the
            // themed border.
            FindBox.SetResourceReference( Control.BorderBrushProperty, "ThemeBorderBrush" );
        }

        if ( regex != null )
        {
            CollectMatches( regex, _editor.Document.Text );
        }

        if ( selectNearest && _matches.Count > 0 )
        {
            // 基準位置以降で最初の一致を選ぶ。
            int index = _matches.FindIndex( m => m.Offset >= _anchorOffset );
            SelectMatch( index < 0 ? 0 : index );
            return;
        }

        // After an edit the old index no longer applies, so the current match is derived again
        // from the selection. It becomes -1 if the selection no longer equals a match.
        _currentIndex = IndexOfSelectedMatch();
        UpdateHighlights();
        UpdateCountText();
    }

    /// <summary>
    /// Zero-length matches, such as those of ^, are skipped. On a timeout, the matches found so far
    /// are kept and _timedOut is set.
    /// </summary>
    private void CollectMatches( Regex regex, string text )
    {
        try
        {
            for ( var match = regex.Match( text ); match.Success; match = match.NextMatch() )
            {
                if ( match.Length == 0 )
                {
                    continue;
                }
                // The check comes before the add, so _truncated is set only when a 20001st
                // non-empty match actually exists.
                if ( _matches.Count >= MaxMatches )
                {
                    _truncated = true;
                    break;
                }
                _matches.Add( new MatchRange( match.Index, match.Length ) );
            }
        }
        catch ( RegexMatchTimeoutException )
        {
            _timedOut = true;
        }
    }

    /// <summary>
    /// Chooses a single status in this priority: message, empty box, regex error, timeout, no
    /// results, count. For example, 57 matches with the third current read "3 / 57", and with none
    /// current "57 件". A timeout hides any partial count.
    /// </summary>
    private void UpdateCountText()
    {
        CountText.ToolTip = null;
        if ( _message != null )
        {
            CountText.Text = _message;
        }
        else if ( FindBox.Text.Length == 0 )
        {
            CountText.Text = string.Empty;
        }
        else if ( _regexError != null )
        {
            CountText.Text = "式が不正です";
            CountText.ToolTip = _regexError;
        }
        else if ( _timedOut )
        {
            CountText.Text = "時間切れ";
            CountText.ToolTip = "検索に時間がかかりすぎたため、中断しました。";
        }
        else if ( _matches.Count == 0 )
        {
            CountText.Text = "結果なし";
        }
        else
        {
            string total = _matches.Count.ToString() + ( _truncated ? "+" : string.Empty );
            CountText.Text = _currentIndex >= 0 ? ( _currentIndex + 1 ).ToString() + " / " + total : total + " 件";
        }
    }

    /// <summary>
    /// Replaces only when the selection is exactly a known match; otherwise it just moves to the
    /// next match, so a first press selects and a second replaces. Afterwards the anchor moves past
    /// the inserted text, so replacing "cat" at 10 with "tiger" anchors at 15 and Refresh selects
    /// the following match.
    /// </summary>
    private void ReplaceOne()
    {
        var regex = BuildRegex( out _ );
        if ( regex == null )
        {
            return;
        }

        if ( _refreshTimer.IsEnabled )
        {
            // A pending debounced refresh runs now, so the match list reflects the current text
            // before the selection is looked up.
            Refresh( selectNearest: false );
        }

        int index = IndexOfSelectedMatch();
        if ( index < 0 )
        {
            Navigate( 1 );
            return;
        }

        var match = _matches[index];
        string text = _editor.Document.Text;
        string replacement = BuildReplacement( regex, text, match );
        _editor.Document.Replace( match.Offset, match.Length, replacement );
        _anchorOffset = match.Offset + replacement.Length;
        Refresh( selectNearest: true );
    }

    /// <summary>
    /// Computes every replacement from a single text snapshot first, then applies them all in one
    /// undo group, so one undo reverts them all. This path is not limited by MaxMatches, and a
    /// timeout stops it before any edit is made.
    /// </summary>
    private void ReplaceAll()
    {
        var regex = BuildRegex( out _ );
        if ( regex == null )
        {
            return;
        }

        string text = _editor.Document.Text;
        var replacements = new List<( int Offset, int Length, string Replacement )>();
        bool regexMode = RegexToggle.IsChecked == true;
        string template = regexMode ? UnescapeReplacement( ReplaceBox.Text ) : ReplaceBox.Text;
        try
        {
            foreach ( Match match in regex.Matches( text ) )
            {
                if ( match.Length == 0 )
                {
                    continue;
                }
                // In regex mode the template is expanded per match, so group references such as $1
                // take that match's groups. In plain mode the text is inserted literally.
                string replacement = regexMode ? match.Result( template ) : template;
                replacements.Add( ( match.Index, match.Length, replacement ) );
            }
        }
        catch ( RegexMatchTimeoutException )
        {
            _timedOut = true;
            UpdateCountText();
            return;
        }

        if ( replacements.Count == 0 )
        {
            return;
        }

        var document = _editor.Document;
        document.UndoStack.StartUndoGroup();
        document.BeginUpdate();
        try
        {
            // 後ろから置換して前方の位置を狂わせない。
            for ( int i = replacements.Count - 1; i >= 0; i-- )
            {
                // With targets at offsets 5 and 20, replacing 20 first keeps offset 5 valid. Going
                // the other way, a longer replacement at 5 would shift the second target.
                document.Replace( replacements[ i ].Offset, replacements[ i ].Length, replacements[ i ].Replacement );
            }
        }
        finally
        {
            // The finally block closes the update and the undo group even if a Replace throws.
            document.EndUpdate();
            document.UndoStack.EndUndoGroup();
        }

        // Refresh clears _message, so the message is set after it and shown by a second
        // UpdateCountText.
        Refresh( selectNearest: false );
        _message = replacements.Count + " 件を置換しました";
        UpdateCountText();
    }

    /// <summary>
    /// Runs the regex again from the stored offset to get a Match object for expanding the
    /// template. If that match does not cover exactly the stored range, or it times out, the
    /// unexpanded template is inserted as is.
    /// </summary>
    private string BuildReplacement( Regex regex, string text, MatchRange range )
    {
        if ( RegexToggle.IsChecked != true )
        {
            return ReplaceBox.Text;
        }

        string template = UnescapeReplacement( ReplaceBox.Text );
        try
        {
            var match = regex.Match( text, range.Offset );
            if ( match.Success && match.Index == range.Offset && match.Length == range.Length )
            {
                return match.Result( template );
            }
        }
        catch ( RegexMatchTimeoutException )
        {
        }

        return template;
    }

    private string UnescapeReplacement( string text )
    {
        // The newline passed to ReplacementText.Unescape is "\r\n" if the document contains any
        // CRLF, otherwise "\n".
        string docNewLine = _editor.Document.Text.Contains( "\r\n" ) ? "\r\n" : "\n";
        return ReplacementText.Unescape( text, docNewLine );
    }

    /// <summary>
    /// Stopping before starting restarts the countdown, so the 150 ms are always measured from the
    /// latest call.
    /// </summary>
    private void ScheduleRefresh( bool selectNearest )
    {
        _pendingSelectNearest |= selectNearest;
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    private void RefreshTimer_Tick( object? sender, EventArgs e )
    {
        Refresh( _pendingSelectNearest );
    }

    private void Editor_TextChanged( object? sender, EventArgs e )
    {
        ScheduleRefresh( selectNearest: false );
    }

    private void Editor_DocumentChanged( object? sender, EventArgs e )
    {
        // A new document object makes the old offsets meaningless, so the anchor goes back to the
        // start.
        _anchorOffset = 0;
        ScheduleRefresh( selectNearest: false );
    }

    private void FindBox_TextChanged( object sender, TextChangedEventArgs e )
    {
        // While the panel is closed, changes to the box are ignored; Open runs its own Refresh.
        if ( IsOpen )
        {
            ScheduleRefresh( selectNearest: true );
        }
    }

    private void OptionToggle_Click( object sender, RoutedEventArgs e )
    {
        // Option changes refresh at once without the debounce, reselecting the match nearest the
        // anchor.
        Refresh( selectNearest: true );
        RestoreFocusAfterMouse();
    }

    private void ExpandToggle_Changed( object sender, RoutedEventArgs e )
    {
        ReplaceRow.Visibility = ExpandToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PreviousButton_Click( object sender, RoutedEventArgs e )
    {
        FindPrevious();
        RestoreFocusAfterMouse();
    }

    private void NextButton_Click( object sender, RoutedEventArgs e )
    {
        FindNext();
        RestoreFocusAfterMouse();
    }

    private void CloseButton_Click( object sender, RoutedEventArgs e ) => Close();

    private void ReplaceOneButton_Click( object sender, RoutedEventArgs e ) => ReplaceOne();

    private void ReplaceAllButton_Click( object sender, RoutedEventArgs e ) => ReplaceAll();

    private void Panel_PreviewMouseDown( object sender, MouseButtonEventArgs e )
    {
        // A mouse press clears the keyboard flag, so a button clicked with the mouse returns focus
        // to the find box, while a button used from the keyboard keeps focus.
        _keyboardInput = false;
    }

    private void RestoreFocusAfterMouse()
    {
        if ( !_keyboardInput )
        {
            FindBox.Focus();
        }
    }

    // 置換欄が開いている間は、展開ボタン → 検索欄 → 置換欄 → オプション → 前へ → 次へ → 閉じる
    // → 置換 → すべて置換 の順にフォーカスを移す。
    private bool MoveFocusInReplaceOrder( int direction )
    {
        if ( ReplaceRow.Visibility != Visibility.Visible )
        {
            return false;
        }

        // Returning false, either when the replace row is hidden or when focus is not on one of
        // these controls, leaves the Tab key unhandled, so WPF's default tab navigation applies.
        Control[] order =
        {
            ExpandToggle, FindBox, ReplaceBox, CaseToggle, WordToggle, RegexToggle,
            PreviousButton, NextButton, CloseButton, ReplaceOneButton, ReplaceAllButton
        };
        int index = Array.IndexOf( order, Keyboard.FocusedElement as Control );
        if ( index < 0 )
        {
            return false;
        }
        int next = ( index + direction + order.Length ) % order.Length;
        order[ next ].Focus();
        if ( order[ next ] is TextBox box )
        {
            box.SelectAll();
        }
        return true;
    }

    private void Panel_PreviewKeyDown( object sender, KeyEventArgs e )
    {
        _keyboardInput = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, which
        // Ctrl+Alt+Enter needs.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        bool shift = ( modifiers & ModifierKeys.Shift ) == ModifierKeys.Shift;

        if ( key == Key.Escape )
        {
            Close();
            e.Handled = true;
        }
        else if ( key == Key.F3 )
        {
            Navigate( shift ? -1 : 1 );
            e.Handled = true;
        }
        else if ( key == Key.Tab && ( modifiers & ( ModifierKeys.Control | ModifierKeys.Alt ) ) == 0 )
        {
            e.Handled = MoveFocusInReplaceOrder( shift ? -1 : 1 );
        }
        else if ( key == Key.Return )
        {
            // Ctrl+Alt+Enter replaces all from anywhere in the panel. Plain Enter replaces one in
            // the replace box and moves to a match in the find box, with Shift going backward.
            if ( modifiers == ( ModifierKeys.Control | ModifierKeys.Alt ) )
            {
                ReplaceAll();
                e.Handled = true;
            }
            else if ( ReplaceBox.IsKeyboardFocused )
            {
                ReplaceOne();
                e.Handled = true;
            }
            else if ( FindBox.IsKeyboardFocused )
            {
                Navigate( shift ? -1 : 1 );
                e.Handled = true;
            }
        }
    }
}
