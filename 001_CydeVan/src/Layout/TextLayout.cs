using System.Text;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>
/// Greedy line breaking and painting.
///
/// Runs are tokenised into words and spaces; each token is measured with its own font,
/// size and kerning setting.
/// </summary>
public static class TextLayout
{
    /// <summary>Soft hyphen: an invisible break opportunity that shows a hyphen only when a line breaks there.</summary>
    private const char SoftHyphen = '\u00AD';

    /// <summary>
    /// Hyphenator consulted when a paragraph doesn't supply its own.  Unset by default.
    /// </summary>
    public static IHyphenator DefaultHyphenator { get; set; }

    /// <summary>
    /// Line-breaks <paramref name="text"/> to <paramref name="width"/> and returns the
    /// resulting lines in order.  Hard newlines always start a new line.  Each line is the
    /// text of its pieces with trailing whitespace trimmed, so callers can
    /// paint with the <i>same</i> greedy fill the document uses internally rather than
    /// approximating it with a different algorithm.
    /// </summary>
    public static IReadOnlyList<string> BreakLines(string text, PdfFont font, double fontSize, double width)
        => [.. BreakLines(new Paragraph(text, font, fontSize), width).Select(l => string.Concat(l.Pieces.Select(x => x.Text)).TrimEnd())];

    /// <summary>
    /// Height a paragraph occupies at <paramref name="width"/>, without painting anything.
    /// Callers with their own paint pipeline (signature appearances, stamps) need this to
    /// vertically centre multi-line text against a box.
    /// </summary>
    public static double MeasureHeight(string text, PdfFont font, double fontSize, double width, double lineSpacing = 1.15)
    {
        var lines = BreakLines(new Paragraph(text, font, fontSize) { LineSpacing = lineSpacing }, width);
        return lines.Sum(l => l.Height);
    }

    internal static List<TextLine> BreakLines(Paragraph p, double totalWidth)
    {
        var lines = new List<TextLine>();
        // Clamping to at least one point keeps every line able to hold at least one character even
        // when the indents consume the whole width, so the character-splitting loop below always
        // makes progress.
        var measureWidth = Math.Max(1, totalWidth - p.LeftIndent - p.RightIndent);

        // Only the first line takes the first-line indent; Finish starts every later line at zero.
        var current = NewLine(p, p.FirstLineIndent);

        void Finish(bool endsParagraph)
        {
            // Justified alignment leaves paragraph-ending lines unstretched, so this flag decides
            // whether RenderLine widens the word gaps.
            current.EndsParagraph = endsParagraph;
            Measure(p, current);
            lines.Add(current);
            // The fresh line gets a zero indent, so every line after the first uses the full
            // measure width.
            current = NewLine(p, 0);
        }

        foreach (TextRun run in p.Runs)
        {
            PdfFont font = run.Font ?? p.Font;
            double size = run.FontSize ?? p.FontSize;
            PdfColor color = run.Color ?? p.Color;

            foreach (string token in Tokenize(run.Text))
            {
                if (token == "\n")
                {
                    Finish(endsParagraph: true);
                    continue;
                }

                var piece = new TextPiece { Text = token, Font = font, FontSize = size, Color = color, Run = run, IsSpace = token == " " };
                if (token.Contains(SoftHyphen))
                {
                    piece.SoftHyphens = [];
                    var clean = new StringBuilder();
                    foreach (char c in token)
                    {
                        if (c == SoftHyphen) piece.SoftHyphens.Add(clean.Length);
                        else clean.Append(c);
                    }
                    piece.Text = clean.ToString();
                }
                piece.Width = font.GetTextWidth(piece.Text, size, p.Kerning);
                // The available space excludes the current line's own indent. This is recomputed
                // after each Finish because only the first line has an indent.
                double space = measureWidth - current.Indent;

                if (piece.IsSpace)
                {
                    // A space at the start of a line is dropped; elsewhere it is kept even
                    // when it overflows, since trailing spaces don't count against the width.
                    if (current.Pieces.Count > 0) current.Pieces.Add(piece);
                    continue;
                }

                double present = TotalWidth(current);

                // The 0.001 tolerance keeps floating-point rounding from pushing a word that
                // exactly fills the line onto the next one.
                if (present + piece.Width <= space + 0.001)
                {
                    current.Pieces.Add(piece);
                    continue;
                }

                // Only a line that already holds visible content is closed here; a word that
                // doesn't fit on an empty line is split by characters below instead.
                bool hasContent = current.Pieces.Count > 0 && ContentWidth(current) > 0;
                // When this is false, the line is empty or holds only spaces, so no break is made
                // before the word and the word goes straight to character splitting.
                if (hasContent)
                {
                    if (TryHyphenate(p, piece, space - present, out TextPiece head))
                    {
                        // The tail moves to the next line, where it is split further if it
                        // is still too wide.
                        current.Pieces.Add(head);
                        // The piece now holds only the tail, so its width must be measured again
                        // before the overflow loop tests it.
                        piece.Width = font.GetTextWidth(piece.Text, size, p.Kerning);
                    }
                    Finish(false);
                    space = measureWidth - current.Indent;
                }

                // Oversized token: break it character by character,
                // fitting as many characters per line as the space allows.  `space` is
                // recomputed because Finish() applies the new line's indent.
                while (piece.Width > space && piece.Text.Length > 1)
                {
                    // FitCharacters returns at least one unit, so each pass shortens the text and
                    // the loop ends. The Length > 1 guard leaves a single too-wide character on
                    // its own line.
                    int fit = FitCharacters(piece.Text, font, size, space);
                    string part = piece.Text[..fit];
                    current.Pieces.Add(new TextPiece { Text = part, Font = font, FontSize = size, Color = color, Run = run, Width = font.GetTextWidth(part, size) });
                    Finish(false);
                    space = measureWidth - current.Indent;

                    piece.Text = piece.Text[fit..];
                    piece.Width = font.GetTextWidth(piece.Text, size);
                }
                current.Pieces.Add(piece);
            }
        }

        // An empty paragraph still yields one line, so it takes vertical space. If the text ended
        // with a newline, that line is already finished and only needs its paragraph-end flag.
        if (current.Pieces.Count > 0 || lines.Count == 0)
            Finish(endsParagraph: true);
        else if (lines.Count > 0)
            lines[^1].EndsParagraph = true;

        return lines;
    }

