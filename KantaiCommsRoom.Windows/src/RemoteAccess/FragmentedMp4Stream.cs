using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Write-only sink for the encoder's fragmented MP4. It cuts the bytes into top-level boxes and
/// publishes the init segment (everything up to and including moov) once, then each fragment
/// (everything from the end of the last one up to and including its mdat). The codec string
/// (avc1.PPCCLL) is read from the avcC box inside moov.
/// </summary>
internal sealed class FragmentedMp4Stream : Stream
{
    private readonly int _bufferBytes;
    private readonly Action<CastPacketKind, byte[], string> _publish;
    private readonly StreamWriter? _trace;
    private readonly MemoryStream _pending = new();
    private byte[] _buffer = [];
    private int _bufferLength;
    private bool _initPublished;
    private string _codec = string.Empty;
    private long _boxOffset;

    public FragmentedMp4Stream(int bufferBytes, string? tracePath, Action<CastPacketKind, byte[], string> publish)
    {
        _bufferBytes = bufferBytes;
        _publish = publish;
        _trace = tracePath is null ? null : new StreamWriter(tracePath, append: true, Encoding.UTF8);
    }

    public long WriteCount { get; private set; }
    public long BoxCount { get; private set; }
    public long FragmentCount { get; private set; }
    public long TotalWriteBytes { get; private set; }
    public long BufferedBytes => _bufferLength + _pending.Length;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => TotalWriteBytes;

    public override long Position
    {
        get => TotalWriteBytes;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        WriteCount++;
        TotalWriteBytes += buffer.Length;
        if (_bufferLength + buffer.Length > _bufferBytes)
        {
            throw new IOException($"MP4 box exceeds the stream buffer of {_bufferBytes} bytes.");
        }
        if (_buffer.Length < _bufferLength + buffer.Length)
        {
            Array.Resize(ref _buffer, Math.Max(_bufferLength + buffer.Length, _buffer.Length * 2));
        }
        buffer.CopyTo(_buffer.AsSpan(_bufferLength));
        _bufferLength += buffer.Length;
        var consumed = 0;
        while (TryReadBoxSize(_buffer.AsSpan(consumed, _bufferLength - consumed), out var size) &&
               size <= _bufferLength - consumed)
        {
            OnBox(_buffer.AsSpan(consumed, (int)size));
            consumed += (int)size;
        }
        if (consumed > 0)
        {
            _buffer.AsSpan(consumed, _bufferLength - consumed).CopyTo(_buffer);
            _bufferLength -= consumed;
        }
    }

    public override void Flush() => _trace?.Flush();

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// True when the fragment's first sample is a sync sample (its sample_is_non_sync_sample flag
    /// is clear), read from trun's first-sample or per-sample flags or tfhd's default flags.
    /// </summary>
    internal static bool StartsWithSyncSample(ReadOnlySpan<byte> fragment)
    {
        var moof = FindChild(fragment, "moof");
        var traf = moof.IsEmpty ? moof : FindChild(moof[8..], "traf");
        if (traf.IsEmpty)
        {
            return false;
        }
        uint? flags = null;
        var tfhd = FindChild(traf[8..], "tfhd");
        if (tfhd.Length >= 16)
        {
            var tfhdFlags = BinaryPrimitives.ReadUInt32BigEndian(tfhd[8..]) & 0xFFFFFF;
            // version/flags (4) and track_ID (4), then each optional field whose flag is set.
            var at = 16 + ((tfhdFlags & 0x1) != 0 ? 8 : 0) + ((tfhdFlags & 0x2) != 0 ? 4 : 0) +
                     ((tfhdFlags & 0x8) != 0 ? 4 : 0) + ((tfhdFlags & 0x10) != 0 ? 4 : 0);
            if ((tfhdFlags & 0x20) != 0 && tfhd.Length >= at + 4)
            {
                flags = BinaryPrimitives.ReadUInt32BigEndian(tfhd[at..]);
            }
        }
        var trun = FindChild(traf[8..], "trun");
        if (trun.Length >= 16)
        {
            var trunFlags = BinaryPrimitives.ReadUInt32BigEndian(trun[8..]) & 0xFFFFFF;
            // version/flags (4) and sample_count (4), then data_offset and first_sample_flags.
            var at = 16 + ((trunFlags & 0x1) != 0 ? 4 : 0);
            if ((trunFlags & 0x4) != 0 && trun.Length >= at + 4)
            {
                flags = BinaryPrimitives.ReadUInt32BigEndian(trun[at..]);
            }
            else if ((trunFlags & 0x400) != 0)
            {
                at += ((trunFlags & 0x100) != 0 ? 4 : 0) + ((trunFlags & 0x200) != 0 ? 4 : 0);
                if (trun.Length >= at + 4)
                {
                    flags = BinaryPrimitives.ReadUInt32BigEndian(trun[at..]);
                }
            }
        }
        return ((flags ?? 0) & 0x10000) == 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trace?.Dispose();
            _pending.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnBox(ReadOnlySpan<byte> box)
    {
        BoxCount++;
        var type = Encoding.ASCII.GetString(box.Slice(4, 4));
        _trace?.WriteLine(JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.Now,
            offset = _boxOffset,
            type,
            size = box.Length,
        }));
        _boxOffset += box.Length;
        _pending.Write(box);
        if (!_initPublished && type == "moov")
        {
            _codec = ReadCodec(box);
            _initPublished = true;
            _publish(CastPacketKind.Init, TakePending(), _codec);
        }
        else if (_initPublished && type == "mdat")
        {
            FragmentCount++;
            _publish(CastPacketKind.Media, TakePending(), _codec);
        }
    }

    private byte[] TakePending()
    {
        var data = _pending.ToArray();
        _pending.SetLength(0);
        return data;
    }

    private static string ReadCodec(ReadOnlySpan<byte> moov)
    {
        // avcC starts with configurationVersion, then profile, compatibility and level bytes.
        var at = moov.IndexOf("avcC"u8);
        return at < 4 || moov.Length < at + 8
            ? string.Empty
            : $"avc1.{moov[at + 5]:X2}{moov[at + 6]:X2}{moov[at + 7]:X2}";
    }

    private static bool TryReadBoxSize(ReadOnlySpan<byte> data, out long size)
    {
        size = 0;
        if (data.Length < 8)
        {
            return false;
        }
        size = BinaryPrimitives.ReadUInt32BigEndian(data);
        if (size == 1)
        {
            if (data.Length < 16)
            {
                return false;
            }
            size = (long)BinaryPrimitives.ReadUInt64BigEndian(data[8..]);
        }
        if (size < 8)
        {
            throw new IOException($"Unsupported MP4 box size {size}.");
        }
        return true;
    }

    private static ReadOnlySpan<byte> FindChild(ReadOnlySpan<byte> boxes, string type)
    {
        var name = Encoding.ASCII.GetBytes(type);
        while (boxes.Length >= 8)
        {
            var size = (int)BinaryPrimitives.ReadUInt32BigEndian(boxes);
            if (size < 8 || size > boxes.Length)
            {
                break;
            }
            if (boxes.Slice(4, 4).SequenceEqual(name))
            {
                return boxes[..size];
            }
            boxes = boxes[size..];
        }
        return [];
    }
}
