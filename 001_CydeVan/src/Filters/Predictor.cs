/*
 * Undoes PNG or TIFF prediction on decoded stream data. Apply works out the row and pixel sizes
 * from Colors, BitsPerComponent and Columns. Predictor 2 goes to Tiff, and any larger value goes
 * to Png, which reads a filter type from the first byte of each row. A missing dictionary or a
 * Predictor of 1 or less returns the input unchanged.
 */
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

        int predictor = parms.GetInt(PdfName.Predictor, 1);
        if (predictor <= 1)
        {
            return data;
        }

        // The clamps keep the products below positive and bounded: Colors from 1 to 32, components
        // from 1 to 16 bits, and at least one column.
        long colors = Math.Clamp(parms.GetLong(PdfName.Colors, 1L), 1L, 32L);
        long bitsPerComponent = Math.Clamp(parms.GetLong(PdfName.BitsPerComponent, 8L), 1L, 16L);
        long columns = Math.Max(1L, parms.GetLong(PdfName.Columns, 1L));
        // Bits are rounded up to bytes. Three 8-bit colours over 10 columns give 30 bytes, and one
        // 1-bit colour over 10 columns gives 2.
        long rowLength = (colors * bitsPerComponent * Math.Min(columns, int.MaxValue) + 7) / 8;
        // Data shorter than one row is returned unchanged.
        if (rowLength > data.Length)
        {
            return data;
        }

        // At least one byte, so for pixels smaller than a byte the left neighbour is simply the
        // previous byte.
        int bytesPerPixel = (int)Math.Max(1L, (colors * bitsPerComponent + 7) / 8);
        if (predictor != 2)
        {
            return Png(data, (int)rowLength, bytesPerPixel);
        }

        return Tiff(data, (int)rowLength, bytesPerPixel, (int)bitsPerComponent);
    }

    private static byte[] Png(byte[] data, int rowLength, int bytesPerPixel)
    {
        // Each row is one filter-type byte plus rowLength bytes, and a trailing partial row is
        // dropped. For example, 100 bytes with rowLength 9 give 10 rows and 90 output bytes.
        int rowCount = data.Length / (rowLength + 1);
        byte[] output = new byte[rowCount * rowLength];
        // This starts as zeros, so the first row's upper neighbours count as 0.
        byte[] previousRow = new byte[rowLength];
        int inputOffset = 0;
        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            int filterType = data[inputOffset++];
            Span<byte> row = output.AsSpan(rowIndex * rowLength, rowLength);
            data.AsSpan(inputOffset, rowLength).CopyTo(row);
            inputOffset += rowLength;
            // Type 0 and any type above 4 leave the copied bytes as they are.
            switch (filterType)
            {
                case 1:
                    {
                        for (int x = bytesPerPixel; x < rowLength; x++)
                        {
                            // Byte compound assignment wraps modulo 256, and it uses the already
                            // decoded byte to the left.
                            row[x] += row[x - bytesPerPixel];
                        }

                        break;
                    }

                case 2:
                    {
                        for (int x = 0; x < rowLength; x++)
                        {
                            row[x] += previousRow[x];
                        }

                        break;
                    }

                case 3:
                    {
                        for (int x = 0; x < rowLength; x++)
                        {
                            // The sum is taken as int before halving, so 200 and 100 average to
                            // 150 instead of a wrapped value.
                            row[x] += (byte)((((x >= bytesPerPixel) ? row[x - bytesPerPixel] : 0) + previousRow[x]) / 2);
                        }

                        break;
                    }

                case 4:
                    {
                        for (int x = 0; x < rowLength; x++)
                        {
                            int left = ((x >= bytesPerPixel) ? row[x - bytesPerPixel] : 0);
                            int up = previousRow[x];
                            int upperLeft = ((x >= bytesPerPixel) ? previousRow[x - bytesPerPixel] : 0);
                            row[x] += (byte)Paeth(left, up, upperLeft);
                        }

                        break;
                    }
            }

            // The decoded row becomes the upper row for the next one.
            row.CopyTo(previousRow);
        }

        return output;
    }

    /// <summary>
    /// Picks whichever of left, up and upper-left is nearest to left + up - upperLeft, breaking
    /// ties in that order.
    /// </summary>
    internal static int Paeth(int left, int up, int upperLeft)
    {
        // For example, left 10, up 20 and upperLeft 15 give an estimate of 15 and distances of 5,
        // 5 and 0, so upperLeft is returned.
        int estimate = left + up - upperLeft;
        int leftDistance = Math.Abs(estimate - left);
        int upDistance = Math.Abs(estimate - up);
        int upperLeftDistance = Math.Abs(estimate - upperLeft);
        if (leftDistance <= upDistance && leftDistance <= upperLeftDistance)
        {
            return left;
        }

        if (upDistance <= upperLeftDistance)
        {
            return up;
        }

        return upperLeft;
    }

    private static byte[] Tiff(byte[] data, int rowLength, int bytesPerPixel, int bitsPerComponent)
    {
        // Only 8-bit components are undone; other widths return the input unchanged.
        if (bitsPerComponent != 8)
        {
            return data;
        }

        // Works on a copy so the input array is left as it is. Each byte adds the byte one pixel
        // to its left, going left to right, so sums build up along the row. A trailing partial row
        // is not changed.
        byte[] result = (byte[])data.Clone();
        for (int rowStart = 0; rowStart + rowLength <= result.Length; rowStart += rowLength)
        {
            for (int x = bytesPerPixel; x < rowLength; x++)
            {
                result[rowStart + x] += result[rowStart + x - bytesPerPixel];
            }
        }

        return result;
    }
}
