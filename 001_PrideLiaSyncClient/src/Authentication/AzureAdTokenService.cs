/*
 * Acquires access tokens through MSAL's public client flow. The constructor builds one client
 * application from the effective options and attaches a file-backed token cache, and
 * GetAccessTokenAsync is the entry point callers use. That method lets one caller in at a time and
 * tries a silent refresh for the first cached account. Only when that is impossible does it fall
 * through to device code or browser sign-in, unless ServiceMode forbids prompting. SignOutAsync
 * removes every cached account, so the next call must prompt again. Tenant values 'common' and
 * 'organizations' both map to the organizations authority and skip the per-request tenant override
 * used by every acquisition path.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace PrideLia.Sync.Client.Authentication;

/// <summary>
/// Service for acquiring Azure AD tokens for API authentication.
/// Supports device code and browser-based authentication for work/school accounts.
/// </summary>
public class AzureAdTokenService
{
    private readonly AzureAdClientOptions _options;
    private readonly ILogger<AzureAdTokenService> _logger;
    private readonly IPublicClientApplication _app;
    /// <summary>
    /// Gate with one permit: concurrent callers of GetAccessTokenAsync queue, so only one silent or
    /// interactive acquisition runs at a time and a second caller cannot start a second sign-in
    /// prompt.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public AzureAdTokenService(
        IOptions<AzureAdClientOptions> options,
        ILogger<AzureAdTokenService> logger)
    {
        _options = options.Value;
        _logger = logger;

        var tenantId = _options.EffectiveTenantId;
        var instance = _options.EffectiveInstance;
        var clientId = _options.EffectiveClientId;

        // For /organizations endpoint (multi-tenant + work accounts only)
        var authority = tenantId.Equals("common", StringComparison.OrdinalIgnoreCase) ||
                        tenantId.Equals("organizations", StringComparison.OrdinalIgnoreCase)
            ? $"{instance}organizations"
            : $"{instance}{tenantId}";

        // The authority is built by plain concatenation, so the instance must end in a slash, as
        // the default does; with tenant 'Common' the result is the instance followed by
        // 'organizations', and any other tenant is appended unchanged. The second argument turns
        // authority validation on.
        _app = PublicClientApplicationBuilder
            .Create(clientId)
            .WithAuthority(authority, true)
            .WithDefaultRedirectUri()
            .Build();

        _logger.LogInformation("Azure AD Authority: {Authority}", authority);

        // Configure token cache persistence
        ConfigureTokenCacheAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Called synchronously from the constructor, which blocks until the cache helper exists. Any
    /// failure, including directory or permission errors, is logged and swallowed, leaving only the
    /// in-memory cache, so tokens are lost when the process exits and a ServiceMode run later finds
    /// no account.
    /// </summary>
    private async Task ConfigureTokenCacheAsync()
    {
        try
        {
            // Creates the directory and its access rules before the cache helper opens the file
            // there, so the file can also be reached by the LocalSystem account.
            TokenCacheConfiguration.EnsureCacheDirectoryWithPermissions();

            var storageProperties = new StorageCreationPropertiesBuilder(
                    TokenCacheConfiguration.CacheFileName,
                    TokenCacheConfiguration.CacheDirectory)
                .WithUnprotectedFile() // Use unencrypted file storage
                .Build();

            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
            // Binds the file to this application's user token cache; the accounts read in
            // GetAccessTokenAsync and removed in SignOutAsync come from it.
            cacheHelper.RegisterCache(_app.UserTokenCache);

            _logger.LogDebug("Token cache configured at: {CachePath}", TokenCacheConfiguration.CacheFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to configure token cache. Tokens will not persist.");
        }
    }

    /// <summary>
    /// Get an access token for the DataSync API, using the cached token when possible.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try block, so no permit
        // was taken and the finally does not release one.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // Try silent first (cached token)
            var accounts = await _app.GetAccountsAsync();
            // Only the first cached account is tried; when several accounts are cached, the rest
            // are ignored.
            var firstAccount = accounts.FirstOrDefault();

            if (firstAccount != null)
            {
                try
                {
                    var builder = _app.AcquireTokenSilent(_options.EffectiveScopes, firstAccount);

                    // Use tenant-specific authority for silent requests
                    var tenant = _options.EffectiveTenantId;
                    // A specific tenant is pinned on the silent request, while 'common' or
                    // 'organizations' leave the application's organizations authority in place.
                    if (!tenant.Equals("common", StringComparison.OrdinalIgnoreCase) &&
                        !tenant.Equals("organizations", StringComparison.OrdinalIgnoreCase))
                    {
                        builder = builder.WithTenantId(tenant);
                    }

                    var silentResult = await builder.ExecuteAsync(cancellationToken);

                    _logger.LogDebug(
                        "Acquired token silently. User: {User}, Expires: {Expiration}",
                        silentResult.Account?.Username,
                        silentResult.ExpiresOn);

                    return silentResult.AccessToken;
                }
                catch (MsalUiRequiredException)
                {
                    // Only MsalUiRequiredException falls through to a prompt; other MSAL or
                    // network errors propagate to the caller, and the finally still releases the
                    // semaphore.
                    _logger.LogInformation("Cached token expired. Prompting for login...");
                }
            }

            // Silent failed or no cached account - interactive prompt required.
            if (_options.ServiceMode)
            {
                // In ServiceMode no prompt is attempted: the caller gets this exception whenever
                // no account is cached or its silent refresh needs user interaction.
                throw new InvalidOperationException(
                    "No cached authentication token available. " +
                    "Please run the Configuration Tool (PrideLia.Sync.Client.exe --config) " +
                    "to sign in before starting the Windows Service.");
            }

            // Interactive prompt
            return await AcquireTokenInteractivelyAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task<string> AcquireTokenInteractivelyAsync(CancellationToken cancellationToken)
    {
        AuthenticationResult result;

        // Browser only when explicitly requested; device code otherwise (better for guest users)
        var authMode = _options.EffectiveAuthMode;

        // Only 'Interactive', compared ignoring case, opens the browser; the default 'DeviceCode'
        // and any unrecognized value use the device code flow.
        if (authMode.Equals("Interactive", StringComparison.OrdinalIgnoreCase))
        {
            result = await AcquireTokenWithBrowserAsync(cancellationToken);
        }
        else
        {
            result = await AcquireTokenWithDeviceCodeAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Authenticated as: {User} (Home Tenant: {HomeTenant})",
            result.Account?.Username ?? "Unknown",
            result.Account?.HomeAccountId?.TenantId ?? "Unknown");

        return result.AccessToken;
    }

    private async Task<AuthenticationResult> AcquireTokenWithDeviceCodeAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting device code authentication...");

        // The callback runs once MSAL has the code and only prints it; ExecuteAsync below then
        // waits until the user finishes, the code expires or the token is cancelled.
        var builder = _app.AcquireTokenWithDeviceCode(_options.EffectiveScopes, deviceCodeResult =>
        {
            Console.WriteLine();
            Console.WriteLine("╔══════════════════════════════════════════════════════════════════════╗");
            Console.WriteLine("║                      AUTHENTICATION REQUIRED                         ║");
            Console.WriteLine("╠══════════════════════════════════════════════════════════════════════╣");
            Console.WriteLine("║                                                                      ║");
            Console.WriteLine("║  To sign in:                                                         ║");
            Console.WriteLine("║  1. Open a web browser and go to: https://microsoft.com/devicelogin  ║");
            // The user code is left-aligned in ten characters so the right border lines up for
            // codes of that length or shorter; longer codes push the border out.
            Console.WriteLine($"║  2. Enter this code: {deviceCodeResult.UserCode,-10}                                   ║");
            Console.WriteLine("║  3. Sign in with your work or school account                         ║");
            Console.WriteLine("║                                                                      ║");
            Console.WriteLine("║  (Guest users: Use your normal email address to sign in)             ║");
            Console.WriteLine("║                                                                      ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════════════════════╝");
            Console.WriteLine();
            return Task.CompletedTask;
        });

        // Include tenant-specific authority if needed
        var tenantId = _options.EffectiveTenantId;
        if (!tenantId.Equals("common", StringComparison.OrdinalIgnoreCase) &&
            !tenantId.Equals("organizations", StringComparison.OrdinalIgnoreCase))
        {
            builder = builder.WithTenantId(tenantId);
        }

        return await builder.ExecuteAsync(cancellationToken);
    }

    private async Task<AuthenticationResult> AcquireTokenWithBrowserAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Opening browser for authentication...");

        Console.WriteLine();
        Console.WriteLine("Opening browser for sign-in...");
        Console.WriteLine("(Guest users: Use your normal email address to sign in)");
        Console.WriteLine();

        var builder = _app.AcquireTokenInteractive(_options.EffectiveScopes)
            .WithUseEmbeddedWebView(false); // Use system browser

        // Only set tenant-specific authority for organizational accounts
        var tenantId = _options.EffectiveTenantId;
        if (!tenantId.Equals("common", StringComparison.OrdinalIgnoreCase) &&
            !tenantId.Equals("organizations", StringComparison.OrdinalIgnoreCase))
        {
            builder = builder.WithTenantId(tenantId);
        }

        return await builder.ExecuteAsync(cancellationToken);
    }

    /// <summary>
    /// Sign out and clear cached tokens.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Removing each account clears its tokens from the registered cache, so the next
        // GetAccessTokenAsync finds no account and prompts, or throws in ServiceMode. Unlike token
        // acquisition, this method does not take the semaphore.
        var accounts = await _app.GetAccountsAsync();
        foreach (var account in accounts)
        {
            await _app.RemoveAsync(account);
            _logger.LogInformation("Signed out: {User}", account.Username);
        }
    }
}
