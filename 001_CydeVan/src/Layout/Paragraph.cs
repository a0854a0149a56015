using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>A run of text with an optional per-run font, size, color, and link target.
/// Runs may also be underlined or struck through.</summary>
public sealed class TextRun {
    public TextRun(string text, PdfFont? font = null, double? fontSize = null, PdfColor? color = null) {
        // Null text becomes an empty string, so line breaking never sees a null run.
        Text = text ?? "";
        Font = font;
        FontSize = fontSize;
        Color = color;
    }

    public string Text { get; set; }
    public PdfFont? Font { get; set; }
    public double? FontSize { get; set; }
    public PdfColor? Color { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public string? Uri { get; set; }
}

/// <summary>A word-wrapped block of one or more styled runs.</summary>
public sealed class Paragraph : LayoutElement {
    private readonly List<TextRun> _runs = new();

    public Paragraph() { }

    /// <summary>
    /// Only the arguments that are given override the default font and size; null keeps Helvetica
    /// at 10.
    /// </summary>
    public Paragraph(string text, PdfFont? font = null, double? fontSize = null) {
        if (font != null) {
            Font = font;
        }

        if (fontSize is { } size) {
            FontSize = size;
        }

        Add(text);
    }

    public IReadOnlyList<TextRun> Runs => _runs;
    public PdfFont Font { get; set; } = PdfStandardFont.Helvetica;
    public double FontSize { get; set; } = 10;
    public PdfColor Color { get; set; } = PdfColor.Black;
    public TextAlignment Alignment { get; set; } = TextAlignment.Left;
    /// <summary>Line height as a multiple of the font's default line height.</summary>
    public double LineSpacing { get; set; } = 1.15;
    /// <summary>Indent applied to the first line of the paragraph.</summary>
    public double FirstLineIndent { get; set; }
    /// <summary>Left indent applied to the whole paragraph, including indented
    /// continuation lines.</summary>
    public double LeftIndent { get; set; }
    /// <summary>Right indent applied to the whole paragraph, including indented
    /// continuation lines.</summary>
    public double RightIndent { get; set; }
    public bool Kerning { get; set; } = true;
    public IHyphenator? Hyphenator { get; set; }

    /// <summary>Marks this paragraph as a heading of the given level (1-6) for tagging.</summary>
    public Paragraph AsHeading(int level = 1) {
        StructureType = CydeVan.Tagging.StructureType.Heading(level);
        return this;
    }

    /// <summary>When set (by a detached layout box), the following runs are
    /// additional kids of this already-open structure element rather than a
    /// new element of their own (the table "P must not nest in P" exemption).</summary>
    internal bool TagIntoParent { get; set; }

    public Paragraph Add(string text) {
        _runs.Add(new TextRun(text));
        return this;
    }

    public Paragraph Add(TextRun run) {
        _runs.Add(run);
        return this;
    }

    public Paragraph Add(string text, PdfFont font, double? fontSize = null, PdfColor? color = null) {
        return Add(new TextRun(text, font, fontSize, color));
    }

    /// <summary>Appends a clickable link rendered underlined in blue.</summary>
    public Paragraph AddLink(string text, string uri) {
        // An empty URI is rejected because it would produce a link that goes nowhere.
        ArgumentException.ThrowIfNullOrEmpty(uri);
        return Add(new TextRun(text, color: PdfColor.Blue) { Uri = uri, Underline = true });
    }

    public Paragraph SetFont(PdfFont font, double? size = null) {
        Font = font;
        if (size is { } s) {
            FontSize = s;
        }

        return this;
    }

    public Paragraph SetFontSize(double size) {
        FontSize = size;
        return this;
    }

    public Paragraph SetColor(PdfColor color) {
        Color = color;
        return this;
    }

    public Paragraph SetAlignment(TextAlignment alignment) {
        Alignment = alignment;
        return this;
    }

    public Paragraph SetSpacing(double before, double after) {
        SpacingBefore = before;
        SpacingAfter = after;
        return this;
    }

    internal override LayoutBox Prepare(double width) {
        var lines = TextLayout.BreakLines(this, width);
        return new ParagraphBox(this, lines, width, SpacingBefore, SpacingAfter);
    }

