/*
 * Wraps one widget annotation, exposing its rectangle, appearance states, visibility, rotation and
 * MK/BS styling. Styling setters edit the annotation dictionary and then call back into the owning
 * field, set by the field's constructor, to rebuild appearances. A widget with no field skips that
 * step. The MK dictionary is created only when a value must be written, never when one is removed.
 */
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>Widget annotation of a form field.</summary>
public sealed class PdfWidget
{
    internal PdfWidget(PdfDictionary dictionary, PdfPage page)
    {
        Dictionary = dictionary;
        Page = page;
    }

    public PdfDictionary Dictionary { get; }
    public PdfPage Page { get; internal set; }
    public PdfRectangle Rect
    {
        // A missing Rect yields the default rectangle instead of failing.
        get => Dictionary.GetRectangle(PdfName.Rect) ?? default;
        set => Dictionary[PdfName.Rect] = PdfArray.FromRectangle(value);
    }
    public string? AppearanceState => Dictionary.GetName(PdfName.AS)?.Value;
    public IReadOnlyList<string> OnStates
    {
        get
        {
            // On states are the keys of the normal appearance dictionary other than Off. A single
            // N stream, or no AP, means there are none.
            var ap = Dictionary.GetDictionary(PdfName.AP)?.GetDictionary(PdfName.N);
            if (ap is null || ap is PdfStream) return Array.Empty<string>();
            return ap.Keys.Select(k => k.Value).Where(k => k != "Off").ToList();
        }
    }
    public bool IsHidden
    {
        // The setter keeps all other annotation flag bits unchanged.
        get => (Dictionary.GetInt(PdfName.F, 0) & (int)AnnotationFlags.Hidden) != 0;
        set => Dictionary.Set(PdfName.F, value
            ? Dictionary.GetInt(PdfName.F, 0) | (int)AnnotationFlags.Hidden
            : Dictionary.GetInt(PdfName.F, 0) & ~(int)AnnotationFlags.Hidden);
    }
    internal PdfFormField? Field { get; set; }

    /// <summary>Appearance rotation in degrees.</summary>
    public int Rotation
    {
        get => AppearanceGenerator.GetRotation(Dictionary);
        set
        {
            // Rejects values such as 45. Accepted values are then normalized, and a result of 0
            // drops R rather than storing it.
            if (value % 90 != 0)
                throw new ArgumentException("Rotation must be a multiple of 90.", nameof(value));
            var r = AppearanceGenerator.NormalizeRotation(value);
            if (r == 0) GetMk(false)?.Remove(PdfName.Get("R"));
            else GetMk(true)!.Set(PdfName.Get("R"), r);
            Field?.RegenerateAppearance();
        }
    }
    /// <summary>Border colour (MK/BC).</summary>
    public PdfColor? BorderColor
    {
        get => AppearanceGenerator.ReadColor(Dictionary.GetDictionary(PdfName.MK), "BC");
        set => SetMkColor("BC", value);
    }
    /// <summary>Background colour (MK/BG).</summary>
    public PdfColor? BackgroundColor
    {
        get => AppearanceGenerator.ReadColor(Dictionary.GetDictionary(PdfName.MK), "BG");
        set => SetMkColor("BG", value);
    }
    /// <summary>Border width in points (BS/W; 0 = none).</summary>
    public double BorderWidth
    {
        // Defaults to 1 when BS or its W entry is missing.
        get => Dictionary.GetDictionary(PdfName.BS)?.GetDouble(PdfName.W, 1.0) ?? 1.0;
        set
        {
            if (value < 0.0)
                throw new ArgumentOutOfRangeException(nameof(value), "The border width must not be negative.");
            var bs = Dictionary.GetDictionary(PdfName.BS);
            // Creates BS on first use so that the width can be stored.
            if (bs is null) Dictionary[PdfName.BS] = bs = new PdfDictionary();
            bs.Set(PdfName.W, value);
            Field?.RegenerateAppearance();
        }
    }

    /// <summary>
    /// With create false, a missing MK stays missing and null is returned, which the removals rely
    /// on.
    /// </summary>
    private PdfDictionary? GetMk(bool create)
    {
        var mk = Dictionary.GetDictionary(PdfName.MK);
        if (mk is null && create) Dictionary[PdfName.MK] = mk = new PdfDictionary();
        return mk;
    }
    private void SetMkColor(string key, PdfColor? color)
    {
        // A colour is stored as its component array, and null removes the key.
        if (color is { } c)
            GetMk(true)![PdfName.Get(key)] = PdfArray.FromNumbers(c.Components);
        else
            GetMk(false)?.Remove(PdfName.Get(key));
        Field?.RegenerateAppearance();
    }

    /// <summary>Extracts the images of this widget.</summary>
    public IReadOnlyList<PdfExtractedImage> ExtractImages() => PdfImageExtractor.Extract(Dictionary);
}
