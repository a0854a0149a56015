using System.Linq;
using System.Text;
using CydeVan.Fonts;
using CydeVan.Images;
using CydeVan.Layout;
using CydeVan.Objects;

namespace CydeVan.Graphics;

/// <summary>
/// Content stream builder for a page or form XObject. Methods mirror the PDF content stream
/// operators and are chainable. Call <see cref="Flush"/> or dispose to commit content.
/// </summary>
public sealed class PdfCanvas : IDisposable
{
    private readonly PdfPage? _page;
    private readonly PdfFormXObject? _xobject;
    private readonly bool _background;
    private readonly StringBuilder _content = new();
    private readonly Stack<(FontResource? Font, PdfName? Name, double Size)> _savedFonts = new();
    private FontResource? _currentFont;
    private PdfName? _currentFontName;
    private double _currentFontSize;
    private bool _flushed;

    internal PdfCanvas(PdfPage page, bool background)
    {
        _page = page;
        _background = background;
        Target = page;
    }

    internal PdfCanvas(PdfFormXObject xobject)
    {
        _xobject = xobject;
        Target = xobject;
    }

    public IResourceContainer Target { get; }
    public PdfDocument Document => Target.Document;

    // ---------- Raw ----------

    /// <summary>Appends raw content stream operators verbatim.</summary>
    public PdfCanvas WriteRaw(string operators)
    {
        _content.Append(operators);
        // Each operator ends with a newline so that the next token never runs into this one. Empty
        // input adds nothing.
        if (operators.Length > 0 && operators[^1] != '\n') _content.Append('\n');
        return this;
    }

    private PdfCanvas Op(string op, params double[] operands)
    {
        foreach (double o in operands) _content.Append(PdfNumber.FormatReal(o)).Append(' ');
        _content.Append(op).Append('\n');
        return this;
    }

    // ---------- Graphics state ----------

    ///<summary>Pushes a copy of the graphics state onto the stack (q operator).</summary>
    public PdfCanvas SaveState()
    {
        // Font state is tracked beside q/Q so that ShowText after RestoreState uses the font that
        // was active before SaveState. Tf is part of the graphics state.
        _savedFonts.Push((_currentFont, _currentFontName, _currentFontSize));
        return WriteRaw("q");
    }

    ///<summary>Pops the graphics state from the stack (Q operator).</summary>
    public PdfCanvas RestoreState()
    {
        if (_savedFonts.TryPop(out var f))
        {
            (_currentFont, _currentFontName, _currentFontSize) = f;
        }
        else
        {
            _currentFont = null;
            _currentFontName = null;
        }
        return WriteRaw("Q");
    }

    ///<summary>Concatenates the given matrix to the CTM (cm operator).</summary>
    public PdfCanvas Transform(double a, double b, double c, double d, double e, double f)
        => Op("cm", a, b, c, d, e, f);

    ///<summary>Translates the origin by (x, y) in the current coordinate system.</summary>
    public PdfCanvas Translate(double x, double y) => Transform(1, 0, 0, 1, x, y);

    ///<summary>Scales the coordinate system by (sx, sy) in the current coordinate system.</summary>
    public PdfCanvas Scale(double sx, double sy) => Transform(sx, 0, 0, sy, 0, 0);

    ///<summary>Rotates the coordinate system by <paramref name="degrees"/> counter-clockwise around (<paramref name="cx"/>, <paramref name="cy"/>).</summary>
    public PdfCanvas Rotate(double degrees, double cx = 0, double cy = 0)
    {
        double rad = degrees * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // Rotation around (cx, cy): translate to the pivot, rotate, then translate back. The cm
        // operators apply in the reverse of their written order.
        if (cx != 0 || cy != 0) Translate(cx, cy);
        Transform(cos, sin, -sin, cos, 0, 0);
        if (cx != 0 || cy != 0) Translate(-cx, -cy);
        return this;
    }

    // ---------- Path construction ----------

    ///<summary>Sets the line width (w operator).</summary>
    public PdfCanvas SetLineWidth(double width) => Op("w", width);

    ///<summary>Sets the line cap style (J operator).</summary>
    public PdfCanvas SetLineCap(LineCap cap) => Op("J", (int)cap);

