/*
 * Walks a page's content stream, its form XObjects and, when enabled, its annotation appearances,
 * replaying the graphics and text state to record one TextGlyph per decoded character. Each glyph
 * carries device-space positions, direction, size, style and colour. Collect starts the walk,
 * Process interprets operators and recurses into forms, and Show turns each string into glyphs
 * while advancing the text matrix it receives by reference. Marked-content sequences sit on a
 * per-stream stack: hidden optional content suppresses output through the shared _hidden counter,
 * the innermost MCID is stamped on each glyph, and ActualText collapses the glyphs drawn inside it
 * into one. Font decoders and style flags are cached per collector, and outlines across all
 * collectors.
 */
using CydeVan.Content;
using CydeVan.Fonts.Programs;
using CydeVan.Graphics;
using CydeVan.Objects;
using System.Runtime.CompilerServices;

namespace CydeVan.Text;

/// <summary>
/// Content-stream interpreter that emits one <see cref="TextGlyph"/> per drawn
/// glyph. Text state follows §9 of the PDF specification; OCG layers and
/// marked-content IDs are tracked so downstream spans can be attributed for
/// layer removal and PDF/UA tagging.
/// </summary>
internal sealed class GlyphCollector
{
    /// <summary>
    /// Graphics and text state saved by q and restored by Q; the text and line matrices stay
    /// outside it as locals of Process. Clone is a shallow copy, which suffices because every field
    /// here is replaced by assignment and never changed in place, so a pushed copy cannot see later
    /// changes.
    /// </summary>
    private sealed class State
    {
        public Matrix Ctm = Matrix.Identity;

        public PdfDictionary? Font;
        /// <summary>
        /// Text space is scaled by this size; 1 applies until a Tf sets it.
        /// </summary>
        public double FontSize = 1;
        public double CharSpacing;
        public double WordSpacing;
        /// <summary>
        /// Stored as a fraction: Tz 100 gives 1 and Tz 50 gives 0.5.
        /// </summary>
        public double HorizontalScale = 1;
        public double Leading;
        public double Rise;
        /// <summary>
        /// Clamped to 0 through 7 by Tr and copied onto each glyph unchanged.
        /// </summary>
        public int RenderingMode;
        public ColorSpace FillSpace = ColorSpace.Gray;
        public ColorSpace StrokeSpace = ColorSpace.Gray;
        /// <summary>
        /// Fill and stroke start as black in DeviceGray, and a colour-space change resets the
        /// colour to that space's initial value.
        /// </summary>
        public PdfColor? Fill = PdfColor.Black;
        public PdfColor? Stroke = PdfColor.Black;

        public State Clone()
            => (State)MemberwiseClone();
    }

    private readonly TextExtractionOptions _options;
    /// <summary>
    /// Keyed by object identity, so each font dictionary instance gets its own decoder even when
    /// two dictionaries compare equal by content.
    /// </summary>
    private readonly Dictionary<PdfDictionary, FontDecoder> _decoders = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfDictionary, (bool Bold, bool Italic)> _styles = new(ReferenceEqualityComparer.Instance);

    // Shared across collectors: a reader is built per page, but without this a
    // document font is parsed once per page rather than once per run.
    private static readonly ConditionalWeakTable<PdfDictionary, StrongBox<FontOutlines?>> SharedOutlines = new();

