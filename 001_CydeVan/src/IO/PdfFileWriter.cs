using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using CydeVan.Objects;

namespace CydeVan.IO;

/// <summary>
/// Serializes a document's object store into a PDF file.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="WriteFull"/> performs a complete rewrite: only objects reachable from
/// the trailer are written, renumbered densely 1..N. The cross-reference section is
/// a plain table or, when UseObjectStreams is set, a cross-reference stream with the
/// non-stream objects packed into object streams.
/// </para>
/// <para>
/// <see cref="WriteIncremental"/> appends to the original bytes. Only added objects
/// and loaded objects whose serialized form differs from their original form are
/// appended, keeping their (number, generation) identity; direct streams inside them
/// get object numbers of their own. Deleted objects get free entries. A
/// cross-reference stream is written when object streams are requested, the original
/// uses xref streams, or compressed entries have to be carried over; otherwise a
/// traditional table is appended, chained via /Prev.
/// </para>
/// <para>
/// A repaired file is not chained to: the new section carries the file's remaining
/// entries itself and has no /Prev.
/// </para>
/// </remarks>
internal sealed class PdfFileWriter
{
    /// <summary>Maximum number of objects packed into one object stream.</summary>
    private const int ObjectsPerObjectStream = 100;

    private readonly PdfObjectStore _store;
    private readonly PdfSaveOptions _options;
    private readonly IObjectEncryptor? _encryptor;

    /// <summary>
    /// When set, the Info entry is neither copied into the written trailer nor
    /// followed when collecting the objects to write.
    /// </summary>
    public bool OmitInfo { get; init; }

    private PdfName[] TrailerKeys => OmitInfo
        ? [PdfName.Root, PdfName.Encrypt]
        : [PdfName.Root, PdfName.Info, PdfName.Encrypt];

    public PdfFileWriter(PdfObjectStore store, PdfSaveOptions options, IObjectEncryptor? encryptor)
    {
        _store = store;
        _options = options;
        _encryptor = encryptor;
    }

