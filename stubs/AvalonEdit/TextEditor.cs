// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// The display is a plain TextBox in a ScrollViewer, kept in step with the TextDocument both ways.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

/// <summary>Options of a <see cref="TextEditor"/>.</summary>
public sealed class TextEditorOptions
{
    /// <summary>Gets or sets whether the view may scroll past the last line (kept, not applied).</summary>
    public bool AllowScrollBelowDocument { get; set; }

    /// <summary>Gets or sets whether spaces are marked (kept, not drawn).</summary>
    public bool ShowSpaces { get; set; }

    /// <summary>Gets or sets whether tabs are marked (kept, not drawn).</summary>
    public bool ShowTabs { get; set; }

    /// <summary>Gets or sets whether the Tab key inserts spaces up to the next indentation stop.</summary>
    public bool ConvertTabsToSpaces { get; set; }

    public int IndentationSize { get; set; } = 4;
}

/// <summary>A position in the view: a 1-based line and column.</summary>
public readonly record struct TextViewPosition(int Line, int Column)
{
    /// <summary>Creates a position at <paramref name="location"/>.</summary>
    public TextViewPosition(TextLocation location)
        : this(location.Line, location.Column)
    {
    }
}

/// <summary>
/// Editing control for a <see cref="TextDocument"/>. Caret and selection are kept here by offset, so
/// they work before the template exists and while a document update is open.
/// </summary>
public class TextEditor : Control
{
    private TextDocument _document = new();
    private ScrollViewer? _scrollViewer;
    private TextBox? _textBox;
    private int _caretOffset;
    private int _selectionStart;
    private int _selectionLength;
    private bool _wordWrap;

    /// <summary>True while this editor writes into its TextBox, so the TextBox's events are not echoed.</summary>
    private bool _pushing;

    /// <summary>True while a TextBox edit is being copied into the document.</summary>
    private bool _pulling;

    public TextEditor()
    {
        TextArea = new TextArea(this);
        Template = CreateTemplate();
        HookDocument(_document);
    }

    /// <summary>Raised when the text of the current document changed.</summary>
    public event EventHandler? TextChanged;

    public event EventHandler? DocumentChanged;

    /// <summary>Gets or sets the edited document; switching puts the caret at the start.</summary>
    public TextDocument Document
    {
        get => _document;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(value, _document))
            {
                return;
            }

