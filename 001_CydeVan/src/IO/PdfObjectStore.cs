using System.Text;
using CydeVan.Objects;
using static System.MemoryExtensions;

namespace CydeVan.IO;

/// <summary>
/// A parsed PDF file. Serves as the resolver for references in the document: objects are loaded
/// from the file on demand and objects added to the file are held in memory as added.
/// </summary>
internal sealed class PdfObjectStore : IPdfObjectResolver, IDisposable
{
    private const int InitialWindow = 4096;
    private const int MaxWindow = int.MaxValue - 1024;
    private const int ScanBlock = 4 * 1024 * 1024;
    private const int ScanContext = 64;

    private readonly PdfFileData _file;

    private readonly Dictionary<int, XrefEntry> _xref = new();
    private readonly Dictionary<int, PdfObject> _objects = new();
    private readonly Dictionary<int, int> _generations = new();
    private readonly Dictionary<(int, int), PdfReference> _references = new();
    private readonly Dictionary<PdfObject, PdfReference> _objectToReference = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<int> _added = new();
    private readonly HashSet<int> _deleted = new();
    private readonly HashSet<int> _loading = new();
    private readonly Dictionary<int, ObjectStreamIndex> _objectStreams = new();
    private int _nextNumber = 1;
    private List<int> _repairedObjectStreams = new();

    public string Version { get; } = "1.7";

    public long LastXrefOffset { get; private set; } = -1;

    public int EncryptObjectNumber { get; set; } = -1;

    public PdfObjectStore()
    {
        _file = PdfFileData.Empty;
        Trailer = [];
    }

    public PdfObjectStore(PdfFileData file)
    {
        _file = file;
        Trailer = [];
        HeaderOffset = FindHeader(out var version);
        Version = version;
        // The offsets count from the header only if no xref is found at the raw pointer but one is
        // found when the header offset is added; a file with junk in front but absolute offsets is
        // left as it is.
        if (HeaderOffset > 0 && XrefIsRelativeToHeader())
        {
            // The file starts with some data that is not part of the document (a mail header or
            // the like); the offsets are relative to the start of the PDF.
            _file = file.Slice(HeaderOffset, file.Length - HeaderOffset);
            HeaderOffset = 0;
        }
        try
        {
            ReadXref();
            // The catalog of an encrypted file cannot be loaded before the password is known, so
            // for such a file only the presence of a reference to it is checked.
            bool catalogOk = Trailer.ContainsKey(PdfName.Encrypt)
                ? Trailer[PdfName.Root] is PdfReference
                : Trailer.Get(PdfName.Root) is PdfDictionary;
            if (!catalogOk) throw new PdfParseException("Missing document catalog");
        }
        catch (Exception e) when (e is PdfParseException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or InvalidCastException)
        {
            // Any failure to read the cross-reference data or to find the catalog falls back to
            // scanning the whole file.
            Repair();
        }
    }

    public PdfFileData File => _file;
    public bool IsFromFile => _file.Length > 0;
    public void Dispose() => _file.Dispose();

    /// <summary>The offset of the PDF header in the file; 0 if the PDF starts at the beginning of the file.</summary>
    public int HeaderOffset { get; }

    /// <summary>True if the document has cross-reference streams (PDF 1.5 and later).</summary>
    public bool UsesXrefStreams { get; private set; }

    /// <summary>True if the cross-reference table of the file had to be rebuilt by scanning its contents.</summary>
    public bool WasRepaired => _repaired;
    private bool _repaired;

    public PdfDictionary Trailer { get; private set; }

    /// <summary>The decryptor of the document; set when the document is encrypted and the password has been given.</summary>
    public IObjectDecryptor Decryptor
    {
        get => _decryptor;
        set
        {
            // The decryptor is stored before the caches are cleared, so that later loads,
            // including those of CompleteRepair, decrypt.
            _decryptor = value;
            // Objects loaded without a decryptor (because the password was not known yet) must
            // be loaded again with decryption.
            _objects.Clear();
            _objectToReference.Clear();
            // The indexes of object streams hold data that may have been decoded without
            // decryption, so they go too.
            _objectStreams.Clear();
            // A repair of an encrypted file stops before it unpacks object streams and looks for
            // the catalog; with the password known, it is finished here.
            if (_repaired && value != null) CompleteRepair();
        }
    }
    private IObjectDecryptor? _decryptor;

    /// <summary>The size of the document: the number one more than the greatest object number used.</summary>
    public int Size => _nextNumber;


    public PdfReference GetReference(int number, int generation)
    {
        if (!_references.TryGetValue((number, generation), out var r))
        {
            r = new PdfReference(number, generation, this);
            _references[(number, generation)] = r;
        }
        return r;
    }

    public PdfObject? ResolveReference(PdfReference reference) =>
        reference.Resolver == this ? GetObject(reference.ObjectNumber) : reference.Resolver?.ResolveReference(reference);

