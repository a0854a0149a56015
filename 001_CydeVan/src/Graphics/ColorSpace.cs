/*
 * Turns a PDF colour space operand (a family name, a resource name or an array) into a ColorSpace
 * object that reports its component count, initial colour and image decode defaults, and converts
 * component values to RGB. Resolve dispatches on the family name. It recurses through resource
 * lookups and nested base, alternate or underlying spaces up to a fixed depth, and falls back to
 * Gray for anything it cannot read. The three device spaces are shared singletons, while every
 * other family gets a new instance per call. An Indexed space converts its palette through its
 * base space once and keeps the result.
 */
using CydeVan.Objects;

namespace CydeVan.Graphics;

/// <summary>
/// A PDF colour space, resolved from a colour space name or a colour space array.
/// </summary>
internal abstract partial class ColorSpace
{
    /// <summary>
    /// Limits nested resolution: each resource-name lookup or nested base, alternate or underlying
    /// space adds one level, and a call at depth 9 returns Gray, so a named space that refers to
    /// itself stops instead of recursing forever.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Resolve hands out these same objects for every device, Cal and matching ICCBased space, so
    /// callers can recognise them by reference.
    /// </summary>
    public static readonly ColorSpace Gray = new DeviceGray();
    public static readonly ColorSpace Rgb = new DeviceRgb();
    public static readonly ColorSpace Cmyk = new DeviceCmyk();

    /// <summary>
    /// Number of values a colour in this space has; ContentColor sizes its component array from it
    /// before calling ToRgb.
    /// </summary>
    public abstract int Components { get; }
    public abstract Rgb ToRgb(ReadOnlySpan<double> c);

    /// <summary>The initial colour (non-stroking).</summary>
    public virtual double[] Initial => new double[Components];

    /// <summary>
    /// True only for PatternSpace, which has no direct colour; ContentColor returns null for it.
    /// </summary>
    public virtual bool IsPattern => false;

    /// <summary>For a pattern space: the underlying space that only
    /// a shading pattern uses.</summary>
    public virtual ColorSpace? Underlying => null;

    /// <summary>True for a Separation colour space named "None".</summary>
    public virtual bool IsNone => false;

    /// <summary>The Decode default for an image in this space.</summary>
    public virtual double[] DefaultDecode(int bitsPerComponent)
    {
        // One [min, max] pair per component, each 0 to 1: three components give [0, 1, 0, 1, 0,
        // 1]. bitsPerComponent is ignored here; of the overrides, only Indexed uses it.
        var d = new double[2 * Components];
        for (var i = 0; i < Components; i++) d[2 * i + 1] = 1;
        return d;
    }

