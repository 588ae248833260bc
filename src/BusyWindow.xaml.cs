using System.Windows;

namespace IxviNor;

/// <summary>
/// 時間のかかる処理の間に出しておく、閉じるボタンのない小さなウィンドウ。呼び出し側が Show / Close する。
/// </summary>
public partial class BusyWindow : Window
{
    /// <param name="message">大きく出す文</param>
    /// <param name="detail">その下に出す補足</param>
    public BusyWindow(string message, string detail)
    {
        InitializeComponent();
        Title = message;
        MessageTextBlock.Text = message;
        DetailTextBlock.Text = detail;
    }
}
