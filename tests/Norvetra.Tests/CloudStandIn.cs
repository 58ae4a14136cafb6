using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Norvetra.Tests;

/// <summary>
/// Links the machine's node at OpenSslRuntime/node.exe beside the tests (the app's build copies
/// network-agent.js there), starts stubs/cloud-server.js on 127.0.0.1 with a free port and points
/// NORVETRA_API_ENDPOINT at it. One per test run: the endpoint is process-wide.
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();

    public string Endpoint { get; }
    public string UpdatesFolder { get; } = Path.Combine(TestData.Root, "updates");

    public CloudStandIn()
    {
        var node = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "node")).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("node is not on PATH");
        var runtime = Path.Combine(AppContext.BaseDirectory, "OpenSslRuntime", "node.exe");
        File.Delete(runtime);
        File.CreateSymbolicLink(runtime, node);
        Directory.CreateDirectory(UpdatesFolder);
        var start = new ProcessStartInfo(node) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "stubs", "cloud-server.js"), "--port", "0", "--updates", UpdatesFolder })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); }
        };
        process.BeginOutputReadLine();
        Endpoint = WaitForLine(new Regex("^listening (\\S+)$"));
        Environment.SetEnvironmentVariable("NORVETRA_API_ENDPOINT", Endpoint);
    }

    public static string NewPhone() => "139" + Random.Shared.Next(0, 100_000_000).ToString("D8");

    /// <summary>The SMS code the stand-in printed instead of sending it.</summary>
    public string CodeFor(string phone, string purpose) => WaitForLine(new Regex($"^SMS {phone} {purpose} code (\\d{{6}})$"));

    /// <summary>What an administrator does after a registration: open the account (365 days, 2 computers).</summary>
    public void Activate(string phone)
    {
        process.StandardInput.WriteLine("activate " + phone);
        process.StandardInput.Flush();
        WaitForLine(new Regex($"^activated ({phone})"));
    }

    /// <summary>Registers, opens and logs in a fresh account through the program's AccountService; returns its token.</summary>
    public async Task<string> NewAccountTokenAsync()
    {
        var accounts = new AccountService(new OpenSslApiClient());
        var phone = NewPhone();
        await accounts.SendCodeAsync(phone, "register");
        await accounts.RegisterAsync(phone, CodeFor(phone, "register"), "secret-pass-1");
        Activate(phone);
        return (await accounts.LoginAsync(phone, "secret-pass-1")).Token ?? throw new InvalidOperationException("login failed");
    }

    /// <summary>A login as another computer would send it (another device id), through the program's client.</summary>
    public static async Task<string> LoginElsewhereAsync(string phone, string password)
    {
        var output = await new OpenSslApiClient().PostJsonAsync("/api/auth/login",
            new { phone, password, deviceId = new string('b', 64), deviceName = "另一台电脑" });
        using var envelope = JsonDocument.Parse(output);
        using var body = JsonDocument.Parse(envelope.RootElement.GetProperty("body").GetString()!);
        return body.RootElement.GetProperty("token").GetString()!;
    }

    private string WaitForLine(Regex pattern)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        lock (lines)
        {
            while (true)
            {
                var match = lines.Select(line => pattern.Match(line)).LastOrDefault(m => m.Success);
                if (match is not null) return match.Groups[1].Value;
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || process.HasExited)
                    throw new TimeoutException("the stand-in printed no line like " + pattern + ":\n" + string.Join("\n", lines));
                Monitor.Wait(lines, left);
            }
        }
    }

    public void Dispose()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandIn>;
