using CydeVan.Objects;

namespace CydeVan.IO;

/// <summary>
/// Output stream wrapper that counts the bytes written, so object offsets can be recorded.
/// </summary>
internal sealed class PdfOutput
{
    private readonly Stream _stream;

    public PdfOutput(Stream stream, long startPosition = 0)
    {
        _stream = stream;
        Position = startPosition;
    }

    public long Position { get; private set; }
    public Stream BaseStream => _stream;

    public PdfOutput Write(string ascii)
    {
        // Small strings use a stack buffer; each char is cut to its low byte, so text is assumed
        // to be ASCII or Latin-1.
        Span<byte> byteBuf = ascii.Length <= 256 ? stackalloc byte[ascii.Length] : new byte[ascii.Length];
        for (int i = 0; i < ascii.Length; i++) byteBuf[i] = (byte)ascii[i];
        return Write(byteBuf);
    }

    public PdfOutput Write(ReadOnlySpan<byte> bytes)
    {
        _stream.Write(bytes);
        Position += bytes.Length;
        return this;
    }

    /// <summary>
    /// Copies a region of a source file through.
    /// </summary>
    public PdfOutput Write(FileRegion region) => Write(region.File, region.Offset, region.Length);

    public PdfOutput Write(PdfFileData file, long offset, long length)
    {
        file.CopyTo(_stream, offset, length);
        // The count assumes CopyTo writes exactly length bytes; otherwise later offsets would be
        // wrong.
        Position += length;
        return this;
    }

    public PdfOutput WriteByte(byte b)
    {
        _stream.WriteByte(b);
        Position++;
        return this;
    }

    public PdfOutput WriteLine(string ascii = "") => Write(ascii).WriteByte((byte)'\n');
}

/// <summary>
/// Serializes <see cref="PdfObject"/> values to their PDF syntax.
/// </summary>
internal sealed class PdfObjectSerializer
{
    /// <summary>Reference renumbering hook: maps a reference to the written (number, gen); null writes "null".</summary>
    public Func<PdfReference, (int Number, int Generation)?>? MapReference { get; init; }

    /// <summary>Called for stream values nested in other objects; returns the (number, generation)
    /// to reference them by.</summary>
    public Func<PdfStream, (int Number, int Generation)>? IndirectStream { get; init; }

    /// <summary>
    /// Encrypts strings and streams of indirect objects when set. A signature dictionary's
    /// /Contents is never encrypted.
    /// </summary>
    public IObjectEncryptor? Encryptor { get; init; }

    /// <summary>
    /// Whether this object is written raw (never encrypted).
    /// </summary>
    public Func<int, bool>? IsUnencryptedObject { get; init; }

    /// <summary>
    /// Whether strings of indirect objects are encrypted; streams are encrypted regardless.
    /// </summary>
    public bool EncryptStrings { get; init; } = true;

    public static string ToDebugString(PdfObject? obj)
    {
        using var ms = new MemoryStream();
        var s = new PdfObjectSerializer();
        s.Write(obj, new PdfOutput(ms), debug: true);
        return System.Text.Encoding.Latin1.GetString(ms.ToArray());
    }

    // Per-object state pushed by WriteIndirect then used by the writes it triggers; no async work
    // in between, so a single field each is enough (never serializes two objects at once).
    private int _currentNumber;
    private int _currentGeneration;
    private bool _encryptCurrent;

    public void WriteIndirect(PdfOutput output, int number, int generation, PdfObject obj)
    {
        _currentNumber = number;
        _currentGeneration = generation;
        // String encryption follows EncryptStrings, while streams below ignore it; an xref stream
        // is never encrypted because readers must parse it before decrypting.
        _encryptCurrent = Encryptor is not null && EncryptStrings && IsUnencryptedObject?.Invoke(number) != true;
        output.Write($"{number} {generation} obj\n");
        if (obj is PdfStream s)
        {
            if (Encryptor is not null && !(IsUnencryptedObject?.Invoke(number) ?? false) && !IsXrefStream(s))
            {
                byte[] enc = Encryptor.EncryptStream(s.RawBytes, number, generation, s);
                // /Length is the encrypted size, which may differ from the raw length, so the
                // dictionary is written after encryption.
                WriteDictionaryBody(s, output, enc.Length);
                output.Write("\nstream\n").Write(enc).Write("\nendstream");
            }
            else
            {
                WriteDictionaryBody(s, output, s.RawLength);
                output.Write("\nstream\n");
                s.WriteRawTo(output);
                output.Write("\nendstream");
            }
        }
        else Write(obj, output);
        output.Write("\nendobj\n");
        // Cleared so later direct Write calls outside an indirect object never encrypt.
        _encryptCurrent = false;
    }

    public void WriteStreamDictionary(PdfStream stream, PdfOutput output)
    {
        WriteDictionaryBody(stream, output, stream.RawLength);
    }

    private static bool IsXrefStream(PdfStream s) => s.GetName(PdfName.Type) == PdfName.XRef;

    public void Write(PdfObject? obj, PdfOutput output) => Write(obj, output, debug: false);

