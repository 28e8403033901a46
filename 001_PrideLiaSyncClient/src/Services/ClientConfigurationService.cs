using System.Net.Http.Json;
using System.Text.Json;
using PrideLia.Sync.Contracts;

namespace PrideLia.Sync.Client.Services;

/// <summary>
/// Service that manages client configuration fetched from the server.
/// </summary>
public class ClientConfigurationService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ClientConfigurationService> _logger;
    private readonly MachineIdService _machineIdService;
    /// <summary>
    /// Serializes FetchConfigurationAsync so concurrent fetches cannot interleave their writes to
    /// _cachedConfig. The property getters and ClearCache use the field without taking this lock.
    /// </summary>
    private readonly SemaphoreSlim _fetchLock = new(1, 1);

    private ClientConfigResponse? _cachedConfig;

    public ClientConfigurationService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<ClientConfigurationService> logger,
        MachineIdService machineIdService)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
        _machineIdService = machineIdService;
    }

    /// <summary>
    /// Gets the client ID. Uses explicit ClientId from config if available,
    /// otherwise falls back to machine-based generation.
    /// </summary>
    private string GetClientId()
    {
        // Check for explicit ClientId in configuration (e.g., for a fixed server identity)
        var configuredClientId = _configuration["SyncClient:ClientId"];

        // Whitespace-only values count as absent, so a blank setting falls through to the
        // machine-derived ID.
        if (!string.IsNullOrWhiteSpace(configuredClientId))
        {
            return configuredClientId;
        }

        // Fall back to machine-based ID generation
        return _machineIdService.GetMachineId();
    }

    /// <summary>
    /// Gets the current tenant ID from cached configuration.
    /// </summary>
    public string TenantId => _cachedConfig?.TenantId ?? string.Empty;

    /// <summary>
    /// Gets the encryption key bytes from cached configuration.
    /// </summary>
    public byte[] DecryptionKey =>
        _cachedConfig?.DecryptionKeyBase64 is { Length: > 0 } value
            ? Convert.FromBase64String(value)
            : [];

    /// <summary>
    /// Gets the encryption IV bytes from cached configuration.
    /// </summary>
    public byte[] DecryptionIV =>
        _cachedConfig?.DecryptionIVBase64 is { Length: > 0 } value
            ? Convert.FromBase64String(value)
            : [];

    /// <summary>
    /// Gets whether decryption is enabled for this client.
    /// </summary>
    public bool IsEncryptionEnabled =>
        (_cachedConfig?.EncryptionEnabled ?? false) &&
        DecryptionKey.Length > 0 &&
        DecryptionIV.Length > 0;

    /// <summary>
    /// Gets whether the client has been configured (has tenant config from server).
    /// </summary>
    public bool IsConfigured => _cachedConfig != null;

    /// <summary>
    /// Fetches configuration from the Sync Server.
    /// </summary>
    public async Task<bool> FetchConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // The wait stays outside the try because a cancelled wait never acquired the lock and must
        // not reach the Release in finally.
        await _fetchLock.WaitAsync(cancellationToken);
        try
        {
            var clientId = GetClientId();
            _logger.LogInformation("Fetching configuration from server using client ID: {ClientId}", clientId);

            var client = _httpClientFactory.CreateClient("SyncServer");

            var request = new ClientConfigRequest
            {
                Client = new ClientInfo
                {
                    ClientId = clientId,
                    ComputerName = Environment.MachineName,
                    IpAddress = GetLocalIPAddress()
                }
            };

            var response = await client.PostAsJsonAsync("/api/sync/config", request, cancellationToken);

            // A non-success status returns false and leaves any previously cached configuration in
            // place.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to fetch configuration: {StatusCode} {ReasonPhrase}",
                    response.StatusCode, response.ReasonPhrase);
                return false;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // A JSON body of null deserializes to null and wipes the previous cache. A
            // JsonException leaves the previous cache untouched because the assignment never
            // happens.
            _cachedConfig = JsonSerializer.Deserialize<ClientConfigResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (_cachedConfig == null)
            {
                _logger.LogError("Failed to deserialize configuration response");
                return false;
            }

            _logger.LogInformation("Configuration fetched successfully. TenantId: {TenantId}, Encryption enabled: {EncryptionEnabled}",
                _cachedConfig.TenantId, _cachedConfig.EncryptionEnabled);

            return true;
        }
        catch (Exception ex)
        {
            // Cancellation of the HTTP call also lands here, so callers see false rather than an
            // OperationCanceledException.
            _logger.LogError(ex, "Error fetching configuration from server");
            return false;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    /// <summary>
    /// Clears the cached configuration.
    /// </summary>
    public void ClearCache()
    {
        _cachedConfig = null;
        _logger.LogInformation("Configuration cache cleared");
    }

    /// <summary>
    /// Returns the first IPv4 address in the order DNS lists them and skips IPv6 entries. It
    /// returns null when there is no IPv4 address or the lookup throws.
    /// </summary>
    private string? GetLocalIPAddress()
    {
        try
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
