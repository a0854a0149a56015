using CydeVan.Filters;
using CydeVan.IO;

namespace CydeVan.Objects;

/// <summary>
/// A PDF stream: its dictionary plus data. The stored (raw) data is encoded with the /Filter chain;
/// <see cref="GetBytes"/> decodes it. Data read from a file may stay in the file until needed.
/// </summary>
public sealed class PdfStream : PdfDictionary
{
    private byte[]? _data;
    private ReadOnlyMemory<byte> _memory;
    private FileRegion? _region;

    public PdfStream() => _data = [];

    /// <summary>A stream holding <paramref name="data"/>, Flate-compressed when <paramref name="compress"/> is set.</summary>
    public PdfStream(byte[] data, bool compress = true) => SetBytes(data, compress);

    /// <summary>A stream with the entries of <paramref name="dictionary"/> and already encoded data.</summary>
    public PdfStream(PdfDictionary dictionary, byte[] rawData)
    {
        TakeEntriesFrom(dictionary);
        _data = rawData;
    }

    public PdfStream(PdfDictionary dictionary, ReadOnlyMemory<byte> rawData)
    {
        TakeEntriesFrom(dictionary);
        _memory = rawData;
    }

    internal PdfStream(PdfDictionary dictionary, FileRegion region)
    {
        TakeEntriesFrom(dictionary);
        _region = region;
    }

    public override PdfObjectType ObjectType => PdfObjectType.Stream;

    /// <summary>The stored (encoded) data.</summary>
    public byte[] RawBytes => _data ?? _region?.Read() ?? _memory.ToArray();

    public long RawLength => _data?.Length ?? _region?.Length ?? _memory.Length;

    /// <summary>Replaces the stored data; the dictionary (filters) is left as it is.</summary>
    public void SetRawBytes(byte[] data)
    {
        _data = data;
        _region = null;
        _memory = default;
    }

    /// <summary>The filters of /Filter in order.</summary>
    public IReadOnlyList<PdfName> GetFilters() => StreamFilters.GetFilterNames(this);

    /// <summary>The data with all non-image filters decoded.</summary>
    public byte[] GetBytes() => StreamFilters.Decode(RawBytes, this, out _);

    /// <summary>Replaces the data with <paramref name="data"/>, Flate-compressed when <paramref name="compress"/> is set, else unfiltered.</summary>
    public void SetBytes(byte[] data, bool compress = true)
    {
        Remove(PdfName.DecodeParms);
        Remove(PdfName.DP);
        if (compress)
        {
            SetRawBytes(FlateFilter.Encode(data));
            this[PdfName.Filter] = PdfName.Get("FlateDecode");
        }
        else
        {
            SetRawBytes(data);
            Remove(PdfName.Filter);
        }
    }

    public bool RawDataEquals(PdfStream other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (RawLength != other.RawLength) return false;
        if (_region is not null && _region == other._region) return true;
        return RawBytes.AsSpan().SequenceEqual(other.RawBytes);
    }

    /// <summary>Shares the stored data of another stream (the dictionary is not touched).</summary>
    public void CopyRawDataFrom(PdfStream source)
    {
        _data = source._data;
        _memory = source._memory;
        _region = source._region;
    }

    internal void WriteRawTo(PdfOutput output)
    {
        if (_data is not null) output.Write(_data);
        else if (_region is not null) output.Write(_region);
        else output.Write(_memory.Span);
    }

    public override PdfObject Clone()
    {
        var copy = new PdfStream();
        CopyEntriesTo(copy);
        copy.CopyRawDataFrom(this);
        return copy;
    }
}
