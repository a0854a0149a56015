using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace CydeVan.IO;

/// <summary>
/// Random access to PDF input data, held either in memory or behind an open file handle.
/// </summary>
internal abstract class PdfFileData : IDisposable
{
    /// <summary>An empty PDF data.</summary>
    public static readonly PdfFileData Empty = new ArrayFileData([], 0, 0);

    public abstract long Length { get; }

    public abstract FileWindow GetWindow(long offset, int minLength);

    /// <summary>Reads bytes from a position; returns the number of bytes actually read.</summary>
    public abstract int Read(long offset, Span<byte> target);

    public abstract ReadOnlyMemory<byte>? TryGetMemory(long offset, int length);

    /// <summary>A view of a portion, sharing the underlying data (never a copy).</summary>
    public abstract PdfFileData Slice(long offset, long length);

    public static PdfFileData FromArray(byte[] data) => new ArrayFileData(data, 0, data.Length);

    /// <summary>Opens a PDF file without reading it into memory.</summary>
    public static PdfFileData OpenFile(string path, int? windowLimit = null) =>
        new FileHandleData(Path.GetFullPath(path), windowLimit);

    /// <summary>The window size limit given when the data was opened, or null.</summary>
    public virtual int? WindowLimit => null;

    /// <summary>The file this data is backed by, or null for in-memory data.</summary>
    public virtual string? FilePath => null;

    public int ReadByte(long offset)
    {
        // Out-of-range positions return -1 rather than throwing, matching the Stream.ReadByte
        // convention.
        if (offset < 0 || offset >= Length) return -1;
        Span<byte> buffer = stackalloc byte[1];
        if (Read(offset, buffer) != 1) return -1;
        return buffer[0];
    }

    public byte[] ReadBytes(long offset, int length)
    {
        // Clamped so a read past the end returns a shorter array, and a start at or beyond Length
        // returns an empty one.
        var result = new byte[Math.Max(0L, Math.Min(length, Length - offset))];
        Read(offset, result);
        return result;
    }

    /// <summary>
    /// Writes a portion to a stream in blocks, without holding the whole portion in memory at once.
    /// </summary>
    public virtual void CopyTo(Stream output, long offset, long length) =>
        ForEachBlock(offset, length, output.Write);

    /// <summary>
    /// Feeds a portion into an incremental hash in blocks, without holding the whole portion in
    /// memory at once.
    /// </summary>
    public virtual void AppendTo(IncrementalHash hash, long offset, long length) =>
        ForEachBlock(offset, length, hash.AppendData);

    private delegate void BlockAction(ReadOnlySpan<byte> block);