    ///<summary>Sets the line join style (j operator).</summary>
    public PdfCanvas SetLineJoin(LineJoin join) => Op("j", (int)join);

    ///<summary>Sets the miter limit (M operator). Values below 1 are not allowed by PDF.</summary>
    public PdfCanvas SetMiterLimit(double limit) => Op("M", limit);

    ///<summary>Sets the dash pattern (d operator).</summary>
    public PdfCanvas SetDashPattern(params double[] pattern) => SetDashPattern(pattern, 0);

    /// <summary>Sets the dash pattern with phase (d operator).</summary>
    public PdfCanvas SetDashPattern(double[] pattern, double phase)
    {
        _content.Append('[')
            .Append(string.Join(' ', pattern.Select(PdfNumber.FormatReal)))
            .Append("] ")
            .Append(PdfNumber.FormatReal(phase)).Append(" d\n");
        return this;
    }

    /// <summary>Removes any dash pattern, giving a solid line.</summary>
    public PdfCanvas SetSolidLine() => WriteRaw("[] 0 d");

    ///<summary>Sets the non-stroking color (rg/cs+scn operators).</summary>
    public PdfCanvas SetFillColor(PdfColor color) => Op(color.GetOperator(false), color.Components);

    ///<summary>Sets the stroking color (RG/CS+SCN operators).</summary>
    public PdfCanvas SetStrokeColor(PdfColor color) => Op(color.GetOperator(true), color.Components);

    /// <summary>Sets constant opacity for fills and (optionally) strokes (gs operator).</summary>
    public PdfCanvas SetOpacity(double fillOpacity, double? strokeOpacity = null, string? blendMode = null)
    {
        var gs = Document.GetGraphicsState(fillOpacity, strokeOpacity ?? fillOpacity, blendMode);
        var name = Target.AddResource(PdfName.ExtGState, gs, "GS");
        return Name(name).WriteRaw("gs");
    }

    private PdfCanvas Name(PdfName name)
    {
        using var buf = new MemoryStream();
        CydeVan.IO.PdfObjectSerializer.WriteName(name, new CydeVan.IO.PdfOutput(buf, 0));
        // Names are serialised by the shared writer so that special characters are escaped with
        // #xx. Latin-1 maps each byte to one char, so the bytes survive the StringBuilder
        // unchanged.
        _content.Append(Encoding.Latin1.GetString(buf.ToArray())).Append(' ');
        return this;
    }

    ///<summary>Begins a new subpath by moving to (x, y) (m operator).</summary>
    public PdfCanvas MoveTo(double x, double y) => Op("m", x, y);

    ///<summary>Appends a straight line to (x, y) (l operator).</summary>
    public PdfCanvas LineTo(double x, double y) => Op("l", x, y);

    ///<summary>Appends a cubic Bézier curve (c operator).</summary>
    public PdfCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        => Op("c", x1, y1, x2, y2, x3, y3);

    ///<summary>Closes the current subpath (h operator).</summary>
    public PdfCanvas ClosePath() => WriteRaw("h");

    ///<summary>Appends a rectangle to the current path (re operator).</summary>
    public PdfCanvas Rectangle(double x, double y, double width, double height)
        => Op("re", x, y, width, height);

    ///<summary>Appends a rectangle to the current path.</summary>
    public PdfCanvas Rectangle(PdfRectangle r) => Rectangle(r.Left, r.Bottom, r.Width, r.Height);

    /// <summary>Appends a rounded rectangle using Bézier arcs (approximated with constant kappa).</summary>
    public PdfCanvas RoundedRectangle(double x, double y, double width, double height, double radius)
    {
        // The radius is limited to half the shorter side so that the corner arcs never overlap. A
        // radius of zero or less falls back to a plain rectangle.
        radius = Math.Min(radius, Math.Min(width, height) / 2);
        if (radius <= 0) return Rectangle(x, y, width, height);
        // 0.5523 is the usual Bézier control-point factor for approximating a quarter circle.
        const double kappa = 0.5523;
        double d = radius * kappa;
        MoveTo(x + radius, y);
        LineTo(x + width - radius, y);
        CurveTo(x + width - radius + d, y, x + width, y + radius - d, x + width, y + radius);
        LineTo(x + width, y + height - radius);
        CurveTo(x + width, y + height - radius + d, x + width - radius + d, y + height, x + width - radius, y + height);
        LineTo(x + radius, y + height);
        CurveTo(x + radius - d, y + height, x, y + height - radius + d, x, y + height - radius);
        LineTo(x, y + radius);
        CurveTo(x, y + radius - d, x + radius - d, y, x + radius, y);
        return ClosePath();
    }

