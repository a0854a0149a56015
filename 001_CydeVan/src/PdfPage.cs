using System.Text;
using CydeVan.Content;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;
using CydeVan.Forms;
using CydeVan.Layout;
using CydeVan.Redaction;
using CydeVan.Text;

namespace CydeVan;

/// <summary>A single page of a <see cref="PdfDocument"/>.</summary>
public sealed class PdfPage : IResourceContainer
{
    // The inheritable page attributes defined by the PDF specification (7.7.3.4).
    internal static readonly PdfName[] InheritableKeys =
        [PdfName.Resources, PdfName.MediaBox, PdfName.CropBox, PdfName.Rotate];

    internal PdfPage(PdfDocument document, PdfDictionary dictionary, PdfReference? reference)
    {
        Document = document;
        Dictionary = dictionary;
        Reference = reference;
    }

    public PdfDocument Document { get; }

    public PdfDictionary Dictionary { get; }

    public PdfReference? Reference { get; }

    #region Inheritable attributes

    /// <summary>The effective value of an inheritable attribute, searching up the page tree.</summary>
    public PdfObject? GetInheritable(PdfName key)
    {
        PdfDictionary? node = Dictionary;
        // The guard caps the walk at 64 levels, so a /Parent cycle in a malformed page tree
        // returns null instead of looping forever.
        for (int guard = 0; node is not null && guard < 64; guard++)
        {
            if (node.Get(key) is { } value)
            {
                return value;
            }
            node = node.GetDictionary(PdfName.Parent);
        }
        return null;
    }

    /// <summary>
    /// Copies inherited attributes missing on <see cref="Dictionary"/> onto it; a missing media box
    /// defaults to Letter.
    /// </summary>
    internal void MaterializeInheritedAttributes()
    {
        foreach (PdfName key in InheritableKeys)
        {
            if (Dictionary.ContainsKey(key))
            {
                continue;
            }
            if (GetInheritable(key) is { } value)
            {
                // A value that is an indirect object is shared through its reference. A direct
                // value is cloned, so later edits to this page do not reach the ancestor node.
                Dictionary[key] = Document.GetReference(value) ?? value.Clone();
            }
        }
        // This runs after the copy loop, so Letter is used only when neither the page nor any
        // ancestor has a media box.
        if (!Dictionary.ContainsKey(PdfName.MediaBox))
        {
            Dictionary[PdfName.MediaBox] = PdfArray.FromRectangle(PageSize.Letter);
        }
    }

    /// <summary>The full page size.</summary>
    public PdfRectangle MediaBox
    {
        get => (GetInheritable(PdfName.MediaBox) as PdfArray)?.ToRectangle() ?? PageSize.Letter;
        set => Dictionary[PdfName.MediaBox] = PdfArray.FromRectangle(value);
    }

    /// <summary>
    /// The visible area, intersected with the media box. If the two do not overlap, the stored crop box
    /// is returned as it is.
    /// </summary>
    public PdfRectangle CropBox
    {
        // When the stored crop box does not overlap the media box, Intersect returns it unchanged
        // instead of an empty rectangle.
        get => (GetInheritable(PdfName.CropBox) as PdfArray)?.ToRectangle() is { } raw
            ? Intersect(raw, MediaBox)
            : MediaBox;
        set => Dictionary[PdfName.CropBox] = PdfArray.FromRectangle(value);
    }

    public PdfRectangle TrimBox
    {
        get => Dictionary.GetRectangle(PdfName.TrimBox) ?? CropBox;
        set => Dictionary[PdfName.TrimBox] = PdfArray.FromRectangle(value);
    }

    public PdfRectangle BleedBox
    {
        get => Dictionary.GetRectangle(PdfName.BleedBox) ?? CropBox;
        set => Dictionary[PdfName.BleedBox] = PdfArray.FromRectangle(value);
    }

    public PdfRectangle ArtBox
    {
        get => Dictionary.GetRectangle(PdfName.ArtBox) ?? CropBox;
        set => Dictionary[PdfName.ArtBox] = PdfArray.FromRectangle(value);
    }

    private static PdfRectangle Intersect(PdfRectangle a, PdfRectangle b)
    {
        var r = new PdfRectangle(Math.Max(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom),
            Math.Min(a.Right, b.Right), Math.Min(a.Top, b.Top));
        // A zero or negative width or height means the boxes touch or miss each other. In that
        // case the first box is kept as it is.
        return r.Width > 0 && r.Height > 0 ? r : a;
    }

    /// <summary>The clockwise rotation in degrees: 0, 90, 180 or 270.</summary>
    public int Rotation
    {
        get
        {
            int r = (GetInheritable(PdfName.Rotate) as PdfNumber)?.IntValue ?? 0;
            // C# remainder keeps the sign of the dividend, so -90 becomes -90 here and then 270
            // after the adjustment below.
            r %= 360;
            if (r < 0)
            {
                r += 360;
            }
            // A value that is not a multiple of 90 is rounded down, for example 100 to 90 and 359
            // to 270.
            return r / 90 * 90;
        }
        set
        {
            // The value is normalised before it is checked and stored. Setting -90 stores 270, and
            // setting 450 stores 90.
            int v = value % 360;
            if (v < 0)
            {
                v += 360;
            }
            if (v % 90 != 0)
            {
                throw new ArgumentException("Rotation must be a multiple of 90.", nameof(value));
            }
            Dictionary.Set(PdfName.Rotate, v);
        }
    }

    /// <summary>The page width as displayed after rotation.</summary>
    public double Width => Rotation % 180 != 0 ? CropBox.Height : CropBox.Width;

