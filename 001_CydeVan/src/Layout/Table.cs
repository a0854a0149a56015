using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>
/// A table. Columns are defined by relative width units; the table is scaled
/// to <see cref="WidthPercent"/> of the available width. Rows are added in
/// order, optionally with headers, cell spans and a tagged structure.
/// </summary>
///
/// <remarks>
/// <para>
/// Header rows repeat at the top of continuation pages. Body rows that don't
/// fit move to the next page whole; a row without spanning cells that is the
/// first one placed on a forced page may break between the lines of its cells.
/// </para>
/// <para>
/// When tagging is on, cells are emitted as TD/TH with ColSpan/RowSpan and
/// Scope attributes, and repeated header rows are artifacts while the
/// original rows are tagged.
/// </para>
/// </remarks>
public sealed class Table : LayoutElement
{
    private readonly double[] _columnWidths;
    private readonly List<(Cell Cell, bool Header)> _cells = new();

    /// <summary>
    /// The table width as a percentage of the available width.
    /// </summary>
    public double WidthPercent { get; set; } = 100;

    /// <summary>
    /// The default body font.
    /// </summary>
    public PdfFont Font { get; set; } = PdfStandardFont.Helvetica;

    /// <summary>
    /// The default header font.
    /// </summary>
    public PdfFont HeaderFont { get; set; } = PdfStandardFont.HelveticaBold;

    /// <summary>
    /// The default font size.
    /// </summary>
    public double FontSize { get; set; } = 9;

    /// <summary>
    /// The default cell padding.
    /// </summary>
    public Thickness CellPadding { get; set; } = new(4, 3);

    /// <summary>
    /// The default border width. Zero removes all borders.
    /// </summary>
    public double BorderWidth { get; set; } = 0.5;

    /// <summary>
    /// The default border colour.
    /// </summary>
    public PdfColor BorderColor { get; set; } = PdfColor.Black;

    /// <summary>
    /// The header cells' default background colour.
    /// </summary>
    public PdfColor? HeaderBackground { get; set; } = PdfColor.Gray(0.9);

    /// <summary>
    /// The background colour of every second body row.
    /// </summary>
    public PdfColor? AlternateRowBackground { get; set; }

    /// <summary>
    /// Whether to repeat header rows at the top of continuation pages.
    /// </summary>
    public bool RepeatHeader { get; set; } = true;

    /// <summary>
    /// Whether rows may break inside their cells across pages.
    /// </summary>
    public bool SplitRowsAcrossPages { get; set; } = true;

    /// <param name="relativeColumnWidths">Relative widths of the columns.</param>
    public Table(params double[] relativeColumnWidths)
    {
        if (relativeColumnWidths.Length == 0)
            throw new ArgumentException("At least one column is required.");
        _columnWidths = relativeColumnWidths;
    }

    /// <summary>
    /// Creates a table with the given number of equal-width columns.
    /// </summary>
    public static Table WithColumns(int columns)
        => new(Enumerable.Repeat(1.0, columns).ToArray());

    /// <summary>
    /// The number of columns.
    /// </summary>
    public int ColumnCount => _columnWidths.Length;

    /// <summary>
    /// Adds a header cell.
    /// </summary>
    public Cell AddHeaderCell(string text) => AddHeaderCell(new Cell(text));

    /// <summary>
    /// Adds a header cell.
    /// </summary>
    public Cell AddHeaderCell(Cell cell)
    {
        _cells.Add((cell, true));
        return cell;
    }

    /// <summary>
    /// Adds a cell.
    /// </summary>
    public Cell AddCell(string text) => AddCell(new Cell(text));

    /// <summary>
    /// Adds a cell whose content is a single element.
    /// </summary>
    public Cell AddCell(LayoutElement element) => AddCell(new Cell().Add(element));

    /// <summary>
    /// Adds a cell.
    /// </summary>
    public Cell AddCell(Cell cell)
    {
        _cells.Add((cell, false));
        return cell;
    }

