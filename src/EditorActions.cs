/*
 * Builds a fixed set of Markdown editing commands and exposes them in two ways: a key lookup for
 * shortcuts and a list of WPF menu controls. Each command bundles a menu label, the gesture text
 * shown beside it, a key with exact modifiers, and a delegate that edits a TextEditor and returns
 * optional status text. FindShortcut searches only the commands that have a key binding, so
 * commands built with Key.None can be reached only through the menu. Neither path runs a command:
 * menu clicks hand the command to a caller-supplied callback, and FindShortcut returns it to the
 * caller, who invokes Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;

namespace IxviNor;

/// <summary>編集用の機能1件を表します。</summary>
public sealed class EditorAction
{
    /// <summary>機能を初期化します。</summary>
    /// <param name="header">メニューに表示する名前です。</param>
    /// <param name="gestureText">メニューに表示する入力ジェスチャの説明です。</param>
    /// <param name="key">入力ジェスチャのキーです。</param>
    /// <param name="modifiers">入力ジェスチャの修飾キーです。</param>
    /// <param name="run">機能を実行し、結果のステータス文を返す処理です。</param>
    public EditorAction(string header, string? gestureText, Key key, ModifierKeys modifiers, Func<TextEditor, string?> run)
    {
        // Values are stored without checks. Key.None with ModifierKeys.None is the convention for
        // a command that has no shortcut.
        Header = header;
        GestureText = gestureText;
        Key = key;
        Modifiers = modifiers;
        Run = run;
    }

    /// <summary>メニューに表示する名前を取得します。</summary>
    public string Header { get; }

    /// <summary>メニューに表示する入力ジェスチャの説明を取得します。</summary>
    public string? GestureText { get; }

    /// <summary>入力ジェスチャのキーを取得します。</summary>
    public Key Key { get; }

    /// <summary>入力ジェスチャの修飾キーを取得します。</summary>
    public ModifierKeys Modifiers { get; }

    /// <summary>機能を実行し、結果のステータス文を返す処理を取得します。</summary>
    public Func<TextEditor, string?> Run { get; }
}

/// <summary>
/// Markdown 編集用の機能の一覧です。
/// </summary>
public static class EditorActions
{
    /// <summary>目次を挿入する機能を取得します。</summary>
    public static EditorAction InsertTableOfContents => InsertToc;

    /// <summary>
    /// Static readonly fields are initialized in declaration order. InsertTableOfContents is
    /// expression-bodied and reads InsertToc only when accessed, so its position above InsertToc
    /// does no harm.
    /// </summary>
    private static readonly EditorAction Bold = new(
        "太字", "Ctrl+Shift+B", Key.B, ModifierKeys.Control | ModifierKeys.Shift, MarkdownEditing.ToggleBold);

    private static readonly EditorAction Italic = new(
        "斜体", "Ctrl+I", Key.I, ModifierKeys.Control, MarkdownEditing.ToggleItalic);

    private static readonly EditorAction Strikethrough = new(
        "取り消し線", "Ctrl+Shift+X", Key.X, ModifierKeys.Control | ModifierKeys.Shift, MarkdownEditing.ToggleStrikethrough);

    private static readonly EditorAction InlineCode = new(
        "インラインコード", "Ctrl+Shift+C", Key.C, ModifierKeys.Control | ModifierKeys.Shift, MarkdownEditing.ToggleInlineCode);

    private static readonly EditorAction Link = new(
        "リンク", "Ctrl+K", Key.K, ModifierKeys.Control, MarkdownEditing.InsertLink);

    /// <summary>
    /// This command and the others created with Key.None are left out of AllWithShortcut, so
    /// FindShortcut never returns them.
    /// </summary>
    private static readonly EditorAction Quote = new(
        "引用", null, Key.None, ModifierKeys.None, MarkdownEditing.ToggleQuote);

    private static readonly EditorAction BulletList = new(
        "箇条書き", null, Key.None, ModifierKeys.None, MarkdownEditing.ToggleBulletList);

    private static readonly EditorAction NumberedList = new(
        "番号付きリスト", null, Key.None, ModifierKeys.None, MarkdownEditing.ToggleNumberedList);

    private static readonly EditorAction Checklist = new(
        "チェックリスト", null, Key.None, ModifierKeys.None, MarkdownEditing.ToggleChecklist);

    /// <summary>
    /// InlineCode (Ctrl+Shift+C) also uses Key.C, but FindShortcut compares the modifiers exactly,
    /// so Alt+C reaches only this command.
    /// </summary>
    private static readonly EditorAction ToggleCheckbox = new(
        "チェックボックスを切り替え", "Alt+C", Key.C, ModifierKeys.Alt, MarkdownEditing.ToggleCheckbox);

    private static readonly EditorAction CodeBlock = new(
        "コードブロック", null, Key.None, ModifierKeys.None, MarkdownEditing.InsertCodeBlock);

    private static readonly EditorAction FormatTable = new(
        "表を整形", "Shift+Alt+F", Key.F, ModifierKeys.Shift | ModifierKeys.Alt, MarkdownEditing.FormatTable);

    private static readonly EditorAction InsertToc = new(
        "目次を挿入", "Ctrl+Alt+T", Key.T, ModifierKeys.Control | ModifierKeys.Alt, TableOfContents.Insert);

    private static readonly EditorAction ClearHeading = new(
        "見出しを解除", null, Key.None, ModifierKeys.None, MarkdownEditing.ClearHeading);

    /// <summary>
    /// Levels 1 to 6 give six commands bound to Ctrl+1 through Ctrl+6, in level order. The menu
    /// lists them in that same order.
    /// </summary>
    private static readonly EditorAction[] Headings =
        Enumerable.Range(1, 6).Select(CreateHeadingAction).ToArray();

    /// <summary>ショートカットを持つ機能の一覧を返します。</summary>
    private static IEnumerable<EditorAction> AllWithShortcut =>
        new[] { Bold, Italic, Strikethrough, InlineCode, Link, ToggleCheckbox, FormatTable, InsertToc }
            .Concat(Headings);

    /// <summary>見出しを設定する機能を作ります。</summary>
    /// <param name="level">見出しの階層です。1 から 6 です。</param>
    /// <returns>見出しを設定する機能です。</returns>
    private static EditorAction CreateHeadingAction(int level)
    {
        // This relies on Key.D1 through Key.D6 being consecutive enum values. For example, level 3
        // gives Key.D3. Number-pad keys are different Key values and do not match.
        Key key = Key.D1 + level - 1;
        // The lambda captures its own level parameter, so each heading command sets the level it
        // was created for.
        return new EditorAction(
            $"見出し {level}",
            $"Ctrl+{level}",
            key,
            ModifierKeys.Control,
            editor => MarkdownEditing.SetHeading(editor, level));
    }

    /// <summary>キーと修飾キーから割り当てられている機能を返します。</summary>
    /// <param name="key">押下されたキーです。</param>
    /// <param name="modifiers">押下された修飾キーです。</param>
    /// <returns>割り当てがあるときはその機能、ないとき <c>null</c> を返します。</returns>
    public static EditorAction? FindShortcut(Key key, ModifierKeys modifiers)
    {
        // The modifier test is exact equality. Ctrl+Shift+B finds Bold, but Ctrl+B finds nothing
        // and returns null. AllWithShortcut builds a new sequence on each call, and if two
        // commands shared a binding, the earlier one in that sequence would win.
        return AllWithShortcut.FirstOrDefault(a => a.Key == key && a.Modifiers == modifiers);
    }

    /// <summary>メニュー用の項目一覧を返します。</summary>
    /// <param name="invoke">メニュー項目が押されたときに呼ぶ処理です。</param>
    /// <returns>メニュー項目の一覧です。</returns>
    public static List<Control> BuildMenuItems(Action<EditorAction> invoke)
    {
        // Each call creates new controls, so the result can be placed in a fresh menu every time.
        // Separators split the menu into inline formatting, block formatting, and document tools.
        var items = new List<Control>
        {
            CreateItem(Bold, invoke),
            CreateItem(Italic, invoke),
            CreateItem(Strikethrough, invoke),
            CreateItem(InlineCode, invoke),
            CreateItem(Link, invoke),
            new Separator(),
        };

        // The heading commands and ClearHeading go into this submenu rather than the top-level
        // list.
        var heading = new MenuItem { Header = "見出し" };
        foreach (EditorAction action in Headings)
        {
            heading.Items.Add(CreateItem(action, invoke));
        }

        heading.Items.Add(new Separator());
        heading.Items.Add(CreateItem(ClearHeading, invoke));
        items.Add(heading);

        items.Add(CreateItem(Quote, invoke));
        items.Add(CreateItem(BulletList, invoke));
        items.Add(CreateItem(NumberedList, invoke));
        items.Add(CreateItem(Checklist, invoke));
        // ToggleCheckbox appears both here and among the shortcuts. The block commands above it
        // have no binding.
        items.Add(CreateItem(ToggleCheckbox, invoke));
        items.Add(CreateItem(CodeBlock, invoke));
        items.Add(new Separator());
        items.Add(CreateItem(FormatTable, invoke));
        items.Add(CreateItem(InsertToc, invoke));

        return items;
    }

    /// <summary>メニュー項目を作ります。</summary>
    /// <param name="action">対応する機能です。</param>
    /// <param name="invoke">押されたときに呼ぶ処理です。</param>
    /// <returns>メニュー項目です。</returns>
    private static MenuItem CreateItem(EditorAction action, Action<EditorAction> invoke)
    {
        var item = new MenuItem { Header = action.Header, InputGestureText = action.GestureText };
        // The click handler does not run the command. It passes the command to the callback, which
        // decides how to apply Run and what to do with its status text.
        item.Click += (_, _) => invoke(action);
        return item;
    }
}
