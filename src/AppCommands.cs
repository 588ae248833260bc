/*
 * Declares the program's routed UI commands as shared static instances. Each one carries its menu
 * text, a name taken from its field via nameof, and AppCommands as its owner type; most also carry
 * default keyboard shortcuts. A command does nothing by itself: an element must bind it with a
 * CommandBinding to supply its handlers, and its gestures only fire while focus is inside that
 * element's scope.
 */
using System.Windows.Input;

namespace IxviNor;

public static class AppCommands
{
    public static readonly RoutedUICommand OpenFolder = new(
        "フォルダを開く", nameof(OpenFolder), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.O, ModifierKeys.Control | ModifierKeys.Shift) });

    public static readonly RoutedUICommand ToggleExplorer = new(
        "エクスプローラ", nameof(ToggleExplorer), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.B, ModifierKeys.Control) });

    public static readonly RoutedUICommand RefreshExplorer = new(
        "エクスプローラを更新", nameof(RefreshExplorer), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.F5) });

    /// <summary>
    /// Ctrl+W closes a tab and Ctrl+Shift+W (CloseGroup) closes a group, so these two gestures
    /// differ only by Shift.
    /// </summary>
    public static readonly RoutedUICommand CloseTab = new(
        "タブを閉じる", nameof(CloseTab), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.W, ModifierKeys.Control) });

    /// <summary>
    /// There is no gesture collection here, so this command is reached only through a menu item,
    /// button or other bound source. The same holds for CloseOtherTabs, CloseAllTabs and
    /// RenameGroup.
    /// </summary>
    public static readonly RoutedUICommand ReloadFile = new(
        "再読み込み", nameof(ReloadFile), typeof(AppCommands));

    public static readonly RoutedUICommand ToggleTabLock = new(
        "タブのロック切り替え", nameof(ToggleTabLock), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.L, ModifierKeys.Control | ModifierKeys.Shift) });

    public static readonly RoutedUICommand CloseOtherTabs = new(
        "他のタブを閉じる", nameof(CloseOtherTabs), typeof(AppCommands));

    public static readonly RoutedUICommand CloseAllTabs = new(
        "すべてのタブを閉じる", nameof(CloseAllTabs), typeof(AppCommands));

    public static readonly RoutedUICommand NewGroup = new(
        "新しいグループ", nameof(NewGroup), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.T, ModifierKeys.Control | ModifierKeys.Shift) });

    public static readonly RoutedUICommand CloseGroup = new(
        "グループを閉じる", nameof(CloseGroup), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.W, ModifierKeys.Control | ModifierKeys.Shift) });

    public static readonly RoutedUICommand RenameGroup = new(
        "グループ名の変更", nameof(RenameGroup), typeof(AppCommands));

    /// <summary>
    /// The main-keyboard gesture comes first and has an explicit display string. A menu item bound
    /// to this command shows the first gesture's text, so that string decides what the user sees.
    /// </summary>
    public static readonly RoutedUICommand IncreaseFontSize = new(
        "フォントを拡大", nameof(IncreaseFontSize), typeof(AppCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.OemPlus, ModifierKeys.Control, "Ctrl+;"),
            new KeyGesture(Key.Add, ModifierKeys.Control),
        });

    public static readonly RoutedUICommand DecreaseFontSize = new(
        "フォントを縮小", nameof(DecreaseFontSize), typeof(AppCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.OemMinus, ModifierKeys.Control, "Ctrl+-"),
            new KeyGesture(Key.Subtract, ModifierKeys.Control),
        });

    /// <summary>
    /// Here the keypad gesture is listed first, so "Ctrl+NumPad0" is the text a menu shows. Ctrl+0
    /// on the main row still triggers the command.
    /// </summary>
    public static readonly RoutedUICommand ResetFontSize = new(
        "フォントサイズを既定に戻す", nameof(ResetFontSize), typeof(AppCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.NumPad0, ModifierKeys.Control, "Ctrl+NumPad0"),
            new KeyGesture(Key.D0, ModifierKeys.Control),
        });

    public static readonly RoutedUICommand TogglePreview = new(
        "プレビュー", nameof(TogglePreview), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.V, ModifierKeys.Control | ModifierKeys.Shift) });

    /// <summary>
    /// This uses Alt+Z rather than a Ctrl chord, so it does not take Ctrl+Z from text boxes.
    /// </summary>
    public static readonly RoutedUICommand ToggleWordWrap = new(
        "右端で折り返す", nameof(ToggleWordWrap), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.Z, ModifierKeys.Alt) });

    /// <summary>
    /// These use the Shift variants of Ctrl+F and Ctrl+H, so the unshifted keys stay free for the
    /// focused control.
    /// </summary>
    public static readonly RoutedUICommand FindInFiles = new(
        "フォルダ内を検索", nameof(FindInFiles), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.F, ModifierKeys.Control | ModifierKeys.Shift) });

    public static readonly RoutedUICommand ReplaceInFiles = new(
        "フォルダ内を置換", nameof(ReplaceInFiles), typeof(AppCommands),
        new InputGestureCollection { new KeyGesture(Key.H, ModifierKeys.Control | ModifierKeys.Shift) });
}