    private void ForEachBlock(long offset, long length, BlockAction action)
    {
        if (length <= 0) return;
        // The block is capped at 1 MiB; the rented array may be larger, so each read is sized from
        // length, not from buffer.Length alone.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)Math.Min(length, 1024L * 1024L));
        try
        {
            while (length > 0)
            {
                var read = Read(offset, buffer.AsSpan(0, (int)Math.Min(length, buffer.Length)));
                // A zero-byte read before the requested length is covered means the portion runs
                // past the data, which would otherwise loop forever.
                if (read <= 0) throw new EndOfStreamException("Unexpected end of the PDF data.");
                action(buffer.AsSpan(0, read));
                offset += read;
                length -= read;
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// Finds the first occurrence of a pattern at or after a position; returns the file position,
    /// or -1.
    /// </summary>
    public long IndexOf(ReadOnlySpan<byte> pattern, long from)
    {
        while (from < Length)
        {
            var window = GetWindow(from, 1024 * 1024);
            var index = window.Buffer.AsSpan(window.Start, window.End - window.Start).IndexOf(pattern);
            if (index >= 0) return window.Base + window.Start + index;
            if (window.ReachesEnd) return -1;
            // Step back by one byte less than the pattern so a match straddling the window
            // boundary is found on the next pass; a one-byte pattern resumes exactly at the window
            // end.
            from = window.Base + window.End - (pattern.Length - 1);
        }
        return -1;
    }

    public virtual void Dispose() { }
}

internal sealed class ArrayFileData(byte[] data, int start, int length) : PdfFileData
{
    public override long Length => length;

    public override FileWindow GetWindow(long offset, int minLength)
    {
        offset = Math.Clamp(offset, 0, length);
        // The whole backing array is returned, so Base is -start to map array indices back to
        // positions inside this slice; e.g. start 100, offset 5 gives Start 105 and position 105 -
        // 100 = 5.
        return new FileWindow(data, start + (int)offset, start + length, -start, true);
    }

    public override int Read(long offset, Span<byte> target)
    {
        if (offset < 0 || offset >= length) return 0;
        var available = (int)Math.Min(target.Length, length - offset);
        data.AsSpan(start + (int)offset, available).CopyTo(target);
        return available;
    }

    public override ReadOnlyMemory<byte>? TryGetMemory(long offset, int count) =>
        data.AsMemory(start + (int)offset, count);

    public override PdfFileData Slice(long offset, long count) =>
        new ArrayFileData(data, start + (int)offset, (int)Math.Min(count, length - offset));

    public override void CopyTo(Stream output, long offset, long count) =>
        output.Write(data, start + (int)offset, (int)count);

    public override void AppendTo(IncrementalHash hash, long offset, long count) =>
        hash.AppendData(data, start + (int)offset, (int)count);
}

internal sealed class FileHandleData : PdfFileData
{
    /// <summary>
    /// Slices share this owner, so they all read through one handle and report the same path.
    /// </summary>
    private sealed record FileHandleOwner(string Path, SafeFileHandle Handle);

    private readonly FileHandleOwner _owner;
    private readonly long _start;
    private readonly long _length;
    private readonly bool _ownsHandle;
    private readonly int? _windowLimit;

    public FileHandleData(string path, int? windowLimit)
    {
        _windowLimit = windowLimit;
        // FileShare.Delete lets other processes delete or rename the file while this handle stays
        // open.
        _owner = new FileHandleOwner(path, File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete));
        _start = 0;
        _length = RandomAccess.GetLength(_owner.Handle);
        _ownsHandle = true;
    }

    private FileHandleData(FileHandleOwner owner, long start, long length, int? windowLimit)
    {
        _windowLimit = windowLimit;
        _owner = owner; _start = start; _length = length;
    }

    public override long Length => _length;
    public override string FilePath => _owner.Path;
    public override int? WindowLimit => _windowLimit;

    public override FileWindow GetWindow(long offset, int minLength)
    {
        offset = Math.Clamp(offset, 0, _length);
        // Reads at most what remains after the offset, so a window near the end can be shorter
        // than minLength; a negative minLength yields an empty window.
        var buffer = new byte[(int)Math.Min(Math.Max(minLength, 0), _length - offset)];
        var read = Read(offset, buffer);
        // Base is the file position of buffer index 0, so Base + index gives a file position;
        // ReachesEnd stops IndexOf from scanning further.
        return new FileWindow(buffer, 0, read, offset, offset + read >= _length);
    }

    public override int Read(long offset, Span<byte> target)
    {
        if (offset < 0 || offset >= _length) return 0;
        target = target[..(int)Math.Min(target.Length, _length - offset)];
        var total = 0;
        // RandomAccess.Read may return fewer bytes than asked, so keep reading until the span is
        // full or the file yields nothing more.
        while (total < target.Length)
        {
            var read = RandomAccess.Read(_owner.Handle, target[total..], _start + offset + total);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    public override ReadOnlyMemory<byte>? TryGetMemory(long offset, int length) => null;

    /// <summary>
    /// Slice offsets are relative to this slice, so they are added to _start; the length is trimmed
    /// to what remains.
    /// </summary>
    public override PdfFileData Slice(long offset, long length) =>
        new FileHandleData(_owner, _start + offset, Math.Min(length, _length - offset), _windowLimit);

    public override void Dispose()
    {
        // Only the instance that opened the file closes it; slices leave the shared handle open,
        // so they become unusable once the opener is disposed.
        if (_ownsHandle) _owner.Handle.Dispose();
    }
}

/// <summary>
/// One contiguous portion of the file, identified by its file position and length.
/// </summary>
internal sealed record FileRegion(PdfFileData File, long Offset, int Length)
{
    public byte[] Read()
    {
        var data = new byte[Length];
        // A short read means the region extends past the available data.
        if (File.Read(Offset, data) != Length) throw new PdfException("Unexpected end of the PDF data.");
        return data;
    }
}
