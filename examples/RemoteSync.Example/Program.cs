/*
 * Joins a ClipboardBridge ("this computer", on a WinForms message loop) and a FileTransferEndpoint
 * ("the partner") through an in-memory channel pair, as an app joins them to its data channels.
 * The partner says hello and offers the files or folders named on the command line; the bridge
 * downloads them and puts them on the clipboard as a file list, which is printed before the end.
 */
using System.Text.Json;
using Remote.Shared.Protocol;
using Remote.Sync;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Aufruf: RemoteSync.Example <Datei oder Ordner> …");
            return 1;
        }
        ClipboardBridge? bridge = null;
        FileTransferEndpoint? partner = null;
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var toPartner = new Channel(_ => { }, json => partner!.OnText(json), frame => partner!.OnBinary(frame));
        var toBridge = new Channel(json => bridge!.OnClipboardCommand(JsonSerializer.Deserialize<RemoteCommand>(json, web)!),
            json => bridge!.OnFileText(json), frame => bridge!.OnFileBinary(frame));

        var ui = new Control();
        _ = ui.Handle;
        int exitCode = 0;
        bridge = new ClipboardBridge(toPartner, action => ui.BeginInvoke(action), _ => { }) { UseVirtualFiles = false };
        partner = new FileTransferEndpoint(toBridge, line => Console.WriteLine("Partner: " + line));
        bridge.StatusChanged += status =>
        {
            Console.WriteLine("Status: " + status);
            if (status!.StartsWith("Dateien werden übertragen")) return;
            // Any other status ends the transfer; the clipboard is read on the UI thread.
            ui.BeginInvoke(() =>
            {
                if (Clipboard.ContainsFileDropList())
                    foreach (string path in Clipboard.GetFileDropList()) Console.WriteLine("Zwischenablage: " + path);
                else exitCode = 1;
                Application.ExitThread();
            });
        };

        bridge.SetEnabled(true);
        partner.SendHello();
        partner.OfferAsync(args).ContinueWith(offered =>
        {
            if (offered.Result) return;
            exitCode = 1;
            ui.BeginInvoke(Application.ExitThread);
        });
        Application.Run();
        bridge.Dispose();
        partner.Dispose();
        return exitCode;
    }

    /// <summary>One direction of the data channels: each message reaches the other side at once.</summary>
    private sealed class Channel(Action<string> control, Action<string> fileText, Action<byte[]> fileBinary) : ISyncTransport
    {
        public bool SendControl(string json) { control(json); return true; }
        public bool SendFileText(string json) { fileText(json); return true; }
        public bool SendFileBinary(byte[] frame) { fileBinary(frame); return true; }
        public long FileBufferedAmount => 0;
    }
}