    // ------------------------------------------------------------------
    // Preparation.
    // ------------------------------------------------------------------

    internal override LayoutBox Prepare(double width)
    {
        // WidthPercent is clamped to 1..100, so a table never exceeds the available width and
        // never collapses to nothing; 50 on a 400-wide area gives 200.
        double tableWidth = width * Math.Clamp(WidthPercent, 1, 100) / 100.0;
        double total = _columnWidths.Sum();
        // Relative widths become absolute ones in proportion to their sum: widths 1, 2, 1 in a
        // 200-wide table give 50, 100, 50. A zero sum would make every column width non-finite.
        double[] colWidths = _columnWidths.Select(w => tableWidth * w / total).ToArray();

        // --- Layout the cells into a grid, honouring spans. ---
        var occupied = new HashSet<(int row, int col)>();
        var prepared = new List<PreparedCell>();
        int row = 0, col = 0;

        foreach ((Cell cell, bool header) in _cells)
        {
            // Skips cells already claimed by row spans from earlier rows and wraps to the next row
            // at the last column, so each cell lands in the first free grid slot in reading order.
            while (col >= ColumnCount || occupied.Contains((row, col)))
            {
                col++;
                if (col >= ColumnCount) { row++; col = 0; }
            }

            int colSpan = 1;
            // A column span is cut short at the right edge or at the first slot a row span already
            // holds, so cells never overlap; a span of 5 starting at column 2 of 4 becomes 2.
            while (colSpan < cell.ColSpan && col + colSpan < ColumnCount
                   && !occupied.Contains((row, col + colSpan)))
                colSpan++;

            // Every slot the cell covers is marked, including rows below it, so later cells flow
            // around row-spanning cells.
            for (int r = 0; r < cell.RowSpan; r++)
                for (int c = 0; c < colSpan; c++)
                    occupied.Add((row + r, col + c));

            // X is the sum of the widths of the columns to the left and Width the sum of the
            // spanned columns, so borders of neighbouring cells line up exactly.
            prepared.Add(new PreparedCell(cell, header, row, col, colSpan, cell.RowSpan)
            {
                X = colWidths.Take(col).Sum(),
                Width = colWidths.Skip(col).Take(colSpan).Sum(),
            });

            col += colSpan;
        }

        // With no cells the table has no rows; otherwise the row count comes from the last row any
        // cell starts in, so a row span reaching past the last row is trimmed to it.
        int rowCount = prepared.Count == 0 ? 0 : prepared.Max(c => c.Row) + 1;
        foreach (PreparedCell cell in prepared)
            cell.RowSpan = Math.Min(cell.RowSpan, rowCount - cell.Row);

        // --- Header rows. ---
        int headerRows = 0;
        // Header rows are the leading rows made up only of header cells; the first row holding any
        // body cell, or an empty row, ends the header, so header cells added later count as body
        // rows.
        while (headerRows < rowCount
               && prepared.Where(c => c.Row == headerRows).All(c => c.Header)
               && prepared.Any(c => c.Row == headerRows))
            headerRows++;

        // A header cell spanning into the body keeps only its header part.
        foreach (PreparedCell cell in prepared.Where(c => c.Row < headerRows))
            cell.RowSpan = Math.Min(cell.RowSpan, headerRows - cell.Row);

        var rows = Enumerable.Range(0, rowCount)
            .Select(r => new PreparedRow { Index = r, IsHeader = r < headerRows }).ToList();

        // --- Prepare cell content. ---
        foreach (PreparedCell pc in prepared)
        {
            pc.Padding = pc.Cell.Padding ?? CellPadding;
            // Content width is kept at least 1 so heavy padding in a narrow column still gives
            // content a positive width to lay out in.
            double contentWidth = Math.Max(1, pc.Width - pc.Padding.Horizontal);

            // Rich content is prepared at the cell's content width; cells with
            // plain text go through a paragraph like everything else.
            if (pc.Cell.PlainText is string text)
            {
                // A cell's own font, size, alignment and colour win over the table defaults;
                // header cells fall back to HeaderFont rather than Font.
                var para = new Paragraph(text, pc.Cell.Font ?? (pc.Header ? HeaderFont : Font),
                    pc.Cell.FontSize ?? FontSize)
                {
                    Alignment = pc.Cell.TextAlignment ?? TextAlignment.Left,
                    Color = pc.Cell.TextColor ?? PdfColor.Black,
                    TagIntoParent = true,
                };
                pc.Boxes.Add(para.Prepare(contentWidth));
            }

            foreach (LayoutElement element in pc.Cell.Content)
                pc.Boxes.Add(element.Prepare(contentWidth));

            rows[pc.Row].Cells.Add(pc);
            // Only single-row cells set row heights here; row-spanning cells are handled once all
            // row heights are known, otherwise one tall spanning cell would stretch its first row.
            if (pc.RowSpan == 1)
                rows[pc.Row].Height = Math.Max(
                    rows[pc.Row].Height, pc.ContentHeight + pc.Padding.Vertical);
        }

        // Row-spanning cells need their content to fit across all their rows.
        foreach (PreparedCell pc in prepared.Where(c => c.RowSpan > 1))
        {
            // Any shortfall of a row-spanning cell goes to its last row: rows of 10 and 12 with a
            // cell needing 30 make the second row 20.
            double available = rows.Skip(pc.Row).Take(pc.RowSpan).Sum(r => r.Height);
            double needed = pc.ContentHeight + pc.Padding.Vertical;
            if (needed > available)
                rows[pc.Row + pc.RowSpan - 1].Height += needed - available;
        }

        // Body rows are numbered from zero after the header so the alternate background starts
        // with the first body row and does not depend on how many header rows there are.
        int body = 0;
        foreach (PreparedRow r in rows.Skip(headerRows))
            r.BodyIndex = body++;

        // --- Group rows: a group (a row together with the rows its cells
        // span into) is the unit that never breaks.
        var headerGroups = new List<RowGroup>();
        var bodyGroups = new List<RowGroup>();
        for (int r = 0; r < rowCount;)
        {
            int end = r;
            // The loop bound grows as spans are found, so a chain of overlapping row spans joins
            // into one group that is never split across pages.
            for (int i = r; i <= end; i++)
                foreach (PreparedCell c in rows[i].Cells)
                    end = Math.Max(end, c.Row + c.RowSpan - 1);

            // A group starting in the header stays in the header list even if a span would extend
            // it, though header spans were already clamped so header groups end at the header.
            var group = new RowGroup(rows.GetRange(r, end - r + 1));
            (r < headerRows ? headerGroups : bodyGroups).Add(group);
            r = end + 1;
        }

        return new TableBox(this, headerGroups, bodyGroups,
            SpacingBefore, SpacingAfter);
    }

