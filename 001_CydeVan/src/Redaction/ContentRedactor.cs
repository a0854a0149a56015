/*
 * Rewrites a PDF content stream so that text glyphs, images, inline images and painted paths lying
 * inside the redaction rectangles are removed or blanked. Rewrite walks the parsed operators while
 * tracking the graphics state and the text matrices. Most operators are copied through
 * WriteOperation, text-showing operators go to WriteText, Do goes to RedactXObject, and path
 * construction is buffered until its painting operator decides the outcome. Form XObjects are
 * rewritten recursively with a depth counter, and changed forms or blanked images are added to the
 * document under fresh names written into the caller's resources dictionary. Counts of every
 * removal and change accumulate on the shared result object.
 */
using CydeVan.Content;
using CydeVan.Filters;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.IO;
using CydeVan.Objects;
using CydeVan.Text;

namespace CydeVan.Redaction;

/// <summary>
/// The areas are compared with coordinates already mapped by the matrix given to Rewrite, so they
/// must be in the same space that matrix maps into; the result object is mutated by every call.
/// </summary>
internal sealed class ContentRedactor(
    PdfDocument document,
    List<PdfRectangle> areas,
    RedactionOptions options,
    RedactionResult result)
{
    private readonly PdfDocument _document = document;
    private readonly List<PdfRectangle> _areas = areas;
    private readonly RedactionOptions _options = options;
    private readonly RedactionResult _result = result;
    /// <summary>
    /// Keyed by reference identity, so the same font dictionary object reuses one decoder, while
    /// two separate dictionaries with equal contents each get their own.
    /// </summary>
    private readonly Dictionary<PdfDictionary, FontDecoder?> _decoders = new(ReferenceEqualityComparer.Instance);
    private readonly PdfObjectSerializer _serializer = new();

    /// <summary>
    /// Returns the rewritten stream bytes; ctm is the matrix in effect when this stream starts, and
    /// depth counts how many forms enclose it.
    /// </summary>
    public byte[] Rewrite(byte[] content, PdfDictionary? resources, Matrix ctm, int depth)
    {
        var output = new MemoryStream();
        var state = new State { Ctm = ctm };
        var stack = new Stack<State>();
        var tm = Matrix.Identity;
        var tlm = Matrix.Identity;
        // Points are stored already mapped through the CTM current when each construction operator
        // is read, so a later cm does not move them.
        var pendingPoints = new List<(double X, double Y)>();
        var pendingOperations = new List<ContentOperation>();
        // A name goes into replacedXObjects when a Do for it was rewritten or dropped (forms and
        // images alike), and into usedXObjects when a Do is still emitted for it; together they
        // decide the cleanup below.
        var usedXObjects = new HashSet<PdfName>();
        var replacedXObjects = new HashSet<PdfName>();
        foreach (var op in ContentParser.Parse(content))
        {
            var operands = op.Operands;
            switch (op.Operator)
            {
                case "q":
                    // State is a class, so a clone is pushed; otherwise later changes to state
                    // would also change the saved entry.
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
                        var matrix = new Matrix(Num(operands, 0), Num(operands, 1), Num(operands, 2),
                            Num(operands, 3), Num(operands, 4), Num(operands, 5));
                        // The new matrix is premultiplied, so cm operands act in the coordinate
                        // system that existed before them.
                        state.Ctm = matrix.Multiply(state.Ctm);
                    }
                    break;

                case "BT":
                    // Tm and Tlm live outside State, so q and Q do not save or restore them; BT is
                    // their only reset.
                    tm = tlm = Matrix.Identity;
                    break;

                case "Tf":
                    if (operands.Count >= 2)
                    {
                        // A font name missing from the Font resources leaves Font null, and text
                        // shown with it is then copied without any glyph check.
                        state.Font = operands[0] is PdfName font ? resources?.GetDictionary(PdfName.Font)?.GetDictionary(font) : null;
                        state.FontSize = Num(operands, 1);
                    }
                    break;

                case "Tc": state.CharSpacing = Num(operands, 0); break;
                case "Tw": state.WordSpacing = Num(operands, 0); break;
                // Tz is given as a percentage: 50 Tz gives a scale of 0.5.
                case "Tz": state.HorizontalScale = Num(operands, 0) / 100.0; break;
                case "TL": state.Leading = Num(operands, 0); break;
                case "Ts": state.Rise = Num(operands, 0); break;

                case "Td":
                    tlm = Matrix.Translate(Num(operands, 0), Num(operands, 1)).Multiply(tlm);
                    tm = tlm;
                    break;

                case "TD":
                    // TD also sets leading to minus its vertical operand: 0 -14 TD gives a leading
                    // of 14.
                    state.Leading = -Num(operands, 1);
                    tlm = Matrix.Translate(Num(operands, 0), Num(operands, 1)).Multiply(tlm);
                    tm = tlm;
                    break;

                case "Tm":
                    if (operands.Count >= 6)
                    {
                        tm = tlm = new Matrix(Num(operands, 0), Num(operands, 1), Num(operands, 2),
                            Num(operands, 3), Num(operands, 4), Num(operands, 5));
                    }
                    break;

                case "T*":
                    tlm = Matrix.Translate(0, -state.Leading).Multiply(tlm);
                    tm = tlm;
                    break;

                case "Tj":
                case "TJ":
                case "\"":
                case "'":
                    WriteText(output, op, state, ref tm, ref tlm);
                    // WriteText writes either the original operator or its replacement, so the
                    // shared write at the end of the loop must be skipped.
                    continue;

                case "Do":
                    if (operands.Count < 1 || operands[0] is not PdfName xobjectName)
                    {
                        break;
                    }
                    var xobject = resources?.GetDictionary(PdfName.XObject)?.GetStream(xobjectName);
                    if (xobject is null)
                    {
                        break;
                    }
                    // The result is the same name when nothing changed, a new name when a
                    // replacement was made, or null when the object is removed and its Do dropped.
                    var replacement = RedactXObject(xobjectName, xobject, resources, state.Ctm, depth);
                    if (replacement != xobjectName)
                    {
                        replacedXObjects.Add(xobjectName);
                    }
                    if (replacement is not null)
                    {
                        usedXObjects.Add(replacement);
                        WriteOp(output, "Do", replacement);
                    }
                    continue;

                case "BI":
                    // Inline images are never partially blanked; any overlap of their unit square
                    // with an area removes the whole image.
                    if (op.InlineImage is not null && Covered(UnitSquare(state.Ctm)) != Coverage.None)
                    {
                        _result.ImagesRemoved++;
                        continue;
                    }
                    break;

                case "l":
                case "m":
                    if (operands.Count >= 2)
                    {
                        pendingPoints.Add(state.Ctm.Transform(Num(operands, 0), Num(operands, 1)));
                    }
                    pendingOperations.Add(op);
                    continue;

                case "c":
                    if (operands.Count >= 6)
                    {
                        // c carries three coordinate pairs, while v and y below carry two because
                        // one control point is implied.
                        for (var i = 0; i < 6; i += 2)
                        {
                            pendingPoints.Add(state.Ctm.Transform(Num(operands, i), Num(operands, i + 1)));
                        }
                    }
                    pendingOperations.Add(op);
                    continue;

                case "v":
                case "y":
                    if (operands.Count >= 4)
                    {
                        for (var i = 0; i < 4; i += 2)
                        {
                            pendingPoints.Add(state.Ctm.Transform(Num(operands, i), Num(operands, i + 1)));
                        }
                    }
                    pendingOperations.Add(op);
                    continue;

                case "re":
                    if (operands.Count >= 4)
                    {
                        var (x, y) = (Num(operands, 0), Num(operands, 1));
                        var (w, h) = (Num(operands, 2), Num(operands, 3));
                        // All four corners are transformed because a rotated or skewed CTM can
                        // make any corner the extreme one.
                        pendingPoints.Add(state.Ctm.Transform(x, y));
                        pendingPoints.Add(state.Ctm.Transform(x + w, y));
                        pendingPoints.Add(state.Ctm.Transform(x, y + h));
                        pendingPoints.Add(state.Ctm.Transform(x + w, y + h));
                    }
                    pendingOperations.Add(op);
                    continue;

                // Clip and close operators are buffered so they keep their order relative to the
                // construction operators around them.
                case "W*":
                case "W":
                case "h":
                    pendingOperations.Add(op);
                    continue;

                case "f*":
                case "B*":
                case "b*":
                case "B":
                case "F":
                case "S":
                case "b":
                case "f":
                case "n":
                case "s":
                    // The buffered construction and clip operators are always written, so a
                    // clipping path still takes effect even when its paint is dropped.
                    foreach (var buffered in pendingOperations)
                    {
                        WriteOperation(output, buffered);
                    }
                    // Only a path lying fully inside one area is dropped, and its paint is
                    // replaced by n; for example, a rectangle spanning 10 to 20 inside an area
                    // spanning 0 to 100 loses its f, while a path that only crosses an area is
                    // kept whole.
                    var drop = op.Operator != "n" && _options.RemoveVectorGraphics &&
                               pendingPoints.Count > 0 && Covered(Bounds(pendingPoints)) == Coverage.Full;
                    if (drop)
                    {
                        _result.PathsRemoved++;
                        output.Write("n\n"u8);
                    }
                    else
                    {
                        WriteOperation(output, op);
                    }
                    pendingPoints.Clear();
                    pendingOperations.Clear();
                    continue;
            }

            WriteOperation(output, op);
        }
        // Construction operators not followed by any painting operator are written unchanged at
        // the end.
        foreach (var buffered in pendingOperations)
        {
            WriteOperation(output, buffered);
        }

        // Drop form XObjects of this scope that are no longer drawn anywhere in it.
        var xobjects = resources?.GetDictionary(PdfName.XObject);
        // A replaced name is deleted from this scope's XObject dictionary only if no Do in this
        // stream still draws it under that name.
        if (xobjects is not null)
        {
            foreach (var name in replacedXObjects)
            {
                if (!usedXObjects.Contains(name))
                {
                    xobjects.Remove(name);
                }
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Decodes each string into glyphs, advances the text matrix glyph by glyph, and drops the
    /// bytes of covered glyphs. A TJ number equal to each removed advance is inserted in its place,
    /// so the remaining glyphs keep their positions. gs is the live State object, so changes made
    /// by the " operator persist after this call.
    /// </summary>
    private void WriteText(MemoryStream output, ContentOperation op, State gs, ref Matrix tm, ref Matrix tlm)
    {
        var operands = op.Operands;
        var prefix = new List<string>();
        var items = new List<PdfObject>();
        switch (op.Operator)
        {
            case "Tj":
                if (operands.Count >= 1)
                {
                    items.Add(operands[0]);
                }
                break;

            case "'":
                // The replacement is a TJ, which does not move to the next line, so a T* is
                // written in front to keep the move made by the ' operator.
                tlm = Matrix.Translate(0, -gs.Leading).Multiply(tlm);
                tm = tlm;
                prefix.Add("T*");
                if (operands.Count >= 1)
                {
                    items.Add(operands[^1]);
                }
                break;

            case "\"":
                if (operands.Count >= 3)
                {
                    // The " operator takes word spacing, character spacing and then the string;
                    // the new spacings are re-emitted as Tw and Tc before the TJ.
                    gs.WordSpacing = Num(operands, 0);
                    gs.CharSpacing = Num(operands, 1);
                    prefix.Add(PdfNumber.FormatReal(gs.WordSpacing) + " Tw");
                    prefix.Add(PdfNumber.FormatReal(gs.CharSpacing) + " Tc");
                }
                tlm = Matrix.Translate(0, -gs.Leading).Multiply(tlm);
                tm = tlm;
                prefix.Add("T*");
                if (operands.Count >= 1)
                {
                    items.Add(operands[^1]);
                }
                break;

            default: // TJ
                if (operands.Count >= 1 && operands[0] is PdfArray array)
                {
                    items.AddRange(array);
                }
                break;
        }

        // Without a decoder, strings are copied unchanged and no glyph in them can be removed.
        var decoder = GetDecoder(gs.Font);
        var adjusted = new PdfArray();
        var changed = false;
        var adjust = 0.0;
        foreach (var item in items)
        {
            if (item is PdfNumber number)
            {
                // A TJ number moves the text left by n/1000 of the font size times the horizontal
                // scale: -500 at size 12 and scale 1 moves it right by 6. It is also carried into
                // adjust, so the number is written again in the output.
                tm = Matrix.Translate(-number.Value / 1000.0 * gs.FontSize * gs.HorizontalScale, 0).Multiply(tm);
                adjust += number.Value;
                continue;
            }
            if (item is not PdfString str)
            {
                continue;
            }
            if (decoder is null)
            {
                FlushAdjust(adjusted, ref adjust);
                adjusted.Add(str);
                continue;
            }
            var kept = new List<byte>();
            var offset = 0;
            foreach (var glyph in decoder.Decode(str.Bytes))
            {
                // Advance per glyph: (width × font size + Tc, plus Tw for a single-byte space) ×
                // horizontal scale; a width of 0.5 at size 10 with no spacing and scale 1 gives 5.
                var tx = (glyph.Width * gs.FontSize + gs.CharSpacing +
                    (glyph.IsSingleByteSpace ? gs.WordSpacing : 0)) * gs.HorizontalScale;
                bool removed = IsGlyphRedacted(glyph, gs, tm, tx);
                // The byte length is clamped to what remains of the string, so the copy below
                // cannot read past its end.
                var rawLength = Math.Min(glyph.Length, str.Bytes.Length - offset);
                if (removed)
                {
                    changed = true;
                    _result.GlyphsRemoved++;
                    // The bytes kept so far are closed off as their own string, so the gap for the
                    // removed glyph falls between them and the next run.
                    if (kept.Count > 0)
                    {
                        FlushAdjust(adjusted, ref adjust);
                        adjusted.Add(new PdfString(kept.ToArray(), str.IsHex));
                        kept.Clear();
                    }
                    if (gs.FontSize != 0 && gs.HorizontalScale != 0)
                    {
                        // Converts the removed advance back into TJ units; tx 5 at size 10 and
                        // scale 1 subtracts 500, and -500 moves the next glyph right by 5. With a
                        // zero size or scale no gap is added.
                        adjust -= tx * 1000.0 / (gs.FontSize * gs.HorizontalScale);
                    }
                }
                else
                {
                    if (kept.Count == 0)
                    {
                        // Pending adjustments are flushed before a new kept run starts, so each
                        // number sits just ahead of the string it shifts.
                        FlushAdjust(adjusted, ref adjust);
                    }
                    kept.AddRange(str.Bytes.AsSpan(offset, rawLength).ToArray());
                }
                offset += rawLength;
                // The text matrix advances for kept and removed glyphs alike, so later glyphs are
                // tested at their true positions.
                tm = Matrix.Translate(tx, 0).Multiply(tm);
            }
            if (kept.Count > 0)
            {
                FlushAdjust(adjusted, ref adjust);
                adjusted.Add(new PdfString(kept.ToArray(), str.IsHex));
            }
        }

        // When nothing was removed, the original operator is re-serialized as it was, including
        // any line move made by ' or ".
        if (!changed)
        {
            WriteOperation(output, op);
            return;
        }
        foreach (var line in prefix)
        {
            output.Write(System.Text.Encoding.ASCII.GetBytes(line + "\n"));
        }
        // A trailing adjustment stands in for glyphs removed at the end, so text shown after this
        // operator stays where it was.
        FlushAdjust(adjusted, ref adjust);
        WriteOp(output, "TJ", adjusted);
    }

    /// <summary>
    /// Values within 1e-6 of zero are dropped and others are rounded to three decimals; the
    /// accumulator is always reset to zero.
    /// </summary>
    private static void FlushAdjust(PdfArray array, ref double adjust)
    {
        if (Math.Abs(adjust) > 1e-6)
        {
            array.Add(new PdfNumber(Math.Round(adjust, 3)));
        }
        adjust = 0;
    }

    /// <summary>
    /// A glyph counts as covered when the overlap with the rectangle's actual area is large
    /// enough; bounding-box overlap alone removes glyphs that only nearly touch the mark.
    /// </summary>
    private bool IsGlyphRedacted(DecodedGlyph glyph, State gs, Matrix tm, double tx)
    {
        // The rendering matrix is Tm followed by the CTM. The box spans the glyph's advance and
        // runs from 0.25 below to 0.85 above the baseline, shifted by the rise; at size 10 with no
        // rise, that is -2.5 to 8.5 in text space.
        var rendering = tm.Multiply(gs.Ctm);
        var size = gs.FontSize;
        // When spacing cancels the advance to near zero, the plain glyph width is used so the box
        // keeps some width.
        var advance = Math.Abs(tx) > 1e-6 ? tx : glyph.Width * size * gs.HorizontalScale;
        var box = Bounds(new[]
        {
            rendering.Transform(0, gs.Rise - 0.25 * size),
            rendering.Transform(advance, gs.Rise - 0.25 * size),
            rendering.Transform(0, gs.Rise + 0.85 * size),
            rendering.Transform(advance, gs.Rise + 0.85 * size),
        });
        var boxArea = box.Width * box.Height;
        // A box with no area cannot be measured by overlap, so its center point is tested against
        // each area instead.
        if (boxArea <= 1e-9)
        {
            var cx = box.Left + box.Width / 2;
            var cy = box.Bottom + box.Height / 2;
            return _areas.Any(a => cx >= a.Left && cx <= a.Right && cy >= a.Bottom && cy <= a.Top);
        }
        foreach (var redactedArea in _areas)
        {
            var w = Math.Min(redactedArea.Right, box.Right) - Math.Max(redactedArea.Left, box.Left);
            var h = Math.Min(redactedArea.Top, box.Top) - Math.Max(redactedArea.Bottom, box.Bottom);
            // With a threshold of 0.5, a 5 by 11 box (area 55) needs at least 27.5 square units
            // inside a single area; overlaps with separate areas are not added together.
            if (w > 0 && h > 0 && w * h >= boxArea * _options.GlyphOverlapThreshold)
            {
                return true;
            }
        }
        return false;
    }

    private FontDecoder? GetDecoder(PdfDictionary? font)
    {
        if (font is null)
        {
            return null;
        }
        if (!_decoders.TryGetValue(font, out var decoder))
        {
            decoder = new FontDecoder(font);
            _decoders[font] = decoder;
        }
        return decoder;
    }

    /// <summary>
    /// Returns the original name when nothing changes, null to remove the object, or a new name for
    /// the replacement.
    /// </summary>
    private PdfName? RedactXObject(PdfName name, PdfStream xobject, PdfDictionary? resources, Matrix ctm, int depth)
    {
        if (xobject.GetName(PdfName.Subtype) == PdfName.Image)
        {
            // An image fills the unit square of the CTM current at its Do.
            var coverage = Covered(UnitSquare(ctm));
            if (coverage == Coverage.None)
            {
                return name;
            }
            if (coverage == Coverage.Full)
            {
                _result.ImagesRemoved++;
                return null;
            }
            var blanked = BlankImage(xobject, ctm);
            if (blanked is null)
            {
                _result.ImagesRemoved++;
                _result.AddWarning($"Image /{name.Value} could not be decoded for partial redaction and was removed completely.");
                return null;
            }
            _result.ImagesModified++;
            // The blanked copy becomes a new document object; the original image stream is left as
            // it is.
            return AddXObject(resources, _document.AddObject(blanked));
        }

        // Other subtypes, and forms more than eight levels deep, are passed through unchanged,
        // which ends the recursion.
        if (xobject.GetName(PdfName.Subtype) != PdfName.Form || depth > 8)
        {
            return name;
        }
        var matrix = xobject.GetArray(PdfName.Get("Matrix"));
        // A form's Matrix is applied before the caller's CTM; without one, the form uses the
        // caller's CTM.
        var childCtm = matrix is { Count: 6 }
            ? new Matrix(matrix.GetDouble(0), matrix.GetDouble(1), matrix.GetDouble(2),
                matrix.GetDouble(3), matrix.GetDouble(4), matrix.GetDouble(5)).Multiply(ctm)
            : ctm;
        var bbox = xobject.GetRectangle(PdfName.BBox);
        if (bbox is { } box)
        {
            var bounds = Bounds(new[]
            {
                childCtm.Transform(box.Left, box.Bottom), childCtm.Transform(box.Right, box.Bottom),
                childCtm.Transform(box.Left, box.Top), childCtm.Transform(box.Right, box.Top),
            });
            // Only a BBox lying wholly outside every area skips the form; a form without a BBox is
            // always rewritten.
            if (Covered(bounds) == Coverage.None)
            {
                return name;
            }
        }

        // Length, Filter and DecodeParms describe the old bytes, so they are not copied onto the
        // new stream.
        var copy = new PdfStream(Array.Empty<byte>(), true);
        foreach (var (key, value) in xobject)
        {
            if (key != PdfName.Length && key != PdfName.Filter && key != PdfName.DecodeParms)
            {
                copy[key] = value.Clone();
            }
        }
        // The form's own resources, or else the caller's, are cloned, so replacements made while
        // rewriting this form do not alter a dictionary that other pages or forms may still use.
        var formResources = (xobject.GetDictionary(PdfName.Resources) ?? resources)?.Clone() as PdfDictionary
            ?? new PdfDictionary();
        copy[PdfName.Resources] = formResources;
        // The four counters are summed before and after the nested rewrite; an unchanged sum means
        // nothing inside was removed, so the original form is kept and the copy discarded.
        var before = _result.GlyphsRemoved + _result.ImagesRemoved + _result.ImagesModified + _result.PathsRemoved;
        var rewritten = Rewrite(xobject.GetBytes(), formResources, childCtm, depth + 1);
        if (_result.GlyphsRemoved + _result.ImagesRemoved + _result.ImagesModified + _result.PathsRemoved == before)
        {
            return name;
        }
        copy.SetBytes(rewritten);
        return AddXObject(resources, _document.AddObject(copy));
    }

    /// <summary>
    /// Expects a non-null resources dictionary, creates its XObject dictionary if needed, and picks
    /// the first unused name of the form Rd1, Rd2 and so on.
    /// </summary>
    private static PdfName AddXObject(PdfDictionary? resources, PdfReference reference)
    {
        var xobjects = resources!.GetDictionary(PdfName.XObject);
        if (xobjects is null)
        {
            resources[PdfName.XObject] = xobjects = new PdfDictionary();
        }
        for (var i = 1;; i++)
        {
            var candidate = PdfName.Get("Rd" + i);
            if (!xobjects.ContainsKey(candidate))
            {
                xobjects[candidate] = reference;
                return candidate;
            }
        }
    }

    /// <summary>
    /// Builds a decoded replacement for a partially covered image by
    /// rewriting the raw samples. Returns null when the image cannot be handled.
    /// </summary>
    private PdfStream? BlankImage(PdfStream image, Matrix ctm)
    {
        var width = image.GetInt(PdfName.Get("Width"));
        var height = image.GetInt(PdfName.Get("Height"));
        var asMask = image.GetBool(PdfName.Get("ImageMask"));
        byte[] samples;
        int components;
        PdfObject? outputColorSpace = null;
        var bits = 0;
        if (ImageDecoder.IsJpx(image))
        {
            // JPX images that are masks, carry SMaskInData, or have no valid size are refused and
            // are then removed whole by the caller.
            if (asMask || image.GetInt(PdfName.Get("SMaskInData")) != 0 || width <= 0 || height <= 0)
            {
                return null;
            }
            PdfLimits.Current.CheckImage(width, height);
            if (ImageDecoder.DecodeJpxSamples(image, width, height) is (var jpxSamples, var jpxComponents, var jpxSpace, _))
            {
                samples = jpxSamples;
                components = jpxComponents;
                outputColorSpace = jpxSpace;
                bits = 8;
            }
            else
            {
                return null;
            }
        }
        else
        {
            try
            {
                // A non-null filter out-value means the samples are not fully decoded, so the
                // image is not handled.
                samples = StreamFilters.DecodeImage(image.RawBytes, image, out var imageFilter);
                if (imageFilter is not null)
                {
                    return null;
                }
            }
            catch (PdfException)
            {
                return null;
            }
            // A stencil mask is treated as one 1-bit component; an unknown colour space gives -1
            // components and is refused below.
            bits = asMask ? 1 : image.GetInt(PdfName.BitsPerComponent, 8);
            components = asMask ? 1 : ColorComponents(image.Get(PdfName.ColorSpace));
        }
        // Only 1, 8 and 16 bits per component are handled, so 2- and 4-bit images are refused.
        if (width <= 0 || height <= 0 || components <= 0 || bits is not (1 or 8 or 16))
        {
            return null;
        }

        // The sample layout is known, so partially covered areas can actually be erased.
        var bytesPerComponent = bits / 8;
        // Rows are padded to whole bytes: a width of 10 with one 1-bit component gives (10 + 7) /
        // 8 = 2 bytes per row.
        var rowLength = ((long)width * components * bits + 7) / 8;
        if (rowLength * height > samples.Length)
        {
            return null;
        }
        // The inverse maps page coordinates back into the image's unit square; a singular CTM
        // refuses the image.
        if (!Invert(ctm, out var inverse))
        {
            return null;
        }
        // A stencil mask's erased pixels get the bit value that leaves the page unpainted: 1 under
        // the default Decode, 0 when Decode starts with 1.
        var paintsOne = asMask && image.GetArray(PdfName.Decode) is { Count: >= 2 } decode && decode.GetDouble(0) == 1.0;
        var paint = (byte)(paintsOne ? 0 : 255);
        var cmyk = components == 4;
        foreach (var area in _areas)
        {
            var corners = new[]
            {
                inverse.Transform(area.Left, area.Bottom), inverse.Transform(area.Right, area.Bottom),
                inverse.Transform(area.Left, area.Top), inverse.Transform(area.Right, area.Top),
            };
            // Each area's corners become a clamped pixel range. y is flipped because the first row
            // is the top of the unit square: unit y from 0.75 to 1 at height 100 covers rows 0 to
            // 25.
            var minX = Math.Clamp((int)Math.Floor(corners.Min(p => p.X) * width), 0, width);
            var maxX = Math.Clamp((int)Math.Ceiling(corners.Max(p => p.X) * width), 0, width);
            var minY = Math.Clamp((int)Math.Floor((1 - corners.Max(p => p.Y)) * height), 0, height);
            var maxY = Math.Clamp((int)Math.Ceiling((1 - corners.Min(p => p.Y)) * height), 0, height);
            for (var y = minY; y < maxY; y++)
            {
                var row = y * rowLength;
                for (var x = minX; x < maxX; x++)
                {
                    if (bits == 1)
                    {
                        var bitIndex = (long)x * components;
                        for (var c = 0; c < components; c++, bitIndex++)
                        {
                            // Bits are addressed from the most significant bit of each byte; 1-bit
                            // samples that are not a mask are cleared to 0.
                            ref var b = ref samples[row + bitIndex / 8];
                            var mask = (byte)(0x80 >> (int)(bitIndex % 8));
                            b = (asMask && paint != 0 ? (byte)(b | mask) : (byte)(b & ~mask));
                        }
                        continue;
                    }
                    var sample = row + x * (long)components * bytesPerComponent;
                    for (var b = 0; b < components * bytesPerComponent; b++)
                    {
                        // Samples of 8 or 16 bits are zeroed, except the fourth CMYK component,
                        // which is set to 255.
                        samples[sample + b] = cmyk && b / bytesPerComponent == 3 ? (byte)255 : (byte)0;
                    }
                }
            }
        }

        var replacement = new PdfStream(Array.Empty<byte>(), true);
        foreach (var (key, value) in image)
        {
            if (key != PdfName.Length && key != PdfName.Filter && key != PdfName.DecodeParms)
            {
                replacement[key] = value.Clone();
            }
        }
        if (outputColorSpace is not null)
        {
            // The decoded JPEG2000 samples are plain 8-bit values in the JP2 image
            // colour space; an indexed or low-bit-depth declaration would reinterpret
            // them, and the JPX decode array does not describe this buffer.
            replacement.Set(PdfName.BitsPerComponent, 8);
            replacement[PdfName.ColorSpace] = outputColorSpace.Clone();
            replacement.Remove(PdfName.Decode);
            replacement.Remove(PdfName.Get("SMaskInData"));
        }
        // The stream is given the decoded samples; its Filter and DecodeParms were left out of the
        // copy above.
        replacement.SetBytes(samples);
        return replacement;
    }

    /// <summary>Component count of an image color space, or -1 when it cannot be known.</summary>
    private static int ColorComponents(PdfObject? colorSpace)
    {
        // Returns -1 for anything not recognised, which makes BlankImage refuse the image.
        // ICCBased reads N from its profile stream, Indexed counts as one component because its
        // samples are palette indices, and DeviceN counts its colorant names.
        switch (colorSpace?.Resolve())
        {
            case PdfName name:
                return name.Value switch
                {
                    "DeviceGray" or "G" or "CalGray" => 1,
                    "DeviceRGB" or "RGB" or "Lab" or "CalRGB" => 3,
                    "DeviceCMYK" or "CMYK" => 4,
                    _ => -1,
                };
            case PdfArray array when array.Count > 0 && array[0].Resolve() is PdfName family:
                return family.Value switch
                {
                    "ICCBased" => (array.Count > 1 ? (array[1].Resolve() as PdfStream)?.GetInt(PdfName.N, -1) : null) ?? -1,
                    "Indexed" or "I" or "Separation" => 1,
                    "CalGray" => 1,
                    "CalRGB" or "Lab" => 3,
                    "DeviceN" => array.Count > 1 && array[1].Resolve() is PdfArray names ? names.Count : -1,
                    _ => -1,
                };
            default:
                return -1;
        }
    }

    private enum Coverage { None, Partial, Full }

    /// <summary>
    /// Full needs the box to fit inside a single area within a 0.01 tolerance, so a box spread over
    /// two adjacent areas is only Partial.
    /// </summary>
    private Coverage Covered(PdfRectangle box)
    {
        var any = false;
        foreach (var area in _areas)
        {
            const double eps = 0.01;
            if (box.Left >= area.Left - eps && box.Right <= area.Right + eps &&
                box.Bottom >= area.Bottom - eps && box.Top <= area.Top + eps)
            {
                return Coverage.Full;
            }
            // Boxes with zero width or height also get an inclusive edge test, so a line lying
            // along an area's edge still counts as touching.
            if (PdfRedactor.Intersects(area, box) || (box.Width == 0 || box.Height == 0) &&
                box.Left <= area.Right && box.Right >= area.Left && box.Bottom <= area.Top && box.Top >= area.Bottom)
            {
                any = true;
            }
        }
        return any ? Coverage.Partial : Coverage.None;
    }

    private static PdfRectangle UnitSquare(Matrix ctm) => Bounds(new[]
    {
        ctm.Transform(0, 0), ctm.Transform(1, 0), ctm.Transform(0, 1), ctm.Transform(1, 1),
    });

    private static PdfRectangle Bounds(IReadOnlyCollection<(double X, double Y)> points) => new(
        points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    /// <summary>
    /// Inverts the 2×3 affine matrix; a determinant below 1e-12, such as an image scaled to zero
    /// width, returns false with the identity.
    /// </summary>
    private static bool Invert(Matrix m, out Matrix inverse)
    {
        var det = m.A * m.D - m.B * m.C;
        if (Math.Abs(det) < 1e-12)
        {
            inverse = Matrix.Identity;
            return false;
        }
        inverse = new Matrix(m.D / det, -m.B / det, -m.C / det, m.A / det,
            (m.C * m.F - m.D * m.E) / det, (m.B * m.E - m.A * m.F) / det);
        return true;
    }

    /// <summary>
    /// A missing or non-numeric operand reads as 0.
    /// </summary>
    private static double Num(IReadOnlyList<PdfObject> operands, int index)
        => index < operands.Count && operands[index] is PdfNumber number ? number.Value : 0;

    private void WriteOp(MemoryStream output, string op, PdfObject operand)
    {
        // Writes the operand and then the operator on one line, which is how a rebuilt TJ or Do is
        // emitted.
        _serializer.Write(operand, new PdfOutput(output, 0));
        output.Write(System.Text.Encoding.ASCII.GetBytes(" " + op + "\n"));
    }

    /// <summary>
    /// Re-serializes any operator from its parsed operands. Inline images are written back with
    /// their dictionary entries except Length, and their raw data is placed between ID and EI.
    /// </summary>
    private void WriteOperation(MemoryStream output, ContentOperation op)
    {
        if (op.Operator == "BI" && op.InlineImage is { } image)
        {
            output.Write("BI"u8);
            foreach (var (key, value) in image)
            {
                if (key == PdfName.Length)
                {
                    continue;
                }
                output.WriteByte((byte)' ');
                _serializer.Write(key, new PdfOutput(output, 0));
                output.WriteByte((byte)' ');
                _serializer.Write(value, new PdfOutput(output, 0));
            }
            output.Write(" ID "u8);
            output.Write(image.RawBytes);
            output.Write("\nEI\n"u8);
            return;
        }
        foreach (var operand in op.Operands)
        {
            _serializer.Write(operand, new PdfOutput(output, 0));
            output.WriteByte((byte)' ');
        }
        output.Write(System.Text.Encoding.Latin1.GetBytes(op.Operator));
        output.WriteByte((byte)'\n');
    }

    /// <summary>
    /// Holds only the state that q and Q save and restore; FontSize and HorizontalScale start at 1,
    /// and the text matrices are kept separately.
    /// </summary>
    private sealed class State
    {
        public Matrix Ctm = Matrix.Identity;
        public PdfDictionary? Font;
        public double FontSize = 1;
        public double CharSpacing;
        public double WordSpacing;
        public double HorizontalScale = 1;
        public double Leading;
        public double Rise;

        public State Clone() => (State)MemberwiseClone();
    }
}
