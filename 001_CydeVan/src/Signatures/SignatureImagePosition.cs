namespace CydeVan.Signatures;

/// <summary>Where the image of a visible signature goes; the text takes the rest of the field.</summary>
public enum SignatureImagePosition
{
    Left,
    Right,
    Top,
    Bottom,
    /// <summary>The image fills the field behind the text.</summary>
    Background,
}
