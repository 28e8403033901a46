/*
 * Defines bulk-versus-incremental file kinds, sync request bodies, and acknowledgement of a job by
 * its Guid.
 */
using System;

namespace PrideLia.Sync.Contracts;

public enum SyncFileType
{
	InitialBulk,
	Incremental
}

public class SyncRequest
{
	public ClientInfo? Client { get; set; }
}

public class AcknowledgeRequest
{
	public Guid JobId { get; set; }
	public ClientInfo? Client { get; set; }
}
