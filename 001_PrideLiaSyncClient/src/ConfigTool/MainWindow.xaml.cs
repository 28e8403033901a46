using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PrideLia.Sync.Client.Authentication;
using PrideLia.Sync.Client.ConfigTool.Models;
using PrideLia.Sync.Client.ConfigTool.Services;

namespace PrideLia.Sync.Client.ConfigTool;

/// <summary>
/// Main window: the service's status and controls, its settings, and the sign-in that fills the
/// shared token cache the service reads.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ServiceManagerService _serviceManager = new();
    private readonly ServerDiscoveryService _serverDiscovery = new();
    private readonly string _settingsPath;
    private ClientConfiguration _configuration = new();

    public MainWindow()
    {
        InitializeComponent();

        // The service's own appsettings.json, else the one beside this tool.
        var servicePath = _serviceManager.GetServicePath();
        ServicePathText.Text = servicePath ?? "(not installed)";
        _settingsPath = Path.Combine(servicePath ?? AppContext.BaseDirectory, "appsettings.json");

        RefreshServiceStatus();
        LoadSettings();
    }

    private void RefreshServiceStatus()
    {
        ServiceStatusText.Text = _serviceManager.GetServiceStatus().StatusText;
    }

    private async Task RunServiceCommandAsync(Func<Task<(bool Success, string Message)>> command)
    {
        var (_, message) = await command();
        ServiceMessageText.Text = message;
        RefreshServiceStatus();
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e) =>
        await RunServiceCommandAsync(_serviceManager.StartServiceAsync);

    private async void StopButton_Click(object sender, RoutedEventArgs e) =>
        await RunServiceCommandAsync(_serviceManager.StopServiceAsync);

    private async void RestartButton_Click(object sender, RoutedEventArgs e) =>
        await RunServiceCommandAsync(_serviceManager.RestartServiceAsync);

    private void EventViewerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _serviceManager.OpenEventViewer();
        }
        catch (InvalidOperationException ex)
        {
            ServiceMessageText.Text = ex.Message;
        }
    }

    private void LoadSettings()
    {
        SettingsPathText.Text = _settingsPath;
        try
        {
            _configuration = File.Exists(_settingsPath)
                ? JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllText(_settingsPath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            SettingsMessageText.Text = $"Could not read {_settingsPath}: {ex.Message}";
        }

        ServerUrlBox.Text = string.IsNullOrWhiteSpace(_configuration.SyncServer.BaseUrl)
            ? _serverDiscovery.DefaultServerUrl
            : _configuration.SyncServer.BaseUrl;
        ClientIdBox.Text = _configuration.SyncClient.ClientId;
        IntervalBox.Text = _configuration.SyncClient.IntervalSeconds.ToString();
        LocalDbBox.Text = _configuration.ConnectionStrings.LocalDb;
        TenantIdBox.Text = _configuration.AzureAd.TenantId;
        AzureClientIdBox.Text = _configuration.AzureAd.ClientId;
        AuthModeBox.Text = _configuration.AzureAd.AuthMode;
    }

    /// <summary>
    /// Copies the fields into the model; false when the interval is not a whole number.
    /// </summary>
    private bool ReadFields()
    {
        if (!int.TryParse(IntervalBox.Text, out var interval))
        {
            SettingsMessageText.Text = "The interval must be a whole number of seconds.";
            return false;
        }

        _configuration.SyncServer.BaseUrl = ServerUrlBox.Text.Trim();
        _configuration.SyncClient.ClientId = ClientIdBox.Text.Trim();
        _configuration.SyncClient.IntervalSeconds = interval;
        _configuration.ConnectionStrings.LocalDb = LocalDbBox.Text.Trim();
        _configuration.AzureAd.TenantId = TenantIdBox.Text.Trim();
        _configuration.AzureAd.ClientId = AzureClientIdBox.Text.Trim();
        _configuration.AzureAd.AuthMode = AuthModeBox.Text.Trim();
        return true;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadFields())
        {
            return;
        }

        try
        {
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_configuration, JsonOptions));
            SettingsMessageText.Text = "Saved. Restart the service to apply.";
        }
        catch (Exception ex)
        {
            SettingsMessageText.Text = $"Could not save: {ex.Message}";
        }
    }

    /// <summary>
    /// The token service uses the same shared token cache file as the service. Its constructor
    /// waits on an async call, so it is created off the UI thread.
    /// </summary>
    private Task<AzureAdTokenService> CreateTokenServiceAsync()
    {
        var azureAd = _configuration.AzureAd;
        var options = new AzureAdClientOptions
        {
            Instance = azureAd.EffectiveInstance,
            TenantId = azureAd.EffectiveTenantId,
            ClientId = azureAd.EffectiveClientId,
            Scopes = azureAd.EffectiveScopes,
            AuthMode = azureAd.AuthMode
        };
        return Task.Run(() => new AzureAdTokenService(Options.Create(options), NullLogger<AzureAdTokenService>.Instance));
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadFields())
        {
            return;
        }

        SignInMessageText.Text = "Signing in...";
        try
        {
            var tokenService = await CreateTokenServiceAsync();
            await tokenService.GetAccessTokenAsync();
            SignInMessageText.Text = "Signed in. The service will use this sign-in.";
        }
        catch (Exception ex)
        {
            SignInMessageText.Text = $"Sign-in failed: {ex.Message}";
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadFields())
        {
            return;
        }

        try
        {
            var tokenService = await CreateTokenServiceAsync();
            await tokenService.SignOutAsync();
            _serverDiscovery.ClearAccessToken();
            SignInMessageText.Text = "Signed out.";
        }
        catch (Exception ex)
        {
            SignInMessageText.Text = $"Sign-out failed: {ex.Message}";
        }
    }
}
