/*
 * The Win32 and OLE calls behind clipboard monitoring and virtual files. On Linux, Mono looks for
 * libuser32.so and libole32.so beside the assembly; the stand-ins in stubs/ serve the calls that
 * run there.
 */
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Remote.Sync;

internal static class Native
{
    /// <summary>Parent handle that makes a window message-only: never shown, never enumerated.</summary>
    public static readonly IntPtr HWND_MESSAGE = new(-3);
    public const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    /// <summary>Puts the object on the clipboard, or empties it for null; returns an HRESULT.</summary>
    [DllImport("ole32.dll")]
    public static extern int OleSetClipboard(ComTypes.IDataObject? dataObject);

    /// <summary>S_OK (0) while the object is the clipboard content, S_FALSE (1) otherwise.</summary>
    [DllImport("ole32.dll")]
    public static extern int OleIsCurrentClipboard(ComTypes.IDataObject dataObject);

    /// <summary>A standard enumerator over the given formats, for IDataObject.EnumFormatEtc.</summary>
    [DllImport("shell32.dll")]
    public static extern int SHCreateStdEnumFmtEtc(uint count,
        [MarshalAs(UnmanagedType.LPArray)] ComTypes.FORMATETC[] formats, out ComTypes.IEnumFORMATETC enumerator);
}
