using System;
using System.Collections.Generic;
using System.Linq;
using CydeVan.Fonts;
using CydeVan.Graphics;

namespace CydeVan.Barcodes;

/// <summary>
/// Vector barcode - it is converted into graphics operations of the target canvas.
/// Bars are drawn by one compound <c>re</c> path, text is
/// a regular graphic text with the set font.
/// </summary>
public abstract class Barcode
{
    /// <summary>Input text - the content of the barcode.</summary>
    public string Text { get; }

    /// <summary>Bar/module color - black by default.</summary>
    public PdfColor Color { get; set; } = PdfColor.Black;

    /// <summary>Background color - none by default (transparent).</summary>
    public PdfColor? Background { get; set; }

    /// <summary>
    /// Width of the quiet zone (empty area) around the barcode,
    /// in modules.
    /// </summary>
    public int QuietZone { get; set; }

    /// <summary>Total barcode width in modules, including the quiet zone.</summary>
    public abstract int TotalWidthModules { get; }

    private protected Barcode(string text) => Text = text;

    /// <summary>Draws the barcode into the rectangle of the given size.</summary>
    public abstract void Draw(PdfCanvas canvas, double x, double y, double width, double height);

    /// <summary>Draws the barcode with the given module size.</summary>
    public PdfRectangle DrawWithModuleSize(PdfCanvas canvas, double x, double y, double moduleSize,
        double? height = null)
    {
        var width = TotalWidthModules * moduleSize;
        // When no height is given, a linear code is drawn at 30% of its width and a matrix code
        // gets square modules.
        var h = height ?? (this is MatrixBarcode m ? m.TotalHeightModules * moduleSize : width * .3);
        Draw(canvas, x, y, width, h);
        return new PdfRectangle(x, y, x + width, y + h);
    }

    private protected void FillBackground(PdfCanvas canvas, double x, double y, double width, double height)
    {
        // Without a background nothing is painted, so whatever lies beneath shows through.
        if (Background is { } bg)
            canvas.SetFillColor(bg).Rectangle(x, y, width, height).Fill(false);
    }
}

/// <summary>
/// Two-dimensional barcode - a rectangular matrix of dark/light modules.
/// </summary>
public class MatrixBarcode : Barcode
{
    private readonly bool[,] _modules;

    /// <summary>Creates it from the module matrix - <c>true</c> is a dark module.</summary>
    /// <param name="quietZone">Width of the quiet zone in modules.</param>
    private protected MatrixBarcode(string text, bool[,] modules, int quietZone) : base(text)
    {
        _modules = modules;
        QuietZone = quietZone;
    }

    /// <summary>The number of rows of the module matrix (without the quiet zone).</summary>
    public int Rows => _modules.GetLength(0);

    /// <summary>The number of columns of the module matrix (without the quiet zone).</summary>
    public int Columns => _modules.GetLength(1);

    /// <summary><c>true</c> for a dark module; the coordinates do not include the quiet zone.</summary>
    public bool this[int row, int column] => _modules[row, column];

    /// <inheritdoc />
    public override int TotalWidthModules => Columns + 2 * QuietZone;

    /// <summary>Total barcode height in modules, including the quiet zone.</summary>
    public int TotalHeightModules => Rows + 2 * QuietZone;

    /// <inheritdoc />
    public override void Draw(PdfCanvas canvas, double x, double y, double width, double height)
    {
        // uniform module size, the barcode is centered in the given rectangle
        var m = Math.Min(width / TotalWidthModules, height / TotalHeightModules);
        // Only one of w and h fills the rectangle; the spare space on the other axis is split
        // evenly on both sides. For example, 100×60 with 25×25 modules gives m=2.4, w=h=60, and x
        // moves right by 20.
        var w = m * TotalWidthModules;
        var h = m * TotalHeightModules;
        x += (width - w) / 2;
        y += (height - h) / 2;

        canvas.SaveState();
        FillBackground(canvas, x, y, w, h);
        canvas.SetFillColor(Color);

        var left = x + QuietZone * m;
        // the module matrix starts from the top left corner, PDF
        // coordinates from the bottom one
        var top = y + h - QuietZone * m;
        // Fill is called only when at least one rectangle was added, so an all-light matrix leaves
        // no fill operator with an empty path.
        bool any = false;
        for (int row = 0; row < Rows; row++)
            for (int col = 0; col < Columns; col++)
            {
                if (!_modules[row, col]) continue;
                // horizontally adjacent modules form one rectangle
                // (fewer operations in the content stream)
                int startCol = col;
                while (col + 1 < Columns && _modules[row, col + 1]) col++;
                // The row is counted downward from the top edge. Row 0 occupies top-m to top.
                canvas.Rectangle(left + startCol * m, top - (row + 1) * m, (col - startCol + 1) * m, m);
                any = true;
            }
        if (any) canvas.Fill(false);
        canvas.RestoreState();
    }

    /// <summary>ASCII representation of the matrix (for diagnostics).</summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Columns; col++)
                sb.Append(_modules[row, col] ? '#' : ' ');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}