    /// <summary>Appends an ellipse using four Bézier arcs.</summary>
    public PdfCanvas Ellipse(double x, double y, double width, double height)
    {
        double rx = width / 2, ry = height / 2, cx = x + rx, cy = y + ry;
        const double kappa = 0.5523;
        double dx = rx * kappa, dy = ry * kappa;
        MoveTo(cx + rx, cy);
        CurveTo(cx + rx, cy + dy, cx + dx, cy + ry, cx, cy + ry);
        CurveTo(cx - dx, cy + ry, cx - rx, cy + dy, cx - rx, cy);
        CurveTo(cx - rx, cy - dy, cx - dx, cy - ry, cx, cy - ry);
        CurveTo(cx + dx, cy - ry, cx + rx, cy - dy, cx + rx, cy);
        return ClosePath();
    }

    /// <summary>Appends a circle as an ellipse.</summary>
    public PdfCanvas Circle(double centerX, double centerY, double radius)
        => Ellipse(centerX - radius, centerY - radius, 2 * radius, 2 * radius);

    ///<summary>Strokes the current path (S operator).</summary>
    public PdfCanvas Stroke() => WriteRaw("S");

    ///<summary>Fills the current path with the non-zero or even-odd winding rule (f/f* operator).</summary>
    public PdfCanvas Fill(bool evenOdd = false) => WriteRaw(evenOdd ? "f*" : "f");

    ///<summary>Fills and strokes the current path (B/B* operator).</summary>
    public PdfCanvas FillAndStroke(bool evenOdd = false) => WriteRaw(evenOdd ? "B*" : "B");

    ///<summary>Intersects the current clipping path with the current path (W/W* operator).</summary>
    public PdfCanvas Clip(bool evenOdd = false) => WriteRaw(evenOdd ? "W* n" : "W n");

    ///<summary>Ends the current path without filling or stroking (n operator).</summary>
    public PdfCanvas EndPath() => WriteRaw("n");

    // ---------- Convenience shapes ----------

    ///<summary>Draws a stroked line from (x1, y1) to (x2, y2) in a saved/restored state with optional color and width.</summary>
    public PdfCanvas DrawLine(double x1, double y1, double x2, double y2,
        PdfColor? color = null, double lineWidth = 1)
    {
        SaveState();
        if (color.HasValue) SetStrokeColor(color.Value);
        SetLineWidth(lineWidth).MoveTo(x1, y1).LineTo(x2, y2).Stroke();
        return RestoreState();
    }

    /// <summary>Draws a rectangle (optionally filled and/or stroked) in a saved/restored state.</summary>
    public PdfCanvas DrawRectangle(double x, double y, double width, double height,
        PdfColor? stroke = null, PdfColor? fill = null, double lineWidth = 1)
    {
        // A call with no colours still draws something, as a black outline.
        if (stroke is null && fill is null) stroke = PdfColor.Black;
        SaveState();
        if (fill.HasValue) SetFillColor(fill.Value);
        if (stroke.HasValue) SetStrokeColor(stroke.Value).SetLineWidth(lineWidth);
        Rectangle(x, y, width, height);
        if (stroke.HasValue && fill.HasValue) FillAndStroke();
        else if (fill.HasValue) Fill();
        else Stroke();
        return RestoreState();
    }

    // ---------- Text ----------

    /// <summary>Begins a text object (BT).</summary>
    public PdfCanvas BeginText() => WriteRaw("BT");

    /// <summary>Ends a text object (ET).</summary>
    public PdfCanvas EndText() => WriteRaw("ET");

