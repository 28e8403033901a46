// Stand-in, not the real services: a plain Azure AD sign-in (the device-code flow that MSAL
// uses, for an authority https://localhost:PORT/{tenant}) and a small Sync Server that answers
// POST /api/sync/config. It listens on https://localhost only; the port is the setting Port.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrideLia.Sync.Contracts;

var builder = WebApplication.CreateBuilder(args);
var baseUrl = $"https://localhost:{builder.Configuration.GetValue("Port", 5443)}/";
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();

var userId = Guid.NewGuid().ToString();
var deviceCodes = new ConcurrentDictionary<string, DeviceCode>();
var accessTokens = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, (string Tenant, string ClientId)>();
var tenantKeys = new ConcurrentDictionary<string, (string Key, string IV)>();

app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (string tenant, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var code = new DeviceCode(tenant, form["client_id"].ToString(),
        RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ23456789", 8));
    var deviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    deviceCodes[deviceCode] = code;
    return Results.Json(new
    {
        user_code = code.UserCode,
        device_code = deviceCode,
        verification_uri = $"{baseUrl}devicelogin",
        expires_in = 900,
        interval = 1,
        message = $"Open {baseUrl}devicelogin?code={code.UserCode} to sign in."
    });
});

app.MapGet("/devicelogin", (string? code) =>
{
    if (string.IsNullOrWhiteSpace(code))
    {
        return Results.Content("<form>Code: <input name=\"code\"> <button>Sign in</button></form>", "text/html");
    }

    var pending = deviceCodes.Values.FirstOrDefault(c => c.UserCode.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));
    if (pending == null)
    {
        return Results.NotFound("Unknown code.");
    }

    pending.Approved = true;
    app.Logger.LogInformation("Code {UserCode} approved for tenant {Tenant}", pending.UserCode, pending.Tenant);
    return Results.Text("Signed in. You can return to the application.");
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var scope = form["scope"].ToString();
    switch (form["grant_type"].ToString())
    {
        case "device_code":
            var deviceCode = form["device_code"].ToString();
            if (!deviceCodes.TryGetValue(deviceCode, out var code))
            {
                return Error("expired_token", "The device code is unknown or has been used.");
            }
            if (!code.Approved)
            {
                return Error("authorization_pending", "The user has not yet approved the code.");
            }
            deviceCodes.TryRemove(deviceCode, out _);
            return Issue(code.Tenant, code.ClientId, scope);

        case "refresh_token":
            return refreshTokens.TryRemove(form["refresh_token"].ToString(), out var granted)
                ? Issue(granted.Tenant, granted.ClientId, scope)
                : Error("invalid_grant", "The refresh token is unknown.");

        default:
            return Error("unsupported_grant_type", "Only device_code and refresh_token are supported.");
    }
});

app.MapPost("/api/sync/config", (HttpRequest request, ClientConfigRequest body) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
        !accessTokens.TryGetValue(header["Bearer ".Length..], out var tenant))
    {
        return Results.Unauthorized();
    }

    var (key, iv) = tenantKeys.GetOrAdd(tenant, _ =>
    {
        using var aes = Aes.Create();
        return (Convert.ToBase64String(aes.Key), Convert.ToBase64String(aes.IV));
    });
    app.Logger.LogInformation("Configuration for client {ClientId} of tenant {Tenant}", body.Client?.ClientId, tenant);
    return Results.Json(new ClientConfigResponse
    {
        TenantId = tenant,
        DecryptionKeyBase64 = key,
        DecryptionIVBase64 = iv,
        EncryptionEnabled = true,
        GeneratedUtc = DateTime.UtcNow
    });
});

app.Run();

IResult Issue(string tenant, string clientId, string scope)
{
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    accessTokens[accessToken] = tenant;
    refreshTokens[refreshToken] = (tenant, clientId);

    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var idToken = Base64Url(new { alg = "none", typ = "JWT" }) + "." + Base64Url(new Dictionary<string, object>
    {
        ["iss"] = $"{baseUrl}{tenant}/v2.0",
        ["aud"] = clientId,
        ["tid"] = tenant,
        ["oid"] = userId,
        ["sub"] = userId,
        ["preferred_username"] = "user@localhost",
        ["name"] = "Stand-in User",
        ["iat"] = now,
        ["nbf"] = now,
        ["exp"] = now + 3600
    }) + ".";

    return Results.Json(new
    {
        token_type = "Bearer",
        scope,
        expires_in = 3600,
        ext_expires_in = 3600,
        access_token = accessToken,
        refresh_token = refreshToken,
        id_token = idToken,
        client_info = Base64Url(new { uid = userId, utid = tenant })
    });
}

static IResult Error(string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);

static string Base64Url(object value) =>
    Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

class DeviceCode(string tenant, string clientId, string userCode)
{
    public string Tenant { get; } = tenant;
    public string ClientId { get; } = clientId;
    public string UserCode { get; } = userCode;
    public bool Approved { get; set; }
}