    public PdfObject? GetObject(int number)
    {
        if (_objects.TryGetValue(number, out var obj)) return obj;
        if (_deleted.Contains(number) || !_xref.TryGetValue(number, out var entry) || entry.Type == XrefEntryType.Free)
            return null;
        // An object that is already being loaded is read as null: a stream whose /Length refers
        // back to itself, or an object stream that lies in itself, would otherwise recurse without
        // end.
        if (!_loading.Add(number)) return null;
        try
        {
            obj = LoadObject(number, entry);
            // Repair runs at most once per store; after it, a missing object stays null instead of
            // scanning the file again for every bad entry.
            if (obj == null && !_repaired)
            {
                // The file does not match its cross-reference table at all (a scrambled file, or
                // a damaged cross-reference table with no valid trailer): search the whole file
                // for the objects once.
                Repair();
                // The repair rebuilds _xref, so the entry has to be looked up again; the object
                // may now be elsewhere or not exist at all.
                if (_xref.TryGetValue(number, out var repaired))
                {
                    entry = repaired;
                    obj = LoadObject(number, entry);
                }
            }
        }
        finally
        {
            _loading.Remove(number);
        }
        if (obj != null)
        {
            _objects[number] = obj;
            // Compressed entries carry no generation of their own, so objects from object streams
            // always get generation 0.
            _generations[number] = entry.Type == XrefEntryType.InUse ? entry.Generation : 0;
            _objectToReference[obj] = GetReference(number, _generations[number]);
        }
        return obj;
    }

    public PdfReference? GetReferenceOf(PdfObject obj) =>
        obj as PdfReference ?? (_objectToReference.TryGetValue(obj, out var r) ? r : null);

    /// <summary>Adds an object to the document and returns a reference to it.</summary>
    public PdfReference Add(PdfObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (obj is PdfReference r) return r;
        // The same object added twice gets the same reference and no second number.
        if (_objectToReference.TryGetValue(obj, out var existing)) return existing;
        int number = _nextNumber++;
        _objects[number] = obj;
        _generations[number] = 0;
        _added.Add(number);
        var reference = GetReference(number, 0);
        _objectToReference[obj] = reference;
        return reference;
    }

    /// <summary>Allocates an object number that has no object in the document yet.</summary>
    public int AllocateNumber() => _nextNumber++;

    /// <summary>Replaces the object in use for a number; used by the save pipeline.</summary>
    public void Replace(int number, PdfObject obj)
    {
        // The old object loses its reverse mapping, so that GetReferenceOf no longer gives this
        // number for it.
        if (_objects.TryGetValue(number, out var old)) _objectToReference.Remove(old);
        _objects[number] = obj;
        _deleted.Remove(number);
        // A replaced object keeps the generation from the file; a number that is new to the file
        // starts at generation 0.
        if (!_generations.ContainsKey(number)) _generations[number] = _xref.TryGetValue(number, out var e) ? (e.Type == XrefEntryType.InUse ? e.Generation : 0) : 0;
        // A number that the file does not have must be written out as added when the document is
        // saved.
        if (!_xref.ContainsKey(number)) _added.Add(number);
        _objectToReference[obj] = GetReference(number, _generations[number]);
        // Replacing with a number beyond the current size grows the size, so that later allocated
        // numbers do not clash with it.
        if (number >= _nextNumber) _nextNumber = number + 1;
    }

    public void Delete(int number)
    {
        if (_objects.Remove(number, out var obj)) _objectToReference.Remove(obj);
        // Deleting marks the number even if it was never loaded, so that GetObject and
        // GetObjectNumbers hide the file's entry from now on.
        _deleted.Add(number);
        _added.Remove(number);
    }

    public int GetGeneration(int number)
    {
        if (!_generations.TryGetValue(number, out var generation))
            return _xref.TryGetValue(number, out var e) && e.Type == XrefEntryType.InUse ? e.Generation : 0;
        return generation;
    }

    /// <summary>The numbers of all objects in the document, objects that are only in memory included.</summary>
    public IEnumerable<int> GetObjectNumbers()
    {
        var numbers = new SortedSet<int>(_objects.Keys);
        foreach (var (number, entry) in _xref)
            if (entry.Type != XrefEntryType.Free) numbers.Add(number);
        numbers.ExceptWith(_deleted);
        return numbers;
    }

    /// <summary>The numbers of the objects present in memory: the added objects and the objects that have been loaded or changed.</summary>
    public IReadOnlyCollection<int> LoadedObjectNumbers => _objects.Keys;

    public bool IsAdded(int number) => _added.Contains(number);

    public IReadOnlyCollection<int> DeletedObjectNumbers => _deleted;

    /// <summary>True if the cross-reference table of the file has an entry for the number; says nothing about the object itself.</summary>
    public bool ExistsInFile(int number) => _xref.TryGetValue(number, out var entry) && entry.Type != XrefEntryType.Free;

    /// <summary>The cross-reference entries of the file; either as they were read or corrected by a repair.</summary>
    public IEnumerable<(int Number, XrefEntry Entry)> FileEntries() =>
        _xref.Where(kv => kv.Value.Type != XrefEntryType.Free).Select(kv => (kv.Key, kv.Value));

    /// <summary>
    /// True if the cross-reference entry of an object in this file is the same as in another file:
    /// the same place in the same kind of file.
    /// </summary>
    public bool HasSameEntry(int number, PdfObjectStore other)
    {
        if (!_xref.TryGetValue(number, out var a) || !other._xref.TryGetValue(number, out var b) || a.Type != b.Type)
            return false;
        switch (a.Type)
        {
            case XrefEntryType.InUse:
                return a.Offset == b.Offset && a.Generation == b.Generation;
            case XrefEntryType.Compressed:
                // Two objects in object streams are the same if they have the same place in
                // streams that are at the same place.
                return a.StreamNumber == b.StreamNumber && a.StreamIndex == b.StreamIndex
                    && _xref.TryGetValue(a.StreamNumber, out var sa) && other._xref.TryGetValue(a.StreamNumber, out var sb)
                    && sa.Type == XrefEntryType.InUse && sb.Type == XrefEntryType.InUse
                    && sa.Offset == sb.Offset;
        }
        return false;
    }

