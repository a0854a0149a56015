using System.Collections;

namespace CydeVan.Objects;

/// <summary>
/// A PDF dictionary (&lt;&lt; ... &gt;&gt;). Entries keep their insertion order. The indexer gives the
/// stored value; Get and the typed getters resolve indirect references.
/// </summary>
public class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<PdfName, PdfObject>>
{
    private readonly OrderedDictionary<PdfName, PdfObject> _entries = new();

    public PdfDictionary() { }

    /// <summary>A dictionary with /Type set.</summary>
    public PdfDictionary(PdfName type) => _entries[PdfName.Type] = type;

    public override PdfObjectType ObjectType => PdfObjectType.Dictionary;

    /// <summary>The stored (unresolved) value, or null. Setting null removes the key.</summary>
    public PdfObject? this[PdfName key]
    {
        get => _entries.TryGetValue(key, out var value) ? value : null;
        set
        {
            if (value is null) _entries.Remove(key);
            else _entries[key] = value;
        }
    }

    public int Count => _entries.Count;

    public IEnumerable<PdfName> Keys => _entries.Keys;

    public bool ContainsKey(PdfName key) => _entries.ContainsKey(key);

    public bool Remove(PdfName key) => _entries.Remove(key);

    /// <summary>The value with references resolved.</summary>
    public PdfObject? Get(PdfName key) => this[key]?.Resolve();

    public PdfDictionary? GetDictionary(PdfName key) => Get(key) as PdfDictionary;

    public PdfArray? GetArray(PdfName key) => Get(key) as PdfArray;

    public PdfName? GetName(PdfName key) => Get(key) as PdfName;

    public PdfStream? GetStream(PdfName key) => Get(key) as PdfStream;

    public PdfString? GetString(PdfName key) => Get(key) as PdfString;

    public PdfNumber? GetNumber(PdfName key) => Get(key) as PdfNumber;

    /// <summary>The decoded text of a string entry.</summary>
    public string? GetText(PdfName key) => GetString(key)?.Text;

    public int GetInt(PdfName key, int defaultValue = 0) => GetNumber(key)?.IntValue ?? defaultValue;

    public long GetLong(PdfName key, long defaultValue = 0) => GetNumber(key)?.LongValue ?? defaultValue;

    public double GetDouble(PdfName key, double defaultValue = 0) => GetNumber(key)?.Value ?? defaultValue;

    public bool GetBool(PdfName key, bool defaultValue = false) => Get(key) is PdfBoolean b ? b.Value : defaultValue;

    /// <summary>Reads a [llx lly urx ury] array entry.</summary>
    public PdfRectangle? GetRectangle(PdfName key) => GetArray(key)?.ToRectangle();

    /// <summary>Whether /Type is the given name.</summary>
    public bool IsType(PdfName type) => GetName(PdfName.Type) == type;

    public void Set(PdfName key, int value) => _entries[key] = new PdfNumber(value);

    public void Set(PdfName key, long value) => _entries[key] = new PdfNumber(value);

    public void Set(PdfName key, double value) => _entries[key] = new PdfNumber(value);

    public void Set(PdfName key, bool value) => _entries[key] = value ? PdfBoolean.True : PdfBoolean.False;

    /// <summary>Stores a text string; null removes the key.</summary>
    public void SetText(PdfName key, string? text) => this[key] = text is null ? null : new PdfString(text);

    public IEnumerator<KeyValuePair<PdfName, PdfObject>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override PdfObject Clone()
    {
        var copy = new PdfDictionary();
        CopyEntriesTo(copy);
        return copy;
    }

    /// <summary>Deep-copies the entries into another dictionary.</summary>
    private protected void CopyEntriesTo(PdfDictionary target)
    {
        foreach (var (key, value) in _entries) target._entries[key] = value.Clone();
    }

    /// <summary>Takes over the entries of another dictionary as they are (no copy of the values).</summary>
    private protected void TakeEntriesFrom(PdfDictionary source)
    {
        foreach (var (key, value) in source._entries) _entries[key] = value;
    }
}
