/*
 * Carries a client's report on one chunk of a sync job: status, optional error message and client
 * details.
 */
namespace PrideLia.Sync.Contracts;

public class ChunkAcknowledgeRequest
{
    public Guid JobId { get; set; }
    public Guid ChunkId { get; set; }

    public string Status { get; set; } = default!;
    public string? ErrorMessage { get; set; }

    public ClientInfo Client { get; set; } = null!;
}