    /// <summary>The page height as displayed after rotation.</summary>
    public double Height => Rotation % 180 != 0 ? CropBox.Width : CropBox.Height;

    #endregion

    #region Resources

    /// <summary>This page's own resource dictionary, created (as a copy of any inherited one) if missing.</summary>
    public PdfDictionary Resources
    {
        get
        {
            if (Dictionary.Get(PdfName.Resources) is PdfDictionary own)
            {
                return own;
            }
            // The inherited resources are cloned, so anything added through this page stays out of
            // the shared parent dictionary. From here on the page no longer sees later changes to
            // the parent's resources.
            PdfDictionary copy = (GetInheritable(PdfName.Resources) as PdfDictionary)?.Clone() as PdfDictionary
                ?? new PdfDictionary();
            Dictionary[PdfName.Resources] = copy;
            return copy;
        }
    }

    #endregion

    #region Content streams

    /// <summary>The page's content streams, in drawing order.</summary>
    public IReadOnlyList<PdfStream> GetContentStreams()
    {
        return Dictionary.Get(PdfName.Contents) switch
        {
            PdfStream s => [s],
            PdfArray a => a.Select(o => o.Resolve()).OfType<PdfStream>().ToArray(),
            _ => [],
        };
    }

    /// <summary>The page's content as a single byte sequence.</summary>
    public byte[] GetContentBytes()
    {
        IReadOnlyList<PdfStream> streams = GetContentStreams();
        // A single stream is returned as its own bytes without a trailing newline. Several streams
        // each get one, so two streams of 3 bytes each give 8 bytes.
        if (streams.Count == 1)
        {
            return streams[0].GetBytes();
        }
        using var buffer = new MemoryStream();
        foreach (PdfStream stream in streams)
        {
            buffer.Write(stream.GetBytes());
            // The newline stops the last token of one stream from running into the first token of
            // the next stream when the streams are joined.
            buffer.WriteByte((byte)'\n');
        }
        return buffer.ToArray();
    }

    /// <summary>Replaces the content with the given bytes.</summary>
    public void SetContent(byte[] content, bool compress = true)
    {
        var stream = new PdfStream(content, compress);
        Dictionary[PdfName.Contents] = Document.AddObject(stream);
    }

    // "q\n" and "\nQ\n": the newlines keep the wrapper operators apart from the tokens of the
    // neighbouring content streams.
    private static ReadOnlySpan<byte> SaveWrapper => "q\n"u8;

    private static ReadOnlySpan<byte> RestoreWrapper => "\nQ\n"u8;

    /// <summary>
    /// Appends content after the existing page content. When <paramref name="isolate"/> is true (the default)
    /// the existing content is wrapped so a leaked graphics-state change cannot reach the new content.
    /// </summary>
    public void AppendContent(byte[] content, bool isolate = true, bool compress = true)
    {
        PdfArray contents = GetContentArray();
        // The save and restore streams are added only once. Later appends see the leading save
        // stream through IsIsolated and go straight after the closing restore, so repeated appends
        // never nest wrappers.
        if (isolate && contents.Count > 0 && !IsIsolated(contents))
        {
            // The wrappers are stored uncompressed so that IsIsolated can compare their bytes with
            // SaveWrapper directly.
            contents.Insert(0, Document.AddObject(new PdfStream(SaveWrapper.ToArray(), false)));
            contents.Add(Document.AddObject(new PdfStream(RestoreWrapper.ToArray(), false)));
        }
        contents.Add(Document.AddObject(new PdfStream(content, compress)));
    }

    /// <summary>Prepends content before the existing page content.</summary>
    public void PrependContent(byte[] content, bool compress = true)
    {
        PdfArray contents = GetContentArray();
        // Prepended content is wrapped in q/Q, so any graphics-state change it makes ends before
        // the existing content runs.
        byte[] wrapped = [.. SaveWrapper, .. content, .. RestoreWrapper];
        contents.Insert(0, Document.AddObject(new PdfStream(wrapped, compress)));
    }

    /// <summary>
    /// Isolation is recognised only by a first stream whose bytes are exactly the save wrapper.
    /// Content that already starts with a lone "q\n" stream is therefore treated as wrapped, and no
    /// further pair is added.
    /// </summary>
    private bool IsIsolated(PdfArray contents)
    {
        return contents.Count >= 2 && contents.GetStream(0) is { } first
            && first.GetBytes().AsSpan().SequenceEqual(SaveWrapper);
    }

    private PdfArray GetContentArray()
    {
        PdfObject? contents = Dictionary[PdfName.Contents]?.Resolve();
        switch (contents)
        {
            case PdfArray a:
                // A /Contents entry that is a reference to an array is replaced by a copy of the
                // array. Inserts then change the page's own entry rather than an array object
                // that other pages may also refer to.
                if (Dictionary[PdfName.Contents] is PdfReference)
                {
                    a = (PdfArray)a.Clone();
                    Dictionary[PdfName.Contents] = a;
                }
                return a;
            case PdfStream s:
                // A direct stream is first turned into an indirect object, because the entries of
                // a content array must be references. A stream that was already referenced keeps
                // its reference.
                var wrapped = new PdfArray(Dictionary[PdfName.Contents] is PdfReference r
                    ? r : Document.AddObject(s));
                Dictionary[PdfName.Contents] = wrapped;
                return wrapped;
            // An empty array is written to the page even when nothing else is added to it later.
            default:
                var empty = new PdfArray();
                Dictionary[PdfName.Contents] = empty;
                return empty;
        }
    }

    #endregion

    #region Annotations