    /// <summary>The object as it is in the file; ignores changes made to it in memory.</summary>
    public PdfObject? LoadOriginal(int number) =>
        _xref.TryGetValue(number, out var entry) && entry.Type != XrefEntryType.Free ? LoadObject(number, entry) : null;

    #region Reading objects

    /// <summary>Where the problems found while loading the document are reported.</summary>
    internal DiagnosticSink? Diagnostics { get; set; }

    private PdfObject? LoadObject(int number, XrefEntry entry)
    {
        try
        {
            PdfObject? obj = entry.Type switch
            {
                XrefEntryType.InUse => ReadIndirectObjectAt(entry.Offset, number, true)?.Object,
                XrefEntryType.Compressed => ReadFromObjectStream(number, entry),
                _ => null
            };
            // A damaged file can contain a cross-reference table that finds nothing: an
            // indirect reference to a missing object is the null object (clause 7.3.10).
            if (obj == null && entry.Type is XrefEntryType.InUse or XrefEntryType.Compressed)
                Diagnostics?.Report(PdfDiagnosticSeverity.Warning, "ObjectUnreadable",
                    $"Object {number} is not where the cross-reference table says; it is treated as null.", objectNumber: number);
            return obj;
        }
        catch (Exception e) when (e is PdfParseException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            // A single broken object (a damaged file, say, or an object stream in an unsupported
            // encoding) must not take down the whole document: the object is read as the null
            // object and reading continues with the other objects of the document.
            Diagnostics?.Report(PdfDiagnosticSeverity.Warning, "ObjectUnreadable",
                $"Object {number} cannot be read ({e.Message}); it is treated as null.", objectNumber: number);
            return null;
        }
    }

    /// <summary>Parses with the parser as many bytes of the file at the offset as it needs.</summary>
    private T ParseAt<T>(long offset, Func<PdfLexer, FileWindow, T> parse, int initialWindow = InitialWindow)
    {
        int length = _file.WindowLimit ?? initialWindow;
        while (true)
        {
            var window = _file.GetWindow(offset, length);
            var lexer = new PdfLexer(window.Buffer, window.Start, window.End - window.Start);
            // A window that already reaches the end of the file, or has hit the cap, cannot grow,
            // so its result or error is final; this keeps the retry loop finite.
            bool canGrow = !window.ReachesEnd && length < MaxWindow;
            try
            {
                var result = parse(lexer, window);
                // If the parse used all the bytes there were in the window, a longer one may hold
                // more of the object.
                if (!canGrow || !lexer.HitEnd) return result;
            }
            catch (Exception e) when (canGrow && lexer.HitEnd
                && e is PdfParseException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                // An error reaching the end of the window is very likely caused by the window
                // ending in the middle of the object; try again with a longer one.
            }
            // Each retry quadruples the window: 4096, 16384, 65536 and so on, capped at MaxWindow;
            // the long multiplication keeps the product from overflowing int before the cap is
            // applied.
            length = (int)Math.Min(length * 4L, MaxWindow);
        }
    }

    private IndirectObject? ReadIndirectObjectAt(long offset, int expectedNumber, bool decrypt)
    {
        // An offset outside the file is treated as a missing object rather than an error.
        if (offset < 0 || offset >= _file.Length) return null;
        var header = ParseAt(offset, (lexer, window) =>
        {
            if (!lexer.Next() || lexer.Kind != TokenKind.Integer) return null;
            int number = (int)lexer.IntValue;
            if (!lexer.Next() || lexer.Kind != TokenKind.Integer) return null;
            int generation = (int)lexer.IntValue;
            if (!lexer.Next() || !lexer.IsKeyword("obj")) return null;
            // An expected number below zero accepts any object number; it is used where only the
            // offset is known, as for an xref stream.
            if (expectedNumber >= 0 && number != expectedNumber) return null;
            var parser = new PdfObjectParser(lexer, GetReference);
            var value = parser.ParseObject() ?? PdfNull.Instance;
            long afterObject = window.Base + lexer.Position;
            // Only a dictionary followed by the keyword "stream" has stream data; for anything
            // else the object ends at afterObject.
            long streamStart = lexer.Next() && lexer.IsKeyword("stream") && value is PdfDictionary
                ? window.Base + lexer.Position : -1;
            return new ParsedHeader(number, generation, value, afterObject, streamStart);
        }, InitialWindow);
        if (header == null) return null;
        var (objNumber, generation, obj, afterObject, streamStart) = header;
        if (streamStart >= 0)
        {
            var stream = ReadStreamData((PdfDictionary)obj, streamStart, out afterObject);
            // Xref streams are never encrypted.
            if (decrypt && Decryptor != null && objNumber != EncryptObjectNumber && !stream.IsType(PdfName.XRef))
                stream.SetRawBytes(Decryptor.DecryptStream(stream.RawBytes, objNumber, generation, stream));
            obj = stream;
        }
        if (decrypt && Decryptor != null && objNumber != EncryptObjectNumber) DecryptStrings(obj, objNumber, generation);
        return new IndirectObject(objNumber, generation, obj, afterObject);
    }