    // ------------------------------------------------------------------
    // Prepared model.
    // ------------------------------------------------------------------

    private sealed class PreparedCell
    {
        public PreparedCell(Cell cell, bool header, int row, int col, int colSpan, int rowSpan)
        {
            Cell = cell;
            Header = header;
            Row = row;
            Col = col;
            ColSpan = colSpan;
            RowSpan = rowSpan;
            Boxes = new List<LayoutBox>();
        }

        public Cell Cell { get; }
        public bool Header { get; }
        public int Row { get; }
        public int Col { get; }
        public int ColSpan { get; }
        public int RowSpan { get; set; }
        public double X { get; init; }
        public double Width { get; init; }
        public Thickness Padding { get; set; }
        public List<LayoutBox> Boxes { get; set; }
        public double ContentHeight => Boxes.Sum(b => b.Height);

        /// <summary>
        /// The cell's tag in the document structure, created lazily.
        /// </summary>
        public PdfStructureElement? Element { get; set; }

        /// <summary>
        /// A one-row continuation of this cell carrying the given boxes.
        /// </summary>
        public PreparedCell Continuation(List<LayoutBox> boxes) => new(Cell, Header, Row, Col, ColSpan, 1)
        {
            X = X, Width = Width, Padding = Padding, Boxes = boxes, Element = Element,
        };
    }

