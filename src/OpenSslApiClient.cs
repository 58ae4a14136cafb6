/*
 * Runs HTTP requests and downloads in a separate process. Each public method serializes its input,
 * then RunAsync starts the bundled runtime with the agent script, passing mode, URL and an
 * optional destination as arguments and any body on standard input. A static semaphore shared by
 * all instances allows at most four such processes at once. The agent's trimmed standard output
 * becomes the result, and a nonzero exit code becomes an IOException carrying its trimmed standard
 * error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norvetra;

public sealed class OpenSslApiClient
{
    private readonly string runtimePath = Path.Combine(AppContext.BaseDirectory, "OpenSslRuntime", "node.exe");
    private readonly string agentPath = Path.Combine(AppContext.BaseDirectory, "OpenSslRuntime", "network-agent.js");
    private static readonly SemaphoreSlim RequestGate = new(4, 4);

    /// <summary>
    /// A non-empty environment variable overrides the default base, and trailing slashes are
    /// trimmed so that a path starting with '/' joins without doubling.
    /// </summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("NORVETRA_API_ENDPOINT") is { Length: > 0 } local ? local.TrimEnd('/') : "https://api.service.example";
    public Task<string> PostJsonAsync(string path, object payload) => RunAsync("post", Endpoint + path, JsonSerializer.Serialize(payload), null, TimeSpan.FromSeconds(30));
    public Task<string> GetAsync(string path) => RunAsync("get", Endpoint + path, null, null, TimeSpan.FromSeconds(30));
    /// <summary>
    /// The token travels on standard input rather than in the argument list.
    /// </summary>
    public Task<string> GetAuthorizedAsync(string path, string token) => RunAsync("authget", Endpoint + path, token, null, TimeSpan.FromSeconds(30));
    /// <summary>
    /// Token and payload are sent together as one JSON object, such as
    /// {"token":"abc","payload":{...}}.
    /// </summary>
    public Task<string> PostAuthorizedJsonAsync(string path, string token, object payload) => RunAsync("authpost", Endpoint + path, JsonSerializer.Serialize(new { token, payload }), null, TimeSpan.FromSeconds(30));

    public async Task DownloadAsync(string url, string destination) => await RunAsync("download", url, null, destination, TimeSpan.FromMinutes(10));

    private async Task<string> RunAsync(string mode, string url, string? stdin, string? destination, TimeSpan timeout)
    {
        if (!File.Exists(runtimePath) || !File.Exists(agentPath))
        {
            throw new FileNotFoundException("软件自带的安全网络组件不完整，请重新解压安装包。");
        }
        // Queueing for a slot is capped at 30 seconds even when the request timeout is longer, so
        // a 10-minute download gives up waiting after 30 seconds.
        var waitTime = timeout < TimeSpan.FromSeconds(30) ? timeout : TimeSpan.FromSeconds(30);
        if (!await RequestGate.WaitAsync(waitTime))
        {
            throw new TimeoutException("当前网络请求较多，请稍后重试。");
        }
        try
        {
        var start = new ProcessStartInfo
        {
            FileName = runtimePath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add(agentPath);
        start.ArgumentList.Add(mode);
        start.ArgumentList.Add(url);
        if (destination is not null) start.ArgumentList.Add(destination);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动安全网络组件。");
        // The finally kills the process tree on every exit path, including exceptions.
        try
        {
        if (stdin is not null) await process.StandardInput.WriteAsync(stdin);
        // Closing stdin even when there is no body tells the agent that its input has ended.
        process.StandardInput.Close();
        // Both streams are drained concurrently before the wait, so a full pipe cannot stall the
        // child.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        using var cancellation = new CancellationTokenSource(timeout);
        try { await process.WaitForExitAsync(cancellation.Token); } catch (OperationCanceledException) { KillQuietly(process); throw new TimeoutException("请求超时，请稍后重试。"); }
        var output = await outputTask;
        var error = await errorTask;
        if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(error) ? "安全网络连接失败。" : error.Trim());
        return output.Trim();
        }
        finally { KillQuietly(process); }
        }
        finally { RequestGate.Release(); }
    }

    private static void KillQuietly(Process process)
    {
        // Kill(true) ends the whole tree, and errors such as the process exiting between the check
        // and the kill are ignored.
        try { if (!process.HasExited) process.Kill(true); } catch { }
    }
}
