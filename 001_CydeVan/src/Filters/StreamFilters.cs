/*
 * Undoes a stream's filter chain by applying each named filter in order, each with the DecodeParms
 * (or DP) entry at the same index. Decode stops at the first image filter and reports it, leaving
 * those bytes as they are. DecodeImage then decodes that filter itself only when it is the last
 * one in the chain and is CCITT, DCT or JBIG2. Otherwise remainingImageFilter stays set, for
 * example for JPX, and the caller receives the partly decoded data.
 */
using CydeVan.Objects;

namespace CydeVan.Filters;

/// <summary>Applies the filter chain of a stream's dictionary.</summary>
internal static class StreamFilters
{
    /// <summary>The filters in a stream dictionary, as a list of names.</summary>
    public static IReadOnlyList<PdfName> GetFilterNames(PdfDictionary dict)
    {
        // Filter may be a single name or an array. Array entries are resolved and anything that is
        // not a name is skipped. If the entry is missing, the list is empty and the data passes
        // through as is.
        var f = dict.Get(PdfName.Filter);
        return f is PdfName n
            ? [n]
            : f is PdfArray a
                ? a.Select(o => o.Resolve()).OfType<PdfName>().ToArray()
                : Array.Empty<PdfName>();
    }

    private static readonly HashSet<string> ImageFilters = new(StringComparer.Ordinal)
    {
        "DCTDecode", "DCT", "JPXDecode", "JBIG2Decode", "CCITTFaxDecode", "CCF",
    };

    private static PdfDictionary? GetDecodeParms(PdfDictionary dict, int index)
    {
        var p = dict.Get(PdfName.DecodeParms) ?? dict.Get(PdfName.DP);
        // A lone dictionary applies only to the first filter. An array is indexed in step with the
        // filters.
        return p is PdfDictionary d ? (index == 0 ? d : null) : (p as PdfArray)?.GetDictionary(index);
    }

    /// <summary>
    /// Decodes all non-image filters. If the chain reaches an image filter (DCT, JBIG2, JPX, CCITT),
    /// that filter and the ones after it are not applied here; the image filter is returned in <paramref name="remainingImageFilter"/>.
    /// </summary>
    public static byte[] Decode(byte[] data, PdfDictionary dict, out PdfName? remainingImageFilter)
    {
        remainingImageFilter = null;
        var filters = GetFilterNames(dict);
        // The count is checked before any decoding, so an overlong chain does no work.
        if (filters.Count > PdfLimits.Current.MaxFiltersPerStream)
            throw new PdfException($"Too many stream filters ({filters.Count}, PdfLimits.MaxFiltersPerStream).");
        for (int i = 0; i < filters.Count; i++)
        {
            var filter = filters[i];
            if (ImageFilters.Contains(filter.Value))
            {
                remainingImageFilter = filter;
                // The data has already been through every filter that precedes the image filter.
                return data; // leave image decoding to DecodeImage
            }
            data = DecodeOne(data, filter, GetDecodeParms(dict, i));
        }
        return data;
    }

    /// <summary>Decodes the stream, including a final CCITT, DCT or JBIG2 image filter.</summary>
    public static byte[] DecodeImage(byte[] data, PdfDictionary dict, out PdfName? remainingImageFilter)
    {
        data = Decode(data, dict, out remainingImageFilter);
        var filters = GetFilterNames(dict);
        // The (object) cast makes this a reference comparison.
        if (remainingImageFilter is null || (object)filters[^1] != remainingImageFilter)
            return data;

        var parms = GetDecodeParms(dict, filters.Count - 1);
        switch (remainingImageFilter.Value)
        {
            case "CCITTFaxDecode" or "CCF":
                data = CcittFaxDecoder.Decode(data, parms);
                remainingImageFilter = null;
                break;
            case "DCTDecode" or "DCT":
                // Only the pixel bytes are used; the other outputs are discarded.
                data = JpegDecoder.Decode(data, parms, out _, out _, out _);
                remainingImageFilter = null;
                break;
            case "JBIG2Decode":
                var globals = (parms?.Get(PdfName.Get("JBIG2Globals"))?.Resolve()) as PdfStream;
                // Width and Height come from the stream dictionary and default to 0.
                data = Jbig2Decoder.Decode(data, globals?.GetBytes(),
                    dict.GetInt(PdfName.Get("Width"), 0), dict.GetInt(PdfName.Get("Height"), 0));
                remainingImageFilter = null;
                break;
        }
        return data;
    }

    /// <summary>Applies a single non-image filter.</summary>
    public static byte[] DecodeOne(byte[] data, PdfName filter, PdfDictionary? parms)
    {
        switch (filter.Value)
        {
            case "FlateDecode" or "Fl":
                // The predictor runs after Flate and LZW only, using the same parameters.
                return Predictor.Apply(FlateFilter.Decode(data), parms);
            case "LZWDecode" or "LZW":
                // EarlyChange defaults to 1 when parms or the key is missing.
                return Predictor.Apply(LzwFilter.Decode(data, parms?.GetInt(PdfName.EarlyChange, 1) ?? 1), parms);
            case "ASCII85Decode" or "A85":
                return Ascii85Filter.Decode(data);
            case "ASCIIHexDecode" or "AHx":
                return AsciiHexFilter.Decode(data);
            case "RunLengthDecode" or "RL":
                return RunLengthFilter.Decode(data);
            case "Crypt":
                // Crypt leaves the bytes unchanged here.
                return data;
            default:
                // An unknown filter name stops decoding of the whole stream.
                throw new PdfException($"Unsupported stream filter /{filter.Value}.");
        }
    }
}