    /// <summary>
    /// Gets the data of the stream whose dictionary ends at position. The data can be longer than
    /// the buffer that holds the dictionary; in that case it is read in separately.
    /// </summary>
    private PdfStream ReadStreamData(PdfDictionary dict, long position, out long end)
    {
        // The keyword "stream" is followed by CR LF or LF and then the data.
        if (_file.ReadByte(position) == '\r') position++;
        if (_file.ReadByte(position) == '\n') position++;
        long length = -1;
        var lengthObj = dict[PdfName.Length];
        if (lengthObj is PdfNumber number) length = number.LongValue;
        else if (lengthObj is PdfReference reference && reference.Resolve() is PdfNumber n) length = n.LongValue;
        // The stated length is trusted only if "endstream" or "endobj" follows it, after optional
        // whitespace; a wrong length falls back to searching for the keyword.
        if (length < 0 || position + length > _file.Length || !IsAtEndStream(position + length))
        {
            // The length is not there at all (a damaged file) or even on the right place:
            // search for the place of the keyword "endstream".
            long endStream = _file.IndexOf("endstream"u8, position);
            if (endStream < 0) endStream = _file.Length;
            long dataEnd = endStream;
            // The end-of-line before "endstream" belongs to the keyword and not to the data, so CR
            // LF or LF is taken off the end.
            if (dataEnd > position && _file.ReadByte(dataEnd - 1) == '\n') dataEnd--;
            if (dataEnd > position && _file.ReadByte(dataEnd - 1) == '\r') dataEnd--;
            length = dataEnd - position;
        }
        // Stream data is addressed with an int length, so anything larger than int.MaxValue bytes
        // cannot be represented.
        if (length > int.MaxValue) throw new PdfParseException("Stream data larger than 2 GB", position);
        long dataEnd2 = position + length;
        // When "endstream" is not found just after the data, the object is taken to end where the
        // data ends.
        end = ParseAt(dataEnd2, (lexer, window) => lexer.Next() && lexer.IsKeyword("endstream")
            ? window.Base + lexer.Position : dataEnd2, 256);
        // The data itself is not copied from the file: only a region that points to the file is kept.
        var memory = _file.TryGetMemory(position, (int)length);
        if (memory != null) return new PdfStream(dict, memory.Value);
        return new PdfStream(dict, new FileRegion(_file, position, (int)length));
    }

    private bool IsAtEndStream(long position)
    {
        var window = _file.GetWindow(position, 512);
        var span = window.Buffer.AsSpan(window.Start, window.End - window.Start);
        int i = 0;
        while (i < span.Length && PdfLexer.IsWhitespace(span[i])) i++;
        span = span.Slice(i);
        return span.StartsWith("endstream"u8) || span.StartsWith("endobj"u8);
    }

    /// <summary>Decrypts all strings in the object; stream data is not touched.</summary>
    private void DecryptStrings(PdfObject obj, int number, int generation)
    {
        switch (obj)
        {
            case PdfString s:
                s.Bytes = Decryptor!.DecryptString(s.Bytes, number, generation);
                break;
            case PdfArray array:
                foreach (var item in array) DecryptStrings(item, number, generation);
                break;
            case PdfDictionary dict:
                // A digital signature's contents are not encrypted: the signature itself is
                // computed over the ciphertext (ISO 32000-1, 12.8.1).
                bool signature = dict.GetName(PdfName.Type) is { } type && (type == PdfName.Sig || type.Value == "DocTimeStamp")
                    && dict.ContainsKey(PdfName.ByteRange);
                foreach (var (name, value) in dict)
                    if (!signature || name != PdfName.Contents) DecryptStrings(value, number, generation);
                break;
        }
    }
    #endregion

    #region Object streams

    private PdfObject? ReadFromObjectStream(int number, XrefEntry entry)
    {
        var index = GetObjectStreamIndex(entry.StreamNumber);
        if (index == null) return null;
        int i = entry.StreamIndex;
        // The index from the cross-reference entry is used if it points at the right number;
        // otherwise the stream's header is searched for it, so a wrong index still finds the
        // object.
        if (i < 0 || i >= index.Numbers.Length || index.Numbers[i] != number)
            i = Array.IndexOf(index.Numbers, number);
        if (i < 0) return null;
        // Offsets in the header are relative to /First; a start outside the decoded data gives
        // null instead of an exception.
        int start = index.First + index.Offsets[i];
        if (start < 0 || start >= index.Data.Length) return null;
        var lexer = new PdfLexer(index.Data, start);
        var parser = new PdfObjectParser(lexer, GetReference);
        return parser.ParseObject();
    }

    private sealed class ObjectStreamIndex
    {
        public required byte[] Data;
        public required int First;
        public required int[] Numbers;
        public required int[] Offsets;
    }

