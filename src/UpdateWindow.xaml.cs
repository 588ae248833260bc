/*
 * Shows the outcome of an update check: a status line, the current version, and the latest version
 * when one was found. A release link appears only for a newer version that has a known page.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace IxviNor;

/// <summary>
/// 更新の確認の結果を出すウィンドウ。新しい版があれば公開ページへのリンクを出す。
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly string? _releaseUrl;

    public UpdateWindow(UpdateCheckResult result)
    {
        InitializeComponent();
        StatusTextBlock.Text = result.Status switch
        {
            UpdateCheckStatus.UpToDate => "最新版です。",
            UpdateCheckStatus.NewVersionAvailable => "新しいバージョンがあります。",
            _ => "更新を確認できませんでした。インターネットへの接続を確認して、しばらくしてからもう一度お試しください。",
        };
        CurrentVersionTextBlock.Text = "現在のバージョン: v" + result.CurrentVersion;
        // A Failed result carries an empty latest version, so that line is hidden.
        if (string.IsNullOrEmpty(result.LatestVersion))
        {
            LatestVersionTextBlock.Visibility = Visibility.Collapsed;
        }
        else
        {
            LatestVersionTextBlock.Text = "最新のバージョン: v" + result.LatestVersion;
        }

        if (result.Status == UpdateCheckStatus.NewVersionAvailable && !string.IsNullOrEmpty(result.ReleaseUrl))
        {
            _releaseUrl = result.ReleaseUrl;
            ReleaseLinkTextBlock.Visibility = Visibility.Visible;
        }
    }

    private void ReleaseLink_Click(object sender, RoutedEventArgs e)
    {
        // _releaseUrl stays null unless the link was made visible.
        if (_releaseUrl is null)
        {
            return;
        }

        try
        {
            // UseShellExecute opens the page with the system's default handler. If it cannot
            // start, the failure is ignored and the window stays as it was.
            Process.Start(new ProcessStartInfo(_releaseUrl) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
