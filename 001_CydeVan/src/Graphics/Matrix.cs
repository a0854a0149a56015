namespace CydeVan.Graphics;

/// <summary>A 2D affine transform in PDF form: [a b c d e f].</summary>
public readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
{
    public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

    public static Matrix Translate(double x, double y) => new(1, 0, 0, 1, x, y);
    public static Matrix Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    public static Matrix Rotate(double degrees)
    {
        var r = degrees * Math.PI / 180;
        var cos = Math.Cos(r);
        var sin = Math.Sin(r);
        // Positive degrees turn (1, 0) toward (0, 1). At 90 degrees, (1, 0) maps to (0, 1).
        return new Matrix(cos, sin, -sin, cos, 0, 0);
    }

    /// <summary>Concatenation: applying <c>this</c> first, then <paramref name="other"/>.</summary>
    public Matrix Multiply(Matrix other)
        => new(
            A * other.A + B * other.C, A * other.B + B * other.D,
            C * other.A + D * other.C, C * other.B + D * other.D,
            E * other.A + F * other.C + other.E, E * other.B + F * other.D + other.F);

    /// <summary>The transform applied to (x, y).</summary>
    public (double X, double Y) Transform(double x, double y)
        => (A * x + C * y + E, B * x + D * y + F);
}
