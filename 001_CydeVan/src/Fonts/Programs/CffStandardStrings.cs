/*
 * Turns CFF string ids and StandardEncoding character codes into glyph names, using one shared
 * string table that is built once when the type is first used. Get indexes that table directly by
 * id, so an id outside the table throws rather than returning null. StandardEncoding handles two
 * ranges of codes. Codes 32 to 126 map arithmetically: code 32 gives id 1 ("space") and code 65
 * gives id 34 ("A"). Other codes go through the HighCodes lookup, so code 161 gives id 96
 * ("exclamdown"). Codes covered by neither, such as 127 or anything below 32, return null.
 */
namespace CydeVan.Fonts.Programs;

/// <summary>The 391 standard strings of CFF (Adobe TN #5176, Appendix A) and Adobe StandardEncoding.</summary>
internal static class CffStandardStrings
{
    /// <summary>
    /// The position of each name in the resulting array is its string id, so the order of the words
    /// matters. Inserting or removing a word would shift every later id, which would break the code
    /// - 31 offset and the ids in HighCodes. The split on spaces, LF and CR with empty entries
    /// removed lets the names wrap across lines. Indentation and either line-ending style then add
    /// no empty strings, and every whitespace-free token, including ones like "001.000", becomes
    /// exactly one entry.
    /// </summary>
    private static readonly string[] Strings = """
        .notdef space exclam quotedbl numbersign dollar percent ampersand quoteright parenleft parenright asterisk
        plus comma hyphen period slash zero one two three four five six seven eight nine colon semicolon less equal
        greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright
        asciicircum underscore quoteleft a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright
        asciitilde exclamdown cent sterling fraction yen florin section currency quotesingle quotedblleft
        guillemotleft guilsinglleft guilsinglright fi fl endash dagger daggerdbl periodcentered paragraph bullet
        quotesinglbase quotedblbase quotedblright guillemotright ellipsis perthousand questiondown grave acute
        circumflex tilde macron breve dotaccent dieresis ring cedilla hungarumlaut ogonek caron emdash AE ordfeminine
        Lslash Oslash OE ordmasculine ae dotlessi lslash oslash oe germandbls onesuperior logicalnot mu trademark Eth
        onehalf plusminus Thorn onequarter divide brokenbar degree thorn threequarters twosuperior registered minus
        eth multiply threesuperior copyright Aacute Acircumflex Adieresis Agrave Aring Atilde Ccedilla Eacute
        Ecircumflex Edieresis Egrave Iacute Icircumflex Idieresis Igrave Ntilde Oacute Ocircumflex Odieresis Ograve
        Otilde Scaron Uacute Ucircumflex Udieresis Ugrave Yacute Ydieresis Zcaron aacute acircumflex adieresis agrave
        aring atilde ccedilla eacute ecircumflex edieresis egrave iacute icircumflex idieresis igrave ntilde oacute
        ocircumflex odieresis ograve otilde scaron uacute ucircumflex udieresis ugrave yacute ydieresis zcaron
        exclamsmall Hungarumlautsmall dollaroldstyle dollarsuperior ampersandsmall Acutesmall parenleftsuperior
        parenrightsuperior twodotenleader onedotenleader zerooldstyle oneoldstyle twooldstyle threeoldstyle
        fouroldstyle fiveoldstyle sixoldstyle sevenoldstyle eightoldstyle nineoldstyle commasuperior
        threequartersemdash periodsuperior questionsmall asuperior bsuperior centsuperior dsuperior esuperior
        isuperior lsuperior msuperior nsuperior osuperior rsuperior ssuperior tsuperior ff ffi ffl parenleftinferior
        parenrightinferior Circumflexsmall hyphensuperior Gravesmall Asmall Bsmall Csmall Dsmall Esmall Fsmall Gsmall
        Hsmall Ismall Jsmall Ksmall Lsmall Msmall Nsmall Osmall Psmall Qsmall Rsmall Ssmall Tsmall Usmall Vsmall
        Wsmall Xsmall Ysmall Zsmall colonmonetary onefitted rupiah Tildesmall exclamdownsmall centoldstyle Lslashsmall
        Scaronsmall Zcaronsmall Dieresissmall Brevesmall Caronsmall Dotaccentsmall Macronsmall figuredash
        hypheninferior Ogoneksmall Ringsmall Cedillasmall questiondownsmall oneeighth threeeighths fiveeighths
        seveneighths onethird twothirds zerosuperior foursuperior fivesuperior sixsuperior sevensuperior eightsuperior
        ninesuperior zeroinferior oneinferior twoinferior threeinferior fourinferior fiveinferior sixinferior
        seveninferior eightinferior nineinferior centinferior dollarinferior periodinferior commainferior Agravesmall
        Aacutesmall Acircumflexsmall Atildesmall Adieresissmall Aringsmall AEsmall Ccedillasmall Egravesmall
        Eacutesmall Ecircumflexsmall Edieresissmall Igravesmall Iacutesmall Icircumflexsmall Idieresissmall Ethsmall
        Ntildesmall Ogravesmall Oacutesmall Ocircumflexsmall Otildesmall Odieresissmall OEsmall Oslashsmall
        Ugravesmall Uacutesmall Ucircumflexsmall Udieresissmall Yacutesmall Thornsmall Ydieresissmall 001.000 001.001
        001.002 001.003 Black Bold Book Light Medium Regular Roman Semibold
        """.Split((char[])[' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);

    // StandardEncoding as string ids: codes 32 to 126 are ids 1 to 95, the rest is listed as code/id pairs.
    private static readonly Dictionary<int, int> HighCodes = new()
    {
        [161] = 96, [162] = 97, [163] = 98, [164] = 99, [165] = 100, [166] = 101, [167] = 102, [168] = 103,
        [169] = 104, [170] = 105, [171] = 106, [172] = 107, [173] = 108, [174] = 109, [175] = 110, [177] = 111,
        [178] = 112, [179] = 113, [180] = 114, [182] = 115, [183] = 116, [184] = 117, [185] = 118, [186] = 119,
        [187] = 120, [188] = 121, [189] = 122, [191] = 123, [193] = 124, [194] = 125, [195] = 126, [196] = 127,
        [197] = 128, [198] = 129, [199] = 130, [200] = 131, [202] = 132, [203] = 133, [205] = 134, [206] = 135,
        [207] = 136, [208] = 137, [225] = 138, [227] = 139, [232] = 140, [233] = 141, [234] = 142, [235] = 143,
        [241] = 144, [245] = 145, [248] = 146, [249] = 147, [250] = 148, [251] = 149,
    };

    /// <summary>The standard string with the given id (0 to 390).</summary>
    public static string Get(int sid) => Strings[sid];

    /// <summary>The glyph name StandardEncoding gives a code, or null where it leaves the code unused.</summary>
    public static string? StandardEncoding(int code) =>
        code is >= 32 and <= 126 ? Strings[code - 31] : HighCodes.TryGetValue(code, out int sid) ? Strings[sid] : null;
}
