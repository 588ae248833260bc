/*
 * Lets the user edit every application setting in a dialog. The constructor copies a
 * SettingsValues into the controls, and OkButton_Click reads them back, both using the current
 * culture. The OK handler checks the numeric and color fields in turn through the TryRead helpers.
 * The first field that fails goes to ShowInvalid, which warns the user, switches to that field's
 * tab and focuses the field, and the window stays open. Only when every field reads does it build
 * a new Result and set DialogResult.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace IxviNor;

/// <summary>
/// 設定ウィンドウ。<see cref="SettingsValues" /> のすべての項目を編集する。
/// 値の範囲は呼び出し側で丸めるので、ここでは数値や色として読めるかだけを確かめる。
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Writes numbers with the current culture so that the TryRead helpers, which parse with the
    /// same culture, read them back unchanged. The passed values object is never written to.
    /// </summary>
    public SettingsWindow(SettingsValues values)
    {
        InitializeComponent();
        CultureInfo culture = CultureInfo.CurrentCulture;

        EntriesTextBox.Text = values.EntriesText;
        MaxFileSizeTextBox.Text = values.MaxFileSizeMb.ToString(culture);
        RecentItemsLimitTextBox.Text = values.RecentItemsLimit.ToString(culture);
        AutoReloadCheckBox.IsChecked = values.AutoReloadExternalChanges;
        CheckUpdateCheckBox.IsChecked = values.CheckUpdateOnStartup;

        FontFamilyTextBox.Text = values.FontFamily;
        FontSizeTextBox.Text = values.FontSize.ToString(culture);
        IndentWithSpacesCheckBox.IsChecked = values.IndentWithSpaces;
        IndentSizeTextBox.Text = values.IndentSize.ToString(culture);
        HighlightMatchLinesCheckBox.IsChecked = values.HighlightMatchLines;
        ShowSpaceMarksCheckBox.IsChecked = values.ShowSpaceMarks;
        ShowFullWidthSpaceMarksCheckBox.IsChecked = values.ShowFullWidthSpaceMarks;
        ShowTabMarksCheckBox.IsChecked = values.ShowTabMarks;
        ShowCaretLineUnderlineCheckBox.IsChecked = values.ShowCaretLineUnderline;
        ShowCaretColumnLineCheckBox.IsChecked = values.ShowCaretColumnLine;
        CaretLineColorLightTextBox.Text = values.CaretLineColorLight;
        CaretLineColorDarkTextBox.Text = values.CaretLineColorDark;
        CaretColumnColorLightTextBox.Text = values.CaretColumnColorLight;
        CaretColumnColorDarkTextBox.Text = values.CaretColumnColorDark;

        // The combo box items must be in the same order as the ScrollSyncMode values, because the
        // index and the enum are cast into each other here and in the OK handler.
        ScrollSyncComboBox.SelectedIndex = (int)values.ScrollSyncMode;
        UseMultiRowTabsCheckBox.IsChecked = values.UseMultiRowTabs;
        UseFixedTabWidthCheckBox.IsChecked = values.UseFixedTabWidth;
        FixedTabWidthTextBox.Text = values.FixedTabWidth.ToString(culture);
        TocMinLevelTextBox.Text = values.TocMinLevel.ToString(culture);
        TocMaxLevelTextBox.Text = values.TocMaxLevel.ToString(culture);

        TrimTrailingWhitespaceCheckBox.IsChecked = values.SaveFormat.TrimTrailingWhitespace;
        EnsureFinalNewlineCheckBox.IsChecked = values.SaveFormat.EnsureFinalNewline;
        CollapseBlankLinesCheckBox.IsChecked = values.SaveFormat.CollapseBlankLines;
        SurroundBlocksWithBlankLinesCheckBox.IsChecked = values.SaveFormat.SurroundBlocksWithBlankLines;
        UnifyLineEndingsCheckBox.IsChecked = values.SaveFormat.UnifyLineEndings;
    }

    /// <summary>OK で閉じたときの設定。</summary>
    public SettingsValues Result { get; private set; } = new SettingsValues();

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The checks are joined with ||, so they stop at the first field that does not read. Only
        // one warning appears, and the fields after it are not parsed. The out values are used
        // only on the path where every check passed.
        if (!TryReadInt(MaxFileSizeTextBox, GeneralTab, "開けるファイルサイズの上限", out int maxFileSizeMb)
            || !TryReadInt(RecentItemsLimitTextBox, GeneralTab, "最近使った項目の表示数", out int recentItemsLimit)
            || !TryReadFontSize(out double fontSize)
            || !TryReadInt(IndentSizeTextBox, EditTab, "インデントの幅", out int indentSize)
            || !TryReadColor(CaretLineColorLightTextBox, "下線の色(ライト)", out string caretLineColorLight)
            || !TryReadColor(CaretLineColorDarkTextBox, "下線の色(ダーク)", out string caretLineColorDark)
            || !TryReadColor(CaretColumnColorLightTextBox, "縦線の色(ライト)", out string caretColumnColorLight)
            || !TryReadColor(CaretColumnColorDarkTextBox, "縦線の色(ダーク)", out string caretColumnColorDark)
            || !TryReadInt(FixedTabWidthTextBox, ViewTab, "タブの固定幅", out int fixedTabWidth)
            || !TryReadInt(TocMinLevelTextBox, ViewTab, "目次に出す見出しのレベル", out int tocMinLevel)
            || !TryReadInt(TocMaxLevelTextBox, ViewTab, "目次に出す見出しのレベル", out int tocMaxLevel))
        {
            // Result keeps its earlier value, and the window stays open on the field that
            // ShowInvalid selected.
            return;
        }

        // Result starts as a default SettingsValues, not the one given to the constructor, so a
        // caller that reads it after Cancel gets defaults. A SelectedIndex of -1 (nothing chosen)
        // falls back to ScrollSyncMode.Both.
        Result = new SettingsValues
        {
            EntriesText = EntriesTextBox.Text,
            MaxFileSizeMb = maxFileSizeMb,
            AutoReloadExternalChanges = AutoReloadCheckBox.IsChecked == true,
            CheckUpdateOnStartup = CheckUpdateCheckBox.IsChecked == true,
            ScrollSyncMode = ScrollSyncComboBox.SelectedIndex < 0 ? ScrollSyncMode.Both : (ScrollSyncMode)ScrollSyncComboBox.SelectedIndex,
            RecentItemsLimit = recentItemsLimit,
            UseMultiRowTabs = UseMultiRowTabsCheckBox.IsChecked == true,
            UseFixedTabWidth = UseFixedTabWidthCheckBox.IsChecked == true,
            FixedTabWidth = fixedTabWidth,
            TocMinLevel = tocMinLevel,
            TocMaxLevel = tocMaxLevel,
            HighlightMatchLines = HighlightMatchLinesCheckBox.IsChecked == true,
            FontFamily = FontFamilyTextBox.Text,
            FontSize = fontSize,
            IndentWithSpaces = IndentWithSpacesCheckBox.IsChecked == true,
            IndentSize = indentSize,
            ShowCaretLineUnderline = ShowCaretLineUnderlineCheckBox.IsChecked == true,
            ShowCaretColumnLine = ShowCaretColumnLineCheckBox.IsChecked == true,
            ShowSpaceMarks = ShowSpaceMarksCheckBox.IsChecked == true,
            ShowFullWidthSpaceMarks = ShowFullWidthSpaceMarksCheckBox.IsChecked == true,
            ShowTabMarks = ShowTabMarksCheckBox.IsChecked == true,
            CaretLineColorLight = caretLineColorLight,
            CaretLineColorDark = caretLineColorDark,
            CaretColumnColorLight = caretColumnColorLight,
            CaretColumnColorDark = caretColumnColorDark,
            SaveFormat = new SaveFormatOptions
            {
                TrimTrailingWhitespace = TrimTrailingWhitespaceCheckBox.IsChecked == true,
                EnsureFinalNewline = EnsureFinalNewlineCheckBox.IsChecked == true,
                CollapseBlankLines = CollapseBlankLinesCheckBox.IsChecked == true,
                SurroundBlocksWithBlankLines = SurroundBlocksWithBlankLinesCheckBox.IsChecked == true,
                UnifyLineEndings = UnifyLineEndingsCheckBox.IsChecked == true,
            },
        };
        // Setting DialogResult to true closes a window shown with ShowDialog and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign but no group
    /// separators. For example, " -3 " reads as -3, while "1,000" fails. No range is checked here,
    /// so zero and negative values pass.
    /// </summary>
    private bool TryReadInt(TextBox box, TabItem tab, string label, out int value)
    {
        if (int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        ShowInvalid(box, tab, "「" + label + "」には整数を入力してください。");
        return false;
    }

    /// <summary>
    /// NumberStyles.Float also accepts a decimal point and an exponent. An overflowing entry such
    /// as 1e400 parses to infinity, and IsFinite turns that (and NaN) into a failure.
    /// </summary>
    private bool TryReadFontSize(out double value)
    {
        if (double.TryParse(FontSizeTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
        {
            return true;
        }

        ShowInvalid(FontSizeTextBox, EditTab, "「フォントサイズ」には数値を入力してください。");
        return false;
    }

    /// <summary>
    /// The text is kept trimmed, so " #FF0000 " is stored as "#FF0000". CaretGuideColors.TryParse
    /// serves only as the check: its parsed value is discarded and the string goes into Result. All
    /// four color fields report on EditTab.
    /// </summary>
    private bool TryReadColor(TextBox box, string label, out string value)
    {
        value = box.Text.Trim();
        if (CaretGuideColors.TryParse(value, out _))
        {
            return true;
        }

        ShowInvalid(box, EditTab, "「" + label + "」には #AARRGGBB または #RRGGBB の形で色を入力してください。");
        return false;
    }

    /// <summary>誤りを知らせ、その入力欄のあるタブを開いて入力欄を選ぶ。</summary>
    private void ShowInvalid(TextBox box, TabItem tab, string message)
    {
        // Passing this as the owner keeps the message box in front of the settings window until it
        // is dismissed.
        MessageBox.Show(this, message, "設定", MessageBoxButton.OK, MessageBoxImage.Warning);
        tab.IsSelected = true;
        // タブを切り替えた直後は入力欄がまだ画面にないので、表示されてからフォーカスを移す。
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // SelectAll lets the user type over the bad value at once.
            box.Focus();
            box.SelectAll();
        });
    }
}