    /// <summary>The page's annotations in drawing order; entries that do not resolve to a dictionary are skipped.</summary>
    public IReadOnlyList<PdfAnnotation> Annotations
    {
        get
        {
            if (Dictionary.Get(PdfName.Annots) is not PdfArray annots)
            {
                return [];
            }
            var result = new List<PdfAnnotation>();
            foreach (PdfObject item in annots)
            {
                if (item.Resolve() is PdfDictionary d)
                {
                    result.Add(new PdfAnnotation(d, item as PdfReference) { Document = Document });
                }
            }
            return result;
        }
    }

    public PdfArray GetOrCreateAnnotations()
    {
        if (Dictionary.Get(PdfName.Annots) is PdfArray existing)
        {
            return existing;
        }
        var created = new PdfArray();
        Dictionary[PdfName.Annots] = created;
        return created;
    }

    /// <summary>Adds an annotation to this page.</summary>
    public PdfAnnotation AddAnnotation(PdfDictionary annotation)
    {
        annotation[PdfName.Type] = PdfName.Annot;
        // Reference is null for a page that has no indirect reference of its own, and in that case
        // /P is set to null.
        annotation[PdfName.P] = Reference; // the page the annotation is on
        PdfReference reference = Document.AddObject(annotation);
        GetOrCreateAnnotations().Add(reference);
        return new PdfAnnotation(annotation, reference) { Document = Document };
    }