    /// <summary>Writes a full rewrite of the document.</summary>
    public void WriteFull(Stream stream, string version)
    {
        var trailer = _store.Trailer;
        var order = new List<PdfObject>();
        var numbers = new Dictionary<PdfObject, int>(ReferenceEqualityComparer.Instance);
        var oldToNew = new Dictionary<int, int>();
        CollectReachable(trailer, order, numbers, oldToNew);

        // The encryption dictionary must be written unencrypted, so its new number is passed to
        // the serializer. -1 never matches, because the numbers start at 1.
        var encryptNumber = trailer[PdfName.Encrypt] is PdfReference encr && oldToNew.TryGetValue(encr.ObjectNumber, out var newN) ? newN : -1;
        // The IsUnencryptedObject lambda reads this variable when it runs, not when it is created.
        // The value assigned later, once the cross-reference stream is numbered, is the one it
        // sees.
        int xrefStreamNumber = -1; // set once a cross-reference stream is allocated

        var serializer = new PdfObjectSerializer
        {
            MapReference = r =>
            {
                if (!ReferenceEquals(r.Resolver, _store))
                {
                    throw new PdfException(
                        $"Reference {r.ObjectNumber} {r.Generation} R belongs to another document. " +
                        "Use PdfDocument.ImportObject to copy objects between documents.");
                }
                // A reference to an object that was not collected (deleted or unknown) maps to
                // null, so the serializer writes null in its place.
                return oldToNew.TryGetValue(r.ObjectNumber, out int newNumber) ? (newNumber, 0) : null;
            },
            IndirectStream = s => (numbers[s], 0),
            Encryptor = _encryptor,
            IsUnencryptedObject = n => n == encryptNumber || n == xrefStreamNumber
        };

        if (_options.CompressUncompressedStreams)
        {
            // Unfiltered streams above a minimal size are flate-compressed; metadata stays readable.
            foreach (var obj in order)
            {
                if (obj is PdfStream compressible && compressible.GetFilters().Count == 0
                    && compressible.RawLength > 64 && !IsMetadata(compressible))
                {
                    compressible.SetBytes(compressible.RawBytes, compress: true);
                }
            }
        }

        var output = new PdfOutput(stream, 0);
        WriteHeader(output, version);

        // Slot 0 is the free head entry, so N objects need N + 1 slots. For example, 3 objects
        // give Size 4 and slots 0..3.
        int size = order.Count + 1;
        var offsets = new long[size];
        // A default StreamNumber of 0 marks an object that was written at a file offset rather
        // than packed into an object stream.
        var streamInfo = new (int StreamNumber, int Index)[size];

        // trailer: the surviving original entries plus a file ID; Size is set below
        var trailerDict = new PdfDictionary();
        CopyTrailerEntries(trailer, trailerDict);

        if (_options.UseObjectStreams)
        {
            // packable = non-stream objects except the encryption dictionary
            var packedNumbers = new List<int>();
            for (int i = 0; i < order.Count; i++)
            {
                int n = i + 1;
                // Streams cannot be stored inside object streams. The encryption dictionary is
                // kept out so it can be read without decrypting anything.
                if (order[i] is not PdfStream && n != encryptNumber)
                {
                    packedNumbers.Add(n);
                }
            }
            var packed = new HashSet<int>(packedNumbers);

            for (int i = 0; i < order.Count; i++)
            {
                int number = i + 1;
                if (!packed.Contains(number))
                {
                    offsets[number] = output.Position;
                    serializer.WriteIndirect(output, number, 0, order[i]);
                }
            }

            // This serializer has no Encryptor, so packed objects are written as plain text. Only
            // the object stream that holds them goes through the encrypting serializer.
            var packSerializer = new PdfObjectSerializer
            {
                MapReference = serializer.MapReference,
                IndirectStream = serializer.IndirectStream
            };

            // Pack the packable objects into object streams (100 per stream), each
            // stream at the next number after the renumbered objects.
            var packedInfo = new List<int>(); // object stream numbers
            // Object stream numbers continue after the densely numbered objects, starting at
            // order.Count + 1.
            int nextNumber = size;
            for (int start = 0; start < packedNumbers.Count; start += ObjectsPerObjectStream)
            {
                var group = packedNumbers.Skip(start).Take(ObjectsPerObjectStream).ToList();
                int streamNumber = nextNumber++;
                packedInfo.Add(streamNumber);

                var header = new StringBuilder();
                using var body = new MemoryStream();
                var bodyOutput = new PdfOutput(body, 0);
                for (int i = 0; i < group.Count; i++)
                {
                    // The header holds "number offset" pairs, with offsets counted from the start
                    // of the body. First is set to the header length, so a reader can locate each
                    // object. For example, the header "3 0 4 17 " is 9 bytes long, so First is 9
                    // and object 4 starts at byte 26.
                    header.Append(group[i]).Append(' ').Append(bodyOutput.Position).Append(' ');
                    packSerializer.Write(order[group[i] - 1], bodyOutput);
                    bodyOutput.WriteByte((byte)'\n');
                    // This records the packing location so the cross-reference stream can emit a
                    // type 2 entry of (stream number, index).
                    streamInfo[group[i]] = (streamNumber, i);
                }

                byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
                var content = new byte[headerBytes.Length + body.Length];
                headerBytes.CopyTo(content, 0);
                body.ToArray().CopyTo(content, headerBytes.Length);

                var objStream = new PdfStream(content, compress: true);
                objStream[PdfName.Type] = PdfName.ObjStm;
                objStream.Set(PdfName.N, group.Count);
                objStream.Set(PdfName.First, headerBytes.Length);

                // The arrays grow by one slot for each new object stream so they can be indexed by
                // its number.
                Array.Resize(ref offsets, nextNumber + 1);
                Array.Resize(ref streamInfo, nextNumber + 1);
                offsets[streamNumber] = output.Position;
                serializer.WriteIndirect(output, streamNumber, 0, objStream);
            }

            // The cross-reference stream takes the last number, and Size is that number + 1.
            int xrefNumber = nextNumber++;
            xrefStreamNumber = xrefNumber;
            int total = nextNumber;
            Array.Resize(ref offsets, total);
            Array.Resize(ref streamInfo, total);

            offsets[xrefNumber] = output.Position;
            var entries = new List<(int number, int type, long field2, int field3)>();
            // Entry 0 is always free, with generation 65535.
            entries.Add((0, 0, 0, 65535));
            for (int n = 1; n < total; n++)
            {
                // Packed objects get type 2 (stream number, index). All others, including the
                // object streams and this cross-reference stream, get type 1 (offset, generation
                // 0).
                entries.Add(streamInfo[n].StreamNumber > 0
                    ? (n, 2, streamInfo[n].StreamNumber, streamInfo[n].Index)
                    : (n, 1, offsets[n], 0));
            }

            trailerDict.Set(PdfName.Size, total);
            WriteXrefStream(output, serializer, trailerDict, entries, xrefNumber, prev: -1);
        }
        else
        {
            // 7.3.9 cross-reference table
            for (int i = 0; i < order.Count; i++)
            {
                offsets[i + 1] = output.Position;
                serializer.WriteIndirect(output, i + 1, 0, order[i]);
            }

            long xrefPosition = output.Position;
            output.WriteLine("xref")
                  .WriteLine($"0 {size}")
                  .Write("0000000000 65535 f\r\n");
            for (int n = 1; n < size; n++)
            {
                // D10 plus the five-digit generation and CRLF makes each entry 20 bytes, which
                // readers rely on to seek directly to an entry.
                output.Write($"{offsets[n]:D10} 00000 n\r\n"); // entry lines are exactly 20 bytes
            }

            trailerDict.Set(PdfName.Size, size);
            output.WriteLine("trailer");
            serializer.Write(trailerDict, output);
            output.Write($"\nstartxref\n{xrefPosition}\n%%EOF\n");
        }
    }

