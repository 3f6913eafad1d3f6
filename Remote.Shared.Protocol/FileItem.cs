/*
 * One entry of a file offer: a file or a directory, named by its path relative to the offer's
 * roots with '/' between segments, whatever the platform of either peer.
 */
namespace Remote.Shared.Protocol;

public sealed class FileItem
{
    public string Path { get; set; } = "";
    /// <summary>Bytes of a file; 0 for a directory, which carries no data.</summary>
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
    /// <summary>Last write time as UTC ticks; 0 when unknown.</summary>
    public long LastWriteUtcTicks { get; set; }
}
