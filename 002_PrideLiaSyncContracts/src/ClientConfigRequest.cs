/*
 * Request body asking for client configuration, with optional caller identity.
 */
namespace PrideLia.Sync.Contracts;

public class ClientConfigRequest
{
	public ClientInfo? Client { get; set; }
}
