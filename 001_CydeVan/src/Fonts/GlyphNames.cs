/*
 * Maps glyph names to the text they stand for and back, and single-byte codes of the named base
 * encodings to characters. The static constructor parses the Data pairs once into two maps: name
 * to code point, and code point to the first name listed for it. After that the maps are only
 * read. ToUnicode uses the name map first, then falls back to the uniXXXX and uXXXX forms. Decode
 * handles StandardEncoding by looking up a code's glyph name and passing it through ToUnicode,
 * MacRomanEncoding through arithmetic plus the MacRomanHigh string, and WinAnsi and PDFDoc through
 * their own encoders. NameOf runs the reverse map.
 */
using System.Globalization;
using CydeVan.Fonts.Programs;
using CydeVan.Text;

namespace CydeVan.Fonts;

/// <summary>
/// Glyph names and the characters they stand for: the Adobe Glyph List (the names for new fonts
/// first, then the legacy names of the scripts PDFs carry), the uniXXXX/uXXXXX forms, and the base
/// encodings of simple fonts.
/// </summary>
internal static class GlyphNames
{
    /// <summary>
    /// Name to code point, filled only by the static constructor. The ordinal comparer keeps names
    /// case-sensitive, so "A" maps to 0x41 and "a" to 0x61. A case-insensitive comparer would merge
    /// such pairs, and whichever came later in Data would overwrite the other.
    /// </summary>
    private static readonly Dictionary<string, int> ToCodePoint = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, string> ToName = new();
    // PDF's MacRomanEncoding from 128 on (PDF 32000-1 Annex D), which has none of the Mac OS math glyphs.
    private const string MacRomanHigh =
        "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨\0ÆØ\0±\0\0¥µ\0\0\0\0\0ªº\0æø¿¡¬\0ƒ\0\0«»… ÀÃÕŒœ–—“”‘’÷\0ÿŸ⁄¤‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\0ÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

