using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrideLia.Sync.Client.Authentication;
using PrideLia.Sync.Client.Services;

namespace PrideLia.Sync.Client.Tests;

/// <summary>
/// Runs the client's own host against the stand-in under stubs/ (started by stubs/start.sh).
/// Every test starts and ends with an empty shared token cache.
/// </summary>
public class SignInAndConfigurationTests : IDisposable
{
    private static readonly string StandIn =
        $"https://localhost:{Environment.GetEnvironmentVariable("STUB_PORT") ?? "5443"}/";
    private readonly string _tenant = Guid.NewGuid().ToString();
    private readonly StringWriter _console = new();
    private readonly TextWriter _originalConsole = Console.Out;

    public SignInAndConfigurationTests()
    {
        if (File.Exists(TokenCacheConfiguration.CacheFilePath)) File.Delete(TokenCacheConfiguration.CacheFilePath);
        Console.SetOut(TextWriter.Synchronized(_console));
    }

    public void Dispose()
    {
        Console.SetOut(_originalConsole);
        if (File.Exists(TokenCacheConfiguration.CacheFilePath)) File.Delete(TokenCacheConfiguration.CacheFilePath);
    }

    private IHost CreateHost(string syncServer, params string[] settings) => Program.CreateHost(
    [
        $"--AzureAd:Instance={StandIn}",
        $"--AzureAd:TenantId={_tenant}",
        "--AzureAd:ClientId=5b0e5d8e-3f51-4d7e-9a63-0c2d1f0a6b11",
        $"--SyncServer:BaseUrl={syncServer}",
        .. settings
    ]);

    /// <summary>
    /// Waits for the device-code box and approves its code at the stand-in's page.
    /// </summary>
    private async Task ApproveDeviceCodeAsync()
    {
        for (var i = 0; i < 300; i++)
        {
            var match = Regex.Match(_console.ToString(), @"Enter this code: (\S+)");
            if (match.Success)
            {
                _console.GetStringBuilder().Clear();
                using var http = new HttpClient();
                (await http.GetAsync($"{StandIn}devicelogin?code={match.Groups[1].Value}")).EnsureSuccessStatusCode();
                return;
            }
            await Task.Delay(100);
        }
        Assert.Fail("No device code was asked for");
    }

    [Fact]
    public async Task ClientSignsInFetchesConfigurationAndReusesCachedTokenOnNextStart()
    {
        using (var host = CreateHost(StandIn))
        {
            await host.StartAsync();
            await ApproveDeviceCodeAsync();
            var configuration = host.Services.GetRequiredService<ClientConfigurationService>();
            for (var i = 0; i < 300 && !configuration.IsConfigured; i++) await Task.Delay(100);

            Assert.Equal(_tenant, configuration.TenantId);
            Assert.True(configuration.IsEncryptionEnabled);
            Assert.Equal(32, configuration.DecryptionKey.Length);
            await host.StopAsync();
        }

        using (var host = CreateHost(StandIn))
        {
            var configuration = host.Services.GetRequiredService<ClientConfigurationService>();
            Assert.True(await configuration.FetchConfigurationAsync());
            Assert.Equal(_tenant, configuration.TenantId);
            Assert.DoesNotContain("Enter this code", _console.ToString());
        }
    }

    [Fact]
    public async Task SignOutMakesTheNextRequestAskForADeviceCodeAgain()
    {
        using var host = CreateHost(StandIn);
        var tokens = host.Services.GetRequiredService<AzureAdTokenService>();
        var first = tokens.GetAccessTokenAsync();
        await ApproveDeviceCodeAsync();
        await first;

        await tokens.SignOutAsync();
        var second = tokens.GetAccessTokenAsync();
        await ApproveDeviceCodeAsync();

        Assert.NotEqual(await first, await second);
    }

    [Fact]
    public async Task ServiceModeWithoutCachedTokenRefusesAndSendsNothing()
    {
        using var syncServer = new TcpListener(IPAddress.Loopback, 0);
        syncServer.Start();
        using var host = CreateHost($"http://127.0.0.1:{((IPEndPoint)syncServer.LocalEndpoint).Port}/",
            "--AzureAd:ServiceMode=true");
        var configuration = host.Services.GetRequiredService<ClientConfigurationService>();

        Assert.False(await configuration.FetchConfigurationAsync());
        Assert.False(configuration.IsConfigured);
        Assert.False(syncServer.Pending());
        Assert.DoesNotContain("Enter this code", _console.ToString());
    }
}