    internal sealed class ParagraphBox : LayoutBox {
        private readonly Paragraph _p;
        private readonly List<TextLine> _lines;
        private readonly double _width;
        private readonly double _before;
        private readonly double _after;
        private readonly PdfStructureElement? _element;

        public ParagraphBox(Paragraph p, List<TextLine> lines, double width, double before, double after, PdfStructureElement? element = null) {
            _p = p;
            _lines = lines;
            _width = width;
            _before = before;
            _after = after;
            _element = element;
        }

        /// <summary>
        /// Continuation boxes are built with zero top spacing, so only the first fragment counts
        /// it.
        /// </summary>
        public override double Height => _before + _lines.Sum(l => l.Height) + _after;

        // Mirrors RenderLine: the first line spans below _before in its own (possibly
        // oversized) line box, its text sitting centered in that box.
        public override double? FirstBaseline => _lines.Count > 0
            ? _before + (_lines[0].Height - (_lines[0].Ascent - _lines[0].Descent)) / 2 + _lines[0].Ascent
            : null;

        /// <summary>Number of wrapped lines. Precise table layout uses it to walk
        /// a boundary-crossing paragraph line by line and re-cut them all at the
        /// shared break level — without this a boundary cell renders its text
        /// fragments en bloc on either side.</summary>
        public int LineCount => _lines.Count;

        /// <summary>Top padding this box carries (0 on continuation halves). The
        /// precise re-cut keeps it off lines that did not start a fragment.</summary>
        public double SpacingBefore => _before;

        /// <summary>The /P element rendered content is bracketed in, when tagged.</summary>
        public PdfStructureElement? Element { get; private set; }

        public override LayoutBox? Render(PdfCanvas canvas, double x, double top, double availableHeight, bool force, out double usedHeight) {
            // Lines are already broken to the final width, so lines that do not fit
            // are carried over as they are rather than reflowed.
            double consumed = _before;
            int fit = 0;
            while (fit < _lines.Count) {
                // The 0.001 tolerance absorbs rounding from summed line heights. A forced render
                // always places the first line, so an oversized line cannot stall pagination.
                if (consumed + _lines[fit].Height > availableHeight + 0.001 && !(force && fit == 0)) {
                    break;
                }

                consumed += _lines[fit].Height;
                fit++;
            }

            // Register (or reuse) the /P element ONLY when a line of this fragment
            // renders, so unrendered boxes never leave empty elements behind.
            PdfStructureElement? previousParent = canvas.StructureParent;
            PdfStructureElement? element = _element;
            PdfStructureElement? tagParent = null;
            if (fit > 0 && previousParent != null) {
                if (_p.TagIntoParent) {
                    // Detached content is tagged directly into the open parent element.
                    tagParent = previousParent;
                } else {
                    // A continuation keeps the element it was given, so a paragraph split across
                    // pages stays a single P.
                    element ??= previousParent.AddChild(_p.StructureType ?? "P");
                    tagParent = element;
                }
            }

            if (tagParent != null) {
                canvas.BeginTag(tagParent);
            }

            // When nothing rendered this is null, which signals that this fragment produced no
            // tagged content.
            Element = tagParent;
            // The link writer is only created when a rendered line contains a link, since lines
            // that were carried over are not drawn here.
            bool hasLinks = _lines.Take(fit).Any(l => l.Pieces.Any(piece => piece.Run.Uri != null));
            var linkWriter = hasLinks ? new LinkWriter(canvas, tagParent) : null;
            double y = top - _before;
            for (int i = 0; i < fit; i++) {
                TextLayout.RenderLine(canvas, _p, _lines[i], x, y, _width, linkWriter);
                y -= _lines[i].Height;
            }

            if (tagParent != null) {
                canvas.EndTag();
            }

            // Annotations are added after the tag closes; the writer was given the tag parent,
            // presumably so that it can associate links with it.
            linkWriter?.AddAnnotations();

            if (fit < _lines.Count) {
                usedHeight = consumed;
                // The remainder keeps the trailing spacing and the same structure element, but not
                // the top spacing.
                return new ParagraphBox(_p, _lines.GetRange(fit, _lines.Count - fit), _width, 0, _after, element);
            }

            // Trailing spacing is clipped to the space that remains, but the content height is
            // always reported in full.
            usedHeight = Math.Min(consumed + _after, Math.Max(availableHeight, consumed));
            return null;
        }
    }
}
