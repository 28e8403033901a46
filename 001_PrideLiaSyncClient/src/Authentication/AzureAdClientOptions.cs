namespace PrideLia.Sync.Client.Authentication;

/// <summary>
/// Configuration options for Azure AD client authentication.
/// Settings are read from the AzureAd section in appsettings.json.
/// Defaults are provided for PrideLia Sync when values are not specified.
/// </summary>
public class AzureAdClientOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "AzureAd";

    /// <summary>
    /// The DispatchSync API scope.
    /// </summary>
    public static readonly string[] DefaultScopes =
        [
        "api://<CLIENT_ID>/access_as_user",
        "offline_access"
    ];

    /// <summary>
    /// Default Azure AD instance URL.
    /// </summary>
    public const string DefaultInstance = "https://login.microsoftonline.com/";

    /// <summary>
    /// Default Tenant ID for PrideLia Sync application.
    /// </summary>
    public const string DefaultTenantId = "<TENANT_ID>";

    /// <summary>
    /// Default Client ID (Application ID of the remote DataSync API).
    /// </summary>
    public const string DefaultClientId = "<CLIENT_ID>";

    /// <summary>
    /// Default authentication mode.
    /// </summary>
    public const string DefaultAuthMode = "DeviceCode";

    /// <summary>
    /// Whether running as a Windows Service (Session 0).
    /// When true, interactive authentication will fail and throw an exception.
    /// </summary>
    public bool ServiceMode { get; set; } = false;

    /// <summary>
    /// Effective Instance URL (with default fallback).
    /// </summary>
    public string EffectiveInstance => string.IsNullOrWhiteSpace(Instance) ? DefaultInstance : Instance;

    /// <summary>
    /// Effective Tenant ID (with default fallback).
    /// </summary>
    public string EffectiveTenantId => string.IsNullOrWhiteSpace(TenantId) ? DefaultTenantId : TenantId;

    /// <summary>
    /// Effective Client ID (with default fallback).
    /// </summary>
    public string EffectiveClientId => string.IsNullOrWhiteSpace(ClientId) ? DefaultClientId : ClientId;

    /// <summary>
    /// Effective scopes (with default fallback).
    /// </summary>
    public string[] EffectiveScopes => Scopes is { Length: > 0 } ? Scopes : DefaultScopes;

    /// <summary>
    /// Effective authentication mode (with default fallback).
    /// </summary>
    public string EffectiveAuthMode => string.IsNullOrWhiteSpace(AuthMode) ? DefaultAuthMode : AuthMode;

    /// <summary>
    /// Null, empty or whitespace values fall back to the Default constants through the Effective
    /// properties. Code should read those properties rather than these raw values.
    /// </summary>
    public string Instance { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// A null or empty array makes EffectiveScopes return DefaultScopes. Any non-empty array
    /// replaces the defaults entirely instead of adding to them.
    /// </summary>
    public string[] Scopes { get; set; } = [];
    /// <summary>
    /// Only "Interactive", in any case, selects the browser flow in AzureAdTokenService. Every
    /// other value, including unknown ones, uses device code.
    /// </summary>
    public string AuthMode { get; set; } = string.Empty;
}
