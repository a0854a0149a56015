namespace CydeVan.Layout;

/// <summary>The label drawn before each item of a <see cref="ListElement"/>.</summary>
public enum ListStyle
{
    Bullet,
    Dash,
    Decimal,
    LowerAlpha,
    UpperAlpha,
    LowerRoman,
    UpperRoman,
}
