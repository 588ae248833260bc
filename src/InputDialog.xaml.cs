/*
 * A single-line input dialog. The constructor fills the title, prompt and initial text, and once
 * the window has loaded, the text box gets focus and an initial selection. OK sets DialogResult to
 * true, which closes a modal dialog, and the caller then reads Value.
 */
using System.Windows;

namespace IxviNor;

/// <summary>
/// 1行の文字列を入力してもらうダイアログ(名前の変更、新しいフォルダなど)。
/// </summary>
public partial class InputDialog : Window
{
    private readonly int _selectLength;

    /// <param name="title">ウィンドウの題名</param>
    /// <param name="prompt">入力欄の上に出す説明</param>
    /// <param name="initialValue">入力欄の初期値</param>
    /// <param name="selectLength">開いたときに先頭から選んでおく文字数。-1 なら全体を選ぶ。</param>
    public InputDialog(string title, string prompt, string initialValue, int selectLength = -1)
    {
        InitializeComponent();
        Title = title;
        PromptTextBlock.Text = prompt;
        ValueTextBox.Text = initialValue ?? string.Empty;
        _selectLength = selectLength;
        // Focus and selection wait for Loaded, because the text box cannot take keyboard focus
        // before the window is shown.
        Loaded += InputDialog_Loaded;
    }

    /// <summary>入力された文字列。</summary>
    public string Value => ValueTextBox.Text;

    private void InputDialog_Loaded(object sender, RoutedEventArgs e)
    {
        ValueTextBox.Focus();
        if (_selectLength < 0)
        {
            ValueTextBox.SelectAll();
        }
        else
        {
            // The length is clamped to the text. For example, selectLength 5 on "abc" selects all
            // three characters.
            ValueTextBox.Select(0, Math.Min(_selectLength, ValueTextBox.Text.Length));
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
