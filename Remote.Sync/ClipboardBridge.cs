/*
 * Watches the local clipboard and forwards new text or file lists to the partner, and puts text
 * and file offers received from the partner onto the local clipboard. Local changes arrive in
 * OnLocalChanged. SendText splits text into numbered chunks, OnClipboardCommand reassembles them,
 * and the text is written on the UI thread. File offers arrive as FileTransferEndpoint events and
 * are either placed as virtual files through the STA owner thread or downloaded to a temporary
 * folder and placed as a file drop list. After each of its own writes the bridge stores the
 * clipboard sequence number in _ignoreSequence, so the resulting notification is not sent back.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Remote.Shared.Protocol;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsTextFormat = System.Windows.Forms.TextDataFormat;

namespace Remote.Sync;

public sealed class ClipboardBridge : IDisposable
{
    /// <summary>
    /// Reassembly state for one incoming text message; Next is the chunk index expected next.
    /// </summary>
    private sealed class TextReceive
    {
        public readonly long Id;
        public readonly StringBuilder Text;
        public int Next;
        public TextReceive(long id) { Id = id; Text = new StringBuilder(); }
    }

    /// <summary>
    /// Counted in runes, so a surrogate pair is never split across two chunks.
    /// </summary>
    private const int ChunkRunes = 64;
    /// <summary>
    /// Counted in UTF-16 chars and checked both before sending and while reassembling.
    /// </summary>
    private const int MaxText = 65536;

    private static readonly JsonSerializerOptions TextJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly ISyncTransport _transport;
    private readonly Action<Action> _ui;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards _rx, which both OnClipboardCommand and Reset change.
    /// </summary>
    private readonly object _rxGate = new();

    private ClipboardMonitor? _monitor;
    private CancellationTokenSource? _download;
    private ClipboardOwnerThread? _owner;
    private VirtualFileDataObject? _virtualFiles;
    private TextReceive? _rx;

    /// <summary>
    /// Last text sent or received, in normalised form; equal text is neither resent nor rewritten.
    /// </summary>
    private string? _lastText;
    /// <summary>
    /// Sequence number taken right after one of our own writes; a notification carrying this number
    /// is our own change.
    /// </summary>
    private uint _ignoreSequence;
    /// <summary>
    /// Keeps message ids strictly increasing even when two sends fall within the same millisecond.
    /// </summary>
    private long _lastId;
    private volatile bool _enabled;
    private volatile bool _disposed;

    public volatile bool PeerSupportsText;
    public volatile bool PeerSupportsFiles;
    public bool UseVirtualFiles { get; set; } = true;

    public FileTransferEndpoint Files { get; }
    public event Action<string?>? StatusChanged;

    public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "RemoteSync");
    /// <summary>
    /// 4096 &lt;&lt; 20 = 4,294,967,296 bytes (4 GiB), summed over all files of one offer.
    /// </summary>
    private const long MaxDownloadBytes = 4_096L << 20;

    public ClipboardBridge(ISyncTransport transport, Action<Action> ui, Action<string> log)
    {
        _transport = transport;
        _ui = ui;
        _log = log;

        Files = new FileTransferEndpoint(transport, log);
        // Endpoint events are marshalled through _ui, so all clipboard writes and the
        // _virtualFiles state stay on the UI thread.
        Files.OfferReceived += offer => _ui(() => ApplyRemoteFiles(offer));
        Files.OfferCleared += id => _ui(() => DropRemoteFiles(id));
        Files.PeerHello += () => PeerSupportsFiles = true;
    }

    /// <summary>
    /// Calling this twice has no extra effect. Changed is raised from the message loop of the
    /// calling thread, because the monitor's window is created on that thread.
    /// </summary>
    public void Start()
    {
        if (_monitor != null) return;
        CleanupOldDownloads();
        _monitor = new ClipboardMonitor();
        _monitor.Changed += OnLocalChanged;
    }

    public void SetEnabled(bool enabled)
    {
        _ui(() =>
        {
            if (_disposed || _enabled == enabled) return;
            _enabled = enabled;
            // Enabling rebases so that content already on the clipboard is not sent at once;
            // disabling withdraws the partner's files and cancels any download.
            if (enabled) Rebase();
            else DropAllRemoteFiles();
        });
    }

    public void Reset()
    {
        Files.Reset();
        lock (_rxGate) _rx = null;
        // Both flags stay false until the partner announces itself again; PeerHello sets file
        // support.
        PeerSupportsText = PeerSupportsFiles = false;
        _ui(DropAllRemoteFiles);
    }

    private void Rebase()
    {
        // Treats the current clipboard as already seen: its notification is ignored and its text
        // becomes _lastText.
        _ignoreSequence = ClipboardMonitor.SequenceNumber;
        _lastText = TryAccess(() => WinFormsClipboard.ContainsText() ? Normalize(WinFormsClipboard.GetText()) : null);
    }

    private void OnLocalChanged()
    {
        if (!_enabled || _disposed) return;
        if (ClipboardMonitor.SequenceNumber == _ignoreSequence) return;

        var own = _virtualFiles;
        // An OLE result of 0 (S_OK) means our own virtual-file object is still the clipboard
        // content, so there is nothing new to send.
        if (own != null && Native.OleIsCurrentClipboard(own) == 0) return;

        try
        {
            // A file list takes precedence over text when both are on the clipboard.
            if (PeerSupportsFiles)
            {
                if (TryAccess(() => WinFormsClipboard.ContainsFileDropList()))
                {
                    var paths = TryAccess<List<string>>(
                        () => WinFormsClipboard.GetFileDropList().Cast<string>().ToList());
                    if (paths is { Count: > 0 })
                    {
                        _ = Files.OfferAsync(paths);
                        return;
                    }
                }
            }

            // Anything that is not a file list withdraws earlier file offers, so the partner never
            // keeps a stale offer.
            Files.ClearOffers();
            if (!PeerSupportsText) return;

            var text = TryAccess(() => WinFormsClipboard.ContainsText()
                ? Normalize(WinFormsClipboard.GetText()) : null);
            // Also stops text that just came from the partner from echoing back.
            if (string.IsNullOrEmpty(text) || text == _lastText) return;
            _lastText = text;
            SendText(text);
        }
        catch (Exception e)
        {
            _log("Zwischenablage konnte nicht gelesen werden: " + e.Message);
        }
    }

    private void SendText(string text)
    {
        if (text.Length > MaxText)
        {
            _log("Zwischenablage ist zu groß und wird nicht übertragen.");
            return;
        }
        // Example: 150 runes give chunks of 64, 64 and 22 runes, sent with indexes 0, 1 and 2, and
        // only the last one flagged last.
        var chunks = new List<string>();
        var run = new StringBuilder();
        var count = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            run.Append(rune.ToString());
            if (++count == ChunkRunes)
            {
                chunks.Add(run.ToString());
                run.Clear();
                count = 0;
            }
        }
        if (run.Length > 0) chunks.Add(run.ToString());

        // A millisecond timestamp, raised to previous id + 1 when the clock has not moved on.
        var id = _lastId = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _lastId + 1);
        for (var i = 0; i < chunks.Count; i++)
        {
            var json = JsonSerializer.Serialize(
                new { command = "clipboard", id, index = i, last = i == chunks.Count - 1, text = chunks[i] },
                TextJson);
            // On a failed send the rest is dropped; the receiver never sees last and discards the
            // partial text once the next id starts.
            if (!_transport.SendControl(json)) return;
        }
    }

    public void OnClipboardCommand(RemoteCommand cmd)
    {
        if (!_enabled || cmd.Text == null) return;

        string? text;
        lock (_rxGate)
        {
            // A different id replaces any unfinished message, but only when it starts at index 0.
            if (_rx == null || _rx.Id != cmd.Id)
            {
                if (cmd.Index != 0) return;
                _rx = new TextReceive(cmd.Id);
            }
            // A gap, a repeated index or growth past MaxText discards the whole message.
            if (cmd.Index != _rx.Next || _rx.Text.Length + cmd.Text.Length > MaxText)
            {
                _rx = null;
                return;
            }
            _rx.Text.Append(cmd.Text);
            _rx.Next++;
            // Nothing is applied until the chunk flagged last arrives.
            if (!cmd.Last) return;
            text = _rx.Text.ToString();
            _rx = null;
        }
        // The text is copied out under the lock, and the clipboard is then written on the UI
        // thread without holding it.
        _ui(() => ApplyRemoteText(text));
    }

    private static string Normalize(string text)
    {
        var b = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r') { b.Append('\n'); if (i + 1 < text.Length && text[i + 1] == '\n') i++; }
            else if (c != '\t' && c != '\n' && char.IsControl(c)) continue;
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Retries a clipboard access held by another process: five tries with a 20 ms pause after each
    /// of the first four, then default instead of throwing.
    /// </summary>
    private static T? TryAccess<T>(Func<T> access)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return access(); }
            catch (ExternalException) when (attempt < 4) { Thread.Sleep(20); }
            catch (ExternalException) { return default; }
        }
    }

    private void ApplyRemoteText(string received)
    {
        if (!_enabled || _disposed) return;
        var text = Normalize(received);
        if (text.Length == 0 || text == _lastText) return;
        try
        {
            // A clipboard still held after every retry counts as a failed write.
            if (!TryAccess(() =>
            {
                // Text is kept with LF internally and converted back to CRLF for Windows.
                WinFormsClipboard.SetText(text.Replace("\n", "\r\n"), WinFormsTextFormat.UnicodeText);
                return true;
            })) throw new ExternalException("Die Zwischenablage ist belegt.");
            // Only written text counts as applied, so the same text sent again is retried.
            _lastText = text;
            // Read after the write, so the notification caused by SetText is skipped.
            _ignoreSequence = ClipboardMonitor.SequenceNumber;
        }
        catch (Exception e)
        {
            _log("Zwischenablage konnte nicht geschrieben werden: " + e.Message);
        }
    }

    public void OnFileText(string json) => Files.OnText(json);
    public void OnFileBinary(byte[] frame) => Files.OnBinary(frame);

    private void ApplyRemoteFiles(RemoteOffer offer)
    {
        if (!_enabled || _disposed) return;
        // Virtual files are tried first; any failure falls back to a full download.
        if (UseVirtualFiles && TryPlaceVirtualFiles(offer)) return;
        StartDownload(offer);
    }

    private void StartDownload(RemoteOffer offer)
    {
        _download?.Cancel();
        // The token source is passed into the task, so a later StartDownload only cancels this
        // run.
        var cts = _download = new CancellationTokenSource();
        _ = Task.Run(() => DownloadAsync(offer, cts));
    }

    private bool TryPlaceVirtualFiles(RemoteOffer offer)
    {
        try
        {
            _download?.Cancel();
            var data = new VirtualFileDataObject(offer, Files, _log);
            _virtualFiles = data;
            // The owner thread is created on first use and reused for every later offer.
            _owner ??= new ClipboardOwnerThread();
            // The data object is placed on the owner's STA thread, which then owns the clipboard
            // content.
            if (!_owner.Invoke(data.PlaceOnClipboard))
            {
                _virtualFiles = null;
                return false;
            }
            _ignoreSequence = ClipboardMonitor.SequenceNumber;
            // Counts files only; directories are left out of the number.
            Report($"Dateien des Partners liegen in der Zwischenablage " +
                $"({offer.Items.Count(i => !i.IsDirectory)} Datei(en)) – zum Übertragen im Explorer einfügen.");
            return true;
        }
        catch (Exception e)
        {
            _virtualFiles = null;
            _log("Virtuelle Dateien nicht möglich, lade die Dateien herunter: " + e.Message);
            return false;
        }
    }

    private async Task DownloadAsync(RemoteOffer offer, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        // One folder per offer, named by the id in hex; offer 255 uses "ff".
        var root = Path.Combine(TempRoot, offer.Id.ToString("x"));
        // The trailing separator keeps a sibling folder such as "ff2" from passing the prefix test
        // for "ff".
        var rootPrefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        // Directories carry no data, so only file sizes count towards the limit.
        var total = offer.Items.Where(i => !i.IsDirectory).Sum(i => i.Size);
        if (total > MaxDownloadBytes)
        {
            Report($"Die kopierten Dateien sind zu groß für die Übertragung " +
                $"({total >> 20} MB, höchstens {MaxDownloadBytes >> 20} MB).");
            return;
        }
        long transferred = 0;
        var lastReport = Environment.TickCount64;
        try
        {
            Directory.CreateDirectory(root);
            Report(total == 0 ? "Dateien werden übertragen …" : "Dateien werden übertragen … 0 %");
            var buffer = new byte[64 * 1024];
            for (var index = 0; index < offer.Items.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var item = offer.Items[index];
                var local = Path.GetFullPath(Path.Combine(root, item.Path.Replace('/', Path.DirectorySeparatorChar)));
                // Item paths that resolve outside the offer folder, for example through "..",
                // abort the whole download.
                if (!local.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Ungültiger Pfad vom Partner.");

                if (item.IsDirectory)
                {
                    Directory.CreateDirectory(local);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                // CreateNew throws if the file already exists, so duplicate paths in one offer
                // fail the download.
                using (var source = Files.OpenFile(offer.Id, index))
                using (var sink = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                {
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        sink.Write(buffer, 0, read);
                        transferred += read;
                        // Progress is reported at most once per second; 30 MB of 120 MB shows 25
                        // %.
                        if (total > 0 && Environment.TickCount64 - lastReport > 1000)
                        {
                            lastReport = Environment.TickCount64;
                            Report($"Dateien werden übertragen … {transferred * 100 / total} %");
                        }
                    }
                }
                if (item.LastWriteUtcTicks > 0)
                    File.SetLastWriteTimeUtc(local, new DateTime(item.LastWriteUtcTicks, DateTimeKind.Utc));
            }

            // Only top-level entries (no '/') go into the drop list; their directories bring the
            // nested files with them.
            var roots = offer.Items.Where(i => !i.Path.Contains('/')).Select(i => Path.Combine(root, i.Path)).ToArray();
            _ui(() =>
            {
                // A cancelled run must not overwrite the clipboard after a newer offer or after
                // the bridge was disabled.
                if (ct.IsCancellationRequested || !_enabled || _disposed) return;
                var list = new StringCollection();
                list.AddRange(roots);
                try
                {
                    if (!TryAccess(() =>
                    {
                        WinFormsClipboard.SetFileDropList(list);
                        return true;
                    })) throw new ExternalException("Die Zwischenablage ist belegt.");
                    _ignoreSequence = ClipboardMonitor.SequenceNumber;
                    Report("Dateien des Partners liegen in der Zwischenablage – zum Übernehmen im Explorer einfügen.");
                }
                catch (Exception e)
                {
                    Report("Dateien konnten nicht in die Zwischenablage gelegt werden: " + e.Message);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled download leaves no partial files behind.
            TryDelete(root);
        }
        catch (Exception e)
        {
            if (!ct.IsCancellationRequested) Report("Dateiübertragung fehlgeschlagen: " + e.Message);
            TryDelete(root);
        }
    }

    private void Report(string text)
    {
        _log(text);
        StatusChanged?.Invoke(text);
    }

    private static void TryDelete(string path)
    {
        try { Directory.Delete(path, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void CleanupOldDownloads()
    {
        try
        {
            if (!Directory.Exists(TempRoot)) return;
            foreach (var dir in Directory.GetDirectories(TempRoot))
            {
                // Folders older than twelve hours by creation time are removed; locked ones stay
                // until a later start.
                if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) > TimeSpan.FromHours(12))
                    TryDelete(dir);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void DropRemoteFiles(long offerId)
    {
        // Any running download is cancelled whatever its offer; virtual files are dropped only
        // when they belong to the cleared offer.
        _download?.Cancel();
        if (_virtualFiles?.OfferId == offerId) DropAllRemoteFiles();
    }

    private void DropAllRemoteFiles()
    {
        _download?.Cancel();
        var data = _virtualFiles;
        if (data == null) return;
        _virtualFiles = null;
        _owner?.Post(() =>
        {
            try
            {
                // Clears the clipboard only while our object is still on it, so anything the user
                // copied since is kept.
                if (Native.OleIsCurrentClipboard(data) == 0) Native.OleSetClipboard(null);
            }
            catch (COMException) { }
        });
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing.
        if (_disposed) return;
        _disposed = true;
        Files.Dispose();
        _owner?.Dispose();
        _monitor?.Dispose();
        _monitor = null;
    }
}
