/*
 * Describes one produced sync file: job identity and sequence, scope, source and destination
 * tables, change range, and where and how its blob is stored.
 */
using System;

namespace PrideLia.Sync.Contracts;

public class SyncManifest
{
	public Guid JobId { get; set; }
	public long JobSequence { get; set; }
	public string? ScopeName { get; set; }
	public string? ScopeKey { get; set; }
	public int ScopeVersion { get; set; }

	public string? TenantId { get; set; }
	public string? ClientId { get; set; }

	public string? SourceTable { get; set; }
	public string? DestinationTable { get; set; }

	public SyncFileType FileType { get; set; }

	/// <summary>
	/// Range bounds are raw byte arrays and may be null.
	/// </summary>
	public byte[]? FromLsn { get; set; }
	public byte[]? ToLsn { get; set; }

	public DateTime GeneratedUtc { get; set; }

	public string? BlobUri { get; set; }

	public long? BlobSizeBytes { get; set; }
	public string? ContentType { get; set; }
	public bool IsCompressed { get; set; }
	/// <summary>
	/// Explicitly defaults to false, so a manifest counts as unencrypted unless set.
	/// </summary>
	public bool IsEncrypted { get; set; } = false;
	public string? EncryptionAlgorithm { get; set; }
}
