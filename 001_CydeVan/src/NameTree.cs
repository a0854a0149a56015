/*
 * Flattens a name tree into a list of key/value pairs sorted by key, and builds a single-node tree
 * from such pairs. Read walks /Names and /Kids depth-first from the root, and Write emits one root
 * whose /Names array holds every entry in sorted order, with no /Kids.
 */
using CydeVan.Objects;

namespace CydeVan;

/// <summary>Reading and writing of PDF name tree nodes (<c>/Names</c>/<c>/Kids</c>).</summary>
static class NameTree
{
    /// <summary>
    /// Passed by ref through the recursion so that the whole walk shares one visited set and one
    /// result list.
    /// </summary>
    private struct CollectState
    {
        public HashSet<PdfDictionary> visited;
        public List<(byte[], PdfObject)> result;
    }

    public static List<(byte[] Key, PdfObject Value)> Read(PdfDictionary? root)
    {
        CollectState state;
        state.result = [];
        state.visited = new(ReferenceEqualityComparer.Instance);

        if (root is not null)
        {
            Collect(root, 0, ref state);
        }

        // Keys compare bytewise, so "B" (0x42) sorts before "a" (0x61); duplicate keys are all
        // kept.
        state.result.Sort((a, b) => a.Item1.AsSpan().SequenceCompareTo(b.Item1));
        return state.result;
    }

    public static PdfDictionary Write(IEnumerable<(byte[] Name, PdfObject? Value)> entries)
    {
        var array = new PdfArray();

        foreach (var (name, value) in entries.OrderBy(e => e.Name, Comparer<byte[]>.Create((a, b) => a.AsSpan().SequenceCompareTo(b))))
        {
            array.Add(new PdfString(name, false));
            array.Add(value);
        }

        return new PdfDictionary { [PdfName.Get("Names")] = array };
    }

    private static void Collect(PdfDictionary node, int depth, ref CollectState state)
    {
        // The root is depth 0, so at most 33 levels are read, and a node reached twice through a
        // cycle or a shared kid is read only once.
        if (depth > 32 || !state.visited.Add(node))
        {
            return;
        }

        if (node.GetArray(PdfName.Get("Names")) is { } names)
        {
            // Entries come as key then value; a trailing key with no value is ignored, a
            // non-string key skips its pair, and values are stored unresolved.
            for (int i = 0; i + 1 < names.Count; i += 2)
            {
                if (names[i].Resolve() is PdfString key)
                {
                    state.result.Add((key.Bytes, names[i + 1]));
                }
            }
        }

        if (node.GetArray(PdfName.Kids) is { } kids)
        {
            foreach (var o in kids)
            {
                if (o.Resolve() is PdfDictionary kid)
                {
                    Collect(kid, depth + 1, ref state);
                }
            }
        }
    }
}
