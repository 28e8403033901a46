/*
 * Declares what a sync scope copies: its tables, keys, tenant filter, batch size, and per-column
 * renames, exclusions and conversions. A scope holds table scopes, and each table scope holds
 * column scopes. The lists start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace PrideLia.Sync.Contracts
{
	public class SyncScope
	{
		public string? ScopeName { get; set; }
		public string? ScopeKey { get; set; }
		/// <summary>
		/// Starts at 1 unless set.
		/// </summary>
		public int Version { get; set; } = 1;

		public List<SyncTableScope> Tables { get; set; } = new();
	}

	public class SyncTableScope
	{
		public string? SourceTable { get; set; }
		public string? CaptureInstance { get; set; }
		public string? DestinationTable { get; set; }

		/// <summary>
		/// A key may span several columns.
		/// </summary>
		public List<string> PrimaryKey { get; set; } = new();
		public List<SyncColumnScope> Columns { get; set; } = new();

		public string? TenantFilterColumn { get; set; }
		public int? BulkBatchSize { get; set; }
	}

	public class SyncColumnScope
	{
		public string? Source { get; set; }        // column name at source
		public string? Destination { get; set; }   // column name at destination (renames)
		public bool Ignore { get; set; }       // exclude from output
		public string? Conversion { get; set; }
	}
}
