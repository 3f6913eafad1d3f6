/*
 * Exercises pairs of FileTransferEndpoint from Wire.Endpoints, which also returns the wire into
 * each endpoint so tests can inspect the messages exchanged. Offer sends an offer and waits for
 * the receiver's OfferReceived, after which files are pulled through OpenFile streams. Tests that
 * inject protocol messages serialise FileMessage with FileTransferProtocol.Json and feed it to
 * OnText. The last tests call the offer validator directly.
 */
using System.Reflection;
using System.Text.Json;
using Remote.Shared.Protocol;
using Remote.Sync;

namespace Remote.Tests;

public class FileTransferTests
{
    private static async Task<RemoteOffer> Offer(FileTransferEndpoint from, FileTransferEndpoint to, string path)
    {
        var received = new TaskCompletionSource<RemoteOffer>();
        to.OfferReceived += offer => received.TrySetResult(offer);
        // OfferAsync must report success before the receiver's event is awaited.
        Assert.True(await from.OfferAsync([path]));
        return await received.Task;
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task OfferedFolderIsListedAndEveryFileReadsBackEqual()
    {
        string folder = Wire.SampleFolder();
        var (a, b, toA, _) = Wire.Endpoints();

        var offer = await Offer(a, b, folder);

        // Offered paths are relative to the folder's parent and use forward slashes, and the
        // folder and its empty subfolder appear as directory items; ordinal sorting makes the
        // check independent of listing order.
        Assert.Equal(["Daten", "Daten/gross.bin", "Daten/leer", "Daten/sub", "Daten/sub/notiz.txt"],
            offer.Items.Select(i => i.Path).OrderBy(p => p, StringComparer.Ordinal));
        for (int i = 0; i < offer.Items.Count; i++)
        {
            var item = offer.Items[i];
            if (item.IsDirectory) continue;
            using var stream = b.OpenFile(offer.Id, i);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(folder)!, item.Path)), ReadAll(stream));
        }
        // The 5 MiB file could only pass the 4 MiB window because the reader acknowledged it.
        Assert.Equal(offer.Items.Sum(i => i.Size), toA.Messages("ack").Sum(m => m.Bytes));
        Assert.Empty(toA.Messages("cancel"));
    }

    [Fact]
    public async Task GetIsRefusedForADirectoryAnUnknownOfferAndAnEvictedOne()
    {
        string folder = Wire.SampleFolder();
        var (a, _, _, toB) = Wire.Endpoints();
        // Nine offers from one sender, so the first offer's id is expected to be evicted while the
        // newest stays valid.
        for (int i = 0; i < 9; i++) Assert.True(await a.OfferAsync([folder]));
        var lists = toB.Messages("list");
        var newest = lists[^1];
        int directory = newest.Items!.FindIndex(item => item.IsDirectory);
        int file = newest.Items.FindIndex(item => !item.IsDirectory);

        // Bypasses b: a get request goes straight into a's OnText, and each refusal comes back on
        // toB as err carrying the same RequestId.
        void Get(long id, int index, uint request) => a.OnText(JsonSerializer.Serialize(
            new FileMessage { Type = "get", Id = id, Index = index, RequestId = request }, FileTransferProtocol.Json));
        // Four refusals: a directory entry, an id one above the newest, the evicted first offer,
        // and an index one past the end.
        Get(newest.Id, directory, 1);
        Get(newest.Id + 1, file, 2);
        Get(lists[0].Id, file, 3);
        Get(newest.Id, newest.Items.Count, 4);

        Assert.Equal([1u, 2u, 3u, 4u], toB.Messages("err").Select(m => m.RequestId));
        Assert.All(toB.Messages("err"), m => Assert.Equal("Datei nicht (mehr) verfügbar.", m.Message));
    }

    [Fact]
    public async Task ClosingAStreamEarlyCancelsTheSender()
    {
        string folder = Wire.SampleFolder();
        var (a, b, toA, toB) = Wire.Endpoints();
        var offer = await Offer(a, b, folder);
        // The sender's private _sending dictionary shows when the transfer has been torn down.
        var sending = (System.Collections.IDictionary)typeof(FileTransferEndpoint)
            .GetField("_sending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(a)!;

        var stream = b.OpenFile(offer.Id, offer.Items.ToList().FindIndex(i => i.Path.EndsWith("gross.bin")));
        Assert.Equal(1000, stream.Read(new byte[1000], 0, 1000));
        stream.Dispose();

        Assert.Single(toA.Messages("cancel"));
        // The sender's cleanup is waited for up to 5 seconds, and neither done nor err may reach b
        // after the cancel.
        Assert.True(SpinWait.SpinUntil(() => sending.Count == 0, 5000));
        Assert.Empty(toB.Messages("done"));
        Assert.Empty(toB.Messages("err"));
    }

    [Fact]
    public async Task ResetAndThePeersErrorFailOpenReaders()
    {
        string folder = Wire.SampleFolder();
        var (a, b, toA, _) = Wire.Endpoints();
        var offer = await Offer(a, b, folder);
        int file = offer.Items.ToList().FindIndex(i => i.Path.EndsWith("notiz.txt"));
        // With a's inbound handler cleared, the get goes unanswered, so the read blocks until
        // Reset fails it.
        toA.FileText = null;                   // the partner stays silent

        var waiting = b.OpenFile(offer.Id, file);
        var reading = Task.Run(() => waiting.Read(new byte[10], 0, 10));
        b.Reset();
        Assert.Equal("Die Verbindung wurde getrennt.", (await Assert.ThrowsAsync<IOException>(() => reading)).Message);
        // Reset also forgets the known offers, so opening the same file again fails at once.
        Assert.Throws<IOException>(() => b.OpenFile(offer.Id, file));

        offer = await Offer(a, b, folder);
        using var failed = b.OpenFile(offer.Id, file);
        // The error is addressed to the RequestId of the latest get that a received, which is the
        // one belonging to failed.
        uint request = toA.Messages("get")[^1].RequestId;
        b.OnText(JsonSerializer.Serialize(new FileMessage { Type = "err", RequestId = request, Message = new string('x', 300) },
            FileTransferProtocol.Json));
        // A 300-character peer message surfaces cut to its first 200 characters.
        Assert.Equal(new string('x', 200), Assert.Throws<IOException>(() => failed.Read(new byte[10], 0, 10)).Message);
    }

    [Fact]
    public async Task ClearOffersReachesThePeerAsOfferCleared()
    {
        string folder = Wire.SampleFolder();
        var (a, b, _, _) = Wire.Endpoints();
        var offer = await Offer(a, b, folder);
        var cleared = new List<long>();
        b.OfferCleared += cleared.Add;

        a.ClearOffers();

        Assert.Equal([offer.Id], cleared);
        Assert.Throws<IOException>(() => b.OpenFile(offer.Id, 1));
    }

    private static FileItem Item(string path, long size = 1) => new() { Path = path, Size = size };

    [Fact]
    public void ANinthOfferIsKeptEvenWithTheSmallestId()
    {
        var (_, b, toA, _) = Wire.Endpoints();
        toA.FileText = null;
        // Lists arrive with ids 20 to 90 and then 10. The receiver keeps eight, and arrival order
        // rather than the id decides eviction, so 10 survives and 20, the oldest arrival, is
        // dropped.
        foreach (long id in new long[] { 20, 30, 40, 50, 60, 70, 80, 90, 10 })
            b.OnText(JsonSerializer.Serialize(new FileMessage { Type = "list", Id = id, Items = [Item("a.txt")] },
                FileTransferProtocol.Json));

        b.OpenFile(10, 0).Dispose();
        Assert.Throws<IOException>(() => b.OpenFile(20, 0));
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("a//b")]
    [InlineData("a/./b")]
    [InlineData("a/../../b")]
    [InlineData("..")]
    [InlineData("C:/Windows")]
    [InlineData("a\\b")]
    [InlineData("a/")]
    public void OfferWithABadPathIsRefused(string path)
    {
        Assert.False(FileTransferProtocol.TryValidateOffer([Item("ok"), Item(path)], out string error));
        Assert.StartsWith("ungültiger Pfad", error);
    }

    [Fact]
    public void OfferOutsideItsBoundsIsRefused()
    {
        const long GB = 1024L * 1024 * 1024;
        Assert.True(FileTransferProtocol.TryValidateOffer(
            [new FileItem { Path = "Ordner", IsDirectory = true, Size = 100 * GB }, Item("Ordner/a b.txt", 2 * GB)], out string error));
        Assert.Equal("", error);

        Assert.False(FileTransferProtocol.TryValidateOffer(null, out error));
        Assert.Equal("nichts zu übertragen.", error);
        Assert.False(FileTransferProtocol.TryValidateOffer([], out _));
        // The limits traced: 2000 items pass and 2001 fail. One file may be exactly 2 GB but not a
        // byte more. Eight 2 GB files (16 GB) pass, while nine fail on the total.
        Assert.True(FileTransferProtocol.TryValidateOffer(Enumerable.Range(0, 2000).Select(i => Item($"f{i}")).ToList(), out _));
        Assert.False(FileTransferProtocol.TryValidateOffer(Enumerable.Range(0, 2001).Select(i => Item($"f{i}")).ToList(), out error));
        Assert.Equal("zu viele Dateien.", error);
        Assert.False(FileTransferProtocol.TryValidateOffer([Item("gross", 2 * GB + 1)], out error));
        Assert.Equal("'gross' ist größer als 2 GB.", error);
        Assert.True(FileTransferProtocol.TryValidateOffer(Enumerable.Range(0, 8).Select(i => Item($"f{i}", 2 * GB)).ToList(), out _));
        Assert.False(FileTransferProtocol.TryValidateOffer(Enumerable.Range(0, 9).Select(i => Item($"f{i}", 2 * GB)).ToList(), out error));
        Assert.Equal("die Dateien sind insgesamt zu groß.", error);
    }
}
