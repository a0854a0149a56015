/*
 * Margins in points, given per side, as one value for all sides, or as horizontal/vertical pairs;
 * a double converts implicitly.
 */
namespace CydeVan.Layout;

/// <summary>Margin amounts (points), top/bottom/left/right.</summary>
public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
{
    public Thickness(double all) : this(all, all, all, all) { }
    /// <summary>
    /// Positional order is Left, Top, Right, Bottom.
    /// </summary>
    public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }

    public double Horizontal => Left + Right;
    public double Vertical => Top + Bottom;

    public static implicit operator Thickness(double all) => new(all);
}