    private sealed class PreparedRow
    {
        public int Index;
        public double Height;
        public bool IsHeader;
        public int BodyIndex;
        public PdfStructureElement? Element;

        public List<PreparedCell> Cells { get; init; } = new();
    }

    /// <summary>
    /// Rows that must never be separated, e.g. rows joined by row-spanning cells.
    /// </summary>
    private sealed class RowGroup
    {
        public RowGroup(List<PreparedRow> rows) => Rows = rows;
        public List<PreparedRow> Rows { get; }
        public double Height => Rows.Sum(r => r.Height);

        /// <summary>
        /// Whether the group may break inside its cells: single rows without
        /// spanning cells.
        /// </summary>
        public bool Splittable => Rows.Count == 1
                                  && Rows[0].Cells.All(c => c.RowSpan == 1);
    }

    private sealed class TableBox : LayoutBox
    {
        private readonly Table _table;
        private readonly List<RowGroup> _header;
        private readonly List<RowGroup> _groups;
        private readonly double _before;
        private readonly double _after;
        private readonly bool _drawHeader;
        private readonly bool _headerIsRepeat;
        private readonly PdfStructureElement? _element;

        public TableBox(Table table, List<RowGroup> header, List<RowGroup> groups,
                        double before, double after, bool drawHeader = true,
                        bool headerIsRepeat = false, PdfStructureElement? element = null)
        {
            _table = table;
            _header = header;
            _groups = groups;
            _before = before;
            _after = after;
            _drawHeader = drawHeader;
            _headerIsRepeat = headerIsRepeat;
            _element = element;
        }

        /// <summary>
        /// The height of the header block, or zero when it is not drawn.
        /// </summary>
        private double HeaderHeight => _drawHeader ? _header.Sum(g => g.Height) : 0;

        public override double Height => _before + HeaderHeight
            + _groups.Sum(g => g.Height) + _after;

        public override LayoutBox? Render(PdfCanvas canvas, double x, double top,
            double availableHeight, bool force, out double usedHeight)
        {
            double y = top - _before;
            // The header and the first body group have to fit together; otherwise the whole table
            // moves on, so a header is never left alone at the bottom of a page.
            double firstGroup = _groups.Count > 0 ? _groups[0].Height : 0;
            if (!force && _before + HeaderHeight + firstGroup > availableHeight)
            {
                usedHeight = 0;
                return this;
            }

            PdfStructureElement? element = _element;
            if (canvas.StructureParent is { } parent && element is null)
                element = parent.AddChild(_table.StructureType ?? "Table");

            // Header: repeated copies on continuation pages are artifacts.
            if (_drawHeader)
                foreach (RowGroup group in _header)
                {
                    // On continuation pages the repeated header is drawn as a pagination artifact
                    // with no structure parent, so the header cells are tagged only once.
                    RenderGroup(canvas, group, x, y,
                        _headerIsRepeat ? null : element, artifact: _headerIsRepeat);
                    y -= group.Height;
                }

            bool anyDrawn = false;
            for (int i = 0; i < _groups.Count; i++)
            {
                RowGroup group = _groups[i];
                double available = availableHeight - (top - y);

                // The small tolerance keeps rounding error in summed heights from pushing a row
                // that exactly fits onto the next page.
                if (group.Height <= available + 0.001)
                {
                    RenderGroup(canvas, group, x, y, element, artifact: false);
                    y -= group.Height;
                    anyDrawn = true;
                    continue;
                }

                // A row that doesn't fit moves to the next page, unless it is
                // the first one placed on a forced page.
                if (!force || anyDrawn)
                {
                    usedHeight = top - y;
                    return Continue(i, null, element);
                }

                // Only single rows without spans may break inside their cells; a spanning group
                // too tall for a forced page is drawn whole and runs past the available height.
                if (group.Splittable && _table.SplitRowsAcrossPages && available > 0)
                {
                    RowGroup? rest = RenderPartialRow(canvas, group.Rows[0], x, y,
                        available, element);
                    // A split row takes all remaining height on the page, so the continuation box
                    // starts at the next page's top.
                    y -= available;
                    usedHeight = top - y;
                    return Continue(i + 1, rest, element);
                }

                RenderGroup(canvas, group, x, y, element, artifact: false);
                y -= group.Height;
                anyDrawn = true;
            }

            usedHeight = top - y + _after;
            return null;
        }