    private ObjectStreamIndex? GetObjectStreamIndex(int streamNumber)
    {
        if (_objectStreams.TryGetValue(streamNumber, out var index)) return index;
        var stream = GetObject(streamNumber) as PdfStream;
        if (stream == null) return null;
        byte[] data = stream.GetBytes();
        int count = stream.GetInt(PdfName.N);
        int first = stream.GetInt(PdfName.First);
        // /First beyond the end of the data limits the header to the data that exists.
        int headerLength = Math.Min(first, data.Length);
        var lexer = new PdfLexer(data, 0, headerLength);
        // Each pair in the header takes at least two bytes per number, so the header length
        // bounds how many pairs there can be.
        int capacity = Math.Clamp(count, 0, Math.Max(0, headerLength) / 2);
        var numbers = new List<int>(capacity);
        var offsets = new List<int>(capacity);
        for (int i = 0; i < count; i++)
        {
            // A header shorter than /N says ends the list early; the objects read so far remain
            // usable.
            if (!lexer.Next() || lexer.Kind != TokenKind.Integer) break;
            int objectNumber = (int)lexer.IntValue;
            if (!lexer.Next() || lexer.Kind != TokenKind.Integer) break;
            numbers.Add(objectNumber);
            offsets.Add((int)lexer.IntValue);
        }
        index = new ObjectStreamIndex { Data = data, First = first, Numbers = [.. numbers], Offsets = [.. offsets] };
        _objectStreams[streamNumber] = index;
        return index;
    }
    #endregion

    #region File structure reading

    /// <summary>Finds the PDF header ("%PDF-"): it can be preceded by some bytes that are not part of the document.</summary>
    private int FindHeader(out string version)
    {
        version = "1.7";
        var window = _file.GetWindow(0, 1100);
        var span = window.Buffer.AsSpan(window.Start, Math.Min(window.End - window.Start, 1100));
        // The header is searched for only in the first 1024 bytes; the window is slightly larger
        // so that a version after a header near that limit can still be read.
        int pos = span.Slice(0, Math.Min(span.Length, 1024)).IndexOf("%PDF-"u8);
        // Without a header the file is taken to start at 0 and the version stays "1.7".
        if (pos < 0) return 0;
        int start = pos + 5, i = start;
        while (i < span.Length && (char.IsAsciiDigit((char)span[i]) || span[i] == '.')) i++;
        if (i > start) version = Encoding.ASCII.GetString(span.Slice(start, i - start));
        return pos;
    }