    /// <summary>
    /// The operand is dereferenced first, then matched as a name before it is tried as an array;
    /// resources supplies the ColorSpace dictionary for names that are not a built-in family.
    /// </summary>
    public static ColorSpace Resolve(PdfObject? value, PdfDictionary? resources = null, int depth = 0)
    {
        value = value?.Resolve();
        if (depth > MaxDepth || value is null) return Gray;

        switch (value)
        {
            // Abbreviated names and the Cal families share the device singletons.
            case PdfName { Value: "DeviceGray" or "G" or "CalGray" }: return Gray;
            case PdfName { Value: "DeviceRGB" or "RGB" or "CalRGB" }: return Rgb;
            case PdfName { Value: "DeviceCMYK" or "CMYK" }: return Cmyk;
            // A bare Pattern name has no underlying space, so its Components is 0.
            case PdfName { Value: "Pattern" }: return new PatternSpace();
            case PdfName name:
            {
                // Any other name is looked up in the resources ColorSpace dictionary, and the
                // entry is resolved one level deeper; a missing dictionary or entry gives Gray.
                var csDict = resources?.GetDictionary(PdfName.ColorSpace);
                var resolved = csDict?.Get(name);
                return resolved is null ? Gray : Resolve(resolved, resources, depth + 1);
            }
        }

        // Anything that is not a non-empty array, such as a number, also falls back to Gray.
        if (value is not PdfArray arr || arr.Count == 0) return Gray;
        // The first element names the family; if it is not a name, op is null and the default case
        // returns Gray.
        var op = arr[0].Resolve() as PdfName;
        switch (op?.Value)
        {
            case "DeviceGray" or "CalGray" or "G":
                return Gray;
            case "DeviceRGB" or "CalRGB" or "RGB":
                return Rgb;
            case "DeviceCMYK" or "CMYK":
                return Cmyk;
            case "Pattern":
                return new PatternSpace(arr.Count > 1 ? Resolve(arr[1], resources, depth + 1) : null);

            case "Lab":
                // The Range entry comes from the dictionary in the second element; when it is
                // absent, Lab uses its default ranges.
                return new Lab(arr.Count > 1 ? (arr[1].Resolve() as PdfDictionary)?.GetArray(PdfName.Get("Range")) : null);

            case "ICCBased":
            {
                var stream = arr.Count > 1 ? arr[1].Resolve() as PdfStream : null;
                // An N of 1, 3 or 4 selects a device singleton; any other N, or a missing stream,
                // falls through to the Alternate entry and then to Rgb.
                return stream?.GetInt(PdfName.N) switch
                {
                    1 => Gray,
                    3 => Rgb,
                    4 => Cmyk,
                    _ => stream?.Get(PdfName.Get("Alternate")) is { } alternate
                        ? Resolve(alternate, resources, depth + 1)
                        : Rgb,
                };
            }
            case "Indexed" or "I":
            {
                // Indexed needs the family, base, hival and lookup elements; shorter arrays give
                // Gray.
                if (arr.Count < 4) return Gray;
                var baseSpace = Resolve(arr[1], resources, depth + 1);
                // hival is clamped to 0..255, so a missing or non-numeric value yields a one-entry
                // palette.
                var hival = Math.Clamp((arr[2].Resolve() as PdfNumber)?.IntValue ?? 0, 0, 255);
                // Lookup bytes come from a string or a stream; anything else gives an empty table,
                // whose entries later read as 0.
                var lookup = arr[3].Resolve() switch
                {
                    PdfString s => s.Bytes,
                    PdfStream s => s.GetBytes(),
                    _ => [],
                };
                return new Indexed(baseSpace, hival, lookup);
            }
            case "Separation" or "DeviceN":
            {
                // Separation carries a single name and DeviceN an array of names; entries that are
                // not names become null.
                string?[]? names = op.Value == "Separation"
                    ? [arr.Count > 1 ? (arr[1].Resolve() as PdfName)?.Value : null]
                    : arr.Count > 1 ? (arr[1].Resolve() as PdfArray)?.Select(n => (n.Resolve() as PdfName)?.Value).ToArray() : null;
                // A missing name array counts as one unnamed component, and the count is then held
                // to 1..32.
                names ??= [null];
                var count = Math.Clamp(names.Length, 1, 32);
                // NoneSpace needs every name to be None; an empty DeviceN array passes this test
                // vacuously and yields NoneSpace(1).
                if (names.All(n => n == "None")) return new NoneSpace(count);
                var alternate = arr.Count > 2 ? Resolve(arr[2], resources, depth + 1) : Gray;
                var func = arr.Count > 3 ? PdfFunction.Load(arr[3], 0) : null;
                // Without a tint function, or when the alternate is itself a pattern space, values
                // cannot be mapped through the alternate, so the approximation is used instead.
                if (func is null || alternate.IsPattern)
                    return new TintApproximation(count);
                return new TintSpace(count, alternate, func);
            }
            default:
                return Gray;
        }
    }

    /// <summary>
    /// Non-finite inputs become 0 and all inputs are clamped to 0..1; each channel is then a
    /// polynomial in c, m, y and k starting from 255, so all four at 0 give white (255, 255, 255).
    /// </summary>
    internal static Rgb CmykToRgb(double c, double m, double y, double k)
    {
        c = Math.Clamp(double.IsFinite(c) ? c : 0, 0, 1);
        m = Math.Clamp(double.IsFinite(m) ? m : 0, 0, 1);
        y = Math.Clamp(double.IsFinite(y) ? y : 0, 0, 1);
        k = Math.Clamp(double.IsFinite(k) ? k : 0, 0, 1);

        var vr = 255 + c * (-4.387332384609988 * c + 54.48615194189176 * m + 18.82290502165302 * y + 212.25662451639585 * k - 285.2331026137004)
                 + m * (1.7149763477362134 * m - 5.6096736904047315 * y - 17.873870861415444 * k - 5.497006427196366)
                 + y * (-2.5217340131683033 * y - 21.248923337353073 * k + 17.5119270841813)
                 + k * (-21.86122147463605 * k - 189.48180835922747);
        var vg = 255 + c * (8.841041422036149 * c + 60.118027045597366 * m + 6.871425592049007 * y + 31.159100130055922 * k - 79.2970844816548)
                 + m * (-15.310361306967817 * m + 17.575251261109482 * y + 131.35250912493976 * k - 190.9453302588951)
                 + y * (4.444339102852739 * y + 9.8632861493405 * k - 24.86741582555878)
                 + k * (-20.737325471181034 * k - 187.80453709719578);
        var vb = 255 + c * (0.8842522430003296 * c + 8.078677503112928 * m + 30.89978309703729 * y - 0.23883238689178934 * k - 14.183576799673286)
                 + m * (10.49593273432072 * m + 63.02378494754052 * y + 50.606957656360734 * k - 112.23884253719248)
                 + y * (0.03296041114873217 * y + 115.60384449646641 * k - 193.58209356861505)
                 + k * (-22.33816807309886 * k - 180.12613974708367);
        return new Rgb(Clamp(vr), Clamp(vg), Clamp(vb));
    }

