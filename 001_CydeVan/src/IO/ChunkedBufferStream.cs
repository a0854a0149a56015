namespace CydeVan.IO;

/// <summary>
/// Write-only sink accumulated in geometrically-growing chunks, then emitted once.
///
/// Each new chunk is as large as everything written so far, clamped between 64 KB and
/// 16 MB, so growing never reallocates and copies the data already written the way a
/// <see cref="MemoryStream"/> does, and the overshoot stays bounded by one chunk.
/// </summary>
internal sealed class ChunkedBufferStream : Stream
{
    private readonly List<byte[]> _chunks = [];

    private const int MinChunk = 64 * 1024;

    // Cap on a single chunk, so late growth never asks for one huge allocation.
    private const int MaxChunk = 16 * 1024 * 1024;

    private int _used;
    private long _length;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            // A new chunk is started only when the last one is full, so every chunk except the
            // last is completely filled. CopyTo relies on this.
            if (_chunks.Count == 0 || _used == _chunks[^1].Length)
            {
                // For example, the first chunk is 64 KB. Once 64 KB is written, the next chunk is
                // 64 KB; at 128 KB it is 128 KB; from 16 MB on, every chunk stays at 16 MB.
                _chunks.Add(new byte[(int)Math.Clamp(_length, MinChunk, MaxChunk)]);
                _used = 0;
            }
            byte[] chunk = _chunks[^1];
            // A write larger than the free space is split across chunks over several iterations of
            // the loop.
            int take = Math.Min(buffer.Length, chunk.Length - _used);
            buffer[..take].CopyTo(chunk.AsSpan(_used));
            _used += take;
            _length += take;
            buffer = buffer[take..];
        }
    }

    /// <summary>
    /// The single byte is wrapped as a one-element span, with no array allocated for it.
    /// </summary>
    public override void WriteByte(byte value) => Write(new ReadOnlySpan<byte>(in value));

    /// <summary>Single intentional copy for callers that need contiguous bytes again.</summary>
    public byte[] ToArray()
    {
        var result = new byte[_length];
        CopyTo(result);
        return result;
    }

    public void CopyTo(Span<byte> target)
    {
        long at = 0;
        for (int i = 0; i < _chunks.Count; i++)
        {
            // Only the last chunk can be partly filled, so only that one is read up to _used.
            int n = i == _chunks.Count - 1 ? _used : _chunks[i].Length;
            // The target must hold at least Length bytes.
            _chunks[i].AsSpan(0, n).CopyTo(target[(int)at..]);
            at += n;
        }
    }

    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>A buffered slice of a file's bytes, with its position in the file and whether it
/// reaches the end of the file.</summary>
internal readonly record struct FileWindow(byte[] Buffer, int Start, int End, long Base, bool ReachesEnd);
