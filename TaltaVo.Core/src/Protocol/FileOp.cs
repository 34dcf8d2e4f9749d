namespace TaltaVo.Core.Protocol;

/// <summary>File-transfer message kinds, carried as one byte.</summary>
public enum FileOp : byte
{
    Offer = 1,      // controller → device: outbox file send (push)
    Accept = 2,     // device → controller: accepted (push) / offer for device→controller file (pull)
    Reject = 3,     // either way
    Chunk = 4,      // either way: sequential data
    /// <summary>
    /// The acknowledged offset counts only bytes received without gaps, so a sender can resume from
    /// it.
    /// </summary>
    ChunkAck = 5,   // either way: acknowledges the highest contiguous byte
    /// <summary>
    /// Sent only after every byte has arrived, not merely after the last chunk.
    /// </summary>
    Done = 6,       // either way: end marker, every byte delivered
    Cancel = 7,     // either way
    Pull = 8,       // controller → device: offer me a file from your outbox
    ListDir = 9,    // one-shot browsing request (controller → device)
    DirList = 10,   // browsing reply
    /// <summary>
    /// MkDir and Delete share OpResult as their reply kind.
    /// </summary>
    MkDir = 11,     // operation request; reply is OpResult
    Delete = 12,    // operation request; reply is OpResult
    OpResult = 13,  // operation reply
    ChunkZ = 14
}
