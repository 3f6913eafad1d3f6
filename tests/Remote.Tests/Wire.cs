using System.Collections.Concurrent;
using System.Text.Json;
using Remote.Shared.Protocol;
using Remote.Sync;

namespace Remote.Tests;

/// <summary>
/// One direction of an in-memory data channel pair: it keeps what was sent and hands each message
/// on, on the sender's thread, to the receiving side, as the app's channel dispatcher would.
/// </summary>
internal sealed class Wire : ISyncTransport
{
    public Action<RemoteCommand>? Control;
    public Action<string>? FileText;
    public Action<byte[]>? FileBinary;
    public readonly ConcurrentQueue<string> Sent = new();
    /// <summary>The web JSON the control channel and signalling carry.</summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public bool SendControl(string json)
    {
        Sent.Enqueue(json);
        Control?.Invoke(JsonSerializer.Deserialize<RemoteCommand>(json, Web)!);
        return true;
    }

    public bool SendFileText(string json)
    {
        Sent.Enqueue(json);
        FileText?.Invoke(json);
        return true;
    }

    public bool SendFileBinary(byte[] frame)
    {
        FileBinary?.Invoke(frame);
        return true;
    }

    public long FileBufferedAmount => 0;

    public List<FileMessage> Messages(string type) => Sent
        .Select(json => JsonSerializer.Deserialize<FileMessage>(json, FileTransferProtocol.Json)!)
        .Where(m => m.Type == type).ToList();

    /// <summary>Joins two endpoints; each wire leads to the endpoint named after it.</summary>
    public static (FileTransferEndpoint A, FileTransferEndpoint B, Wire ToA, Wire ToB) Endpoints()
    {
        Wire toA = new(), toB = new();
        var a = new FileTransferEndpoint(toB, _ => { });
        var b = new FileTransferEndpoint(toA, _ => { });
        (toA.FileText, toA.FileBinary) = (a.OnText, a.OnBinary);
        (toB.FileText, toB.FileBinary) = (b.OnText, b.OnBinary);
        return (a, b, toA, toB);
    }

    /// <summary>
    /// A folder with a nested file, an empty folder and a file over 4 MiB; made anew once per run
    /// and only read by the tests.
    /// </summary>
    public static string SampleFolder() => Sample.Value;

    private static readonly Lazy<string> Sample = new(() =>
    {
        string root = Path.Combine(Path.GetTempPath(), "Remote.Tests", "Daten");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(Path.Combine(root, "leer"));
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "sub", "notiz.txt"), "Grüße");
        var big = new byte[5 * 1024 * 1024 + 123];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(Path.Combine(root, "gross.bin"), big);
        return root;
    });
}
