/*
 * Builds a page with an embedded TrueType font and runs the PDF/A check before and after claiming
 * PDF/A-2U. It then reopens the save to confirm the identification, the version, the XMP title and
 * the output intent. Content that breaks conformance is added afterwards: an unembedded standard
 * font, transparency and a DeviceCMYK image. The check reports each one until the output intent's
 * component count is changed.
 */
using System.Text;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Images;
using CydeVan.Objects;
using CydeVan.PdfA;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>PDF/A: the claim, its metadata and output intent, and the check.</summary>
public class PdfATests
{
    [Fact]
    public void ClaimWritesMetadataAndOutputIntentAndTheCheckFindsWhatBreaksIt()
    {
        var serif = PdfTrueTypeFont.FromFile(FontTests.FreeSerif);
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            var page = document.AddPage();
            page.GetCanvas().DrawText("Archived", serif, 12, 72, 720).Flush();
            // unclaimed: metadata and output intent are missing
            Assert.Equal(["XMP metadata is missing.", "Output intent is missing."], document.CheckPdfA(PdfAConformance.PdfA2B));
            document.Info.Title = "Archive Ä";
            document.Conformance = PdfAConformance.PdfA2U;
            // Once conformance is claimed, the check for the same level reports nothing.
            Assert.Empty(document.CheckPdfA(PdfAConformance.PdfA2U));
            pdf = document.ToArray();
        }

        using (var saved = PdfDocument.Open(pdf))
        {
            Assert.Equal(new PdfAIdentification(2, "U"), saved.GetPdfAIdentification());
            // A PDF/A-2 claim leads to a saved version of 1.7.
            Assert.Equal("1.7", saved.Version);
            Assert.Contains("<rdf:li xml:lang=\"x-default\">Archive Ä</rdf:li>", Encoding.UTF8.GetString(saved.GetXmpMetadata()!));
            var intent = saved.Catalog.GetArray(PdfName.Get("OutputIntents"))!.GetDictionary(0)!;
            // The output profile has three components, which is why the CMYK image below is
            // flagged until N is set to 4.
            Assert.Equal(3, intent.GetStream(PdfName.Get("DestOutputProfile"))!.GetInt(PdfName.N));
            Assert.Empty(saved.CheckPdfA(PdfAConformance.PdfA2U));

            // a font left out and transparency, which only PDF/A-1 forbids
            using (var canvas = saved.GetPage(1).GetCanvas())
                canvas.SetOpacity(0.5).DrawText("Standard", PdfStandardFont.Helvetica, 12, 72, 700);
            Assert.Equal(["page 1: font Helvetica is not embedded."], saved.CheckPdfA(PdfAConformance.PdfA2U));
            // The 0.5 opacity is flagged only under PDF/A-1; for PDF/A-2U only the standard font
            // is reported.
            Assert.Contains("page 1: transparency is not allowed in PDF/A-1.", saved.CheckPdfA(PdfAConformance.PdfA1B));

            // a DeviceCMYK image needs a four-component output intent
            saved.GetPage(1).GetCanvas().DrawImage(PdfImage.FromPixels(1, 1, [0, 0, 0, 255], 4), 72, 600, 10, 10).Flush();
            Assert.Contains("page 1: DeviceCMYK image requires a CMYK output intent or DefaultCMYK.", saved.CheckPdfA(PdfAConformance.PdfA2U));
            intent.GetStream(PdfName.Get("DestOutputProfile"))!.Set(PdfName.N, 4);
            Assert.Equal(["page 1: font Helvetica is not embedded."], saved.CheckPdfA(PdfAConformance.PdfA2U));
        }
    }
}