    /// <summary>Sets the current font and size, registering the font as a page resource (Tf).</summary>
    public PdfCanvas SetFont(PdfFont font, double size)
    {
        _currentFont = Document.GetFontResource(font);
        _currentFontName = Target.AddResource(PdfName.Font, _currentFont.Reference, "F");
        _currentFontSize = size;
        Name(_currentFontName);
        return Op("Tf", size);
    }

    ///<summary>Sets the text rendering position for subsequent text (Tm operator).</summary>
    public PdfCanvas SetTextPosition(double x, double y) => Op("Tm", 1, 0, 0, 1, x, y);

    ///<summary>Sets the text rendering matrix (Tm operator).</summary>
    public PdfCanvas SetTextMatrix(double a, double b, double c, double d, double e, double f)
        => Op("Tm", a, b, c, d, e, f);

    ///<summary>Moves to the next line at the given offset from the start of the line (Td operator).</summary>
    public PdfCanvas MoveText(double tx, double ty) => Op("Td", tx, ty);

    ///<summary>Sets the text leading used by TL/T*/' operators (TL operator).</summary>
    public PdfCanvas SetLeading(double leading) => Op("TL", leading);

    ///<summary>Moves to the start of the next line using the leading value (T* operator).</summary>
    public PdfCanvas NewLine() => WriteRaw("T*");

    ///<summary>Sets the character spacing (Tc operator).</summary>
    public PdfCanvas SetCharacterSpacing(double spacing) => Op("Tc", spacing);

    ///<summary>Sets the word spacing (Tw operator).</summary>
    public PdfCanvas SetWordSpacing(double spacing) => Op("Tw", spacing);

    ///<summary>Sets the horizontal scaling (Tz operator).</summary>
    public PdfCanvas SetHorizontalScaling(double percent) => Op("Tz", percent);

    ///<summary>Sets the text rise (Ts operator).</summary>
    public PdfCanvas SetTextRise(double rise) => Op("Ts", rise);

    /// <summary>Sets the text rendering mode (Tr operator).</summary>
    public PdfCanvas SetTextRenderingMode(TextRenderingMode mode) => Op("Tr", (int)mode);

    /// <summary>Shows text using the current font (Tj operator). Bidi-aware fonts lay out RTL text.</summary>
    public PdfCanvas ShowText(string text)
    {
        if (_currentFont is null) throw new InvalidOperationException("SetFont must be called before ShowText.");
        // When the font can shape the text (complex scripts or right-to-left), shaped glyph output
        // is used instead of direct encoding. A null result means plain encoding is enough.
        var line = _currentFont.Shape(text, false, ParagraphLevel);
        if (line is not null) return ShowShaped(line, 0);
        AppendString(_currentFont.Encode(text), _currentFont.IsMultiByte);
        _content.Append(" Tj\n");
        return this;
    }

    /// <summary>Shows text with additional word spacing (Tw).</summary>
    public PdfCanvas ShowTextWithWordSpacing(string text, double extraWordSpace, bool kerning = false)
    {
        if (_currentFont is null) throw new InvalidOperationException("SetFont must be called before ShowText.");
        var f = _currentFont.Font;
        var shaped = _currentFont.Shape(text, kerning, ParagraphLevel);
        if (shaped is not null) return ShowShaped(shaped, extraWordSpace);
        bool useKern = kerning && f.HasKerning;
        // With no extra spacing and no kerning, the plain Tj path is enough. A zero font size also
        // disables word spacing, to avoid dividing by zero.
        if (extraWordSpace == 0 || _currentFontSize == 0)
        {
            if (!useKern) return ShowText(text);
        }
        // TJ numbers are in thousandths of text space units and are subtracted from the position.
        // Extra space of 2 pt at 10 pt therefore becomes -200.
        double wordAdj = _currentFontSize == 0 ? 0 : -extraWordSpace * 1000 / _currentFontSize;
        _content.Append('[');
        var segment = new StringBuilder();
        void Flush()
        {
            if (segment.Length == 0) return;
            AppendString(_currentFont.Encode(segment.ToString()), _currentFont.IsMultiByte);
            segment.Clear();
        }
        int previous = -1;
        foreach (var rune in text.EnumerateRunes())
        {
            double adj = 0;
            // Kerning is skipped across spaces. The kerning value is negated because TJ subtracts.
            if (useKern && previous >= 0 && previous != ' ' && rune.Value != ' ') adj -= f.GetKerning(previous, rune.Value);
            // The adjustment is placed before the rune that follows a space, so it widens the gap
            // after each space.
            if (previous == ' ') adj += wordAdj;
            // An adjustment splits the current string segment, because numbers can appear only
            // between strings in the array.
            if (Math.Abs(adj) > 0.01)
            {
                Flush();
                _content.Append(' ').Append(PdfNumber.FormatReal(Math.Round(adj, 2))).Append(' ');
            }
            segment.Append(rune.ToString());
            previous = rune.Value;
        }
        Flush();
        _content.Append("] TJ\n");
        return this;
    }

