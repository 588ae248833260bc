/*
 * Holds the state objects behind the tabs and the file tree. DocumentTab wraps one AvalonEdit
 * TextDocument and derives its dirty flag from the undo stack's original-file marker. It records
 * the file's write time and length so a later HasChangedOnDisk call can detect edits made outside
 * the editor, and it tracks whether the file has gone missing. Name, Title and ToolTip are
 * computed, so each setter that affects them raises PropertyChanged for them too. TabGroup keeps a
 * group's tabs, its explorer tree, its root folder and its layout settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace IxviNor;

/// <summary>
/// 1つのタブ(=1つの文書)。本文は <see cref="Document" />(AvalonEdit の文書)。
/// 未保存の変更、ファイルの所在、外部での変更の判定と、閲覧位置の記録を持つ。
/// </summary>
public sealed class DocumentTab : INotifyPropertyChanged
{
    private string? _filePath;
    private bool _isDirty;
    private bool _isLocked;
    private bool _isMissing;
    private DateTime? _fileTimestampUtc;
    private long _fileLength;
    /// <summary>
    /// Used until SetEncoding replaces it, along with the "UTF-8" name below.
    /// </summary>
    private Encoding _encoding = TextFileEncoding.CreateDefaultEncoding();

    public DocumentTab(string? filePath, string text, int untitledIndex)
    {
        _filePath = filePath;
        UntitledIndex = untitledIndex;
        Document = new TextDocument(text);
        // Both handlers are needed: TextChanged covers edits, while the undo stack event covers
        // reaching or leaving the saved state through undo, redo or MarkClean.
        Document.TextChanged += Document_TextChanged;
        Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        // Takes the baseline at construction so HasChangedOnDisk has something to compare against;
        // an untitled tab gets no baseline.
        UpdateFileStamp();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public TextDocument Document { get; }

    public Encoding Encoding => _encoding;

    public string EncodingName { get; private set; } = "UTF-8";

    public string LineEnding { get; private set; } = "CRLF";

    /// <summary>
    /// Raises no PropertyChanged, as with RefreshLineEnding, so anything showing the encoding or
    /// line ending must be refreshed by the caller.
    /// </summary>
    public void SetEncoding(Encoding encoding, string name)
    {
        _encoding = encoding;
        EncodingName = name;
    }

    public void RefreshLineEnding()
    {
        // Reads the whole text on each call, so it is meant for load and save rather than every
        // keystroke.
        LineEnding = TextFileEncoding.DetectLineEnding(Document.Text);
    }

    /// <summary>記録した閲覧位置(キャレット行)。0 なら記録なし。</summary>
    public int ViewCaretLine { get; private set; }

    public int ViewCaretColumn { get; private set; } = 1;

    public double ViewTopLine { get; private set; } = 1d;

    /// <summary>
    /// ViewCaretLine starts at 0, so a tab reports no saved view until SetViewState is called with
    /// a line of 1 or more.
    /// </summary>
    public bool HasViewState => ViewCaretLine > 0;

    public void SetViewState(int caretLine, int caretColumn, double topLine)
    {
        ViewCaretLine = caretLine;
        ViewCaretColumn = caretColumn;
        ViewTopLine = topLine;
    }

    public int UntitledIndex { get; }

    public string? FilePath
    {
        get => _filePath;
        set
        {
            if (_filePath == value)
            {
                return;
            }
            // Name, Title and ToolTip are all computed from the path, so each is announced along
            // with FilePath.
            _filePath = value;
            OnPropertyChanged(nameof(FilePath));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    public bool IsMissing
    {
        get => _isMissing;
        // Only UpdateFileStamp and RefreshMissing change this; both clear IsMissingNotified when
        // the file is found again.
        private set
        {
            if (_isMissing == value)
            {
                return;
            }
            _isMissing = value;
            OnPropertyChanged(nameof(IsMissing));
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    /// <summary>ファイルが見つからないことを通知済みか。</summary>
    public bool IsMissingNotified { get; set; }

    public bool IsDirty
    {
        get => _isDirty;
        // Never set from outside; it always follows the undo stack's IsOriginalFile, through the
        // two handlers and MarkClean.
        private set
        {
            if (_isDirty == value)
            {
                return;
            }
            _isDirty = value;
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value)
            {
                return;
            }
            _isLocked = value;
            OnPropertyChanged(nameof(IsLocked));
        }
    }

    /// <summary>
    /// An untitled tab uses its index, for example index 3 gives "無題 3".
    /// </summary>
    public string Name => _filePath == null ? $"無題 {UntitledIndex}" : Path.GetFileName(_filePath);

    public string Title => _isDirty ? Name + " ●" : Name;

    public string ToolTip
    {
        get
        {
            if (_filePath == null)
            {
                return Name;
            }
            if (!_isMissing)
            {
                return _filePath;
            }
            return _filePath + "\n(ファイルが見つかりません。削除または移動されました)";
        }
    }

    /// <summary>ファイルの更新日時とサイズを記録し直す。</summary>
    public void UpdateFileStamp()
    {
        // Cleared first so a missing or unreadable file leaves no baseline, which makes
        // HasChangedOnDisk return false until a later stamp succeeds; a missing file does not set
        // IsMissing here.
        _fileTimestampUtc = null;
        _fileLength = 0L;
        if (_filePath == null)
        {
            return;
        }
        try
        {
            FileInfo info = new(_filePath);
            if (info.Exists)
            {
                _fileTimestampUtc = info.LastWriteTimeUtc;
                _fileLength = info.Length;
                IsMissing = false;
                IsMissingNotified = false;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void RefreshMissing()
    {
        if (_filePath == null)
        {
            return;
        }
        if (File.Exists(_filePath))
        {
            IsMissing = false;
            IsMissingNotified = false;
            return;
        }
        // IsMissingNotified is left as it is, so a missing file is flagged once and not
        // re-notified on each check.
        IsMissing = true;
    }

    /// <summary>
    /// 記録した時点からファイルが外部で変更されたか。書込中の可能性がある直近 300 ms 以内の変更は
    /// まだ変更とみなさない。
    /// </summary>
    public bool HasChangedOnDisk()
    {
        if (_filePath == null || !_fileTimestampUtc.HasValue)
        {
            return false;
        }
        try
        {
            FileInfo info = new(_filePath);
            if (!info.Exists)
            {
                return false;
            }
            // Both write time and length must match to count as unchanged.
            if (info.LastWriteTimeUtc == _fileTimestampUtc && info.Length == _fileLength)
            {
                return false;
            }
            // For a file written 100 ms ago the age is under 300 ms and this returns false, so a
            // later check reports it; a write time in the future gives a negative age and counts
            // as changed at once.
            TimeSpan age = DateTime.UtcNow - info.LastWriteTimeUtc;
            return age < TimeSpan.Zero || age >= TimeSpan.FromMilliseconds(300);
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

    public void MarkClean()
    {
        // Setting the original-file mark also raises IsOriginalFile on the undo stack; IsDirty is
        // set directly as well, so the flag is cleared even if that event does not reach the
        // handler.
        Document.UndoStack.MarkAsOriginalFile();
        IsDirty = false;
    }

    private void Document_TextChanged(object? sender, EventArgs e)
    {
        IsDirty = !Document.UndoStack.IsOriginalFile;
    }

    private void UndoStack_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only this property matters; other undo stack changes such as CanUndo leave the dirty
        // flag alone.
        if (e.PropertyName == "IsOriginalFile")
        {
            IsDirty = !Document.UndoStack.IsOriginalFile;
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>ファイルツリーの1項目。</summary>
public sealed class FileNodeInfo
{
    public FileNodeInfo(string path, bool isDirectory)
    {
        Path = path;
        IsDirectory = isDirectory;
    }

    public string Path { get; }

    public bool IsDirectory { get; }

    public bool IsLoaded { get; set; }
}

/// <summary>タブのまとまり(グループ)。表示部の配置とルートフォルダを持つ。</summary>
public sealed class TabGroup : INotifyPropertyChanged
{
    private string _name;
    private string? _rootFolder;

    public TabGroup(string name, bool isNameCustom, System.Windows.Controls.TreeView explorerTree)
    {
        _name = name;
        IsNameCustom = isNameCustom;
        ExplorerTree = explorerTree;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DocumentTab> Tabs { get; } = new();

    public System.Windows.Controls.TreeView ExplorerTree { get; }

    public DocumentTab? SelectedTab { get; set; }

    public bool IsNameCustom { get; set; }

    public SplitOrientation Orientation { get; set; }

    public SecondaryMode SecondaryMode { get; set; }

    public DocumentTab? PinnedTab { get; set; }

    /// <summary>
    /// Null means no ratio has been set for this group.
    /// </summary>
    public double? EditorWidthRatio { get; set; }

    public bool IsSecondaryVisible { get; set; } = true;

    public bool IsExplorerVisible { get; set; } = true;

    public bool IsOutlineVisible { get; set; }

    public bool IsTabListVisible { get; set; }

    public double OutlineRatio { get; set; } = 0.4;

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value)
            {
                return;
            }
            _name = value;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    public string? RootFolder
    {
        get => _rootFolder;
        set
        {
            if (_rootFolder == value)
            {
                return;
            }
            _rootFolder = value;
            OnPropertyChanged(nameof(RootFolder));
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    /// <summary>
    /// Shows the root folder when one is set, otherwise the group name.
    /// </summary>
    public string ToolTip => _rootFolder ?? _name;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
