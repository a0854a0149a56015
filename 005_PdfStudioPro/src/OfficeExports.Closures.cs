/*
 * Turns PDF pages and recognized grids into Office XML: helpers for Word ink scopes, PowerPoint
 * table markup, theme fragments, and Excel sheets. For each page, the workbook path gathers native
 * tables and text segments. When the page has figures or no native content, it renders the page
 * and runs image recognition on the figures or on the whole page. It then merges the results while
 * skipping overlaps, and yields one named sheet per page. PresentationTable.Row calls Cell for
 * each column, so spans, grid, width, height and drawing must all be set first.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using CydeVan.Text;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    private sealed partial class WordInk
    {
        internal sealed partial class InkScope
        {
            /// <summary>
            /// Only the rectangle is tested against the scope's area; the colour in the tuple plays
            /// no part.
            /// </summary>
            internal bool Touches((Rect Area, Color Color) item)
            {
                return item.Area.IntersectsWith(area);
            }

            internal void AddRun(string value, Color? background)
            {
                // Text colour is fixed to black, and the scope's size, family, weight, slant and
                // stretch are reused for every run.
                paragraph.Add(OfficeExports.WordRun(value, points, family, bold, italic, Colors.Black, stretch, background));
            }
        }
    }

    private sealed class PresentationTable
    {
        public TableSpan[] spans;

        public RecognizedTable grid;

        public long height;

        public XNamespace drawing;

        public long width;

        internal XElement Cell(int r, int c)
        {
            // The first span whose row and column ranges contain (r, c) wins, and the ranges
            // exclude their end.
            TableSpan tableSpan = spans.FirstOrDefault((TableSpan item) => r >= item.Row && r < item.Row + item.Rows && c >= item.Column && c < item.Column + item.Columns);
            // A cell inside a span but not at its top-left anchor counts as merged, gets empty
            // text and emits only hMerge or vMerge.
            bool rowMerged = tableSpan != null && r != tableSpan.Row;
            bool columnMerged = tableSpan != null && c != tableSpan.Column;
            string[] lines = (rowMerged || columnMerged ? "" : grid.Cells[r][c]).Split('\n');
            // The row height times height, divided by 127, gives hundredths of a point, which is
            // then shared across the lines at 1.34 spacing. For example, 381000 with one line
            // gives 3000/1.34 ≈ 2239, clamped to 1800. With two lines it gives about 1119, and the
            // range is always 4 to 18 points.
            long points = Math.Clamp((long)Math.Round((double)((grid.Y[r + 1] - grid.Y[r]) * height) / 127.0 / (double)(Math.Max(1, lines.Length) * 1.34)), 400L, 1800L);
            // Only the anchor carries gridSpan or rowSpan. Borders of width 5500 on all four sides
            // appear only when the grid is bordered, and every cell gets a white fill.
            return new XElement(drawing + "tc", (tableSpan != null && tableSpan.Columns > 1 && !columnMerged) ? new XAttribute("gridSpan", tableSpan.Columns) : null, (tableSpan != null && tableSpan.Rows > 1 && !rowMerged) ? new XAttribute("rowSpan", tableSpan.Rows) : null, columnMerged ? new XAttribute("hMerge", 1) : null, rowMerged ? new XAttribute("vMerge", 1) : null, new XElement(drawing + "txBody", new XElement(drawing + "bodyPr"), new XElement(drawing + "lstStyle"), from line in lines
                select new XElement(drawing + "p", new XElement(drawing + "r", new XElement(drawing + "rPr", new XAttribute("sz", points)), new XElement(drawing + "t", OfficeExports.Clean(line))))), new XElement(drawing + "tcPr", new XAttribute("marL", 19050), new XAttribute("marR", 19050), new XAttribute("marT", 12700), new XAttribute("marB", 12700), grid.Bordered ? from side in new string[4] { "lnL", "lnR", "lnT", "lnB" }
                select new XElement(drawing + side, new XAttribute("w", 5500), new XElement(drawing + "solidFill", new XElement(drawing + "srgbClr", new XAttribute("val", "444444")))) : null, new XElement(drawing + "solidFill", new XElement(drawing + "srgbClr", new XAttribute("val", "FFFFFF")))));
        }

        internal XElement GridColumn(int c)
        {
            // Uses X[c-1], so c starts at 1 and X holds one more boundary than there are columns;
            // the width never drops below 1.
            return new XElement(drawing + "gridCol", new XAttribute("w", Math.Max(1L, (long)((grid.X[c] - grid.X[c - 1]) * width))));
        }

        internal XElement Row(int r)
        {
            // Produces one cell per entry of Cells[r], and the height never drops below 1.
            return new XElement(drawing + "tr", new XAttribute("h", Math.Max(1L, (long)((grid.Y[r + 1] - grid.Y[r]) * height))), from c in Enumerable.Range(0, grid.Cells[r].Length)
                select Cell(r, c));
        }
    }

    private sealed class ThemeParts
    {
        public XNamespace drawing;

        internal XElement FontSlot(string name)
        {
            // Only the Latin script names a typeface; the east Asian and complex script slots are
            // written with empty typefaces.
            return new XElement(drawing + name, new XElement(drawing + "latin", new XAttribute("typeface", "Arial")), new XElement(drawing + "ea", new XAttribute("typeface", "")), new XElement(drawing + "cs", new XAttribute("typeface", "")));
        }

        internal XElement PlaceholderFill()
        {
            // phClr lets the consuming style supply its own colour.
            return new XElement(drawing + "solidFill", new XElement(drawing + "schemeClr", new XAttribute("val", "phClr")));
        }

        internal XElement ColorSlot((string Name, string Value) item)
        {
            return new XElement(drawing + item.Name, new XElement(drawing + "srgbClr", new XAttribute("val", item.Value)));
        }

        internal XElement Line(int width)
        {
            return new XElement(drawing + "ln", new XAttribute("w", width), PlaceholderFill());
        }

        internal XElement EffectStyle(int index)
        {
            return new XElement(drawing + "effectStyle", new XElement(drawing + "effectLst"));
        }
    }

    private sealed class WorkbookPages
    {
        public CancellationToken cancellation;

        public CydeVan.PdfDocument pdf;

        public string source;

        public ImageRecognition recognizer;

        public bool hasText;

        public ExcelStyleCatalog styles;

        /// <summary>
        /// The iterator is lazy, so pages are read only as enumeration proceeds, and hasText
        /// reflects only the pages yielded so far. Cancellation is checked once per page.
        /// </summary>
        internal IEnumerable<(string Name, XElement Sheet)> ReadSheets()
        {
            for (int index = 0; index < pdf.PageCount; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                // GetPage is 1-based while index and the engine calls below are 0-based.
                CydeVan.PdfPage page = pdf.GetPage(index + 1);
                Size size = OfficeExports.PageSize(page);
                CydeVan.Text.PageLayout pageLayout = PdfLayoutAnalyzer.Analyze(page, new TextExtractionOptions { IncludeHiddenLayers = false });
                // Native tables with no non-empty cell are dropped, so they neither block text
                // segments nor count as content.
                List<ExportTable> tables = OfficeExports.NativeTables(page, pageLayout.Blocks, size).Where((ExportTable table) => table.Cells.Any((ExportCell cell) => cell.Text.Length > 0)).ToList();
                IReadOnlyList<TextLineInfo> lines = PdfTextExtractor.ExtractLines(page, new TextExtractionOptions { IncludeHiddenLayers = false });
                List<ExportCell> cells = new List<ExportCell>();
                foreach (TextLineInfo textLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(textLine.Text))
                    {
                        continue;
                    }

                    foreach (var (cydevanRectangle, value, bold) in OfficeExports.ExcelLineSegments(textLine))
                    {
                        Rect area = ProfessionalPdf.ViewRect(page, cydevanRectangle);
                        // A text segment is dropped when more than half of it overlaps a kept
                        // table.
                        if (OfficeExports.Usable(area) && !tables.Any((ExportTable table) => OfficeExports.Overlap(table.Area, area) > 0.5))
                        {
                            cells.Add(new ExportCell(area, value, center: false, bold, number: false, (uint?)null, (uint?)null, wrap: false));
                        }
                    }
                }

                Rect wholePage = new Rect(0.0, 0.0, 1.0, 1.0);
                PdfEngine.PageImage pageImage = null;
                // Computed before recognition, so it reflects native content only.
                bool hasContent = cells.Count + tables.Count > 0;
                // Image bounds are filtered for usability and deduplicated before any rendering
                // happens.
                Rect[] figures = (from Rect area in PdfEngine.ReadImages(source, null, index, true, true).Select(item => item.Bounds)
                                  where OfficeExports.Usable(area)
                                  select area).Distinct().ToArray();
                // Rendering happens only for pages with figures or with no native cells or tables;
                // otherwise pageImage stays null.
                if (figures.Length != 0 || cells.Count + tables.Count == 0)
                {
                    pageImage = PdfEngine.Render(source, null, index, 3.0, 3400, "");
                    // A page with native content sends only its figures to recognition; an empty
                    // page sends the whole page instead.
                    Rect[] targets = (hasContent ? figures : new Rect[1] { wholePage });
                    for (int i = 0; i < targets.Length; i++)
                    {
                        Rect area = targets[i];
                        // The whole-page rectangle is detected by equality so the full render is
                        // used without cropping.
                        BitmapSource bitmapSource = ((area == wholePage) ? pageImage.Bitmap : OfficeExports.CropBitmap(pageImage.Bitmap, area));
                        // Crops smaller than 32 by 24 pixels are skipped.
                        if (bitmapSource.PixelWidth < 32 || bitmapSource.PixelHeight < 24)
                        {
                            continue;
                        }

                        ImageRecognition.ScanLayout scanLayout = recognizer.ReadLayout(bitmapSource, cancellation, 53f, true);
                        RecognizedTable[] grids = (from table in scanLayout.Tables
                                                   where table.IsValid
                                                   select table).ToArray();
                        foreach (RecognizedTable grid in grids)
                        {
                            ExportTable exportTable = OfficeExports.OcrTable(grid, area, size);
                            // A recognized table is added unless it overlaps an existing table by
                            // more than 0.65. Added tables then block later lines and later
                            // tables.
                            if (!tables.Any((ExportTable existing) => OfficeExports.Overlap(existing.Area, exportTable.Area) > 0.65))
                            {
                                tables.Add(exportTable);
                            }
                        }

                        foreach (ImageRecognition.TextLine line in scanLayout.Paragraphs.SelectMany((ImageRecognition.TextLine[] paragraph) => paragraph))
                        {
                            // Line bounds from the crop are mapped into page coordinates.
                            Rect bounds = OfficeExports.PlaceIn(area, line.Bounds);
                            // A line is skipped if it overlaps a table by more than 0.6, or an
                            // image region by more than 0.7, or an existing cell by more than 0.7.
                            // The image test compares crop coordinates, before mapping.
                            if (OfficeExports.Usable(bounds) && !tables.Any((ExportTable table) => OfficeExports.Overlap(table.Area, bounds) > 0.6) && !scanLayout.Images.Any((Rect figure) => OfficeExports.Overlap(figure, line.Bounds) > 0.7) && !cells.Any((ExportCell old) => OfficeExports.Overlap(old.Area, bounds) > 0.7))
                            {
                                cells.Add(new ExportCell(bounds, line.Text, center: false, line.Bold, number: false, (uint?)null, (uint?)null, wrap: false));
                            }
                        }
                    }
                }

                // Table cells go ahead of free text cells in the sheet order.
                cells.InsertRange(0, tables.SelectMany((ExportTable table) => table.Cells));
                hasText |= cells.Any((ExportCell cell) => !string.IsNullOrWhiteSpace(cell.Text));
                // pageImage may be null here when no render happened.
                ExcelPageColors colors = new ExcelPageColors(source, index, pageImage, hasContent);
                // Sheets are named by 1-based page number, and each cell is styled with the page
                // colours before the sheet is built.
                yield return (UiText.Format($"Pagina {index + 1}"), OfficeExports.Sheet((from ExportCell cell in cells
                                                                                         select colors.Style(cell)).ToArray(), size, wholePage, styles));
            }
        }
    }
}