        private TableBox Continue(int nextGroup, RowGroup? continuation,
            PdfStructureElement? element)
        {
            var remaining = _groups.GetRange(nextGroup, _groups.Count - nextGroup);
            if (continuation is not null)
                remaining.Insert(0, continuation);

            // Continuations drop the leading spacing but keep the table's structure element, so
            // rows on every page tag under the same table, and their header is marked as a repeat.
            return new TableBox(_table, _header, remaining, 0, _after,
                drawHeader: _table.RepeatHeader, headerIsRepeat: true, element);
        }

        /// <summary>
        /// Draws as much of a row as fits into its cells and returns the rest.
        /// </summary>
        private RowGroup RenderPartialRow(PdfCanvas canvas, PreparedRow row,
            double x, double top, double height, PdfStructureElement? table)
        {
            var part = new PreparedRow
            {
                Index = row.Index,
                IsHeader = row.IsHeader,
                BodyIndex = row.BodyIndex,
                Element = row.Element,
            };
            PdfStructureElement? outer = canvas.StructureParent;
            // The TR element is stored on the original row and copied to the remainder, so both
            // parts of a split row share one TR.
            PdfStructureElement? tr = row.Element ??= table?.AddChild("TR");
            part.Element = tr;

            foreach (PreparedCell pc in row.Cells)
            {
                DrawCellFrame(canvas, pc, row, x, top, height, artifact: false);

                BeginCell(canvas, pc, tr);

                double y = top - pc.Padding.Top;
                double remaining = height - pc.Padding.Vertical;
                var rest = new List<LayoutBox>();
                bool split = false;

                foreach (LayoutBox box in pc.Boxes)
                {
                    if (split)
                    {
                        rest.Add(box);
                        continue;
                    }

                    LayoutBox? cont = box.Render(canvas, x + pc.X + pc.Padding.Left,
                        y, Math.Max(0, remaining), force: rest.Count == 0 && y == top - pc.Padding.Top, out double used);
                    y -= used;
                    remaining -= used;
                    if (cont is not null)
                    {
                        rest.Add(cont);
                        split = true;
                    }
                }

                // The structure parent is restored after each cell so the next cell or row does
                // not nest inside this cell's tag.
                canvas.StructureParent = outer;
                PreparedCell continuation = pc.Continuation(rest);
                part.Cells.Add(continuation);
                // The remainder row takes the height of its tallest leftover cell; a cell that
                // finished has an empty continuation of just its padding.
                part.Height = Math.Max(part.Height,
                    continuation.ContentHeight + continuation.Padding.Vertical);
            }

            return new RowGroup(new List<PreparedRow> { part });
        }

