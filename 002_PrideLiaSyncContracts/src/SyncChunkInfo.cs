/*
 * Describes one chunk of a sync job: its order, kind of content, blob location, and whether its
 * bytes are compressed or encrypted.
 */
namespace PrideLia.Sync.Contracts;

public enum SyncChunkType
{
    SqlSchema,
    BulkData,
    IncrementalSql
}

public class SyncChunkInfo
{
    public Guid ChunkId { get; set; }
    public int ChunkIndex { get; set; }
    public SyncChunkType ChunkType { get; set; }

    public string BlobUri { get; set; } = default!;
    public string ContentType { get; set; } = default!;

    public long? ApproxSizeBytes { get; set; }

    public bool IsCompressed { get; set; }
    public bool IsEncrypted { get; set; }
    /// <summary>
    /// Nullable string; nothing in this class ties its value to IsEncrypted.
    /// </summary>
    public string? EncryptionAlgorithm { get; set; }
}
