using Microsoft.Extensions.Hosting.WindowsServices;
using PrideLia.Sync.Client.Authentication;
using PrideLia.Sync.Client.Services;

namespace PrideLia.Sync.Client;

/// <summary>
/// Starts the sync client: as the Windows service DataSyncClient, or in a console elsewhere.
/// </summary>
public static class Program
{
    public const string ServiceName = "DataSyncClient";

    public static void Main(string[] args) => CreateHost(args).Run();

    /// <summary>
    /// Builds the host with the client's services, its Sync Server client and its worker.
    /// </summary>
    public static IHost CreateHost(string[] args)
    {
        // appsettings.json is read from the program's folder, wherever it is started from.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);

        // A Windows service runs in Session 0, where no one can answer a sign-in prompt.
        builder.Services.Configure<AzureAdClientOptions>(builder.Configuration.GetSection(AzureAdClientOptions.SectionName));
        builder.Services.PostConfigure<AzureAdClientOptions>(options =>
            options.ServiceMode |= WindowsServiceHelpers.IsWindowsService());

        builder.Services.AddSingleton<AzureAdTokenService>();
        builder.Services.AddSingleton<MachineIdService>();
        builder.Services.AddSingleton<ClientConfigurationService>();
        builder.Services.AddSingleton<SqlResilienceService>();
        builder.Services.AddTransient<AzureAdAuthenticationHandler>();

        builder.Services.AddHttpClient("SyncServer", (services, client) =>
                client.BaseAddress = new Uri(services.GetRequiredService<IConfiguration>()["SyncServer:BaseUrl"]!))
            .AddHttpMessageHandler<AzureAdAuthenticationHandler>();

        builder.Services.AddHostedService<SyncWorker>();

        return builder.Build();
    }
}