    /// <summary>
    /// Emits pre-shaped glyph runs as hex glyph ids in TJ arrays. Glyph offsets are in font units
    /// and are scaled to text space (thousandths of an em); for example, with UnitsPerEm 2048 the
    /// scale is 1000/2048 ≈ 0.488. Vertical glyph offsets become Ts changes, and horizontal gaps
    /// become negative TJ adjustments.
    /// </summary>
    private PdfCanvas ShowShaped(Text.Shaping.ShapedLine line, double extraWordSpace)
    {
        var font = _currentFont!;
        double scale = 1000.0 / font.UnitsPerEm;
        double spaceAdj = _currentFontSize == 0 ? 0 : extraWordSpace * 1000 / _currentFontSize;
        double posX = 0;       // text-space x of the next glyph
        double shift = 0;      // accumulated extra space from word spacing
        double rise = 0;       // current Ts value
        bool open = false;
        void Open() { if (!open) _content.Append('['); open = true; }
        void Close() { if (open) _content.Append("] TJ\n"); open = false; }
        var runs = line.Runs;
        int spanEnd = -1;
        for (int r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            // A span is opened only when the previous span has ended, so each run belongs to at
            // most one ActualText span. A span covers a maximal stretch of consecutive
            // right-to-left runs (Level > 0), or a single run that contains combining marks.
            if (r > spanEnd)
            {
                int end = r;
                if (run.Level > 0)
                    while (end + 1 < runs.Count && runs[end + 1].Level > 0) end++;
                bool containsMark = runs.Skip(r).Take(end - r + 1).Any(x => x.Text.EnumerateRunes().Any(c => Text.Shaping.UnicodeTables.IsMark(c.Value)));
                if (run.Level > 0 || containsMark)
                {
                    // Runs are in visual order, so the logical text of the span is taken as the
                    // minimum start to the maximum end over its runs. ActualText then carries the
                    // text in reading order for copy and paste.
                    int textStart = runs.Skip(r).Take(end - r + 1).Min(x => x.LogicalStart);
                    int textEnd = runs.Skip(r).Take(end - r + 1).Max(x => x.LogicalEnd);
                    // The open TJ array must be closed before BDC, because marked-content
                    // operators cannot appear inside an array operand.
                    Close();
                    _content.Append("/Span <</ActualText ");
                    AppendTextString(line.Text[textStart..textEnd]);
                    _content.Append(">> BDC\n");
                    spanEnd = end;
                }
                else spanEnd = -1;
            }
            foreach (var g in run.Glyphs)
            {
                // Target x in text space is the run start plus the glyph offset, scaled, plus the
                // extra word spacing accumulated so far.
                double x = (run.Start + g.X) * scale + shift;
                // Ts is in unscaled text space units, so the font-unit offset is also multiplied
                // by the font size. For example, y = 200 units at 2048 upem and 10 pt gives about
                // 0.977.
                double newRise = g.Y * scale * _currentFontSize / 1000;
                if (Math.Abs(newRise - rise) > 0.001)
                {
                    // Ts cannot be set inside a TJ array, so the array is closed first and
                    // reopened by Open().
                    Close();
                    _content.Append(PdfNumber.FormatReal(Math.Round(newRise, 3))).Append(" Ts\n");
                    rise = newRise;
                }
                Open();
                // posX is where the viewer will place the next glyph after the previous glyph's
                // advance. The difference is emitted with its sign flipped, because a positive TJ
                // number moves left. Gaps of 0.01 or less are ignored.
                double diff = x - posX;
                if (Math.Abs(diff) > 0.01) _content.Append(PdfNumber.FormatReal(Math.Round(-diff, 2))).Append(' ');
                AppendString(font.EncodeGlyph(g.Gid), hex: true);
                posX = x + font.GlyphWidth(g.Gid);
                // Word spacing is applied by shifting every later glyph, because Tw does not
                // affect hex-encoded multibyte glyph strings.
                if (spaceAdj != 0 && g.Text == " ") shift += spaceAdj;
            }
            if (r == spanEnd)
            {
                Close();
                _content.Append("EMC\n");
            }
        }
        // Pads the array so that the text position ends at the line's full advance plus word
        // spacing, for any caller that continues from there.
        double endX = line.Width * scale + shift;
        if (Math.Abs(endX - posX) > 0.01)
        {
            Open();
            _content.Append(PdfNumber.FormatReal(Math.Round(-(endX - posX), 2)));
        }
        Close();
        // Resets the rise so that text drawn afterwards is not shifted.
        if (rise != 0) _content.Append("0 Ts\n");
        return this;
    }

