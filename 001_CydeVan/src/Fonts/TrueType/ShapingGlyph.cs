using CydeVan.Text.Shaping;

namespace CydeVan.Fonts.TrueType;

/// <summary>
/// Glyph-level shaping buffer entry: glyph ID + the source run clusters it
/// was produced from. Everything downstream (GSUB, GPOS, line breaking,
/// content emit) operates on <see cref="Gid"/> + <see cref="Cluster"/>.
/// </summary>
internal sealed class ShapingGlyph
{
    /// <summary>
    /// All of the state is in mutable fields, so the glyph can be changed in place while shaping.
    /// </summary>
    public int Gid;
    /// <summary>Index of first source char in the run.</summary>
    public int Cluster;
    /// <summary>Source code point (0 for emit-only insertions).</summary>
    public int CodePoint;
    public GlyphClass Class;
    /// <summary>Id of the ligature this glyph belongs to.</summary>
    public int LigatureId;
    /// <summary>Component index within the ligature.</summary>
    public int LigatureComponent;
    public bool Substituted;
    public bool Ligated;
    public bool Multiplied;
    /// <summary>Feature mask used for per-glyph lookup selection;
    /// uint.MaxValue applies everywhere.</summary>
    public uint Mask = uint.MaxValue;
    /// <summary>Number of components ligated into this glyph.</summary>
    public int ComponentCount = 1;
    /// <summary>Attach target (-1 = none).</summary>
    public int AttachTo = -1;
    /// <summary>Indic syllable number (shared by glyphs of one cluster).</summary>
    public int Syllable;
    /// <summary>Indic category of this glyph.</summary>
    public IndicCategory Category;
    /// <summary>Indic position of this glyph.</summary>
    public IndicPosition Position;
    /// <summary>Source text for emit.</summary>
    public string Chars;
    /// <summary>Source value of the glyph that produced this one.</summary>
    public int Source;
    // Mutated by GPOS.
    public int XAdvance, YAdvance, XOffset, YOffset;
    public bool CursiveAttached;

    /// <summary>
    /// The copy is shallow: Chars and every other field are copied as they are, and the copy can
    /// then be changed on its own.
    /// </summary>
    public ShapingGlyph Clone() => (ShapingGlyph)MemberwiseClone();
}