    private static bool IsMetadata(PdfStream s)
    {
        return s.GetName(PdfName.Type) == PdfName.Metadata;
    }

    /// <summary>
    /// Copies the surviving trailer entries (Root, Info, Encrypt) from the original
    /// and sets the file ID.
    /// </summary>
    private void CopyTrailerEntries(PdfDictionary source, PdfDictionary target)
    {
        foreach (var key in TrailerKeys)
        {
            var value = source[key];
            if (value != null)
            {
                target[key] = value;
            }
        }

        target[PdfName.ID] = BuildId(source);
    }

    /// <summary>
    /// File identifier: the original ID's first string with a fresh second one (so
    /// the pair still identifies the same original file), or two fresh strings when
    /// the document had no ID.
    /// </summary>
    private static PdfArray BuildId(PdfDictionary source)
    {
        var encoding = Encoding.UTF8;
        // Hashing the current ticks together with a new GUID gives a 16-byte value that differs
        // from save to save.
        var fresh = new PdfString(
            MD5.HashData(encoding.GetBytes($"{DateTime.UtcNow.Ticks}-{Guid.NewGuid()}")), true);

        // The first ID string is kept from the original so the pair still identifies the same
        // original file.
        if (source.GetArray(PdfName.ID) is { Count: >= 1 } id && id.Get(0) is PdfString first)
        {
            return new PdfArray(first, fresh);
        }

        // With no original ID, both halves are the same fresh value.
        return new PdfArray(fresh, fresh);
    }

