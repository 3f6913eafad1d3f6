/*
 * One command of the control channel, in web JSON ({command, id, index, last, text}). For
 * "clipboard" it carries one chunk of a text: Id names the text, Index counts its chunks from 0
 * and Last marks the final one.
 */
namespace Remote.Shared.Protocol;

public sealed record RemoteCommand(
    string Command,
    long Id = 0,
    int Index = 0,
    bool Last = false,
    string? Text = null);
