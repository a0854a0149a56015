namespace CydeVan.Filters;

/// <summary>
/// The MQ arithmetic decoder shared by JBIG2 (ITU-T T.88 Annex E) and JPEG 2000 (ISO/IEC 15444-1
/// Annex C). A context is one byte: the probability state index shifted left by one, with the
/// more probable symbol in bit 0.
/// </summary>
internal sealed class MqDecoder
{
    // Qe, next index after an MPS, next index after an LPS, and whether an LPS switches the MPS.
    private static readonly (ushort Qe, byte Nmps, byte Nlps, bool Switch)[] States =
    [
        (0x5601, 1, 1, true), (0x3401, 2, 6, false), (0x1801, 3, 9, false), (0x0AC1, 4, 12, false),
        (0x0521, 5, 29, false), (0x0221, 38, 33, false), (0x5601, 7, 6, true), (0x5401, 8, 14, false),
        (0x4801, 9, 14, false), (0x3801, 10, 14, false), (0x3001, 11, 17, false), (0x2401, 12, 18, false),
        (0x1C01, 13, 20, false), (0x1601, 29, 21, false), (0x5601, 15, 14, true), (0x5401, 16, 14, false),
        (0x5101, 17, 15, false), (0x4801, 18, 16, false), (0x3801, 19, 17, false), (0x3401, 20, 18, false),
        (0x3001, 21, 19, false), (0x2801, 22, 19, false), (0x2401, 23, 20, false), (0x2201, 24, 21, false),
        (0x1C01, 25, 22, false), (0x1801, 26, 23, false), (0x1601, 27, 24, false), (0x1401, 28, 25, false),
        (0x1201, 29, 26, false), (0x1101, 30, 27, false), (0x0AC1, 31, 28, false), (0x09C1, 32, 29, false),
        (0x08A1, 33, 30, false), (0x0521, 34, 31, false), (0x0441, 35, 32, false), (0x02A1, 36, 33, false),
        (0x0221, 37, 34, false), (0x0141, 38, 35, false), (0x0111, 39, 36, false), (0x0085, 40, 37, false),
        (0x0049, 41, 38, false), (0x0025, 42, 39, false), (0x0015, 43, 40, false), (0x0009, 44, 41, false),
        (0x0005, 45, 42, false), (0x0001, 45, 43, false), (0x5601, 46, 46, false),
    ];

    private readonly byte[] _data;
    private readonly int _end;
    private int _position;
    private uint _c;
    private uint _a;
    private int _ct;

    /// <summary>Starts decoding <paramref name="data"/> from <paramref name="start"/>; bytes at or past
    /// <paramref name="end"/> read as 0xFF, which the decoder takes as the end marker.</summary>
    public MqDecoder(byte[] data, int start, int end)
    {
        _data = data;
        _end = Math.Min(end, data.Length);
        _position = start;
        _c = (uint)Byte(start) << 16;
        ByteIn();
        _c <<= 7;
        _ct -= 7;
        _a = 0x8000;
    }

    private int Byte(int index) => index < _end && index >= 0 ? _data[index] : 0xFF;

    private void ByteIn()
    {
        if (Byte(_position) == 0xFF)
        {
            // A marker (0xFF followed by more than 0x8F) is not consumed; 1 bits are fed instead.
            if (Byte(_position + 1) > 0x8F)
            {
                _c += 0xFF00;
                _ct = 8;
            }
            else
            {
                // After 0xFF the encoder stuffed a bit, so only 7 bits of the next byte count.
                _position++;
                _c += (uint)Byte(_position) << 9;
                _ct = 7;
            }
        }
        else
        {
            _position++;
            _c += (uint)Byte(_position) << 8;
            _ct = 8;
        }
    }

    /// <summary>Decodes one bit in context <paramref name="context"/> of <paramref name="contexts"/>,
    /// updating that context's state.</summary>
    public int Decode(byte[] contexts, int context)
    {
        int index = contexts[context] >> 1, mps = contexts[context] & 1;
        var state = States[index];
        uint qe = state.Qe;
        int bit;
        _a -= qe;
        if ((_c >> 16) < qe)
        {
            // LPS sub-interval, with the conditional exchange when it is the larger one.
            if (_a < qe)
            {
                bit = mps;
                index = state.Nmps;
            }
            else
            {
                bit = 1 - mps;
                if (state.Switch) mps = bit;
                index = state.Nlps;
            }
            _a = qe;
        }
        else
        {
            _c -= qe << 16;
            if ((_a & 0x8000) != 0) return mps;
            if (_a < qe)
            {
                bit = 1 - mps;
                if (state.Switch) mps = bit;
                index = state.Nlps;
            }
            else
            {
                bit = mps;
                index = state.Nmps;
            }
        }
        // Renormalise until A is at least 0x8000 again, reading a byte each 8 shifts.
        do
        {
            if (_ct == 0) ByteIn();
            _a <<= 1;
            _c <<= 1;
            _ct--;
        } while ((_a & 0x8000) == 0);
        contexts[context] = (byte)((index << 1) | mps);
        return bit;
    }
}
