using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;

namespace CydeVan.Signatures;

/// <summary>What a visible signature field looks like.</summary>
public sealed class PdfSignatureAppearance
{
    /// <summary>The text shown in the field.</summary>
    public string? Text { get; set; }

    /// <summary>An image shown in the field.</summary>
    public PdfImage? Image { get; set; }

    /// <summary>How the image is placed in the field.</summary>
    public SignatureImagePosition ImagePosition { get; set; }

    /// <summary>The font size of the text.</summary>
    public double FontSize { get; set; }

    /// <summary>The font for the text (Helvetica by default).</summary>
    public PdfFont? Font { get; set; } = PdfStandardFont.Helvetica;

    /// <summary>The text colour.</summary>
    public PdfColor TextColor { get; set; } = PdfColor.Black;

    /// <summary>The date format (.NET style).</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss zzz";

    /// <summary>Fill colour behind the appearance; null leaves it transparent.</summary>
    public PdfColor? Background { get; set; }

    /// <summary>Border around the appearance.</summary>
    public PdfColor? Border { get; set; }

    /// <summary>Keeps the appearance upright.</summary>
    public bool KeepUpright { get; set; } = true;

    /// <summary>The share of the field used for the text strip.</summary>
    public double TextStripRatio { get; set; } = 0.3;

    /// <summary>Draws straight into the field appearance (width and height in points).</summary>
    public Action<PdfCanvas, double, double>? Draw { get; set; }
}
