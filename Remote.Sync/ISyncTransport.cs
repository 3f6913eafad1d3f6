/*
 * The channels the app hands in: a control channel for commands such as clipboard text, and a file
 * channel for file messages (text) and file content (binary frames).
 */
namespace Remote.Sync;

public interface ISyncTransport
{
    /// <summary>Each send returns false when the message could not be handed to the channel.</summary>
    bool SendControl(string json);
    bool SendFileText(string json);
    bool SendFileBinary(byte[] frame);
    /// <summary>Bytes the file channel has accepted but not yet sent; senders wait while it is high.</summary>
    long FileBufferedAmount { get; }
}
