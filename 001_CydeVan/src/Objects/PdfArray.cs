/*
 * Wraps a List<PdfObject> as a PDF array that can be edited through IList and read through typed
 * getters. The Get family resolves each element to its direct value and returns null or a default
 * for an index out of range or an element of the wrong type. The indexer and enumerator hand back
 * the stored objects unresolved. Static factories build numeric and rectangle arrays, and Clone
 * copies the array element by element.
 */
using System.Collections;

namespace CydeVan.Objects;

/// <summary>A PDF array object ([...]).</summary>
public sealed class PdfArray : PdfObject, IList<PdfObject>
{
    private readonly List<PdfObject> _items;

    public PdfArray()
    {
        _items = new List<PdfObject>();
    }

    public PdfArray(IEnumerable<PdfObject> items)
    {
        _items = new List<PdfObject>(items);
    }

    public PdfArray(params PdfObject[] items)
    {
        _items = new List<PdfObject>(items);
    }

    public override PdfObjectType ObjectType => PdfObjectType.Array;

    /// <summary>Creates an array of numbers.</summary>
    public static PdfArray FromNumbers(params double[] values)
    {
        var arr = new PdfArray();
        foreach (double v in values)
            arr.Add(new PdfNumber(v));
        return arr;
    }

    /// <summary>Creates an array of numbers from integers.</summary>
    public static PdfArray FromNumbers(params int[] values)
    {
        var arr = new PdfArray();
        foreach (int v in values)
            arr.Add(new PdfNumber(v));
        return arr;
    }

    /// <summary>Creates a [llx lly urx ury] array from a rectangle.</summary>
    public static PdfArray FromRectangle(PdfRectangle r)
    {
        return FromNumbers(r.Left, r.Bottom, r.Right, r.Top);
    }

    /// <summary>Gets an element resolved to its direct value.</summary>
    public PdfObject? Get(int index)
    {
        if (index < 0 || index >= _items.Count)
            return null;
        return _items[index].Resolve();
    }

    public T? Get<T>(int index) where T : PdfObject => Get(index) as T;

    public PdfDictionary? GetDictionary(int index) => Get(index) as PdfDictionary;

    public PdfArray? GetArray(int index) => Get(index) as PdfArray;

    public PdfName? GetName(int index) => Get(index) as PdfName;

    public PdfString? GetString(int index) => Get(index) as PdfString;

    public PdfStream? GetStream(int index) => Get(index) as PdfStream;

    /// <summary>
    /// A missing element and one that does not resolve to a PdfNumber both give defaultValue, so a
    /// name at index 0 reads as 0 by default.
    /// </summary>
    public double GetDouble(int index, double defaultValue = 0)
    {
        return Get(index) is PdfNumber n ? n.Value : defaultValue;
    }

    public int GetInt(int index, int defaultValue = 0)
    {
        return Get(index) is PdfNumber n ? n.IntValue : defaultValue;
    }

    /// <summary>Returns all elements as doubles.</summary>
    public double[] ToDoubleArray()
    {
        // Elements that are not numbers become 0, so the result has Count entries and keeps its
        // positions aligned with the array.
        var result = new double[_items.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = GetDouble(i);
        return result;
    }

    /// <summary>Reads the array as a rectangle [llx lly urx ury].</summary>
    public PdfRectangle? ToRectangle()
    {
        // Only the first four elements are read; a longer array is accepted and its extra entries
        // are ignored.
        if (_items.Count < 4)
            return null;
        return PdfRectangle.FromCorners(GetDouble(0), GetDouble(1), GetDouble(2), GetDouble(3));
    }

    /// <summary>
    /// Add, Insert and the indexer setter store PdfNull.Instance in place of a C# null.
    /// </summary>
    public void Add(PdfObject item) => _items.Add(item ?? PdfNull.Instance);

    public void AddRange(IEnumerable<PdfObject> items)
    {
        foreach (var item in items)
            Add(item);
    }

    public void Clear() => _items.Clear();

    public bool Contains(PdfObject item) => _items.Contains(item);

    public void CopyTo(PdfObject[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public int IndexOf(PdfObject item) => _items.IndexOf(item);

    public void Insert(int index, PdfObject item) => _items.Insert(index, item ?? PdfNull.Instance);

    public bool Remove(PdfObject item) => _items.Remove(item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public IEnumerator<PdfObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public int Count => _items.Count;

    public bool IsReadOnly => false;

    public PdfObject this[int index]
    {
        // Unlike Get, the indexer returns the element as stored, without resolving it, and throws
        // for an index out of range.
        get => _items[index];
        set => _items[index] = value ?? PdfNull.Instance;
    }

    public override PdfObject Clone()
    {
        var arr = new PdfArray();
        // Each element is cloned on its own, so changing the copy's list leaves this array's list
        // as it was.
        foreach (var item in _items)
            arr._items.Add(item.Clone());
        return arr;
    }
}
