/*
 * What both peers of a file transfer agree on: the JSON form of FileMessage and the bounds of an
 * offer, applied to this side's own offers before they go out and to the peer's list on arrival.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Remote.Shared.Protocol;

public static class FileTransferProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const int MaxItems = 2000;
    public const long MaxFileBytes = 2L * 1024 * 1024 * 1024;
    public const long MaxTotalBytes = 16L * 1024 * 1024 * 1024;

    /// <summary>
    /// An offer holds 1 to 2000 entries; every path is relative and '/'-separated, without an
    /// empty, "." or ".." segment, a drive, a root or a backslash; a file has at most 2 GB and all
    /// files together at most 16 GB. Error is a German reason when false, else empty.
    /// </summary>
    public static bool TryValidateOffer([NotNullWhen(true)] IReadOnlyList<FileItem>? items, out string error)
    {
        error = "";
        if (items == null || items.Count == 0) { error = "nichts zu übertragen."; return false; }
        if (items.Count > MaxItems) { error = "zu viele Dateien."; return false; }
        long total = 0;
        foreach (var item in items)
        {
            // "C:/x" names a drive; a leading '/' gives an empty first segment.
            if (item?.Path is not string path || path.Contains('\\') || (path.Length > 1 && path[1] == ':')
                || path.Split('/').Any(segment => segment is "" or "." or ".."))
            { error = $"ungültiger Pfad '{item?.Path}'."; return false; }
            if (item.IsDirectory) continue;
            if (item.Size > MaxFileBytes) { error = $"'{path}' ist größer als 2 GB."; return false; }
            total += item.Size;
            if (total > MaxTotalBytes) { error = "die Dateien sind insgesamt zu groß."; return false; }
        }
        return true;
    }
}
