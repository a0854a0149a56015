using CydeVan.Graphics;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>
/// Top-down flowing layout on top of <see cref="PdfDocument"/>: elements are stacked by height,
/// long paragraphs split across pages, every page can carry a header and footer. A thin layer —
/// anything it cannot express is still reachable through <see cref="PdfPage.GetCanvas"/>.
/// </summary>
public sealed class LayoutDocument : IDisposable
{
    private readonly List<PdfPage> _pages = [];
    private Graphics.PdfCanvas? _canvas;
    private bool _closed;
    private PdfStructureElement? _structureParent;

    public LayoutDocument(PdfDocument document, PdfRectangle? pageSize = null, Thickness? margins = null)
    {
        Document = document;
        PageSize = pageSize ?? CydeVan.PageSize.A4;
        // The same margin on all four sides.
        Margins = margins ?? new Thickness(56.7);   // about 20 mm
    }

    public PdfDocument Document { get; }
    public PdfRectangle PageSize { get; set; }
    public Thickness Margins { get; set; }

    public Action<PageContext>? Header { get; set; }
    public Action<PageContext>? Footer { get; set; }

    /// <summary>Invoked for every newly created page, before the next element is drawn.</summary>
    public Action<PageContext>? PageStarted { get; set; }

    /// <summary>Structure parent for tagged elements. Defaults to the document root.</summary>
    public PdfStructureElement? StructureParent
    {
        get => _structureParent ?? Document.StructureTree?.Root;
        set
        {
            _structureParent = value;
            // Keeps the open page's canvas in step; later pages pick it up in NewPage.
            if (_canvas != null)
                _canvas.StructureParent = StructureParent;
        }
    }

    public PdfPage? CurrentPage => _pages.Count > 0 ? _pages[^1] : null;
    public IReadOnlyList<PdfPage> Pages => _pages;

    /// <summary>Top edge of the next element.</summary>
    public double CurrentY { get; private set; }

    public double RemainingHeight => CurrentPage != null ? CurrentY - ContentArea.Bottom : 0;

    public PdfRectangle ContentArea => new(
        PageSize.Left + Margins.Left,
        PageSize.Bottom + Margins.Bottom,
        PageSize.Right - Margins.Right,
        PageSize.Top - Margins.Top);

    /// <summary>Canvas of the current page (creates the first page on demand).</summary>
    public Graphics.PdfCanvas Canvas
    {
        get
        {
            if (_canvas == null)
                NewPage();
            return _canvas!;
        }
    }

    /// <summary>Lets every level hang its outline entry below the nearest earlier heading of a lower level.</summary>
    public bool HeadingBookmarks { get; set; } = true;
    private readonly List<(int Level, PdfOutline Entry)> _headings = [];

    /// <summary>Lays out the element, starting a new page first if it does not fit.</summary>
    public LayoutDocument Add(LayoutElement element)
    {
        if (_closed)
            throw new InvalidOperationException("The layout document is closed.");
        if (element is PageBreak)
        {
            NewPage();
            return this;
        }

        if (CurrentPage == null)
            NewPage();

        var area = ContentArea;
        var box = element.Prepare(area.Width);
        // Captured before rendering; an element at the top of a page is forced so it cannot defer
        // forever.
        var pageEmpty = IsPageEmpty();
        var pendingHeadingLevel = HeadingBookmarks && element is Paragraph ? HeadingLevel(element.StructureType) : 0;
        while (box != null)
        {
            var boxTop = CurrentY;
            var rest = box.Render(_canvas!, area.Left, CurrentY, RemainingHeight, force: pageEmpty, out var used);
            CurrentY -= used;

            // Only a heading with at least one line on this page owns the outline entry, so a
            // heading at the bottom of a page anchors on the next one.
            if (pendingHeadingLevel > 0 && box is Paragraph.ParagraphBox headingBox &&
                !((rest as Paragraph.ParagraphBox)?.LineCount == headingBox.LineCount))
            {
                AddBookmark((Paragraph)element, headingBox.Element, pendingHeadingLevel, boxTop - headingBox.SpacingBefore);
                pendingHeadingLevel = 0;
            }
            if (rest != null)
            {
                // An empty page that took nothing would loop forever on new pages, so the rest is
                // dropped.
                if (pageEmpty && used <= 0)
                    break;
                NewPage();
                pageEmpty = true;
            }
            box = rest;
        }

        return this;
    }

