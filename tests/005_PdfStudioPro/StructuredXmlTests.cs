/*
 * Reads Italian electronic invoice XML with StructuredXml.Read and checks the returned source,
 * tree and compact views. Only the official namespace gets the compact view, and a DTD is refused.
 */
using System.Text;
using System.Xml;
using PdfStudioPro;
using Xunit;

namespace Tests.StudioPro;

public class StructuredXmlTests
{
    /// <summary>
    /// Only the namespace changes, so the same document serves for both the official case and the
    /// other case.
    /// </summary>
    static string Invoice(string space) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <p:FatturaElettronica versione="FPR12" xmlns:p="{space}">
          <FatturaElettronicaHeader><CedentePrestatore><DatiAnagrafici><Anagrafica><Denominazione>Rossi &amp; Figli</Denominazione></Anagrafica></DatiAnagrafici></CedentePrestatore></FatturaElettronicaHeader>
          <FatturaElettronicaBody><DatiGenerali><DatiGeneraliDocumento><Numero>7</Numero></DatiGeneraliDocumento></DatiGenerali></FatturaElettronicaBody>
        </p:FatturaElettronica>
        """;

    [Fact]
    public void AnInvoiceGetsItsCompactViewOtherXmlOnlyItsSourceAndADtdIsRefused()
    {
        string xml = Invoice("http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2");
        var invoice = StructuredXml.Read(Encoding.UTF8.GetBytes(xml));
        Assert.Equal(xml, invoice.Source);
        Assert.StartsWith("FatturaElettronica  @versione=FPR12", invoice.Tree);
        // The compact view has one h2 per section, with table rows pairing a relative path and a
        // value, and & is escaped again.
        Assert.Contains("<h2>CedentePrestatore</h2><table><tr><td>DatiAnagrafici / Anagrafica / Denominazione</td><td>Rossi &amp; Figli</td></tr>", invoice.Compact);

        var other = StructuredXml.Read(Encoding.UTF8.GetBytes(Invoice("urn:other")));
        Assert.Null(other.Official);
        Assert.Null(other.Compact);

        // An inline DTD declaring an entity raises XmlException, so the entity is not expanded.
        Assert.Throws<XmlException>(() => StructuredXml.Read("<!DOCTYPE r [<!ENTITY e 'x'>]><r>&e;</r>"u8.ToArray()));
    }
}
