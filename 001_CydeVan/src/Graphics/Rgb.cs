/*
 * Holds an 8-bit RGB color and builds one from unit-range doubles, reading non-finite values as 0
 * and clamping to 0..1.
 */
namespace CydeVan.Graphics;

using System;

/// <summary>A straight 8-bit RGB color.</summary>
internal readonly record struct Rgb(byte R, byte G, byte B)
{
    public static Rgb FromUnit(double r, double g, double b) => new(ToByte(r), ToByte(g), ToByte(b));

    private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255);

    public static readonly Rgb Black = new(0, 0, 0);
}
