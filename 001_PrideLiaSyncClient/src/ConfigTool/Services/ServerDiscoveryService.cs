/*
 * Exposes a fixed default sync server URL through a read-only property.
 */
namespace PrideLia.Sync.Client.ConfigTool.Services;

public class ServerDiscoveryService
{
    private const string _defaultServerUrl = "https://datasync-portal.example/";
    public string DefaultServerUrl => _defaultServerUrl;

    public void ClearAccessToken()
    {
        
    }
}
