using System.Globalization;

namespace CydeVan.Objects;

/// <summary>A PDF integer or real number.</summary>
public sealed class PdfNumber : PdfObject
{
    private readonly long _long;

    public PdfNumber(int value) : this((long)value) { }

    public PdfNumber(long value)
    {
        _long = value;
        Value = value;
        IsInteger = true;
    }

    public PdfNumber(double value)
    {
        Value = value;
    }

    public double Value { get; }

    /// <summary>Whether the number was an integer (and is written without a decimal point).</summary>
    public bool IsInteger { get; }

    public long LongValue => IsInteger ? _long : double.IsNaN(Value) ? 0 : (long)Math.Clamp(Value, long.MinValue, long.MaxValue);

    public int IntValue => (int)Math.Clamp(LongValue, int.MinValue, int.MaxValue);

    public override PdfObjectType ObjectType => PdfObjectType.Number;

    public override PdfObject Clone() => IsInteger ? new PdfNumber(_long) : new PdfNumber(Value);

    public string ToPdfString() => IsInteger ? _long.ToString(CultureInfo.InvariantCulture) : FormatReal(Value);

    /// <summary>A real in PDF syntax: invariant culture, no exponent, at most 6 decimals.</summary>
    public static string FormatReal(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
        string s = value.ToString("0.######", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }
}