    private void Write(PdfObject? obj, PdfOutput output, bool debug)
    {
        switch (obj)
        {
            case null or PdfNull:
                output.Write("null");
                break;
            case PdfBoolean b:
                output.Write(b.Value ? "true" : "false");
                break;
            case PdfNumber n:
                output.Write(n.ToPdfString());
                break;
            case PdfName n:
                WriteName(n, output);
                break;
            case PdfString s:
                WriteString(s, output);
                break;
            case PdfArray a:
                output.WriteByte((byte)'[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) output.WriteByte((byte)' ');
                    Write(a[i], output, debug);
                }
                output.WriteByte((byte)']');
                break;
            case PdfStream s:
                if (debug)
                {
                    WriteDictionaryBody(s, output, s.RawLength, debug);
                    output.Write($" stream[{s.RawLength} bytes]");
                }
                else if (IndirectStream is not null)
                {
                    var (streamNumber, streamGeneration) = IndirectStream(s);
                    output.Write($"{streamNumber} {streamGeneration} R");
                }
                else throw new PdfException("Streams must be indirect objects.");
                break;
            case PdfDictionary d:
                WriteDictionaryBody(d, output, streamLength: -1, debug);
                break;
            case PdfReference r:
                // With no mapping hook the reference is written as it stands; a hook returning
                // null turns it into "null".
                var mapped = MapReference is not null ? MapReference(r) : (r.ObjectNumber, r.Generation);
                if (mapped.HasValue) output.Write($"{mapped.Value.Number} {mapped.Value.Generation} R");
                else output.Write("null");   // dangling reference: keep the bytes valid rather than inventing a target
                break;
            default:
                throw new PdfException("Cannot serialize " + obj.GetType().Name + ".");
        }
    }

    /// <param name="streamLength">If non-negative, written as /Length at the end and any existing /Length entry dropped.</param>
    private void WriteDictionaryBody(PdfDictionary dict, PdfOutput output, long streamLength, bool debug = false)
    {
        output.Write("<<");
        // The /Contents of a signature or document timestamp dictionary is written unencrypted.
        bool lockedInSignature = _encryptCurrent && dict.ContainsKey(PdfName.ByteRange) &&
            dict.GetName(PdfName.Type) is { } t && (t == PdfName.Sig || t.Value == "DocTimeStamp");
        foreach (var (key, value) in dict)
        {
            if (streamLength >= 0 && key == PdfName.Length) continue;
            WriteName(key, output);
            // Values that begin with a delimiter ('<', '[', '(', '/') need no space after the key;
            // everything else needs one to stay a separate token.
            if (value is PdfStream or not (PdfDictionary or PdfArray or PdfString or PdfName)) output.WriteByte((byte)' ');
            if (lockedInSignature && key == PdfName.Contents)
            {
                _encryptCurrent = false;
                Write(value, output, debug);
                // Encryption is switched back on straight after, so other keys of the same
                // dictionary stay encrypted.
                _encryptCurrent = true;
            }
            else Write(value, output, debug);
        }
        if (streamLength >= 0) output.Write($"/Length {streamLength}");
        output.Write(">>");
    }

    /// <summary>Escape anything outside the regular PDF characters (NUL bytes included).</summary>
    public static void WriteName(PdfName name, PdfOutput output)
    {
        output.WriteByte((byte)'/');
        // Names go out as UTF-8, the form DecodeName tries first on reading.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name.Value))
        {
            // '#' and delimiters are escaped too, so the name reads back as one token.
            if (b is < 33 or > 126 || b == '#' || PdfLexer.IsDelimiter(b))
                output.Write($"#{b:X2}");
            else
                output.WriteByte(b);
        }
    }

    private void WriteString(PdfString s, PdfOutput output)
    {
        byte[] bytes = s.Bytes;
        // Encrypted bytes are always hex-written, because ciphertext may hold any byte.
        if (_encryptCurrent) bytes = Encryptor!.EncryptString(bytes, _currentNumber, _currentGeneration);
        // Hex, encrypted and binary strings go out as hex rather than risk escaping decisions.
        if (s.IsHex || _encryptCurrent || !IsMostlyPrintable(bytes))
        {
            output.WriteByte((byte)'<').Write(Convert.ToHexString(bytes)).WriteByte((byte)'>');
            return;
        }
        output.WriteByte((byte)'(');
        foreach (byte b in bytes)
        {
            switch (b)
            {
                case (byte)'(' or (byte)')' or (byte)'\\':
                    output.WriteByte((byte)'\\').WriteByte(b);
                    break;
                case (byte)'\r':
                    output.Write("\\r");
                    break;
                case (byte)'\n':
                    output.Write("\\n");
                    break;
                default:
                    output.WriteByte(b);
                    break;
            }
        }
        output.WriteByte((byte)')');
    }

    private static bool IsMostlyPrintable(byte[] bytes)
    {
        foreach (byte b in bytes)
            if (b < 0x20 && b != '\t' && b != '\n' && b != '\r') return false;
        return true;
    }
}