    /// <summary>
    /// Derives bold and italic flags from the font descriptor, found directly or on the first
    /// descendant font of a composite font, and from the BaseFont name. Bold holds when FontWeight
    /// is at least 600, the ForceBold flag bit is set, the name contains a weight word, or the
    /// unprefixed name matches the BX pattern. Italic holds when ItalicAngle exceeds 0.5 degrees
    /// either way, the Italic flag bit is set, or the name says so. Example: BaseFont
    /// "ABCDEF+Foo-BoldItalic" yields (true, true).
    /// </summary>
    private (bool Bold, bool Italic) Style(PdfDictionary? font)
    {
        if (font is null)
        {
            return (false, false);
        }

        // Results are cached per dictionary instance, so the lookups and regex checks run once per
        // font.
        if (_styles.TryGetValue(font, out var known))
        {
            return known;
        }

        var descriptor = font.GetDictionary(PdfName.FontDescriptor)
            ?? (font.GetArray(PdfName.DescendantFonts)?.Count > 0
                ? ((font.GetArray(PdfName.DescendantFonts)![0].Resolve() as PdfDictionary)
                    ?.GetDictionary(PdfName.FontDescriptor))
                : null);

        var name = font.GetName(PdfName.BaseFont)?.Value ?? "";
        // Missing entries read as 0, which sets no flag bit and fails every numeric test.
        var flags = (int)(descriptor?.GetDouble(PdfName.Get("Flags")) ?? 0);
        var weight = descriptor?.GetDouble(PdfName.Get("FontWeight")) ?? 0;
        var angle = descriptor?.GetDouble(PdfName.Get("ItalicAngle")) ?? 0;

        // A subset prefix such as "ABCDEF+" is removed so the anchored patterns below can match
        // the real name; the substring tests use the full name.
        var baseName = name.Contains('+') ? name[(name.IndexOf('+') + 1)..] : name;

        var bold = weight >= 600 || (flags & 0x40000) != 0
            || name.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Black", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Heavy", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Semibold", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Demi", StringComparison.OrdinalIgnoreCase)
            || name.Contains("-Medi", StringComparison.Ordinal)
            || System.Text.RegularExpressions.Regex.IsMatch(baseName, @"^(CM|SF|EC|TC|LM|EU)[A-Z]*BX\d");

        var italic = Math.Abs(angle) > 0.5 || (flags & (1 << 6)) != 0
            || name.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ital", StringComparison.Ordinal)
            || System.Text.RegularExpressions.Regex.IsMatch(baseName, @"^(CM|SF|EC|TC|LM)(TI|SL|BXTI|BXSL|SSI)\d");