    /// <summary>
    /// Clamps and then rounds: -3.2 gives 0 and 254.6 gives 255.
    /// </summary>
    private static byte Clamp(double v) => (byte)Math.Round(Math.Clamp(v, 0, 255));

    private sealed class DeviceGray : ColorSpace
    {
        public override int Components => 1;
        public override Rgb ToRgb(ReadOnlySpan<double> c) { return CydeVan.Graphics.Rgb.FromUnit(c[0], c[0], c[0]); }
    }

    private sealed class DeviceRgb : ColorSpace
    {
        public override int Components => 3;
        public override Rgb ToRgb(ReadOnlySpan<double> c) => CydeVan.Graphics.Rgb.FromUnit(c[0], c[1], c[2]);
    }

    private sealed class DeviceCmyk : ColorSpace
    {
        public override int Components => 4;
        /// <summary>
        /// The CMYK initial colour has k = 1 and the other three at 0.
        /// </summary>
        public override double[] Initial => [0, 0, 0, 1];
        public override Rgb ToRgb(ReadOnlySpan<double> c) => CmykToRgb(c[0], c[1], c[2], c[3]);
    }

    /// <summary>CIE L*a*b* colour space with a range for the a* and b* components.</summary>
    private sealed class Lab(PdfArray? rangeValue) : ColorSpace
    {
        /// <summary>
        /// The four Range numbers are a* min and max, then b* min and max; with fewer than four
        /// entries, both ranges are -100..100.
        /// </summary>
        private readonly double[] _range = rangeValue is { Count: >= 4 } ? [rangeValue.GetDouble(0), rangeValue.GetDouble(1), rangeValue.GetDouble(2), rangeValue.GetDouble(3)] : [-100, 100, -100, 100];

        public override int Components => 3;
        /// <summary>
        /// Image samples decode L* over 0..100 and a*, b* over the Range.
        /// </summary>
        public override double[] DefaultDecode(int bitsPerComponent) { return new[] { 0.0, 100.0, _range[0], _range[1], _range[2], _range[3] }; }

        public override Rgb ToRgb(ReadOnlySpan<double> c)
        {
            const double wx = 0.9642, wz = 0.8249;
            // F is cubic above 6/29 and linear below it; both pieces give the same value at t =
            // 6/29.
            double F(double t) => t > 6 / 29d ? t * t * t : (3 * 6 / 29d * 6 / 29d) * (t - 4 / 29d);
            double Gamma(double v)
            {
                // Values are encoded with a 12.92 slope up to 0.0031308 and a 1/2.4 power curve
                // above it.
                return v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(Math.Max(v, 0), 1 / 2.4) - 0.055;
            }
            // Only a* and b* are clamped to the Range; L* is used as given.
            var a = Math.Clamp(c[1], _range[0], _range[1]);
            var b = Math.Clamp(c[2], _range[2], _range[3]);
            var l = (c[0] + 16) / 116;
            var fa = l + a / 500;
            var fb = l - b / 200;
            var x = wx * F(fa);
            var y = F(l);
            var z = wz * F(fb);
            // The weighted XYZ values pass through a 3×3 matrix into linear RGB before Gamma is
            // applied.
            var r = 3.1339 * x - 1.6169 * y - 0.4906 * z;
            var gg = -0.9788 * x + 1.9161 * y + 0.0335 * z;
            var bb = 0.0719 * x - 0.229 * y + 1.4052 * z;
            return CydeVan.Graphics.Rgb.FromUnit(Gamma(r), Gamma(gg), Gamma(bb));
        }
    }