    /// <summary>
    /// Rebuilds the cross-reference table by scanning the whole file: used when the file is
    /// damaged and the normal reading fails.
    /// </summary>
    private void Repair()
    {
        if (_repaired) return;
        _repaired = true;
        var oldTrailer = Trailer;
        _xref.Clear();
        _objectStreams.Clear();
        var trailer = new PdfDictionary();
        var objectStreams = new List<int>();
        // Scan in blocks: the whole file is not kept in memory as one. Every "obj" keyword is
        // found once; the windows overlap enough that the keyword never falls between two
        // searches, and a keyword that the next block still sees is not reported twice.
        Scan("obj"u8.ToArray(), (window, objPos, min) =>
        {
            // A regular character right after "obj" means it is part of a longer word, such as
            // "objects", and not the keyword.
            if (objPos + 3 < window.End && PdfLexer.IsRegular(window.Buffer[objPos + 3])) return;
            if (objPos - 3 >= min && window.Buffer.AsSpan(objPos - 3, 3).SequenceEqual("end"u8)) return; // "endobj"
            int pos = ParseObjectHeaderBackwards(window.Buffer, objPos, min, out int number, out int generation);
            if (pos < 0) return;
            // Later occurrences of a number overwrite earlier ones, so the object that comes last
            // in the file wins, as it would in an incremental update.
            _xref[number] = new XrefEntry
            {
                Type = XrefEntryType.InUse,
                Offset = window.Base + pos,
                Generation = generation
            };
        });
        // All the trailer dictionaries are merged: the last value of each entry is used, as in a
        // normal xref section.
        var trailerPositions = new List<long>();
        // Seven is the length of "trailer"; the dictionary is parsed from the byte after the
        // keyword.
        Scan("trailer"u8.ToArray(), (window, idx, _) => trailerPositions.Add(window.Base + idx + 7));
        foreach (var pos in trailerPositions)
        {
            try
            {
                if (ParseAt(pos, (lexer, _) => new PdfObjectParser(lexer, GetReference).ParseObject())
                    is PdfDictionary dict)
                    foreach (var (name, value) in dict) trailer[name] = value;
            }
            catch (PdfParseException)
            {
                continue; // a trailer that cannot be parsed is skipped
            }
        }
        // XRef stream objects found by scanning supply the trailer entries not found yet.
        foreach (var (number, entry) in _xref.ToArray())
        {
            PdfObject? obj;
            try
            {
                // Decryption is off here because the decryptor may not be known yet; this pass
                // only looks at the /Type of streams.
                obj = ReadIndirectObjectAt(entry.Offset, number, decrypt: false)?.Object;
            }
            catch (Exception e) when (e is PdfParseException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                continue; // not a readable object; the scanning is not stopped for it
            }
            if (obj is PdfStream stream)
            {
                var type = stream.GetName(PdfName.Type);
                if (type == PdfName.XRef)
                {
                    foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.ID, PdfName.Encrypt })
                    {
                        var value = stream[key];
                        if (value != null && !trailer.ContainsKey(key)) trailer[key] = value;
                    }
                }
                else if (type == PdfName.ObjStm) objectStreams.Add(number);
            }
        }
        // The entries of the old trailer fill in what the scanning did not find.
        foreach (var (name, value) in oldTrailer) if (!trailer.ContainsKey(name)) trailer[name] = value;
        Trailer = trailer;
        // The entries that describe the old cross-reference data are removed: they point at
        // sections that the rebuilt table no longer uses.
        Trailer.Remove(PdfName.Prev);
        Trailer.Remove(PdfName.XRefStm);
        Trailer.Remove(PdfName.Index);
        Trailer.Remove(PdfName.W);
        UsesXrefStreams = false;
        _repairedObjectStreams = objectStreams;
        // A repaired encrypted document needs its decryptor before its objects can be read:
        // the repair is completed when the decryptor is set.
        if (_decryptor == null && Trailer.ContainsKey(PdfName.Encrypt) && Trailer[PdfName.Root] is PdfReference)
        {
            UpdateNextNumber();
            Trailer.Set(PdfName.Size, _nextNumber);
            return;
        }
        CompleteRepair();
    }

    /// <summary>
    /// Unpacks the objects in object streams (the scanning in Repair can not see them) and sets
    /// the trailer dictionary entries from the catalog object that the scanning can see.
    /// </summary>
    private void CompleteRepair()
    {
        foreach (var streamNumber in _repairedObjectStreams)
        {
            try
            {
                var index = GetObjectStreamIndex(streamNumber);
                if (index == null) continue;
                // Objects found directly by scanning take priority over their copies in object
                // streams.
                for (int i = 0; i < index.Numbers.Length; i++)
                    if (!_xref.ContainsKey(index.Numbers[i]))
                        _xref[index.Numbers[i]] = new XrefEntry { Type = XrefEntryType.Compressed, StreamNumber = streamNumber, StreamIndex = i };
            }
            catch (Exception e) when (e is PdfParseException or IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidDataException)
            {
                // A damaged or unsupported object stream: its objects are simply unavailable.
            }
        }
        // Highest number first: the newest catalog object wins over old ones.
        if (Trailer.Get(PdfName.Root) is not PdfDictionary)
        {
            Trailer.Remove(PdfName.Root);
            foreach (var number in _xref.Keys.OrderByDescending(n => n))
            {
                if (GetObject(number) is PdfDictionary dict && dict.IsType(PdfName.Catalog))
                {
                    Trailer[PdfName.Root] = GetReference(number, GetGeneration(number));
                    break;
                }
            }
        }
        // The repair gives up when even a search of every object finds no catalog.
        if (Trailer.Get(PdfName.Root) is not PdfDictionary)
            throw new PdfParseException("The file is not a valid PDF document (no catalog found).");
        UpdateNextNumber();
        Trailer.Set(PdfName.Size, _nextNumber);
    }

    /// <summary>
    /// Calls match with the window and position of every occurrence of the byte pattern in the whole
    /// file: the file is read in overlapping blocks.
    /// </summary>
    private void Scan(byte[] pattern, Action<FileWindow, int, int> match)
    {
        long position = 0;
        while (position < _file.Length)
        {
            // Each block starts ScanContext bytes before the position, so that the backward parse
            // of an object header can see the number and generation before "obj".
            long searchStart = Math.Max(0, position - ScanContext);
            var window = _file.GetWindow(searchStart, (_file.WindowLimit ?? ScanBlock) + 2 * ScanContext);
            int floor = window.Start;
            int searchFrom = window.Start + (int)(position - searchStart);
            // Each window has some context before and after the searched part, so that
            // keywords that fall between two blocks are neither missed nor reported twice.
            int limit = window.ReachesEnd ? window.End : window.End - ScanContext;
            int at = searchFrom;
            while (at < limit)
            {
                int found = window.Buffer.AsSpan(at, window.End - at).IndexOf(pattern);
                if (found < 0) break;
                // A match that starts after the limit is left to the next block.
                if (at + found >= limit) break;
                match(window, at + found, floor);
                at += found + pattern.Length;
            }
            if (window.ReachesEnd) break;
            // Position is moved to the limit, not to the end of the window, so the bytes held back
            // are searched again.
            position = window.Base + limit;
        }
    }

    /// <summary>
    /// Gets the object number and generation of the object whose "obj" keyword is at objPos,
    /// and returns the position of the object number, or -1. Works backwards from the keyword.
    /// </summary>
    private static int ParseObjectHeaderBackwards(byte[] data, int objPos, int min,
        out int number, out int generation)
    {
        number = generation = 0;
        int pos = objPos - 1;
        if (pos < min || !PdfLexer.IsWhitespace(data[pos])) return -1;
        while (pos >= min && PdfLexer.IsWhitespace(data[pos])) pos--; // whitespace between the generation and the keyword
        int generationEnd = pos + 1;
        while (pos >= min && char.IsAsciiDigit((char)data[pos])) pos--;
        int generationStart = pos + 1;
        if (generationStart == generationEnd || pos < min || !PdfLexer.IsWhitespace(data[pos])) return -1;
        while (pos >= min && PdfLexer.IsWhitespace(data[pos])) pos--;
        int numberEnd = pos + 1;
        while (pos >= min && char.IsAsciiDigit((char)data[pos])) pos--;
        int numberStart = pos + 1;
        // At most 10 digits for the number and 5 for the generation; anything longer is not a
        // header and cannot be parsed as an int.
        if (numberStart == numberEnd || (numberEnd - numberStart) > 10 || (generationEnd - generationStart) > 5) return -1;
        // The number must be preceded by whitespace or a delimiter, or lie at the start of the
        // window; otherwise the digits are the end of a longer token.
        if (pos >= min && !PdfLexer.IsWhitespace(data[pos]) && !PdfLexer.IsDelimiter(data[pos])) return -1;
        if (!int.TryParse(data.AsSpan(numberStart, numberEnd - numberStart), out number)
            || !int.TryParse(data.AsSpan(generationStart, generationEnd - generationStart), out generation))
            return -1;
        // Object 0 is never in use, so a header with number 0 is rejected.
        return number <= 0 ? -1 : numberStart;
    }

    private void ReadXref()
    {
        long offset = FindStartXref();
        if (offset < 0) throw new PdfParseException("startxref not found");
        LastXrefOffset = offset;
        var visited = new HashSet<long>();
        int section = 0;
        PdfDictionary? trailer = null;
        // The xref sections form a chain through the /Prev entries; the first and newest section
        // has the newest version of every entry and so is read first and is not overwritten.
        while (offset >= 0 && visited.Add(offset))
        {
            var t = ReadXrefSection(ref offset, section, isFirst: section == 0)
                ?? throw new PdfParseException("Invalid xref section", offset);
            if (trailer == null) trailer = t;
            else foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.ID, PdfName.Encrypt })
                if (!trailer.ContainsKey(key) && t[key] is PdfObject value) trailer[key] = value;
            offset = t.GetLong(PdfName.Prev, -1);
            section++;
        }
        Trailer = trailer ?? throw new PdfParseException("No trailer found");
        Trailer.Remove(PdfName.Prev);
        Trailer.Remove(PdfName.XRefStm);
        UpdateNextNumber();
    }

    private void UpdateNextNumber()
    {
        int max = 0;
        foreach (var n in _xref.Keys) max = Math.Max(max, n);
        // The size is never lowered: it is the greatest of the largest number plus one, /Size of
        // the trailer and the current value.
        _nextNumber = Math.Max(Math.Max(max + 1, Trailer.GetInt(PdfName.Size)), _nextNumber);
    }

    private long FindStartXref()
    {
        // The startxref pointer is at the end of the file, within the last 1024 bytes or so.
        long windowStart = Math.Max(0, _file.Length - 4096);
        var tail = _file.GetWindow(windowStart, InitialWindow);
        int pos = tail.Buffer.AsSpan(tail.Start, tail.End - tail.Start).LastIndexOf("startxref"u8);
        if (pos < 0) return -1;
        // Nine is the length of "startxref"; the offset is parsed right after the keyword.
        long keywordPos = tail.Base + tail.Start + pos + 9;
        return ParseAt(keywordPos, (lexer, _) => lexer.Next() && lexer.Kind == TokenKind.Integer
            ? lexer.IntValue : -1, 256);
    }

    /// <summary>
    /// True if the positions in the xref chain are relative to the header rather than the start
    /// of the file: there is no cross-reference section at the raw pointer, but there is one at
    /// the pointer plus the header offset.
    /// </summary>
    private bool XrefIsRelativeToHeader()
    {
        long offset = FindStartXref();
        if (offset < 0) return false;
        return !IsXrefAt(offset) && IsXrefAt(offset + HeaderOffset);
    }

    private bool IsXrefAt(long offset)
    {
        if (offset < 0 || offset >= _file.Length) return false;
        // An integer followed by an integer and "obj" counts as a cross-reference stream object.
        return ParseAt(offset, (lexer, _) => lexer.Next() ? lexer.IsKeyword("xref")
            || (lexer.Kind == TokenKind.Integer
                && lexer.Next() && lexer.Kind == TokenKind.Integer && lexer.Next() && lexer.IsKeyword("obj")) : false,
            256);
    }

    /// <summary>Reads the xref section at the offset: the returned offset is the position where the section was found.</summary>
    private PdfDictionary? ReadXrefSection(ref long offset, int section, bool isFirst)
    {
        // The xref pointers could be relative to the header even when the detection above
        // decided otherwise (a damaged file): either way works here.
        foreach (long tryOffset in new[] { offset, offset + HeaderOffset })
        {
            if (tryOffset < 0 || tryOffset >= _file.Length) continue;
            var (isTable, isStream) = ParseAt(tryOffset, (lexer, _) => lexer.Next()
                ? (lexer.IsKeyword("xref"), lexer.Kind == TokenKind.Integer) : (false, false), 256);
            if (isTable)
            {
                // Only the first, newest section decides whether the document counts as using xref
                // streams.
                if (isFirst) UsesXrefStreams = false;
                offset = tryOffset;
                var (trailer, entries) = ParseAt(tryOffset, (lexer, _) =>
                {
                    lexer.Next(); // 'xref'
                    return ReadXrefTable(lexer, section);
                }, InitialWindow);
                // The table is read before its /XRefStm stream, so the table's own entries win
                // except where the stream may replace a free entry of the same section.
                foreach (var (number, entry) in entries) AddEntry(number, entry);
                // A hybrid file has a cross-reference stream whose entries are newer than the
                // table's but older than the next section in the chain.
                long xrefStm = trailer.GetLong(PdfName.XRefStm, -1);
                if (xrefStm >= 0) ReadXrefStream(xrefStm, section, hybrid: true);
                return trailer;
            }
            if (isStream)
            {
                var dict = ReadXrefStream(tryOffset, section, hybrid: false);
                if (dict != null)
                {
                    if (isFirst) UsesXrefStreams = true;
                    offset = tryOffset;
                    return dict;
                }
            }
        }
        // Nothing readable at the pointer.
        return null;
    }

    private (PdfDictionary Trailer, List<(int Number, XrefEntry Entry)> Entries) ReadXrefTable(PdfLexer lexer, int section)
    {
        var entries = new List<(int, XrefEntry)>();
        while (true)
        {
            int pos = lexer.Position;
            if (!lexer.Next()) throw new PdfParseException("Unexpected end of xref table");
            if (lexer.IsKeyword("trailer")) break;
            // A token that is not an integer ends the table without a "trailer"; the position is
            // reset so that the token is parsed as the trailer.
            if (lexer.Kind != TokenKind.Integer) { lexer.Position = pos; break; }
            long start = lexer.IntValue;
            if (!lexer.Next() || lexer.Kind != TokenKind.Integer) throw new PdfParseException("Invalid xref subsection", lexer.TokenStart);
            long count = lexer.IntValue;
            for (long i = 0; i < count; i++)
            {
                if (!lexer.Next() || lexer.Kind != TokenKind.Integer) throw new PdfParseException("Invalid xref entry", lexer.TokenStart);
                long offset = lexer.IntValue;
                if (!lexer.Next() || lexer.Kind != TokenKind.Integer) throw new PdfParseException("Invalid xref entry", lexer.TokenStart);
                int gen = (int)lexer.IntValue;
                if (!lexer.Next() || lexer.Kind != TokenKind.Keyword) throw new PdfParseException("Invalid xref entry", lexer.TokenStart);
                bool inUse = lexer.Text == "n";
                long number = start + i;
                // A subsection that starts at 1 but whose first entry is the free head entry of
                // object 0 (offset 0, generation 65535) is numbered from 0.
                if (i == 0 && start == 1 && !inUse && gen == 65535 && offset == 0) { start = 0; number = 0; }
                entries.Add(((int)number, new XrefEntry
                {
                    Type = inUse ? XrefEntryType.InUse : XrefEntryType.Free,
                    Offset = offset, Generation = gen, Section = section
                }));
            }
        }
        var parser = new PdfObjectParser(lexer, GetReference);
        var trailer = parser.ParseObject() as PdfDictionary ?? throw new PdfParseException("Invalid trailer", lexer.TokenStart);
        return (trailer, entries);
    }

    /// <summary>
    /// Adds a cross-reference entry unless a newer section already has one for the number; the
    /// stream of a hybrid file may only replace a free entry of its own section. Object 0 can
    /// only be free.
    /// </summary>
    private void AddEntry(int number, XrefEntry entry, bool hybrid = false)
    {
        if (number < 0) return;
        // The first entry for a number wins, because sections are read from newest to oldest.
        if (_xref.TryGetValue(number, out var existing) && !(hybrid && existing.Section == entry.Section && existing.Type == XrefEntryType.Free))
            return;
        // An in-use or compressed entry for object 0 is ignored, so object 0 always stays free.
        if (number == 0 && entry.Type != XrefEntryType.Free) return;
        _xref[number] = entry;
    }

    private PdfDictionary? ReadXrefStream(long offset, int section, bool hybrid)
    {
        var stream = ReadIndirectObjectAt(offset, -1, decrypt: false)?.Object as PdfStream;
        if (stream == null || stream.GetName(PdfName.Type) != PdfName.XRef) return null;
        var w = stream.GetArray(PdfName.W);
        if (w == null || w.Count < 3) throw new PdfParseException("Invalid /W in xref stream", offset);
        int w0 = w.GetInt(0), w1 = w.GetInt(1), w2 = w.GetInt(2);
        int entryLength = w0 + w1 + w2;
        if (entryLength <= 0) throw new PdfParseException("Invalid /W in xref stream", offset);
        var data = stream.GetBytes();
        // Without /Index the stream covers the numbers 0 to /Size minus 1.
        var index = stream.GetArray(PdfName.Index) ?? PdfArray.FromNumbers(0, stream.GetInt(PdfName.Size));
        int pos = 0;
        for (int i = 0; i + 1 < index.Count; i += 2)
        {
            int first = index.GetInt(i), count = index.GetInt(i + 1);
            // Entries that would run past the end of the data are dropped without an error.
            for (int j = 0; j < count && pos + entryLength <= data.Length; j++, pos += entryLength)
            {
                // A zero width for the type field means every entry is type 1, in use.
                long type = w0 == 0 ? 1 : ReadField(data, pos, w0);
                long field2 = ReadField(data, pos + w0, w1);
                long field3 = ReadField(data, pos + w0 + w1, w2);
                XrefEntry? entry = type switch
                {
                    0 => new XrefEntry { Type = XrefEntryType.Free, Generation = (int)field3, Section = section },
                    1 => new XrefEntry { Type = XrefEntryType.InUse, Offset = field2, Generation = (int)field3, Section = section },
                    2 => new XrefEntry { Type = XrefEntryType.Compressed, StreamNumber = (int)field2, StreamIndex = (int)field3, Section = section },
                    _ => null // unknown types are treated as references to the null object (PDF 1.7, 7.5.8.3)
                };
                if (entry != null) AddEntry(first + j, entry, hybrid);
            }
        }
        return stream;
    }

    private static long ReadField(byte[] data, int pos, int width)
    {
        long result = 0;
        // Fields are big-endian: with width 2, the bytes 0x01 0x02 give 258. A width of 0 gives 0.
        for (int i = 0; i < width; i++) result = (result << 8) | data[pos + i];
        return result;
    }

    private sealed record IndirectObject(int Number, int Generation, PdfObject Object, long EndPosition);
    private sealed record ParsedHeader(int Number, int Generation, PdfObject Object, long AfterObject, long StreamStart);
    #endregion
}
