using CydeVan.Objects;

namespace CydeVan.Filters;

/// <summary>
/// JPEG decoder for PDF DCTDecode streams: Huffman decoding, dequantization and the integer
/// IDCT for 8-bit baseline, extended sequential and progressive scans, producing interleaved
/// 8-bit sample planes. Lossless, hierarchical and arithmetic-coded images and 12-bit samples
/// throw a content-level PdfException; a missing EOI marker is tolerated because PDF producers
/// are frequently sloppy about it.
/// </summary>
internal static partial class JpegDecoder
{
    /// <summary>
    /// Caps the number of SOS segments per image so a stream of tiny repeated scans cannot keep the
    /// decoder looping; exceeding it throws rather than truncating.
    /// </summary>
    private const int MaxScans = 1000;

    // Zigzag order: the scan delivers coefficients in zigzag order, the dequantizer wants
    // natural rows.
    private static readonly int[] ZigZag =
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    };

    /// <summary>
    /// Decodes a JPEG stream into interleaved 8-bit planes (grayscale, RGB or CMYK). The channel
    /// convention – YCbCr versus direct color – comes from the Adobe APP14 marker, falling back
    /// to the /ColorTransform filter parameter and then to the component identifiers.
    /// </summary>
    public static byte[] Decode(byte[] data, PdfDictionary? parms, out int width, out int height, out int componentCount)
    {
        var decoder = new State(data);
        decoder.Parse();
        width = decoder.Width;
        height = decoder.Height;
        componentCount = decoder.Components.Count;

        // An Adobe APP14 transform byte wins over the filter parameter; -1 means neither was
        // present, which falls through to the component-count heuristic below.
        var transform = decoder.AdobeTransform ?? parms?.GetInt(PdfName.Get("ColorTransform"), -1) ?? -1;
        if (transform < 0)
        {
            // Three-component images are YCbCr unless they advertise RGB via the "RGB"
            // component ids; everything else is taken as direct color.
            transform = componentCount == 3 && !decoder.IsRgb ? 1 : 0;
        }
        // Any nonzero transform converts; Output only acts on it for three or four components, so
        // a single-channel image is never touched by the flag.
        return decoder.Output(transform != 0);
    }

    private sealed class Component
    {
        public int Id;
        public int H;
        public int V;
        public int QuantTable;
        public int DcTable;
        public int AcTable;
        /// <summary>
        /// Running DC value: each block stores a difference, so this must be reset to 0 at every
        /// scan start and restart or all later DC terms drift.
        /// </summary>
        public int Predictor;

        // Sampled (image) dimensions and the block grid every scan is decoded into. Storing the
        // *stored* block width (a multiple of the MCU width) keeps the block arithmetic trivial;
        // the extra columns are corrected away by the upsampler's clamping.
        public int Width;
        public int Height;
        public int BlocksPerLine;
        public int BlocksPerColumn;
        /// <summary>
        /// Always at least BlocksPerLine, because the MCU grid rounds the image up to whole MCUs;
        /// e.g. width 20 with H=2 of maxH 2 gives 2 MCUs, so 4 stored blocks against 3 needed.
        /// </summary>
        public int StoredBlocksPerLine;

        // Every block of the component: DCT coefficients in raster order, 64 per block.
        public short[] Coefficients = Array.Empty<short>();
    }

    private sealed class HuffmanTable
    {
        /// <summary>
        /// Indexed by code length 1..16; entry 17 is a sentinel set to int.MaxValue so any lookup
        /// past 16 bits still compares.
        /// </summary>
        public readonly int[] MaxCode = new int[18];
        /// <summary>
        /// Adding this to a code of the given length gives its index into Values.
        /// </summary>
        public readonly int[] ValueOffset = new int[17];
        public byte[] Values = Array.Empty<byte>();

        public HuffmanTable(byte[] counts, byte[] values)
        {
            Values = values;

            // Canonical code construction (ISO 10918-1, figure C.1): codes of a given length
            // are consecutive, and each length's code range starts at twice the previous
            // length's end.
            int code = 0, index = 0;
            for (int length = 1; length <= 16; length++)
            {
                // Offset is taken before adding this length's codes; e.g. counts 0,2 give length 2
                // codes 0 and 1 at indices 0 and 1, so offset 0.
                ValueOffset[length] = index - code;
                code += counts[length - 1];
                index += counts[length - 1];
                // -1 marks an empty length so no code of that length can ever match (codes are
                // never negative).
                MaxCode[length] = counts[length - 1] > 0 ? code - 1 : -1;
                // Doubling moves to the first code of the next length; lengths with no codes still
                // double.
                code <<= 1;
            }
            MaxCode[17] = int.MaxValue;
        }
    }

    private sealed class State
    {
        private readonly byte[] _data;
        private int _position;

        private readonly HuffmanTable?[] _dcTables;
        private readonly HuffmanTable?[] _acTables;
        private readonly int[][] _quantTables;
        private int _restartInterval;
        private bool _progressive;
        private int _maxH = 1, _maxV = 1;
        private int _mcusPerLine, _mcusPerColumn;

        public int Width, Height;
        public readonly List<Component> Components = new();
        public int? AdobeTransform;
        public bool IsRgb;

        public State(byte[] data)
        {
            _data = data;
            _dcTables = new HuffmanTable?[4];
            _acTables = new HuffmanTable?[4];
            _quantTables = new int[4][];
        }

        private int ReadByte()
        {
            if (_position >= _data.Length)
                throw new PdfException("Unexpected end of JPEG data.");
            return _data[_position++];
        }

        /// <summary>
        /// Big-endian, as all JPEG marker fields are.
        /// </summary>
        private int ReadUInt16() => (ReadByte() << 8) | ReadByte();

        /// <summary>
        /// Walks the marker segments until EOI. The decoded block grid (<see cref="Components"/>)
        /// accumulates across all scans, so non-interleaved scans work exactly like the
        /// interleaved ones.
        /// </summary>
        public void Parse()
        {
            if (ReadByte() != 0xFF || ReadByte() != 0xD8)
                throw new PdfException("Not a JPEG image (no SOI marker).");

            int scans = 0;
            bool frameRead = false;

            while (_position < _data.Length)
            {
                int marker = ReadMarker();
                // A missing EOI is tolerated: running out of data ends parsing like EOI does.
                if (marker < 0 || marker == 0xD9)
                    break; // EOI (or end of stream)

                // RST markers outside a scan and TEM are stray – skip them.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    continue;

                int length = ReadUInt16() - 2;
                // Guards every segment handler below, which may then read up to end without
                // further bounds checks on the segment size.
                if (length < 0 || _position + length > _data.Length)
                    throw new PdfException("Invalid JPEG segment length.");
                int end = _position + length;

                switch (marker)
                {
                    case 0xC0: // baseline DCT
                    case 0xC1: // extended sequential DCT
                    case 0xC2: // progressive DCT
                        if (frameRead)
                            throw new PdfException("JPEG with more than one frame.");
                        ReadFrame(progressive: marker == 0xC2);
                        frameRead = true;
                        break;
                    case 0xC3:
                    case 0xC5: case 0xC6: case 0xC7:
                    case 0xC9: case 0xCA: case 0xCB:
                    case 0xCD: case 0xCE: case 0xCF:
                        throw new PdfException("Unsupported JPEG process (lossless, hierarchical or arithmetic coding).");
                    case 0xC4:
                        ReadHuffmanTables(end);
                        break;
                    case 0xDB:
                        ReadQuantizationTables(end);
                        break;
                    case 0xDD:
                        // 0 disables restart handling in DecodeScan.
                        _restartInterval = ReadUInt16();
                        break;
                    case 0xDA:
                        if (!frameRead)
                            throw new PdfException("JPEG scan before the frame header.");
                        if (++scans > MaxScans)
                            throw new PdfException("Too many JPEG scans.");
                        ReadScan(end);
                        // continue bypasses the _position = end reset, because the scan leaves
                        // _position at the next marker after the entropy-coded data.
                        continue; // scan data consumed the rest of the segment and more
                    case 0xEE:
                        // Adobe APP14: transform 1 = YCbCr, 2 = YCCK, 0 = unknown/none.
                        if (length >= 12 && _data[_position] == 'A' && _data[_position + 1] == 'd'
                            && _data[_position + 2] == 'o' && _data[_position + 3] == 'b'
                            && _data[_position + 4] == 'e')
                        {
                            AdobeTransform = _data[_position + 11];
                        }
                        break;
                }

                // Also resyncs after a handler that read less (or, for table loops, exactly) the
                // declared length.
                _position = end; // skip any unread part of the segment
            }

            if (!frameRead)
                throw new PdfException("JPEG without frame header.");
        }

        private int ReadMarker()
        {
            // Scans forward to an 0xFF; this also skips past unknown segment bodies only if the
            // length-based skip above left position inside them.
            while (_position < _data.Length && _data[_position] != 0xFF)
                _position++; // tolerate garbage between markers
            while (_position < _data.Length && _data[_position] == 0xFF)
                _position++; // fill bytes
            if (_position >= _data.Length)
                return -1;
            return _data[_position++];
        }

        private void ReadFrame(bool progressive)
        {
            _progressive = progressive;

            if (ReadByte() != 8)
                throw new PdfException("Only 8-bit JPEG samples are supported.");

            Height = ReadUInt16();
            Width = ReadUInt16();
            int componentCount = ReadByte();

            if (Width <= 0 || Height <= 0)
                throw new PdfException("Invalid JPEG image size.");
            // Only grayscale, three-channel and four-channel images are produced; the output code
            // relies on these counts.
            if (componentCount is not 1 and not 3 and not 4)
                throw new PdfException($"Unsupported number of JPEG components: {componentCount}.");
            PdfLimits.Current.CheckImage(Width, Height);
            // Checked before allocating per-component coefficient buffers, whose total size is
            // checked separately below.
            PdfLimits.Current.CheckDecodedSize((long)Width * Height * componentCount);

            for (int index = 0; index < componentCount; index++)
            {
                int id = ReadByte();
                int samplingFactors = ReadByte();
                int quantTable = ReadByte();
                int h = samplingFactors >> 4, v = samplingFactors & 0xF;
                // Sampling factors outside 1..4 would make the MCU arithmetic and upsampling
                // ratios meaningless.
                if (h is < 1 or > 4 || v is < 1 or > 4 || quantTable > 3)
                    throw new PdfException("Invalid JPEG component.");

                Components.Add(new Component { Id = id, H = h, V = v, QuantTable = quantTable });
            }

            // Direct RGB is signalled by the component identifiers 'R','G','B'.
            IsRgb = componentCount == 3
                && Components[0].Id == 'R' && Components[1].Id == 'G' && Components[2].Id == 'B';

            _maxH = Components.Max(c => c.H);
            _maxV = Components.Max(c => c.V);
            // MCU width in pixels is 8·maxH; e.g. width 100, maxH 2 gives (100+15)/16 = 7 MCUs per
            // line.
            _mcusPerLine = (Width + 8 * _maxH - 1) / (8 * _maxH);
            _mcusPerColumn = (Height + 8 * _maxV - 1) / (8 * _maxV);

            foreach (var component in Components)
            {
                // Rounded up so a subsampled component covers the full image; e.g. width 101, H 1
                // of maxH 2 gives 51 samples.
                component.Width = (Width * component.H + _maxH - 1) / _maxH;
                component.Height = (Height * component.V + _maxV - 1) / _maxV;
                component.BlocksPerLine = (component.Width + 7) / 8;
                component.BlocksPerColumn = (component.Height + 7) / 8;
                component.StoredBlocksPerLine = _mcusPerLine * component.H;

                // Rows span whole MCUs (mcusPerColumn·V), matching the interleaved layout even
                // though non-interleaved scans only fill BlocksPerColumn rows.
                long blockCount = (long)component.StoredBlocksPerLine * _mcusPerColumn * component.V;
                PdfLimits.Current.CheckDecodedSize(blockCount * 64 * sizeof(short));
                component.Coefficients = new short[blockCount * 64];
            }
        }

        private void ReadHuffmanTables(int end)
        {
            while (_position < end)
            {
                int info = ReadByte();
                int tableClass = info >> 4;
                int tableId = info & 0xF;
                if (tableClass > 1 || tableId > 3)
                    throw new PdfException("Invalid JPEG Huffman table.");

                var counts = new byte[16];
                int total = 0;
                for (int i = 0; i < 16; i++)
                    total += counts[i] = (byte)ReadByte();
                // Values must fit in the segment; 256 is the number of possible byte symbols.
                if (total > 256 || _position + total > end)
                    throw new PdfException("Invalid JPEG Huffman table.");

                var values = _data.AsSpan(_position, total).ToArray();
                _position += total;

                var table = new HuffmanTable(counts, values);
                if (tableClass == 0)
                    _dcTables[tableId] = table;
                else
                    _acTables[tableId] = table;
            }
        }

        private void ReadQuantizationTables(int end)
        {
            while (_position < end)
            {
                int info = ReadByte();
                int precision = info >> 4;
                int tableId = info & 0xF;
                if (tableId > 3)
                    throw new PdfException("Invalid JPEG quantization table.");

                // Stored in zigzag order; rearranged into natural order to match the
                // coefficients.
                var table = new int[64];
                for (int i = 0; i < 64; i++)
                    table[ZigZag[i]] = precision == 0 ? ReadByte() : ReadUInt16();
                _quantTables[tableId] = table;
            }
        }

        private void ReadScan(int headerEnd)
        {
            int scanComponentCount = ReadByte();
            if (scanComponentCount is < 1 or > 4)
                throw new PdfException("Invalid JPEG scan.");

            var scan = new List<Component>(scanComponentCount);
            for (int i = 0; i < scanComponentCount; i++)
            {
                int id = ReadByte();
                int tables = ReadByte();
                var component = Components.FirstOrDefault(c => c.Id == id)
                                ?? throw new PdfException("JPEG scan refers to an unknown component.");
                // Table selectors are stored per component and persist, so a later scan that omits
                // a component keeps its earlier tables.
                component.DcTable = tables >> 4;
                component.AcTable = tables & 0xF;
                if (component.DcTable > 3 || component.AcTable > 3)
                    throw new PdfException("Invalid JPEG scan tables.");
                scan.Add(component);
            }

            int spectralStart = ReadByte();
            int spectralEnd = ReadByte();
            int approximation = ReadByte();
            int approximationHigh = approximation >> 4;
            int approximationLow = approximation & 0xF;
            // In sequential frames these bytes carry no meaning and are overwritten below, so
            // their range is not enforced beyond the basic bounds.
            if (spectralStart > 63 || spectralEnd > 63 || (spectralStart > spectralEnd && _progressive)
                || approximationLow > 13)
            {
                throw new PdfException("Invalid JPEG spectral selection.");
            }
            if (!_progressive)
            {
                // Sequential frames have no progression: the scan must cover the whole block.
                spectralStart = 0;
                spectralEnd = 63;
                approximationHigh = 0;
                approximationLow = 0;
            }

            // Skips any trailing bytes of the scan header; entropy-coded data starts here.
            _position = headerEnd;
            DecodeScan(scan, spectralStart, spectralEnd, approximationHigh, approximationLow);
        }

        // Entropy decoding state.
        private int _bitBuffer;
        private int _bitCount;
        private bool _markerHit;
        private int _eobRun;

        /// <summary>Reads one entropy-coded bit, restuffing 0xFF00 and stopping at markers.</summary>
        private int ReadBit()
        {
            if (_bitCount == 0)
            {
                // Once a marker is reached the decoder is fed zeros, so a truncated scan yields
                // zero bits instead of reading marker bytes as data.
                if (_markerHit || _position >= _data.Length)
                    return 0;

                int b = _data[_position];
                if (b == 0xFF)
                {
                    // A final lone 0xFF is treated as if followed by EOI, i.e. as a marker.
                    int next = _position + 1 < _data.Length ? _data[_position + 1] : 0xD9;
                    if (next != 0)
                    {
                        _markerHit = true; // restart/EOI marker: stop feeding real bits
                        return 0;
                    }
                    // 0xFF00 is a stuffed 0xFF data byte: consume both bytes, keep only 0xFF.
                    _position += 2;
                }
                else
                {
                    _position++;
                }
                _bitBuffer = b;
                _bitCount = 8;
            }
            _bitCount--;
            return (_bitBuffer >> _bitCount) & 1;
        }

        private int ReadBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 1) | ReadBit();
            return value;
        }

        /// <summary>
        /// Reads the magnitude bits of a coefficient and extends them to a signed value
        /// (figures F.12/F.13).
        /// </summary>
        private int ReceiveExtend(int count)
        {
            if (count == 0)
                return 0;
            if (count > 16)
                throw new PdfException("Invalid JPEG coefficient.");
            int value = ReadBits(count);
            // Values below half the range are negative; e.g. count 3: bits 010 (2) give 2-8+1 =
            // -5, bits 110 (6) stay 6.
            return value >= (1 << (count - 1)) ? value : value - (1 << count) + 1;
        }

        /// <summary>
        /// Decodes one Huffman symbol (figure F.16): extends the code one bit at a time until it
        /// fits the current code length.
        /// </summary>
        private int DecodeHuffman(HuffmanTable? table)
        {
            if (table is null)
                throw new PdfException("JPEG scan uses an undefined Huffman table.");
            int code = 0;
            for (int length = 1; length <= 16; length++)
            {
                code = (code << 1) | ReadBit();
                // Canonical codes of one length are consecutive, so a code at or below that
                // length's maximum belongs to it.
                if (code <= table.MaxCode[length])
                {
                    int index = table.ValueOffset[length] + code;
                    // Rejects codes whose computed index falls outside the table, possible when
                    // counts and values disagree.
                    if ((uint)index >= (uint)table.Values.Length)
                        throw new PdfException("Invalid JPEG Huffman code.");
                    return table.Values[index];
                }
            }
            throw new PdfException("Invalid JPEG Huffman code.");
        }

        private void DecodeScan(List<Component> scan, int ss, int se, int ah, int al)
        {
            _bitCount = 0;
            _markerHit = false;
            _eobRun = 0;
            foreach (var component in Components)
                component.Predictor = 0; // DC predictors restart at scan start and at restarts

            // Scans with more than one component are interleaved over MCUs; single-component
            // scans run over the component's own blocks without MCU padding.
            bool interleaved = scan.Count > 1;
            var single = scan[0];
            int blocksOrMcus = interleaved
                ? _mcusPerLine * _mcusPerColumn
                : single.BlocksPerLine * single.BlocksPerColumn;

            int restartCounter = 0;
            for (int mcu = 0; mcu < blocksOrMcus; mcu++)
            {
                // Restart happens before the first MCU of each new interval, never before MCU 0.
                if (_restartInterval > 0 && restartCounter == _restartInterval)
                {
                    Restart();
                    restartCounter = 0;
                }
                restartCounter++;

                if (!interleaved)
                {
                    int row = mcu / single.BlocksPerLine;
                    int column = mcu % single.BlocksPerLine;
                    // Stored rows are wider than BlocksPerLine, so the row is multiplied by the
                    // stored width, not the real one.
                    DecodeBlock(single, row * single.StoredBlocksPerLine + column, ss, se, ah, al);
                    continue;
                }

                int mcuRow = mcu / _mcusPerLine;
                int mcuColumn = mcu % _mcusPerLine;
                foreach (var component in scan)
                {
                    for (int v = 0; v < component.V; v++)
                    {
                        for (int h = 0; h < component.H; h++)
                        {
                            int row = mcuRow * component.V + v;
                            int column = mcuColumn * component.H + h;
                            DecodeBlock(component, row * component.StoredBlocksPerLine + column,
                                ss, se, ah, al);
                        }
                    }
                }
            }

            // Skip any leftover entropy-coded bytes up to the next marker.
            if (!_markerHit)
            {
                while (_position < _data.Length
                       && (_data[_position] != 0xFF || _position + 1 >= _data.Length || _data[_position + 1] == 0))
                    _position++;
            }
        }

        /// <summary>
        /// Handling of a restart marker (RST0–RST7): bit reading resets, the stream is advanced
        /// to and past the next restart marker, predictors and the EOB run restart.
        /// </summary>
        private void Restart()
        {
            _bitCount = 0;
            _markerHit = false;
            // Searches byte by byte for 0xFF D0..D7, skipping any undecoded bits of the previous
            // interval.
            while (_position + 1 < _data.Length)
            {
                byte m = _data[_position + 1];
                if (_data[_position] == 0xFF && m is >= 0xD0 and <= 0xD7)
                    break;
                _position++;
            }
            if (_position + 1 < _data.Length)
                _position += 2;
            foreach (var component in Components)
                component.Predictor = 0;
            _eobRun = 0;
        }

        /// <summary>
        /// Entropy-decodes one block and accumulates its (full or successively approximated)
        /// coefficients.
        /// </summary>
        private void DecodeBlock(Component c, int block, int ss, int se, int ah, int al)
        {
            var coefficients = c.Coefficients.AsSpan(block * 64, 64);

            if (!_progressive)
            {
                // Sequential: DC difference (figure F.13) then run-length/magnitude AC pairs
                // (figure F.14), stored in natural order.
                int dcLength = DecodeHuffman(_dcTables[c.DcTable]);
                // DC is coded as a difference from the previous block of the same component.
                c.Predictor += ReceiveExtend(dcLength);
                coefficients[0] = (short)c.Predictor;

                var acTable = _acTables[c.AcTable];
                for (int k = 1; k < 64; k++)
                {
                    int symbol = DecodeHuffman(acTable);
                    int run = symbol >> 4, size = symbol & 0xF;
                    if (size == 0)
                    {
                        if (run != 15)
                            break; // EOB
                        // ZRL: 16 zero coefficients; the loop's own increment supplies the 16th.
                        k += 15; // ZRL
                    }
                    else
                    {
                        k += run;
                        if (k > 63)
                            throw new PdfException("Invalid JPEG AC coefficients.");
                        // Natural order via ZigZag, matching the quantization tables and the IDCT
                        // input.
                        coefficients[ZigZag[k]] = (short)ReceiveExtend(size);
                    }
                }
                return;
            }

            // Progressive: the first scan of a band codes full coefficients (shifted by the
            // successive-approximation offset); refinement scans add one precision bit each.
            if (ss == 0)
            {
                if (ah == 0)
                {
                    int dcLength = DecodeHuffman(_dcTables[c.DcTable]);
                    c.Predictor += ReceiveExtend(dcLength);
                    // Successive approximation stores the value shifted left by Al; later
                    // refinement scans fill the lower bits.
                    coefficients[0] = (short)(c.Predictor << al);
                }
                else if (ReadBit() == 1)
                {
                    // DC refinement appends one bit at position Al with no Huffman coding.
                    coefficients[0] |= (short)(1 << al);
                }
                return;
            }

            if (ah == 0)
                DecodeAcFirst(coefficients, _acTables[c.AcTable], ss, se, al);
            else
                DecodeAcRefine(coefficients, _acTables[c.AcTable], ss, se, al);
        }

        private void DecodeAcFirst(Span<short> coefficients, HuffmanTable? table, int ss, int se, int al)
        {
            // Blocks inside an end-of-band run have no coded data for this band at all.
            if (_eobRun > 0)
            {
                _eobRun--;
                return;
            }
            for (int k = ss; k <= se; k++)
            {
                int symbol = DecodeHuffman(table);
                int run = symbol >> 4, size = symbol & 0xF;
                if (size != 0)
                {
                    k += run;
                    if (k > 63)
                        throw new PdfException("Invalid JPEG AC coefficients.");
                    coefficients[ZigZag[k]] = (short)(ReceiveExtend(size) << al);
                }
                else if (run == 15)
                {
                    k += 15;
                }
                else
                {
                    // EOBn: 2^run blocks end here, this one included, so the stored count excludes
                    // it; e.g. run 2 with extra bits 3 gives 3+3 = 6 following blocks skipped.
                    _eobRun = (1 << run) - 1;
                    if (run > 0)
                        _eobRun += ReadBits(run);
                    break;
                }
            }
        }

        private void DecodeAcRefine(Span<short> coefficients, HuffmanTable? table, int ss, int se, int al)
        {
            int positive = 1 << al;
            int negative = -1 << al;
            int k = ss;

            if (_eobRun == 0)
            {
                for (; k <= se; k++)
                {
                    int symbol = DecodeHuffman(table);
                    int run = symbol >> 4, size = symbol & 0xF;
                    int newValue;
                    if (size == 1)
                    {
                        newValue = ReadBit() == 1 ? positive : negative;
                    }
                    else if (size == 0)
                    {
                        if (run != 15)
                        {
                            // Unlike the first pass, the count includes the current block, because
                            // the trailing loop below still refines it and decrements.
                            _eobRun = 1 << run;
                            if (run > 0)
                                _eobRun += ReadBits(run);
                            break;
                        }
                        newValue = 0;
                    }
                    else
                    {
                        // Refinement scans only introduce new coefficients of magnitude 1, so any
                        // other size is malformed.
                        throw new PdfException("Invalid JPEG refinement data.");
                    }
                    RefineLoop(coefficients, ref k, se, run, positive, negative);
                    // The new coefficient takes the zero position where RefineLoop stopped; a ZRL
                    // (newValue 0) only advances.
                    if (newValue != 0 && k <= se)
                        coefficients[ZigZag[k]] = (short)newValue;
                }
            }

            // Within an end-of-band run, nonzero coefficients still receive their correction bits.
            if (_eobRun > 0)
            {
                for (; k <= se; k++)
                {
                    ref short coefficient = ref coefficients[ZigZag[k]];
                    if (coefficient != 0)
                        Refine(ref coefficient, positive, negative);
                }
                _eobRun--;
            }
        }

        /// <summary>
        /// Skips already-nonzero coefficients while refining (each of those gets a correction
        /// bit) until a zero coefficient has consumed <paramref name="run"/> positions, which is
        /// where the symbol's new coefficient lands (figure G.7).
        /// </summary>
        private void RefineLoop(Span<short> coefficients, ref int k, int se, int run, int positive, int negative)
        {
            for (; k <= se; k++)
            {
                ref short coefficient = ref coefficients[ZigZag[k]];
                if (coefficient != 0)
                {
                    Refine(ref coefficient, positive, negative);
                }
                else if (run-- == 0)
                {
                    return;
                }
            }
        }

        private void Refine(ref short coefficient, int p1, int m1)
        {
            if (ReadBit() != 1)
                return;
            // A bit already set means this position was refined; the correction moves the
            // magnitude away from zero.
            if ((coefficient & p1) == 0)
                coefficient = (short)(coefficient >= 0 ? coefficient + p1 : coefficient + m1);
        }

        /// <summary>
        /// Dequantizes, runs the inverse DCT, upsamples to the image grid and arranges the
        /// samples as interleaved planes. When converting, three-component images go from
        /// YCbCr to RGB; four-component YCCK images get their YCC channels converted and
        /// inverted to CMY, with the K component passed through.
        /// </summary>
        public byte[] Output(bool convert)
        {
            var planes = new byte[Components.Count][];
            for (int index = 0; index < Components.Count; index++)
                planes[index] = InverseDct(Components[index]);

            int channels = Components.Count;
            // Interleaved layout: every pixel's channels are adjacent.
            var result = new byte[(long)Width * Height * channels];
            var upsampled = new byte[channels][];
            for (int channel = 0; channel < channels; channel++)
                upsampled[channel] = Upsample(Components[channel], planes[channel]);

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int index = y * Width + x;
                    long destination = (long)index * channels;
                    if (channels == 1)
                    {
                        result[destination] = upsampled[0][index];
                        continue;
                    }

                    if (!convert)
                    {
                        for (int channel = 0; channel < channels; channel++)
                            result[destination + channel] = upsampled[channel][index];
                        continue;
                    }

                    var (a, b, c) = YccToRgb(upsampled[0][index], upsampled[1][index], upsampled[2][index]);
                    if (channels == 3)
                    {
                        result[destination] = a;
                        result[destination + 1] = b;
                        result[destination + 2] = c;
                    }
                    else
                    {
                        // YCCK→CMY by inverting the converted RGB.
                        result[destination] = (byte)(255 - a);
                        result[destination + 1] = (byte)(255 - b);
                        result[destination + 2] = (byte)(255 - c);
                        // Only the first three channels are converted; the fourth is copied as
                        // stored.
                        result[destination + 3] = upsampled[3][index]; // K stays non-inverted
                    }
                }
            }
            return result;
        }

        private byte[] InverseDct(Component component)
        {
            var quantTable = _quantTables[component.QuantTable]
                             ?? throw new PdfException("JPEG component uses an undefined quantization table.");
            int stride = component.StoredBlocksPerLine * 8;
            // Derived from the buffer so padding rows below the real image are transformed too.
            int blocksPerColumn = component.Coefficients.Length / 64 / component.StoredBlocksPerLine;
            var plane = new byte[(long)stride * blocksPerColumn * 8];
            Span<int> workspace = stackalloc int[64];

            for (int row = 0; row < blocksPerColumn; row++)
            {
                for (int column = 0; column < component.StoredBlocksPerLine; column++)
                {
                    Idct.IslowBlock(
                        component.Coefficients.AsSpan((row * component.StoredBlocksPerLine + column) * 64, 64),
                        quantTable, workspace, plane.AsSpan(row * 8 * stride + column * 8), stride);
                }
            }
            return plane;
        }

        /// <summary>
        /// Scales a sampled (possibly subsampled) component plane up to the image grid: the
        /// triangle filters H2V1/H2V2 for the common 2:1 horizontal factors, plain
        /// nearest-sample scaling for anything else, and a direct copy when the component is
        /// already at image size.
        /// </summary>
        private byte[] Upsample(Component component, byte[] plane)
        {
            int stride = component.StoredBlocksPerLine * 8;
            // Integer ratios; a non-divisor factor such as 3 against maxH 4 fails the evenRatios
            // test and uses nearest-sample scaling.
            int hRatio = _maxH / component.H;
            int vRatio = _maxV / component.V;
            var result = new byte[(long)Width * Height];

            bool evenRatios = _maxH % component.H == 0 && _maxV % component.V == 0;

            if (evenRatios && hRatio == 1 && vRatio == 1)
            {
                for (int y = 0; y < Height; y++)
                    plane.AsSpan(y * stride, Width).CopyTo(result.AsSpan(y * Width));
                return result;
            }

            if (evenRatios && hRatio == 2 && vRatio is 1 or 2)
            {
                // The stored plane may be a block wider/taller than the sampled dimensions, so
                // the filters work on a slice of exactly the sampled width.
                int sampledWidth = component.Width;
                // Two outputs per sampled column; Width may be one less than twice the sampled
                // width, so only Width bytes are copied.
                var rowBuffer = new byte[sampledWidth * 2];

                for (int y = 0; y < Height; y++)
                {
                    if (vRatio == 1)
                    {
                        H2V1(plane.AsSpan(y * stride, sampledWidth), rowBuffer);
                    }
                    else
                    {
                        // H2V2 upsamples each sampled row pair between two source rows: the
                        // even output row weights its own row 3:1 over the upper one, the odd
                        // row the lower one, with edge rows duplicated.
                        int row = y / 2;
                        // Even output rows pair with the row above, odd with the row below;
                        // clamped so edges reuse their own row.
                        int neighbor = y % 2 == 0
                            ? Math.Max(row - 1, 0)
                            : Math.Min(row + 1, component.Height - 1);
                        H2V2(plane.AsSpan(row * stride, sampledWidth),
                            plane.AsSpan(neighbor * stride, sampledWidth), rowBuffer);
                    }
                    rowBuffer.AsSpan(0, Width).CopyTo(result.AsSpan(y * Width));
                }
                return result;
            }

            for (int y = 0; y < Height; y++)
            {
                // Clamped because rounded-up output rows can map past the last sampled row.
                int sourceRow = Math.Min(y * component.V / _maxV, component.Height - 1);
                for (int x = 0; x < Width; x++)
                {
                    int sourceColumn = Math.Min(x * component.H / _maxH, component.Width - 1);
                    result[y * Width + x] = plane[sourceRow * stride + sourceColumn];
                }
            }
            return result;
        }

        /// <summary>
        /// One scanline of the H2V1 triangle upsampler: each sample yields two outputs,
        /// weighted 3:1 toward its own sample and spilling over to the neighbor, with the first
        /// and last output of the row copying their sample unchanged.
        /// </summary>
        private static void H2V1(ReadOnlySpan<byte> input, byte[] output)
        {
            int width = input.Length;
            if (width == 1)
            {
                output[0] = output[1] = input[0];
                return;
            }

            output[0] = input[0];
            // +2 and +1 alternate rounding between the two outputs of a sample to avoid a steady
            // bias.
            output[1] = (byte)((input[0] * 3 + input[1] + 2) >> 2);
            for (int i = 1; i < width - 1; i++)
            {
                int thisSample = input[i] * 3;
                output[2 * i] = (byte)((thisSample + input[i - 1] + 1) >> 2);
                output[2 * i + 1] = (byte)((thisSample + input[i + 1] + 2) >> 2);
            }
            output[2 * width - 2] = (byte)((input[width - 1] * 3 + input[width - 2] + 1) >> 2);
            output[2 * width - 1] = input[width - 1];
        }

        /// <summary>
        /// One output row of the H2V2 triangle upsampler, from two adjacent source rows:
        /// inVertical = 3·thisRow + neighborRow per column, then each pair of outputs weighs
        /// inVertical 3:1 against its horizontal neighbor.
        /// </summary>
        private static void H2V2(ReadOnlySpan<byte> input, ReadOnlySpan<byte> neighbor, byte[] output)
        {
            int width = input.Length;
            int thisColumn = input[0] * 3 + neighbor[0];
            if (width == 1)
            {
                // Weights total 16 (4 from the vertical blend times 4), hence the shift by 4.
                output[0] = output[1] = (byte)((thisColumn * 4 + 8) >> 4);
                return;
            }

            int nextColumn = input[1] * 3 + neighbor[1];
            output[0] = (byte)((thisColumn * 4 + 8) >> 4);
            // +7 versus +8 alternate rounding like H2V1 to avoid bias.
            output[1] = (byte)((thisColumn * 3 + nextColumn + 7) >> 4);
            int previous = thisColumn;
            thisColumn = nextColumn;
            for (int i = 2; i < width; i++)
            {
                nextColumn = input[i] * 3 + neighbor[i];
                output[2 * i - 2] = (byte)((thisColumn * 3 + previous + 8) >> 4);
                output[2 * i - 1] = (byte)((thisColumn * 3 + nextColumn + 7) >> 4);
                previous = thisColumn;
                thisColumn = nextColumn;
            }
            output[2 * width - 2] = (byte)((thisColumn * 3 + previous + 8) >> 4);
            output[2 * width - 1] = (byte)((thisColumn * 4 + 7) >> 4);
        }

        /// <summary>
        /// YCbCr→RGB with the JFIF ITU-R BT.601 16.16 fixed-point coefficients (Y in 0–255,
        /// CbCr centered on 128) and clamping.
        /// </summary>
        private static (byte R, byte G, byte B) YccToRgb(int y, int cb, int cr)
        {
            cb -= 128;
            cr -= 128;
            // 91881/65536 ≈ 1.402, the Cr contribution to red; +32768 rounds to nearest.
            int r = y + ((91881 * cr + 32768) >> 16);
            int g = y + ((-22554 * cb - 46802 * cr + 32768) >> 16);
            int b = y + ((116130 * cb + 32768) >> 16);
            return (Clamp(r), Clamp(g), Clamp(b));
        }

        private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
    }
}