    /// <summary>Bidi paragraph embedding level applied to ShowText (null = auto-detect, 0 = LTR).</summary>
    internal int? ParagraphLevel { get; set; }

    /// <summary>Begins <c>/Span</c> content with <c>ActualText</c> for tagging and copy/paste semantics.</summary>
    internal PdfCanvas BeginActualText(string text)
    {
        _content.Append("/Span <</ActualText ");
        AppendTextString(text);
        _content.Append(">> BDC\n");
        return this;
    }

    /// <summary>Ends marked content begun with <see cref="BeginActualText"/>.</summary>
    internal PdfCanvas EndActualText() => WriteRaw("EMC");

    private void AppendTextString(string text)
    {
        // UTF-16BE with a FEFF marker is the PDF text-string form that allows non-Latin
        // ActualText.
        byte[] bytes = Encoding.BigEndianUnicode.GetBytes(text);
        _content.Append("<FEFF").Append(Convert.ToHexString(bytes)).Append('>');
    }

    private void AppendString(byte[] bytes, bool hex)
    {
        if (hex)
        {
            _content.Append('<').Append(Convert.ToHexString(bytes)).Append('>');
            return;
        }
        _content.Append('(');
        foreach (byte b in bytes)
        {
            // Printable ASCII is written literally, with the delimiters ( ) and \ escaped. Every
            // other byte becomes a three-digit octal escape, for example 0x0A becomes \012.
            if (b >= 0x20 && b <= 0x7E)
            {
                if (b is (byte)'(' or (byte)')' or (byte)'\\')
                    _content.Append('\\').Append((char)b);
                else _content.Append((char)b);
            }
            else _content.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
        }
        _content.Append(')');
    }

    /// <summary>Draws single-line aligned text at a baseline position.</summary>
    public PdfCanvas DrawText(string text, PdfFont font, double fontSize, double x, double y,
        PdfColor? color = null, TextAlignment alignment = TextAlignment.Left, bool kerning = false)
    {
        double width = font.GetTextWidth(text, fontSize, kerning);
        double px = alignment switch
        {
            TextAlignment.Center => x - width / 2,
            TextAlignment.Right => x - width,
            _ => x,
        };
        SaveState();
        if (color.HasValue) SetFillColor(color.Value);
        BeginText().SetFont(font, fontSize).SetTextPosition(px, y)
            .ShowTextWithWordSpacing(text, 0, kerning).EndText();
        return RestoreState();
    }