/// <summary>
/// One-dimensional barcode - a row of bars and gaps of variable widths.
/// </summary>
public class LinearBarcode : Barcode
{
    private readonly bool[] _modules;
    private readonly List<(string Text, int FirstModule, int LastModule)> _textGroups;
    private readonly HashSet<int> _guardModules;

    /// <summary><c>true</c> when the human-readable text should be printed under the barcode.</summary>
    public bool ShowText { get; set; } = true;

    /// <summary>Font of the human-readable text, Helvetica by default.</summary>
    public PdfFont Font { get; set; } = PdfStandardFont.Helvetica;

    private protected LinearBarcode(string text, bool[] modules, int quietZone,
        string? humanReadable = null,
        List<(string Text, int FirstModule, int LastModule)>? textGroups = null,
        HashSet<int>? guardModules = null) : base(text)
    {
        _modules = modules;
        QuietZone = quietZone;
        HumanReadableText = humanReadable ?? text;
        // With no groups given, the whole human-readable text is centred under the full module
        // span 0..Length.
        _textGroups = textGroups ?? new List<(string, int, int)> { (HumanReadableText, 0, modules.Length) };
        // An empty guard set means every bar is drawn at the same height.
        _guardModules = guardModules ?? new HashSet<int>();
    }

    /// <summary>The module pattern (<c>true</c> = bar).</summary>
    public IReadOnlyList<bool> Modules => _modules;

    /// <inheritdoc />
    public override int TotalWidthModules => _modules.Length + 2 * QuietZone;

    /// <summary>The text printed under the barcode (the content might differ from <see cref="Barcode.Text"/>).</summary>
    public string HumanReadableText { get; }

    /// <summary>Font size of the human-readable text in points - <c>null</c> automatic calculation.</summary>
    public double? FontSize { get; set; }

    /// <inheritdoc />
    public override void Draw(PdfCanvas canvas, double x, double y, double width, double height)
    {
        // uniform module size, the quiet zone is empty both on the left and on the right side
        var m = width / TotalWidthModules;
        // The automatic font size grows with the module width and never falls below 4 points. For
        // example, m=0.5 gives 4.5 pt.
        var fontSize = FontSize ?? Math.Max(4, m * 9);
        bool drawText = ShowText && HumanReadableText.Length > 0;
        // Bars stop 1.1 font sizes above the bottom, leaving a text band. Guard bars reach halfway
        // into that band.
        var barAreaBottom = drawText ? fontSize * 1.1 : 0;
        var barBottom = y + barAreaBottom;
        var guardBottom = y + barAreaBottom / 2;

        canvas.SaveState();
        // Unlike the matrix code, the full given rectangle is used without centring, so height
        // stretches only the bars.
        FillBackground(canvas, x, y, width, height);
        canvas.SetFillColor(Color);
        var left = x + QuietZone * m;
        bool any = false;
        for (int i = 0; i < _modules.Length; i++)
        {
            if (!_modules[i]) continue;
            // a compound bar -> one rectangle; normal and the extended
            // (guard) ones have different heights and so they form
            // separate rectangles
            int start = i;
            bool guard = _guardModules.Contains(i);
            while (i + 1 < _modules.Length && _modules[i + 1] && _guardModules.Contains(i + 1) == guard) i++;
            var bottom = guard ? guardBottom : barBottom;
            // Every bar reaches the top edge of the rectangle, so only its bottom varies.
            canvas.Rectangle(left + start * m, bottom, (i - start + 1) * m, y + height - bottom);
            any = true;
        }
        if (any) canvas.Fill(false);

        if (drawText)
        {
            // aligned in the middle under the given character group
            var textY = y + fontSize * .2;
            foreach (var (text, first, last) in _textGroups)
                canvas.DrawText(text, Font, fontSize, left + (first + last) / 2.0 * m, textY,
                    Color, TextAlignment.Center);
        }
        canvas.RestoreState();
    }

    /// <summary>Text representation of the modules (for diagnostics).</summary>
    public override string ToString() => new(_modules.Select(m => m ? '|' : ' ').ToArray());

    /// <summary>Adds widths (alternating bars and gaps, starting with the bar) in modules into the module pattern.</summary>
    private protected static void AppendWidths(List<bool> modules, IEnumerable<int> widths, bool startWithBar = true)
    {
        // Widths alternate between bar and gap. A zero width still flips the colour, so two of the
        // same colour can be joined by a zero between them.
        bool bar = startWithBar;
        foreach (var width in widths)
        {
            for (int i = 0; i < width; i++) modules.Add(bar);
            bar = !bar;
        }
    }
}

/// <summary>Drawing barcodes into a canvas.</summary>
public static class BarcodeCanvasExtensions
{
    /// <summary>Draws the barcode into the rectangle of the given size.</summary>
    public static PdfCanvas DrawBarcode(this PdfCanvas canvas, Barcode barcode,
        double x, double y, double width, double height)
    {
        barcode.Draw(canvas, x, y, width, height);
        return canvas;
    }

    /// <summary>Draws the barcode into the square with the given side.</summary>
    public static PdfCanvas DrawBarcode(this PdfCanvas canvas, MatrixBarcode barcode,
        double x, double y, double size) => canvas.DrawBarcode(barcode, x, y, size, size);
}