    private void CollectReachable(
        PdfDictionary trailer, List<PdfObject> order,
        Dictionary<PdfObject, int> numbers, Dictionary<int, int> oldToNew)
    {
        var queue = new Queue<PdfObject>();

        void Visit(PdfObject value)
        {
            switch (value)
            {
                case PdfReference reference:
                    {
                        // A reference that belongs to another store is not collected, so the
                        // MapReference check can throw when it is written.
                        if (!ReferenceEquals(reference.Resolver, _store))
                        {
                            return; // cross-document reference: the serializer rejects it on write
                        }
                        // This old number is already mapped. Skipping it also stops cycles.
                        if (oldToNew.ContainsKey(reference.ObjectNumber))
                        {
                            return;
                        }
                        var target = _store.GetObject(reference.ObjectNumber);
                        if (target == null)
                        {
                            return; // deleted or a completely invalid number -> Serializer writes null
                        }
                        // Two old numbers that resolve to the same object instance share one new
                        // number, so the object is written only once.
                        if (numbers.TryGetValue(target, out int existing))
                        {
                            oldToNew[reference.ObjectNumber] = existing; // same object behind a different number
                        }
                        else
                        {
                            order.Add(target);
                            // New numbers are index + 1, which keeps numbering dense from 1 to N.
                            numbers[target] = order.Count; // number = index + 1, found in O(1) later
                            oldToNew[reference.ObjectNumber] = order.Count;
                            queue.Enqueue(target);
                        }

                        break;
                    }
                // A direct stream is given its own number because streams can only be written as
                // indirect objects. The IndirectStream lookup on numbers depends on this.
                case PdfStream plainStream:
                    {
                        if (!numbers.ContainsKey(plainStream))
                        {
                            order.Add(plainStream);
                            numbers[plainStream] = order.Count;
                            queue.Enqueue(plainStream);
                        }

                        break;
                    }
                case PdfDictionary dict:
                    {
                        foreach (var (_, child) in dict)
                        {
                            Visit(child);
                        }

                        break;
                    }
                case PdfArray array:
                    {
                        foreach (var child in array)
                        {
                            Visit(child);
                        }

                        break;
                    }
            }
        }

        // Only the trailer keys are roots. When OmitInfo is set, the Info tree is not reached and
        // is not written.
        foreach (var key in TrailerKeys)
        {
            var value = trailer[key];
            if (value != null)
            {
                Visit(value);
            }
        }

        while (queue.Count > 0)
        {
            var obj = queue.Dequeue();
            switch (obj)
            {
                case PdfDictionary dict:
                    {
                        foreach (var (_, child) in dict)
                        {
                            Visit(child);
                        }

                        break;
                    }
                case PdfArray array:
                    {
                        foreach (var child in array)
                        {
                            Visit(child);
                        }

                        break;
                    }
            }
        }
    }

    // ---- incremental update ----

    /// <summary>
    /// Length of the incremental prefix: the original bytes, plus one line end when
    /// the file does not already end with one (the appended section must start on
    /// its own line).
    /// </summary>
    public static long IncrementalPrefixLength(PdfObjectStore store) =>
        store.File.Length + (NeedsLineBreak(store.File) ? 1 : 0);

    public static bool NeedsLineBreak(PdfFileData original)
    {
        // The check for last >= 0 covers a byte that cannot be read, such as an empty file. In
        // that case no line break is added.
        int last = original.ReadByte(original.Length - 1);
        return last >= 0 && last is not 0x0A and not 0x0D;
    }

