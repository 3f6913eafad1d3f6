/*
 * Tests the clipboard bridge against a real FileTransferEndpoint partner on the UI test thread.
 * Join cross-wires the two through a pair of Wire objects, routes the bridge's UI work onto the
 * test form with BeginInvoke, seeds the clipboard and enables the bridge. Incoming text arrives as
 * numbered RemoteCommand chunks, and outgoing text is read back from the wire's Sent list. Partner
 * offers are checked both as a real file drop list and as a virtual-file data object whose OLE
 * formats are read by hand, with the message loop pumped so queued work runs before each
 * assertion.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using Remote.Shared.Protocol;
using Remote.Sync;

namespace Remote.Tests;

public class ClipboardBridgeTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// A bridge on the test form's message loop, enabled, with a partner endpoint on the other end
    /// of the wires; the form's thread stands in for the app's UI thread.
    /// </summary>
    private static (ClipboardBridge Bridge, FileTransferEndpoint Partner, Wire ToPartner, List<string> Status) Join(Form form)
    {
        Wire toBridge = new(), toPartner = new();
        var bridge = new ClipboardBridge(toPartner, action => form.BeginInvoke(action), _ => { });
        var partner = new FileTransferEndpoint(toBridge, _ => { });
        (toBridge.Control, toBridge.FileText, toBridge.FileBinary) = (bridge.OnClipboardCommand, bridge.OnFileText, bridge.OnFileBinary);
        (toPartner.FileText, toPartner.FileBinary) = (partner.OnText, partner.OnBinary);
        var status = new List<string>();
        bridge.StatusChanged += text => status.Add(text!);
        // The clipboard holds known content before the bridge is enabled, and the pump then runs
        // whatever the bridge queued through BeginInvoke.
        Clipboard.SetText("vorher");
        bridge.SetEnabled(true);
        UiThread.Pump();
        return (bridge, partner, toPartner, status);
    }

    private static void Chunk(ClipboardBridge bridge, long id, int index, bool last, string text)
        => bridge.OnClipboardCommand(new RemoteCommand("clipboard", id, index, last, text));

    [Fact]
    public void PartnerTextIsReassembledOntoTheClipboardAndBrokenMessagesAreDiscarded()
    {
        UiThread.Run(form =>
        {
            var (bridge, _, _, _) = Join(form);
            Chunk(bridge, 1, 0, false, "Hallo\n");
            Chunk(bridge, 1, 1, true, "Welt");
            // Indexes 0 and 1 of id 1, the second marked last, join to Hallo\nWelt, which is
            // expected back on the clipboard with the lone \n widened to \r\n.
            Assert.True(UiThread.Pump(() => Clipboard.GetText() == "Hallo\r\nWelt"));

            // Each message below is malformed and must leave the clipboard as it was: id 2 skips
            // index 1, id 3 repeats index 0, id 4 totals 70000 characters, and id 5 has no index
            // 0.
            Chunk(bridge, 2, 0, false, "Lücke ");
            Chunk(bridge, 2, 2, true, "danach");
            Chunk(bridge, 3, 0, false, "doppelt ");
            Chunk(bridge, 3, 0, true, "doppelt");
            Chunk(bridge, 4, 0, false, new string('a', 40000));
            Chunk(bridge, 4, 1, true, new string('b', 30000));
            Chunk(bridge, 5, 1, true, "ohne Anfang");
            UiThread.Pump();
            Assert.Equal("Hallo\r\nWelt", Clipboard.GetText());

            bridge.SetEnabled(false);
            Chunk(bridge, 6, 0, true, "aus");
            UiThread.Pump();
            Assert.Equal("Hallo\r\nWelt", Clipboard.GetText());
            bridge.Dispose();
        });
    }

    [Fact]
    public void LocalTextGoesOutIn64RuneChunksWithSurrogatePairsWhole()
    {
        UiThread.Run(form =>
        {
            var (bridge, _, toPartner, _) = Join(form);
            bridge.PeerSupportsText = true;
            // 63 a's plus one emoji make 64 runes but 65 chars, so splitting by runes keeps the
            // surrogate pair whole in chunk 0; the \r\n is expected to go out as \n.
            string text = new string('a', 63) + "😀" + new string('b', 63) + "\r\n" + "😀";
            Clipboard.SetText(text);
            // Called directly rather than through a clipboard notification, and the assertions
            // read Sent without pumping.
            typeof(ClipboardBridge).GetMethod("OnLocalChanged", Private)!.Invoke(bridge, null);

            var chunks = toPartner.Sent.Select(json => JsonSerializer.Deserialize<RemoteCommand>(json, Wire.Web)!).ToList();
            Assert.Equal([new string('a', 63) + "😀", new string('b', 63) + "\n", "😀"], chunks.Select(c => c.Text));
            Assert.Equal([0, 1, 2], chunks.Select(c => c.Index));
            Assert.Equal([false, false, true], chunks.Select(c => c.Last));
            Assert.All(chunks, c => Assert.Equal(("clipboard", chunks[0].Id), (c.Command, c.Id)));
            bridge.Dispose();
        });
    }

    [Fact]
    public void PartnersOfferIsDownloadedIntoAFileDropList()
    {
        string folder = Wire.SampleFolder();
        UiThread.Run(form =>
        {
            var (bridge, partner, _, status) = Join(form);
            // With virtual files off, the offer is downloaded into real files before it is placed
            // as a file drop list.
            bridge.UseVirtualFiles = false;
            partner.SendHello();
            Assert.True(bridge.PeerSupportsFiles);

            _ = partner.OfferAsync([folder]);
            // Waits up to 20 seconds for the download, and the joined status lines become the
            // failure message.
            Assert.True(UiThread.Pump(() => status.Any(s => s.StartsWith("Dateien des Partners liegen")), 20000), string.Join("|", status));

            string copy = Assert.Single(Clipboard.GetFileDropList().Cast<string>());
            Assert.Equal("Daten", Path.GetFileName(copy));
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy + file.Substring(folder.Length)));
            Assert.True(Directory.Exists(Path.Combine(copy, "leer")));
            bridge.Dispose();
        });
    }

    [Fact]
    public void PartnersOfferIsPlacedAsVirtualFilesUntilTheBridgeIsDisabled()
    {
        string folder = Wire.SampleFolder();
        UiThread.Run(form =>
        {
            var (bridge, partner, _, status) = Join(form);
            partner.SendHello();
            _ = partner.OfferAsync([folder]);
            Assert.True(UiThread.Pump(() => status.Count > 0));
            Assert.Equal("Dateien des Partners liegen in der Zwischenablage (2 Datei(en)) – zum Übertragen im Explorer einfügen.", status[0]);
            var data = (VirtualFileDataObject)typeof(ClipboardBridge).GetField("_virtualFiles", Private)!.GetValue(bridge)!;
            // OleIsCurrentClipboard gives S_OK (0) while this data object is on the clipboard and
            // S_FALSE (1) once it is not.
            Assert.Equal(0, Native.OleIsCurrentClipboard(data));

            var format = new FORMATETC { cfFormat = (short)DataFormats.GetFormat("FileGroupDescriptorW").Id, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
            data.GetData(ref format, out var medium);
            int count = Marshal.ReadInt32(medium.unionmember);
            var names = Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStringUni(medium.unionmember + 4 + 592 * i + 72)).ToList();
            Marshal.FreeHGlobal(medium.unionmember);
            Assert.Contains(@"Daten\sub\notiz.txt", names);
            int big = names.IndexOf(@"Daten\gross.bin");

            format = new FORMATETC { cfFormat = (short)DataFormats.GetFormat("FileContents").Id, lindex = big, tymed = TYMED.TYMED_ISTREAM };
            data.GetData(ref format, out medium);
            var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
            var content = new MemoryStream();
            var buffer = new byte[100000];
            int read;
            do
            {
                IntPtr counted = Marshal.AllocHGlobal(4);
                // The byte count is written to unmanaged memory, and a read shorter than the
                // 100000-byte buffer ends the loop.
                stream.Read(buffer, buffer.Length, counted);
                content.Write(buffer, 0, read = Marshal.ReadInt32(counted));
                Marshal.FreeHGlobal(counted);
            } while (read == buffer.Length);
            Marshal.Release(medium.unionmember);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "gross.bin")), content.ToArray());

            bridge.SetEnabled(false);
            // Disabling is expected to take the data object off the clipboard, which may need the
            // message loop to run first.
            Assert.True(UiThread.Pump(() => Native.OleIsCurrentClipboard(data) == 1));
            bridge.Dispose();
        });
    }
}