    /// <summary>Lays out and draws text inside a rectangle, clipped to its bounds.</summary>
    public PdfCanvas DrawTextBox(string text, PdfFont font, double fontSize, PdfRectangle box,
        TextAlignment alignment = TextAlignment.Left, VerticalAlignment verticalAlignment = VerticalAlignment.Top,
        PdfColor? color = null, double lineSpacing = 1.15)
    {
        var lines = TextLayout.BreakLines(new Paragraph(text, font, fontSize), box.Width);
        double lineHeight = font.GetLineHeight(fontSize) * lineSpacing;
        double blockHeight = lines.Count * lineHeight;
        double offset = verticalAlignment switch
        {
            VerticalAlignment.Middle => Math.Max(0, (box.Height - blockHeight) / 2),
            VerticalAlignment.Bottom => Math.Max(0, box.Height - blockHeight),
            _ => 0,
        };
        // first baseline: top of (lineHeight-adjusted) ascent
        double halfLeading = (lineHeight - font.GetLineHeight(fontSize)) / 2;
        // The first baseline sits below the top by half the extra leading plus the ascent. At
        // lineSpacing 1.15 and a 12 pt line height, the half-leading is 0.9 pt.
        double baseline = box.Top - offset - halfLeading - font.GetAscent(fontSize);
        SaveState().Rectangle(box).Clip();
        if (color.HasValue) SetFillColor(color.Value);
        for (int i = 0; i < lines.Count; i++)
        {
            string lineText = string.Concat(lines[i].Pieces.Select(p => p.Text)).TrimEnd();
            // Lines stop once a descent would fall below the box. The first line is always drawn,
            // even in a box that is too short.
            if (i > 0 && baseline + font.GetDescent(fontSize) < box.Bottom - 0.01) break; // below visible area
            double width = font.GetTextWidth(lineText, fontSize);
            double x = alignment switch
            {
                TextAlignment.Center => box.Left + (box.Width - width) / 2,
                TextAlignment.Right => box.Right - width,
                _ => box.Left,
            };
            // Justification spreads the leftover width over the spaces. The last line of a
            // paragraph is left unstretched.
            int gaps = alignment == TextAlignment.Justify && !lines[i].EndsParagraph
                ? lineText.Count(ch => ch == ' ') : 0;
            double extra = gaps > 0 ? (box.Width - width) / gaps : 0;
            BeginText().SetFont(font, fontSize).SetTextPosition(x, baseline)
                .ShowTextWithWordSpacing(lineText, extra).EndText();
            baseline -= lineHeight;
        }
        return RestoreState();
    }

    // ---------- Images ----------

    /// <summary>Draws an image stretched into the given rectangle.</summary>
    public PdfCanvas DrawImage(PdfImage image, double x, double y, double width, double height)
    {
        var xobj = Document.GetImageReference(image);
        var name = Target.AddResource(PdfName.XObject, xobj, "Im");
        // An image XObject fills the unit square, so the cm matrix scales it to width × height at
        // (x, y).
        SaveState().Transform(width, 0, 0, height, x, y);
        Name(name).WriteRaw("Do");
        return RestoreState();
    }

    /// <summary>Draws an image scaled into a rectangle while preserving aspect ratio (fit, centered).</summary>
    public PdfCanvas DrawImage(PdfImage image, PdfRectangle box)
    {
        // Scaling uses the smaller ratio so the whole image fits. For example, a 200×100 image in
        // a 100×100 box scales by 0.5 to 100×50 and is centred vertically.
        double scale = Math.Min(box.Width / image.Width, box.Height / image.Height);
        double w = image.Width * scale, h = image.Height * scale;
        return DrawImage(image, box.Left + (box.Width - w) / 2, box.Bottom + (box.Height - h) / 2, w, h);
    }

    /// <summary>Draws a form XObject scaled into the given rectangle.</summary>
    public PdfCanvas DrawXObject(PdfFormXObject xobject, double x, double y,
        double? width = null, double? height = null)
    {
        var name = Target.AddResource(PdfName.XObject, xobject.Reference, "Fm");
        var bbox = xobject.BBox;
        double sx = width.HasValue && bbox.Width != 0 ? width.Value / bbox.Width : 1;
        double sy = height.HasValue && bbox.Height != 0 ? height.Value / bbox.Height : 1;
        // Maps the form's BBox origin to (x, y). A zero-sized BBox or a missing size keeps a scale
        // of 1.
        SaveState().Transform(sx, 0, 0, sy, x - bbox.Left * sx, y - bbox.Bottom * sy);
        Name(name).WriteRaw("Do");
        return RestoreState();
    }

    // ---------- Tagged content & Optional Content ----------

    /// <summary>True when structure tagging is enabled and the canvas targets a page (marked content requires a page).</summary>
    public bool IsTagged => _page is not null && Document.StructureTree is not null;

