using System.Text;

namespace CydeVan.IO;

/// <summary>
/// PDF tokenizer over a byte buffer with an explicit position.
///
/// The lexer tokenizes; it does not interpret. Numbers and keywords stay as text/value
/// tokens until the object parser decides what they mean; in particular this is what
/// makes the "reference number, generation, R" three-token lookahead work cleanly at the
/// object layer rather than in here.
/// </summary>
internal sealed class PdfLexer
{
    private readonly byte[] _data;
    private readonly int _end;

    /// <summary>Token text for names (without the leading '/') and keywords.</summary>
    public string Text { get; private set; } = "";

    /// <summary>
    /// Token bytes for literal strings (escape sequences decoded, PDF 7.3.4.2) and hex strings
    /// (digits decoded, an odd count padded with 0).
    /// </summary>
    public byte[] Bytes { get; private set; } = Array.Empty<byte>();

    public PdfLexer(byte[] data, int start = 0, int length = -1)
    {
        _data = data;
        Position = start;
        // A negative length means "to the end of the buffer"; otherwise the range is clipped so
        // the lexer never reads past the array.
        _end = length < 0 ? data.Length : Math.Min(data.Length, start + length);
    }

    public byte[] Data => _data;
    public int Position { get; set; }
    public int End => _end;
    public TokenKind Kind { get; private set; }

    /// <summary>Position where the current token started (diagnostics).</summary>
    public int TokenStart { get; private set; }

    public long IntValue { get; private set; }
    public double RealValue { get; private set; }

    /// <summary>Set by <see cref="Next"/> once the lexer has reached the end of the data.</summary>
    public bool HitEnd { get; private set; }

    // PDF whitespace (PDF 7.2.2 table 1).
    public static bool IsWhitespace(int c) => c switch
    {
        0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20 => true,
        _ => false,
    };

    public static bool IsDelimiter(int c) => c switch
    {
        (int)'(' or (int)')' or (int)'<' or (int)'>' or (int)'[' or (int)']'
        or (int)'{' or (int)'}' or (int)'/' or (int)'%' => true,
        _ => false,
    };

    // Anything else is a regular character.
    public static bool IsRegular(int c) => !IsWhitespace(c) && !IsDelimiter(c);

    public bool IsKeyword(string keyword) => Kind == TokenKind.Keyword && Text == keyword;

    // The raw byte at the current position, or -1 at the end.
    public int PeekByte() => Position < _end ? _data[Position] : -1;

    public void SkipWhitespaceAndComments()
    {
        while (Position < _end)
        {
            byte b = _data[Position];
            if (IsWhitespace(b)) { Position++; continue; }
            if (b != '%') break;
            while (Position < _end && _data[Position] != '\n' && _data[Position] != '\r') Position++;
        }
    }

    /// <summary>
    /// Read the next token; returns false at the end of the data. A number token is reported
    /// as Integer, or as Real when it has a decimal point or is too big for a long.
    /// </summary>
    public bool Next()
    {
        bool token = ReadToken();
        // HitEnd is set even when a token was returned, so callers can tell that the last token
        // ran up to the end of the data.
        if (Position >= _end) HitEnd = true;
        return token;
    }

    private bool ReadToken()
    {
        SkipWhitespaceAndComments();
        TokenStart = Position;
        if (Position >= _end)
        {
            Kind = TokenKind.Eof;
            return false;
        }

        byte c = _data[Position];
        switch (c)
        {
            case (byte)'[': Position++; Kind = TokenKind.ArrayStart; return true;
            case (byte)']': Position++; Kind = TokenKind.ArrayEnd; return true;
            case (byte)'{': Position++; Kind = TokenKind.BraceOpen; return true;
            case (byte)'}': Position++; Kind = TokenKind.BraceClose; return true;
            case (byte)'(':
                Position++;
                ReadLiteralString();
                return true;
            case (byte)'/':
                Position++;
                ReadName();
                return true;
            case (byte)'<':
                // "<<" opens a dictionary, while a single "<" always starts a hex string, so the
                // two-byte check has to come first.
                if (Position + 1 < _end && _data[Position + 1] == '<')
                {
                    Position += 2;
                    Kind = TokenKind.DictStart;
                    return true;
                }
                Position++;
                ReadHexString();
                return true;
            case (byte)'>':
                Position++;
                // A lone ">" is also reported as DictEnd; PdfObjectParser.ParseArray stops on it
                // rather than looping.
                if (Position < _end && _data[Position] == '>') Position++;
                Kind = TokenKind.DictEnd;
                return true;
            // A stray ')' outside a string becomes a one-character keyword so it is consumed and
            // the lexer keeps moving.
            case (byte)')':
                Position++;
                Kind = TokenKind.Keyword;
                Text = ")";
                return true;
            case (byte)'+' or (byte)'-' or (byte)'.' or >= (byte)'0' and <= (byte)'9':
                // Numbers glued to other regular characters fall back to a keyword, e.g. "1abc" is
                // read as one keyword.
                if (ReadNumber()) return true;
                ReadKeyword();
                return true;
            default:
                ReadKeyword();
                return true;
        }
    }

