using System.Collections.Concurrent;

namespace CydeVan.Objects;

/// <summary>A PDF name (/Name). Names are interned, so equal names are the same instance.</summary>
public sealed class PdfName : PdfObject
{
    /// <summary>
    /// Ordinal comparison matches names character by character, so names differing only in case or
    /// culture stay distinct instances. The dictionary is concurrent because Get can run on several
    /// threads at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PdfName> Names = new(StringComparer.Ordinal);

    /// <summary>
    /// Private so that Get is the only way to create a name, which keeps each value to a single
    /// instance.
    /// </summary>
    private PdfName(string value) => Value = value;

    /// <summary>The name without the leading '/', #xx escapes decoded.</summary>
    public string Value { get; }

    /// <summary>
    /// Under contention the factory may run more than once, but GetOrAdd stores one instance and
    /// every caller gets that one, so reference equality still holds.
    /// </summary>
    public static PdfName Get(string value) => Names.GetOrAdd(value, v => new PdfName(v));

    public override PdfObjectType ObjectType => PdfObjectType.Name;

    /// <summary>
    /// Names are immutable and interned, so a copy would break the one-instance-per-value rule.
    /// </summary>
    public override PdfObject Clone() => this;

    /// <summary>
    /// Writes the decoded Value as is; no #xx escaping is applied here.
    /// </summary>
    public override string ToString() => "/" + Value;

    /// <summary>
    /// Static fields initialise in textual order, so these Get calls depend on Names being declared
    /// above them. Moved above it, Get would run against a null dictionary. The "Identity-H" name
    /// is exposed as IdentityH because a field name cannot contain a hyphen.
    /// </summary>
    public static readonly PdfName AP = Get("AP"), AS = Get("AS"), AcroForm = Get("AcroForm"), ActualText = Get("ActualText"),
        Annot = Get("Annot"), Annots = Get("Annots"), ArtBox = Get("ArtBox"), Author = Get("Author"), BBox = Get("BBox"),
        BS = Get("BS"), BaseEncoding = Get("BaseEncoding"), BaseFont = Get("BaseFont"), BitsPerComponent = Get("BitsPerComponent"),
        BleedBox = Get("BleedBox"), Border = Get("Border"), ByteRange = Get("ByteRange"), C = Get("C"), CF = Get("CF"),
        CFM = Get("CFM"), CIDFontType0 = Get("CIDFontType0"), CIDFontType2 = Get("CIDFontType2"), CIDSystemInfo = Get("CIDSystemInfo"),
        CIDToGIDMap = Get("CIDToGIDMap"), Catalog = Get("Catalog"), ColorSpace = Get("ColorSpace"), Colors = Get("Colors"),
        Columns = Get("Columns"), Contents = Get("Contents"), Count = Get("Count"), CreationDate = Get("CreationDate"),
        Creator = Get("Creator"), CropBox = Get("CropBox"), Crypt = Get("Crypt"), DA = Get("DA"), DCTDecode = Get("DCTDecode"),
        DP = Get("DP"), DR = Get("DR"), Decode = Get("Decode"), DecodeParms = Get("DecodeParms"), DescendantFonts = Get("DescendantFonts"),
        Dest = Get("Dest"), Dests = Get("Dests"), DeviceCMYK = Get("DeviceCMYK"), DeviceGray = Get("DeviceGray"), DeviceRGB = Get("DeviceRGB"),
        Differences = Get("Differences"), EarlyChange = Get("EarlyChange"), Encoding = Get("Encoding"), Encrypt = Get("Encrypt"),
        EncryptMetadata = Get("EncryptMetadata"), ExtGState = Get("ExtGState"), F = Get("F"), FT = Get("FT"), Ff = Get("Ff"),
        Fields = Get("Fields"), Filter = Get("Filter"), First = Get("First"), FirstChar = Get("FirstChar"), Font = Get("Font"),
        FontDescriptor = Get("FontDescriptor"), FontFile = Get("FontFile"), FontFile2 = Get("FontFile2"), FontFile3 = Get("FontFile3"),
        FontName = Get("FontName"), Form = Get("Form"), ID = Get("ID"), Identity = Get("Identity"), IdentityH = Get("Identity-H"),
        Image = Get("Image"), Index = Get("Index"), Info = Get("Info"), K = Get("K"), Keywords = Get("Keywords"), Kids = Get("Kids"),
        LZWDecode = Get("LZWDecode"), LastChar = Get("LastChar"), Length = Get("Length"), Link = Get("Link"), M = Get("M"), MK = Get("MK"),
        Mask = Get("Mask"), MediaBox = Get("MediaBox"), Metadata = Get("Metadata"), ModDate = Get("ModDate"), N = Get("N"),
        Name = Get("Name"), NeedAppearances = Get("NeedAppearances"), Next = Get("Next"), ObjStm = Get("ObjStm"), Off = Get("Off"),
        Opt = Get("Opt"), Outlines = Get("Outlines"), P = Get("P"), Page = Get("Page"), Pages = Get("Pages"), Parent = Get("Parent"),
        Perms = Get("Perms"), Predictor = Get("Predictor"), Prev = Get("Prev"), Producer = Get("Producer"), Q = Get("Q"), Rect = Get("Rect"),
        Resources = Get("Resources"), Root = Get("Root"), Rotate = Get("Rotate"), S = Get("S"), SMask = Get("SMask"), Sig = Get("Sig"),
        SigFlags = Get("SigFlags"), Size = Get("Size"), StdCF = Get("StdCF"), StmF = Get("StmF"), StrF = Get("StrF"),
        SubFilter = Get("SubFilter"), Subject = Get("Subject"), Subtype = Get("Subtype"), T = Get("T"), Title = Get("Title"),
        ToUnicode = Get("ToUnicode"), Trapped = Get("Trapped"), TrimBox = Get("TrimBox"), Type = Get("Type"), Type0 = Get("Type0"),
        Type1 = Get("Type1"), URI = Get("URI"), V = Get("V"), W = Get("W"), Widget = Get("Widget"), Widths = Get("Widths"),
        WinAnsiEncoding = Get("WinAnsiEncoding"), XML = Get("XML"), XObject = Get("XObject"), XRef = Get("XRef"), XRefStm = Get("XRefStm");
}