    public void WriteIncremental(Stream stream, bool updateOnly = false)
    {
        if (!_store.IsFromFile)
        {
            throw new PdfException("Incremental saving requires a document opened from a file.");
        }

        var original = _store.File;
        PdfOutput output;
        if (updateOnly)
        {
            // The original bytes are written elsewhere; only the update follows.
            output = new PdfOutput(stream, IncrementalPrefixLength(_store));
        }
        else
        {
            output = new PdfOutput(stream, 0);
            output.Write(original, 0, original.Length);
            if (NeedsLineBreak(original))
            {
                output.WriteByte((byte)'\n');
            }
        }
        // -1 means there is no encryption dictionary and never matches a real number.
        int encryptNumber = _store.Trailer[PdfName.Encrypt] is PdfReference er ? er.ObjectNumber : -1;
        // Direct streams found in changed objects get object numbers of their own;
        // one stream maps to one number.
        var directStreams = new Dictionary<PdfStream, PdfReference>(ReferenceEqualityComparer.Instance);
        var changed = FindChangedObjects(directStreams);

        // A repaired file's cross-reference data cannot be chained to, so the new
        // section repeats every file entry that is neither rewritten nor deleted.
        bool repaired = _store.WasRepaired || _store.LastXrefOffset < 0;

        var written = repaired ? new HashSet<int>(changed) : null;
        List<(int Number, XrefEntry Entry)> widowed = repaired
            ? _store.FileEntries()
                .Where(e => !written!.Contains(e.Number) && !_store.DeletedObjectNumbers.Contains(e.Number))
                .ToList()
            : new List<(int Number, XrefEntry Entry)>();
        // A traditional table cannot express type 2 entries, so carried-over compressed entries
        // force a cross-reference stream.
        bool hasCompressed = widowed.Any(e => e.Entry.Type == XrefEntryType.Compressed);

        // The number is allocated before objects are written, so the serializer can leave the
        // cross-reference stream unencrypted.
        int xrefNumber = _options.UseObjectStreams || _store.UsesXrefStreams || hasCompressed
            ? _store.AllocateNumber()
            : -1; // traditional table: nothing new

        var serializer = new PdfObjectSerializer
        {
            MapReference = r =>
            {
                if (!ReferenceEquals(r.Resolver, _store))
                {
                    throw new PdfException(
                        $"Reference {r.ObjectNumber} {r.Generation} R belongs to another document. " +
                        "Use PdfDocument.ImportObject to copy objects between documents.");
                }
                // Numbers and generations keep their original values in an update. References to
                // deleted objects become null.
                return _store.GetObject(r.ObjectNumber) != null ? (r.ObjectNumber, r.Generation) : null;
            },
            IndirectStream = s =>
                directStreams.TryGetValue(s, out var r)
                    ? (r.ObjectNumber, r.Generation)
                    : throw new PdfException("Unregistered direct stream."),
            Encryptor = _encryptor,
            IsUnencryptedObject = n => n == encryptNumber || n == xrefNumber
        };

        // new xref entries (number -> (type, field2, field3))
        var newEntries = new SortedDictionary<int, (int Type, long Field2, int Field3)>();

        foreach (int number in changed)
        {
            // A freshly allocated cross-reference number may be in the changed list. That object
            // is written by WriteXrefStream instead.
            if (number == xrefNumber)
            {
                continue;
            }
            var obj = _store.GetObject(number)!;
            int generation = _store.GetGeneration(number);
            newEntries[number] = (1, output.Position, generation);
            serializer.WriteIndirect(output, number, generation, obj);
        }

        foreach (int deleted in _store.DeletedObjectNumbers)
        {
            if (_store.ExistsInFile(deleted))
            {
                // A freed entry carries the next generation, capped at 65535, the largest value
                // that fits in five digits.
                newEntries[deleted] = (0, 0, Math.Min(_store.GetGeneration(deleted) + 1, 65535));
            }
        }

        // The repaired file's remaining objects stay where they are; their entries
        // are repeated so the new section stands on its own.
        foreach (var (number, entry) in widowed)
        {
            newEntries[number] = entry.Type == XrefEntryType.Compressed
                ? (2, entry.StreamNumber, entry.StreamIndex)
                : (1, entry.Offset, entry.Generation);
        }

        var trailerDict = new PdfDictionary();
        CopyTrailerEntries(_store.Trailer, trailerDict);
        // The /Prev chain links this section to the previous one. A repaired file gets no /Prev
        // because its entries are repeated here.
        long prev = repaired ? -1 : _store.LastXrefOffset;

        if (xrefNumber > 0)
        {
            var entries = newEntries.Select(kv => (kv.Key, kv.Value.Type, kv.Value.Field2, kv.Value.Field3)).ToList();
            // The cross-reference stream's own entry points at the current position, which is
            // exactly where WriteXrefStream writes it.
            entries.Add((xrefNumber, 1, output.Position, 0));

            // The store's Size already covers the numbers allocated during this save, including
            // direct streams and the cross-reference stream.
            trailerDict.Set(PdfName.Size, _store.Size);
            WriteXrefStream(output, serializer, trailerDict, entries, xrefNumber, prev);
            return;
        }

        long xrefPosition = output.Position;
        output.WriteLine("xref");
        var items = newEntries.ToList();
        // Every table section here starts with entry 0 unless entry 0 is already among the new
        // entries.
        if (!newEntries.ContainsKey(0))
        {
            output.Write("0 1\r\n0000000000 65535 f\r\n");
        }

        int i = 0;
        // Consecutive numbers form one subsection. For example, keys 5, 6 and 9 give "5 2"
        // followed by "9 1".
        while (i < items.Count)
        {
            int j = i;
            while (j + 1 < items.Count && items[j + 1].Key == items[j].Key + 1)
            {
                j++;
            }

            output.Write($"{items[i].Key} {j - i + 1}\r\n");
            for (int k = i; k <= j; k++)
            {
                var (_, value) = items[k];
                output.Write(value.Type == 0
                    ? $"0000000000 {value.Field3:D5} f\r\n"
                    : $"{value.Field2:D10} {value.Field3:D5} n\r\n");
            }

            i = j + 1;
        }

        trailerDict.Set(PdfName.Size, _store.Size);
        if (prev >= 0)
        {
            trailerDict.Set(PdfName.Prev, prev);
        }

        output.WriteLine("trailer");
        serializer.Write(trailerDict, output);
        output.Write($"\nstartxref\n{xrefPosition}\n%%EOF\n");
    }

