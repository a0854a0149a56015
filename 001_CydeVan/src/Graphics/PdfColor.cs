/*
 * Immutable color value that stores up to four components, each clamped to 0..1, together with the
 * color space they belong to. The factory methods choose the space and fill any unused components
 * with zero. FromHex expands the short form and parses six hex digits into FromRgb, which scales
 * each byte by 1/255. Components and GetOperator then give the component array sized to the space
 * and the PDF color operator for stroking or filling.
 */
using System.Globalization;

namespace CydeVan.Graphics;

/// <summary>
/// Color value in a gray, RGB or CMYK color space. Components are clamped to the range 0..1.
/// </summary>
public readonly record struct PdfColor
{
    private PdfColor(PdfColorSpace space, double c1, double c2 = 0d, double c3 = 0d, double c4 = 0d)
    {
        ColorSpace = space;
        // Clamping replaces out-of-range input instead of rejecting it, so 1.2 becomes 1 and -0.5
        // becomes 0.
        C1 = Math.Clamp(c1, 0d, 1d);
        C2 = Math.Clamp(c2, 0d, 1d);
        C3 = Math.Clamp(c3, 0d, 1d);
        C4 = Math.Clamp(c4, 0d, 1d);
    }

    public PdfColorSpace ColorSpace { get; }
    public double C1 { get; }
    public double C2 { get; }
    public double C3 { get; }
    public double C4 { get; }

    public static PdfColor Gray(double gray)
    {
        return new PdfColor(PdfColorSpace.Gray, gray, 0d, 0d, 0d);
    }

    public static PdfColor Rgb(double r, double g, double b)
    {
        return new PdfColor(PdfColorSpace.Rgb, r, g, b, 0d);
    }

    public static PdfColor FromRgb(byte r, byte g, byte b)
    {
        // A byte of 128 gives 128/255, about 0.502.
        return new PdfColor(PdfColorSpace.Rgb, r / 255d, g / 255d, b / 255d, 0d);
    }

    public static PdfColor Cmyk(double c, double m, double y, double k)
    {
        return new PdfColor(PdfColorSpace.Cmyk, c, m, y, k);
    }

    /// <summary>
    /// Parse a color in the form "#RGB" or "#RRGGBB".
    /// </summary>
    public static PdfColor FromHex(string hex)
    {
        // Every leading '#' is removed, and so is none if absent, so "F0A" and "##F0A" are both
        // accepted.
        string value = hex.TrimStart('#');
        if (value.Length == 3)
        {
            // Each digit is doubled, so "F0A" becomes "FF00AA".
            value = string.Concat(value.Select(c => new string(c, 2)));
        }

        // Lengths other than 3 or 6 fail here before any parsing, and non-hex characters make
        // TryParse fail.
        if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            throw new FormatException("Invalid color '" + hex + "'.");
        }

        // The byte casts keep the low 8 bits of each shift, so 0xFF00AA gives r 0xFF, g 0x00, b
        // 0xAA.
        return FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    internal double[] Components
    {
        get
        {
            return ColorSpace switch
            {
                PdfColorSpace.Gray => new[] { C1 },
                PdfColorSpace.Rgb => new[] { C1, C2, C3 },
                _ => new[] { C1, C2, C3, C4 }
            };
        }
    }

    internal string GetOperator(bool stroke)
    {
        // Uppercase names set the stroking color and lowercase names set the fill color.
        return ColorSpace switch
        {
            PdfColorSpace.Gray => stroke ? "G" : "g",
            PdfColorSpace.Rgb => stroke ? "RG" : "rg",
            PdfColorSpace.Cmyk => stroke ? "K" : "k",
            _ => "K"
        };
    }

    public static readonly PdfColor Black = Gray(0d);
    public static readonly PdfColor White = Gray(1d);
    public static readonly PdfColor LightGray = Gray(0.83);
    public static readonly PdfColor DarkGray = Gray(0.4);
    public static readonly PdfColor Red = Rgb(1d, 0d, 0d);
    public static readonly PdfColor Green = Rgb(0d, 0.5, 0d);
    public static readonly PdfColor Lime = Rgb(0d, 1d, 0d);
    public static readonly PdfColor Blue = Rgb(0d, 0d, 1d);
    public static readonly PdfColor Yellow = Rgb(1d, 1d, 0d);
    public static readonly PdfColor Orange = Rgb(1d, 0.65, 0d);
}
