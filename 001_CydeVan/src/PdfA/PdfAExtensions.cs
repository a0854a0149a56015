/*
 * Maps each PDF/A conformance value to its part number and level letter; the two checks at the end
 * are built from these mappings.
 */
namespace CydeVan.PdfA;

internal static class PdfAExtensions
{
    /// <summary>
    /// Unlisted values, PdfA4 and PdfA4F included, fall to part 4.
    /// </summary>
    public static int Part(this PdfAConformance c) => c switch
    {
        PdfAConformance.PdfA1B => 1,
        PdfAConformance.PdfA2B or PdfAConformance.PdfA2U => 2,
        PdfAConformance.PdfA3A or PdfAConformance.PdfA3B or PdfAConformance.PdfA3U => 3,
        _ => 4
    };

    public static string Level(this PdfAConformance c) => c switch
    {
        PdfAConformance.PdfA2U or PdfAConformance.PdfA3U => "U",
        PdfAConformance.PdfA3A => "A",
        PdfAConformance.PdfA4 => "",
        PdfAConformance.PdfA4F => "F",
        _ => "B"
    };

    /// <summary>
    /// Part 4 needs Unicode at any level, e.g. PdfA4F with level F.
    /// </summary>
    public static bool RequiresUnicode(this PdfAConformance c) => c.Level() == "U" || c.Part() == 4;
    public static bool AllowsAnyAttachment(this PdfAConformance c) => c.Part() == 3 || c == PdfAConformance.PdfA4F;
}