    /// <summary>
    /// Added objects and every changed loaded object, sorted by number, with the
    /// direct streams reachable through them registered as new objects in the store.
    /// </summary>
    private List<int> FindChangedObjects(Dictionary<PdfStream, PdfReference> directStreams)
    {
        // references keep their own numbers; direct streams are written as placeholders
        var bodySerializer = new PdfObjectSerializer { IndirectStream = _ => (0, 0), MapReference = r => (r.ObjectNumber, r.Generation) };
        var result = new List<int>();

        // The numbers are copied first because loading originals and adding streams may change the
        // store during the loop.
        foreach (int number in _store.LoadedObjectNumbers.ToList())
        {
            var current = _store.GetObject(number);
            if (current == null)
            {
                continue;
            }
            bool isNew = _store.IsAdded(number);
            if (!isNew)
            {
                var original = _store.LoadOriginal(number);
                // A loaded object with no original form is treated as changed.
                isNew = original == null || !SerializesEqual(bodySerializer, number, current, original);
            }
            if (isNew)
            {
                result.Add(number);
            }
        }

        // Newly registered streams are queued as well, so direct streams nested in their
        // dictionaries also get numbers.
        var queue = new Queue<int>(result);
        while (queue.Count > 0)
        {
            foreach (var stream in FindDirectStreams(_store.GetObject(queue.Dequeue())))
            {
                if (!directStreams.ContainsKey(stream))
                {
                    // Adding a stream to the store assigns its number, so MapReference and
                    // IndirectStream agree when the changed objects are written.
                    var reference = _store.Add(stream);
                    directStreams[stream] = reference;
                    result.Add(reference.ObjectNumber);
                    queue.Enqueue(reference.ObjectNumber);
                }
            }
        }

        // The list is sorted so objects are written in number order and the entries group into
        // runs.
        result.Sort();
        return result;
    }

