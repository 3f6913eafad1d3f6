/*
 * Runs both sides of a drag-and-drop file exchange over an ISyncTransport. As provider it walks
 * dragged paths into a bounded offer, announces the offer as a JSON "list" message and streams
 * each requested file as binary frames tagged with a 4-byte request id. As consumer it keeps the
 * peer's offers and opens one ReceiveStream per requested file, then routes "done", "err" and
 * binary frames to that stream by request id. The peer's messages enter through OnText and
 * OnBinary. All shared lists and dictionaries are guarded by _gate, and Reset or Dispose fails
 * open readers and cancels running sends.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using Remote.Shared.Protocol;

namespace Remote.Sync;

/// <summary>File transfer between both peers. The endpoint announces its current offers (files or the complete
/// content of dragged directories) and serves their content on request. As a consumer it lets the local user
/// open exactly the files the peer announced; their content is pulled chunk by chunk and acknowledged.</summary>
public sealed class FileTransferEndpoint : IDisposable
{
    // at most this many files are served at once, and the file channel is not filled beyond this many
    // buffered bytes
    private const int MaxActiveSends = 16;
    /// <summary>
    /// 1 MiB is 1,048,576 bytes; while the transport reports more than this buffered, the sender
    /// polls every 2 ms.
    /// </summary>
    private const long MaxBufferedBytes = 1024 * 1024;
    // a peer whose receiver vanished without a word (fully suspended or crashed process) would otherwise keep
    // its sender blocked forever on acknowledgements that are not coming
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Paths runs parallel to Items: entry i is the absolute path of item i, or null for a
    /// directory, so one "get" index addresses both lists.
    /// </summary>
    private sealed record LocalOffer(long Id, List<FileItem> Items, List<string?> Paths);

    // one served file: the peer can cancel it, and its acknowledged byte count throttles the sending
    private sealed class SendState : IDisposable
    {
        public readonly CancellationTokenSource Cancel = new();
        public readonly SemaphoreSlim AckSignal = new(0);
        /// <summary>
        /// Acked is added to with Interlocked on the message thread and read with Interlocked.Read
        /// by the sender; each ack also releases AckSignal once, waking the sender to recheck.
        /// </summary>
        public long Acked;
        public void Dispose() { Cancel.Dispose(); AckSignal.Dispose(); }
    }

    private readonly ISyncTransport _transport;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly List<LocalOffer> _local = [];
    private readonly Dictionary<long, RemoteOffer> _remote = [];
    /// <summary>
    /// Both dictionaries are keyed by request id: _receiving holds streams this side opened,
    /// _sending holds files this side serves under ids the peer chose.
    /// </summary>
    private readonly Dictionary<uint, ReceiveStream> _receiving = [];
    private readonly Dictionary<uint, SendState> _sending = [];
    private int _requestSeq;
    private bool _disposed;

    public event Action<RemoteOffer>? OfferReceived;
    public event Action<long>? OfferCleared;
    /// <summary>the peer announced itself - resend our offer.</summary>
    public event Action? PeerHello;

    public FileTransferEndpoint(ISyncTransport transport, Action<string> log) { _transport = transport; _log = log; }

    public bool SendHello() => SendMessage(new FileMessage { Type = "hello" });

    public async Task<bool> OfferAsync(IReadOnlyList<string> paths)
    {
        // enumerating a directory reads its complete, arbitrarily deep content - done off the calling thread
        (LocalOffer? offer, var why) = await Task.Run(() => Enumerate(paths));
        if (offer == null) { _log("Dateien werden nicht übertragen: " + why); return false; }
        string text = JsonSerializer.Serialize(new FileMessage { Type = "list", Id = offer.Id, Items = offer.Items },
                                               FileTransferProtocol.Json);
        // 262144 characters is also the limit OnText applies on receipt, so a list the peer would
        // drop is never sent.
        if (text.Length > 262144) { _log("Dateiliste zu groß – nicht übertragen."); return false; }
        lock (_gate)
        {
            if (_disposed) return false;
            // Only the 8 newest offers stay servable; a "get" for an evicted one is answered with
            // "err".
            _local.Add(offer);
            while (_local.Count > 8) _local.RemoveAt(0);
        }
        int files = offer.Items.Count((item) => !item.IsDirectory);
        _log($"Dateien bereitgestellt: {files} Datei(en), {offer.Items.Count - files} Ordner.");
        // The offer is stored before it is announced, so a fast "get" from the peer already finds
        // it.
        return _transport.SendFileText(text);
    }

    public void ClearOffers()
    {
        long[] ids;
        // Ids are taken and the list cleared under the lock; the "clear" messages go out after it
        // is released.
        lock (_gate) { ids = _local.Select((o) => o.Id).ToArray(); _local.Clear(); }
        foreach (long id in ids) SendMessage(new FileMessage { Type = "clear", Id = id });
    }

    // Walks the dragged path(s) once, up front: every plain file becomes one item below a name unique among
    // the dragged roots (a second "Report.txt" becomes "Report (2).txt"), every directory its complete content,
    // not following reparse points, and never more than a bounded number of entries in total, so a huge drop
    // cannot make this process gather an unbounded list in memory
    private (LocalOffer? Offer, string Error) Enumerate(IReadOnlyList<string> paths)
    {
        // The local functions set error just before returning false, and the caller returns it as
        // the reason.
        string error = "";
        var items = new List<FileItem>();
        var absolute = new List<string?>();
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;

        bool AddFile(FileInfo file, string relative)
        {
            // Directories count toward the 2000 entries as well as files.
            if (items.Count >= FileTransferProtocol.MaxItems) { error = "zu viele Dateien."; return false; }
            long size;
            try { size = file.Length; }
            catch (IOException) { return true; }     // vanished right as it is being enumerated - not an error
            // For example, a 3 GB file rejects the whole offer, and nine 2 GB files pass the
            // per-file check but overflow the 16 GB total on the ninth.
            if (size > FileTransferProtocol.MaxFileBytes) { error = $"'{file.Name}' ist größer als 2 GB."; return false; }
            total += size;
            if (total > FileTransferProtocol.MaxTotalBytes) { error = "die Dateien sind insgesamt zu groß."; return false; }
            items.Add(new FileItem { Path = relative, Size = size, LastWriteUtcTicks = file.LastWriteTimeUtc.Ticks });
            absolute.Add(file.FullName);
            return true;
        }

        bool AddDirectory(DirectoryInfo dir, string relative)
        {
            if (items.Count >= FileTransferProtocol.MaxItems) { error = "zu viele Dateien."; return false; }
            items.Add(new FileItem { Path = relative, IsDirectory = true, LastWriteUtcTicks = dir.LastWriteTimeUtc.Ticks });
            // The null placeholder keeps Paths aligned with Items.
            absolute.Add(null);
            FileSystemInfo[] children;
            // An unreadable directory is still listed, just without content.
            try { children = dir.GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
            foreach (FileSystemInfo child in children)
            {
                // Relative paths always use "/" as separator, whatever the local platform.
                string childRelative = relative + "/" + child.Name;
                if (child is DirectoryInfo childDir)
                { if (!childDir.Attributes.HasFlag(FileAttributes.ReparsePoint) && !AddDirectory(childDir, childRelative)) return false; }
                else if (child is FileInfo childFile && !AddFile(childFile, childRelative)) return false;
            }
            return true;
        }

        foreach (string path in paths)
        {
            // Trailing separators are trimmed so "C:\Data\" yields "Data"; a drive root such as
            // "C:\" yields an empty name and is refused.
            string root = Path.GetFileName(path.TrimEnd('\\', '/'));
            if (root.Length == 0) return (null, "Laufwerke können nicht kopiert werden.");
            root = UniqueRoot(root, roots);
            // A path that is neither a directory nor an existing file is skipped silently; a
            // failed add aborts the whole offer with its error.
            if (Directory.Exists(path) ? !AddDirectory(new DirectoryInfo(path), root) : (File.Exists(path) && !AddFile(new FileInfo(path), root)))
                return (null, error);
        }
        if (items.Count == 0) return (null, "nichts zu übertragen.");
        if (!FileTransferProtocol.TryValidateOffer(items, out string why)) return (null, why);
        // ids are arbitrary within the session; uniqueness over the session is all that matters
        return (new LocalOffer(Random.Shared.NextInt64(1, long.MaxValue), items, absolute), "");
    }

    // a second root of the same name gets a " (2)" suffix before its extension, the way Explorer names copies
    private static string UniqueRoot(string name, HashSet<string> used)
    {
        string candidate = name;
        // Worked example: with "a.txt" already used, Add fails, the candidate becomes "a (2).txt"
        // and is added; if that is taken too, n reaches 3. The set ignores case, so "Report.txt"
        // and "report.TXT" collide.
        for (int n = 2; !used.Add(candidate); n++)
            candidate = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
        return candidate;
    }

    private void OnGet(FileMessage m)
    {
        LocalOffer? offer;
        lock (_gate) offer = _local.FirstOrDefault((o) => o.Id == m.Id);
        // Unknown offers, out-of-range indices and directories all fall through to null and are
        // answered with "err".
        string? path = offer != null && m.Index >= 0 && m.Index < offer.Items.Count && !offer.Items[m.Index].IsDirectory
            ? offer.Paths[m.Index]
            : null;
        if (path == null) { SendMessage(new FileMessage { Type = "err", RequestId = m.RequestId, Message = "Datei nicht (mehr) verfügbar." }); return; }

        var state = new SendState();
        lock (_gate)
        {
            // A request is refused when 16 sends are running or its id is already in use; the
            // unused state is disposed here because no sender will own it.
            if (_disposed || _sending.Count >= MaxActiveSends || !_sending.TryAdd(m.RequestId, state))
            { state.Dispose(); SendMessage(new FileMessage { Type = "err", RequestId = m.RequestId, Message = "Zu viele gleichzeitige Übertragungen." }); return; }
        }
        // reading the file must not block the thread that delivers the peer's messages
        FileItem item = offer!.Items[m.Index];
        // The task is not awaited: SendFileAsync catches every exception itself and releases its
        // slot in its finally block.
        Task.Run(() => SendFileAsync(m.RequestId, path, item.Size, state));
    }

    // sending is throttled twice: by the peer's acknowledgements (at most 4 MiB may be unacknowledged) and by
    // the amount the file channel still has buffered
    private async Task SendFileAsync(uint requestId, string path, long size, SendState state)
    {
        CancellationToken ct = state.Cancel.Token;
        try
        {
            // The share flags let other processes keep writing or deleting; only the size
            // announced in the offer is sent, so growth beyond it is ignored.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            long sent = 0;
            while (sent < size)
            {
                // Example: after 4 MiB sent and nothing acknowledged the sender waits, and each
                // ack wakes it to compare again.
                while (sent - Interlocked.Read(ref state.Acked) >= 4L * 1024 * 1024)
                {
                    // WaitAsync returns false on timeout; cancellation instead throws
                    // OperationCanceledException, caught below as a quiet end.
                    if (!await state.AckSignal.WaitAsync(StallTimeout, ct))
                        throw new IOException("Zeitüberschreitung: der Empfänger liest keine Daten mehr.");
                }
                while (_transport.FileBufferedAmount > MaxBufferedBytes) await Task.Delay(2, ct);
                // A frame is a little-endian 4-byte request id followed by at most 16384 payload
                // bytes, the same bounds OnBinary accepts.
                int want = (int)Math.Min(16384, size - sent);
                var frame = new byte[4 + want];
                BinaryPrimitives.WriteUInt32LittleEndian(frame, requestId);
                int n = await stream.ReadAsync(frame.AsMemory(4, want), ct);
                if (n == 0) throw new IOException("Die Datei wurde während der Übertragung verkürzt.");
                // On a short read the frame is trimmed to the bytes actually read, and the next
                // round reads the rest.
                if (n < want) frame = frame.AsSpan(0, 4 + n).ToArray();
                if (!_transport.SendFileBinary(frame)) throw new IOException("Die Verbindung wurde unterbrochen.");
                sent += n;
            }
            // "done" is sent only once all announced bytes have gone out.
            SendMessage(new FileMessage { Type = "done", RequestId = requestId });
        }
        catch (OperationCanceledException) { }   // the other side closed early or the whole transfer was cancelled - not an error
        catch (Exception ex)
        {
            _log($"Senden fehlgeschlagen: {ex.Message}");
            // I/O and access errors are passed on to the peer as they are; anything else stays generic
            bool userVisible = ex is IOException || ex is UnauthorizedAccessException;
            SendMessage(new FileMessage { Type = "err", RequestId = requestId,
                                          Message = userVisible ? ex.Message : "Interner Fehler." });
        }
        finally { lock (_gate) _sending.Remove(requestId); state.Dispose(); }
    }

    /// <summary>Opens a file of an offer the peer announced; the returned stream pulls its content from the
    /// peer. A stream that is closed incomplete tells the peer to stop sending.</summary>
    public Stream OpenFile(long offerId, int index)
    {
        RemoteOffer? offer;
        lock (_gate) _remote.TryGetValue(offerId, out offer);
        if (offer == null || index < 0 || index >= offer.Items.Count)
            throw new IOException("Die kopierten Dateien sind nicht mehr verfügbar.");
        FileItem item = offer.Items[index];
        if (item.IsDirectory) throw new IOException("Ordner haben keinen Inhalt.");
        // Request ids come from a local counter, so each ReceiveStream opened here gets its own.
        uint requestId = (uint)Interlocked.Increment(ref _requestSeq);
        // The stream reports consumed bytes as acks and its closing as CloseReceive with a
        // completion flag.
        var stream = new ReceiveStream(item.Size, (consumed) => SendAck(requestId, consumed), (complete) => CloseReceive(requestId, complete));
        // The stream is registered before "get" goes out, so the first frame or "done" cannot
        // arrive for an unknown id.
        lock (_gate) { if (_disposed) throw new IOException("Keine Verbindung."); _receiving[requestId] = stream; }
        if (!SendMessage(new FileMessage { Type = "get", Id = offerId, Index = index, RequestId = requestId }))
        { stream.Dispose(); throw new IOException("Keine Verbindung zum Partner."); }
        return stream;
    }

    private void SendAck(uint requestId, long bytes) => SendMessage(new FileMessage { Type = "ack", RequestId = requestId, Bytes = bytes });

    private void CloseReceive(uint requestId, bool complete)
    {
        lock (_gate) _receiving.Remove(requestId);
        // Only an incomplete close sends "cancel", which trips the sender's cancellation token on
        // the peer.
        if (!complete) SendMessage(new FileMessage { Type = "cancel", RequestId = requestId });
    }

    public void OnText(string json)
    {
        // Oversized texts, malformed JSON and unknown message types are all ignored without reply.
        if (json.Length > 262144) return;
        FileMessage? m;
        try { m = JsonSerializer.Deserialize<FileMessage>(json, FileTransferProtocol.Json); }
        catch (JsonException) { return; }
        if (m == null) return;
        switch (m.Type)
        {
            case "hello": PeerHello?.Invoke(); break;
            case "list": OnList(m); break;
            case "clear": lock (_gate) _remote.Remove(m.Id); OfferCleared?.Invoke(m.Id); break;
            case "get": OnGet(m); break;
            case "ack":
                // Non-positive byte counts are ignored so Acked never decreases.
                lock (_gate) if (_sending.TryGetValue(m.RequestId, out var s) && m.Bytes > 0)
                { Interlocked.Add(ref s.Acked, m.Bytes); try { s.AckSignal.Release(); } catch (ObjectDisposedException) { } }
                break;
            case "cancel": lock (_gate) if (_sending.TryGetValue(m.RequestId, out var c)) { try { c.Cancel.Cancel(); } catch (ObjectDisposedException) { } } break;
            case "done": WithReceiver(m.RequestId, (r) => r.Complete()); break;
            // The peer's message is cut to 200 characters, and an empty one is replaced by a
            // generic text.
            case "err": WithReceiver(m.RequestId, (r) => r.Fail(string.IsNullOrWhiteSpace(m.Message) ? "Der Partner konnte die Datei nicht senden." : Truncate(m.Message))); break;
        }
    }

    public void OnBinary(byte[] frame)
    {
        // Frames with no payload or with more than 16384 payload bytes are dropped, so valid
        // lengths run from 5 to 16388.
        if (frame.Length <= 4 || frame.Length > 4 + 16384) return;
        uint requestId = BinaryPrimitives.ReadUInt32LittleEndian(frame);
        WithReceiver(requestId, (r) => r.Push(frame, 4, frame.Length - 4));
    }

    private void WithReceiver(uint requestId, Action<ReceiveStream> action)
    {
        ReceiveStream? r;
        lock (_gate) _receiving.TryGetValue(requestId, out r);
        // The action runs outside the lock; data for finished or cancelled requests is dropped.
        if (r != null) action(r);
    }

    private void OnList(FileMessage m)
    {
        // The peer's list is checked by the same rule applied to this side's own offers.
        if (!FileTransferProtocol.TryValidateOffer(m.Items, out string why)) { _log("Dateiliste des Partners abgelehnt: " + why); return; }
        var offer = new RemoteOffer(m.Id, m.Items);
        lock (_gate)
        {
            // A repeated id replaces the earlier offer; beyond 8 offers the numerically smallest
            // id other than the new one is removed, and since ids are random that is not
            // necessarily the oldest.
            _remote[m.Id] = offer;
            while (_remote.Count > 8) _remote.Remove(_remote.Keys.Where((id) => id != m.Id).Min());
        }
        OfferReceived?.Invoke(offer);
    }

    private static string Truncate(string s) => s.Length <= 200 ? s : s[..200];
    /// <summary>
    /// Returns the transport's result, so callers learn whether the message was handed off.
    /// </summary>
    private bool SendMessage(FileMessage m) => _transport.SendFileText(JsonSerializer.Serialize(m, FileTransferProtocol.Json));

    /// <summary>Drops the offers of both sides, fails all open readers and cancels all running sends.</summary>
    public void Reset()
    {
        ReceiveStream[] readers;
        SendState[] senders;
        // _sending is only snapshotted, not cleared: each sender removes its own entry in its
        // finally block after cancellation.
        lock (_gate) { readers = _receiving.Values.ToArray(); _receiving.Clear(); senders = _sending.Values.ToArray(); _local.Clear(); _remote.Clear(); }
        foreach (ReceiveStream r in readers) r.Fail("Die Verbindung wurde getrennt.");
        foreach (SendState s in senders) { try { s.Cancel.Cancel(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>
    /// _disposed is set before Reset, so OfferAsync, OnGet and OpenFile refuse new work once
    /// clearing starts.
    /// </summary>
    public void Dispose() { lock (_gate) _disposed = true; Reset(); }
}
