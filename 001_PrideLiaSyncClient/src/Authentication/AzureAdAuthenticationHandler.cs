/*
 * Delegating handler that fetches an access token from the token service before each outgoing
 * request and sets it as the Bearer Authorization header. It then passes the request to the inner
 * handler. If getting the token throws, the error is logged and rethrown, so the request is not
 * sent.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace PrideLia.Sync.Client.Authentication;

/// <summary>
/// HTTP message handler that adds Azure AD authentication to requests.
/// </summary>
public class AzureAdAuthenticationHandler : DelegatingHandler
{
    private readonly AzureAdTokenService _tokenService;
    private readonly ILogger<AzureAdAuthenticationHandler> _logger;

    public AzureAdAuthenticationHandler(
        AzureAdTokenService tokenService,
        ILogger<AzureAdAuthenticationHandler> logger)
    {
        _tokenService = tokenService;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Get access token
            var accessToken = await _tokenService.GetAccessTokenAsync(cancellationToken);

            // Add bearer token to request
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            _logger.LogDebug("Added authentication to request {Method} {Uri}",
                request.Method, request.RequestUri);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acquire authentication token");
            throw;
        }

        // Reached only after the header has been set; the inner handler in the pipeline performs
        // the actual send.
        return await base.SendAsync(request, cancellationToken);
    }
}
