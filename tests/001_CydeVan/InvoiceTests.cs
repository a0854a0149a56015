/*
 * Builds a page that prints an invoice's key values in everyday formats, attaches the matching CII
 * XML as a Factur-X EN 16931 invoice plus a plain note, and confirms PDF/A-3B conformance. It then
 * reopens the file to read back the attachments, the invoice, its profile and the PDF/A
 * identification, and compares the XML with the printed page. Attachment removal is checked last,
 * leaving only the invoice.
 */
using System.Text;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Invoicing;
using CydeVan.PdfA;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Attachments and Factur-X / ZUGFeRD invoices.</summary>
public class InvoiceTests
{
    /// <summary>
    /// The guideline ID names the EN 16931 profile; the number, date, seller, VAT ID, buyer,
    /// amounts and IBAN are the fields the page text is later checked against.
    /// </summary>
    private const string Xml = """
        <rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100" xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100">
         <rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext>
         <rsm:ExchangedDocument><ram:ID>INV-2024-17</ram:ID><ram:IssueDateTime><udt:DateTimeString format="102">20240305</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>
         <rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement>
          <ram:SellerTradeParty><ram:Name>Acme GmbH</ram:Name><ram:SpecifiedTaxRegistration><ram:ID schemeID="VA">DE123456789</ram:ID></ram:SpecifiedTaxRegistration></ram:SellerTradeParty>
          <ram:BuyerTradeParty><ram:Name>Beta SARL</ram:Name></ram:BuyerTradeParty></ram:ApplicableHeaderTradeAgreement>
          <ram:ApplicableHeaderTradeSettlement><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>
           <ram:SpecifiedTradeSettlementPaymentMeans><ram:PayeePartyCreditorFinancialAccount><ram:IBANID>DE89370400440532013000</ram:IBANID></ram:PayeePartyCreditorFinancialAccount></ram:SpecifiedTradeSettlementPaymentMeans>
           <ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:TaxBasisTotalAmount>1000.00</ram:TaxBasisTotalAmount><ram:TaxTotalAmount currencyID="EUR">190.00</ram:TaxTotalAmount>
            <ram:GrandTotalAmount>1190.00</ram:GrandTotalAmount><ram:DuePayableAmount>1190.00</ram:DuePayableAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation>
          </ram:ApplicableHeaderTradeSettlement></rsm:SupplyChainTradeTransaction>
        </rsm:CrossIndustryInvoice>
        """;

    [Fact]
    public void AttachesFilesAndAnInvoiceThatReadsBackAndIsCheckedAgainstThePage()
    {
        byte[] xml = Encoding.UTF8.GetBytes(Xml);
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            document.Info.Title = "Invoice";
            // printed as people print them; the buyer's name is left off
            string[] lines = ["Acme GmbH, VAT DE 123 456 789", "Invoice INV-2024-17 of 5. März 2024", "Net 1.000,00 EUR  VAT 190,00 EUR  Total 1.190,00 EUR",
                "IBAN DE89 3704 0044 0532 0130 00"];
            // A TrueType font loaded from a file is used for the printed lines, since PDF/A
            // requires embedded fonts.
            var serif = PdfTrueTypeFont.FromFile(FontTests.FreeSerif);
            using (var canvas = document.AddPage().GetCanvas())
                for (int i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], serif, 11, 72, 760 - 16 * i);
            // The XML declares EN 16931, as DetectProfile later confirms, so attaching it as Basic
            // throws.
            Assert.Throws<ArgumentException>(() => FacturX.Attach(document, xml, FacturXProfile.Basic));
            FacturX.Attach(document, xml, FacturXProfile.EN16931);
            document.AddAttachment("notes.txt", "hello"u8.ToArray(), "text/plain", "Notes", AttachmentRelationship.Supplement);
            // Conformance is checked before saving, with both attachments present.
            Assert.Empty(document.CheckPdfA(PdfAConformance.PdfA3B));
            pdf = document.ToArray();
        }

        using var saved = PdfDocument.Open(pdf);
        // Attachments come back in the order they were added, and the invoice's size equals its
        // UTF-8 byte count.
        Assert.Equal([("factur-x.xml", "text/xml", AttachmentRelationship.Alternative, (long?)xml.Length), ("notes.txt", "text/plain", AttachmentRelationship.Supplement, 5)],
            saved.Attachments.Select(a => (a.FileName, a.MimeType, a.Relationship, a.Size)));
        Assert.Equal(xml, FacturX.GetInvoiceXml(saved));
        Assert.Equal((FacturXProfile.EN16931, FacturXProfile.EN16931), (FacturX.GetProfile(saved), FacturX.DetectProfile(xml)));
        Assert.Equal(new PdfAIdentification(3, "B"), saved.GetPdfAIdentification());
        // Only the buyer name is reported, since the printed lines leave it out; the spaced VAT
        // ID, the written-out date, the comma decimals and the grouped IBAN still count as
        // matches.
        Assert.Equal([new FacturXFinding("BT-44", "Buyer name", "Beta SARL")], FacturX.CheckConsistency(saved));
        Assert.Equal("hello"u8.ToArray(), saved.GetAttachment("notes.txt")!.GetData());
        // Removal works once: the second call finds nothing and returns false.
        Assert.True(saved.RemoveAttachment("notes.txt"));
        Assert.False(saved.RemoveAttachment("notes.txt"));
        Assert.Equal("factur-x.xml", Assert.Single(saved.Attachments).Name);
    }
}