    /// <summary>
    /// Reads a number token. Returns false and leaves the position untouched if the run of
    /// number characters is followed by another regular character (e.g. a "--text--" keyword);
    /// the caller then reads it as a keyword instead.
    /// </summary>
    private bool ReadNumber()
    {
        int start = Position;
        int p = start;
        // The run accepts signs and points anywhere, so "1-2" or "1.2.3" is still one number
        // token; the parse below stops at the first oddity.
        while (p < _end && (_data[p] is (>= (byte)'0' and <= (byte)'9') or ((byte)'+' or (byte)'-' or (byte)'.')))
        {
            p++;
        }

        // The position is not moved before this check, which is what lets ReadKeyword start again
        // from the same byte.
        if (p < _end && IsRegular(_data[p]))
        {
            // Part of a larger keyword, not a number.
            return false;
        }

        // Leading signs, then digits with at most one decimal point; anything after is ignored.
        int q = start;
        bool negative = false;
        // Any number of leading signs is accepted; a single '-' among them makes the value
        // negative, so "+-5" gives -5.
        while (q < p && _data[q] is (byte)'+' or (byte)'-')
        {
            if (_data[q] == '-') negative = true;
            q++;
        }
        long intPart = 0;
        double frac = 0, scale = 1;
        bool sawPoint = false, overflow = false;
        for (; q < p; q++)
        {
            byte b = _data[q];
            if (b == '.')
            {
                // A second decimal point ends the value, so "1.2.3" reads as 1.2.
                if (sawPoint) break;
                sawPoint = true;
            }
            else if (b is >= (byte)'0' and <= (byte)'9')
            {
                if (sawPoint) { scale /= 10; frac += (b - '0') * scale; }
                else if (intPart > 922337203685477579L) { overflow = true; }
                else intPart = intPart * 10 + (b - '0');
            }
            else break;
        }

        Position = p;
        if (sawPoint || overflow)
        {
            double r = intPart + frac;
            // On overflow only the part before the point is reparsed, so any fraction is dropped;
            // a value double cannot hold becomes double.MaxValue.
            if (overflow && !double.TryParse(Encoding.ASCII.GetString(_data, start, p - start).TrimStart('+', '-').Split('.')[0],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r))
                r = double.MaxValue;
            if (negative) r = -r;
            Kind = TokenKind.Real;
            RealValue = r;
            // IntValue stays usable for a real token by truncation toward zero, e.g. 3.7 gives 3
            // and -3.7 gives -3.
            IntValue = (long)r;
        }
        else
        {
            Kind = TokenKind.Integer;
            IntValue = negative ? -intPart : intPart;
            RealValue = IntValue;
        }
        return true;
    }

    private void ReadKeyword()
    {
        int start = Position;
        while (Position < _end && IsRegular(_data[Position])) Position++;
        // Always consume at least one byte so the lexer makes progress.
        if (Position == start) Position++;
        Kind = TokenKind.Keyword;
        Text = Encoding.Latin1.GetString(_data, start, Position - start);
    }

    private void ReadName()
    {
        var chars = new List<byte>(16);
        while (Position < _end)
        {
            byte b = _data[Position];
            if (!IsRegular(b)) break;
            // A '#' needs two hex digits after it to be an escape; "#4" at the end or "#zz" keeps
            // the '#' as a literal byte.
            if (b == '#' && Position + 2 < _end && AsciiHex(_data[Position + 1]) >= 0 && AsciiHex(_data[Position + 2]) >= 0)
            {
                chars.Add((byte)((AsciiHex(_data[Position + 1]) << 4) | AsciiHex(_data[Position + 2])));
                Position += 3;
                continue;
            }
            // Other bytes, including ones >= 0x80, are kept as-is; DecodeName maps them to characters.
            chars.Add(b);
            Position++;
        }
        Kind = TokenKind.Name;
        Text = DecodeName(chars.ToArray());
    }

