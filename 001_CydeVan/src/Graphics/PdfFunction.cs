/*
 * Reads PDF function objects into evaluators and runs them. Load reads FunctionType and builds one
 * of four nested subclasses. It then replaces Domain and Range with the dictionary's own arrays,
 * and Validate decides whether to keep the result. At run time Evaluate fills and clamps the
 * inputs, calls the subclass's Compute, then clamps the outputs to Range. Stitching and Combined
 * call Evaluate on their children, so clamping happens again at every level. Calculator parses its
 * PostScript-style body once into instruction records and runs them on a fixed-size stack with a
 * step budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydeVan.Objects;
namespace CydeVan.Graphics;
/// <summary>
/// Evaluates PDF functions as specified by ISO 32000-2:2020 § 7.10. A function
/// maps a point in its domain to a point in its range.
/// </summary>
internal abstract class PdfFunction
{
    /// <summary>
    /// Load gives up once depth exceeds this, so stitching functions can nest through depths 0 to 8
    /// and no further.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Domain holds one lower/upper pair per input, so the default [0, 1] means one input. Load
    /// trims an odd-length Domain, so five numbers become four, which means two inputs.
    /// </summary>
    public int Inputs => Domain.Length / 2;

    /// <summary>
    /// Validate accepts only 1 to 32 outputs.
    /// </summary>
    public abstract int Outputs { get; }

    /// <summary>
    /// Flat list of lower/upper pairs, one per input. Load replaces it after Create has run, and
    /// Combined shares the first part's array.
    /// </summary>
    protected double[] Domain = [ 0.0, 1.0 ];

    /// <summary>
    /// Null means outputs are not clamped. If Range has fewer pairs than there are outputs, only
    /// the leading outputs are clamped.
    /// </summary>
    protected double[]? Range;

    protected abstract void Compute(ReadOnlySpan<double> x, Span<double> output);

    /// <summary>
    /// Evaluates the function. Missing trailing inputs default to 0 and non-finite
    /// inputs to the lower bound of the corresponding Domain interval; inputs and
    /// outputs are clamped to the Domain and Range.
    /// </summary>
    public void Evaluate(ReadOnlySpan<double> input, Span<double> output)
    {
        // Up to 64 inputs go on the stack and larger counts on the heap. The Math.Max keeps at
        // least one slot even when Inputs is zero.
        Span<double> x = Inputs <= 64 ? stackalloc double[Math.Max(1, Inputs)] : new double[Inputs];

        for (var i = 0; i < Inputs; i++)
        {
            // Inputs the caller did not supply count as 0 and are then clamped, so a Domain pair
            // of [0.2, 1] turns a missing input into 0.2.
            var value = i < input.Length ? input[i] : 0.0;
            // A NaN or infinite input is replaced by the first number of its pair before clamping.
            // Min and Max let a reversed pair still clamp, so with Domain [1, 0] an input of 1.5
            // becomes 1.
            x[i] = Math.Clamp(double.IsFinite(value) ? value : Domain[2 * i], Math.Min(Domain[2 * i], Domain[2 * i + 1]), Math.Max(Domain[2 * i], Domain[2 * i + 1]));
        }

        // Compute sees exactly Inputs values, whatever the caller's span length.
        Compute(x[.. Inputs], output);

        if (Range is not null)
        {
            // The loop stops at the shorter of the outputs and the complete Range pairs, so an odd
            // trailing Range number is ignored.
            for (var i = 0; i < output.Length && 2 * i + 1 < Range.Length; i++)
            {
                // Non-finite outputs fall back to the first number of their Range pair, then
                // everything is clamped as for inputs.
                output[i] = Math.Clamp(double.IsFinite(output[i]) ? output[i] : Range[2 * i], Math.Min(Range[2 * i], Range[2 * i + 1]), Math.Max(Range[2 * i], Range[2 * i + 1]));
            }
        }
    }

    /// <summary>
    /// Loads a function from the dictionary or stream value carried by a "Function"
    /// entry. Returns null when the function is missing, malformed or of an
    /// unsupported type.
    /// </summary>
    public static PdfFunction? Load(PdfObject? value, int depth = 0)
    {
        // Anything that does not resolve to a dictionary, such as a number or an array, yields
        // null, as does nesting past MaxDepth.
        if (depth > MaxDepth || value?.Resolve() is not PdfDictionary dict)
        {
            return null;
        }

        try
        {
            // A missing FunctionType reads as -1 and yields null. Types 0 and 4 are accepted only
            // as streams because their data lives in the stream body.
            PdfFunction? function = dict.GetInt(PdfName.Get("FunctionType"), -1) switch
            {
                0 when dict is PdfStream stream => Sampled.Create(stream),
                2 => Exponential.Create(dict),
                3 => Stitching.Create(dict, depth),
                4 when dict is PdfStream stream => Calculator.Create(stream),
                _ => null
            };

            if (function is not null)
            {
                // Numbers turns non-numeric entries into 0, so a malformed Domain still parses.
                var domain = Numbers(dict.GetArray(PdfName.Get("Domain")));
                // A Domain with fewer than two numbers keeps the default [0, 1]. Clearing the low
                // bit drops an unpaired last number, so a length of 5 becomes 4.
                function.Domain = domain is { Length: >= 2 } ? domain[..(domain.Length & ~1)] : function.Domain;

                var range = Numbers(dict.GetArray(PdfName.Get("Range")));
                // Range is kept at odd length; Evaluate skips the unpaired number.
                function.Range = range is { Length: >= 2 } ? range : null;
            }

            // Validate must run after Domain is set, because Inputs is derived from it.
            return function is not null && function.Validate() ? function : null;
        }
        catch (Exception error) when (error is PdfException or ArgumentException or IndexOutOfRangeException
            or InvalidOperationException or FormatException or OverflowException)
        {
            // Only the listed exception kinds become null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// A single function, or an array of functions whose outputs are concatenated.
    /// </summary>
    public static PdfFunction? LoadCombined(PdfObject? value)
    {
        if (value?.Resolve() is PdfArray array)
        {
            // Each element is loaded on its own, starting at depth 0.
            var parts = array.Select(item => Load(item)).ToArray();

            // An empty array or any one element that fails to load rejects the whole entry.
            if (parts.Length == 0 || parts.Any(p => p is null))
            {
                return null;
            }

            // A single-element array yields that function itself; two or more are wrapped so that
            // their outputs are concatenated.
            return parts.Length is 1 ? parts[0] : new Combined(parts!);
        }

        // A non-array value goes straight to Load, which returns null for anything that is not a
        // dictionary.
        return Load(value);
    }

    /// <summary>
    /// Rejects functions whose input or output counts are out of bounds.
    /// </summary>
    protected virtual bool Validate() => Inputs >= 1 && Outputs >= 1 && Outputs <= 32;

    /// <summary>
    /// A missing array gives an empty result and non-numbers give 0, so callers check Length rather
    /// than null.
    /// </summary>
    protected static double[] Numbers(PdfArray? array) => array?.Select(v => (v.Resolve() as PdfNumber)?.Value ?? 0.0).ToArray() ?? [];

    /// <summary>
    /// Maps x linearly from [x0, x1] onto [y0, y1], so x = 0.25 from [0, 1] onto [0, 10] gives 2.5.
    /// When x0 equals x1 it returns y0 instead of dividing by zero.
    /// </summary>
    private static double Interpolate(double x, double x0, double x1, double y0, double y1) =>
        x1 == x0 ? y0 : y0 + (x - x0) * (y1 - y0) / (x1 - x0);

    // Type 0 — a sampled function tabulated on a uniform grid (§ 7.10.2).
    private sealed class Sampled : PdfFunction
    {
        /// <summary>
        /// Set from the Range pair count in Create and not changed when Load later replaces Range.
        /// </summary>
        private int _outputs;

        public override int Outputs => _outputs;

        /// <summary>
        /// Grid points per input, each truncated to an int from the Size array.
        /// </summary>
        private int[] _size = [];

        /// <summary>
        /// One pair per input that maps the input's Domain onto fractional sample positions.
        /// </summary>
        private double[] _encode = [];

        /// <summary>
        /// One pair per output that maps a normalised sample back onto the output scale.
        /// </summary>
        private double[] _decode = [];

        // Decoded sample values, one normalised [0, 1] figure per sample, with the
        // outputs of each grid point stored next to each other.
        private double[] _samples = [];

        /// <summary>
        /// Returns null when Size, Range or BitsPerSample is unusable or the table would be too
        /// large. Otherwise it reads the whole sample table eagerly.
        /// </summary>
        public static Sampled? Create(PdfStream stream)
        {
            var function = new Sampled
            {
                _size = Numbers(stream.GetArray(PdfName.Size)).Select(v => (int)v).ToArray()
            };
            // A missing BitsPerSample reads as 0, which the check below rejects.
            var bits = stream.GetInt(PdfName.Get("BitsPerSample"), 0);
            var range = Numbers(stream.GetArray(PdfName.Get("Range")));
            // Integer division ignores an unpaired trailing Range number.
            function._outputs = range.Length / 2;

            if (function._size.Length is 0 || function._size.Any(s => s < 1) || function._outputs < 1
                || bits is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
            {
                return null;
            }

            // The count is outputs times the product of the sizes, accumulated as a long. Loading
            // stops as soon as it passes 16,000,000; for example, 3 outputs on a 256 by 256 grid
            // is 196,608.
            var count = (long)function._outputs;

            foreach (var size in function._size)
            {
                count *= size;

                if (count > 16_000_000)
                {
                    return null;
                }
            }

            function._encode = Numbers(stream.GetArray(PdfName.Get("Encode")));

            // A short Encode is replaced entirely, not padded.
            if (function._encode.Length < 2 * function._size.Length)
            {
                // The default pair per input is [0, size - 1], so a size of 5 gives [0, 4].
                function._encode = function._size.SelectMany(s => new double[] { 0, s - 1 }).ToArray();
            }

            function._decode = Numbers(stream.GetArray(PdfName.Decode));

            if (function._decode.Length < 2 * function._outputs)
            {
                // A Decode too short for the outputs falls back to this stream's Range.
                function._decode = range;
            }

            var data = stream.GetBytes();
            function._samples = new double[count];

            // This is the largest code for the bit width, such as 255 for 8 bits; the shift is
            // done in a long so that 32 bits does not overflow.
            var maximum = (double)((1L << bits) - 1);
            var at = 0L;

            // Samples are read as one continuous bit stream, most significant bit first, with no
            // padding between samples. Bytes past the end of the data read as 0. With 4 bits per
            // sample, the byte 0xA5 gives codes 10 and 5, normalised to 10/15 and 5/15.
            for (var i = 0L; i < count; i++)
            {
                ulong code = 0;

                for (var bit = 0; bit < bits; bit++)
                {
                    var byteIndex = at >> 3;
                    var bitValue = byteIndex < data.Length ? (data[byteIndex] >> (7 - (int)(at & 7))) & 1 : 0;
                    code = (code << 1) | (uint)bitValue;
                    at++;
                }

                function._samples[i] = code / maximum;
            }

            return function;
        }

        /// <summary>
        /// Size must give exactly one entry per Domain pair. Capping Inputs at 8 bounds the 2^n
        /// corner loop at 256 and keeps the stack buffers small.
        /// </summary>
        protected override bool Validate() => base.Validate() && _size.Length == Inputs && Inputs <= 8;

        protected override void Compute(ReadOnlySpan<double> x, Span<double> output)
        {
            var n = Inputs;
            Span<int> indexes = stackalloc int[n];
            Span<double> weights = stackalloc double[n];

            for (var i = 0; i < n; i++)
            {
                // Each input is turned into a fractional grid position through its Domain and
                // Encode pairs.
                var position = Interpolate(x[i], Domain[2 * i], Domain[2 * i + 1], _encode[2 * i], _encode[2 * i + 1]);
                position = Math.Clamp(position, 0.0, _size[i] - 1);
                // Capping at size - 2 keeps index + 1 inside the grid. With Domain [0, 1], Encode
                // [0, 4] and size 5, x = 1 gives position 4, index 3 and weight 1, so the last
                // sample gets full weight. x = 0.3 gives position 1.2, index 1 and weight 0.2.
                var index = Math.Min((int)Math.Floor(position), Math.Max(0, _size[i] - 2));
                indexes[i] = index;
                // An axis with one grid point has no upper neighbour, so its weight stays 0.
                weights[i] = _size[i] == 1 ? 0.0 : position - index;
            }

            // Multilinear interpolation of the 2^n lattice cells spanning the point.
            for (var j = 0; j < _outputs; j++)
            {
                var value = 0.0;

                // Bit i of corner chooses the lower or upper neighbour along input i.
                for (var corner = 0; corner < (1 << n); corner++)
                {
                    var weight = 1.0;
                    var cell = 0L;
                    var stride = 1L;

                    for (var i = 0; i < n; i++)
                    {
                        var upper = ((corner >> i) & 1) == 1;

                        // On a one-point axis the upper corner does not exist, so that corner
                        // contributes nothing.
                        if (upper && _size[i] == 1)
                        {
                            weight = 0;
                            break;
                        }

                        weight *= upper ? weights[i] : 1 - weights[i];
                        // The first input varies fastest, because each stride is the product of
                        // the sizes of the inputs before it.
                        cell += (indexes[i] + (upper ? 1 : 0)) * stride;
                        stride *= _size[i];
                    }

                    if (weight > 0)
                    {
                        // The outputs of one grid point sit side by side, so output j of a cell is
                        // at cell * outputs + j.
                        value += weight * _samples[cell * _outputs + j];
                    }
                }

                // The interpolated value in [0, 1] is scaled linearly onto the output's Decode
                // pair.
                output[j] = _decode[2 * j] + value * (_decode[2 * j + 1] - _decode[2 * j]);
            }
        }
    }

    // Type 2 — exponential interpolation between two corner values (§ 7.10.3).
    private sealed class Exponential : PdfFunction
    {
        /// <summary>
        /// The output count comes from C0, and C1 is forced to the same length.
        /// </summary>
        public override int Outputs => _c0.Length;

        /// <summary>
        /// Used when C0 is missing or empty, giving one output that starts at 0.
        /// </summary>
        private double[] _c0 = [ 0.0 ];

        /// <summary>
        /// Used when C1 is missing or empty.
        /// </summary>
        private double[] _c1 = [ 1.0 ];

        private double _n = 1.0;

        public static Exponential? Create(PdfDictionary dict)
        {
            var function = new Exponential();
            var c0 = Numbers(dict.GetArray(PdfName.Get("C0")));

            if (c0 is { Length: > 0 })
            {
                function._c0 = c0;
            }

            var c1 = Numbers(dict.GetArray(PdfName.Get("C1")));

            if (c1 is { Length: > 0 })
            {
                function._c1 = c1;
            }

            if (function._c1.Length != function._c0.Length)
            {
                // C1 is padded with zeros or truncated to C0's length, so a three-entry C0 with a
                // one-entry C1 gives [c, 0, 0].
                function._c1 = function._c1.Concat(new double[Math.Max(0, function._c0.Length - function._c1.Length)]).Take(function._c0.Length).ToArray();
            }

            // A missing N means plain linear interpolation.
            function._n = dict.GetDouble(PdfName.N, 1.0);

            return function;
        }

        protected override void Compute(ReadOnlySpan<double> x, Span<double> output)
        {
            // Pow is skipped for N = 1. A negative x raised to a fractional N gives NaN, which the
            // check below turns into 0.
            var t = _n == 1 ? x[0] : Math.Pow(x[0], _n);

            if (!double.IsFinite(t))
            {
                t = 0;
            }

            for (var i = 0; i < _c0.Length; i++)
            {
                // t = 0 gives C0 and t = 1 gives C1; other values blend linearly between them.
                output[i] = _c0[i] + t * (_c1[i] - _c0[i]);
            }
        }
    }

    // Type 3 — functions laid out in contiguous subdomains (§ 7.10.4).
    private sealed class Stitching : PdfFunction
    {
        /// <summary>
        /// Child functions, each taking exactly one input and all with the same output count.
        /// </summary>
        private PdfFunction[] _functions = [];

        /// <summary>
        /// Dividing points between consecutive subdomains, one fewer than the number of children.
        /// </summary>
        private double[] _bounds = [];

        /// <summary>
        /// One pair per child that maps its subdomain onto that child's input.
        /// </summary>
        private double[] _encode = [];

        /// <summary>
        /// The first child's output count stands for all of them; Validate checks that they agree.
        /// </summary>
        public override int Outputs => _functions.Length is 0 ? 0 : _functions[0].Outputs;

        public static Stitching? Create(PdfDictionary dict, int depth)
        {
            var function = new Stitching();
            var functions = dict.GetArray(PdfName.Get("Functions"));

            if (functions is null || functions.Count is 0)
            {
                return null;
            }

            // Children load at depth + 1, so MaxDepth limits how deep stitching can nest.
            var parts = functions.Select(item => Load(item, depth + 1)).ToArray();

            if (parts.Any(l => l is null || l.Inputs != 1))
            {
                return null;
            }

            function._functions = parts!;
            function._bounds = Numbers(dict.GetArray(PdfName.Get("Bounds")));
            function._encode = Numbers(dict.GetArray(PdfName.Get("Encode")));

            // Encode may carry extra numbers, which are ignored, but Bounds must have exactly one
            // fewer entry than Functions.
            if (function._bounds.Length != function._functions.Length - 1 || function._encode.Length < 2 * function._functions.Length)
            {
                return null;
            }

            return function;
        }

        /// <summary>
        /// Inputs == 1 requires the dictionary's Domain to hold a single pair.
        /// </summary>
        protected override bool Validate() => base.Validate() && Inputs == 1 && _functions.All(g => g.Outputs == Outputs);

        protected override void Compute(ReadOnlySpan<double> x, Span<double> output)
        {
            var value = x[0];
            var index = 0;

            // The scan picks the first bound greater than the value, so a value equal to a bound
            // goes to the subdomain on its right. With Bounds [0.3, 0.7], x = 0.7 selects child 2.
            while (index < _bounds.Length && value >= _bounds[index])
            {
                index++;
            }

            var lower = index == 0 ? Domain[0] : _bounds[index - 1];
            var upper = index == _bounds.Length ? Domain[1] : _bounds[index];
            // With Domain [0, 1], Bounds [0.5] and Encode [0, 1, 0, 1], x = 0.75 falls in child 1
            // with subdomain [0.5, 1], so it maps to 0.5.
            var mapped = Interpolate(value, lower, upper, _encode[2 * index], _encode[2 * index + 1]);

            var function = _functions[index];
            Span<double> input = stackalloc double[] { mapped };
            // Evaluating through the child's Evaluate applies the child's own Domain and Range
            // clamping before this function's Range.
            function.Evaluate(input[..1], output);
        }
    }

    /// <summary>
    /// Feeds the same inputs to every part and writes their outputs one after another. It is built
    /// directly rather than by Load, so its Range stays null and only the parts clamp.
    /// </summary>
    private sealed class Combined : PdfFunction
    {
        private readonly PdfFunction[] _parts;

        public Combined(PdfFunction[] parts)
        {
            _parts = parts;
            // Inputs is taken from the first part; each part still clamps the inputs to its own
            // Domain.
            Domain = parts[0].Domain;
        }

        public override int Outputs => _parts.Sum(p => p.Outputs);

        protected override void Compute(ReadOnlySpan<double> x, Span<double> output)
        {
            var at = 0;

            foreach (var part in _parts)
            {
                // Each part writes only into its own slice. An output span shorter than the total
                // makes Slice throw ArgumentOutOfRangeException.
                part.Evaluate(x, output.Slice(at, part.Outputs));
                at += part.Outputs;
            }
        }
    }

    // Type 4 — a PostScript-calculator program (§ 7.10.5). The body is
    // parsed once, after which evaluation is a small stack machine with a hard
    // step budget so that a malicious loop degrades to an inert result.
    private sealed class Calculator : PdfFunction
    {
        /// <summary>
        /// Size of the operand stack; inputs and every pushed value share it.
        /// </summary>
        private const int MaxStack = 100;

        /// <summary>
        /// Counts every instruction executed, including those inside branches, over one Compute
        /// call.
        /// </summary>
        private const int MaxSteps = 100_000;

        /// <summary>
        /// Top-level instructions; If records hold their branches as nested arrays.
        /// </summary>
        private Instruction[] _program = [];

        /// <summary>
        /// Set from the Range pair count in Create.
        /// </summary>
        private int _outputs;

        public override int Outputs => _outputs;

        /// <summary>
        /// Every input is pushed before the program runs, so more than MaxStack inputs could never
        /// fit.
        /// </summary>
        protected override bool Validate() => base.Validate() && Inputs <= MaxStack;

        public static Calculator? Create(PdfStream stream)
        {
            var range = Numbers(stream.GetArray(PdfName.Get("Range")));
            // Latin1 maps every byte to exactly one character, so any byte sequence decodes.
            var code = System.Text.Encoding.Latin1.GetString(stream.GetBytes());
            var tokens = Tokenize(code);

            var at = 0;

            // Tokens before the first opening brace are skipped; a body with no brace fails.
            while (at < tokens.Count && tokens[at] != "{")
            {
                at++;
            }

            if (at >= tokens.Count)
            {
                return null;
            }

            at++;
            // Parse consumes up to the matching closing brace, and any tokens after it are
            // ignored.
            var program = Parse(tokens, ref at, 0);

            return program is null ? null : new Calculator { _program = program, _outputs = range.Length / 2 };
        }

        /// <summary>
        /// Whitespace separates tokens, a percent sign starts a comment running to the end of the
        /// line, and each brace is a token by itself. For example, "{1 add}" gives "{", "1", "add"
        /// and "}".
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var i = 0;

            while (i < text.Length)
            {
                var c = text[i];

                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c == '%')
                {
                    while (i < text.Length && text[i] is not ('\n' or '\r'))
                    {
                        i++;
                    }

                    continue;
                }

                if (c is '{' or '}')
                {
                    tokens.Add(c.ToString());
                    i++;
                    continue;
                }

                var start = i;

                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('%' or '{' or '}'))
                {
                    i++;
                }

                tokens.Add(text[start..i]);
            }

            return tokens;
        }

        /// <summary>
        /// Braced procedures are held until an if or ifelse consumes them. Any other token while
        /// one is pending fails the parse, as does nesting deeper than 32 or running out of tokens
        /// before the closing brace.
        /// </summary>
        private static Instruction[]? Parse(List<string> tokens, ref int pos, int depth)
        {
            if (depth > 32)
            {
                return null;
            }

            var program = new List<Instruction>();
            var procedures = new List<Instruction[]>();

            while (pos < tokens.Count)
            {
                var token = tokens[pos++];

                switch (token)
                {
                    case "}":
                        // A closing brace is accepted only when no procedure is left waiting for
                        // its if or ifelse.
                        return procedures.Count is 0 ? program.ToArray() : null;

                    case "{":
                        var nested = Parse(tokens, ref pos, depth + 1);

                        if (nested is null)
                        {
                            return null;
                        }

                        procedures.Add(nested);
                        break;

                    case "if":
                        if (procedures.Count != 1)
                        {
                            return null;
                        }

                        program.Add(new If(procedures[0], null));
                        procedures.Clear();
                        break;

                    case "ifelse":
                        if (procedures.Count != 2)
                        {
                            return null;
                        }

                        program.Add(new If(procedures[0], procedures[1]));
                        procedures.Clear();
                        break;

                    default:
                        if (procedures.Count > 0)
                        {
                            return null;
                        }

                        // Numbers use the invariant culture, so the decimal point is always a
                        // period and exponents are accepted.
                        if (double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
                        {
                            program.Add(new Push(number));
                        }
                        else
                        {
                            // true and false are represented by the conventional 1 / 0.
                            program.Add(token switch
                            {
                                "true" => new Push(1),
                                "false" => new Push(0),
                                _ => new Operator(token)
                            });
                        }

                        break;
                }
            }

            return null;
        }

        protected override void Compute(ReadOnlySpan<double> x, Span<double> output)
        {
            // Each evaluation gets a fresh stack with the inputs pushed in order, so the first
            // input is deepest.
            var stack = new double[MaxStack];
            var sp = 0;
            var steps = 0;

            foreach (var value in x)
            {
                stack[sp++] = value;
            }

            try
            {
                Run(_program, stack, ref sp, ref steps);
            }
            catch (InvalidOperationException)
            {
                // underflow / overflow: outputs without a stack value default to 0.
            }

            for (var i = 0; i < output.Length; i++)
            {
                // Outputs are taken from the top of the stack, with the last output at the top.
                // With three values and two outputs they are stack[1] and stack[2]; with one
                // value, output 0 is 0 and output 1 is stack[0].
                var sourceIndex = sp - output.Length + i;
                output[i] = sourceIndex >= 0 && sourceIndex < sp ? stack[sourceIndex] : 0;
            }
        }

        /// <summary>
        /// The step counter is passed by reference so that nested branches draw on the same budget.
        /// </summary>
        private static void Run(Instruction[] program, double[] s, ref int sp, ref int steps)
        {
            foreach (var instruction in program)
            {
                if (++steps > MaxSteps)
                {
                    throw new InvalidOperationException();
                }

                switch (instruction)
                {
                    case Push push:
                        if (sp >= s.Length)
                        {
                            throw new InvalidOperationException();
                        }

                        s[sp++] = push.Value;
                        break;

                    case If branch:
                        if (sp < 1)
                        {
                            throw new InvalidOperationException();
                        }

                        // The condition is popped before branching, and any nonzero value counts
                        // as true.
                        if (s[--sp] != 0)
                        {
                            Run(branch.Then, s, ref sp, ref steps);
                        }
                        else if (branch.Else is not null)
                        {
                            Run(branch.Else, s, ref sp, ref steps);
                        }

                        break;

                    case Operator op:
                        Execute(op.Name, s, ref sp);
                        break;
                }
            }
        }

        /// <summary>
        /// Rewrites the top of the shared stack in place, adjusting sp. Any failure throws
        /// InvalidOperationException for Compute to catch.
        /// </summary>
        private static void Execute(string name, double[] s, ref int sp)
        {
            void Need(int n, int sp) { if (sp < n) { throw new InvalidOperationException(); } }
            // Truncates toward zero for the integer operators.
            long L(double v) => (long)Math.Truncate(v);

            switch (name)
            {
                case "abs": case "neg": case "sqrt": case "sin": case "cos": case "ln": case "log":
                case "cvi": case "cvr": case "not": case "ceiling": case "floor": case "round": case "truncate":
                    Need(1, sp);
                    var a = s[sp - 1];
                    // Angles are in degrees. Square roots of negatives and logs of non-positive
                    // values give 0. Round is floor(a + 0.5), so -2.5 gives -2. The not operator
                    // swaps 0 and 1 and otherwise takes the bitwise complement of the truncated
                    // value, so 5 gives -6.
                    s[sp - 1] = name switch
                    {
                        "abs" => Math.Abs(a),
                        "neg" => -a,
                        "ceiling" => Math.Ceiling(a),
                        "floor" => Math.Floor(a),
                        "round" => Math.Floor(a + 0.5),
                        "truncate" => Math.Truncate(a),
                        "sqrt" => Math.Sqrt(Math.Max(0, a)),
                        "sin" => Math.Sin(a * Math.PI / 180),
                        "cos" => Math.Cos(a * Math.PI / 180),
                        "ln" => a > 0 ? Math.Log(a) : 0,
                        "log" => a > 0 ? Math.Log10(a) : 0,
                        "cvi" => Math.Truncate(a),
                        "cvr" => a,
                        _ => a == 0 ? 1 : a == 1 ? 0 : ~L(a)  // not
                    };
                    return;

                case "add": case "sub": case "mul": case "div": case "idiv": case "mod":
                case "exp": case "atan": case "and": case "or": case "xor": case "bitshift":
                case "eq": case "ne": case "gt": case "ge": case "lt": case "le":
                    Need(2, sp);
                    var p = s[sp - 2];
                    var q = s[sp - 1];
                    // p is the operand below q; one slot is popped and the result replaces p.
                    sp--;
                    // Division by zero gives 0, and mod keeps the sign of the dividend, so -7 3
                    // mod gives -1. atan returns degrees in [0, 360): p = 1 and q = -1 give 135,
                    // while p = -1 and q = 1 give 315. Shift counts are capped at 63, and
                    // comparisons give 1 or 0.
                    s[sp - 1] = name switch
                    {
                        "add" => p + q,
                        "sub" => p - q,
                        "mul" => p * q,
                        "div" => q == 0 ? 0 : p / q,
                        "idiv" => L(q) == 0 ? 0 : L(p) / L(q),
                        "mod" => L(q) == 0 ? 0 : L(p) % L(q),
                        "exp" => double.IsFinite(Math.Pow(p, q)) ? Math.Pow(p, q) : 0,
                        "atan" => (Math.Atan2(p, q) * 180 / Math.PI + 360) % 360,
                        "and" => L(p) & L(q),
                        "or" => L(p) | L(q),
                        "xor" => L(p) ^ L(q),
                        "bitshift" => L(q) >= 0 ? L(p) << (int)Math.Min(63, L(q)) : L(p) >> (int)Math.Min(63, -L(q)),
                        "eq" => p == q ? 1 : 0,
                        "ne" => p != q ? 1 : 0,
                        "gt" => p > q ? 1 : 0,
                        "ge" => p >= q ? 1 : 0,
                        "lt" => p < q ? 1 : 0,
                        _ => p <= q ? 1 : 0
                    };
                    return;

                case "dup":
                    Need(1, sp);
                    // This guards the one slot that dup adds.
                    if (sp >= s.Length) { throw new InvalidOperationException(); }
                    s[sp] = s[sp - 1];
                    sp++;
                    return;

                case "pop":
                    Need(1, sp);
                    sp--;
                    return;

                case "exch":
                    Need(2, sp);
                    (s[sp - 1], s[sp - 2]) = (s[sp - 2], s[sp - 1]);
                    return;

                case "copy":
                    Need(1, sp);
                    // The count is popped, then that many top values are duplicated, so a b c 2
                    // copy gives a b c b c.
                    var count = (int)s[--sp];
                    if (count < 0 || count > sp || sp + count > s.Length) { throw new InvalidOperationException(); }
                    System.Array.Copy(s, sp - count, s, sp, count);
                    sp += count;
                    return;

                case "index":
                    Need(1, sp);
                    // The index replaces itself with the element that many places below it, so a b
                    // c 0 index gives a b c c and a b c 2 index gives a b c a.
                    var idx = (int)s[sp - 1];
                    if (idx < 0 || idx >= sp - 1) { throw new InvalidOperationException(); }
                    s[sp - 1] = s[sp - 2 - idx];
                    return;

                case "roll":
                    Need(2, sp);
                    var rot = (int)s[--sp];
                    var n = (int)s[--sp];
                    if (n < 0 || n > sp) { throw new InvalidOperationException(); }
                    if (n == 0) { return; }
                    // The rotation is normalised into [0, n), so -1 on three elements becomes 2.
                    rot = ((rot % n) + n) % n;
                    var window = s.AsSpan(sp - n, n);
                    var tmp = window.ToArray();
                    for (var i = 0; i < n; i++)
                    {
                        // Element i moves to position (i + rot) mod n, so a b c 3 1 roll gives c a
                        // b.
                        s[sp - n + (i + rot) % n] = tmp[i];
                    }
                    return;

                default:
                    // Names that are not known operators end the run here.
                    throw new InvalidOperationException();
            }
        }

        private abstract record Instruction;

        private sealed record Push(double Value) : Instruction;

        private sealed record Operator(string Name) : Instruction;

        /// <summary>
        /// Else is null for a plain if, so a false condition then does nothing.
        /// </summary>
        private sealed record If(Instruction[] Then, Instruction[]? Else) : Instruction;
    }
}
