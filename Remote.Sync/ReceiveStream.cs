/*
 * The reading end of one requested file. The endpoint pushes each frame's payload from the thread
 * that delivers the peer's messages, and ends the stream with Complete ("done") or Fail ("err",
 * lost connection); the reader blocks in Read until one of them arrives. Consumed bytes go back to
 * the sender as acknowledgements, which is what lets it send more.
 */
namespace Remote.Sync;

public sealed class ReceiveStream : Stream
{
    /// <summary>
    /// Consumed bytes are acknowledged in steps of this size, well below the 4 MiB the sender may
    /// have unacknowledged, so it never stalls on a reader that keeps reading.
    /// </summary>
    private const int AckStep = 256 * 1024;

    private readonly long _size;
    private readonly Action<long> _ack;
    private readonly Action<bool> _close;
    /// <summary>Guards every field below; Read waits on it for the next frame.</summary>
    private readonly object _gate = new();
    private readonly Queue<byte[]> _frames = new();
    private int _frameOffset;
    private long _read;
    private long _unacked;
    private bool _complete;
    private string? _failure;
    private bool _closed;

    public ReceiveStream(long size, Action<long> ack, Action<bool> close)
    {
        _size = size;
        _ack = ack;
        _close = close;
    }

    public void Push(byte[] frame, int offset, int count)
    {
        lock (_gate)
        {
            if (_closed) return;
            _frames.Enqueue(frame.AsSpan(offset, count).ToArray());
            Monitor.PulseAll(_gate);
        }
    }

    public void Complete()
    {
        lock (_gate) { _complete = true; Monitor.PulseAll(_gate); }
    }

    public void Fail(string message)
    {
        lock (_gate) { _failure ??= message; Monitor.PulseAll(_gate); }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int n = 0;
        long ack = 0;
        lock (_gate)
        {
            // A failure ends the stream at once, even with frames still queued.
            while (_failure == null && _frames.Count == 0 && !_complete && !_closed) Monitor.Wait(_gate);
            if (_failure != null) throw new IOException(_failure);
            if (_closed) throw new ObjectDisposedException(nameof(ReceiveStream));
            while (n < count && _frames.Count > 0)
            {
                byte[] frame = _frames.Peek();
                int take = Math.Min(count - n, frame.Length - _frameOffset);
                Buffer.BlockCopy(frame, _frameOffset, buffer, offset + n, take);
                n += take;
                _frameOffset += take;
                if (_frameOffset == frame.Length) { _frames.Dequeue(); _frameOffset = 0; }
            }
            _read += n;
            _unacked += n;
            if (_unacked >= AckStep || (_unacked > 0 && _read >= _size)) { ack = _unacked; _unacked = 0; }
        }
        // Sent outside the lock: the ack travels to the peer, and Push must not wait for it.
        if (ack > 0) _ack(ack);
        return n;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _size;
    public override long Position { get => Interlocked.Read(ref _read); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Closes once: complete only when every byte of the file was read, else the peer is told to
    /// stop sending.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        bool complete;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            complete = _read >= _size;
            _frames.Clear();
            Monitor.PulseAll(_gate);
        }
        _close(complete);
        base.Dispose(disposing);
    }
}