    /// <summary>
    /// The runtime runs this once, before any member of the class is first used, so every public
    /// method sees fully built maps. If a code token in Data is not valid hex, int.Parse throws and
    /// the type fails to initialise, which makes every member of the class unusable.
    /// </summary>
    static GlyphNames()
    {
        // Splitting on space, LF and CR makes the layout and line endings of the raw literal
        // irrelevant. RemoveEmptyEntries drops the empty tokens left by runs of separators. What
        // remains is a flat run of tokens that alternate between a name and a hex code.
        string[] items = Data.Split((char[])[' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        // Steps two tokens at a time. The i + 1 bound skips a final name that has no code after
        // it, so that case does not throw.
        for (int i = 0; i + 1 < items.Length; i += 2)
        {
            // Codes are bare hex with no prefix, such as "2A" giving 42 for asterisk. The
            // invariant culture keeps parsing the same on every machine.
            int cp = int.Parse(items[i + 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // The indexer overwrites an earlier entry, so a name listed twice would keep its last
            // code. The reverse map below keeps the first name instead.
            ToCodePoint[items[i]] = cp;
            // The first name listed for a character is its preferred one.
            ToName.TryAdd(cp, items[i]);
        }
    }

    /// <summary>
    /// The text a glyph name stands for: a suffix after a period is dropped, components joined by
    /// underscores are mapped one by one; null when nothing maps.
    /// </summary>
    public static string? ToUnicode(string glyphName)
    {
        // Only the first period counts, so "a.sc.alt" reduces to "a" and "f_i.liga" reduces to
        // "f_i".
        int dot = glyphName.IndexOf('.');
        string baseName = dot >= 0 ? glyphName[..dot] : glyphName;
        // A name that starts with a period has an empty base. For example, ".notdef" has its dot
        // at index 0, so it ends up here.
        if (baseName.Length == 0)
        {
            // Returns null rather than an empty string, which matches the result when no component
            // maps.
            return null;
        }
        // Collects the text of all components in order. A component that maps to nothing adds
        // nothing, so "f_xyz" gives "f" rather than null.
        var text = new System.Text.StringBuilder();
        // Underscores join ligature components. For example, "f_f_i" gives "f", "f" and "i", which
        // becomes "ffi". A doubled underscore yields an empty component; it matches no rule and is
        // skipped.
        foreach (string component in baseName.Split('_'))
        {
            // The table is checked first, so a name listed in Data is used as listed even when it
            // also fits the uni or u pattern.
            if (ToCodePoint.TryGetValue(component, out int cp))
            {
                // ConvertFromUtf32 returns one UTF-16 char for a code point up to U+FFFF and a
                // surrogate pair above that.
                text.Append(char.ConvertFromUtf32(cp));
            }
            else if (component.Length >= 7 && component.Length % 4 == 3 && component.StartsWith("uni", StringComparison.Ordinal))
            {
                // uni followed by one or more groups of four uppercase hex digits.
                for (int i = 3; i < component.Length; i += 4)
                {
                    // A length of 7, 11 or 15 gives one, two or three groups of four digits. For
                    // example, "uni00410042" reads 0041 and 0042 and gives "AB". A group that has
                    // lowercase hex or falls in the surrogate range is skipped on its own. Because
                    // this is an else-if chain, a component that takes this branch never reaches
                    // the u form below, even when it yields nothing.
                    if (Hex(component.AsSpan(i, 4)) is int u and (< 0xD800 or > 0xDFFF))
                    {
                        // Four hex digits are at most 0xFFFF, and surrogates were excluded above,
                        // so the cast to char always gives one whole character.
                        text.Append((char)u);
                    }
                }
            }
            else if (component.Length is >= 5 and <= 7 && component[0] == 'u'
                && Hex(component.AsSpan(1)) is int v and (< 0xD800 or (> 0xDFFF and <= 0x10FFFF)))
            {
                // This branch takes "u" followed by four to six hex digits. For example, "u1F600"
                // passes the range check and becomes a surrogate pair, and "u0041" becomes "A".
                // The guard leaves out surrogates and values above 0x10FFFF, for which
                // ConvertFromUtf32 would throw.
                text.Append(char.ConvertFromUtf32(v));
            }
        }
        // Null lets callers fall back to another source of text with ??, for example when every
        // component was skipped.
        return text.Length > 0 ? text.ToString() : null;
    }

    /// <summary>
    /// Parses a span of uppercase hex digits. It returns null instead of throwing when any other
    /// character appears.
    /// </summary>
    private static int? Hex(ReadOnlySpan<char> digits)
    {
        foreach (char c in digits)
        {
            // Only 0-9 and A-F pass, although NumberStyles.HexNumber would also accept lowercase
            // and surrounding white space. So "uni00e9" decodes to nothing, while "uni00E9" gives
            // 'é'.
            if (c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))
            {
                return null;
            }
        }
        // Callers pass four to six digits, so the largest value is 0xFFFFFF, which fits an int.
        // The range checks at the call sites narrow it further.
        return int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The character a code selects in a base encoding (StandardEncoding when none is named);
    /// '\0' where the encoding leaves the code unused or is not known.
    /// </summary>
    public static char Decode(string? baseEncoding, int code)
    {
        // Rejects anything outside one byte before any table is touched. This keeps the
        // MacRomanHigh index below in range.
        if (code is < 0 or > 255)
        {
            return '\0';
        }
        // A null encoding name falls back to StandardEncoding. The switch compares strings
        // ordinally and is case-sensitive.
        switch (baseEncoding ?? "StandardEncoding")
        {
            case "StandardEncoding":
                // Takes two steps: the code becomes a glyph name through the CFF standard
                // encoding, and the name becomes text through ToUnicode. Only a result of exactly
                // one UTF-16 char is accepted. A code with no name, a name that maps to nothing,
                // or one that maps to a surrogate pair or several characters gives '\0'.
                return CffStandardStrings.StandardEncoding(code) is { } name && ToUnicode(name) is { Length: 1 } s ? s[0] : '\0';
            case "WinAnsiEncoding":
                // Delegates entirely to the WinAnsi table and returns its result unchanged.
                return WinAnsiEncoding.ToUnicode(code);
            case "MacRomanEncoding":
                // Below 128 it is ASCII, with no control codes and no DEL.
                return code >= 128 ? MacRomanHigh[code - 128] : code is >= 32 and < 127 ? (char)code : '\0';
            case "PDFDocEncoding":
                // Decodes a one-byte array and takes its first character as the result for the
                // code.
                char c = PdfDocEncoding.GetString([(byte)code])[0];
                // Turns the replacement character, control characters and DEL into '\0', so this
                // branch reports unused codes the same way as the others.
                return c is '\uFFFD' or < ' ' or '\u007F' ? '\0' : c;
            // Any other encoding name, including a known name spelled with different case, gives
            // '\0' for every code.
            default:
                return '\0';
        }
    }

    /// <summary>The preferred glyph name of a character, or null when the list has none.</summary>
    public static string? NameOf(char c) => ToName.TryGetValue(c, out string? name) ? name : null;

    // Name and hexadecimal code point pairs.
    private const string Data = """
        space 20 exclam 21 quotedbl 22 numbersign 23 dollar 24 percent 25 ampersand 26 quotesingle 27 parenleft 28
        parenright 29 asterisk 2A plus 2B comma 2C hyphen 2D period 2E slash 2F zero 30 one 31 two 32 three 33 four 34
        five 35 six 36 seven 37 eight 38 nine 39 colon 3A semicolon 3B less 3C equal 3D greater 3E question 3F at 40
        A 41 B 42 C 43 D 44 E 45 F 46 G 47 H 48 I 49 J 4A K 4B L 4C M 4D N 4E O 4F P 50 Q 51 R 52 S 53 T 54 U 55 V 56
        W 57 X 58 Y 59 Z 5A bracketleft 5B backslash 5C bracketright 5D asciicircum 5E underscore 5F grave 60 a 61
        b 62 c 63 d 64 e 65 f 66 g 67 h 68 i 69 j 6A k 6B l 6C m 6D n 6E o 6F p 70 q 71 r 72 s 73 t 74 u 75 v 76 w 77
        x 78 y 79 z 7A braceleft 7B bar 7C braceright 7D asciitilde 7E exclamdown A1 cent A2 sterling A3 currency A4
        yen A5 brokenbar A6 section A7 dieresis A8 copyright A9 ordfeminine AA guillemotleft AB logicalnot AC
        registered AE macron AF degree B0 plusminus B1 acute B4 mu B5 paragraph B6 periodcentered B7 cedilla B8
        ordmasculine BA guillemotright BB onequarter BC onehalf BD threequarters BE questiondown BF Agrave C0
        Aacute C1 Acircumflex C2 Atilde C3 Adieresis C4 Aring C5 AE C6 Ccedilla C7 Egrave C8 Eacute C9 Ecircumflex CA
        Edieresis CB Igrave CC Iacute CD Icircumflex CE Idieresis CF Eth D0 Ntilde D1 Ograve D2 Oacute D3
        Ocircumflex D4 Otilde D5 Odieresis D6 multiply D7 Oslash D8 Ugrave D9 Uacute DA Ucircumflex DB Udieresis DC
        Yacute DD Thorn DE germandbls DF agrave E0 aacute E1 acircumflex E2 atilde E3 adieresis E4 aring E5 ae E6
        ccedilla E7 egrave E8 eacute E9 ecircumflex EA edieresis EB igrave EC iacute ED icircumflex EE idieresis EF
        eth F0 ntilde F1 ograve F2 oacute F3 ocircumflex F4 otilde F5 odieresis F6 divide F7 oslash F8 ugrave F9
        uacute FA ucircumflex FB udieresis FC yacute FD thorn FE ydieresis FF Amacron 100 amacron 101 Abreve 102
        abreve 103 Aogonek 104 aogonek 105 Cacute 106 cacute 107 Ccircumflex 108 ccircumflex 109 Cdotaccent 10A
        cdotaccent 10B Ccaron 10C ccaron 10D Dcaron 10E dcaron 10F Dcroat 110 dcroat 111 Emacron 112 emacron 113
        Ebreve 114 ebreve 115 Edotaccent 116 edotaccent 117 Eogonek 118 eogonek 119 Ecaron 11A ecaron 11B
        Gcircumflex 11C gcircumflex 11D Gbreve 11E gbreve 11F Gdotaccent 120 gdotaccent 121 Hcircumflex 124
        hcircumflex 125 Hbar 126 hbar 127 Itilde 128 itilde 129 Imacron 12A imacron 12B Ibreve 12C ibreve 12D
        Iogonek 12E iogonek 12F Idotaccent 130 dotlessi 131 IJ 132 ij 133 Jcircumflex 134 jcircumflex 135
        kgreenlandic 138 Lacute 139 lacute 13A Lcaron 13D lcaron 13E Ldot 13F ldot 140 Lslash 141 lslash 142
        Nacute 143 nacute 144 Ncaron 147 ncaron 148 napostrophe 149 Eng 14A eng 14B Omacron 14C omacron 14D Obreve 14E
        obreve 14F Ohungarumlaut 150 ohungarumlaut 151 OE 152 oe 153 Racute 154 racute 155 Rcaron 158 rcaron 159
        Sacute 15A sacute 15B Scircumflex 15C scircumflex 15D Scedilla 15E scedilla 15F Scaron 160 scaron 161
        Tcaron 164 tcaron 165 Tbar 166 tbar 167 Utilde 168 utilde 169 Umacron 16A umacron 16B Ubreve 16C ubreve 16D
        Uring 16E uring 16F Uhungarumlaut 170 uhungarumlaut 171 Uogonek 172 uogonek 173 Wcircumflex 174
        wcircumflex 175 Ycircumflex 176 ycircumflex 177 Ydieresis 178 Zacute 179 zacute 17A Zdotaccent 17B
        zdotaccent 17C Zcaron 17D zcaron 17E longs 17F florin 192 Ohorn 1A0 ohorn 1A1 Uhorn 1AF uhorn 1B0 Gcaron 1E6
        gcaron 1E7 Aringacute 1FA aringacute 1FB AEacute 1FC aeacute 1FD Oslashacute 1FE oslashacute 1FF
        circumflex 2C6 caron 2C7 breve 2D8 dotaccent 2D9 ring 2DA ogonek 2DB tilde 2DC hungarumlaut 2DD gravecomb 300
        acutecomb 301 tildecomb 303 hookabovecomb 309 dotbelowcomb 323 tonos 384 dieresistonos 385 Alphatonos 386
        anoteleia 387 Epsilontonos 388 Etatonos 389 Iotatonos 38A Omicrontonos 38C Upsilontonos 38E Omegatonos 38F
        iotadieresistonos 390 Alpha 391 Beta 392 Gamma 393 Epsilon 395 Zeta 396 Eta 397 Theta 398 Iota 399 Kappa 39A
        Lambda 39B Mu 39C Nu 39D Xi 39E Omicron 39F Pi 3A0 Rho 3A1 Sigma 3A3 Tau 3A4 Upsilon 3A5 Phi 3A6 Chi 3A7
        Psi 3A8 Iotadieresis 3AA Upsilondieresis 3AB alphatonos 3AC epsilontonos 3AD etatonos 3AE iotatonos 3AF
        upsilondieresistonos 3B0 alpha 3B1 beta 3B2 gamma 3B3 delta 3B4 epsilon 3B5 zeta 3B6 eta 3B7 theta 3B8
        iota 3B9 kappa 3BA lambda 3BB nu 3BD xi 3BE omicron 3BF pi 3C0 rho 3C1 sigma1 3C2 sigma 3C3 tau 3C4
        upsilon 3C5 phi 3C6 chi 3C7 psi 3C8 omega 3C9 iotadieresis 3CA upsilondieresis 3CB omicrontonos 3CC
        upsilontonos 3CD omegatonos 3CE theta1 3D1 Upsilon1 3D2 phi1 3D5 omega1 3D6 Wgrave 1E80 wgrave 1E81
        Wacute 1E82 wacute 1E83 Wdieresis 1E84 wdieresis 1E85 Ygrave 1EF2 ygrave 1EF3 figuredash 2012 endash 2013
        emdash 2014 underscoredbl 2017 quoteleft 2018 quoteright 2019 quotesinglbase 201A quotereversed 201B
        quotedblleft 201C quotedblright 201D quotedblbase 201E dagger 2020 daggerdbl 2021 bullet 2022
        onedotenleader 2024 twodotenleader 2025 ellipsis 2026 perthousand 2030 minute 2032 second 2033
        guilsinglleft 2039 guilsinglright 203A exclamdbl 203C fraction 2044 colonmonetary 20A1 franc 20A3 lira 20A4
        peseta 20A7 dong 20AB Euro 20AC Ifraktur 2111 weierstrass 2118 Rfraktur 211C prescription 211E trademark 2122
        Omega 2126 estimated 212E aleph 2135 onethird 2153 twothirds 2154 oneeighth 215B threeeighths 215C
        fiveeighths 215D seveneighths 215E arrowleft 2190 arrowup 2191 arrowright 2192 arrowdown 2193 arrowboth 2194
        arrowupdn 2195 arrowupdnbse 21A8 carriagereturn 21B5 arrowdblleft 21D0 arrowdblup 21D1 arrowdblright 21D2
        arrowdbldown 21D3 arrowdblboth 21D4 universal 2200 partialdiff 2202 existential 2203 emptyset 2205 Delta 2206
        gradient 2207 element 2208 notelement 2209 suchthat 220B product 220F summation 2211 minus 2212
        asteriskmath 2217 radical 221A proportional 221D infinity 221E orthogonal 221F angle 2220 logicaland 2227
        logicalor 2228 intersection 2229 union 222A integral 222B therefore 2234 similar 223C congruent 2245
        approxequal 2248 notequal 2260 equivalence 2261 lessequal 2264 greaterequal 2265 propersubset 2282
        propersuperset 2283 notsubset 2284 reflexsubset 2286 reflexsuperset 2287 circleplus 2295 circlemultiply 2297
        perpendicular 22A5 dotmath 22C5 house 2302 revlogicalnot 2310 integraltp 2320 integralbt 2321 angleleft 2329
        angleright 232A SF100000 2500 SF110000 2502 SF010000 250C SF030000 2510 SF020000 2514 SF040000 2518
        SF080000 251C SF090000 2524 SF060000 252C SF070000 2534 SF050000 253C SF430000 2550 SF240000 2551
        SF510000 2552 SF520000 2553 SF390000 2554 SF220000 2555 SF210000 2556 SF250000 2557 SF500000 2558
        SF490000 2559 SF380000 255A SF280000 255B SF270000 255C SF260000 255D SF360000 255E SF370000 255F
        SF420000 2560 SF190000 2561 SF200000 2562 SF230000 2563 SF470000 2564 SF480000 2565 SF410000 2566
        SF450000 2567 SF460000 2568 SF400000 2569 SF540000 256A SF530000 256B SF440000 256C upblock 2580 dnblock 2584
        block 2588 lfblock 258C rtblock 2590 ltshade 2591 shade 2592 dkshade 2593 filledbox 25A0 H22073 25A1
        H18543 25AA H18551 25AB filledrect 25AC triagup 25B2 triagrt 25BA triagdn 25BC triaglf 25C4 lozenge 25CA
        circle 25CB H18533 25CF invbullet 25D8 invcircle 25D9 openbullet 25E6 smileface 263A invsmileface 263B
        sun 263C female 2640 male 2642 spade 2660 club 2663 heart 2665 diamond 2666 musicalnote 266A
        musicalnotedbl 266B controlSTX 1 controlSOT 2 controlETX 3 controlEOT 4 controlENQ 5 controlACK 6 controlBEL 7
        controlBS 8 controlHT 9 controlLF A controlVT B controlFF C controlCR D controlSO E controlSI F controlDLE 10
        controlDC1 11 controlDC2 12 controlDC3 13 controlDC4 14 controlNAK 15 controlSYN 16 controlETB 17
        controlCAN 18 controlEM 19 controlSUB 1A controlESC 1B controlFS 1C controlGS 1D controlRS 1E controlUS 1F
        spacehackarabic 20 verticalbar 7C controlDEL 7F nbspace A0 nonbreakingspace A0 sfthyphen AD softhyphen AD
        overscore AF twosuperior B2 threesuperior B3 mu1 B5 middot B7 onesuperior B9 Cdot 10A cdot 10B Dslash 110
        dmacron 111 Edot 116 edot 117 Gdot 120 gdot 121 Gcedilla 122 Gcommaaccent 122 gcedilla 123 gcommaaccent 123
        Idot 130 Kcedilla 136 Kcommaaccent 136 kcedilla 137 kcommaaccent 137 Lcedilla 13B Lcommaaccent 13B
        lcedilla 13C lcommaaccent 13C Ldotaccent 13F ldotaccent 140 Ncedilla 145 Ncommaaccent 145 ncedilla 146
        ncommaaccent 146 quoterightn 149 Odblacute 150 odblacute 151 Rcedilla 156 Rcommaaccent 156 rcedilla 157
        rcommaaccent 157 Tcedilla 162 Tcommaaccent 162 tcedilla 163 tcommaaccent 163 Udblacute 170 udblacute 171
        Zdot 17B zdot 17C slong 17F bstroke 180 Bhook 181 Btopbar 182 btopbar 183 Tonesix 184 tonesix 185 Oopen 186
        Chook 187 chook 188 Dafrican 189 Dhook 18A Dtopbar 18B dtopbar 18C deltaturned 18D Ereversed 18E Schwa 18F
        Eopen 190 Fhook 191 Ghook 193 Gammaafrican 194 hv 195 Iotaafrican 196 Istroke 197 Khook 198 khook 199 lbar 19A
        lambdastroke 19B Mturned 19C Nhookleft 19D nlegrightlong 19E Ocenteredtilde 19F Oi 1A2 oi 1A3 Phook 1A4
        phook 1A5 yr 1A6 Tonetwo 1A7 tonetwo 1A8 Esh 1A9 eshreversedloop 1AA tpalatalhook 1AB Thook 1AC thook 1AD
        Tretroflexhook 1AE Upsilonafrican 1B1 Vhook 1B2 Yhook 1B3 yhook 1B4 Zstroke 1B5 zstroke 1B6 Ezh 1B7
        Ezhreversed 1B8 ezhreversed 1B9 ezhtail 1BA twostroke 1BB Tonefive 1BC tonefive 1BD glottalinvertedstroke 1BE
        wynn 1BF clickdental 1C0 clicklateral 1C1 clickalveolar 1C2 clickretroflex 1C3 DZcaron 1C4 Dzcaron 1C5
        dzcaron 1C6 LJ 1C7 Lj 1C8 lj 1C9 NJ 1CA Nj 1CB nj 1CC Acaron 1CD acaron 1CE Icaron 1CF icaron 1D0 Ocaron 1D1
        ocaron 1D2 Ucaron 1D3 ucaron 1D4 Udieresismacron 1D5 udieresismacron 1D6 Udieresisacute 1D7 udieresisacute 1D8
        Udieresiscaron 1D9 udieresiscaron 1DA Udieresisgrave 1DB udieresisgrave 1DC eturned 1DD Adieresismacron 1DE
        adieresismacron 1DF Adotmacron 1E0 adotmacron 1E1 AEmacron 1E2 aemacron 1E3 Gstroke 1E4 gstroke 1E5 Kcaron 1E8
        kcaron 1E9 Oogonek 1EA oogonek 1EB Oogonekmacron 1EC oogonekmacron 1ED Ezhcaron 1EE ezhcaron 1EF jcaron 1F0
        DZ 1F1 Dz 1F2 dz 1F3 Gacute 1F4 gacute 1F5 Ostrokeacute 1FE ostrokeacute 1FF Adblgrave 200 adblgrave 201
        Ainvertedbreve 202 ainvertedbreve 203 Edblgrave 204 edblgrave 205 Einvertedbreve 206 einvertedbreve 207
        Idblgrave 208 idblgrave 209 Iinvertedbreve 20A iinvertedbreve 20B Odblgrave 20C odblgrave 20D
        Oinvertedbreve 20E oinvertedbreve 20F Rdblgrave 210 rdblgrave 211 Rinvertedbreve 212 rinvertedbreve 213
        Udblgrave 214 udblgrave 215 Uinvertedbreve 216 uinvertedbreve 217 Scommaaccent 218 scommaaccent 219
        aturned 250 ascript 251 ascriptturned 252 bhook 253 oopen 254 ccurl 255 dtail 256 dhook 257 ereversed 258
        schwa 259 schwahook 25A eopen 25B eopenreversed 25C eopenreversedhook 25D eopenreversedclosed 25E
        jdotlessstroke 25F ghook 260 gscript 261 gammalatinsmall 263 ramshorn 264 hturned 265 hhook 266 henghook 267
        istroke 268 iotalatin 269 lmiddletilde 26B lbelt 26C lhookretroflex 26D lezh 26E mturned 26F
        mlonglegturned 270 mhook 271 nhookleft 272 nhookretroflex 273 obarred 275 omegalatinclosed 277 philatin 278
        rturned 279 rlonglegturned 27A rhookturned 27B rlongleg 27C rhook 27D rfishhook 27E rfishhookreversed 27F
        Rsmallinverted 281 shook 282 esh 283 dotlessjstrokehook 284 eshsquatreversed 285 eshcurl 286 tturned 287
        tretroflexhook 288 ubar 289 upsilonlatin 28A vhook 28B vturned 28C wturned 28D yturned 28E zretroflexhook 290
        zcurl 291 ezh 292 ezhcurl 293 glottalstop 294 glottalstopreversed 295 glottalstopinverted 296 cstretched 297
        bilabialclick 298 eopenclosed 29A Gsmallhook 29B jcrossedtail 29D kturned 29E qhook 2A0 glottalstopstroke 2A1
        glottalstopstrokereversed 2A2 dzaltone 2A3 dezh 2A4 dzcurl 2A5 ts 2A6 tesh 2A7 tccurl 2A8 hsuperior 2B0
        hhooksuperior 2B1 jsuperior 2B2 rturnedsuperior 2B4 rhookturnedsuperior 2B5 Rsmallinvertedsuperior 2B6
        wsuperior 2B7 ysuperior 2B8 primemod 2B9 dblprimemod 2BA commaturnedmod 2BB afii57929 2BC apostrophemod 2BC
        afii64937 2BD commareversedmod 2BD ringhalfright 2BE ringhalfleft 2BF glottalstopmod 2C0
        glottalstopreversedmod 2C1 arrowheadleftmod 2C2 arrowheadrightmod 2C3 arrowheadupmod 2C4 arrowheaddownmod 2C5
        verticallinemod 2C8 firsttonechinese 2C9 secondtonechinese 2CA fourthtonechinese 2CB verticallinelowmod 2CC
        macronlowmod 2CD gravelowmod 2CE acutelowmod 2CF colontriangularmod 2D0 colontriangularhalfmod 2D1
        ringhalfrightcentered 2D2 ringhalfleftcentered 2D3 uptackmod 2D4 downtackmod 2D5 plusmod 2D6 minusmod 2D7
        ilde 2DC rhotichookmod 2DE gammasuperior 2E0 xsuperior 2E3 glottalstopreversedsuperior 2E4
        tonebarextrahighmod 2E5 tonebarhighmod 2E6 tonebarmidmod 2E7 tonebarlowmod 2E8 tonebarextralowmod 2E9
        gravecmb 300 acutecmb 301 circumflexcmb 302 tildecmb 303 macroncmb 304 overlinecmb 305 brevecmb 306
        dotaccentcmb 307 dieresiscmb 308 hookcmb 309 ringcmb 30A hungarumlautcmb 30B caroncmb 30C
        verticallineabovecmb 30D dblverticallineabovecmb 30E dblgravecmb 30F candrabinducmb 310 breveinvertedcmb 311
        commaturnedabovecmb 312 commaabovecmb 313 commareversedabovecmb 314 commaaboverightcmb 315 gravebelowcmb 316
        acutebelowcmb 317 lefttackbelowcmb 318 righttackbelowcmb 319 leftangleabovecmb 31A horncmb 31B
        ringhalfleftbelowcmb 31C uptackbelowcmb 31D downtackbelowcmb 31E plusbelowcmb 31F minusbelowcmb 320
        hookpalatalizedbelowcmb 321 hookretroflexbelowcmb 322 dotbelowcmb 323 dieresisbelowcmb 324 ringbelowcmb 325
        cedillacmb 327 ogonekcmb 328 verticallinebelowcmb 329 bridgebelowcmb 32A dblarchinvertedbelowcmb 32B
        caronbelowcmb 32C circumflexbelowcmb 32D brevebelowcmb 32E breveinvertedbelowcmb 32F tildebelowcmb 330
        macronbelowcmb 331 lowlinecmb 332 dbllowlinecmb 333 tildeoverlaycmb 334 strokeshortoverlaycmb 335
        strokelongoverlaycmb 336 solidusshortoverlaycmb 337 soliduslongoverlaycmb 338 ringhalfrightbelowcmb 339
        bridgeinvertedbelowcmb 33A squarebelowcmb 33B seagullbelowcmb 33C xabovecmb 33D tildeverticalcmb 33E
        dbloverlinecmb 33F gravetonecmb 340 acutetonecmb 341 perispomenigreekcmb 342 koroniscmb 343
        dialytikatonoscmb 344 ypogegrammenigreekcmb 345 tildedoublecmb 360 breveinverteddoublecmb 361
        numeralsigngreek 374 numeralsignlowergreek 375 ypogegrammeni 37A questiongreek 37E dialytikatonos 385
        Deltagreek 394 Omegagreek 3A9 mugreek 3BC sigmafinal 3C2 betasymbolgreek 3D0 thetasymbolgreek 3D1
        Upsilonhooksymbol 3D2 Upsilonacutehooksymbolgreek 3D3 Upsilondieresishooksymbolgreek 3D4 phisymbolgreek 3D5
        pisymbolgreek 3D6 Stigmagreek 3DA Digammagreek 3DC Koppagreek 3DE Sampigreek 3E0 Sheicoptic 3E2 sheicoptic 3E3
        Feicoptic 3E4 feicoptic 3E5 Kheicoptic 3E6 kheicoptic 3E7 Horicoptic 3E8 horicoptic 3E9 Gangiacoptic 3EA
        gangiacoptic 3EB Shimacoptic 3EC shimacoptic 3ED Deicoptic 3EE deicoptic 3EF kappasymbolgreek 3F0
        rhosymbolgreek 3F1 sigmalunatesymbolgreek 3F2 yotgreek 3F3 Iocyrillic 401 afii10023 401 Djecyrillic 402
        afii10051 402 Gjecyrillic 403 afii10052 403 Ecyrillic 404 afii10053 404 Dzecyrillic 405 afii10054 405
        Icyrillic 406 afii10055 406 Yicyrillic 407 afii10056 407 Jecyrillic 408 afii10057 408 Ljecyrillic 409
        afii10058 409 Njecyrillic 40A afii10059 40A Tshecyrillic 40B afii10060 40B Kjecyrillic 40C afii10061 40C
        Ushortcyrillic 40E afii10062 40E Dzhecyrillic 40F afii10145 40F Acyrillic 410 afii10017 410 Becyrillic 411
        afii10018 411 Vecyrillic 412 afii10019 412 Gecyrillic 413 afii10020 413 Decyrillic 414 afii10021 414
        Iecyrillic 415 afii10022 415 Zhecyrillic 416 afii10024 416 Zecyrillic 417 afii10025 417 Iicyrillic 418
        afii10026 418 Iishortcyrillic 419 afii10027 419 Kacyrillic 41A afii10028 41A Elcyrillic 41B afii10029 41B
        Emcyrillic 41C afii10030 41C Encyrillic 41D afii10031 41D Ocyrillic 41E afii10032 41E Pecyrillic 41F
        afii10033 41F Ercyrillic 420 afii10034 420 Escyrillic 421 afii10035 421 Tecyrillic 422 afii10036 422
        Ucyrillic 423 afii10037 423 Efcyrillic 424 afii10038 424 Khacyrillic 425 afii10039 425 Tsecyrillic 426
        afii10040 426 Checyrillic 427 afii10041 427 Shacyrillic 428 afii10042 428 Shchacyrillic 429 afii10043 429
        Hardsigncyrillic 42A afii10044 42A Yericyrillic 42B afii10045 42B Softsigncyrillic 42C afii10046 42C
        Ereversedcyrillic 42D afii10047 42D IUcyrillic 42E afii10048 42E IAcyrillic 42F afii10049 42F acyrillic 430
        afii10065 430 afii10066 431 becyrillic 431 afii10067 432 vecyrillic 432 afii10068 433 gecyrillic 433
        afii10069 434 decyrillic 434 afii10070 435 iecyrillic 435 afii10072 436 zhecyrillic 436 afii10073 437
        zecyrillic 437 afii10074 438 iicyrillic 438 afii10075 439 iishortcyrillic 439 afii10076 43A kacyrillic 43A
        afii10077 43B elcyrillic 43B afii10078 43C emcyrillic 43C afii10079 43D encyrillic 43D afii10080 43E
        ocyrillic 43E afii10081 43F pecyrillic 43F afii10082 440 ercyrillic 440 afii10083 441 escyrillic 441
        afii10084 442 tecyrillic 442 afii10085 443 ucyrillic 443 afii10086 444 efcyrillic 444 afii10087 445
        khacyrillic 445 afii10088 446 tsecyrillic 446 afii10089 447 checyrillic 447 afii10090 448 shacyrillic 448
        afii10091 449 shchacyrillic 449 afii10092 44A hardsigncyrillic 44A afii10093 44B yericyrillic 44B
        afii10094 44C softsigncyrillic 44C afii10095 44D ereversedcyrillic 44D afii10096 44E iucyrillic 44E
        afii10097 44F iacyrillic 44F afii10071 451 iocyrillic 451 afii10099 452 djecyrillic 452 afii10100 453
        gjecyrillic 453 afii10101 454 ecyrillic 454 afii10102 455 dzecyrillic 455 afii10103 456 icyrillic 456
        afii10104 457 yicyrillic 457 afii10105 458 jecyrillic 458 afii10106 459 ljecyrillic 459 afii10107 45A
        njecyrillic 45A afii10108 45B tshecyrillic 45B afii10109 45C kjecyrillic 45C afii10110 45E ushortcyrillic 45E
        afii10193 45F dzhecyrillic 45F Omegacyrillic 460 omegacyrillic 461 Yatcyrillic 462 afii10146 462 afii10194 463
        yatcyrillic 463 Eiotifiedcyrillic 464 eiotifiedcyrillic 465 Yuslittlecyrillic 466 yuslittlecyrillic 467
        Yuslittleiotifiedcyrillic 468 yuslittleiotifiedcyrillic 469 Yusbigcyrillic 46A yusbigcyrillic 46B
        Yusbigiotifiedcyrillic 46C yusbigiotifiedcyrillic 46D Ksicyrillic 46E ksicyrillic 46F Psicyrillic 470
        psicyrillic 471 Fitacyrillic 472 afii10147 472 afii10195 473 fitacyrillic 473 Izhitsacyrillic 474
        afii10148 474 afii10196 475 izhitsacyrillic 475 Izhitsadblgravecyrillic 476 izhitsadblgravecyrillic 477
        Ukcyrillic 478 ukcyrillic 479 Omegaroundcyrillic 47A omegaroundcyrillic 47B Omegatitlocyrillic 47C
        omegatitlocyrillic 47D Otcyrillic 47E otcyrillic 47F Koppacyrillic 480 koppacyrillic 481 thousandcyrillic 482
        titlocyrilliccmb 483 palatalizationcyrilliccmb 484 dasiapneumatacyrilliccmb 485 psilipneumatacyrilliccmb 486
        Gheupturncyrillic 490 afii10050 490 afii10098 491 gheupturncyrillic 491 Ghestrokecyrillic 492
        ghestrokecyrillic 493 Ghemiddlehookcyrillic 494 ghemiddlehookcyrillic 495 Zhedescendercyrillic 496
        zhedescendercyrillic 497 Zedescendercyrillic 498 zedescendercyrillic 499 Kadescendercyrillic 49A
        kadescendercyrillic 49B Kaverticalstrokecyrillic 49C kaverticalstrokecyrillic 49D Kastrokecyrillic 49E
        kastrokecyrillic 49F Kabashkircyrillic 4A0 kabashkircyrillic 4A1 Endescendercyrillic 4A2
        endescendercyrillic 4A3 Enghecyrillic 4A4 enghecyrillic 4A5 Pemiddlehookcyrillic 4A6 pemiddlehookcyrillic 4A7
        Haabkhasiancyrillic 4A8 haabkhasiancyrillic 4A9 Esdescendercyrillic 4AA esdescendercyrillic 4AB
        Tedescendercyrillic 4AC tedescendercyrillic 4AD Ustraightcyrillic 4AE ustraightcyrillic 4AF
        Ustraightstrokecyrillic 4B0 ustraightstrokecyrillic 4B1 Hadescendercyrillic 4B2 hadescendercyrillic 4B3
        Tetsecyrillic 4B4 tetsecyrillic 4B5 Chedescendercyrillic 4B6 chedescendercyrillic 4B7
        Cheverticalstrokecyrillic 4B8 cheverticalstrokecyrillic 4B9 Shhacyrillic 4BA shhacyrillic 4BB
        Cheabkhasiancyrillic 4BC cheabkhasiancyrillic 4BD Chedescenderabkhasiancyrillic 4BE
        chedescenderabkhasiancyrillic 4BF palochkacyrillic 4C0 Zhebrevecyrillic 4C1 zhebrevecyrillic 4C2
        Kahookcyrillic 4C3 kahookcyrillic 4C4 Enhookcyrillic 4C7 enhookcyrillic 4C8 Chekhakassiancyrillic 4CB
        chekhakassiancyrillic 4CC Abrevecyrillic 4D0 abrevecyrillic 4D1 Adieresiscyrillic 4D2 adieresiscyrillic 4D3
        Aiecyrillic 4D4 aiecyrillic 4D5 Iebrevecyrillic 4D6 iebrevecyrillic 4D7 Schwacyrillic 4D8 afii10846 4D9
        schwacyrillic 4D9 Schwadieresiscyrillic 4DA schwadieresiscyrillic 4DB Zhedieresiscyrillic 4DC
        zhedieresiscyrillic 4DD Zedieresiscyrillic 4DE zedieresiscyrillic 4DF Dzeabkhasiancyrillic 4E0
        dzeabkhasiancyrillic 4E1 Imacroncyrillic 4E2 imacroncyrillic 4E3 Idieresiscyrillic 4E4 idieresiscyrillic 4E5
        Odieresiscyrillic 4E6 odieresiscyrillic 4E7 Obarredcyrillic 4E8 obarredcyrillic 4E9
        Obarreddieresiscyrillic 4EA obarreddieresiscyrillic 4EB Umacroncyrillic 4EE umacroncyrillic 4EF
        Udieresiscyrillic 4F0 udieresiscyrillic 4F1 Uhungarumlautcyrillic 4F2 uhungarumlautcyrillic 4F3
        Chedieresiscyrillic 4F4 chedieresiscyrillic 4F5 Yerudieresiscyrillic 4F8 yerudieresiscyrillic 4F9
        Aybarmenian 531 Benarmenian 532 Gimarmenian 533 Daarmenian 534 Echarmenian 535 Zaarmenian 536 Eharmenian 537
        Etarmenian 538 Toarmenian 539 Zhearmenian 53A Iniarmenian 53B Liwnarmenian 53C Xeharmenian 53D Caarmenian 53E
        Kenarmenian 53F Hoarmenian 540 Jaarmenian 541 Ghadarmenian 542 Cheharmenian 543 Menarmenian 544 Yiarmenian 545
        Nowarmenian 546 Shaarmenian 547 Voarmenian 548 Chaarmenian 549 Peharmenian 54A Jheharmenian 54B Raarmenian 54C
        Seharmenian 54D Vewarmenian 54E Tiwnarmenian 54F Reharmenian 550 Coarmenian 551 Yiwnarmenian 552
        Piwrarmenian 553 Keharmenian 554 Oharmenian 555 Feharmenian 556 ringhalfleftarmenian 559
        apostrophearmenian 55A emphasismarkarmenian 55B exclamarmenian 55C commaarmenian 55D questionarmenian 55E
        abbreviationmarkarmenian 55F aybarmenian 561 benarmenian 562 gimarmenian 563 daarmenian 564 echarmenian 565
        zaarmenian 566 eharmenian 567 etarmenian 568 toarmenian 569 zhearmenian 56A iniarmenian 56B liwnarmenian 56C
        xeharmenian 56D caarmenian 56E kenarmenian 56F hoarmenian 570 jaarmenian 571 ghadarmenian 572 cheharmenian 573
        menarmenian 574 yiarmenian 575 nowarmenian 576 shaarmenian 577 voarmenian 578 chaarmenian 579 peharmenian 57A
        jheharmenian 57B raarmenian 57C seharmenian 57D vewarmenian 57E tiwnarmenian 57F reharmenian 580
        coarmenian 581 yiwnarmenian 582 piwrarmenian 583 keharmenian 584 oharmenian 585 feharmenian 586
        echyiwnarmenian 587 periodarmenian 589 etnahtafoukhhebrew 591 etnahtafoukhlefthebrew 591 etnahtahebrew 591
        etnahtalefthebrew 591 segoltahebrew 592 shalshelethebrew 593 zaqefqatanhebrew 594 zaqefgadolhebrew 595
        tipehahebrew 596 tipehalefthebrew 596 reviahebrew 597 reviamugrashhebrew 597 zarqahebrew 598 pashtahebrew 599
        yetivhebrew 59A tevirhebrew 59B tevirlefthebrew 59B gereshaccenthebrew 59C gereshmuqdamhebrew 59D
        gershayimaccenthebrew 59E qarneyparahebrew 59F telishagedolahebrew 5A0 pazerhebrew 5A1 munahhebrew 5A3
        munahlefthebrew 5A3 mahapakhhebrew 5A4 mahapakhlefthebrew 5A4 merkhahebrew 5A5 merkhalefthebrew 5A5
        merkhakefulahebrew 5A6 merkhakefulalefthebrew 5A6 dargahebrew 5A7 dargalefthebrew 5A7 qadmahebrew 5A8
        telishaqetanahebrew 5A9 yerahbenyomohebrew 5AA yerahbenyomolefthebrew 5AA olehebrew 5AB iluyhebrew 5AC
        dehihebrew 5AD zinorhebrew 5AE masoracirclehebrew 5AF afii57799 5B0 sheva 5B0 sheva115 5B0 sheva15 5B0
        sheva22 5B0 sheva2e 5B0 shevahebrew 5B0 shevanarrowhebrew 5B0 shevaquarterhebrew 5B0 shevawidehebrew 5B0
        afii57801 5B1 hatafsegol 5B1 hatafsegol17 5B1 hatafsegol24 5B1 hatafsegol30 5B1 hatafsegolhebrew 5B1
        hatafsegolnarrowhebrew 5B1 hatafsegolquarterhebrew 5B1 hatafsegolwidehebrew 5B1 afii57800 5B2 hatafpatah 5B2
        hatafpatah16 5B2 hatafpatah23 5B2 hatafpatah2f 5B2 hatafpatahhebrew 5B2 hatafpatahnarrowhebrew 5B2
        hatafpatahquarterhebrew 5B2 hatafpatahwidehebrew 5B2 afii57802 5B3 hatafqamats 5B3 hatafqamats1b 5B3
        hatafqamats28 5B3 hatafqamats34 5B3 hatafqamatshebrew 5B3 hatafqamatsnarrowhebrew 5B3
        hatafqamatsquarterhebrew 5B3 hatafqamatswidehebrew 5B3 afii57793 5B4 hiriq 5B4 hiriq14 5B4 hiriq21 5B4
        hiriq2d 5B4 hiriqhebrew 5B4 hiriqnarrowhebrew 5B4 hiriqquarterhebrew 5B4 hiriqwidehebrew 5B4 afii57794 5B5
        tsere 5B5 tsere12 5B5 tsere1e 5B5 tsere2b 5B5 tserehebrew 5B5 tserenarrowhebrew 5B5 tserequarterhebrew 5B5
        tserewidehebrew 5B5 afii57795 5B6 segol 5B6 segol13 5B6 segol1f 5B6 segol2c 5B6 segolhebrew 5B6
        segolnarrowhebrew 5B6 segolquarterhebrew 5B6 segolwidehebrew 5B6 afii57798 5B7 patah 5B7 patah11 5B7
        patah1d 5B7 patah2a 5B7 patahhebrew 5B7 patahnarrowhebrew 5B7 patahquarterhebrew 5B7 patahwidehebrew 5B7
        afii57797 5B8 qamats 5B8 qamats10 5B8 qamats1a 5B8 qamats1c 5B8 qamats27 5B8 qamats29 5B8 qamats33 5B8
        qamatsde 5B8 qamatshebrew 5B8 qamatsnarrowhebrew 5B8 qamatsqatanhebrew 5B8 qamatsqatannarrowhebrew 5B8
        qamatsqatanquarterhebrew 5B8 qamatsqatanwidehebrew 5B8 qamatsquarterhebrew 5B8 qamatswidehebrew 5B8
        afii57806 5B9 holam 5B9 holam19 5B9 holam26 5B9 holam32 5B9 holamhebrew 5B9 holamnarrowhebrew 5B9
        holamquarterhebrew 5B9 holamwidehebrew 5B9 afii57796 5BB qubuts 5BB qubuts18 5BB qubuts25 5BB qubuts31 5BB
        qubutshebrew 5BB qubutsnarrowhebrew 5BB qubutsquarterhebrew 5BB qubutswidehebrew 5BB afii57807 5BC dagesh 5BC
        dageshhebrew 5BC afii57839 5BD siluqhebrew 5BD siluqlefthebrew 5BD afii57645 5BE maqafhebrew 5BE afii57841 5BF
        rafe 5BF rafehebrew 5BF afii57842 5C0 paseqhebrew 5C0 afii57804 5C1 shindothebrew 5C1 afii57803 5C2
        sindothebrew 5C2 afii57658 5C3 sofpasuqhebrew 5C3 upperdothebrew 5C4 afii57664 5D0 alef 5D0 alefhebrew 5D0
        afii57665 5D1 bet 5D1 bethebrew 5D1 afii57666 5D2 gimel 5D2 gimelhebrew 5D2 afii57667 5D3 dalet 5D3
        dalethebrew 5D3 afii57668 5D4 he 5D4 hehebrew 5D4 afii57669 5D5 vav 5D5 vavhebrew 5D5 afii57670 5D6 zayin 5D6
        zayinhebrew 5D6 afii57671 5D7 het 5D7 hethebrew 5D7 afii57672 5D8 tet 5D8 tethebrew 5D8 afii57673 5D9 yod 5D9
        yodhebrew 5D9 afii57674 5DA finalkaf 5DA finalkafhebrew 5DA afii57675 5DB kaf 5DB kafhebrew 5DB afii57676 5DC
        lamed 5DC lamedhebrew 5DC afii57677 5DD finalmem 5DD finalmemhebrew 5DD afii57678 5DE mem 5DE memhebrew 5DE
        afii57679 5DF finalnun 5DF finalnunhebrew 5DF afii57680 5E0 nun 5E0 nunhebrew 5E0 afii57681 5E1 samekh 5E1
        samekhhebrew 5E1 afii57682 5E2 ayin 5E2 ayinhebrew 5E2 afii57683 5E3 finalpe 5E3 finalpehebrew 5E3
        afii57684 5E4 pe 5E4 pehebrew 5E4 afii57685 5E5 finaltsadi 5E5 finaltsadihebrew 5E5 afii57686 5E6 tsadi 5E6
        tsadihebrew 5E6 afii57687 5E7 qof 5E7 qofhebrew 5E7 afii57688 5E8 resh 5E8 reshhebrew 5E8 afii57689 5E9
        shin 5E9 shinhebrew 5E9 afii57690 5EA tav 5EA tavhebrew 5EA afii57716 5F0 vavvavhebrew 5F0 afii57717 5F1
        vavyodhebrew 5F1 afii57718 5F2 yodyodhebrew 5F2 gereshhebrew 5F3 gershayimhebrew 5F4 afii57388 60C
        commaarabic 60C afii57403 61B semicolonarabic 61B afii57407 61F questionarabic 61F afii57409 621
        hamzaarabic 621 hamzalowarabic 621 afii57410 622 alefmaddaabovearabic 622 afii57411 623
        alefhamzaabovearabic 623 afii57412 624 wawhamzaabovearabic 624 afii57413 625 alefhamzabelowarabic 625
        afii57414 626 yehhamzaabovearabic 626 afii57415 627 alefarabic 627 afii57416 628 beharabic 628 afii57417 629
        tehmarbutaarabic 629 afii57418 62A teharabic 62A afii57419 62B theharabic 62B afii57420 62C jeemarabic 62C
        afii57421 62D haharabic 62D afii57422 62E khaharabic 62E afii57423 62F dalarabic 62F afii57424 630
        thalarabic 630 afii57425 631 reharabic 631 afii57426 632 zainarabic 632 afii57427 633 seenarabic 633
        afii57428 634 sheenarabic 634 afii57429 635 sadarabic 635 afii57430 636 dadarabic 636 afii57431 637
        taharabic 637 afii57432 638 zaharabic 638 afii57433 639 ainarabic 639 afii57434 63A ghainarabic 63A
        afii57440 640 kashidaautoarabic 640 kashidaautonosidebearingarabic 640 tatweelarabic 640 afii57441 641
        feharabic 641 afii57442 642 qafarabic 642 afii57443 643 kafarabic 643 afii57444 644 lamarabic 644
        afii57445 645 meemarabic 645 afii57446 646 noonarabic 646 afii57470 647 heharabic 647 afii57448 648
        wawarabic 648 afii57449 649 alefmaksuraarabic 649 afii57450 64A yeharabic 64A afii57451 64B fathatanarabic 64B
        afii57452 64C dammatanaltonearabic 64C dammatanarabic 64C afii57453 64D kasratanarabic 64D afii57454 64E
        fathaarabic 64E fathalowarabic 64E afii57455 64F dammaarabic 64F dammalowarabic 64F afii57456 650
        kasraarabic 650 afii57457 651 shaddaarabic 651 afii57458 652 sukunarabic 652 afii57392 660 zeroarabic 660
        zerohackarabic 660 afii57393 661 onearabic 661 onehackarabic 661 afii57394 662 twoarabic 662 twohackarabic 662
        afii57395 663 threearabic 663 threehackarabic 663 afii57396 664 fourarabic 664 fourhackarabic 664
        afii57397 665 fivearabic 665 fivehackarabic 665 afii57398 666 sixarabic 666 sixhackarabic 666 afii57399 667
        sevenarabic 667 sevenhackarabic 667 afii57400 668 eightarabic 668 eighthackarabic 668 afii57401 669
        ninearabic 669 ninehackarabic 669 afii57381 66A percentarabic 66A decimalseparatorarabic 66B
        decimalseparatorpersian 66B thousandsseparatorarabic 66C thousandsseparatorpersian 66C afii63167 66D
        asteriskaltonearabic 66D asteriskarabic 66D afii57511 679 tteharabic 679 afii57506 67E peharabic 67E
        afii57507 686 tcheharabic 686 afii57512 688 ddalarabic 688 afii57513 691 rreharabic 691 afii57508 698
        jeharabic 698 afii57505 6A4 veharabic 6A4 afii57509 6AF gafarabic 6AF afii57514 6BA noonghunnaarabic 6BA
        haaltonearabic 6C1 hehaltonearabic 6C1 yehthreedotsbelowarabic 6D1 afii57519 6D2 yehbarreearabic 6D2
        afii57534 6D5 zeropersian 6F0 onepersian 6F1 twopersian 6F2 threepersian 6F3 fourpersian 6F4 fivepersian 6F5
        sixpersian 6F6 sevenpersian 6F7 eightpersian 6F8 ninepersian 6F9 enspace 2002 zerowidthspace 200B
        afii61664 200C zerowidthnonjoiner 200C afii301 200D afii299 200E afii300 200F hyphentwo 2010 afii00208 2015
        horizontalbar 2015 dblverticalbar 2016 dbllowline 2017 quoteleftreversed 201B twodotleader 2025 afii61573 202C
        afii61574 202D afii61575 202E primereversed 2035 referencemark 203B overline 203E asterism 2042
        zerosuperior 2070 foursuperior 2074 fivesuperior 2075 sixsuperior 2076 sevensuperior 2077 eightsuperior 2078
        ninesuperior 2079 plussuperior 207A equalsuperior 207C parenleftsuperior 207D parenrightsuperior 207E
        nsuperior 207F zeroinferior 2080 oneinferior 2081 twoinferior 2082 threeinferior 2083 fourinferior 2084
        fiveinferior 2085 sixinferior 2086 seveninferior 2087 eightinferior 2088 nineinferior 2089
        parenleftinferior 208D parenrightinferior 208E colonsign 20A1 cruzeiro 20A2 afii08941 20A4 won 20A9
        afii57636 20AA newsheqelsign 20AA sheqel 20AA sheqelhebrew 20AA euro 20AC centigrade 2103 afii61248 2105
        careof 2105 fahrenheit 2109 afii61289 2113 lsquare 2113 afii61352 2116 numero 2116 telephone 2121 Ohm 2126
        angstrom 212B Oneroman 2160 Tworoman 2161 Threeroman 2162 Fourroman 2163 Fiveroman 2164 Sixroman 2165
        Sevenroman 2166 Eightroman 2167 Nineroman 2168 Tenroman 2169 Elevenroman 216A Twelveroman 216B oneroman 2170
        tworoman 2171 threeroman 2172 fourroman 2173 fiveroman 2174 sixroman 2175 sevenroman 2176 eightroman 2177
        nineroman 2178 tenroman 2179 elevenroman 217A twelveroman 217B arrowupleft 2196 arrowupright 2197
        arrowdownright 2198 arrowdownleft 2199 arrowupdownbase 21A8 harpoonleftbarbup 21BC harpoonrightbarbup 21C0
        arrowrightoverleft 21C4 arrowupleftofdown 21C5 arrowleftoverright 21C6 arrowleftdblstroke 21CD
        arrowrightdblstroke 21CF arrowleftdbl 21D0 dblarrowright 21D2 dblarrowleft 21D4 pageup 21DE pagedown 21DF
        arrowdashleft 21E0 arrowdashup 21E1 arrowdashright 21E2 arrowdashdown 21E3 arrowtableft 21E4
        arrowtabright 21E5 arrowleftwhite 21E6 arrowupwhite 21E7 arrowrightwhite 21E8 arrowdownwhite 21E9
        capslock 21EA forall 2200 thereexists 2203 increment 2206 nabla 2207 notelementof 2209 notcontains 220C
        minusplus 2213 divisionslash 2215 bulletoperator 2219 rightangle 221F divides 2223 parallel 2225
        notparallel 2226 dblintegral 222C contourintegral 222E because 2235 ratio 2236 proportion 2237
        tildeoperator 223C reversedtilde 223D asymptoticallyequal 2243 approximatelyequal 2245 allequal 224C
        approaches 2250 geometricallyequal 2251 approxequalorimage 2252 imageorapproximatelyequal 2253
        notidentical 2262 lessoverequal 2266 greateroverequal 2267 muchless 226A muchgreater 226B notless 226E
        notgreater 226F notlessnorequal 2270 notgreaternorequal 2271 lessorequivalent 2272 greaterorequivalent 2273
        lessorgreater 2276 greaterorless 2277 notgreaternorless 2279 precedes 227A succeeds 227B notprecedes 2280
        notsucceeds 2281 subset 2282 superset 2283 notsuperset 2285 subsetorequal 2286 supersetorequal 2287
        subsetnotequal 228A supersetnotequal 228B pluscircle 2295 minuscircle 2296 timescircle 2297 circleot 2299
        tackleft 22A3 tackdown 22A4 righttriangle 22BF curlyor 22CE curlyand 22CF lessequalorgreater 22DA
        greaterequalorless 22DB ellipsisvertical 22EE control 2303 projective 2305 logicalnotreversed 2310 arc 2312
        propellor 2318 integraltop 2320 integralbottom 2321 option 2325 deleteright 2326 clear 2327 deleteleft 232B
        blank 2423 onecircle 2460 twocircle 2461 threecircle 2462 fourcircle 2463 fivecircle 2464 sixcircle 2465
        sevencircle 2466 eightcircle 2467 ninecircle 2468 tencircle 2469 elevencircle 246A twelvecircle 246B
        thirteencircle 246C fourteencircle 246D fifteencircle 246E sixteencircle 246F seventeencircle 2470
        eighteencircle 2471 nineteencircle 2472 twentycircle 2473 oneparen 2474 twoparen 2475 threeparen 2476
        fourparen 2477 fiveparen 2478 sixparen 2479 sevenparen 247A eightparen 247B nineparen 247C tenparen 247D
        elevenparen 247E twelveparen 247F thirteenparen 2480 fourteenparen 2481 fifteenparen 2482 sixteenparen 2483
        seventeenparen 2484 eighteenparen 2485 nineteenparen 2486 twentyparen 2487 oneperiod 2488 twoperiod 2489
        threeperiod 248A fourperiod 248B fiveperiod 248C sixperiod 248D sevenperiod 248E eightperiod 248F
        nineperiod 2490 tenperiod 2491 elevenperiod 2492 twelveperiod 2493 thirteenperiod 2494 fourteenperiod 2495
        fifteenperiod 2496 sixteenperiod 2497 seventeenperiod 2498 eighteenperiod 2499 nineteenperiod 249A
        twentyperiod 249B aparen 249C bparen 249D cparen 249E dparen 249F eparen 24A0 fparen 24A1 gparen 24A2
        hparen 24A3 iparen 24A4 jparen 24A5 kparen 24A6 lparen 24A7 mparen 24A8 nparen 24A9 oparen 24AA pparen 24AB
        qparen 24AC rparen 24AD sparen 24AE tparen 24AF uparen 24B0 vparen 24B1 wparen 24B2 xparen 24B3 yparen 24B4
        zparen 24B5 Acircle 24B6 Bcircle 24B7 Ccircle 24B8 Dcircle 24B9 Ecircle 24BA Fcircle 24BB Gcircle 24BC
        Hcircle 24BD Icircle 24BE Jcircle 24BF Kcircle 24C0 Lcircle 24C1 Mcircle 24C2 Ncircle 24C3 Ocircle 24C4
        Pcircle 24C5 Qcircle 24C6 Rcircle 24C7 Scircle 24C8 Tcircle 24C9 Ucircle 24CA Vcircle 24CB Wcircle 24CC
        Xcircle 24CD Ycircle 24CE Zcircle 24CF acircle 24D0 bcircle 24D1 ccircle 24D2 dcircle 24D3 ecircle 24D4
        fcircle 24D5 gcircle 24D6 hcircle 24D7 icircle 24D8 jcircle 24D9 kcircle 24DA lcircle 24DB mcircle 24DC
        ncircle 24DD ocircle 24DE pcircle 24DF qcircle 24E0 rcircle 24E1 scircle 24E2 tcircle 24E3 ucircle 24E4
        vcircle 24E5 wcircle 24E6 xcircle 24E7 ycircle 24E8 zcircle 24E9 shadelight 2591 shademedium 2592
        shadedark 2593 blacksquare 25A0 whitesquare 25A1 squarewhitewithsmallblack 25A3 squarehorizontalfill 25A4
        squareverticalfill 25A5 squareorthogonalcrosshatchfill 25A6 squareupperlefttolowerrightfill 25A7
        squareupperrighttolowerleftfill 25A8 squarediagonalcrosshatchfill 25A9 blacksmallsquare 25AA
        whitesmallsquare 25AB blackrectangle 25AC blackuppointingtriangle 25B2 whiteuppointingtriangle 25B3
        blackuppointingsmalltriangle 25B4 whiteuppointingsmalltriangle 25B5 blackrightpointingtriangle 25B6
        whiterightpointingtriangle 25B7 whiterightpointingsmalltriangle 25B9 blackrightpointingpointer 25BA
        blackdownpointingtriangle 25BC whitedownpointingtriangle 25BD whitedownpointingsmalltriangle 25BF
        blackleftpointingtriangle 25C0 whiteleftpointingtriangle 25C1 whiteleftpointingsmalltriangle 25C3
        blackleftpointingpointer 25C4 blackdiamond 25C6 whitediamond 25C7 whitediamondcontainingblacksmalldiamond 25C8
        fisheye 25C9 whitecircle 25CB dottedcircle 25CC bullseye 25CE blackcircle 25CF circlewithlefthalfblack 25D0
        circlewithrighthalfblack 25D1 bulletinverse 25D8 whitecircleinverse 25D9 blacklowerrighttriangle 25E2
        blacklowerlefttriangle 25E3 blackupperlefttriangle 25E4 blackupperrighttriangle 25E5 whitebullet 25E6
        largecircle 25EF blackstar 2605 whitestar 2606 telephoneblack 260E whitetelephone 260F
        pointingindexleftwhite 261C pointingindexupwhite 261D pointingindexrightwhite 261E pointingindexdownwhite 261F
        yinyang 262F whitesmilingface 263A blacksmilingface 263B compass 263C venus 2640 earth 2641 mars 2642
        spadesuitblack 2660 heartsuitwhite 2661 diamondsuitwhite 2662 clubsuitblack 2663 spadesuitwhite 2664
        heartsuitblack 2665 clubsuitwhite 2667 hotsprings 2668 quarternote 2669 eighthnotebeamed 266B
        beamedsixteenthnotes 266C musicflatsign 266D musicsharpsign 266F checkmark 2713 onecircleinversesansserif 278A
        twocircleinversesansserif 278B threecircleinversesansserif 278C fourcircleinversesansserif 278D
        fivecircleinversesansserif 278E sixcircleinversesansserif 278F sevencircleinversesansserif 2790
        eightcircleinversesansserif 2791 ninecircleinversesansserif 2792 arrowrightheavy 279E ff FB00 fi FB01 fl FB02
        ffi FB03 ffl FB04 afii57705 FB1F doubleyodpatah FB1F doubleyodpatahhebrew FB1F yodyodpatahhebrew FB1F
        ayinaltonehebrew FB20 afii57694 FB2A shinshindot FB2A shinshindothebrew FB2A afii57695 FB2B shinsindot FB2B
        shinsindothebrew FB2B shindageshshindot FB2C shindageshshindothebrew FB2C shindageshsindot FB2D
        shindageshsindothebrew FB2D alefpatahhebrew FB2E alefqamatshebrew FB2F alefdageshhebrew FB30 betdagesh FB31
        betdageshhebrew FB31 gimeldagesh FB32 gimeldageshhebrew FB32 daletdagesh FB33 daletdageshhebrew FB33
        hedagesh FB34 hedageshhebrew FB34 afii57723 FB35 vavdagesh FB35 vavdagesh65 FB35 vavdageshhebrew FB35
        zayindagesh FB36 zayindageshhebrew FB36 tetdagesh FB38 tetdageshhebrew FB38 yoddagesh FB39
        yoddageshhebrew FB39 finalkafdagesh FB3A finalkafdageshhebrew FB3A kafdagesh FB3B kafdageshhebrew FB3B
        lameddagesh FB3C lameddageshhebrew FB3C memdagesh FB3E memdageshhebrew FB3E nundagesh FB40
        nundageshhebrew FB40 samekhdagesh FB41 samekhdageshhebrew FB41 pefinaldageshhebrew FB43 pedagesh FB44
        pedageshhebrew FB44 tsadidagesh FB46 tsadidageshhebrew FB46 qofdagesh FB47 qofdageshhebrew FB47
        reshdageshhebrew FB48 shindagesh FB49 shindageshhebrew FB49 tavdages FB4A tavdagesh FB4A tavdageshhebrew FB4A
        afii57700 FB4B vavholam FB4B vavholamhebrew FB4B betrafehebrew FB4C kafrafehebrew FB4D perafehebrew FB4E
        aleflamedhebrew FB4F
        """;
}
