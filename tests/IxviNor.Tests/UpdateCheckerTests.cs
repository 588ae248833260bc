/*
 * Tests UpdateChecker.CheckAsync against a local HttpListener, which it is pointed at through the
 * environment variable named by FeedUrlVariable. Each answered test starts CheckAsync first, then
 * serves exactly one JSON reply through AnswerAsync, then awaits the result. The order matters
 * because GetContextAsync waits for the request that CheckAsync sends. Newer and equal tags,
 * malformed replies and an address with no listener each map to an UpdateCheckStatus.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxviNor;

namespace IxviNor.Tests;

/// <summary>確認先は環境変数でこの機械の HttpListener に向ける。</summary>
public class UpdateCheckerTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _url;

    public UpdateCheckerTests()
    {
        // HttpListener prefixes must end with a slash, and the port comes from FreePort.
        _url = $"http://127.0.0.1:{FreePort()}/releases/latest/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // Set after the listener starts, so the first request CheckAsync sends finds it listening.
        Environment.SetEnvironmentVariable(UpdateChecker.FeedUrlVariable, _url);
    }

    public void Dispose()
    {
        // Setting the variable to null removes it, so later code falls back to whatever
        // UpdateChecker uses without it.
        Environment.SetEnvironmentVariable(UpdateChecker.FeedUrlVariable, null);
        _listener.Close();
    }

    [Theory]
    [InlineData("v99.1.0", nameof(UpdateCheckStatus.NewVersionAvailable))]
    [InlineData("current", nameof(UpdateCheckStatus.UpToDate))]
    public async Task ComparesTheLatestReleaseWithTheRunningVersion(string tag, string expected)
    {
        // For "current" the tag becomes "v" plus CurrentVersion, which must give UpToDate. v99.1.0
        // is expected to be newer than the running version.
        tag = tag == "current" ? "v" + UpdateChecker.CurrentVersion : tag;
        Task<UpdateCheckResult> check = UpdateChecker.CheckAsync();
        await AnswerAsync($"{{\"tag_name\":\"{tag}\",\"html_url\":\"https://example.invalid/release\"}}");

        UpdateCheckResult result = await check;

        Assert.Equal(expected, result.Status.ToString());
        // LatestVersion is the tag with its leading "v" removed.
        Assert.Equal(tag.TrimStart('v'), result.LatestVersion);
        Assert.Equal("https://example.invalid/release", result.ReleaseUrl);
    }

    /// <summary>
    /// The bodies are truncated JSON, a reply without tag_name, and a tag that is not a version.
    /// Each must yield Failed rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("{\"tag_name\": ")]
    [InlineData("{\"name\":\"no tag\"}")]
    [InlineData("{\"tag_name\":\"nightly\"}")]
    public async Task ABrokenAnswer_GivesFailed(string body)
    {
        Task<UpdateCheckResult> check = UpdateChecker.CheckAsync();
        await AnswerAsync(body);

        Assert.Equal(UpdateCheckStatus.Failed, (await check).Status);
    }

    [Fact]
    public async Task ARefusedAddress_GivesFailed()
    {
        // A port FreePort has just released has no listener, so the request is refused.
        // CurrentVersion is still filled in on failure.
        Environment.SetEnvironmentVariable(UpdateChecker.FeedUrlVariable, $"http://127.0.0.1:{FreePort()}/");

        UpdateCheckResult result = await UpdateChecker.CheckAsync();

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Equal(UpdateChecker.CurrentVersion, result.CurrentVersion);
    }

    private async Task AnswerAsync(string body)
    {
        HttpListenerContext context = await _listener.GetContextAsync();
        byte[] data = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(data);
        // Closing the response ends the reply, so CheckAsync can finish reading the body.
        context.Response.Close();
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system choose a free port, which is read back and then
        // released for the caller to use.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