        private void RenderGroup(PdfCanvas canvas, RowGroup group, double x, double top,
                                 PdfStructureElement? table, bool artifact)
        {
            bool tagged = canvas.IsTagged;
            PdfStructureElement? outer = canvas.StructureParent;

            if (artifact && tagged)
                canvas.BeginArtifact(ArtifactType.Pagination);

            double y = top;
            for (int r = 0; r < group.Rows.Count; r++)
            {
                PreparedRow row = group.Rows[r];
                // Artifact rows get no TR, and a row tagged on an earlier call reuses its element
                // instead of adding a second one.
                PdfStructureElement? tr = artifact ? null : row.Element ??= table?.AddChild("TR");

                foreach (PreparedCell pc in row.Cells)
                {
                    // A row-spanning cell is drawn at the height of all the rows it covers within
                    // its group, so its frame reaches the bottom of its last row.
                    double cellHeight = group.Rows.Skip(r).Take(pc.RowSpan).Sum(x => x.Height);

                    DrawCellFrame(canvas, pc, row, x, y, cellHeight, artifact);

                    canvas.StructureParent = null;
                    if (tr is not null)
                        BeginCell(canvas, pc, tr);

                    // Vertical alignment within a multi-row cell's area.
                    double extra = cellHeight - pc.Padding.Vertical - pc.ContentHeight;
                    double dy = pc.Cell.VerticalAlignment switch
                    {
                        VerticalAlignment.Middle => extra / 2,
                        VerticalAlignment.Bottom => extra,
                        _ => 0,
                    };

                    // Negative slack, where content is taller than its area, is treated as zero so
                    // overflowing content stays top-aligned instead of moving above the cell.
                    double cy = y - pc.Padding.Top - Math.Max(0, dy);
                    foreach (LayoutBox box in pc.Boxes)
                    {
                        box.RenderAll(canvas, x + pc.X + pc.Padding.Left, cy);
                        cy -= box.Height;
                    }

                    canvas.StructureParent = outer;
                }

                y -= row.Height;
            }

            if (artifact && tagged)
                canvas.EndArtifact();

            canvas.StructureParent = outer;
        }

        private void BeginCell(PdfCanvas canvas, PreparedCell cell, PdfStructureElement? tr)
        {
            canvas.StructureParent = null;
            if (tr is null) return;

            // A cell's tag is created once and kept on the cell, and continuations carry it, so a
            // cell split across pages stays one TH or TD.
            PdfStructureElement element = cell.Element ??= CreateCellElement(tr, cell);

            canvas.StructureParent = element;
        }

        private static PdfStructureElement CreateCellElement(PdfStructureElement tr, PreparedCell cell)
        {
            PdfStructureElement child = tr.AddChild(cell.Header ? "TH" : "TD");

            // Header cells are tagged with column scope even when they sit in a row header
            // position.
            if (cell.Header)
                child.SetAttribute("Table", "Scope", PdfName.Get("Column"));
            if (cell.ColSpan > 1)
                child.SetAttribute("Table", "ColSpan",
                    new PdfNumber(cell.ColSpan));
            if (cell.RowSpan > 1)
                child.SetAttribute("Table", "RowSpan",
                    new PdfNumber(cell.RowSpan));

            return child;
        }

        private void DrawCellFrame(PdfCanvas canvas, PreparedCell cell, PreparedRow row,
                                   double x, double top, double height, bool artifact)
        {
            // Inside a repeated-header artifact no nested artifact is opened; otherwise borders
            // and backgrounds are marked as layout artifacts so they stay out of the tagged
            // content.
            bool tagged = canvas.IsTagged && !artifact;

            PdfColor? background = cell.Cell.Background
                ?? (cell.Header ? _table.HeaderBackground
                    : (_table.AlternateRowBackground is { } alt && (row.BodyIndex % 2 == 1)
                        ? alt : null));

            double borderWidth = cell.Cell.BorderWidth ?? _table.BorderWidth;
            // With no background and no border nothing is drawn, so no empty artifact is opened.
            if (background is null && borderWidth <= 0) return;

            if (tagged)
                canvas.BeginArtifact(ArtifactType.Layout);

            double left = x + cell.X;
            double bottom = top - height;
            // The fill is drawn before the border so the border line stays visible on top of it.
            if (background is { } fill)
                canvas.DrawRectangle(left, bottom, cell.Width, height, fill: fill);
            if (borderWidth > 0)
                canvas.DrawRectangle(left, bottom, cell.Width, height,
                    stroke: cell.Cell.BorderColor ?? _table.BorderColor,
                    lineWidth: borderWidth);

            if (tagged)
                canvas.EndArtifact();
        }
    }
}