    internal static string DecodeName(byte[] bytes)
    {
        // Pure ASCII decodes as ASCII; otherwise valid UTF-8 is preferred, falling back to Latin-1.
        foreach (byte b in bytes)
        {
            if (b < 0x80) continue;
            // Any byte of 0x80 or more decides the whole name: strict UTF-8 first, and on invalid
            // bytes the whole name is read as Latin-1.
            try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
            catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
        }
        return Encoding.ASCII.GetString(bytes);
    }

    private static int AsciiHex(int c) => Filters.AsciiHexFilter.HexValue(c);

    private void ReadHexString()
    {
        // Odd digit counts are padded with a trailing 0 (PDF 7.3.4.3); non-hex characters are skipped.
        var bytes = new List<byte>(32);
        int hi = -1;
        while (Position < _end)
        {
            byte c = _data[Position++];
            if (c == '>') break;
            int v = AsciiHex(c);
            if (v < 0) continue;
            if (hi < 0) hi = v;
            else { bytes.Add((byte)((hi << 4) | v)); hi = -1; }
        }
        // An odd digit count pads the last nibble, e.g. "<ABC>" yields bytes AB C0.
        if (hi >= 0) bytes.Add((byte)(hi << 4));
        Kind = TokenKind.HexString;
        Bytes = bytes.ToArray();
    }

    private void ReadLiteralString()
    {
        // Escape decoding per PDF 7.3.4.2. "(", ")" and "\" themselves may appear escaped
        // (\( \) \\) or bare; make sure we don't miscount paren nesting either way.
        var bytes = new List<byte>(32);
        int depth = 1;
        while (Position < _end)
        {
            byte c = _data[Position++];
            switch (c)
            {
                case (byte)'(':
                    depth++;
                    bytes.Add(c);
                    break;
                case (byte)')':
                    // Only the ')' that brings depth back to zero ends the string; inner balanced
                    // parens are kept as data.
                    if (--depth == 0)
                    {
                        Kind = TokenKind.String;
                        Bytes = bytes.ToArray();
                        return;
                    }
                    bytes.Add(c);
                    break;
                case (byte)'\r':
                    // Bare CR must become LF; CRLF becomes LF.
                    bytes.Add((byte)'\n');
                    if (Position < _end && _data[Position] == '\n') Position++;
                    break;
                case (byte)'\\':
                    // A backslash as the last byte of the data is dropped and the loop ends.
                    if (Position >= _end) break;
                    byte e = _data[Position++];
                    switch (e)
                    {
                        case (byte)'\n': break;                       // \ + LF: continuation, dropped entirely
                        case (byte)'n': bytes.Add((byte)'\n'); break;
                        case (byte)'r': bytes.Add((byte)'\r'); break;
                        case (byte)'t': bytes.Add((byte)'\t'); break;
                        case (byte)'b': bytes.Add((byte)8); break;
                        case (byte)'f': bytes.Add((byte)12); break;
                        case (byte)'\r':                              // \ + CRLF or bare CR: continuation too
                            if (Position < _end && _data[Position] == '\n') Position++;
                            break;
                        case >= (byte)'0' and <= (byte)'7':            // \ddd octal, up to three digits
                            int v = e - '0';
                            // At most three octal digits are read; the result is truncated to a
                            // byte, so \777 becomes 0xFF.
                            for (int i = 0; i < 2 && Position < _end && _data[Position] is >= (byte)'0' and <= (byte)'7'; i++)
                                v = (v << 3) + (_data[Position++] - '0');
                            bytes.Add((byte)v);
                            break;
                        default:
                            bytes.Add(e);          // unknown escape: the backslash is dropped, char kept (PDF 7.3.4.2)
                            break;
                    }
                    break;
                default:
                    bytes.Add(c);
                    break;
            }
        }
        // An unterminated string: treat as string with whatever was read instead of throw; file ends
        // may have been cut off before the writer could emit the closing ')'.
        Kind = TokenKind.String;
        Bytes = bytes.ToArray();
    }

    /// <summary>
    /// Position of the first occurrence of <paramref name="pattern"/> at or after
    /// <paramref name="from"/> within the lexer's range, or -1.
    /// </summary>
    public int IndexOf(ReadOnlySpan<byte> pattern, int from)
    {
        if (from >= _end) return -1;
        int index = _data.AsSpan(from, _end - from).IndexOf(pattern);
        return index < 0 ? -1 : from + index;
    }
}
