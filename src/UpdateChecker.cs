/*
 * Fetches a JSON release description over HTTP and compares its tag with the running assembly's
 * version. CheckAsync takes the URL from an environment variable or the built-in feed, reads
 * tag_name and html_url, and turns the listed network and parsing errors into a Failed result.
 * Normalize pads both versions with zeros before they are compared.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace IxviNor;

/// <summary>更新の確認の結果の種類。</summary>
public enum UpdateCheckStatus
{
    /// <summary>最新版を使っている。</summary>
    UpToDate,

    /// <summary>新しい版がある。</summary>
    NewVersionAvailable,

    /// <summary>確認できなかった(通信できない、応答が読めない、時間切れ)。</summary>
    Failed,
}

/// <summary>更新の確認の結果。版は "1.2.3" の形(先頭の v なし)。</summary>
public sealed class UpdateCheckResult
{
    public UpdateCheckResult(UpdateCheckStatus status, string currentVersion, string latestVersion, string? releaseUrl)
    {
        Status = status;
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        ReleaseUrl = releaseUrl;
    }

    public UpdateCheckStatus Status { get; }

    public string CurrentVersion { get; }

    /// <summary>最新版。確認できなかったときは空。</summary>
    public string LatestVersion { get; }

    /// <summary>最新版の公開ページ。</summary>
    public string? ReleaseUrl { get; }
}

/// <summary>
/// 公開されている最新版(JSON の <c>tag_name</c> と <c>html_url</c>)を読み、実行中の版と比べる。
/// 確認先は環境変数 <see cref="FeedUrlVariable" /> で変えられる。
/// </summary>
public static class UpdateChecker
{
    public const string FeedUrl = "https://api.github.com/repos/WeldaVio/IxviNor/releases/latest";
    public const string FeedUrlVariable = "IXVINOR_UPDATE_URL";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    public static string CurrentVersion => (typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>最新版を確認する。例外は投げず、確認できなければ <see cref="UpdateCheckStatus.Failed" /> を返す。</summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        string current = CurrentVersion;
        // An empty variable counts as unset, and the built-in feed is used.
        string url = Environment.GetEnvironmentVariable(FeedUrlVariable) is { Length: > 0 } custom ? custom : FeedUrl;
        try
        {
            using HttpClient client = new() { Timeout = RequestTimeout };
            // GitHub's REST API refuses requests that lack a User-Agent header.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("IxviNor/" + current);
            string json = await client.GetStringAsync(url).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(json);
            string tag = document.RootElement.GetProperty("tag_name").GetString() ?? string.Empty;
            string? releaseUrl = document.RootElement.TryGetProperty("html_url", out JsonElement link) ? link.GetString() : null;
            // A leading v or V is stripped, so "v1.2.3" parses as 1.2.3. A tag that still is not a
            // version is reported as Failed.
            if (!Version.TryParse(tag.TrimStart('v', 'V'), out Version? latest))
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, current, string.Empty, null);
            }
            UpdateCheckStatus status = Normalize(latest) > Normalize(Version.Parse(current))
                ? UpdateCheckStatus.NewVersionAvailable
                : UpdateCheckStatus.UpToDate;
            return new UpdateCheckResult(status, current, latest.ToString(), releaseUrl);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or InvalidOperationException or KeyNotFoundException or ArgumentException or UriFormatException)
        {
            // A missing tag_name throws KeyNotFoundException, a non-string value throws
            // InvalidOperationException, and the 10-second timeout throws TaskCanceledException.
            // All of them end here.
            return new UpdateCheckResult(UpdateCheckStatus.Failed, current, string.Empty, null);
        }
    }

    /// <summary>省略した桁を 0 とみなして比べられるようにする。</summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
