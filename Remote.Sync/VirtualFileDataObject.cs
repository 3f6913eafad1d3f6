/*
 * The partner's offer as Explorer virtual files. "FileGroupDescriptorW" lists every item with its
 * relative path in Windows form, its directory attribute, size and last write time;
 * "FileContents" with lindex = item index hands out an IStream that pulls that file from the
 * partner through FileTransferEndpoint.OpenFile, only when the user pastes. The object lives on
 * the clipboard owner's STA thread, so a blocking read there never stalls the UI.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Remote.Sync;

internal sealed class VirtualFileDataObject(RemoteOffer offer, FileTransferEndpoint files, Action<string> log) : IDataObject
{
    private const int DV_E_FORMATETC = unchecked((int)0x80040064);
    private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
    private const int DATA_S_SAMEFORMATETC = 0x00040130;
    private const int FD_ATTRIBUTES = 0x4, FD_WRITESTIME = 0x20, FD_FILESIZE = 0x40, FD_UNICODE = unchecked((int)0x80000000);
    private const int FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
    /// <summary>FILETIME counts from 1601, DateTime ticks from year 1; both in 100 ns steps.</summary>
    private static readonly long FileTimeEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

    private static readonly short GroupDescriptorFormat = (short)DataFormats.GetFormat("FileGroupDescriptorW").Id;
    private static readonly short ContentsFormat = (short)DataFormats.GetFormat("FileContents").Id;

    public long OfferId => offer.Id;

    /// <summary>Must run on the STA thread that is to own the clipboard content.</summary>
    public bool PlaceOnClipboard() => Native.OleSetClipboard(this) == 0;

    public int QueryGetData(ref FORMATETC format)
    {
        int index = format.lindex;
        bool ok = format.cfFormat == GroupDescriptorFormat
            ? (format.tymed & TYMED.TYMED_HGLOBAL) != 0
            : format.cfFormat == ContentsFormat && (format.tymed & TYMED.TYMED_ISTREAM) != 0
              && index >= 0 && index < offer.Items.Count && !offer.Items[index].IsDirectory;
        return ok ? 0 : DV_E_FORMATETC;
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        if (QueryGetData(ref format) != 0) Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
        medium = new STGMEDIUM();
        if (format.cfFormat == GroupDescriptorFormat)
        {
            byte[] descriptor = GroupDescriptor();
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = Marshal.AllocHGlobal(descriptor.Length);
            Marshal.Copy(descriptor, 0, medium.unionmember, descriptor.Length);
            return;
        }
        Stream stream;
        try { stream = files.OpenFile(offer.Id, format.lindex); }
        catch (IOException e)
        {
            log("Datei des Partners konnte nicht geöffnet werden: " + e.Message);
            throw;
        }
        medium.tymed = TYMED.TYMED_ISTREAM;
        medium.unionmember = Marshal.GetComInterfaceForObject(new ComStream(stream), typeof(IStream));
    }

    /// <summary>FILEGROUPDESCRIPTORW: the item count, then one 592-byte FILEDESCRIPTORW per item.</summary>
    private byte[] GroupDescriptor()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.Unicode);
        w.Write(offer.Items.Count);
        foreach (var item in offer.Items)
        {
            w.Write(FD_ATTRIBUTES | FD_WRITESTIME | FD_FILESIZE | FD_UNICODE);
            w.Write(new byte[32]);                  // clsid, sizel, pointl
            w.Write(item.IsDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL);
            w.Write(new byte[16]);                  // creation and last access time
            w.Write(Math.Max(0, item.LastWriteUtcTicks - FileTimeEpoch));
            w.Write((uint)(item.Size >> 32));
            w.Write((uint)item.Size);
            // cFileName holds MAX_PATH chars with the terminating zero; Explorer creates the
            // folders a backslash path names.
            var name = new char[260];
            item.Path.Replace('/', '\\').CopyTo(0, name, 0, Math.Min(item.Path.Length, 259));
            w.Write(name);
        }
        w.Flush();
        return ms.ToArray();
    }

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET) throw new NotImplementedException();
        FORMATETC[] formats =
        [
            new() { cfFormat = GroupDescriptorFormat, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
            new() { cfFormat = ContentsFormat, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_ISTREAM },
        ];
        Marshal.ThrowExceptionForHR(Native.SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out var enumerator));
        return enumerator;
    }

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        formatOut = formatIn;
        return DATA_S_SAMEFORMATETC;
    }

    // Neither rendering into the caller's medium, nor data the paste target sets back, nor change
    // notifications are offered.
    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotImplementedException();
    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new NotImplementedException();
    public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return OLE_E_ADVISENOTSUPPORTED;
    }
    public void DUnadvise(int connection) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);
    public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
    {
        enumAdvise = null;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    /// <summary>
    /// One file's content as a forward-only IStream. The transfer is closed once its end is read,
    /// so the endpoint frees the request as complete.
    /// </summary>
    private sealed class ComStream(Stream stream) : IStream
    {
        private bool _ended;

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int total = 0, n;
            // The request is filled as far as the file goes, since a short read means its end.
            while (!_ended && total < cb && (n = stream.Read(pv, total, cb - total)) > 0) total += n;
            if (total < cb && !_ended) { _ended = true; stream.Dispose(); }
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
        }

        public void Stat(out STATSTG stat, int flags) => stat = new STATSTG { type = 2 /* STGTY_STREAM */, cbSize = stream.Length };

        /// <summary>A transfer cannot move: only a seek that stays in place, as a position query, is answered.</summary>
        public void Seek(long move, int origin, IntPtr newPosition)
        {
            long position = stream.Position;
            long target = origin switch { 0 => move, 1 => position + move, _ => stream.Length + move };
            if (target != position) throw new NotSupportedException();
            if (newPosition != IntPtr.Zero) Marshal.WriteInt64(newPosition, position);
        }

        public void Clone(out IStream ppstm) => throw new NotImplementedException();
        public void Commit(int grfCommitFlags) { }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotImplementedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
        public void Revert() => throw new NotImplementedException();
        public void SetSize(long libNewSize) => throw new NotImplementedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotImplementedException();
    }
}
