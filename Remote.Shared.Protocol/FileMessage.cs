/*
 * One text message of the file channel. Type says which fields count: "hello" none; "list" Id and
 * Items; "clear" Id; "get" Id, Index and RequestId; "ack" RequestId and Bytes; "cancel" and "done"
 * RequestId; "err" RequestId and Message. File content travels as binary frames beside it.
 */
namespace Remote.Shared.Protocol;

public sealed class FileMessage
{
    public string Type { get; set; } = "";
    /// <summary>The offer.</summary>
    public long Id { get; set; }
    /// <summary>Position of the requested item in the offer's Items.</summary>
    public int Index { get; set; }
    /// <summary>Chosen by the side that requests a file; it tags every frame of that file.</summary>
    public uint RequestId { get; set; }
    /// <summary>Bytes consumed since the previous "ack" of the same request.</summary>
    public long Bytes { get; set; }
    public string? Message { get; set; }
    public List<FileItem>? Items { get; set; }
}