    private static TextLine NewLine(Paragraph p, double indent) => new() { Indent = indent };

    private static double TotalWidth(TextLine line) => line.Pieces.Sum(p => p.Width);

    /// <summary>
    /// Splits a word at its soft hyphens / hyphenation points.  True when a head that fits
    /// in <paramref name="space"/> was found; the piece keeps the tail.  Offsets are UTF-16
    /// indices into the word.
    /// </summary>
    private static bool TryHyphenate(Paragraph p, TextPiece piece, double space, out TextPiece head)
    {
        head = null;
        string word = piece.Text;

        // offset -> is a new hyphen needed when splitting there
        var breaks = new SortedDictionary<int, bool>();

        // 1. Soft hyphens in the text: a split there shows a hyphen.
        foreach (int o in piece.SoftHyphens ?? [])
            breaks[o] = true;

        // 2. An explicit hyphen after a letter: split right after it, adding no hyphen.
        for (int j = 1; j < word.Length - 1; j++)
            if (word[j] == '-' && char.IsLetter(word[j - 1]))
                breaks[j + 1] = false;

        // 3. Hyphenation-dictionary points, when a hyphenator is in play.  Leading and
        // trailing non-letters are cut off, and the dictionary is only consulted when what
        // remains is at least four characters of letters only.  Points already found win.
        IHyphenator hyphenator = p.Hyphenator ?? DefaultHyphenator;
        if (hyphenator is not null)
        {
            int first = 0, last = word.Length;
            while (first < word.Length && !char.IsLetter(word[first])) first++;
            while (last > first && !char.IsLetter(word[last - 1])) last--;
            // Surrounding punctuation is stripped before the dictionary is asked. For example,
            // "(word)," is looked up as "word", and each returned point is shifted by the leading
            // offset of 1.
            if (last - first >= 4 && word.Substring(first, last - first).All(char.IsLetter))
                foreach (int q in hyphenator.GetBreakPoints(word.Substring(first, last - first)))
                    breaks.TryAdd(first + q, true);
        }

        // Longest head that fits, furthest along the word.
        foreach ((int pos, bool insert) in breaks.Reverse())
        {
            // Neither head nor tail shorter than two characters.
            if (pos < 2 || pos > word.Length - 2) continue;

            string text = word[..pos] + (insert ? "-" : "");
            double width = piece.Font.GetTextWidth(text, piece.FontSize, (p.Kerning));
            // The head's width includes any added hyphen, so a break that fits only without the
            // hyphen is rejected.
            if (width > space + 0.001) continue;

            head = new TextPiece { Text = text, Font = piece.Font, FontSize = piece.FontSize, Color = piece.Color, Run = piece.Run, Width = width };
            piece.Text = word[pos..];
            // The remaining soft hyphens are rebased onto the tail. For example, offsets [2, 5]
            // split at 2 become [3], and the offset equal to pos is dropped.
            piece.SoftHyphens = piece.SoftHyphens?.Where(x => x > pos).Select(x => x - pos).ToList();
            return true;
        }
        return false;
    }

