/*
 * Runs a background STA thread with its own message loop and a hidden control, so callers can run
 * work on it synchronously with Invoke or queue it with Post.
 */
using System.Windows.Forms;

namespace Remote.Sync;

/// <summary>
/// Ein langlebiger STA-Thread, in dem die virtuellen Dateien in die Zwischenablage gelegt werden.
/// </summary>
internal sealed class ClipboardOwnerThread : IDisposable
{
    private readonly Thread _thread;
    private Control? _control;
    private readonly ManualResetEventSlim _ready = new();

    public ClipboardOwnerThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Clipboard owner" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocks until the control's handle exists, so Invoke never finds _control null.
        _ready.Wait();
    }

    private void Run()
    {
        Application.OleRequired();
        _control = new Control();
        // Reading Handle creates the window on this thread, which Invoke and BeginInvoke need.
        _ = _control.Handle;
        _ready.Set();
        Application.Run(new ApplicationContext());
    }

    public T Invoke<T>(Func<T> function) => (T)_control!.Invoke(function);

    public void Post(Action action)
    {
        try { _control?.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Queues ExitThread on the owner thread itself, which ends its message loop.
    /// </summary>
    public void Dispose() => Post(Application.ExitThread);
}
