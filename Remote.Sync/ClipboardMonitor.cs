/*
 * Creates a hidden message-only window registered as a clipboard format listener and raises
 * Changed from that window's message loop for each clipboard update.
 */
using System.Windows.Forms;

namespace Remote.Sync;

/// <summary>Meldet Änderungen an der Windows-Zwischenablage (WM_CLIPBOARDUPDATE).</summary>
public sealed class ClipboardMonitor : NativeWindow, IDisposable
{
    private bool _registered;

    public event Action? Changed;

    public ClipboardMonitor()
    {
        // A window with HWND_MESSAGE as parent receives messages but is never shown.
        CreateHandle(new CreateParams { Parent = Native.HWND_MESSAGE });
        _registered = Native.AddClipboardFormatListener(Handle);
        if (!_registered)
            throw new InvalidOperationException("Zwischenablage-Überwachung konnte nicht gestartet werden.");
    }

    /// <summary>
    /// The number grows with each clipboard change, so callers compare it to spot changes they made
    /// themselves.
    /// </summary>
    public static uint SequenceNumber => Native.GetClipboardSequenceNumber();

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_CLIPBOARDUPDATE) Changed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_registered)
        {
            Native.RemoveClipboardFormatListener(Handle);
            _registered = false;
        }
        if (Handle != IntPtr.Zero) DestroyHandle();
        Changed = null;
    }
}