    /// <summary>Structure element enclosing the content drawn on this canvas.</summary>
    public Tagging.PdfStructureElement? StructureParent { get; set; }

    /// <summary>Marks the start of content belonging to the given structure element (BDC with MCID). Requires a page canvas with tagging enabled.</summary>
    public PdfCanvas BeginTag(Tagging.PdfStructureElement element)
    {
        if (_page is null) throw new InvalidOperationException("Tagged content is only supported on page canvases.");
        var tree = Document.StructureTree ?? throw new InvalidOperationException("Call PdfDocument.EnableTagging() first.");
        // Each BeginTag registers a new MCID against this page in the structure tree. Calls must
        // be paired with EndTag.
        int mcid = tree.AddMarkedContent(element, _page);
        Name(PdfName.Get(element.Type));
        _content.Append("<</MCID ").Append(mcid).Append(">> BDC\n");
        return this;
    }

    /// <summary>Ends marked content (EMC operator).</summary>
    public PdfCanvas EndTag() => WriteRaw("EMC");

    /// <summary>Runs <paramref name="draw"/> inside tagged marked content for <paramref name="element"/>.</summary>
    public PdfCanvas Tag(Tagging.PdfStructureElement element, Action<PdfCanvas> draw)
    {
        BeginTag(element);
        draw(this);
        return EndTag();
    }

    /// <summary>Begins an artifact marked-content sequence (background, page chrome, watermarks).</summary>
    public PdfCanvas BeginArtifact(Tagging.ArtifactType type = Tagging.ArtifactType.None)
    {
        if (type == Tagging.ArtifactType.None) return WriteRaw("/Artifact BMC");
        return WriteRaw($"/Artifact <</Type /{type}>> BDC");
    }

    /// <summary>Ends an artifact sequence.</summary>
    public PdfCanvas EndArtifact() => WriteRaw("EMC");

    /// <summary>Runs <paramref name="draw"/> as artifact content.</summary>
    public PdfCanvas Artifact(Action<PdfCanvas> draw, Tagging.ArtifactType type = Tagging.ArtifactType.None)
    {
        BeginArtifact(type);
        draw(this);
        return EndArtifact();
    }

    /// <summary>Begins a visibility-controlled group: <c>/OC /Name BDC…</c>.</summary>
    public PdfCanvas BeginLayer(PdfLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        var name = Target.AddResource(PdfName.Get("Properties"), layer.Reference, "OC");
        _content.Append("/OC ");
        return Name(name).WriteRaw("BDC");
    }

    /// <summary>Ends an optional content group (EMC operator).</summary>
    public PdfCanvas EndLayer() => WriteRaw("EMC");

    /// <summary>Runs <paramref name="draw"/> as an optional content group for <paramref name="layer"/>.</summary>
    public PdfCanvas Layer(PdfLayer layer, Action<PdfCanvas> draw)
    {
        BeginLayer(layer);
        draw(this);
        return EndLayer();
    }

    /// <summary>Returns the current uncommitted content stream bytes.</summary>
    public byte[] GetContentBytes() => Encoding.Latin1.GetBytes(_content.ToString());

    /// <summary>Writes pending content to the target (page content stream or XObject).</summary>
    public void Flush()
    {
        // Flush and Dispose commit only once, so content written after the first flush is never
        // committed.
        if (_flushed) return;
        _flushed = true;
        byte[] bytes = GetContentBytes();
        if (_page is not null)
        {
            // An empty page canvas leaves the page untouched. Background canvases are placed
            // before the existing content so that they draw underneath it.
            if (bytes.Length == 0) return;
            if (_background) _page.PrependContent(bytes, true);
            else _page.AppendContent(bytes, true, true);
        }
        else if (_xobject is not null)
        {
            // A form XObject accumulates content, and a newline separates the old and new
            // operators.
            byte[] existing = _xobject.GetContent();
            byte[] full = existing.Length == 0
                ? bytes
                : [.. existing, (byte)'\n', .. bytes];
            _xobject.SetContent(full);
        }
    }

    /// <summary>Commits pending content (same as <see cref="Flush"/>).</summary>
    public void Dispose() => Flush();
}
