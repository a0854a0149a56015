using CydeVan.IO;
using CydeVan.Objects;

namespace CydeVan.Content;

/// <summary>A content-stream operation: an operator and its operands.</summary>
public sealed class ContentOperation
{
    internal ContentOperation(string op, List<PdfObject> operands)
    {
        Operator = op;
        Operands = operands;
    }

    /// <summary>The operator.</summary>
    public string Operator { get; }

    /// <summary>The operands in the order they appear in the content stream.</summary>
    public IReadOnlyList<PdfObject> Operands { get; }

    /// <summary>For inline images (<c>BI</c> operator): the image dictionary and pixels.</summary>
    public PdfStream? InlineImage { get; internal set; }

    /// <inheritdoc />
    public override string ToString() => string.Join(' ', Operands.Select(o => o.ToString())) + ' ' + Operator;
}

/// <summary>Parses page and appearance content streams into a list of operations.</summary>
public static class ContentParser
{
    /// <summary>Parses content-stream bytes into a list of operations.</summary>
    public static IEnumerable<ContentOperation> Parse(byte[] content, bool strict = false)
    {
        var lexer = new PdfLexer(content);
        var parser = new PdfObjectParser(lexer);
        var operands = new List<PdfObject>();

        while (lexer.Next())
        {
            if (lexer.Kind == TokenKind.Keyword)
            {
                string op = lexer.Text;
                // These are lexed as keywords but are operands, not operators.
                if (op is "true" or "false" or "null")
                {
                    operands.Add(parser.ParseCurrent());
                    continue;
                }
                var result = new ContentOperation(op, operands);
                // The image must be read before yielding, so the lexer is past the image data and
                // EI when enumeration resumes.
                if (op == "BI")
                    result.InlineImage = ReadInlineImage(lexer, parser);
                yield return result;
                // Each operation keeps its own operand list, so a fresh one is started after
                // yielding.
                operands = new List<PdfObject>();
                continue;
            }

            switch (lexer.Kind)
            {
                case TokenKind.ArrayEnd or TokenKind.DictEnd or TokenKind.Eof:
                    // This break leaves only the switch; the loop carries on with the next token.
                    break; // stray tokens are ignored
                default:
                    PdfObject? o;
                    try
                    {
                        o = parser.ParseCurrent();
                    }
                    catch (PdfParseException ex) when (!strict)
                    {
                        DiagnosticContext.Warning("ContentDamaged",
                            $"A content stream has a syntax error ({ex.Message}); the rest of it is ignored.");
                        yield break;
                    }
                    if (o is not null)
                        operands.Add(o);
                    break;
            }
        }
    }

    private static PdfStream ReadInlineImage(PdfLexer lexer, PdfObjectParser parser)
    {
        // The lexer is positioned right after the BI keyword; the parameters up to ID follow
        var dict = new PdfDictionary();
        while (lexer.Next())
        {
            if (lexer.Kind == TokenKind.Keyword && lexer.Text == "ID")
                break;
            // Tokens other than names between BI and ID are skipped.
            if (lexer.Kind == TokenKind.Name)
            {
                var key = PdfName.Get(lexer.Text);
                var value = parser.ParseObject();
                if (value is not null)
                    dict[key] = value;
            }
        }

        // One whitespace byte separates ID from the image data
        var data = lexer.Data;
        int start = lexer.Position;
        if (start < lexer.End && PdfLexer.IsWhitespace(data[start]))
            start++;

        // Scan for EI preceded by whitespace and followed by whitespace or a delimiter
        int end = start;
        int search = start;
        while (true)
        {
            int ei = lexer.IndexOf("EI"u8, search);
            if (ei < 0)
            {
                // Without a terminator the image runs to the end of the stream, and parsing stops
                // there.
                end = lexer.End;
                lexer.Position = lexer.End;
                break;
            }
            // EI must lie past the data start and follow whitespace, so "EI" bytes inside image
            // data don't end it. For "ID\nabc EI", start is at 'a' and the data is "abc".
            bool precededOk = ei > start && PdfLexer.IsWhitespace(data[ei - 1]);
            // EI as the last two bytes of the stream counts as properly followed.
            bool followedOk = ei + 2 >= lexer.End || PdfLexer.IsWhitespace(data[ei + 2])
                || PdfLexer.IsDelimiter(data[ei + 2]);
            if (precededOk && followedOk)
            {
                // Ends before the whitespace that precedes EI.
                end = ei - 1;
                lexer.Position = ei + 2;
                break;
            }
            search = ei + 2;
        }

        var bytes = data.AsSpan(start, Math.Max(0, end - start)).ToArray();
        return new PdfStream(dict, bytes);
    }
}