    /// <summary>Indexed colour space: a palette of base-space colours.</summary>
    private sealed class Indexed(ColorSpace baseSpace, int hival, byte[] lookup) : ColorSpace
    {
        /// <summary>
        /// Built on first access to Palette and reused for every later conversion.
        /// </summary>
        private Rgb[]? _palette;

        public override int Components => 1;

        /// <summary>
        /// Samples stay raw palette indices: at 8 bits the decode range is [0, 255], and at 4 bits
        /// it is [0, 15].
        /// </summary>
        public override double[] DefaultDecode(int bitsPerComponent) { return [0.0, (1 << bitsPerComponent) - 1]; }

        /// <summary>
        /// One entry for each index from 0 to hival, so hival + 1 colours.
        /// </summary>
        public Rgb[] Palette => _palette ??= Enumerable.Range(0, hival + 1).Select(Lookup).ToArray();

        private Rgb Lookup(int index)
        {
            // Entry index uses n consecutive lookup bytes starting at index * n; with an RGB base,
            // index 2 reads bytes 6, 7 and 8.
            var n = baseSpace.Components;
            // At least one slot is allocated even for a base with no components, but only the
            // first n are passed to ToRgb.
            Span<double> c = stackalloc double[Math.Max(1, n)];
            // Each byte is scaled by 1/255 and mapped into the base space's decode range, so with
            // a Lab base a byte of 255 becomes L* 100.
            var di = baseSpace.DefaultDecode(8);
            for (var i = 0; i < n; i++)
            {
                var b = index * n + i;
                var raw = b < lookup.Length ? lookup[b] / 255d : 0;
                c[i] = di[2 * i] + raw * (di[2 * i + 1] - di[2 * i]);
            }
            return baseSpace.ToRgb(c[..n]);
        }

        public override Rgb ToRgb(ReadOnlySpan<double> c)
        {
            // The operand is rounded to an index and clamped into the palette: a non-finite value
            // picks entry 0, and 3.6 picks entry 4.
            return Palette[Math.Clamp((int)Math.Round(double.IsFinite(c[0]) ? c[0] : 0), 0, hival)];
        }
    }

    /// <summary>Separation/DeviceN tint transform mapped into the alternate space.</summary>
    private sealed partial class TintSpace : ColorSpace
    {
        private readonly int _components;
        private readonly ColorSpace _alternate;
        private readonly PdfFunction _tint;
        private readonly Dictionary<long, Rgb> _cache = [];

        public TintSpace(int components, ColorSpace alternate, PdfFunction tint)
        {
            _components = components;
            _alternate = alternate;
            _tint = tint;
        }

        public override int Components => _components;
        /// <summary>
        /// Each tint component starts at 1.0.
        /// </summary>
        public override double[] Initial => Enumerable.Repeat(1.0, _components).ToArray();
    }

    /// <summary>Tint over a pattern colour space is not mapped; ToRgb is
    /// the value-based approximation used only as a last resort.</summary>
    private sealed class TintApproximation(int components) : ColorSpace
    {
        public override int Components => components;
        public override double[] Initial => Enumerable.Repeat(1.0, components).ToArray();

        public override Rgb ToRgb(ReadOnlySpan<double> c)
        {
            // The largest component sets the grey level, and starting at 0 means negative values
            // have no effect: tints [0.3, 0.8] give grey 0.2.
            var darkest = 0.0;
            foreach (var v in c) darkest = Math.Max(darkest, v);
            return CydeVan.Graphics.Rgb.FromUnit(1 - darkest, 1 - darkest, 1 - darkest);
        }
    }

    /// <summary>A Separation colour named "None" paints nothing.</summary>
    private sealed class NoneSpace(int components) : ColorSpace
    {
        public override int Components => components;
        public override double[] Initial => Enumerable.Repeat(1.0, components).ToArray();
        public override bool IsNone => true;
        public override Rgb ToRgb(ReadOnlySpan<double> c) => CydeVan.Graphics.Rgb.Black;
    }

    /// <summary>/Pattern colour space, optionally over an underlying space.</summary>
    private sealed class PatternSpace(ColorSpace? underlying = null) : ColorSpace
    {
        /// <summary>
        /// Without an underlying space the count is 0, so a component array for this space is
        /// empty.
        /// </summary>
        public override int Components => underlying?.Components ?? 0;
        public override double[] Initial => new double[Components];
        public override bool IsPattern => true;
        public override ColorSpace? Underlying => underlying;

        public override Rgb ToRgb(ReadOnlySpan<double> c) => CydeVan.Graphics.Rgb.Black;
    }
}
