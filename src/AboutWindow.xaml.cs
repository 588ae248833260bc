/*
 * Shows the About window and puts the version from UpdateChecker.CurrentVersion in its text block.
 */
using System.Windows;

namespace IxviNor;

/// <summary>
/// アプリの名前と版を出す「IxviNor について」のウィンドウ。
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionTextBlock.Text = "バージョン " + UpdateChecker.CurrentVersion;
    }
}