        return _styles[font] = (bold, italic);
    }

    /// <summary>
    /// Loads a font's outlines once into the process-wide table, which keeps its entry only while
    /// the font dictionary is alive. The StrongBox lets a failed load be cached as null, so a
    /// broken font is not parsed again for every glyph.
    /// </summary>
    private FontOutlines? Outlines(PdfDictionary? font)
    {
        if (font is null)
        {
            return null;
        }

        return SharedOutlines.GetValue(font, static f =>
        {
            try
            {
                return new StrongBox<FontOutlines?>(FontOutlines.Load(f));
            }
            catch (Exception ex) when (PdfException.IsUnexpectedInputError(ex) || ex is PdfException)
            {
                // Unreadable outlines leave the glyph without ink bounds.
                return new StrongBox<FontOutlines?>(null);
            }
        })!.Value;
    }

    private readonly List<TextGlyph> _glyphs = [];
    private PdfDocument? _document;
    /// <summary>
    /// Number of open marked-content sequences judged hidden; glyphs are recorded only while it is
    /// 0, though hidden text still advances the text matrix.
    /// </summary>
    private int _hidden;
    /// <summary>
    /// Set by the constructor; when false, GlyphBox and the outline load are never reached.
    /// </summary>
    private readonly bool _inkBounds;
    /// <summary>
    /// Returns the glyph's outline box in glyph space, or null when the outlines cannot be loaded.
    /// The outline object is reachable from every collector through the static table, so calls into
    /// it are serialized on the instance.
    /// </summary>
    private PdfRectangle? GlyphBox(PdfDictionary? font, DecodedGlyph glyph)
    {
        var outlines = Outlines(font);
        if (outlines is null)
        {
            return null;
        }

        lock (outlines)
        {
            return outlines.GetGlyphBox(glyph);
        }
    }

    /// <summary>
    /// Maps all four corners and takes their minima and maxima, so a rotated or skewed box becomes
    /// the axis-aligned rectangle around it. Example: box (0, 0, 1, 1) under a matrix that scales
    /// by 10 and moves by (100, 200) gives (100, 200, 110, 210).
    /// </summary>
    private static PdfRectangle MapBox(PdfRectangle box, Matrix trm)
    {
        var corners = new[]
        {
            trm.Transform(box.Left, box.Bottom),
            trm.Transform(box.Right, box.Bottom),
            trm.Transform(box.Right, box.Top),
            trm.Transform(box.Left, box.Top)
        };

        return new PdfRectangle(
            Math.Min(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[2].X, corners[3].X)),
            Math.Min(Math.Min(corners[0].Y, corners[1].Y), Math.Min(corners[2].Y, corners[3].Y)),
            Math.Max(Math.Max(corners[0].X, corners[1].X), Math.Max(corners[2].X, corners[3].X)),
            Math.Max(Math.Max(corners[0].Y, corners[1].Y), Math.Max(corners[2].Y, corners[3].Y)));
    }
    /// <summary>
    /// MCID stamped on new glyphs; -1 means no marked-content id is in force.
    /// </summary>
    private int _mcid = -1;

    /// <param name="inkBounds">True when glyph outlines are consumed for ink
    /// bounds; ordering and tagging do without the outline parse.</param>
    public GlyphCollector(TextExtractionOptions options, bool inkBounds = false)
    {
        _options = options;
        _inkBounds = inkBounds;
    }

    /// <summary>
    /// Runs the page content first, then each visible annotation appearance, appending everything
    /// to the collector's single glyph list and returning that list itself. Annotation glyphs
    /// therefore follow all page glyphs in order.
    /// </summary>
    public List<TextGlyph> Collect(PdfPage page)
    {
        page.Document.PrepareFontsForReading();
        // Stored for the optional-content checks in BDC handling and IsHidden, which report
        // nothing hidden while no document is set.
        _document = page.Document;

        var resources = page.GetInheritable(PdfName.Resources) as PdfDictionary;
        Process(page.GetContentBytes(), resources, new State(), depth: 0);

        if (_options.IncludeAnnotations)
        {
            foreach (var annotation in page.Annotations)
            {
                // Only the normal appearance is read, and only when it is a stream; annotations
                // without one, or inside hidden optional content, are skipped.
                var appearance = annotation.Dictionary.GetDictionary(PdfName.AP)?.Get(PdfName.N) as PdfStream;
                if (appearance is null || IsHidden(annotation.Dictionary))
                {
                    continue;
                }

                var rect = annotation.Rect;
                var box = appearance.GetRectangle(PdfName.BBox) ?? rect;

                // Moves the appearance's BBox lower-left corner onto the annotation Rect's
                // lower-left corner: Rect starting at (50, 100) with BBox starting at (0, 0) gives
                // a shift of (50, 100). Depth 1 means glyphs in appearances take no MCID of their
                // own.
                var ctm = Matrix.Translate(rect.Left - box.Left, rect.Bottom - box.Bottom);
                Process(appearance.GetBytes(), appearance.GetDictionary(PdfName.Resources) ?? resources, new State { Ctm = ctm }, depth: 1);
            }
        }

        return _glyphs;
    }

    /// <summary>
    /// Interprets one content stream with its resources, starting from the given state. Nesting
    /// stops beyond depth 16, so deep or cyclic form references end silently. The q/Q stack and
    /// marked-content stack are local to each call, while _mcid and _hidden are shared with the
    /// outer stream; outerMcid lets a form's glyphs inherit the id in force where the form was
    /// drawn.
    /// </summary>
    private void Process(byte[] content, PdfDictionary? resources, State initial, int depth)
    {
        if (depth > 16)
        {
            return;
        }

        var stack = new Stack<State>();
        // Each entry records whether the sequence hides content, its ActualText, the glyph count
        // at its start (where a replacement run begins), and its MCID or -1.
        var layers = new Stack<(bool Hidden, string? ActualText, int Start, int MarkId)>();
        var outerMcid = _mcid;

        var state = initial;
        // The text matrix and line matrix are not part of the saved state, so q and Q leave them
        // unchanged.
        var textMatrix = Matrix.Identity;
        var textLineMatrix = Matrix.Identity;

        foreach (var op in ContentParser.Parse(content))
        {
            var operands = op.Operands;

            switch (op.Operator)
            {
                case "q":
                    stack.Push(state.Clone());
                    break;

                case "Q":
                    // An unbalanced Q is ignored and the current state is kept.
                    if (stack.Count > 0)
                    {
                        state = stack.Pop();
                    }
                    break;

                case "cm":
                    if (operands.Count >= 6)
                    {
                        // The new matrix is applied before the current CTM, so it acts in the
                        // current user space.
                        state.Ctm = new Matrix(N(operands, 0), N(operands, 1), N(operands, 2), N(operands, 3), N(operands, 4), N(operands, 5)).Multiply(state.Ctm);
                    }
                    break;

                case "BT":
                    textMatrix = textLineMatrix = Matrix.Identity;
                    break;

                case "BMC":
                    // BMC has no effect of its own but must be pushed so the matching EMC pops the
                    // right entry.
                    layers.Push((false, null, _glyphs.Count, -1));
                    break;

                case "BDC":
                {
                    bool hidden = false;
                    // Only /OC sequences naming a Properties entry are tested for hidden optional
                    // content, and only when hidden layers are excluded.
                    if (!_options.IncludeHiddenLayers && operands.Count >= 2
                        && operands[0] is PdfName tag && tag.Value == "OC"
                        && operands[1] is PdfName p && _document is not null)
                    {
                        hidden = _document.IsHiddenContent(resources?.GetDictionary(PdfName.Get("Properties"))?[p]);
                    }

                    // Properties come inline as a dictionary or by name from the resources; any
                    // other operand gives none.
                    PdfDictionary? props = operands.Count >= 2
                        ? operands[1] is PdfDictionary d
                            ? d
                            : operands[1] is PdfName n
                                ? resources?.GetDictionary(PdfName.Get("Properties"))?.GetDictionary(n)
                                : null
                        : null;

                    // Only the outermost ActualText applies; one nested inside another is dropped,
                    // so the outer replacement covers everything within it.
                    var actual = layers.Any(l => l.ActualText is not null) ? null : props?.GetText(PdfName.ActualText);

                    // MCIDs are taken only from the page's own stream at depth 0; forms and
                    // appearances carry the id in force where they were drawn.
                    layers.Push((hidden, actual, _glyphs.Count, depth == 0 && props?.Get(PdfName.Get("MCID")) is PdfNumber mcid ? (int)mcid.Value : -1));

                    if (hidden)
                    {
                        _hidden++;
                    }

                    // Stack enumeration starts at the top, so this picks the innermost open
                    // sequence that carries an MCID, or the id in force when this stream began
                    // when none does.
                    _mcid = layers.Any(l => l.MarkId >= 0) ? layers.First(l => l.MarkId >= 0).MarkId : outerMcid;
                    break;
                }

                case "EMC":
                    if (layers.Count > 0)
                    {
                        var (hidden, actual, start, _) = layers.Pop();

                        if (hidden)
                        {
                            _hidden--;
                        }

                        // Recomputed after the pop, so closing an inner sequence restores the
                        // enclosing id.
                        _mcid = layers.Any(l => l.MarkId >= 0) ? layers.First(l => l.MarkId >= 0).MarkId : outerMcid;

                        if (actual is not null)
                        {
                            // §14.9.4: replacement text; the marked content yields
                            // a single span carrying these glyphs' extent.
                            ReplaceWithActualText(start, actual);
                        }
                    }
                    break;

                case "Tf":
                    if (operands.Count >= 2)
                    {
                        // A name missing from the font resources leaves Font null, and Show then
                        // records and advances nothing until another Tf.
                        state.Font = operands[0] is PdfName fn && resources?.GetDictionary(PdfName.Font)?.GetDictionary(fn) is { } f ? f : null;
                        state.FontSize = N(operands, 1);
                    }
                    break;

                case "Tr":
                    state.RenderingMode = Math.Clamp((int)N(operands, 0), 0, 7);
                    break;

                case "g":
                    state.FillSpace = ColorSpace.Gray; state.Fill = ContentColor.ToColor(state.FillSpace, operands);
                    break;
                case "G":
                    state.StrokeSpace = ColorSpace.Gray; state.Stroke = ContentColor.ToColor(state.StrokeSpace, operands);
                    break;
                case "rg":
                    state.FillSpace = ColorSpace.Rgb; state.Fill = ContentColor.ToColor(state.FillSpace, operands);
                    break;
                case "RG":
                    state.StrokeSpace = ColorSpace.Rgb; state.Stroke = ContentColor.ToColor(state.StrokeSpace, operands);
                    break;
                case "k":
                    state.FillSpace = ColorSpace.Cmyk; state.Fill = ContentColor.ToColor(state.FillSpace, operands);
                    break;
                case "K":
                    state.StrokeSpace = ColorSpace.Cmyk; state.Stroke = ContentColor.ToColor(state.StrokeSpace, operands);
                    break;
                case "cs":
                case "CS":
                    if (operands.Count >= 1)
                    {
                        var space = ContentColor.ResolveSpace(operands[0], resources);
                        if (op.Operator == "cs")
                        {
                            // Setting a colour space resets its colour to that space's initial
                            // value, which a later sc or scn may replace.
                            state.FillSpace = space; state.Fill = ContentColor.InitialColor(space);
                        }
                        else
                        {
                            state.StrokeSpace = space; state.Stroke = ContentColor.InitialColor(space);
                        }
                    }
                    break;
                case "sc" or "scn":
                    // The operands are read in the current fill space set by cs or by the device
                    // colour operators.
                    state.Fill = ContentColor.ToColor(state.FillSpace, operands);
                    break;
                case "SC" or "SCN":
                    state.Stroke = ContentColor.ToColor(state.StrokeSpace, operands);
                    break;
                case "Tc":
                    state.CharSpacing = N(operands, 0);
                    break;
                case "Tw":
                    state.WordSpacing = N(operands, 0);
                    break;
                case "Tz":
                    state.HorizontalScale = N(operands, 0) / 100;
                    break;
                case "TL":
                    state.Leading = N(operands, 0);
                    break;
                case "Ts":
                    state.Rise = N(operands, 0);
                    break;

                case "Td":
                    // Td starts a new line offset from the start of the current line, not from the
                    // current text position.
                    textMatrix = textLineMatrix = Matrix.Translate(N(operands, 0), N(operands, 1)).Multiply(textLineMatrix);
                    break;
                case "TD":
                    // TD also sets leading to minus its y operand, so TD 0 -14 gives a leading of
                    // 14 for later T*.
                    state.Leading = -N(operands, 1);
                    textMatrix = textLineMatrix = Matrix.Translate(N(operands, 0), N(operands, 1)).Multiply(textLineMatrix);
                    break;
                case "Tm":
                    if (operands.Count >= 6)
                    {
                        textMatrix = textLineMatrix = new Matrix(N(operands, 0), N(operands, 1), N(operands, 2), N(operands, 3), N(operands, 4), N(operands, 5));
                    }
                    break;
                case "T*":
                    // T* moves down by the leading: with leading 14 the line start drops 14
                    // text-space units.
                    textMatrix = textLineMatrix = Matrix.Translate(0, -state.Leading).Multiply(textLineMatrix);
                    break;

                case "Tj":
                    if (operands.Count >= 1 && operands[0] is PdfString s1)
                    {
                        Show(s1.Bytes, state, ref textMatrix);
                    }
                    break;

                case "'":
                    // The quote operator is T* followed by Tj, using the last operand as the
                    // string.
                    textMatrix = textLineMatrix = Matrix.Translate(0, -state.Leading).Multiply(textLineMatrix);
                    if (operands.Count >= 1 && operands[^1] is PdfString s2)
                    {
                        Show(s2.Bytes, state, ref textMatrix);
                    }
                    break;

                case "\"":
                    // The double-quote operator sets word then character spacing before moving, so
                    // the new spacing already applies to its string; with fewer than three
                    // operands the spacing is kept.
                    if (operands.Count >= 3)
                    {
                        state.WordSpacing = N(operands, 0);
                        state.CharSpacing = N(operands, 1);
                    }
                    textMatrix = textLineMatrix = Matrix.Translate(0, -state.Leading).Multiply(textLineMatrix);
                    if (operands.Count >= 1 && operands[^1] is PdfString s3)
                    {
                        Show(s3.Bytes, state, ref textMatrix);
                    }
                    break;

                case "TJ":
                    if (operands.Count >= 1 && operands[0] is PdfArray items)
                    {
                        foreach (var item in items)
                        {
                            if (item is PdfString s)
                            {
                                Show(s.Bytes, state, ref textMatrix);
                            }
                            else if (item is PdfNumber kern)
                            {
                                // A TJ number is in thousandths of text space and moves the text
                                // back: 250 at size 12 and scale 1 shifts by -3.
                                textMatrix = Matrix.Translate(-kern.Value / 1000.0 * state.FontSize * state.HorizontalScale, 0).Multiply(textMatrix);
                            }
                        }
                    }
                    break;

                case "Do":
                    // Only form XObjects outside hidden optional content are entered; images and
                    // other subtypes draw no text.
                    if (_options.IncludeXObjects && operands.Count >= 1 && operands[0] is PdfName xn
                        && resources?.GetDictionary(PdfName.XObject)?.GetStream(xn) is { } form
                        && form.GetName(PdfName.Subtype) == PdfName.Form && !IsHidden(form))
                    {
                        // The form works on a copy of the state, so its changes do not reach the
                        // caller's stream; its Matrix is applied before the CTM, and missing form
                        // resources fall back to the caller's.
                        var formState = state.Clone();
                        if (form.GetArray(PdfName.Get("Matrix")) is { Count: 6 } fm)
                        {
                            formState.Ctm = new Matrix(fm.GetDouble(0), fm.GetDouble(1), fm.GetDouble(2), fm.GetDouble(3), fm.GetDouble(4), fm.GetDouble(5)).Multiply(state.Ctm);
                        }

                        Process(form.GetBytes(), form.GetDictionary(PdfName.Resources) ?? resources, formState, depth + 1);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Reads an operand as a number, giving 0 when it is absent or not a number, so short operand
    /// lists never throw here.
    /// </summary>
    private static double N(IReadOnlyList<PdfObject> operands, int index)
    {
        return index < operands.Count && operands[index] is PdfNumber n ? n.Value : 0;
    }

    /// <summary>
    /// Replaces the glyphs recorded since start with one glyph holding the replacement text. When
    /// no glyph was recorded in the sequence, for example because it was hidden or empty, the
    /// ActualText adds nothing.
    /// </summary>
    private void ReplaceWithActualText(int start, string text)
    {
        if (start >= _glyphs.Count)
        {
            return;
        }

        // The marked content run is collapsed into one span carrying the
        // replacement text (§14.9.4). The span's extent is that of the glyphs
        // it replaces.
        var run = _glyphs.GetRange(start, _glyphs.Count - start);
        _glyphs.RemoveRange(start, run.Count);

        // Order by the text direction, not by the first-drawn glyph, so
        // vertical or right-to-left runs give text the true extreme glyphs.
        var first = run[0];
        // The start and end glyphs are chosen by their extreme ParallelStart or ParallelEnd
        // values; when a glyph's ParallelStart exceeds its ParallelEnd, its X1, Y1 serve as the
        // span's start, and likewise its X0, Y0 as the end.
        var startGlyph = run.MinBy(g => Math.Min(g.ParallelStart, g.ParallelEnd))!;
        var endGlyph = run.MaxBy(g => Math.Max(g.ParallelStart, g.ParallelEnd))!;
        var startForward = startGlyph.ParallelStart <= startGlyph.ParallelEnd;
        var endForward = endGlyph.ParallelEnd >= endGlyph.ParallelStart;

        // Order takes start, the position of the first replaced glyph; direction, size, font,
        // style and colour come from the first-drawn glyph, Bounds and Ink from the union over the
        // run, and Ink stays null when no glyph had one.
        _glyphs.Add(new TextGlyph
        {
            Text = text,

            X0 = startForward ? startGlyph.X0 : startGlyph.X1,
            Y0 = startForward ? startGlyph.Y0 : startGlyph.Y1,
            X1 = endForward ? endGlyph.X1 : endGlyph.X0,
            Y1 = endForward ? endGlyph.Y1 : endGlyph.Y0,
            DirX = first.DirX,
            DirY = first.DirY,
            FontSize = first.FontSize,
            SpaceWidth = first.SpaceWidth,
            FontName = first.FontName,
            Bounds = new PdfRectangle(
                run.Min(g => g.Bounds.Left),
                run.Min(g => g.Bounds.Bottom),
                run.Max(g => g.Bounds.Right),
                run.Max(g => g.Bounds.Top)),
            Ink = run.Any(g => g.Ink.HasValue) ? PdfTextExtractor.Union(run.Where(g => g.Ink.HasValue).Select(g => g.Ink!.Value)) : null,
            Order = start,
            Mcid = first.Mcid,
            Bold = first.Bold,
            Italic = first.Italic,
            Fill = first.Fill,
            Stroke = first.Stroke,
            RenderingMode = first.RenderingMode
        });
    }

    /// <summary>
    /// Builds one decoder per font dictionary instance and reuses it for every later string in that
    /// font.
    /// </summary>
    private FontDecoder? GetDecoder(PdfDictionary? font)
    {
        if (font is null)
        {
            return null;
        }

        if (!_decoders.TryGetValue(font, out var decoder))
        {
            _decoders[font] = decoder = new FontDecoder(font);
        }

        return decoder;
    }

    /// <summary>
    /// Reads the dictionary's /OC entry; when hidden layers are included or no document is set,
    /// nothing counts as hidden.
    /// </summary>
    private bool IsHidden(PdfDictionary dict)
        => !_options.IncludeHiddenLayers && _document is not null && _document.IsHiddenContent(dict[PdfName.Get("OC")]);

    /// <summary>
    /// Decodes a string into glyphs, records each visible one in device space, and advances tm by
    /// each glyph's full advance so the next string starts where this one ends. Every glyph
    /// advances the matrix, including ones with no text and ones drawn while _hidden is above 0.
    /// </summary>
    private void Show(byte[] bytes, State gs, ref Matrix tm)
    {
        var decoder = GetDecoder(gs.Font);
        if (decoder is null)
        {
            return;
        }

        // The subset prefix is removed so glyphs from different subsets of one font share a
        // FontName.
        var font = gs.Font?.GetName(PdfName.BaseFont)?.Value ?? "";
        if (font.Contains('+'))
        {
            font = font[(font.IndexOf('+') + 1)..];
        }

        var (bold, italic) = Style(gs.Font);

        foreach (var glyph in decoder.Decode(bytes))
        {
            // Advance in text space is (w × Tfs + Tc + Tw) × Th, with Tw only for a single-byte
            // space. Example: width 0.5, size 12, Tc 1, Th 1 gives 7, or 10 for a space with Tw 3.
            var width = (glyph.Width * gs.FontSize
                + gs.CharSpacing
                + (glyph.IsSingleByteSpace ? gs.WordSpacing : 0))
                * gs.HorizontalScale;

            // Text rendering matrix: font size and horizontal scale, then rise, then the text
            // matrix and CTM; its origin s is the glyph's start point in device space.
            var trm = new Matrix(gs.FontSize * gs.HorizontalScale, 0, 0, gs.FontSize, 0, gs.Rise)
                .Multiply(tm)
                .Multiply(gs.Ctm);

            var s = trm.Transform(0, 0);

            // The box ends at the glyph's own width; the advance also holds Tc and Tw.
            var end = Matrix.Translate(glyph.Width * gs.FontSize * gs.HorizontalScale, 0)
                .Multiply(tm)
                .Multiply(gs.Ctm)
                .Transform(0, gs.Rise);

            // One text-space unit up from the origin; its distance from s is the font size in
            // device space, so size 12 under a CTM that scales by 2 gives 24.
            var rise = trm.Transform(0, 1);

            var dx = end.X - s.X;
            var dy = end.Y - s.Y;
            var pdx = Math.Sqrt(dx * dx + dy * dy);

            double horizontalX, horizontalY;
            if (pdx > 1e-6)
            {
                horizontalX = dx / pdx;
                horizontalY = dy / pdx;
            }
            else
            {
                // A zero displacement (empty text draw): fall back to the baseline axis.
                var probe = trm.Transform(1, 0);
                // The 1e-9 floor keeps a collapsed matrix from dividing by zero; the direction is
                // then near zero.
                var denominator = Math.Max(1e-9, Math.Sqrt(
                    (probe.X - s.X) * (probe.X - s.X) +
                    (probe.Y - s.Y) * (probe.Y - s.Y)));

                horizontalX = (probe.X - s.X) / denominator;
                horizontalY = (probe.Y - s.Y) / denominator;
            }

            var fontSize = Math.Sqrt(
                (rise.X - s.X) * (rise.X - s.X) +
                (rise.Y - s.Y) * (rise.Y - s.Y));

            // Glyphs that decode to no text are not recorded but still advance below.
            if (glyph.Text.Length > 0)
            {
                // Perpendicular to the baseline, scaled by font size.
                var perpendicularX = -horizontalY * fontSize;
                var perpendicularY = horizontalX * fontSize;

                // The glyph box reaches 0.2 of the font size below the
                // baseline and 0.8 above it, at both ends of the glyph.
                var startBelowX = s.X - perpendicularX * 0.2;
                var endBelowX = end.X - perpendicularX * 0.2;
                var startAboveX = s.X + perpendicularX * 0.8;
                var endAboveX = end.X + perpendicularX * 0.8;
                var startBelowY = s.Y - perpendicularY * 0.2;
                var endBelowY = end.Y - perpendicularY * 0.2;
                var startAboveY = s.Y + perpendicularY * 0.8;
                var endAboveY = end.Y + perpendicularY * 0.8;

                PdfRectangle? ink = null;
                // Outlines are loaded only when ink bounds were requested and the glyph is
                // visible; the box maps through the same rendering matrix as the glyph.
                if (_inkBounds && _hidden == 0 && GlyphBox(gs.Font, glyph) is { } mm)
                {
                    ink = MapBox(mm, trm);
                }

                if (_hidden == 0)
                {
                    // For horizontal text of size 10 running from (0, 0) to (5, 0), the corners
                    // give Bounds (0, -2, 5, 8). Order is the list index at insertion and Mcid the
                    // id in force now.
                    _glyphs.Add(new TextGlyph
                    {
                        Ink = ink,
                        Text = glyph.Text,

                        X0 = s.X,
                        Y0 = s.Y,
                        X1 = end.X,
                        Y1 = end.Y,
                        DirX = horizontalX,
                        DirY = horizontalY,
                        FontSize = fontSize,
                        SpaceWidth = decoder.SpaceWidth * fontSize * gs.HorizontalScale,
                        FontName = font,
                        Bounds = new PdfRectangle(
                            Math.Min(Math.Min(startBelowX, endBelowX), Math.Min(startAboveX, endAboveX)),
                            Math.Min(Math.Min(startBelowY, endBelowY), Math.Min(startAboveY, endAboveY)),
                            Math.Max(Math.Max(startBelowX, endBelowX), Math.Max(startAboveX, endAboveX)),
                            Math.Max(Math.Max(startBelowY, endBelowY), Math.Max(startAboveY, endAboveY))),
                        Order = _glyphs.Count,
                        Mcid = _mcid,
                        Bold = bold,
                        Italic = italic,
                        Fill = gs.Fill,
                        Stroke = gs.Stroke,
                        RenderingMode = gs.RenderingMode
                    });
                }
            }

            // The advance is applied in text space before the CTM, so Tc, Tw and Th move where the
            // next glyph starts but not this glyph's end point.
            tm = Matrix.Translate(width, 0).Multiply(tm);
        }
    }
}
