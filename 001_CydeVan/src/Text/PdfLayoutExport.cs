/*
 * Turns analysed page layouts (pages of typed blocks, their lines and positioned, styled words)
 * into four text formats: Markdown, hOCR XHTML, ALTO XML and one PAGE XML document per page. Each
 * public overload that takes a PdfDocument first runs PdfLayoutAnalyzer.Analyze and passes the
 * resulting pages to the matching layout overload. The Markdown path also builds a vocabulary of
 * every word in the document, used to decide whether a hyphen at a line break is kept or dropped.
 * The XML and hOCR paths carry the PDF's points-based boxes over as they go: hOCR keeps points,
 * ALTO converts to 1/1200 inch and PAGE to pixels at a chosen resolution. All three flip the y
 * axis so that positions are measured from the page top.
 */
using System.Globalization;
using System.Xml;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;

namespace CydeVan.Text;

/// <summary>
/// Converts analysed PDF layout to the interchange formats supported by document-AI and OCR
/// pipelines: Markdown for LLMs and RAG, PAGE XML for HTR/OMR ground truth, hOCR and ALTO XML
/// for OCR tools, with the original word boxes and text styling preserved.
/// </summary>
public static partial class PdfLayoutExport
{
    /// <summary>
    /// Characters stripped from both ends of a word before it becomes a vocabulary key, so "word,"
    /// and "(word" both map to "word".
    /// </summary>
    private static readonly char[] Punctuation = ".,;:!?()[]\"'“”‘’«»".ToCharArray();
    /// <summary>
    /// Matches a leading bullet glyph, dash or asterisk plus any following spaces; ListItem
    /// replaces it with the Markdown "- " marker.
    /// </summary>
    private static readonly Regex Bullet = new(@"^[•·▪◦‣∙●○■□–—\-\*]\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures a leading list number such as "12.", "a)", "(iv)" or "(3." in group 1,
    /// case-insensitively, and also consumes the spaces after it.
    /// </summary>
    private static readonly Regex Number = new(@"^(\(?(?:\d{1,3}|[a-z]|[ivxlc]{1,5})[.)])\s*",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Markdown with headings, lists, paragraphs, basic tables and optional headers.</summary>
    public static string ToMarkdown(PdfDocument document, MarkdownExportOptions? options = null,
        TextExtractionOptions? textOptions = null) =>
        ToMarkdown(PdfLayoutAnalyzer.Analyze(document, textOptions), options);

    /// <summary>
    /// Blocks are first collected as (kind, markdown) pairs rather than appended straight away,
    /// because a later paragraph may be merged into the previous one and because the separator
    /// between two blocks depends on both of their kinds.
    /// </summary>
    public static string ToMarkdown(IEnumerable<PageLayout> pages, MarkdownExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(pages);
        options ??= new();
        // The pages are materialised once because they are walked twice, first for the vocabulary
        // and then for output.
        List<PageLayout> pageList = pages.ToList();
        HashSet<string> vocabulary = Vocabulary(pageList);
        // Local wrapper that passes the document-wide vocabulary to every line join, so
        // dehyphenation can use words found anywhere in the document.
        string Join(IReadOnlyList<TextLineInfo> lines, MarkdownExportOptions options) => JoinLines(lines, options, vocabulary);
        var blocks = new List<(LayoutBlockKind Kind, string Markdown)>();
        bool first = true;
        foreach (PageLayout page in pageList)
        {
            // The separator is stored with the Header kind, so a paragraph that continues on the
            // next page is not merged across it. When PageSeparator is null, nothing lies between
            // the pages and such a merge can happen.
            if (!first && options.PageSeparator is not null)
                blocks.Add((LayoutBlockKind.Header, options.PageSeparator));
            first = false;
            foreach (LayoutBlock block in page.Blocks)
            {
                switch (block.Kind)
                {
                    // When IncludeHeadersAndFooters is off these blocks add nothing, so they do
                    // not stand between two paragraph parts that might be merged.
                    case LayoutBlockKind.Header:
                    case LayoutBlockKind.Footer:
                    case LayoutBlockKind.Other:
                        if (options.IncludeHeadersAndFooters)
                            blocks.Add((block.Kind, Escape(Join(block.Lines, options))));
                        break;
                    // The heading level is clamped to the six levels Markdown supports: level 0
                    // gives "#" and level 9 gives "######".
                    case LayoutBlockKind.Heading:
                        blocks.Add((block.Kind, new string('#', Math.Clamp(block.Level, 1, 6)) + " " + Escape(Join(block.Lines, options), true)));
                        break;
                    case LayoutBlockKind.ListItem:
                        blocks.Add((block.Kind, ListItem(Join(block.Lines, options))));
                        break;
                    case LayoutBlockKind.Table:
                        blocks.Add((block.Kind, Table(block)));
                        break;
                    // Captions are written in italics, with inline escaping so that an asterisk
                    // inside the text cannot close the emphasis early.
                    case LayoutBlockKind.Caption:
                        blocks.Add((block.Kind, "*" + Escape(Join(block.Lines, options), true) + "*"));
                        break;
                    default:
                        // A paragraph is appended to the previous one when merging is enabled, the
                        // previous block is a paragraph, that block's escaped text does not end in
                        // closing punctuation, and this text starts with a lowercase letter. For
                        // example, "The results show" followed by "that the method works" becomes
                        // one paragraph, whereas a previous block ending in "." starts a new one.
                        string text = Join(block.Lines, options);
                        if (options.JoinBrokenParagraphs && blocks.Count > 0 && blocks[^1].Kind == LayoutBlockKind.Paragraph
                            && !Regex.IsMatch(blocks[^1].Markdown, @"[.!?:;)""”»]$") && text.Length > 0 && char.IsLower(text[0]))
                            blocks[^1] = (LayoutBlockKind.Paragraph, JoinLine(blocks[^1].Markdown, Escape(text), options, vocabulary));
                        else
                            blocks.Add((LayoutBlockKind.Paragraph, Escape(text)));
                        break;
                }
            }
        }
        var markdown = new StringBuilder();
        for (int index = 0; index < blocks.Count; index++)
        {
            // Consecutive list items are separated by a single newline so that they form one
            // Markdown list; every other pair of blocks gets a blank line between them.
            if (index > 0)
                markdown.Append(blocks[index].Kind == LayoutBlockKind.ListItem && blocks[index - 1].Kind == LayoutBlockKind.ListItem ? "\n" : "\n\n");
            markdown.Append(blocks[index].Markdown);
        }
        // The output always ends with a newline, even when there are no blocks and the result is
        // just "\n".
        return markdown.Append('\n').ToString();
    }

    /// <summary>
    /// Builds an ordinal set of every word key from every block on every page, headers and footers
    /// included, whatever the export options say.
    /// </summary>
    private static HashSet<string> Vocabulary(IEnumerable<PageLayout> pages)
    {
        var vocabulary = new HashSet<string>(StringComparer.Ordinal);
        foreach (TextWord word in pages.SelectMany(p => p.Blocks).SelectMany(b => b.Lines).SelectMany(l => l.Words))
            vocabulary.Add(WordKey(word.Text));
        return vocabulary;
    }

    /// <summary>
    /// Example: "“Well-known,”" becomes "well-known", because only the ends are trimmed and an
    /// inner hyphen survives.
    /// </summary>
    private static string WordKey(string word) => word.Trim(Punctuation).ToLowerInvariant();

    /// <summary>
    /// Lines are trimmed and joined one by one through JoinLine, so hyphen handling applies at each
    /// line break. Any run of whitespace in the result is then collapsed to a single space.
    /// </summary>
    private static string JoinLines(IReadOnlyList<TextLineInfo> lines, MarkdownExportOptions options, HashSet<string> vocabulary)
    {
        string current = "";
        foreach (TextLineInfo line in lines)
            current = current.Length == 0 ? line.Text.Trim() : JoinLine(current, line.Text.Trim(), options, vocabulary);
        // Collapsing whitespace here also turns tabs and inner line breaks into spaces, so the
        // block becomes a single Markdown line.
        return Regex.Replace(current, @"\s+", " ");
    }

    /// <summary>
    /// Joins two line fragments, and decides at a hyphen or soft hyphen whether the line break
    /// split a word.
    /// </summary>
    private static string JoinLine(string text, string next, MarkdownExportOptions options, HashSet<string> vocabulary)
    {
        // A plain space join is used unless dehyphenation is enabled and the character before the
        // last one is a letter or digit. A lone dash such as "word -" is therefore never treated
        // as a hyphenated word.
        if (!options.JoinHyphenatedWords || text.Length < 2 || next.Length == 0 || !char.IsLetterOrDigit(text[^2]))
            return text + " " + next;
        if (text[^1] == '\u00ad')
            return text[..^1] + next;
        if (text[^1] != '-')
            return text + " " + next;

        // The prefix is the last word of the text without its hyphen, and the suffix is the first
        // word of the next line; LastIndexOf returns -1 when there is no space, which makes start
        // 0.
        int start = text.LastIndexOf(' ') + 1;
        string prefix = text[start..^1];
        string suffix = next.Split(' ', 2)[0];
        // If the hyphenated form appears elsewhere in the document, the hyphen is kept: with
        // "well-known" in the vocabulary, "well-" + "known" gives "well-known".
        if (vocabulary.Contains(WordKey(prefix + "-" + suffix)))
            return text + next;
        // If the closed form appears in the document, the hyphen is dropped: with "information" in
        // the vocabulary, "infor-" + "mation is" gives "information is".
        if (vocabulary.Contains(WordKey(prefix + suffix)))
            return text[..^1] + next;
        // When neither form is known, lowercase on both sides of the break is read as a split
        // word, and any other case keeps the hyphen: "Anglo-" + "Saxon" stays "Anglo-Saxon".
        return char.IsLower(text[^2]) && char.IsLower(next[0]) ? text[..^1] + next : text + next;
    }

    /// <summary>
    /// A bullet glyph is replaced by "- ". Only a plain number followed by a dot, such as "3.", is
    /// kept as an ordered-list marker; "a)" or "(1)" stay in the text behind a "- " marker.
    /// </summary>
    private static string ListItem(string text)
    {
        Match bullet = Bullet.Match(text);
        if (bullet.Success)
            return "- " + Escape(text[bullet.Length..], true);
        // Group 1 holds the marker with any opening parenthesis, so "(1." fails the digits-and-dot
        // test and is handled as an unordered item.
        Match number = Number.Match(text);
        if (number.Success && Regex.IsMatch(number.Groups[1].Value, @"^\d+\.$"))
            return number.Groups[1].Value + " " + Escape(text[number.Length..], true);
        return "- " + Escape(text, true);
    }

    /// <summary>
    /// Backslash-escapes the Markdown inline characters, which are backslash, backtick, asterisk,
    /// underscore, square brackets and angle brackets.
    /// </summary>
    private static string Escape(string text, bool inline = false)
    {
        string escaped = Regex.Replace(text, @"([\\`*_\[\]<>])", @"\$1");
        // For block text, a leading "#", ">", "+", "-" or "1." / "1)" followed by whitespace is
        // also escaped, so that "- 5 degrees" is not read as a list item. The pattern has no
        // multiline option, so only the start of the whole string is checked.
        return inline ? escaped : Regex.Replace(escaped, @"^(\s*)([#>+\-]|\d+[.)])(\s)", "$1\\$2$3");
    }

    /// <summary>hOCR HTML ("ocr_par", "ocrx_word" classes with pixel bounding boxes).</summary>
    public static string ToHocr(PdfDocument document, TextExtractionOptions? textOptions = null)
        => ToHocr(PdfLayoutAnalyzer.Analyze(document, textOptions));

    /// <summary>
    /// Writes an XHTML hOCR document with one ocr_page per page. Each block becomes an ocr_carea
    /// and a paragraph-level element, with ocr_line spans for lines and ocrx_word spans for words,
    /// and every box is given in points from the page's top-left corner.
    /// </summary>
    public static string ToHocr(IEnumerable<PageLayout> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var html = new StringBuilder();
        html.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
            .Append("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n")
            .Append("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\">\n<head>\n<title></title>\n")
            .Append("<meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\" />\n")
            .Append("<meta name=\"ocr-system\" content=\"miPDFlib\" />\n")
            .Append("<meta name=\"ocr-capabilities\" content=\"ocr_page ocr_carea ocr_par ocr_line ocrx_word ocr_header ocr_footer ocr_caption\" />\n")
            .Append("</head>\n<body>\n");
        // The counters run across the whole document, so block, line and word ids stay unique
        // across pages. A block's carea and its paragraph share the same number.
        int blockId = 0, lineId = 0, wordId = 0;
        foreach (PageLayout page in pages)
        {
            PdfRectangle box = page.PageBox;
            // The page box is reported from 0,0 in points, and scan_res 72 declares one unit per
            // point so that tools can map the boxes back to physical size.
            html.Append($"<div class=\"ocr_page\" id=\"page_{page.PageNumber}\" title=\"bbox 0 0 {N(box.Width)} {N(box.Height)}; ppageno {page.PageNumber - 1}; scan_res 72 72\">\n");
            foreach (LayoutBlock block in page.Blocks)
            {
                blockId++;
                // Headers, footers and captions get their own hOCR classes; every other kind is
                // written as ocr_par, with the finer kind kept in a data-kind attribute.
                string c = block.Kind switch
                {
                    LayoutBlockKind.Header => "ocr_header",
                    LayoutBlockKind.Footer => "ocr_footer",
                    LayoutBlockKind.Caption => "ocr_caption",
                    _ => "ocr_par"
                };
                html.Append($" <div class=\"ocr_carea\" id=\"block_{blockId}\" title=\"{Box(block.Bounds, box)}\">\n");
                html.Append($"  <p class=\"{c}\" id=\"par_{blockId}\" title=\"{Box(block.Bounds, box)}\"");
                // Example values are "heading2", "listitem" and "table"; the level is appended
                // only when it is above zero.
                if (block.Kind is LayoutBlockKind.Heading or LayoutBlockKind.ListItem or LayoutBlockKind.Table)
                    html.Append($" data-kind=\"{block.Kind.ToString().ToLowerInvariant()}{(block.Level > 0 ? block.Level.ToString(CultureInfo.InvariantCulture) : "")}\"");
                html.Append(">\n");
                foreach (TextLineInfo line in block.Lines)
                {
                    lineId++;
                    // The line's x_size is its largest word font size, falling back to the block
                    // font size for a line with no words.
                    double fontSize = line.Words.Count > 0 ? line.Words.Max(w => w.FontSize) : block.FontSize;
                    html.Append($"   <span class=\"ocr_line\" id=\"line_{lineId}\" title=\"{Box(line.Bounds, box)}; x_size {N(fontSize)}\">");
                    foreach (TextWord word in line.Words)
                    {
                        wordId++;
                        // The confidence is a fixed 100 for every word. Word text is HTML-encoded,
                        // and each word span is followed by a space so that the extracted line
                        // text keeps its word breaks.
                        html.Append($"<span class=\"ocrx_word\" id=\"word_{wordId}\" title=\"{Box(word.Bounds, box)}; x_wconf 100; x_fsize {N(word.FontSize)}\">")
                            .Append(WebUtility.HtmlEncode(word.Text)).Append("</span> ");
                    }
                    html.Append("</span>\n");
                }
                html.Append("  </p>\n </div>\n");
            }
            html.Append("</div>\n");
        }
        return html.Append("</body>\n</html>\n").ToString();
    }

    /// <summary>
    /// Converts a PDF rectangle (y grows upward) into an hOCR bbox measured from the page's
    /// top-left corner. Left and top are floored and right and bottom are ceiled so that the box
    /// encloses the word: with a page top of 792 and a word top of 700.4, the top becomes
    /// floor(91.6) = 91.
    /// </summary>
    private static string Box(PdfRectangle r, PdfRectangle page)
        => $"bbox {N(Math.Floor(r.Left - page.Left))} {N(Math.Floor(page.Top - r.Top))} {N(Math.Ceiling(r.Right - page.Left))} {N(Math.Ceiling(page.Top - r.Bottom))}";

    /// <summary>
    /// Rounds to two decimals and formats with the invariant culture so that the decimal separator
    /// is always a dot.
    /// </summary>
    private static string N(double v) => Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);

    /// <summary>ALTO XML v4.4 using the conventional 1200 dpi measurement unit.</summary>
    public static string ToAlto(PdfDocument document, TextExtractionOptions? textOptions = null)
        => ToAlto(PdfLayoutAnalyzer.Analyze(document, textOptions));

    /// <summary>
    /// Builds one ALTO v4 document. The text styles and layout tags are collected from all pages
    /// first, because both are declared ahead of the Layout element, and each page is then written
    /// as top margin, bottom margin and print space.
    /// </summary>
    public static string ToAlto(IEnumerable<PageLayout> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        List<PageLayout> pageList = pages.ToList();
        const string ns = "http://www.loc.gov/standards/alto/ns-v4#";
        // Style keys combine the word's font name and size with the bold flag of its block, not of
        // the word. IDs FONT1, FONT2 and so on are assigned in order of first occurrence. Every
        // word is registered here, so the lookup in AltoSpace always finds its key.
        var styles = new Dictionary<(string Font, double Size, bool Bold), string>();
        foreach (LayoutBlock b in pageList.SelectMany(p => p.Blocks))
            foreach (TextWord w in b.Lines.SelectMany(l => l.Words))
                if (!styles.ContainsKey((w.FontName, w.FontSize, b.IsBold)))
                    styles[(w.FontName, w.FontSize, b.IsBold)] = $"FONT{styles.Count + 1}";
        // One tag per distinct block tag, in ordinal order, so the Tags section is stable for the
        // same input.
        var tags = pageList.SelectMany(p => p.Blocks).Select(Tag).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        // The writer is declared inside the inner braces so that it is disposed, and therefore
        // flushed, before stream.ToArray reads the bytes.
        using var stream = new MemoryStream();
        {
            using XmlWriter x = XmlWriter.Create(stream, settings);
            x.WriteStartDocument();
            x.WriteStartElement("alto", ns);
            // Declares the xsi prefix before using it for schemaLocation, which pairs the ALTO
            // namespace with the v4.4 schema.
            x.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            x.WriteAttributeString("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance", $"{ns} http://www.loc.gov/standards/alto/v4/alto-4-4.xsd");
            x.WriteStartElement("Description", ns);
            x.WriteElementString("MeasurementUnit", ns, "inch1200");
            x.WriteStartElement("OCRProcessing", ns);
            x.WriteAttributeString("ID", "OCR_0");
            x.WriteStartElement("ocrProcessingStep", ns);
            x.WriteStartElement("processingSoftware", ns);
            x.WriteElementString("softwareName", ns, "miPDFlib");
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteStartElement("Styles", ns);
            // Each key is deconstructed into font, size and bold. An empty font name is written as
            // "unknown", and FONTSTYLE is added only for bold styles.
            foreach (var ((font, size, bold), id) in styles)
            {
                x.WriteStartElement("TextStyle", ns);
                x.WriteAttributeString("ID", id);
                x.WriteAttributeString("FONTFAMILY", font.Length > 0 ? font : "unknown");
                x.WriteAttributeString("FONTSIZE", N(size));
                if (bold) x.WriteAttributeString("FONTSTYLE", "bold");
                x.WriteEndElement();
            }
            x.WriteEndElement();
            // The Tags section is skipped when no block exists, since there would be no LayoutTag
            // to list.
            if (tags.Count > 0)
            {
                x.WriteStartElement("Tags", ns);
                foreach (string tag in tags)
                {
                    x.WriteStartElement("LayoutTag", ns);
                    x.WriteAttributeString("ID", tag);
                    // The label is the tag without its four-character "TAG_" prefix, for example
                    // "heading2".
                    x.WriteAttributeString("LABEL", tag[4..]);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteStartElement("Layout", ns);
            // These counters are passed by reference to every AltoSpace call so that BLOCK, LINE
            // and STRING ids keep increasing across margins and pages.
            int blockId = 0, lineId = 0, wordId = 0;
            foreach (PageLayout page in pageList)
            {
                PdfRectangle pageBox = page.PageBox;
                x.WriteStartElement("Page", ns);
                x.WriteAttributeString("ID", $"PAGE{page.PageNumber}");
                x.WriteAttributeString("PHYSICAL_IMG_NR", page.PageNumber.ToString(CultureInfo.InvariantCulture));
                x.WriteAttributeString("HEIGHT", Alto(pageBox.Height));
                x.WriteAttributeString("WIDTH", Alto(pageBox.Width));
                // Headers go to TopMargin, footers to BottomMargin and all other blocks to
                // PrintSpace. Writing them in that order follows the element sequence that the
                // ALTO schema requires inside Page.
                List<LayoutBlock> headers = page.Blocks.Where(b => b.Kind == LayoutBlockKind.Header).ToList();
                List<LayoutBlock> footers = page.Blocks.Where(b => b.Kind == LayoutBlockKind.Footer).ToList();
                List<LayoutBlock> body = page.Blocks.Where(b => b.Kind is not (LayoutBlockKind.Header or LayoutBlockKind.Footer)).ToList();
                AltoSpace("TopMargin", headers, styles, x, pageBox, ref blockId, ref lineId, ref wordId);
                AltoSpace("BottomMargin", footers, styles, x, pageBox, ref blockId, ref lineId, ref wordId);
                AltoSpace("PrintSpace", body, styles, x, pageBox, ref blockId, ref lineId, ref wordId);
                x.WriteEndElement();
            }
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndDocument();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Builds the tag id for a block: headings include their level ("TAG_heading1"), list items use
    /// "TAG_listitem" and other kinds use the lowercased kind name, such as "TAG_paragraph".
    /// </summary>
    private static string Tag(LayoutBlock b) => "TAG_" + (b.Kind == LayoutBlockKind.Heading ? $"heading{b.Level}" : b.Kind == LayoutBlockKind.ListItem ? "listitem" : b.Kind.ToString().ToLowerInvariant());

    /// <summary>
    /// Writes one ALTO page area with its blocks, lines and words, and advances the shared id
    /// counters.
    /// </summary>
    private static void AltoSpace(string name, List<LayoutBlock> blocks, Dictionary<(string, double, bool), string> styles,
        XmlWriter x, PdfRectangle page, ref int blockId, ref int lineId, ref int wordId)
    {
        // An empty margin is left out entirely, but PrintSpace is always written, so every page
        // has at least one area.
        if (blocks.Count == 0 && name != "PrintSpace") return;
        const string ns = "http://www.loc.gov/standards/alto/ns-v4#";
        // The area's box is the union of its blocks' bounds; an empty PrintSpace takes the whole
        // page box.
        PdfRectangle space = blocks.Count > 0 ? PdfTextExtractor.Union(blocks.Select(b => b.Bounds)) : page;
        x.WriteStartElement(name, ns);
        AltoBox(space, x, page);
        foreach (LayoutBlock block in blocks)
        {
            x.WriteStartElement("TextBlock", ns);
            x.WriteAttributeString("ID", $"BLOCK{++blockId}");
            AltoBox(block.Bounds, x, page);
            x.WriteAttributeString("TAGREFS", Tag(block));
            foreach (TextLineInfo line in block.Lines)
            {
                x.WriteStartElement("TextLine", ns);
                x.WriteAttributeString("ID", $"LINE{++lineId}");
                AltoBox(line.Bounds, x, page);
                for (int i = 0; i < line.Words.Count; i++)
                {
                    TextWord word = line.Words[i];
                    // Between two consecutive words an SP element marks the gap. It starts at the
                    // previous word's right edge and uses the current word's top for its vertical
                    // position.
                    if (i > 0)
                    {
                        x.WriteStartElement("SP", ns);
                        x.WriteAttributeString("HPOS", Alto(line.Words[i - 1].Bounds.Right - page.Left));
                        x.WriteAttributeString("VPOS", Alto(page.Top - word.Bounds.Top));
                        // Overlapping words would give a negative gap, so the width is clamped to
                        // zero.
                        x.WriteAttributeString("WIDTH", Alto(Math.Max(0, word.Bounds.Left - line.Words[i - 1].Bounds.Right)));
                        x.WriteEndElement();
                    }
                    x.WriteStartElement("String", ns);
                    x.WriteAttributeString("ID", $"STRING{++wordId}");
                    AltoBox(word.Bounds, x, page);
                    // The same font, size and block-bold key used when the styles were collected.
                    x.WriteAttributeString("STYLEREFS", styles[(word.FontName, word.FontSize, block.IsBold)]);
                    x.WriteAttributeString("CONTENT", word.Text);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    /// <summary>
    /// Writes an ALTO box: size from the rectangle, VPOS measured down from the page top and HPOS
    /// in from the page left, all converted by Alto.
    /// </summary>
    private static void AltoBox(PdfRectangle r, XmlWriter x, PdfRectangle page)
    {
        x.WriteAttributeString("HEIGHT", Alto(r.Height));
        x.WriteAttributeString("WIDTH", Alto(r.Width));
        x.WriteAttributeString("VPOS", Alto(page.Top - r.Top));
        x.WriteAttributeString("HPOS", Alto(r.Left - page.Left));
    }

    /// <summary>
    /// Converts points to 1/1200-inch units (1200 / 72, about 16.67 per point), clamps negatives to
    /// zero and rounds to one decimal: 612 points gives 10200 and 792 points gives 13200.
    /// </summary>
    internal static string Alto(double points) => Math.Round(Math.Max(0, points) * 1200 / 72, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>One PAGE XML document per page, for HTR, OMR and OCR ground-truth workflows.</summary>
    public static IReadOnlyList<string> ToPageXml(PdfDocument document, PageXmlExportOptions? options = null,
        TextExtractionOptions? textOptions = null)
        => PdfLayoutAnalyzer.Analyze(document, textOptions).Select(p => ToPageXml(p, options)).ToList();

    /// <summary>
    /// Writes one PAGE XML document for a single page, with coordinates in pixels at
    /// options.Resolution. Blocks become text or table regions with lines, words and text, and a
    /// reading order lists the regions in block order.
    /// </summary>
    public static string ToPageXml(PageLayout page, PageXmlExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        options ??= new();
        PdfRectangle box = page.PageBox;
        // Pixels per point. At 300 PPI the scale is about 4.1667, so a 612-point-wide page becomes
        // an image 2550 pixels wide.
        double scale = options.Resolution / 72.0;
        string RegionId(int index) => $"p{page.PageNumber}_r{index + 1}";
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using var stream = new MemoryStream();
        {
            const string ns = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
            using XmlWriter x = XmlWriter.Create(stream, settings);
            x.WriteStartDocument();
            x.WriteStartElement("PcGts", ns);
            x.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            x.WriteAttributeString("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance", $"{ns} {ns}/pagecontent.xsd");
            x.WriteStartElement("Metadata", ns);
            x.WriteElementString("Creator", ns, "miPDFlib");
            // Created and LastChange share one timestamp. Passing options.Created gives repeatable
            // output; otherwise the current UTC time is used.
            string stamp = (options.Created ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            x.WriteElementString("Created", ns, stamp);
            x.WriteElementString("LastChange", ns, stamp);
            x.WriteEndElement();
            x.WriteStartElement("Page", ns);
            // The image file name for the page number is built by the options and written as
            // given.
            x.WriteAttributeString("imageFilename", options.ImageFileName(page.PageNumber));
            x.WriteAttributeString("imageWidth", Pt(Math.Ceiling(box.Width * scale)));
            x.WriteAttributeString("imageHeight", Pt(Math.Ceiling(box.Height * scale)));
            x.WriteAttributeString("imageXResolution", N(options.Resolution));
            x.WriteAttributeString("imageYResolution", N(options.Resolution));
            x.WriteAttributeString("imageResolutionUnit", "PPI");
            List<LayoutBlock> blocks = page.Blocks.ToList();
            // The reading order is written only when there are regions, and it follows block
            // order. Table blocks keep the same region id, so their TableRegion is also
            // referenced.
            if (blocks.Count > 0)
            {
                x.WriteStartElement("ReadingOrder", ns);
                x.WriteStartElement("OrderedGroup", ns);
                x.WriteAttributeString("id", $"p{page.PageNumber}_ro");
                for (int i = 0; i < blocks.Count; i++)
                {
                    x.WriteStartElement("RegionRefIndexed", ns);
                    x.WriteAttributeString("index", Pt(i));
                    x.WriteAttributeString("regionRef", RegionId(i));
                    x.WriteEndElement();
                }
                x.WriteEndElement();
                x.WriteEndElement();
            }
            for (int index = 0; index < blocks.Count; index++)
            {
                LayoutBlock block = blocks[index];
                string id = RegionId(index);
                // Only a table block with table data becomes a TableRegion. A table block without
                // it falls through to a TextRegion of type "other".
                if (block.Kind == LayoutBlockKind.Table && block.Table is { } table)
                {
                    WriteTable(id, block, table, page, box, scale, x);
                    continue;
                }
                // List items have no PAGE type of their own, so they are written as paragraphs
                // with a custom structure attribute; headings also carry their level in the custom
                // attribute.
                var (type, custom) = block.Kind switch
                {
                    LayoutBlockKind.Heading => ("heading", $"structure {{type:heading; level:{block.Level};}}"),
                    LayoutBlockKind.ListItem => ("paragraph", "structure {type:list_item;}"),
                    LayoutBlockKind.Caption => ("caption", null),
                    LayoutBlockKind.Header => ("header", null),
                    LayoutBlockKind.Footer => ("footer", null),
                    LayoutBlockKind.Paragraph => ("paragraph", null),
                    _ => ("other", null)
                };
                x.WriteStartElement("TextRegion", ns);
                x.WriteAttributeString("id", id);
                if (custom is not null) x.WriteAttributeString("custom", custom);
                x.WriteAttributeString("type", type);
                Coords(block.Bounds, box, scale, x);
                // Every line is passed with all of its words, and TextLines skips lines that have
                // none.
                TextLines(id, block.Lines.Select(l => (l, (IReadOnlyList<TextWord>)l.Words)), box, scale, x);
                Unicode(block.Text, x);
                x.WriteStartElement("TextStyle", ns);
                x.WriteAttributeString("fontSize", N(block.FontSize));
                if (block.IsBold) x.WriteAttributeString("bold", "true");
                x.WriteEndElement();
                x.WriteEndElement();
            }
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndDocument();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes a table as a TableRegion with row, column and rule information, plus one nested
    /// TextRegion per cell that carries its 0-based row and column role and its own lines and text.
    /// </summary>
    private static void WriteTable(string id, LayoutBlock block, LayoutTable table, PageLayout page, PdfRectangle box, double scale, XmlWriter x)
    {
        const string ns = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
        x.WriteStartElement("TableRegion", ns);
        x.WriteAttributeString("id", id);
        x.WriteAttributeString("rows", Pt(table.RowCount));
        x.WriteAttributeString("columns", Pt(table.ColumnCount));
        x.WriteAttributeString("lineSeparators", table.HasRules ? "true" : "false");
        // The region's box is the union of all cell boxes and the block bounds, so it encloses
        // every cell even where a cell reaches past the block.
        Coords(PdfTextExtractor.Union(table.Cells.Select(c => c.Bounds).Append(block.Bounds)), box, scale, x);
        foreach (LayoutTableCell cell in table.Cells)
        {
            x.WriteStartElement("TextRegion", ns);
            // Cell ids use 1-based row and column numbers, whereas the TableCellRole indices below
            // stay 0-based; a span is written only when it is greater than 1.
            x.WriteAttributeString("id", $"{id}_c{cell.Row + 1}_{cell.Column + 1}");
            x.WriteAttributeString("type", "paragraph");
            Coords(cell.Bounds, box, scale, x);
            x.WriteStartElement("Roles", ns);
            x.WriteStartElement("TableCellRole", ns);
            x.WriteAttributeString("rowIndex", Pt(cell.Row));
            x.WriteAttributeString("columnIndex", Pt(cell.Column));
            if (cell.RowSpan > 1) x.WriteAttributeString("rowSpan", Pt(cell.RowSpan));
            if (cell.ColumnSpan > 1) x.WriteAttributeString("colSpan", Pt(cell.ColumnSpan));
            x.WriteEndElement();
            x.WriteEndElement();
            // A block's words are shared among its cells by checking where each word's centre
            // falls. Lines with no word inside the cell are dropped, so each cell lists only its
            // own lines.
            var filtered = block.Lines.Select(l => (line: l, words: (IReadOnlyList<TextWord>)l.Words.Where(w => WordInside(w.Bounds, cell.Bounds)).ToList())).Where(p => p.words.Count > 0);
            TextLines($"{id}_c{cell.Row + 1}_{cell.Column + 1}", filtered, box, scale, x);
            Unicode(cell.Text, x);
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    /// <summary>
    /// Tests whether the word's centre point lies within the cell's bounds, with the edges counting
    /// as inside; a centre exactly on a shared edge matches both neighbouring cells.
    /// </summary>
    internal static bool WordInside(PdfRectangle word, PdfRectangle cell)
    {
        double centreX = (word.Left + word.Right) / 2, centreY = (word.Bottom + word.Top) / 2;
        return centreX >= cell.Left && centreX <= cell.Right && centreY >= cell.Bottom && centreY <= cell.Top;
    }

    /// <summary>
    /// Writes PAGE TextLine elements for the given word lists, numbering lines and words from 1
    /// under the parent id, for example "p1_r2_l1_w3".
    /// </summary>
    private static void TextLines(string id, IEnumerable<(TextLineInfo Line, IReadOnlyList<TextWord> Words)> lines, PdfRectangle box, double scale, XmlWriter x)
    {
        const string ns = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
        int lineNumber = 0;
        foreach (var (_, words) in lines)
        {
            // Empty lines are skipped before numbering, so line numbers have no gaps.
            if (words.Count == 0) continue;
            string lineId = $"{id}_l{++lineNumber}";
            // The line box is rebuilt from the words passed in rather than taken from the line
            // itself, so a line cut down to a cell's words gets a box that fits those words only.
            PdfRectangle b = PdfTextExtractor.Union(words.Select(w => w.Bounds));
            x.WriteStartElement("TextLine", ns);
            x.WriteAttributeString("id", lineId);
            Coords(b, box, scale, x);
            double fontSize = words.Max(w => w.FontSize);
            double y = b.Bottom + 0.2 * fontSize;
            x.WriteStartElement("Baseline", ns);
            x.WriteAttributeString("points", $"{X(b.Left, box, scale)},{Y(y, box, scale)} {X(b.Right, box, scale)},{Y(y, box, scale)}");
            x.WriteEndElement();
            int wordNumber = 0;
            foreach (TextWord word in words)
            {
                x.WriteStartElement("Word", ns);
                x.WriteAttributeString("id", $"{lineId}_w{++wordNumber}");
                Coords(word.Bounds, box, scale, x);
                Unicode(word.Text, x);
                x.WriteEndElement();
            }
            // The line's own text is written after its words, as the word texts joined by single
            // spaces.
            Unicode(string.Join(" ", words.Select(w => w.Text)), x);
            x.WriteEndElement();
        }
    }

    /// <summary>
    /// Writes the rectangle as four pixel points, clockwise from top-left: top-left, top-right,
    /// bottom-right, bottom-left.
    /// </summary>
    private static void Coords(PdfRectangle r, PdfRectangle box, double scale, XmlWriter x)
    {
        const string ns = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
        string left = X(r.Left, box, scale), top = Y(r.Top, box, scale), right = X(r.Right, box, scale), bottom = Y(r.Bottom, box, scale);
        x.WriteStartElement("Coords", ns);
        x.WriteAttributeString("points", $"{left},{top} {right},{top} {right},{bottom} {left},{bottom}");
        x.WriteEndElement();
    }

    private static void Unicode(string text, XmlWriter x)
    {
        const string ns = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
        x.WriteStartElement("TextEquiv", ns);
        x.WriteElementString("Unicode", ns, text);
        x.WriteEndElement();
    }

    /// <summary>
    /// X and Y shift by the page origin, flip Y to measure from the top, scale to pixels, round,
    /// and clamp to the image size, so a box reaching past the page edge is cut off at 0 or at the
    /// image width or height.
    /// </summary>
    private static string X(double v, PdfRectangle box, double scale) => Pt(Math.Clamp(Math.Round((v - box.Left) * scale), 0, Math.Ceiling(box.Width * scale)));
    private static string Y(double v, PdfRectangle box, double scale) => Pt(Math.Clamp(Math.Round((box.Top - v) * scale), 0, Math.Ceiling(box.Height * scale)));
    /// <summary>
    /// Truncates to a whole number and formats with the invariant culture; the coordinate callers
    /// pass values that are already rounded, and the others pass counts and indices.
    /// </summary>
    internal static string Pt(double v) => ((long)v).ToString(CultureInfo.InvariantCulture);
}
