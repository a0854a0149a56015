using CydeVan.Objects;

namespace CydeVan.IO;

/// <summary>
/// Builds tokens from a <see cref="PdfLexer"/> into the <see cref="PdfObject"/> model.
/// Pure value parser: no knowledge of documents, object streams, encryption, or xref. How
/// indirect references are created can be supplied by the caller through a reference factory.
/// </summary>
internal sealed class PdfObjectParser
{
    /// <summary>Pathological nesting protection; 512 is more than any sane file should need.</summary>
    private const int MaxDepth = 512;

    private readonly Func<int, int, PdfReference> _referenceFactory;

    public PdfObjectParser(PdfLexer lexer, Func<int, int, PdfReference>? referenceFactory = null)
    {
        Lexer = lexer;
        _referenceFactory = referenceFactory ?? ((n, g) => new PdfReference(n, g));
    }

    public PdfLexer Lexer { get; }

    /// <summary>
    /// Parse the next object from the current lexer position. Returns null at end of input.
    /// </summary>
    public PdfObject? ParseObject()
    {
        if (!Lexer.Next()) return null;
        return ParseCurrent(0);
    }

    /// <summary>
    /// Parse starting from the already-read token; Next() is not called first, as the parent
    /// (array, dictionary) has already read the token.
    /// </summary>
    public PdfObject? ParseCurrent(int depth = 0)
    {
        // The limit bounds recursion through nested arrays and dictionaries so hostile input
        // throws a parse error instead of overflowing the stack.
        if (depth > MaxDepth) throw new PdfParseException("Objects nested too deeply", Lexer.TokenStart);
        return Lexer.Kind switch
        {
            TokenKind.Integer => ParseIntegerOrReference(),
            TokenKind.Real => new PdfNumber(Lexer.RealValue),
            TokenKind.String => new PdfString(Lexer.Bytes, hex: false),
            TokenKind.HexString => new PdfString(Lexer.Bytes, hex: true),
            TokenKind.Name => PdfName.Get(Lexer.Text),
            TokenKind.ArrayStart => ParseArray(depth),
            TokenKind.DictStart => ParseDictionary(depth),
            // Other keywords (operators, a stray ')') yield null.
            TokenKind.Keyword => Lexer.Text switch
            {
                "true" => PdfBoolean.True,
                "false" => PdfBoolean.False,
                "null" => PdfNull.Instance,
                _ => null,
            },
            _ => null,   // EOF or stray closing tokens
        };
    }

    private PdfObject? ParseIntegerOrReference()
    {
        // An indirect reference is three tokens: number, number, keyword 'R'.
        // Anything else makes it a single plain number, and the position is restored
        // to just after the first number.
        long first = Lexer.IntValue;
        int savePos = Lexer.Position;
        // Object numbers must fit an int and generations a ushort; outside those ranges the tokens
        // stay plain numbers.
        if (first is >= 0 and <= int.MaxValue && Lexer.Next() && Lexer.Kind == TokenKind.Integer)
        {
            long gen = Lexer.IntValue;
            if (gen is >= 0 and <= ushort.MaxValue && Lexer.Next() && Lexer.IsKeyword("R"))
            {
                return _referenceFactory((int)first, (int)gen);
            }
        }
        // The restore undoes both lookahead reads, so "1 2 3" yields three numbers and not a
        // failed reference.
        Lexer.Position = savePos;
        return new PdfNumber(first);
    }

    private PdfArray ParseArray(int depth)
    {
        var array = new PdfArray();
        while (Lexer.Next())
        {
            if (Lexer.Kind == TokenKind.ArrayEnd) break;
            if (Lexer.Kind == TokenKind.DictEnd) break;   // isolated out-of-place '>' token
            if (Lexer.Kind == TokenKind.Keyword && IsStructuralKeyword(Lexer.Text))
            {
                // A missing closing bracket: leave the keyword for the caller.
                Lexer.Position = Lexer.TokenStart;
                break;
            }
            PdfObject? item = ParseCurrent(depth + 1);
            if (item is not null) array.Add(item);
        }
        return array;
    }

    private PdfDictionary ParseDictionary(int depth)
    {
        var dict = new PdfDictionary();
        while (Lexer.Next())
        {
            if (Lexer.Kind == TokenKind.DictEnd) break;
            // A structural keyword means the dictionary was not closed; leave it for the caller.
            if (Lexer.Kind == TokenKind.Keyword && IsStructuralKeyword(Lexer.Text))
            {
                Lexer.Position = Lexer.TokenStart;
                break;
            }
            if (Lexer.Kind != TokenKind.Name)
            {
                // PDF dictionary keys are always names; anything else is skipped up to the next key.
                continue;
            }
            var key = PdfName.Get(Lexer.Text);
            // A key with no value at the end of input is dropped.
            if (!Lexer.Next()) break;
            if (Lexer.Kind == TokenKind.DictEnd) break;
            if (Lexer.Kind == TokenKind.Keyword && IsStructuralKeyword(Lexer.Text))
            {
                Lexer.Position = Lexer.TokenStart;
                break;
            }
            PdfObject? value = ParseCurrent(depth + 1);
            // A null value simply means the key is absent.
            if (value is not null and not PdfNull) dict[key] = value;
        }
        return dict;
    }

    // Keywords that end an object; seeing one inside an array or dictionary means it was not closed.
    private static bool IsStructuralKeyword(string keyword) => keyword switch
    {
        "stream" or "endobj" or "endstream" or "startxref" or "obj" or "xref" or "trailer" => true,
        _ => false,
    };
}
