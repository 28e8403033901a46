using System.Text.Json.Serialization;

namespace PrideLia.Sync.Client.ConfigTool.Models;

/// <summary>
/// Complete client configuration model.
/// </summary>
public class ClientConfiguration
{
    [JsonPropertyName("SyncClient")]
    public SyncClientOptions SyncClient { get; set; } = new();

    [JsonPropertyName("ConnectionStrings")]
    public ConnectionStringsOptions ConnectionStrings { get; set; } = new();

    [JsonPropertyName("AzureAd")]
    public AzureAdOptions AzureAd { get; set; } = new();

    [JsonPropertyName("SyncServer")]
    public SyncServerOptions SyncServer { get; set; } = new();

    /// <summary>
    /// Logging alone is nullable, so a file without that section keeps it null, while the other
    /// sections default to empty objects.
    /// </summary>
    [JsonPropertyName("Logging")]
    public LoggingOptions? Logging { get; set; }
}

/// <summary>
/// Sync client options.
/// </summary>
public class SyncClientOptions
{
    [JsonPropertyName("ClientId")]
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 300 seconds when the JSON omits the value; no range check is made here.
    /// </summary>
    [JsonPropertyName("IntervalSeconds")]
    public int IntervalSeconds { get; set; } = 300;
}

/// <summary>
/// Connection string options.
/// </summary>
public class ConnectionStringsOptions
{
    [JsonPropertyName("LocalDb")]
    public string LocalDb { get; set; } = string.Empty;
}

/// <summary>
/// Azure AD authentication options for the configuration tool.
/// Uses hardcoded defaults when values are not specified.
/// </summary>
public class AzureAdOptions
{
    /// <summary>
    /// Default Azure AD instance URL.
    /// </summary>
    public const string DefaultInstance = "https://login.microsoftonline.com/";

    /// <summary>
    /// Default Azure AD tenant ID.
    /// </summary>
    public const string DefaultTenantId = "YOUR_TENANT_ID";

    /// <summary>
    /// Default Azure AD client ID (public desktop app).
    /// </summary>
    public const string DefaultClientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// Default scopes for authentication.
    /// </summary>
    public static readonly string[] DefaultScopes = new[]
    {
        "api://YOUR_CLIENT_ID/access_as_user",
        "offline_access"
    };

    /// <summary>
    /// Empty strings here mean "use the default"; the Effective properties below resolve them.
    /// </summary>
    [JsonPropertyName("Instance")]
    public string Instance { get; set; } = string.Empty;

    [JsonPropertyName("TenantId")]
    public string TenantId { get; set; } = string.Empty;

    [JsonPropertyName("ClientId")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("Scopes")]
    public string[] Scopes { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Kept as free text; no set of valid values is enforced in this model.
    /// </summary>
    [JsonPropertyName("AuthMode")]
    public string AuthMode { get; set; } = "Interactive";

    /// <summary>
    /// Gets the effective instance URL, using default if not specified.
    /// </summary>
    [JsonIgnore]
    public string EffectiveInstance => string.IsNullOrWhiteSpace(Instance) 
        ? DefaultInstance 
        : Instance;

    /// <summary>
    /// Gets the effective tenant ID, using default if not specified.
    /// </summary>
    [JsonIgnore]
    public string EffectiveTenantId => string.IsNullOrWhiteSpace(TenantId) 
        ? DefaultTenantId 
        : TenantId;

    /// <summary>
    /// Gets the effective client ID, using default if not specified.
    /// </summary>
    [JsonIgnore]
    public string EffectiveClientId => string.IsNullOrWhiteSpace(ClientId) 
        ? DefaultClientId 
        : ClientId;

    /// <summary>
    /// Gets the effective scopes, using defaults if not specified.
    /// </summary>
    [JsonIgnore]
    public string[] EffectiveScopes => Scopes == null || Scopes.Length == 0 
        ? DefaultScopes 
        : Scopes;
}

/// <summary>
/// Sync server options.
/// </summary>
public class SyncServerOptions
{
    [JsonPropertyName("BaseUrl")]
    public string BaseUrl { get; set; } = string.Empty;
}

/// <summary>
/// Logging options.
/// </summary>
public class LoggingOptions
{
    [JsonPropertyName("LogLevel")]
    public Dictionary<string, string>? LogLevel { get; set; }
}