    /// <summary>Width of a line's content with its trailing spaces excluded — a line may end with one, and it must not count against the available width.</summary>
    private static double ContentWidth(TextLine line)
    {
        double w = 0;
        int end = line.Pieces.Count - 1;
        while (end >= 0 && line.Pieces[end].IsSpace) end--;
        for (int i = 0; i <= end; i++) w += line.Pieces[i].Width;
        return w;
    }

    private static void Measure(Paragraph p, TextLine line)
    {
        line.Width = ContentWidth(line);

        double ascent = 0, descent = 0, height = 0;
        // An empty line, such as a blank line between newlines, takes its metrics from the
        // paragraph font so it keeps a normal height.
        if (line.Pieces.Count == 0)
        {
            ascent = p.Font.GetAscent(p.FontSize);
            descent = p.Font.GetDescent(p.FontSize);
            height = p.Font.GetLineHeight(p.FontSize);
        }
        foreach (TextPiece piece in line.Pieces)
        {
            ascent = Math.Max(ascent, piece.Font.GetAscent(piece.FontSize));
            // Descent is negative or zero, so Min selects the deepest one.
            descent = Math.Min(descent, piece.Font.GetDescent(piece.FontSize));
            height = Math.Max(height, piece.Font.GetLineHeight(piece.FontSize));
        }
        line.Ascent = ascent;
        line.Descent = descent;
        // The taller of the font's line height and its glyph extent is scaled by the spacing. For
        // example, with a line height of 12, ascent 9, descent -3 and spacing 1.15, the line is
        // 13.8 tall.
        line.Height = Math.Max(height, ascent - descent) * p.LineSpacing;
    }

