/*
 * Supplies the 8×8 inverse DCT that the decoder's InverseDct step calls once per stored block.
 * IslowBlock multiplies each coefficient by its quantizer entry during a column pass into the
 * caller's 64-int workspace, then a row pass writes level-shifted, clamped bytes into a strided
 * plane. The workspace is overwritten on every call, and the output span must reach at least
 * 7·stride + 8 bytes. Both passes share the same even-part arithmetic and the Odd helper.
 */
namespace CydeVan.Filters;

internal static partial class JpegDecoder
{
    /// <summary>
    /// Fixed-point ("slow, accurate" int) inverse DCT – the jpeg_idct_islow algorithm:
    /// pass 1 transforms the dequantized coefficients column-wise into an intermediate
    /// workspace, pass 2 row-wise to 8-bit samples. The 13-bit fixed-point rotation constants
    /// are applied in 64-bit arithmetic.
    /// </summary>
    private static class Idct
    {
        /// <summary>
        /// Fractional bits of the fixed-point constants; every rotated product carries this 2^13
        /// scale until it is descaled.
        /// </summary>
        private const int ConstBits = 13;
        /// <summary>
        /// Extra precision kept in the workspace between passes. Pass 2 removes it together with
        /// the 3 bits of the 2-D transform's 1/8 factor.
        /// </summary>
        private const int Pass1Bits = 2;

        // Rotation constants scaled by 2^13.
        private const int Fix0298631336 = 2446;
        private const int Fix0390180644 = 3196;
        private const int Fix0541196100 = 4433;
        private const int Fix0765366865 = 6270;
        private const int Fix0899976223 = 7373;
        private const int Fix1175875602 = 9633;
        private const int Fix1501321110 = 12299;
        private const int Fix1847759065 = 15137;
        private const int Fix1961570560 = 16069;
        private const int Fix2053119869 = 16819;
        private const int Fix2562915447 = 20995;
        private const int Fix3072711026 = 25172;

        /// <summary>
        /// Rounds to nearest by adding half before the arithmetic shift: Descale(5, 1) = 3 and
        /// Descale(-5, 1) = -2.
        /// </summary>
        private static int Descale(long x, int n) => (int)((x + (1L << (n - 1))) >> n);

