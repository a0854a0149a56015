/*
 * Turns colour-operator operands into a PdfColor for a resolved ColorSpace. It catches input
 * errors during conversion and resolution, so a malformed operand yields null or Gray instead of
 * an exception. The three device singletons keep their own colour model, and every other
 * non-pattern space is converted through its ToRgb.
 */
using CydeVan.Objects;

namespace CydeVan.Graphics;

internal static class ContentColor
{
    /// <summary>
    /// The drawing colour for a set of operands in <paramref name="space"/>.
    /// Null for a pattern space, or when the operands cannot be converted.
    /// </summary>
    public static PdfColor? ToColor(ColorSpace space, IReadOnlyList<PdfObject> operands)
    {
        try
        {
            // Errors from Convert or ToRgb that count as bad input yield null instead of
            // propagating.
            return Convert(space, operands);
        }
        catch (Exception e) when (PdfException.IsUnexpectedInputError(e) || e is PdfException)
        {
            return null;
        }
    }

    public static ColorSpace ResolveSpace(PdfObject? operand, PdfDictionary? resources)
    {
        try
        {
            return ColorSpace.Resolve(operand, resources);
        }
        catch (Exception e) when (PdfException.IsUnexpectedInputError(e) || e is PdfException)
        {
            // A space that fails to resolve is treated as DeviceGray.
            return ColorSpace.Gray;
        }
    }

    public static PdfColor? InitialColor(ColorSpace space)
        => ToColor(space, space.Initial.Select(v => (PdfObject)new PdfNumber(v)).ToList());

    private static PdfColor? Convert(ColorSpace space, IReadOnlyList<PdfObject> operands)
    {
        if (space.IsPattern) return null;

        // Clamps to 0..1 and rounds to five decimals, with non-finite values as 0: 0.123456789
        // gives 0.12346 and 1.7 gives 1.
        static double Unit(double v) => double.IsFinite(v) ? Math.Round(Math.Clamp(v, 0, 1), 5) : 0;

        var c = new double[space.Components];
        // Missing or non-number operands leave their component at 0, and extra operands are
        // ignored.
        for (var i = 0; i < c.Length && i < operands.Count; i++)
            c[i] = operands[i] is PdfNumber n ? n.Value : 0;

        // Reference comparison against the shared singletons.
        if (space == ColorSpace.Gray) return PdfColor.Gray(Unit(c[0]));
        if (space == ColorSpace.Rgb) return PdfColor.Rgb(Unit(c[0]), Unit(c[1]), Unit(c[2]));
        if (space == ColorSpace.Cmyk) return PdfColor.Cmyk(Unit(c[0]), Unit(c[1]), Unit(c[2]), Unit(c[3]));

        // Other spaces convert through ToRgb, and Unit is not applied on this path.
        var rgb = space.ToRgb(c);
        return PdfColor.FromRgb(rgb.R, rgb.G, rgb.B);
    }
}