    /// <summary>
    /// How many UTF-16 units of <paramref name="text"/> fit in <paramref name="width"/>, never fewer than one.
    /// Counts whole characters including surrogate pairs, so astral-plane text and emoji are
    /// not severed mid-pair.
    /// </summary>
    private static int FitCharacters(string text, PdfFont font, double size, double width)
    {
        int units = 0;
        double used = 0;
        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            // Glyph widths are in thousandths of an em. A width of 500 at 12 pt gives 6 pt.
            double cw = font.GetCharWidth(rune.Value) * size / 1000.0;
            // The units > 0 check always admits the first character, even one wider than the
            // available width.
            if (used + cw > width && units > 0) break;
            used += cw;
            // Counting UTF-16 units lets the caller slice the string directly at the returned
            // index.
            units += rune.Utf16SequenceLength;
        }
        return Math.Max(1, units);
    }

    private static IEnumerable<string> Tokenize(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A tab is treated as an ordinary single space, and a lone CR counts as a newline.
            if (c is '\n' or '\r' or '\t' or ' ')
            {
                if (i > start) yield return text[start..i];
                // CRLF is one break, not two.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                yield return c == '\n' || c == '\r' ? "\n" : " ";
                start = i + 1;
            }
        }
        if (start < text.Length) yield return text[start..];
    }

    internal static void RenderLine(PdfCanvas canvas, Paragraph p, TextLine line, double x, double top, double totalWidth,
        LinkWriter links = null)
    {
        double lineWidth = totalWidth - p.LeftIndent - p.RightIndent - line.Indent;

        // Baseline: the line is `height` tall, the glyphs `ascent - descent` of that.  The
        // leading is split evenly above and below.
        double leading = (line.Height - (line.Ascent - line.Descent)) / 2;
        double baseline = top - leading - line.Ascent;

        // Trailing spaces are invisible but count for fill and, in justified text, for
        // stretching — so find the last visible piece rather than trimming the string.
        int last = line.Pieces.Count - 1;
        while (last >= 0 && line.Pieces[last].IsSpace) last--;
        // A line made only of spaces paints nothing and adds no link area.
        if (last < 0) return;

        double indent = x + p.LeftIndent + line.Indent;
        double spaceAdjust = 0;
        switch (p.Alignment)
        {
            case TextAlignment.Center:
                indent += (lineWidth - line.Width) / 2;
                break;
            case TextAlignment.Right:
                indent += lineWidth - line.Width;
                break;
            // Stretching spreads the leftover width over the spaces before the last visible piece.
            // For example, 20 pt spare across 4 spaces widens each by 5. Paragraph-ending lines
            // keep natural spacing.
            case TextAlignment.Justify when !line.EndsParagraph:
                int spaces = line.Pieces.Take(last + 1).Count(pc => pc.IsSpace);
                if (spaces > 0) spaceAdjust = (lineWidth - line.Width) / spaces;
                break;
        }

        // Reordering only matters when the line contains right-to-left text; the common
        // Latin case paints pieces in document order.
        byte[] levels = null;
        string content = string.Concat(line.Pieces.Take(last + 1).Select(pc => pc.Text));
        if (Text.Shaping.Shaper.NeedsShaping(content)
            && content.EnumerateRunes().Any(r => { var c = Text.Shaping.UnicodeTables.BidiClassOf(r.Value); return c == Text.Shaping.BidiClass.R || c == Text.Shaping.BidiClass.AL; }))
        {
            // The base level comes from the whole paragraph's text, so every line of a paragraph
            // resolves direction the same way.
            var all = Text.Shaping.Bidi.ParagraphLevel([.. string.Concat(p.Runs.Select(r => r.Text)).EnumerateRunes().Select(r => r.Value)]);
            var codePoints = new List<int>();
            var origin = new List<int>();
            for (int i = 0; i <= last; i++)
                foreach (System.Text.Rune r in line.Pieces[i].Text.EnumerateRunes())
                { codePoints.Add(r.Value); origin.Add(i); }
            byte[] runeLevels = Text.Shaping.Bidi.Levels([.. codePoints], all);

            levels = new byte[last + 1];
            var set = new bool[last + 1];
            // Each piece takes the level of its first character. Later characters in the same
            // piece do not override it.
            for (int i = 0; i < runeLevels.Length; i++) if (!set[origin[i]]) { levels[origin[i]] = runeLevels[i]; set[origin[i]] = true; }
        }

        // Group consecutive, same-format pieces so adjacent runs aren't broken into separate
        // Td-positioned fragments. Pieces with identical font, size and styling paint in one
        // BT..ET; only a change of format or link target (or a direction change) breaks the group.
        var groups = new List<(int start, int end, byte level)>();
        for (int i = 0; i <= last;)
        {
            int j = i;
            // Groups never span a change of level, so each group can be reordered as one unit.
            while (j + 1 <= last && SameFormat(line.Pieces[j + 1], line.Pieces[i])
                   && (levels is null || levels[j + 1] == levels[i]))
                j++;
            groups.Add((i, j, levels is not null ? levels[i] : (byte)0));
            i = j + 1;
        }

        // Groups are painted in visual order, but penX still moves left to right, which places the
        // reordered groups side by side.
        int[] order = levels is not null
            ? Text.Shaping.Bidi.VisualOrder([.. groups.Select(sg => sg.level)])
            : [.. Enumerable.Range(0, groups.Count)];

        var prevLevel = canvas.ParagraphLevel;
        if (levels is not null)
        {
            // The actual-text span keeps the logical character order for extraction and copying,
            // while the glyphs appear in visual order.
            canvas.BeginActualText(content);
            // The previous canvas level is restored after painting, so this setting affects only
            // this line.
            canvas.ParagraphLevel = Text.Shaping.Bidi.ParagraphLevel([.. string.Concat(p.Runs.Select(r => r.Text)).EnumerateRunes().Select(r => r.Value)]);
        }

        double penX = indent;

        foreach (int gi in order)
        {
            (int start, int end, byte _) = groups[gi];
            TextPiece first = line.Pieces[start];

            // Paint the whole group as a single text-showing operation: the font, size,
            // color, underline and strikethrough are identical across the group, and the
            // gaps between words are widened through word spacing when justifying.
            var sb = new StringBuilder();
            double groupWidth = 0;
            int spaceCount = 0;
            for (int i = start; i <= end; i++)
            {
                sb.Append(line.Pieces[i].Text);
                groupWidth += line.Pieces[i].Width;
                if (line.Pieces[i].IsSpace) spaceCount++;
            }
            bool linkGroup = links is not null && first.Run.Uri is not null;
            if (linkGroup) links.Begin(first.Run);
            canvas
                .SaveState()
                .SetFillColor(first.Color)
                .BeginText()
                .SetFont(first.Font, first.FontSize)
                .SetTextPosition(penX, baseline)
                .ShowTextWithWordSpacing(sb.ToString(), spaceAdjust, p.Kerning)
                .EndText();

            // The drawn width includes the justification added to each space in the group, so the
            // underline, the strikethrough and the link area cover the stretched text.
            double drawnWidth = groupWidth + spaceCount * spaceAdjust;

            if (first.Run.Underline || first.Run.Strikethrough)
            {
                canvas.SetStrokeColor(first.Color)
                      .SetLineWidth(Math.Max(0.5, first.Font.UnderlineThickness * first.FontSize / 1000));
                if (first.Run.Underline)
                {
                    // The underline position is in thousandths of an em. It is usually negative,
                    // which puts the line below the baseline.
                    double ulY = baseline + first.Font.UnderlinePosition * first.FontSize / 1000;
                    canvas.MoveTo(penX, ulY).LineTo(penX + drawnWidth, ulY).Stroke();
                }
                if (first.Run.Strikethrough)
                {
                    // Placed at 40% of the cap height above the baseline.
                    double stY = baseline + first.Font.CapHeight * first.FontSize / 1000 * 0.4;
                    canvas.MoveTo(penX, stY).LineTo(penX + drawnWidth, stY).Stroke();
                }
            }
            canvas.RestoreState();

            if (linkGroup)
                links.End(first.Run, new PdfRectangle(
                    penX, baseline + line.Descent, penX + drawnWidth, baseline + line.Ascent));

            // Groups advance by their painted width, so the next group starts exactly where this
            // one ended.
            penX += drawnWidth;
        }
        if (levels is not null)
        {
            canvas.EndActualText();
            canvas.ParagraphLevel = prevLevel;
        }
    }

    /// <summary>True when two pieces belong to the same run or share font, size, color, styling and link target — so they can be painted in one BT..ET.</summary>
    private static bool SameFormat(TextPiece a, TextPiece b)
        => ReferenceEquals(a.Run, b.Run)
            || a.Font == b.Font && a.FontSize == b.FontSize && a.Color == b.Color
               && a.Run.Underline == b.Run.Underline && a.Run.Strikethrough == b.Run.Strikethrough
               && a.Run.Uri == b.Run.Uri;
}