    /// <summary>Adds a paragraph with the given text.</summary>
    public LayoutDocument Add(string text) => Add(new Paragraph(text));

    /// <summary>Vertical gap.</summary>
    public LayoutDocument AddSpace(double height)
    {
        if (CurrentPage == null) NewPage();
        // Clamped so a large gap never moves below the content area; it does not start a new page.
        CurrentY = Math.Max(ContentArea.Bottom, CurrentY - height);
        return this;
    }

    private bool IsPageEmpty() => Math.Abs(CurrentY - ContentArea.Top) < 0.001;

    private static int HeadingLevel(string? structureType)
        => structureType is { Length: >= 2 } t && t[0] == 'H' && int.TryParse(t.AsSpan(1), out var level) && level > 0
            ? level
            : 0;

    private void AddBookmark(Paragraph heading, PdfStructureElement? element, int level, double top)
    {
        var title = string.Join(' ', string.Concat(heading.Runs.Select(run => run.Text))
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        if (title.Length == 0) return;

        // Pops entries of the same or deeper level so the new heading hangs under the nearest
        // shallower one.
        while (_headings.Count > 0 && _headings[^1].Level >= level)
            _headings.RemoveAt(_headings.Count - 1);

        var parent = _headings.Count > 0 ? _headings[^1].Entry : Document.Outlines;
        var entry = parent.AddChild(title, CurrentPage!, top);
        // A tagged heading also points at its own structure element.
        if (element != null)
            entry.SetStructureDestination(element, top);
        _headings.Add((level, entry));
    }

    /// <summary>Forces a new page; further content starts at the top.</summary>
    public PdfPage NewPage()
    {
        // The previous page's content is written before the next page is started.
        _canvas?.Flush();
        var page = Document.AddPage(PageSize);
        _pages.Add(page);
        _canvas = page.GetCanvas();
        _canvas.StructureParent = StructureParent;
        CurrentY = ContentArea.Top;
        if (PageStarted != null)
            AsArtifact(_canvas, ArtifactType.Background, () => PageStarted(new PageContext(page, _canvas, _pages.Count, 0, ContentArea)));
        return page;
    }

    /// <summary>
    /// Flushes the open page and draws header/footer over all pages. Safe to call once;
    /// <see cref="Dispose"/> calls it as well.
    /// </summary>
    public void Close()
    {
        // Later calls, including Dispose after Close, do nothing.
        if (_closed) return;
        _closed = true;
        _canvas?.Flush();

        // The structure parent is cleared during the artifact and restored afterwards, so drawing
        // inside does not attach to the tree.
        if (Header == null && Footer == null)
            return;

        for (var i = 0; i < _pages.Count; i++)
        {
            // Opens a new canvas per page after layout, so header and footer draw over the flowed
            // content.
            using var canvas = _pages[i].GetCanvas();
            var ctx = new PageContext(_pages[i], canvas, i + 1, _pages.Count, ContentArea);
            AsArtifact(canvas, ArtifactType.Pagination, () => { Header?.Invoke(ctx); Footer?.Invoke(ctx); });
        }
    }

    private static void AsArtifact(Graphics.PdfCanvas canvas, ArtifactType type, Action draw)
    {
        if (!canvas.IsTagged)
        {
            draw();
            return;
        }

        var saved = canvas.StructureParent;
        canvas.StructureParent = null;
        canvas.BeginArtifact(type);
        draw();
        canvas.EndArtifact();
        canvas.StructureParent = saved;
    }

    public void Dispose() => Close();
}