            UnhookDocument(_document);
            _document = value;
            HookDocument(value);
            LoadTextBox();
            _scrollViewer?.ScrollToHome();
            SetSelection(0, 0, 0, push: true);
            DocumentChanged?.Invoke(this, EventArgs.Empty);
            TextArea.TextView.OnVisualLinesChanged();
        }
    }

    /// <summary>Gets the text area, which holds the view and the caret.</summary>
    public TextArea TextArea { get; }

    public TextEditorOptions Options { get; } = new();

    /// <summary>Gets or sets the caret offset; setting it clears the selection.</summary>
    public int CaretOffset
    {
        get => _caretOffset;
        set
        {
            CheckOffset(value, nameof(value));
            SetSelection(value, value, 0, push: true);
        }
    }

    /// <summary>Gets the start of the selection, or the caret offset when nothing is selected.</summary>
    public int SelectionStart => _selectionStart;

    public int SelectionLength => _selectionLength;

    public string SelectedText => _document.GetText(_selectionStart, _selectionLength);

    /// <summary>Gets or sets whether long lines wrap at the right edge.</summary>
    public bool WordWrap
    {
        get => _wordWrap;
        set
        {
            _wordWrap = value;
            ApplyWordWrap();
        }
    }

    public static readonly DependencyProperty ShowLineNumbersProperty =
        DependencyProperty.Register(nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty LineNumbersForegroundProperty =
        DependencyProperty.Register(nameof(LineNumbersForeground), typeof(Brush), typeof(TextEditor), new FrameworkPropertyMetadata(Brushes.Gray));

    /// <summary>Gets or sets whether line numbers are shown (kept, not drawn).</summary>
    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    /// <summary>Gets or sets the brush of the line numbers (kept, not drawn).</summary>
    public Brush LineNumbersForeground
    {
        get => (Brush)GetValue(LineNumbersForegroundProperty);
        set => SetValue(LineNumbersForegroundProperty, value);
    }

    public double HorizontalOffset => _scrollViewer?.HorizontalOffset ?? 0;

    internal double VerticalOffset => _scrollViewer?.VerticalOffset ?? 0;

    /// <summary>Gets the height of the laid-out text, or 0 before layout.</summary>
    internal double TextHeight => _textBox?.ExtentHeight ?? 0;

    /// <summary>Selects <paramref name="length"/> characters at <paramref name="start"/>; the caret goes to the end.</summary>
    public void Select(int start, int length)
    {
        CheckOffset(start, nameof(start));
        if (length < 0 || start + length > _document.TextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, "The selection must lie in the document.");
        }

        SetSelection(start + length, start, length, push: true);
    }

    /// <summary>Scrolls so that the given 1-based line and column are visible.</summary>
    public void ScrollTo(int line, int column)
    {
        DocumentLine target = _document.GetLineByNumber(Math.Clamp(line, 1, _document.LineCount));
        BringOffsetIntoView(target.Offset + Math.Clamp(column - 1, 0, target.Length));
    }

    public void ScrollToHorizontalOffset(double offset) => _scrollViewer?.ScrollToHorizontalOffset(offset);

    public void ScrollToVerticalOffset(double offset) => _scrollViewer?.ScrollToVerticalOffset(offset);

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
        }

        if (_textBox is not null)
        {
            _textBox.TextChanged -= TextBox_Changed;
            _textBox.SelectionChanged -= TextBox_Changed;
            _textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            DataObject.RemovePastingHandler(_textBox, TextBox_Pasting);
        }

        _scrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
        _textBox = GetTemplateChild("PART_TextBox") as TextBox;
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
        }

        if (_textBox is not null)
        {
            _textBox.TextChanged += TextBox_Changed;
            _textBox.SelectionChanged += TextBox_Changed;
            _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            DataObject.AddPastingHandler(_textBox, TextBox_Pasting);
        }

        LoadTextBox();
        PushSelection();
        ApplyWordWrap();
        ApplySelectionBrush();
    }

    /// <summary>Inserts spaces for the Tab key when <see cref="TextEditorOptions.ConvertTabsToSpaces"/> is set.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && Options.ConvertTabsToSpaces && Options.IndentationSize > 0)
        {
            int column = _selectionStart - _document.GetLineByOffset(_selectionStart).Offset;
            ReplaceSelection(new string(' ', Options.IndentationSize - column % Options.IndentationSize));
            e.Handled = true;
        }
    }

    /// <summary>Inserts the document's own line break for Enter, as AvalonEdit does (the TextBox would insert CRLF).</summary>
    /// <remarks>On the inner TextBox, so the program's PreviewKeyDown on the editor sees Enter first.</remarks>
    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
        {
            ReplaceSelection(DocumentNewLine());
            e.Handled = true;
        }
    }

    /// <summary>Gives pasted text the document's line breaks.</summary>
    private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.UnicodeText) is string text)
        {
            string converted = text.ReplaceLineEndings(DocumentNewLine());
            if (converted != text)
            {
                e.DataObject = new DataObject(DataFormats.UnicodeText, converted);
            }
        }
    }

    private string DocumentNewLine() =>
        TextUtilities.GetNewLineFromDocument(_document, _document.GetLineByOffset(_selectionStart).LineNumber);

    /// <summary>Replaces the selection with <paramref name="text"/> and puts the caret after it.</summary>
    private void ReplaceSelection(string text)
    {
        int start = _selectionStart;
        _document.Replace(start, _selectionLength, text);
        CaretOffset = start + text.Length;
        BringOffsetIntoView(_caretOffset);
    }

    /// <summary>Passes keyboard focus on to the TextBox.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this) && _textBox is not null)
        {
            e.Handled = true;
            _textBox.Focus();
        }
    }

    /// <summary>Scrolls the character at <paramref name="offset"/> into view.</summary>
    internal void BringOffsetIntoView(int offset)
    {
        if (_textBox is null)
        {
            return;
        }

        _textBox.UpdateLayout();
        Rect rect = GetCharacterRect(offset);
        if (!rect.IsEmpty)
        {
            _textBox.BringIntoView(rect);
        }
    }

    /// <summary>Gets the box of the character at <paramref name="offset"/> in content coordinates, or Empty.</summary>
    internal Rect GetCharacterRect(int offset)
    {
        if (_textBox is null || _document.IsInUpdate)
        {
            return Rect.Empty;
        }

        try
        {
            return _textBox.GetRectFromCharacterIndex(Math.Clamp(offset, 0, _document.TextLength));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
        {
            return Rect.Empty;
        }
    }

    internal void UpdateTextLayout() => _textBox?.UpdateLayout();

    /// <summary>Applies <see cref="Editing.TextArea.SelectionBrush"/> to the TextBox.</summary>
    internal void ApplySelectionBrush() =>
        _textBox?.SetValue(TextBoxBase.SelectionBrushProperty, TextArea.SelectionBrush ?? SystemColors.HighlightBrush);

    private static ControlTemplate CreateTemplate()
    {
        var textBox = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
        textBox.SetValue(TextBoxBase.AcceptsReturnProperty, true);
        textBox.SetValue(TextBoxBase.AcceptsTabProperty, true);
        textBox.SetValue(BorderThicknessProperty, new Thickness(0));
        textBox.SetValue(BackgroundProperty, Brushes.Transparent);
        textBox.SetValue(ForegroundProperty, new TemplateBindingExtension(ForegroundProperty));
        textBox.SetValue(PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        textBox.SetValue(TextBoxBase.CaretBrushProperty, new TemplateBindingExtension(ForegroundProperty));
        textBox.SetValue(TextBoxBase.IsInactiveSelectionHighlightEnabledProperty, true);

        var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ScrollViewer");
        scrollViewer.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scrollViewer.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scrollViewer.SetValue(FocusableProperty, false);
        scrollViewer.AppendChild(textBox);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.AppendChild(scrollViewer);

        return new ControlTemplate(typeof(TextEditor)) { VisualTree = border };
    }

    /// <summary>Finds where a text differs from another: the changed range in the old one and the new length.</summary>
    private static (int Start, int Removed, int Inserted) Diff(string oldText, string newText)
    {
        int limit = Math.Min(oldText.Length, newText.Length);
        int start = oldText.AsSpan(0, limit).CommonPrefixLength(newText.AsSpan(0, limit));
        int end = 0;
        while (end < limit - start && oldText[oldText.Length - 1 - end] == newText[newText.Length - 1 - end])
        {
            end++;
        }

        return (start, oldText.Length - start - end, newText.Length - start - end);
    }

    /// <summary>Moves an offset over a change, as AvalonEdit's caret does: an insertion at it pushes it on.</summary>
    private static int MapOffset(int position, int offset, int removed, int inserted, bool stayBeforeInsertion)
    {
        if (position < offset || (position == offset && removed == 0 && stayBeforeInsertion))
        {
            return position;
        }

        return position <= offset + removed ? offset + inserted : position - removed + inserted;
    }

    private void CheckOffset(int offset, string name)
    {
        if (offset < 0 || offset > _document.TextLength)
        {
            throw new ArgumentOutOfRangeException(name, offset, $"Must be between 0 and {_document.TextLength}.");
        }
    }

    private void HookDocument(TextDocument document)
    {
        document.Changed += Document_Changed;
        document.TextChanged += Document_TextChanged;
    }

    private void UnhookDocument(TextDocument document)
    {
        document.Changed -= Document_Changed;
        document.TextChanged -= Document_TextChanged;
    }

    /// <summary>Sets caret and selection, raising the caret and selection events for what changed.</summary>
    private void SetSelection(int caret, int start, int length, bool push)
    {
        int textLength = _document.TextLength;
        caret = Math.Clamp(caret, 0, textLength);
        start = Math.Clamp(start, 0, textLength);
        length = Math.Clamp(length, 0, textLength - start);
        if (length == 0)
        {
            start = caret;
        }

        bool caretMoved = caret != _caretOffset;
        bool selectionChanged = start != _selectionStart || length != _selectionLength;
        (_caretOffset, _selectionStart, _selectionLength) = (caret, start, length);
        if (push)
        {
            PushSelection();
        }

        if (caretMoved)
        {
            TextArea.Caret.OnPositionChanged();
        }

        if (selectionChanged)
        {
            TextArea.OnSelectionChanged();
        }
    }

    private void Document_Changed(int offset, int removed, int inserted)
    {
        if (_pulling)
        {
            return;
        }

        int start = MapOffset(_selectionStart, offset, removed, inserted, stayBeforeInsertion: false);
        int end = MapOffset(_selectionStart + _selectionLength, offset, removed, inserted, stayBeforeInsertion: true);
        int caret = MapOffset(_caretOffset, offset, removed, inserted, stayBeforeInsertion: false);
        SetSelection(caret, start, end - start, push: false);
    }

    private void Document_TextChanged(object? sender, EventArgs e)
    {
        if (_pulling)
        {
            ReadSelection();
        }
        else
        {
            PushText();
        }

        TextChanged?.Invoke(this, EventArgs.Empty);
        TextArea.TextView.OnVisualLinesChanged();
    }

    /// <summary>Puts the whole document text into the TextBox, without TextBox undo history.</summary>
    private void LoadTextBox()
    {
        WhilePushing(textBox =>
        {
            textBox.IsUndoEnabled = false;
            textBox.Text = _document.Text;
            textBox.IsUndoEnabled = true;
        });
    }

    /// <summary>Copies a document change into the TextBox as one edit of the differing range.</summary>
    private void PushText()
    {
        if (_textBox is null)
        {
            return;
        }

        string boxText = _textBox.Text;
        string docText = _document.Text;
        if (boxText != docText)
        {
            var (start, removed, inserted) = Diff(boxText, docText);
            WhilePushing(textBox =>
            {
                textBox.Select(start, removed);
                textBox.SelectedText = docText.Substring(start, inserted);
            });

            // TextBox.Select never ends inside "\r\n" or a surrogate pair, so such a patch can miss: load it whole.
            if (_textBox.Text != docText)
            {
                LoadTextBox();
            }
        }

        PushSelection();
    }

    /// <summary>Shows caret and selection in the TextBox, unless its text is behind an open update.</summary>
    private void PushSelection()
    {
        if (!_document.IsInUpdate && !_pulling)
        {
            WhilePushing(textBox => textBox.Select(_selectionLength > 0 ? _selectionStart : _caretOffset, _selectionLength));
        }
    }

    /// <summary>Runs a write into the TextBox (if there is one) with its events muted.</summary>
    private void WhilePushing(Action<TextBox> write)
    {
        if (_textBox is null)
        {
            return;
        }

        _pushing = true;
        try
        {
            write(_textBox);
        }
        finally
        {
            _pushing = false;
        }
    }

    /// <summary>Copies a TextBox edit into the document as one replacement of the differing range, if any.</summary>
    private bool PullText()
    {
        if (_textBox is null || _document.IsInUpdate)
        {
            return false;
        }

        string boxText = _textBox.Text;
        string docText = _document.Text;
        if (boxText == docText)
        {
            return false;
        }

        var (start, removed, inserted) = Diff(docText, boxText);
        _pulling = true;
        try
        {
            _document.Replace(start, removed, boxText.Substring(start, inserted));
        }
        finally
        {
            _pulling = false;
        }

        // TextChanged handlers may have changed the document or moved the caret meanwhile.
        PushText();
        BringOffsetIntoView(_caretOffset);
        return true;
    }

    /// <summary>Reads the TextBox's selection; the caret is its moving end (the end when the start stayed put).</summary>
    private void ReadSelection()
    {
        if (_textBox is not null)
        {
            int start = _textBox.SelectionStart;
            int length = _textBox.SelectionLength;
            int caret = length > 0 && start == _selectionStart ? start + length : start;
            SetSelection(caret, start, length, push: false);
        }
    }

    /// <summary>Copies a user's edit or selection; the TextBox may report the selection before its text.</summary>
    private void TextBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_pushing && !PullText())
        {
            ReadSelection();
        }
    }

    private void ApplyWordWrap()
    {
        if (_textBox is not null)
        {
            _textBox.TextWrapping = _wordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        if (_scrollViewer is not null)
        {
            _scrollViewer.HorizontalScrollBarVisibility = _wordWrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }
    }

    private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, _scrollViewer))
        {
            return;
        }

        if (e.HorizontalChange != 0 || e.VerticalChange != 0)
        {
            TextArea.TextView.OnScrollOffsetChanged();
        }

        TextArea.TextView.OnVisualLinesChanged();
    }
}
