using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using selneNo.Agent;
using selneNo.Agent.AgentSdk;
using selneNo.Domain.Settings;
using selneNo.Infra.Extensions;
using selneNo.Infra.Helpers;
using selneNo.Infra.Platform;
using selneNo.Infra.Platform.Windows;
using Xunit;

namespace selneNo.Tests;

public class AgentTests
{
    [Fact]
    public async Task Start_SignsInAndForwardsThroughTheGateway()
    {
        var work = TestHost.TempFolder();
        var backendPort = TestHost.FreePort();
        var gatewayPort = TestHost.FreePort();
        // The back end echoes the path and query, so the assertion shows the gateway forwarded
        // "/ping?x=1" unchanged.
        using var backend = TestHost.StartBackend(backendPort, (request, _) => (200, "pong " + request.Url!.PathAndQuery));
        using var agent = StartAgent(work, $"http://127.0.0.1:{backendPort}", gatewayPort);
        using var client = new HttpClient();

        string? answer = null;
        await TestHost.Eventually(() =>
        {
            // The call fails until the agent listens and signs in, either on a refused connection
            // or on the 503 refusal. .Result wraps either failure in AggregateException, so the
            // loop keeps trying.
            try { answer = client.GetStringAsync($"http://127.0.0.1:{gatewayPort}/ping?x=1").Result; }
            catch (AggregateException) { }
            return answer is not null;
        });

        Assert.Equal("pong /ping?x=1", answer);
        Assert.Contains("Agent SDK started successfully", TestHost.ReadOrEmpty(Path.Combine(work, "Logs", "agent-sdk.log")));
    }

    [Fact]
    public async Task SignIn_WithEmptyBaseUrl_RetriesAndPrintsTheOfflineNoticeOnce()
    {
        using var agent = StartAgent(TestHost.TempFolder(), string.Empty, TestHost.FreePort());

        // With an empty back end address the test expects sign-in to fail and retry; it waits for
        // the first retry, then checks the console notices.
        Assert.True(await TestHost.Eventually(() => agent.Output.Contains("Retry 1 of AgentSDKRetryPolicy")));
        var console = agent.Output;
        Assert.Contains("AgentSDK was not able to initialize.", console);
        // Exactly one line may carry this notice, even though retries go on.
        Assert.Single(console.Split('\n'), line => line.Contains("SDK Logger unavailable. Instance is null."));
    }

    [Fact]
    public void LoadSettings_BindsEverySettingsClassFromItsPosition()
    {
        using var provider = TestHost.Services(
            new() { ["Orbix:BaseUrl"] = "http://back.end", ["Orbix:Scopes"] = "read", ["Proxy:Port"] = "8123" },
            out _
        ).BuildServiceProvider();

        var orbix = provider.GetRequiredService<IOptions<OrbixSettings>>().Value;
        Assert.Equal(("http://back.end", "read"), (orbix.BaseUrl, orbix.Scopes));
        Assert.Equal(8123, provider.GetRequiredService<IOptions<ProxySettings>>().Value.Port);
    }

    [Fact]
    public async Task LiveUpdate_ReportsEveryOfferThatCannotBeInstalledAsFailed()
    {
        var work = TestHost.TempFolder();
        var offers = Directory.CreateDirectory(Path.Combine(work, "LiveUpdateOffers")).FullName;
        Offer(offers, "agent-1.2.0.zip", "bin/setup.exe");
        Offer(offers, "agent-1.3.0.zip", "readme.txt");
        Offer(offers, "agent-1.4.0.zip", "../outside.exe");
        var services = TestHost.Services(
            new() { ["Orbix:BaseUrl"] = "http://127.0.0.1:1", ["Orbix:WorkFolder"] = work },
            out var configuration
        );
        services.AddSingleton<ProxyHelper>().AddSingleton<AgentSdkIntegration>().ConfigurePlatformServices(configuration);
        using var provider = services.BuildServiceProvider();

        Assert.False(provider.GetRequiredService<AgentSdkIntegration>().InitializeSdksWithDefaultRetryPolicy().IsFailure);

        var log = Path.Combine(work, "Logs", "agent-sdk.log");
        // Reports reach the log as "[LiveUpdate] Fail <version>: <message>"; the test waits for
        // the 1.4.0 report before reading them all.
        Assert.True(await TestHost.Eventually(() => TestHost.ReadOrEmpty(log).Contains("Fail 1.4.0")));
        var reports = TestHost.ReadOrEmpty(log);
        // 1.2.0 holds an installer, whose signature check calls wintrust.dll and fails with
        // DllNotFoundException where that library is missing. 1.3.0 has no .exe. The extraction
        // refuses 1.4.0's "../outside.exe" entry.
        Assert.Contains("Fail 1.2.0: System.DllNotFoundException", reports);
        Assert.Contains("Fail 1.3.0: No download file found. Aborting...", reports);
        Assert.Contains("Fail 1.4.0: System.IO.IOException", reports);
        Assert.True(File.Exists(Path.Combine(work, "LiveUpdateDownloads", "agent-1.2.0.zip")));
        // The moved 1.2.0 offer stays in LiveUpdateDownloads, and the escaping entry left no file
        // in the work folder.
        Assert.False(File.Exists(Path.Combine(work, "outside.exe")));
    }

    [Fact]
    public void IsCertificateKeyEqual_OnUnsignedFile_GivesFalseWithTheReason()
    {
        var file = Path.Combine(TestHost.TempFolder(), "setup.exe");
        File.WriteAllText(file, "MZ");
        ISignatureValidator validator = new WindowsSignatureValidator();

        // A two-byte text file carries no signature, so the call must give false, and the message
        // must start with the exception prefix.
        Assert.False(validator.IsCertificateKeyEqual(file, "CN=Any|00", out var message));
        Assert.StartsWith("Unable to validate package signature. Ex: ", message);
    }

    private static void Offer(string folder, string zipName, string entryName)
    {
        using var zip = ZipFile.Open(Path.Combine(folder, zipName), ZipArchiveMode.Create);
        // The entry is empty, and CreateEntry keeps a name such as "../outside.exe" as it is.
        zip.CreateEntry(entryName);
    }

    /// <summary>
    /// Runs Program as the README's start command does, with its settings pointed at this machine.
    /// </summary>
    private static AgentProcess StartAgent(string work, string baseUrl, int gatewayPort)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        // In environment variables, double underscores stand for the colon in section paths, so
        // these set Orbix:WorkFolder and the rest. The cache database goes in the temp folder so
        // that runs never share one.
        info.Environment["Orbix__WorkFolder"] = work;
        info.Environment["Orbix__BaseUrl"] = baseUrl;
        info.Environment["Proxy__Port"] = gatewayPort.ToString();
        info.Environment["ConnectionStrings__SQLite"] = $"Data Source={Path.Combine(work, "cache.db")}";
        var agent = new AgentProcess(Process.Start(info)!);
        // Output lines arrive on another thread, so appends to Lines and reads of it share a lock.
        agent.Process.OutputDataReceived += (_, line) => { lock (agent.Lines) agent.Lines.AppendLine(line.Data); };
        agent.Process.BeginOutputReadLine();
        return agent;
    }

    private sealed record AgentProcess(Process Process) : IDisposable
    {
        public StringBuilder Lines { get; } = new();

        public string Output
        {
            get { lock (Lines) return Lines.ToString(); }
        }

        public void Dispose()
        {
            // Kill(true) ends the agent together with its whole process tree, and WaitForExit
            // returns once it has gone.
            Process.Kill(true);
            Process.WaitForExit();
        }
    }
}
