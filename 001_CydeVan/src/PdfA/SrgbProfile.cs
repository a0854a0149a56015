/*
 * Assembles an ICC v2 RGB display profile in memory on first use and caches the bytes. Build
 * serializes each tag's data into a buffer padded to 4-byte boundaries and records each tag's
 * absolute offset. It then writes the 128-byte header, the tag table starting at byte 128, and the
 * tag data after the table. Xyz, Text, Description and Curve each produce one tag's encoded bytes,
 * with numbers in big-endian order.
 */
using System.Buffers.Binary;

namespace CydeVan.PdfA;

/// <summary>
/// The sRGB IEC61966-2.1 ICC profile, generated programmatically: a v2 RGB display profile
/// with the standard sRGB primaries/white point and the sRGB tone reproduction curve.
/// </summary>
internal static class SrgbProfile
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs Build once. Every Bytes call returns that
    /// same array, so a change to it would be seen by all later callers.
    /// </summary>
    private static readonly Lazy<byte[]> Profile = new(Build);

    public static byte[] Bytes => Profile.Value;

    private static byte[] Build()
    {
        var tags = new List<(string Signature, byte[] Data)>
        {
            ("desc", Description("sRGB IEC61966-2.1")),
            ("cprt", Text("No copyright, use freely")),
            ("wtpt", Xyz(0.9642, 1.0, 0.8249)), // D50
            ("rXYZ", Xyz(0.4361, 0.2225, 0.0139)),
            ("gXYZ", Xyz(0.3851, 0.7169, 0.0971)),
            ("bXYZ", Xyz(0.1431, 0.0606, 0.7141)),
            ("rTRC", Curve()),
        };
        // Four bytes for the tag count plus 12 bytes per entry, including the two entries added
        // later: 4 + 9 × 12 = 112, so tag data starts at 128 + 112 = 240.
        int tableSize = 4 + (tags.Count + 2) * 12;

        using var written = new MemoryStream();
        var entries = new List<(string Signature, int Offset, int Size)>();
        foreach (var (signature, data) in tags)
        {
            // Offsets are absolute within the profile; e.g. desc (108 bytes) sits at 240, which
            // puts cprt at 348.
            entries.Add((signature, 128 + tableSize + (int)written.Length, data.Length));
            written.Write(data);
            // Tag data is kept on 4-byte boundaries; the 33-byte cprt tag gets 3 zero bytes of
            // padding.
            while (written.Length % 4 != 0)
                written.WriteByte(0);
        }
        // gTRC and bTRC share the rTRC data
        var rTrcEntry = entries.Single(t => t.Signature == "rTRC");
        // These entries reuse the rTRC offset and size, so all three channels share one curve
        // whose data is stored once.
        entries.Add(("gTRC", rTrcEntry.Offset, rTrcEntry.Size));
        entries.Add(("bTRC", rTrcEntry.Offset, rTrcEntry.Size));

        int profileSize = 128 + tableSize + (int)written.Length;
        var output = new byte[profileSize];
        var span = output.AsSpan();

        // Header fields that are not written stay zero, because a new byte array is zero-filled.
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)profileSize);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], 0x02100000); // version 2.1
        Ascii("mntr").CopyTo(span[12..]);
        Ascii("RGB ").CopyTo(span[16..]);
        Ascii("XYZ ").CopyTo(span[20..]);
        BinaryPrimitives.WriteUInt16BigEndian(span[24..], 2026);
        BinaryPrimitives.WriteUInt16BigEndian(span[26..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(span[28..], 1);
        Ascii("acsp").CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32BigEndian(span[68..], S15(0.9642)); // D50 illuminant
        BinaryPrimitives.WriteInt32BigEndian(span[72..], S15(1.0));
        BinaryPrimitives.WriteInt32BigEndian(span[76..], S15(0.8249));

        BinaryPrimitives.WriteUInt32BigEndian(span[128..], (uint)tags.Count + 2);
        for (int i = 0; i < entries.Count; i++)
        {
            var (signature, offset, size) = entries[i];
            Ascii(signature).CopyTo(span[(132 + 12 * i)..]);
            BinaryPrimitives.WriteUInt32BigEndian(span[(136 + 12 * i)..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(span[(140 + 12 * i)..], (uint)size);
        }
        written.ToArray().CopyTo(output, 128 + tableSize);
        return output;
    }

    private static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// Converts to s15Fixed16 by scaling by 65536 and rounding; e.g. 1.0 becomes 65536
    /// (0x00010000).
    /// </summary>
    private static int S15(double v) => (int)Math.Round(v * 65536.0);

    private static byte[] Xyz(double x, double y, double z)
    {
        var data = new byte[20];
        Ascii("XYZ ").CopyTo(data, 0);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(8), S15(x));
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(12), S15(y));
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(16), S15(z));
        return data;
    }

    private static byte[] Text(string text)
    {
        // Holds the type signature, 4 reserved zero bytes, then the ASCII text and a terminating
        // zero byte.
        var data = new byte[8 + text.Length + 1];
        Ascii("text").CopyTo(data, 0);
        Ascii(text).CopyTo(data, 8);
        return data;
    }

    private static byte[] Description(string text)
    {
        // v2 textDescriptionType with empty Unicode and ScriptCode parts
        var data = new byte[12 + text.Length + 1 + 4 + 4 + 2 + 1 + 67];
        Ascii("desc").CopyTo(data, 0);
        // The count includes the terminating zero. For the 17-character name the count is 18 and
        // the whole tag is 108 bytes.
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), (uint)(text.Length + 1));
        Ascii(text).CopyTo(data, 12);
        return data;
    }

    private static byte[] Curve()
    {
        // 1024-entry table tabulating the sRGB EOTF (inverse of the IEC 61966-2.1 OETF)
        const int n = 1024;
        var data = new byte[12 + 2 * n];
        Ascii("curv").CopyTo(data, 0);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), n);
        for (int i = 0; i < n; i++)
        {
            // Maps indexes 0..1023 evenly onto 0..1. Indexes up to 41 fall in the linear segment;
            // index 0 gives 0 and index 1023 gives 65535.
            double position = i / (double)(n - 1);
            double eotf = position <= 0.04045 ? position / 12.92 : Math.Pow((position + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12 + 2 * i), (ushort)Math.Round(eotf * 65535));
        }
        return data;
    }
}
