namespace CydeVan.Filters;

internal sealed class JpxImage
{
    public int Width;
    public int Height;
    public required int[][] Channels;     // integer samples per channel
    public required int[] Precision;      // bit depth per channel
    public int AlphaChannel = -1;         // index of opacity/alpha channel, if any
    public int ColorSpace;
    public bool HasIcc;

    /// <summary>Channels that are colour, not alpha.</summary>
    public int ColorChannels => AlphaChannel < 0 ? Channels.Length
                                                 : Channels.Length - 1;

    /// <summary>Channel samples scaled to 8 bits.</summary>
    public byte[] Channel8(int index)
    {
        int[] s = Channels[index];
        int p = Precision[index];
        byte[] r = new byte[s.Length];
        // 8-bit samples are copied by a plain cast with no scaling.
        if (p == 8)
            for (int i = 0; i < s.Length; i++) r[i] = (byte)s[i];
        else
        {
            // Largest sample for p bits, such as 4095 when p is 12.
            int max = (1 << p) - 1;
            // Rounds to nearest by adding half the maximum before dividing: with p = 4, max is 15
            // and sample 7 gives (1785 + 7) / 15 = 119. Samples outside 0..max are not clamped
            // before the byte cast.
            for (int i = 0; i < s.Length; i++) r[i] = (byte)((s[i] * 255 + max / 2) / max);
        }
        return r;
    }
}