    /// <summary>Removes an annotation from this page's /Annots array. Does not remove its form field.</summary>
    public bool RemoveAnnotation(PdfAnnotation annotation)
    {
        if (Dictionary.Get(PdfName.Annots) is not PdfArray annots)
        {
            return false;
        }
        for (int i = 0; i < annots.Count; i++)
        {
            // Annotations are matched by dictionary identity, not by reference number, so a
            // PdfAnnotation built from a resolved dictionary still matches. Only the first match
            // is removed.
            if (annots[i].Resolve() == annotation.Dictionary)
            {
                annots.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>Adds a clickable link that opens <paramref name="uri"/>.</summary>
    public PdfAnnotation AddLink(PdfRectangle area, string uri)
    {
        // The URI is encoded as ASCII, so any character outside ASCII is not kept as written.
        var action = new PdfDictionary { [PdfName.S] = PdfName.URI, [PdfName.URI] = new PdfString(Encoding.ASCII.GetBytes(uri)) };
        PdfDictionary link = CreateLink(area);
        link[PdfName.Get("A")] = action;
        return AddAnnotation(link);
    }

    /// <summary>
    /// Adds a clickable link that jumps to <paramref name="target"/>, another page of this document
    /// (optionally at <paramref name="top"/>).
    /// </summary>
    public PdfAnnotation AddLink(PdfRectangle area, PdfPage target, double? top = null)
    {
        if (target.Document != Document)
        {
            throw new ArgumentException("The target page must belong to the same document.", nameof(target));
        }
        PdfDictionary link = CreateLink(area);
        link[PdfName.Dest] = PdfOutline.CreateDestination(target, top);
        return AddAnnotation(link);
    }

    private static PdfDictionary CreateLink(PdfRectangle area)
    {
        var link = new PdfDictionary();
        link[PdfName.Subtype] = PdfName.Link;
        link[PdfName.Rect] = PdfArray.FromRectangle(area);
        link[PdfName.Border] = PdfArray.FromNumbers(0, 0, 0); // no border drawn
        link.Set(PdfName.F, (int)AnnotationFlags.Print);
        return link;
    }

    /// <summary>
    /// Adds a sticky-note annotation anchored at a point; viewers show the note when clicked. The icon spans
    /// <c>(x, y-20) – (x+20, y)</c>, so passing the baseline position of the text it annotates lands the note
    /// just above that text.
    /// </summary>
    public PdfAnnotation AddTextNote(double x, double y, string text,
        string? author = null, PdfColor? color = null)
    {
        PdfColor iconColor = color ?? PdfColor.Rgb(1, 0.85, 0);
        var note = new PdfDictionary();
        note[PdfName.Subtype] = PdfName.Get("Text");
        // The 20-point square hangs below y. With x = 100 and y = 700 the icon spans 100,680 to
        // 120,700.
        note[PdfName.Rect] = PdfArray.FromNumbers(x, y - 20, x + 20, y);
        note.SetText(PdfName.Contents, text);
        if (author is not null)
        {
            note.SetText(PdfName.T, author);
        }
        note[PdfName.M] = new PdfString(PdfDate.Format(DateTimeOffset.Now));
        note[PdfName.C] = PdfArray.FromNumbers(iconColor.Components);
        note.Set(PdfName.F, (int)(AnnotationFlags.Print | AnnotationFlags.NoZoom | AnnotationFlags.NoRotate));
        note[PdfName.Name] = PdfName.Get("Comment");

        SetAppearance(note, new PdfRectangle(x, y - 20, x + 20, y), canvas =>
        {
            canvas.DrawRectangle(x + 1, y - 17, 18, 16, PdfColor.Gray(0.25), iconColor, 0.8);
            canvas.MoveTo(x + 5, y - 17).LineTo(x + 4, y - 20).LineTo(x + 9, y - 17).ClosePath()
                .SetFillColor(iconColor).Fill();
            for (int i = 0; i < 3; i++)
            {
                canvas.DrawLine(x + 4, y - 5 - i * 4, x + 16, y - 5 - i * 4, PdfColor.Gray(0.25), 0.8);
            }
        });
        return AddAnnotation(note);
    }

    #endregion

    #region Content and template helpers

    /// <summary>
    /// Draws translucent diagonal text across the page — the classic "DRAFT"/"CONFIDENTIAL" stamp —
    /// relative to the crop box, so it follows the page rotation and is centred on the visible area.
    /// </summary>
    public void AddTextWatermark(string text, PdfFont? font = null, double fontSize = 60,
        PdfColor? color = null, double opacity = 0.25, double angle = 45, bool behindContent = false)
    {
        font ??= PdfStandardFont.HelveticaBold;
        PdfRectangle crop = CropBox;
        // The centre is taken from the crop box, not the media box, so the mark is centred on the
        // visible area.
        double cx = crop.Left + crop.Width / 2, cy = crop.Bottom + crop.Height / 2;
        double width = font.GetTextWidth(text, fontSize);

        using PdfCanvas canvas = GetCanvas(behindContent);
        canvas.SaveState().SetOpacity(opacity).SetFillColor(color ?? PdfColor.Gray(0.5));
        // Centre the (unrotated) baseline on the crop centre, then rotate the user space about that centre.
        canvas.Rotate(angle + Rotation, cx, cy);
        canvas.BeginText().SetFont(font, fontSize)
            .SetTextPosition(cx - width / 2, cy - font.CapHeight * fontSize / 2000)
            .ShowText(text)
            .EndText();
        canvas.RestoreState();
    }

    #endregion

    /// <summary>Adds an existing object to this page's resources and returns its unique name.</summary>
    public PdfName AddResource(PdfName category, PdfObject resource, string prefix)
        => Graphics.ResourceHelper.Add(Resources, category, resource, prefix);

    /// <summary>
    /// A canvas for drawing over this page. By default the drawing goes over the existing content;
    /// pass <c>true</c> to paint it underneath instead.
    /// </summary>
    public PdfCanvas GetCanvas(bool background = false) => new(this, background);

    #region Redaction

    /// <summary>Redacts the given areas of this page.</summary>
    public RedactionResult Redact(IEnumerable<PdfRectangle> areas, RedactionOptions? options = null)
        => PdfRedactor.Redact(this, areas, options);

    /// <summary>Marks an area for later redaction, optionally with overlay text.</summary>
    public PdfAnnotation MarkForRedaction(PdfRectangle area, string? overlayText = null)
        => PdfRedactor.MarkForRedaction(this, area, overlayText);

    #endregion

    #region Annotation markup on this page

    /// <summary>
    /// Marks text as highlighted, underlined, squiggly or struck through — the standard way to draw a reader's
    /// attention to an exact passage; the marked-up <paramref name="areas"/> are stored as /QuadPoints.
    /// </summary>
    public PdfAnnotation AddTextMarkup(TextMarkupType type,
        IEnumerable<PdfRectangle> areas, PdfColor? color = null, AnnotationOptions? options = null)
    {
        List<PdfRectangle> rects = [.. areas];
        if (rects.Count == 0)
        {
            throw new ArgumentException("At least one area is required.", nameof(areas));
        }
        // Highlights default to yellow. The other markup types default to red.
        PdfColor c = color ?? (type == TextMarkupType.Highlight ? PdfColor.Rgb(1, 0.92, 0.2) : PdfColor.Rgb(0.85, 0, 0));
        // Rect is the bounding box of all the areas, and the appearance form covers that whole
        // box.
        PdfRectangle rect = Union(rects);

        var quadPoints = new PdfArray();
        foreach (PdfRectangle area in rects)
        {
            // The corners are written in the order top-left, top-right, bottom-left, bottom-right,
            // which differs from the counter-clockwise order a full rectangle path would use.
            foreach (double v in new[] { area.Left, area.Top, area.Right, area.Top,
                area.Left, area.Bottom, area.Right, area.Bottom })
            {
                quadPoints.Add(new PdfNumber(v));
            }
        }

        PdfDictionary annotation = NewMarkup(type.ToString(), rect, c, options);
        annotation[PdfName.Get("QuadPoints")] = quadPoints;

        SetAppearance(annotation, rect, canvas =>
        {
            foreach (PdfRectangle area in rects)
            {
                double h = area.Height;
                switch (type)
                {
                    case TextMarkupType.Highlight:
                        // The Multiply blend lets the text under a highlight stay readable.
                        // Opacity is applied here, and SetAppearance does not apply it a second
                        // time for highlights.
                        canvas.SaveState().SetOpacity(options?.Opacity ?? 1, blendMode: "Multiply")
                            .SetFillColor(c).Rectangle(area).Fill().RestoreState();
                        break;
                    case TextMarkupType.Underline:
                        canvas.SetStrokeColor(c).SetLineWidth(Math.Max(0.5, h * 0.07))
                            .MoveTo(area.Left, area.Bottom + h * 0.08).LineTo(area.Right, area.Bottom + h * 0.08).Stroke();
                        break;
                    case TextMarkupType.StrikeOut:
                        canvas.SetStrokeColor(c).SetLineWidth(Math.Max(0.5, h * 0.07))
                            .MoveTo(area.Left, area.Bottom + h * 0.45).LineTo(area.Right, area.Bottom + h * 0.45).Stroke();
                        break;
                    default: // Squiggly, a zigzag under the text
                        // The zigzag runs between baseline and baseline - amp, which is
                        // area.Bottom at its lowest, so it stays inside the area. With h = 10, amp
                        // is 1.5, the minimum value.
                        double amp = Math.Max(1.5, h * 0.12), baseline = area.Bottom + amp;
                        canvas.SetStrokeColor(c).SetLineWidth(Math.Max(0.4, h * 0.05))
                            .MoveTo(area.Left, baseline);
                        bool up = false;
                        // The zigzag steps by amp. It stops at the last step that does not pass
                        // area.Right, so a short tail may remain undrawn.
                        for (double x = area.Left + amp; x <= area.Right; x += amp, up = !up)
                        {
                            canvas.LineTo(x, up ? baseline : baseline - amp);
                        }
                        canvas.Stroke();
                        break;
                }
            }
        }, highlight: type == TextMarkupType.Highlight);

        return AddAnnotation(annotation);
    }

    /// <summary>
    /// Finds every occurrence of <paramref name="text"/> on the page and highlights (or underlines/strikes
    /// it with <paramref name="type"/>) each one — annotation markup that stays anchored to the real text.
    /// </summary>
    public IReadOnlyList<PdfAnnotation> HighlightText(string text, PdfColor? color = null,
        StringComparison comparison = StringComparison.Ordinal,
        TextMarkupType type = TextMarkupType.Highlight, AnnotationOptions? options = null)
        => FindText(text, comparison).Select(r => AddTextMarkup(type, [r], color, options)).ToList();

    /// <summary>
    /// Adds a free-text annotation: a text box drawn directly on the page (not tied to a glyph like a
    /// sticky note), with its own optional background and border.
    /// </summary>
    public PdfAnnotation AddFreeText(PdfRectangle rect, string text, PdfFont? font = null,
        double fontSize = 10, PdfColor? textColor = null, PdfColor? border = null,
        PdfColor? background = null, TextAlignment alignment = TextAlignment.Left,
        AnnotationOptions? options = null)
    {
        font ??= PdfStandardFont.Helvetica;
        PdfColor color = textColor ?? PdfColor.Black;
        PdfDictionary annotation = NewMarkup("FreeText", rect, border ?? color, options, text);
        // The DA string names /Helv whatever font is passed. The colour operator is chosen by the
        // number of components: g for one, k for four, rg otherwise.
        annotation[PdfName.DA] = new PdfString($"/Helv {PdfNumber.FormatReal(fontSize)} Tf "
            + string.Join(' ', color.Components.Select(PdfNumber.FormatReal))
            + (color.Components.Length == 1 ? " g" : color.Components.Length == 4 ? " k" : " rg"));
        // The /Q values map left, centre and right to 0, 1 and 2.
        annotation.Set(PdfName.Q, alignment switch
        {
            TextAlignment.Center => 1,
            TextAlignment.Right => 2,
            _ => 0,
        });
        if (border is null)
        {
            // With no border colour given, the border width is set to 0. /C still holds the text
            // colour in that case.
            annotation[PdfName.BS] = new PdfDictionary { [PdfName.W] = new PdfNumber(0) };
        }

        SetAppearance(annotation, rect, canvas =>
        {
            if (background is { } fill)
            {
                canvas.DrawRectangle(rect.Left, rect.Bottom, rect.Width, rect.Height, null, fill);
            }
            if (border is { } edge)
            {
                // The border is inset by half a point on each side, so a 1-point stroke stays
                // inside rect.
                canvas.DrawRectangle(rect.Left + 0.5, rect.Bottom + 0.5, rect.Width - 1, rect.Height - 1, edge);
            }
            var inner = new PdfRectangle(rect.Left + 3, rect.Bottom + 2, rect.Right - 3, rect.Top - 2);
            canvas.DrawTextBox(text, font, fontSize, inner, alignment, VerticalAlignment.Top, color,
                lineSpacing: 1.15);
        });
        return AddAnnotation(annotation);
    }

    /// <summary>
    /// Stamps a text annotation — "APPROVED", "CONFIDENTIAL" and the like, drawn as a rounded frame around
    /// the text. For a fixed, in-document stamp use <see cref="AddTextWatermark"/> or draw text directly.
    /// </summary>
    public PdfAnnotation AddStamp(PdfRectangle rect, string text, PdfColor? color = null,
        AnnotationOptions? options = null, PdfFont? font = null)
    {
        PdfColor c = color ?? PdfColor.Rgb(0.8, 0.1, 0.1);
        PdfDictionary annotation = NewMarkup("Stamp", rect, c, options, options?.Contents ?? text);
        // Only letters and digits go into the /Name value, so "TOP SECRET!" becomes TopSecret. A
        // text with no such characters falls back to "Stamp".
        string identifier = new(text.Where(char.IsLetterOrDigit).ToArray());
        annotation[PdfName.Name] = PdfName.Get(identifier is { Length: > 0 } ? identifier : "Stamp");
        font ??= PdfStandardFont.HelveticaBold;

        SetAppearance(annotation, rect, canvas =>
        {
            double inset = Math.Max(1, Math.Min(rect.Width, rect.Height) * 0.06);
            canvas.SaveState().SetStrokeColor(c).SetLineWidth(inset)
                .RoundedRectangle(rect.Left + inset, rect.Bottom + inset,
                    rect.Width - 2 * inset, rect.Height - 2 * inset, inset * 3).Stroke().RestoreState();
            // The font size is whichever is smaller: 70% of the height inside the frame, or the
            // size at which the text fills the inner width. The width is measured at size 1, and
            // the Max guards an empty text against division by zero.
            double size = Math.Min((rect.Height - 4 * inset) * 0.7,
                (rect.Width - 6 * inset) / Math.Max(1, font.GetTextWidth(text, 1)));
            canvas.DrawText(text, font, size, rect.Left + rect.Width / 2,
                rect.Bottom + (rect.Height - font.CapHeight * size / 1000) / 2, c, TextAlignment.Center);
        });
        return AddAnnotation(annotation);
    }

    /// <summary>Stamps an image annotation (company chop, logo, signature picture...).</summary>
    public PdfAnnotation AddImageStamp(PdfRectangle rect, PdfImage image, AnnotationOptions? options = null)
    {
        PdfDictionary annotation = NewMarkup("Stamp", rect, null, options);
        annotation[PdfName.Name] = PdfName.Get("Image");
        SetAppearance(annotation, rect, canvas => canvas.DrawImage(image, rect));
        return AddAnnotation(annotation);
    }

    /// <summary>Ink annotation — free-hand strokes in page coordinates (e.g. a mouse signature).</summary>
    public PdfAnnotation AddInk(IEnumerable<IEnumerable<(double X, double Y)>> strokes,
        PdfColor? color = null, double lineWidth = 1.5, AnnotationOptions? options = null)
    {
        // Empty strokes are dropped before the check, so a set made only of empty strokes also
        // throws.
        List<List<(double X, double Y)>> paths = [.. strokes.Select(s => s.ToList()).Where(s => s.Count > 0)];
        if (paths.Count == 0)
        {
            throw new ArgumentException("At least one stroke is required.", nameof(strokes));
        }
        PdfColor c = color ?? PdfColor.Rgb(0, 0, 0.55);
        // The whole line width is used as the padding, which keeps the round caps inside rect with
        // room to spare.
        double padding = lineWidth;
        var rect = new PdfRectangle(
            paths.Min(p => p.Min(q => q.X)) - padding, paths.Min(p => p.Min(q => q.Y)) - padding,
            paths.Max(p => p.Max(q => q.X)) + padding, paths.Max(p => p.Max(q => q.Y)) + padding);

        PdfDictionary annotation = NewMarkup("Ink", rect, c, options);
        annotation[PdfName.Get("InkList")] = new PdfArray(paths.Select(p =>
            (PdfObject)PdfArray.FromNumbers(p.SelectMany(q => new[] { q.X, q.Y }).ToArray())));
        annotation[PdfName.BS] = new PdfDictionary { [PdfName.W] = new PdfNumber(lineWidth) };

        SetAppearance(annotation, rect, canvas =>
        {
            canvas.SetStrokeColor(c).SetFillColor(c).SetLineWidth(lineWidth)
                .SetLineCap(LineCap.Round).SetLineJoin(LineJoin.Round);
            foreach (List<(double X, double Y)> path in paths)
            {
                // A single point has no path to stroke, so it is drawn as a filled dot the width
                // of the line.
                if (path.Count == 1)
                {
                    canvas.Circle(path[0].X, path[0].Y, lineWidth / 2).Fill();
                    continue;
                }
                canvas.MoveTo(path[0].X, path[0].Y);
                for (int i = 1; i < path.Count; i++)
                {
                    canvas.LineTo(path[i].X, path[i].Y);
                }
                canvas.Stroke();
            }
        });
        return AddAnnotation(annotation);
    }

    /// <summary>A rectangle (Square) annotation.</summary>
    public PdfAnnotation AddRectangleAnnotation(PdfRectangle rect, PdfColor? stroke = null,
        PdfColor? fill = null, double lineWidth = 1, AnnotationOptions? options = null)
        => AddShape("Square", rect, stroke, fill, lineWidth, options);

    /// <summary>An ellipse (Circle) annotation.</summary>
    public PdfAnnotation AddEllipseAnnotation(PdfRectangle rect, PdfColor? stroke = null,
        PdfColor? fill = null, double lineWidth = 1, AnnotationOptions? options = null)
        => AddShape("Circle", rect, stroke, fill, lineWidth, options);

    private PdfAnnotation AddShape(string subtype, PdfRectangle rect, PdfColor? stroke, PdfColor? fill,
        double lineWidth, AnnotationOptions? options)
    {
        PdfColor color = stroke ?? PdfColor.Rgb(0.85, 0, 0);
        PdfDictionary annotation = NewMarkup(subtype, rect, color, options);
        annotation[PdfName.BS] = new PdfDictionary { [PdfName.W] = new PdfNumber(lineWidth) };
        if (fill is { } interior)
        {
            annotation[PdfName.Get("IC")] = PdfArray.FromNumbers(interior.Components);
        }
        // The shape is inset by half the line width, so the stroke stays inside rect.
        double half = lineWidth / 2;
        SetAppearance(annotation, rect, canvas =>
        {
            canvas.SetStrokeColor(color).SetLineWidth(lineWidth);
            if (fill is { } interior)
            {
                canvas.SetFillColor(interior);
            }
            if (subtype == "Square")
            {
                canvas.Rectangle(rect.Left + half, rect.Bottom + half, rect.Width - lineWidth, rect.Height - lineWidth);
            }
            else
            {
                canvas.Ellipse(rect.Left + half, rect.Bottom + half, rect.Width - lineWidth, rect.Height - lineWidth);
            }
            if (fill is not null)
            {
                canvas.FillAndStroke();
            }
            else
            {
                canvas.Stroke();
            }
        });
        return AddAnnotation(annotation);
    }

    /// <summary>A line annotation with optional arrow heads (pass <see cref="LineEnding.None"/> for plain ends).</summary>
    public PdfAnnotation AddLineAnnotation(double x1, double y1, double x2, double y2,
        PdfColor? color = null, double lineWidth = 1,
        LineEnding start = LineEnding.None, LineEnding end = LineEnding.None,
        AnnotationOptions? options = null)
    {
        PdfColor c = color ?? PdfColor.Rgb(0.85, 0, 0);
        // The arrow size grows with the line width and is never less than 6. Rect is padded by
        // this size so the heads fit inside the appearance.
        double size = Math.Max(6, lineWidth * 4);
        var rect = new PdfRectangle(Math.Min(x1, x2) - size, Math.Min(y1, y2) - size,
            Math.Max(x1, x2) + size, Math.Max(y1, y2) + size);

        PdfDictionary annotation = NewMarkup("Line", rect, c, options);
        annotation[PdfName.Get("L")] = PdfArray.FromNumbers(x1, y1, x2, y2);
        // The ending names come from the enum member names, so those names must match the PDF
        // line-ending names.
        annotation[PdfName.Get("LE")] = new PdfArray([PdfName.Get(start.ToString()), PdfName.Get(end.ToString())]);
        annotation[PdfName.BS] = new PdfDictionary { [PdfName.W] = new PdfNumber(lineWidth) };

        SetAppearance(annotation, rect, canvas =>
        {
            canvas.SetStrokeColor(c).SetFillColor(c).SetLineWidth(lineWidth)
                .SetLineCap(LineCap.Butt)
                .MoveTo(x1, y1).LineTo(x2, y2).Stroke();
            // Each direction vector points away from the other end, so both heads point outwards.
            DrawEnding(canvas, start, x1, y1, x1 - x2, y1 - y2, size);
            DrawEnding(canvas, end, x2, y2, x2 - x1, y2 - y1, size);
        });
        return AddAnnotation(annotation);
    }

    private static void DrawEnding(PdfCanvas canvas, LineEnding ending, double x, double y,
        double dx, double dy, double size)
    {
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no direction, so no ending is drawn.
        if (ending == LineEnding.None || length == 0)
        {
            return;
        }
        double ux = dx / length, uy = dy / length; // unit vector along the line, outwards
        double bx = x - ux * size, by = y - uy * size; // base of the arrow
        double px = -uy * size / 2, py = ux * size / 2; // half width perpendicular to the line

        switch (ending)
        {
            case LineEnding.OpenArrow:
                canvas.MoveTo(bx + px, by + py).LineTo(x, y).LineTo(bx - px, by - py).Stroke();
                break;
            case LineEnding.ClosedArrow:
                canvas.MoveTo(bx + px, by + py).LineTo(x, y).LineTo(bx - px, by - py)
                    .ClosePath().FillAndStroke();
                break;
            case LineEnding.Circle:
                canvas.Circle(x, y, size / 3).FillAndStroke();
                break;
            case LineEnding.Square:
                canvas.Rectangle(x - size / 3, y - size / 3, size * 2 / 3, size * 2 / 3).FillAndStroke();
                break;
        }
    }

    /// <summary>
    /// A file-attachment annotation: a paperclip on the page that hands the reader an embedded file.
    /// </summary>
    public PdfAnnotation AddFileAttachmentAnnotation(double x, double y, string fileName, byte[] data,
        string? mimeType = null, string? description = null, AnnotationOptions? options = null)
    {
        var rect = new PdfRectangle(x, y - 20, x + 14, y);
        PdfDictionary annotation = NewMarkup("FileAttachment", rect, PdfColor.Rgb(0.2, 0.2, 0.6),
            options, options?.Contents ?? description ?? fileName);
        annotation[PdfName.Name] = PdfName.Get("Paperclip");

        var embedded = new PdfStream(data);
        embedded[PdfName.Type] = PdfName.Get("EmbeddedFile");
        embedded[PdfName.Subtype] = PdfName.Get(mimeType ?? "application/octet-stream");
        var embedParams = new PdfDictionary();
        embedParams.Set(PdfName.Size, data.Length);
        embedParams[PdfName.ModDate] = new PdfString(PdfDate.Format(DateTimeOffset.Now));
        // CheckSum is the MD5 of the bytes, stored as a hex string.
        embedParams[PdfName.Get("CheckSum")] = new PdfString(System.Security.Cryptography.MD5.HashData(data), hex: true);
        embedded[PdfName.Get("Params")] = embedParams;
        PdfReference file = Document.AddObject(embedded);

        var spec = new PdfDictionary(PdfName.Get("Filespec"));
        // /F keeps only printable ASCII, replacing everything else with '_'. /UF keeps the full
        // Unicode name.
        spec[PdfName.F] = new PdfString(Encoding.ASCII.GetBytes(
            new string(fileName.Select(ch => ch >= ' ' && ch < 127 ? ch : '_').ToArray())));
        spec.SetText(PdfName.Get("UF"), fileName);
        if (description is not null)
        {
            spec.SetText(PdfName.Get("Desc"), description);
        }
        spec[PdfName.Get("AFRelationship")] = PdfName.Get("Supplement");
        // Both keys point to the same embedded stream.
        spec[PdfName.Get("EF")] = new PdfDictionary { [PdfName.F] = file, [PdfName.Get("UF")] = file };
        PdfReference specReference = Document.AddObject(spec);
        annotation[PdfName.Get("FS")] = specReference;
        // The annotation's list of associated files.
        annotation[PdfName.Get("AF")] = new PdfArray([specReference]);

        // A small paperclip glyph.
        SetAppearance(annotation, rect, canvas =>
        {
            double cx = rect.Left + 7, top = rect.Top - 4, bottom = rect.Bottom + 6, r = 3.2;
            canvas.SetStrokeColor(PdfColor.Rgb(0.2, 0.2, 0.6)).SetLineWidth(1.2).SetLineCap(LineCap.Round)
                .MoveTo(cx - r / 2, bottom).LineTo(cx - r / 2, top)
                .CurveTo(cx - r / 2, top + 3, cx + r, top + 3, cx + r, top)
                .LineTo(cx + r, bottom - 2)
                .CurveTo(cx + r, bottom - 5.5, cx - 1.5 * r, bottom - 5.5, cx - 1.5 * r, bottom - 2)
                .LineTo(cx - 1.5 * r, top - 2).Stroke();
        });
        return AddAnnotation(annotation);
    }

    #endregion

    #region Flattening

    /// <summary>
    /// Draws every annotation's normal appearance into the page content and removes the annotation, so the
    /// result shows the same everywhere without needing a viewer to interpret annotations. Widgets are
    /// always skipped (their appearance is part of the form field); invisible, hidden and no-view
    /// annotations, popups and links are removed without being drawn. <paramref name="filter"/> can exclude
    /// annotations further (e.g. keep comments editable).
    /// </summary>
    public int FlattenAnnotations(Func<PdfAnnotation, bool>? filter = null)
    {
        int flattened = 0;
        // The list is copied because RemoveAnnotation changes /Annots while it is being iterated.
        foreach (PdfAnnotation annotation in Annotations.ToList())
        {
            if (annotation.Subtype == "Widget" || (filter is not null && !filter(annotation)))
            {
                continue;
            }
            // Annotations with any of these flags are still removed and counted, but they are not
            // drawn.
            if ((annotation.Flags & (AnnotationFlags.Invisible | AnnotationFlags.Hidden | AnnotationFlags.NoView)) == 0
                && annotation.Subtype is not ("Popup" or "Link"))
            {
                PdfAcroForm.DrawAppearance(this, annotation.Dictionary);
            }
            RemoveAnnotation(annotation);
            flattened++;
        }
        return flattened;
    }

    private PdfDictionary NewMarkup(string subtype, PdfRectangle rect, PdfColor? color,
        AnnotationOptions? options, string? contents = null)
    {
        var annotation = new PdfDictionary();
        annotation[PdfName.Subtype] = PdfName.Get(subtype);
        annotation[PdfName.Rect] = PdfArray.FromRectangle(rect);
        annotation.Set(PdfName.F, options?.Locked == true ? (int)(AnnotationFlags.Print | AnnotationFlags.Locked) : (int)AnnotationFlags.Print);
        var now = new PdfString(PdfDate.Format(DateTimeOffset.Now));
        annotation[PdfName.M] = now;
        // The date is cloned so /M and /CreationDate are separate objects.
        annotation[PdfName.CreationDate] = now.Clone();
        annotation.SetText(PdfName.Get("NM"), Guid.NewGuid().ToString()); // unique id
        if (color is { } inner)
        {
            annotation[PdfName.C] = PdfArray.FromNumbers(inner.Components);
        }
        if (options?.Author is { } author)
        {
            annotation.SetText(PdfName.T, author);
        }
        if ((options?.Contents ?? contents) is { } text)
        {
            annotation.SetText(PdfName.Contents, text);
        }
        // Opacity is stored only when it is below 1, so fully opaque annotations have no /CA
        // entry.
        if (options is { Opacity: < 1 })
        {
            annotation.Set(PdfName.Get("CA"), options.Opacity); // constant opacity
        }
        return annotation;
    }

    private void SetAppearance(PdfDictionary annotation, PdfRectangle rect,
        Action<PdfCanvas> draw, bool highlight = false)
    {
        var appearance = new PdfFormXObject(Document, rect);
        using (PdfCanvas canvas = appearance.GetCanvas())
        {
            // The opacity from /CA is also applied to the appearance stream itself.
            double opacity = annotation.GetDouble(PdfName.Get("CA"), 1);
            if (opacity < 1 && !highlight) // highlights set their own opacity while drawing
            {
                canvas.SetOpacity(opacity);
            }
            draw(canvas);
        }
        // The appearance form is used through its indirect reference. The null-forgiving operator
        // assumes PdfFormXObject registers itself with the document.
        annotation[PdfName.AP] = new PdfDictionary { [PdfName.N] = appearance.Reference! };
    }

    private static PdfRectangle Union(IEnumerable<PdfRectangle> rects)
    {
        List<PdfRectangle> list = [.. rects];
        // This throws on an empty set. The caller checks that the set is not empty first.
        return new PdfRectangle(list.Min(r => r.Left), list.Min(r => r.Bottom), list.Max(r => r.Right), list.Max(r => r.Top));
    }

    #endregion

    #region Content and images

    /// <summary>Extracts the page's text.</summary>
    public string ExtractText(TextExtractionOptions? options = null) => PdfTextExtractor.ExtractText(this, options);

    /// <summary>Finds text occurrences, returned in PDF page coordinates.</summary>
    public IReadOnlyList<PdfRectangle> FindText(string text, StringComparison comparison = StringComparison.Ordinal)
        => PdfTextExtractor.FindText(this, text, comparison);

    /// <summary>Extracts raster images with the geometry in which each would be drawn on this page.</summary>
    public IReadOnlyList<PdfExtractedImage> ExtractImages() => PdfImageExtractor.Extract(this);

    /// <summary>
    /// The free rectangles on this page where no content (or, optionally, annotation) is drawn, at least
    /// <paramref name="minWidth"/> x <paramref name="minHeight"/>.
    /// </summary>
    public IReadOnlyList<PdfRectangle> FindFreeSpaces(double minWidth, double minHeight, bool includeAnnotations = true)
        => FreeSpaceFinder.Find(this, minWidth, minHeight, includeAnnotations);

    /// <summary>Finds regular-expression matches on this page, returned in PDF page coordinates.</summary>
    public IReadOnlyList<PdfRectangle> FindText(System.Text.RegularExpressions.Regex pattern)
        => PdfTextExtractor.FindText(this, pattern);
    #endregion
}