/// <summary>Emits one <c>/Link</c> element per run carrying a target, and the matching link annotation on the page.</summary>
internal sealed class LinkWriter(PdfCanvas canvas, PdfStructureElement tag)
{
    PdfCanvas _canvas = canvas;

    PdfStructureElement _tag = tag;

    /// <summary>
    /// Elements are keyed by run identity, so a link that wraps across lines or groups stays one
    /// structure element with several areas.
    /// </summary>
    private readonly Dictionary<TextRun, PdfStructureElement> _elements = new(ReferenceEqualityComparer.Instance);
    private readonly List<(PdfRectangle Area, TextRun Run)> _areas = [];

    public void Begin(TextRun run)
    {
        // Without a structure tag no tagging is done, but the areas are still recorded in End, so
        // annotations are still produced.
        if (_tag == null) return;
        if (!_elements.TryGetValue(run, out var element))
            _elements[run] = element = _tag.AddChild("Link");
        // The open tag is closed before the link element is opened, so link content is never
        // nested inside the paragraph's marked content.
        _canvas.EndTag().BeginTag(element);
    }

    public void End(TextRun run, PdfRectangle area)
    {
        _areas.Add((area, run));
        // Tagging returns to the parent element, so text after the link is tagged as the paragraph
        // again.
        if (_tag != null) _canvas.EndTag().BeginTag(_tag);
    }

    public void AddAnnotations()
    {
        // Annotations can only be placed on a page. On any other canvas target the recorded areas
        // are discarded.
        if (_canvas.Target is not PdfPage page) return;
        foreach ((PdfRectangle area, TextRun run) in _areas)
        {
            var link = page.AddLink(area, run.Uri);
            // Each annotation's contents is the run's trimmed text, or the target when the text is
            // blank.
            link.Contents = string.IsNullOrWhiteSpace(run.Text) ? run.Uri : run.Text.Trim();
            if (_elements.TryGetValue(run, out var element)) element.AddAnnotation(link, page);
        }
    }
}
