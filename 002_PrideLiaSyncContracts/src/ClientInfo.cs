/*
 * Identifies a calling client; every field is optional and may be null.
 */
namespace PrideLia.Sync.Contracts;

public class ClientInfo
{
	public string? ClientId { get; set; }
	public string? ComputerName { get; set; }
	public string? IpAddress { get; set; }
}
