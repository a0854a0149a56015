namespace CydeVan.Fonts.TrueType;

/// <summary>GDEF glyph class; the values are those of the class definition table.</summary>
internal enum GlyphClass : byte
{
    Unknown = 0,
    Base = 1,
    Ligature = 2,
    Mark = 3,
    Component = 4,
}
