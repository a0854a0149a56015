/*
 * Measures and draws text with the standard fonts and with the FreeSerif TrueType font, then reads
 * it back. It checks standard-font metrics, shaping of Arabic, Devanagari, kerning and ligatures,
 * and subsetting of the embedded font. The last test patches the font's OS/2 fsType in a copy of
 * its bytes to check the embedding-licence rule.
 */
using System.Text;
using System.Text.RegularExpressions;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Objects;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>The TrueType font comes from Debian's fonts-freefont-ttf (installed by .ci/run).</summary>
public class FontTests
{
    internal const string FreeSerif = "/usr/share/fonts/truetype/freefont/FreeSerif.ttf";

    [Fact]
    public void StandardFontsMeasureFromTheirMetricsAndReadBack()
    {
        // Helvetica widths H 722, e 556, l 222, l 222 and o 556 sum to 2278 units. 2278/1000 × 10
        // points = 22.78.
        Assert.Equal(22.78, PdfStandardFont.Helvetica.GetTextWidth("Hello", 10), 6);
        // Courier is monospaced at 600 units a glyph, so two glyphs at 10 points give 2 × 600/1000
        // × 10 = 12.
        Assert.Equal(12, PdfStandardFont.Courier.GetTextWidth("iW", 10), 6);
        Assert.Same(PdfStandardFont.HelveticaBold, PdfStandardFont.FromName("Arial,Bold"));
        Assert.Throws<ArgumentException>(() => PdfStandardFont.FromName("Comic Sans"));
        Assert.False(PdfStandardFont.TimesRoman.CanDisplay('Ω'));
        using var doc = PdfDocument.Create();
        using (var canvas = doc.AddPage().GetCanvas())
            canvas.DrawText("Café € Ω", PdfStandardFont.TimesBold, 12, 72, 700)
                .DrawText("abg", PdfStandardFont.Symbol, 12, 72, 680)
                .DrawText("3", PdfStandardFont.ZapfDingbats, 12, 72, 660);
        using var saved = PdfDocument.Open(doc.ToArray());
        // Ω cannot be shown in Times and reads back as "?". Symbol maps "abg" to αβγ, and
        // ZapfDingbats draws "3" as a check mark.
        Assert.Equal(["Café € ?", "αβγ", "✓"], saved.GetPage(1).ExtractText().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void TrueTypeFontIsEmbeddedAsSubsetAndShapesComplexScripts()
    {
        var font = PdfTrueTypeFont.FromFile(FreeSerif);
        const string arabic = "مرحبا بالعالم";
        // Joined Arabic forms are narrower than the isolated letters; kerning pulls "AV" together.
        Assert.True(font.GetTextWidth(arabic, 10) < arabic.Sum(c => font.GetCharWidth(c)) / 100 - 1);
        Assert.True(font.GetTextWidth("AV", 10, kerning: true) < font.GetTextWidth("AV", 10));
        font.Ligatures = true;
        // With Ligatures on, the whole word measures less than its two halves measured apart.
        Assert.True(font.GetTextWidth("office", 10) < font.GetTextWidth("of", 10) + font.GetTextWidth("fice", 10));
        using var doc = PdfDocument.Create();
        var page = doc.AddPage();
        using (var canvas = page.GetCanvas())
            canvas.DrawText("Привет office", font, 12, 72, 700).DrawText(arabic, font, 12, 72, 680)
                .DrawText("नमस्ते", font, 12, 72, 660).DrawText("क", font, 12, 72, 640).DrawText("कि", font, 12, 72, 620);
        // The pre-base vowel sign ि is drawn before the consonant क it follows in the text.
        var shown = Regex.Matches(Encoding.Latin1.GetString(page.GetContentBytes()), @"\[(.*?)\] TJ")
            .Select(m => Regex.Matches(m.Groups[1].Value, @"<(\w+)>").Select(g => g.Groups[1].Value).ToArray()).Where(a => a.Length > 0).ToList();
        Assert.Equal(2, shown[^1].Length);
        // The last TJ, for "कि", shows two glyphs, and its second glyph equals the single glyph
        // drawn for "क" just before it.
        Assert.Equal(shown[^2], shown[^1][1..]);
        using var saved = PdfDocument.Open(doc.ToArray());
        Assert.Equal(["Привет office", arabic, "नमस्ते", "क", "कि"], saved.GetPage(1).ExtractText().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The font resource is a Type0 font. Its descendant CIDFont's descriptor holds the
        // embedded FontFile2 program.
        var type0 = (PdfDictionary)saved.GetPage(1).Resources.GetDictionary(PdfName.Font)!.First().Value.Resolve()!;
        var cidFont = (PdfDictionary)type0.GetArray(PdfName.DescendantFonts)![0].Resolve()!;
        var program = cidFont.GetDictionary(PdfName.FontDescriptor)!.GetStream(PdfName.FontFile2)!.GetBytes();
        // The embedded subset holds at least 1000 bytes but less than a tenth of the full font
        // file.
        Assert.InRange(program.Length, 1000, new FileInfo(FreeSerif).Length / 10);
        // The base font name carries a subset tag in front of "+FreeSerif".
        Assert.Contains("+FreeSerif", type0.GetName(PdfName.BaseFont)!.Value);
    }

    [Fact]
    public void FontWhoseLicenceForbidsEmbeddingIsRefusedUnlessTheCallerOptsOut()
    {
        byte[] data = File.ReadAllBytes(FreeSerif);
        // numTables is the big-endian 16-bit value at byte 4 of the TrueType header. The 16-byte
        // table records start at byte 12.
        int tables = (data[4] << 8) | data[5];
        int record = Enumerable.Range(0, tables).Select(i => 12 + 16 * i).First(r => Encoding.ASCII.GetString(data, r, 4) == "OS/2");
        // The table's offset is the big-endian 32-bit value 8 bytes into its record.
        int os2 = (data[record + 8] << 24) | (data[record + 9] << 16) | (data[record + 10] << 8) | data[record + 11];
        data[os2 + 8] = 0; data[os2 + 9] = 2; // fsType: restricted licence embedding
        Assert.Throws<PdfException>(() => PdfTrueTypeFont.FromBytes(data));
        // With the opt-out the same bytes load and can display 'A'.
        Assert.True(PdfTrueTypeFont.FromBytes(data, ignoreLicenseRestrictions: true).CanDisplay('A'));
    }
}