        /// <param name="input">64 coefficients in natural (non-zigzag) order.</param>
        /// <param name="quant">64 quantizer entries in natural (non-zigzag) order.</param>
        /// <param name="ws">64-entry workspace.</param>
        /// <param name="output">Target region; <paramref name="stride"/> is its row stride.</param>
        public static void IslowBlock(ReadOnlySpan<short> input, int[] quant, Span<int> ws,
            Span<byte> output, int stride)
        {
            // Pass 1: columns → workspace. Columns whose AC coefficients are all zero (by far
            // the common case) reduce to broadcasting the DC term.
            for (int column = 0; column < 8; column++)
            {
                if (input[8 + column] == 0 && input[16 + column] == 0 && input[24 + column] == 0 &&
                    input[32 + column] == 0 && input[40 + column] == 0 && input[48 + column] == 0 &&
                    input[56 + column] == 0)
                {
                    // With every AC term of the column zero, all eight outputs equal the
                    // dequantized DC term. Shifting it by Pass1Bits matches the scale the full
                    // path leaves after descaling by ConstBits − Pass1Bits. Example: coefficient 3
                    // with quantizer 16 gives 48 << 2 = 192 in each row.
                    int dcValue = (input[column] * quant[column]) << Pass1Bits;
                    for (int row = 0; row < 8; row++)
                        ws[row * 8 + column] = dcValue;
                    continue;
                }

                // Even part: rows 2 and 6 share the rotation term z1, so they need three
                // multiplications instead of four.
                long z2 = input[16 + column] * quant[16 + column];
                long z3 = input[48 + column] * quant[48 + column];
                long z1 = (z2 + z3) * Fix0541196100;
                long tmp2 = z1 + z3 * -Fix1847759065;
                long tmp3 = z1 + z2 * Fix0765366865;

                z2 = input[column] * quant[column];
                z3 = input[32 + column] * quant[32 + column];
                // Rows 0 and 4 are not rotated, so they are shifted up to the same 2^13 scale as
                // the rotated terms.
                long tmp0 = (z2 + z3) << ConstBits;
                long tmp1 = (z2 - z3) << ConstBits;

                long tmp10 = tmp0 + tmp3;
                long tmp13 = tmp0 - tmp3;
                long tmp11 = tmp1 + tmp2;
                long tmp12 = tmp1 - tmp2;

                tmp0 = input[56 + column] * quant[56 + column];
                tmp1 = input[40 + column] * quant[40 + column];
                tmp2 = input[24 + column] * quant[24 + column];
                tmp3 = input[8 + column] * quant[8 + column];
                Odd(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

                // Outputs i and 7 − i take the sum and the difference of the same even and odd
                // terms. Descaling by 11 bits leaves the 2 Pass1Bits in place.
                ws[column] = Descale(tmp10 + tmp3, ConstBits - Pass1Bits);
                ws[56 + column] = Descale(tmp10 - tmp3, ConstBits - Pass1Bits);
                ws[8 + column] = Descale(tmp11 + tmp2, ConstBits - Pass1Bits);
                ws[48 + column] = Descale(tmp11 - tmp2, ConstBits - Pass1Bits);
                ws[16 + column] = Descale(tmp12 + tmp1, ConstBits - Pass1Bits);
                ws[40 + column] = Descale(tmp12 - tmp1, ConstBits - Pass1Bits);
                ws[24 + column] = Descale(tmp13 + tmp0, ConstBits - Pass1Bits);
                ws[32 + column] = Descale(tmp13 - tmp0, ConstBits - Pass1Bits);
            }

            // Pass 2: rows → samples, again short-circuiting all-zero rows to a solid fill.
            for (int row = 0; row < 8; row++)
            {
                var workRow = ws.Slice(row * 8, 8);
                var outRow = output.Slice(row * stride, 8);

                if (workRow[1] == 0 && workRow[2] == 0 && workRow[3] == 0 && workRow[4] == 0 &&
                    workRow[5] == 0 && workRow[6] == 0 && workRow[7] == 0)
                {
                    // A shift of 5 removes Pass1Bits and the factor of 8; adding 128 undoes the
                    // level shift. Continuing the column example, Descale(192, 5) = (192 + 16) >>
                    // 5 = 6, so the row fills with 134.
                    byte solidValue = Limit(Descale(workRow[0], Pass1Bits + 3) + 128);
                    outRow.Fill(solidValue);
                    continue;
                }

                long z2 = workRow[2];
                long z3 = workRow[6];
                long z1 = (z2 + z3) * Fix0541196100;
                long tmp2 = z1 + z3 * -Fix1847759065;
                long tmp3 = z1 + z2 * Fix0765366865;

                // The cast and + bind tighter than <<, so the sum or difference of the two values
                // is shifted as a whole.
                long tmp0 = (long)workRow[0] + workRow[4] << ConstBits;
                long tmp1 = (long)workRow[0] - workRow[4] << ConstBits;

                long tmp10 = tmp0 + tmp3;
                long tmp13 = tmp0 - tmp3;
                long tmp11 = tmp1 + tmp2;
                long tmp12 = tmp1 - tmp2;

                tmp0 = workRow[7];
                tmp1 = workRow[5];
                tmp2 = workRow[3];
                tmp3 = workRow[1];
                Odd(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

                // 13 + 2 + 3 = 18 bits are removed at once, which drops the rotation scale, the
                // pass-1 precision and the 1/8 factor.
                const int final = ConstBits + Pass1Bits + 3;
                outRow[0] = Limit(Descale(tmp10 + tmp3, final) + 128);
                outRow[7] = Limit(Descale(tmp10 - tmp3, final) + 128);
                outRow[1] = Limit(Descale(tmp11 + tmp2, final) + 128);
                outRow[6] = Limit(Descale(tmp11 - tmp2, final) + 128);
                outRow[2] = Limit(Descale(tmp12 + tmp1, final) + 128);
                outRow[5] = Limit(Descale(tmp12 - tmp1, final) + 128);
                outRow[3] = Limit(Descale(tmp13 + tmp0, final) + 128);
                outRow[4] = Limit(Descale(tmp13 - tmp0, final) + 128);
            }
        }

        /// <summary>
        /// The shared "odd part" of the two 1-D passes: four odd coefficients (tmp0..tmp3) mix
        /// through five scaled rotations back into tmp0..tmp3.
        /// </summary>
        private static void Odd(ref long tmp0, ref long tmp1, ref long tmp2, ref long tmp3)
        {
            // Inputs arrive as the coefficients of positions 7, 5, 3 and 1; z5 is the rotation
            // shared by the z3 and z4 terms.
            long z1 = tmp0 + tmp3;
            long z2 = tmp1 + tmp2;
            long z3 = tmp0 + tmp2;
            long z4 = tmp1 + tmp3;
            long z5 = (z3 + z4) * Fix1175875602;

            tmp0 = tmp0 * Fix0298631336;
            tmp1 = tmp1 * Fix2053119869;
            tmp2 = tmp2 * Fix3072711026;
            tmp3 = tmp3 * Fix1501321110;
            z1 *= -Fix0899976223;
            z2 *= -Fix2562915447;
            z3 *= -Fix1961570560;
            z4 *= -Fix0390180644;

            z3 += z5;
            z4 += z5;

            // Results return in the same slots and pair with the even terms tmp13, tmp12, tmp11
            // and tmp10 respectively.
            tmp0 += z1 + z3;
            tmp1 += z2 + z4;
            tmp2 += z2 + z3;
            tmp3 += z1 + z4;
        }

        /// <summary>
        /// Rounding and quantization error can push samples slightly past the byte range, so they
        /// are clamped rather than wrapped.
        /// </summary>
        private static byte Limit(int value) => (byte)Math.Clamp(value, 0, 255);
    }
}
