/*
 * Client configuration reply: tenant, Base64 key and IV, encryption flag, UTC generation time.
 */
using System;

namespace PrideLia.Sync.Contracts;

public class ClientConfigResponse
{
	public string? TenantId { get; set; }
	public string? DecryptionKeyBase64 { get; set; }
	public string? DecryptionIVBase64 { get; set; }
	public bool EncryptionEnabled { get; set; }
	public DateTime GeneratedUtc { get; set; }
}
