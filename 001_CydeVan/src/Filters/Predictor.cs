using CydeVan.Objects;

namespace CydeVan.Filters;

internal static class Predictor
{
    public static byte[] Apply(byte[] data, PdfDictionary? parms)
    {
        if (parms == null)
        {
            return data;
        }

        int @int = parms.GetInt(PdfName.Predictor, 1);
        if (@int <= 1)
        {
            return data;
        }

        // Parameters are clamped into usable ranges so a bad dictionary cannot cause overflow or a
        // zero row size.
        long num = Math.Clamp(parms.GetLong(PdfName.Colors, 1L), 1L, 32L);
        long num2 = Math.Clamp(parms.GetLong(PdfName.BitsPerComponent, 8L), 1L, 16L);
        long num3 = Math.Max(1L, parms.GetLong(PdfName.Columns, 1L));
        // Row length in bytes, e.g. 3 colours × 8 bits × 100 columns gives 300.
        long num4 = (num * num2 * Math.Min(num3, int.MaxValue) + 7) / 8;
        // Data shorter than one row is returned as it is.
        if (num4 > data.Length)
        {
            return data;
        }

        // Bytes per pixel, at least 1, e.g. 3 colours × 16 bits gives 6.
        int num5 = (int)Math.Max(1L, (num * num2 + 7) / 8);
        // Any Predictor other than 2 (10 to 15) is treated as PNG, where each row carries its own
        // filter type byte.
        if (@int != 2)
        {
            return Png(data, (int)num4, num5);
        }

        return Tiff(data, (int)num4, num5, (int)num2);
    }

    private static byte[] Png(byte[] data, int rowLength, int bpp)
    {
        // Each row takes one filter byte plus rowLength data bytes; a trailing partial row is
        // dropped.
        int num = data.Length / (rowLength + 1);
        byte[] array = new byte[num * rowLength];
        byte[] array2 = new byte[rowLength];
        int num2 = 0;
        for (int i = 0; i < num; i++)
        {
            int num3 = data[num2++];
            Span<byte> span = array.AsSpan(i * rowLength, rowLength);
            data.AsSpan(num2, rowLength).CopyTo(span);
            num2 += rowLength;
            // Unknown filter types leave the row as copied; byte arithmetic wraps modulo 256 as
            // PNG needs.
            switch (num3)
            {
                case 1:
                    {
                        for (int k = bpp; k < rowLength; k++)
                        {
                            span[k] += span[k - bpp];
                        }

                        break;
                    }

                case 2:
                    {
                        for (int j = 0; j < rowLength; j++)
                        {
                            span[j] += array2[j];
                        }

                        break;
                    }

                case 3:
                    {
                        for (int l = 0; l < rowLength; l++)
                        {
                            ref byte reference = ref span[l];
                            reference += (byte)((((l >= bpp) ? span[l - bpp] : 0) + array2[l]) / 2);
                        }

                        break;
                    }

                case 4:
                    {
                        for (int m = 0; m < rowLength; m++)
                        {
                            int num4 = ((m >= bpp) ? span[m - bpp] : 0);
                            int num5 = array2[m];
                            int num6 = ((m >= bpp) ? array2[m - bpp] : 0);
                            ref byte reference2 = ref span[m];
                            reference2 = (byte)(reference2 + (byte)Paeth(num4, num5, num6));
                        }

                        break;
                    }
            }

            // The decoded row becomes the "up" row for the next; for the first row it is all
            // zeros.
            span.CopyTo(array2);
        }

        return array;
    }

    /// <summary>
    /// Picks whichever of left, up and upper-left is nearest to a + b - c, breaking ties in that
    /// order.
    /// </summary>
    internal static int Paeth(int a, int b, int c)
    {
        int num = a + b - c;
        int num2 = Math.Abs(num - a);
        int num3 = Math.Abs(num - b);
        int num4 = Math.Abs(num - c);
        if (num2 <= num3 && num2 <= num4)
        {
            return a;
        }

        if (num3 <= num4)
        {
            return b;
        }

        return c;
    }

    private static byte[] Tiff(byte[] data, int rowLength, int bpp, int bpc)
    {
        // Only 8-bit components are undone; other depths are returned unchanged.
        if (bpc != 8)
        {
            return data;
        }

        byte[] result = (byte[])data.Clone();
        for (int i = 0; i + rowLength <= result.Length; i += rowLength)
        {
            for (int j = bpp; j < rowLength; j++)
            {
                result[i + j] += result[i + j - bpp];
            }
        }

        return result;
    }
}