    /// <summary>Direct streams nested in one object: dictionary and array values reachable without a reference.</summary>
    private static IEnumerable<PdfStream> FindDirectStreams(PdfObject? root)
    {
        var stack = new Stack<PdfObject>();

        void Push(PdfObject? o)
        {
            switch (o)
            {
                case PdfDictionary d:
                    foreach (var (_, value) in d)
                    {
                        stack.Push(value);
                    }

                    break;
                case PdfArray a:
                    foreach (var value in a)
                    {
                        stack.Push(value);
                    }

                    break;
            }
        }

        Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The search does not descend into a stream. Its dictionary is searched when its own
            // number is dequeued.
            if (current is PdfStream s)
            {
                yield return s;
            }
            else
            {
                Push(current);
            }
        }
    }

    /// <summary>
    /// Byte comparison of an object's own serialization - references rendered with
    /// their own numbers; streams compare their raw data and their dictionaries.
    /// </summary>
    private static bool SerializesEqual(PdfObjectSerializer serializer, int number, PdfObject current, PdfObject original)
    {
        // The stream data is compared as raw bytes, and the dictionaries are compared through
        // serialization.
        if (current is PdfStream cs && original is PdfStream os)
        {
            return cs.RawDataEquals(os) &&
                   Serialize(serializer, number, cs, dictionaryOnly: true).AsSpan().SequenceEqual(
                       Serialize(serializer, number, os, dictionaryOnly: true));
        }

        return Serialize(serializer, number, current).AsSpan().SequenceEqual(Serialize(serializer, number, original));
    }

    private static byte[] Serialize(PdfObjectSerializer serializer, int number, PdfObject obj, bool dictionaryOnly = false)
    {
        using var ms = new MemoryStream();
        var output = new PdfOutput(ms, 0);
        if (dictionaryOnly)
        {
            serializer.WriteStreamDictionary((PdfStream)obj, output);
        }
        else
        {
            serializer.WriteIndirect(output, number, 0, obj);
        }

        return ms.ToArray();
    }

    private static void WriteHeader(PdfOutput output, string version)
    {
        output.Write("%PDF-" + version + "\n");
        // A comment line with bytes above 127 marks the file as binary for transfer tools.
        output.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });
    }

    private static void WriteXrefStream(
        PdfOutput output, PdfObjectSerializer serializer, PdfDictionary trailer,
        List<(int number, int type, long field2, int field3)> entries,
        int xrefNumber, long prev)
    {
        // Entries must be in number order so runs can be detected and the Index pairs ascend.
        entries.Sort((a, b) => a.number.CompareTo(b.number));

        // The field widths fit the largest value. For example, a maximum offset of 70000 needs 3
        // bytes, so W is [1 3 w3].
        int w2 = BytesNeeded(entries.Count == 0 ? 0 : entries.Max(e => e.field2));
        // The third field is kept at least 1 byte wide even when every value is 0.
        int w3 = Math.Max(1, BytesNeeded(entries.Count == 0 ? 0 : entries.Max(e => e.field3)));

        var index = new PdfArray();
        using (var rows = new MemoryStream())
        {
            int i = 0;
            while (i < entries.Count)
            {
                int j = i;
                while (j + 1 < entries.Count && entries[j + 1].number == entries[j].number + 1)
                {
                    j++;
                }

                index.Add(new PdfNumber(entries[i].number));
                index.Add(new PdfNumber(j - i + 1));

                for (int k = i; k <= j; k++)
                {
                    // The type always fits in the one-byte first field.
                    rows.WriteByte((byte)entries[k].type);
                    WriteField(rows, entries[k].field2, w2);
                    WriteField(rows, entries[k].field3, w3);
                }

                i = j + 1;
            }

            var stream = new PdfStream(rows.ToArray(), compress: true);

            // A cross-reference stream's dictionary also serves as the trailer, so the trailer
            // entries are copied into it.
            foreach (var (key, value) in trailer)
            {
                stream[key] = value;
            }

            stream[PdfName.Type] = PdfName.XRef;
            stream[PdfName.W] = PdfArray.FromNumbers(1, w2, w3);
            stream[PdfName.Index] = index;
            if (prev >= 0)
            {
                stream.Set(PdfName.Prev, prev);
            }

            long xrefPosition = output.Position;
            serializer.WriteIndirect(output, xrefNumber, 0, stream);
            output.Write($"startxref\n{xrefPosition}\n%%EOF\n");
        }
    }

    private static int BytesNeeded(long value)
    {
        int bytes = 1;
        // Every value needs at least one byte. For example, 0 and 255 need 1 byte, 256 needs 2,
        // and 65536 needs 3.
        while (value > 0xFF)
        {
            value >>= 8;
            bytes++;
        }

        return bytes;
    }

    private static void WriteField(Stream s, long value, int width)
    {
        for (int i = width - 1; i >= 0; i--)
        {
            // Fields are written big-endian, with the most significant byte first.
            s.WriteByte((byte)(value >> (8 * i)));
        }
    }
}
