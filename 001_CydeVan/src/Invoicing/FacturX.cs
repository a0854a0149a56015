using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using CydeVan.PdfA;
using CydeVan.Text;

namespace CydeVan.Invoicing;

/// <summary>
/// One field of the structured invoice that should be represented in the visible part of the
/// document, but cannot be found on any page of it.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="BusinessTerm"/> is the identifier from <em>EN 16931</em>, so the finding reads like
/// the table of semantic data in the standard: invoice number <c>BT-1</c>, invoice issue date
/// <c>BT-2</c>, seller name <c>BT-27</c>, buyer name <c>BT-44</c>, seller VAT identifier
/// <c>BT-31</c>, payment account identifier <c>BT-84</c>, total amount without VAT <c>BT-109</c>,
/// VAT amount <c>BT-110</c>, total amount with VAT <c>BT-112</c>, and amount due for payment
/// <c>BT-115</c>.
/// </para>
/// <para>
/// A finding is informational: the structured data remain the ground truth.
/// </para>
/// </remarks>
public sealed record FacturXFinding(string BusinessTerm, string Name, string Value)
{
    /// <summary>Describes the missing business term in an English, human-readable sentence.</summary>
    public override string ToString()
        => $"{Name} ({BusinessTerm}) \"{Value}\" was not found in the visible invoice.";
}

/// <summary>
/// Builds hybrid PDF/A-3 invoices: a visual invoice with the structured
/// Factur-X/ZUGFeRD/XRechnung XML embedded as associated file.
/// </summary>
/// <remarks>
/// The attachment carries the description "Factur-X/ZUGFeRD invoice". The XMP metadata get an
/// extension schema for the <c>fx</c> namespace with the <c>DocumentFileName</c>,
/// <c>DocumentType</c>, <c>Version</c> and <c>ConformanceLevel</c> properties.
/// </remarks>
public static class FacturX
{
    /// <summary>Namespace URI of the Factur-X PDF/A extension schema (<c>fx:</c>).</summary>
    public const string NamespaceUri = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    /// <summary>
    /// Checks that the visible part of the invoice shows the structured data, and returns the
    /// essential fields that it does not.
    /// </summary>
    /// <remarks>
    /// A finding invites a check that a human can perform; it does not make the invoice invalid.
    /// </remarks>
    public static IReadOnlyList<FacturXFinding> CheckConsistency(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A document with no attached invoice throws rather than returning an empty list, so an
        // empty result always means the invoice was found and every checked field was visible.
        byte[] xml = GetInvoiceXml(document) ??
            throw new PdfException("The document contains no Factur-X/ZUGFeRD invoice.");
        XDocument invoice;
        try { invoice = Parse(xml, nameof(document)); }
        catch (ArgumentException exception)
        {
            throw new PdfException("The embedded invoice is not well-formed XML.", exception);
        }

        string? text = PdfTextExtractor.ExtractText(document);
        var findings = new List<FacturXFinding>();
        XElement? root = invoice.Root;
        XElement? exchangedDocument = Element(root, "ExchangedDocument", "HeaderExchangedDocument");
        XElement? seller = root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "SellerTradeParty");
        XElement? buyer = root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "BuyerTradeParty");

        void Visible(string term, string name, string? value)
        {
            // Empty or missing fields are skipped, since there is nothing to look for on the page.
            if (!string.IsNullOrWhiteSpace(value) && !ContainsIdentifier(text, value.Trim()))
                findings.Add(new FacturXFinding(term, name, value.Trim()));
        }

        Visible("BT-1", "Invoice number", Element(exchangedDocument, "ID")?.Value);

        // The date is stored as yyyyMMdd and compared with the usual printed notations.
        string? issued = Element(Element(exchangedDocument, "IssueDateTime"), "DateTimeString")?.Value.Trim();
        if (!string.IsNullOrEmpty(issued) && !ContainsDate(text, issued))
            findings.Add(new FacturXFinding("BT-2", "Invoice issue date", issued));

        Visible("BT-27", "Seller name", Element(seller, "Name")?.Value);
        Visible("BT-44", "Buyer name", Element(buyer, "Name")?.Value);
        Visible("BT-31", "Seller VAT identifier",
            seller?.Elements().Where(e => e.Name.LocalName == "SpecifiedTaxRegistration")
                .Select(r => Element(r, "ID"))
                .FirstOrDefault(id => (string?)id?.Attribute("schemeID") == "VA")?.Value);

        // An account may be stated more than once; each distinct value is checked on its own.
        foreach (string account in root?.Descendants()
                     .Where(e => e.Name.LocalName == "IBANID").Select(e => e.Value.Trim())
                     .Distinct() ?? Array.Empty<string>())
            Visible("BT-84", "Payment account identifier (IBAN)", account);

        // Amounts may be repeated per currency; the one in the invoice currency is preferred.
        string? currency = root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "InvoiceCurrencyCode")?.Value.Trim();

        void Money(string term, string name, string localName)
        {
            List<XElement> candidates = root?.Descendants()
                .Where(e => e.Name.LocalName == localName).ToList() ?? new List<XElement>();
            // The first amount that matches the invoice currency is taken, or the first one with
            // no currency attribute, or any amount when no currency is stated. If none qualifies,
            // the first candidate is used.
            XElement? total = candidates.FirstOrDefault(e =>
                currency is null || (string?)e.Attribute("currencyID") is null ||
                (string?)e.Attribute("currencyID") == currency) ?? candidates.FirstOrDefault();
            if (total is null)
                return;

            string value = total.Value.Trim();
            // A value that cannot be parsed as a number is reported as a finding, because it
            // cannot be located on the page.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ||
                !ContainsAmount(text, amount))
                findings.Add(new FacturXFinding(term, name, value));
        }

        Money("BT-109", "Invoice total amount without VAT", "TaxBasisTotalAmount");
        Money("BT-110", "Invoice total VAT amount", "TaxTotalAmount");
        Money("BT-112", "Invoice total amount with VAT", "GrandTotalAmount");
        Money("BT-115", "Amount due for payment", "DuePayableAmount");
        return findings;
    }

    /// <summary>
    /// Whether <paramref name="value"/> occurs in <paramref name="text"/> as a whole identifier: not
    /// as a piece of a longer one.
    /// </summary>
    /// <remarks>
    /// The value's own characters are matched one by one, with whitespace allowed between them. A
    /// letter or a digit on either side means the value was found inside another one.
    /// </remarks>
    static bool ContainsIdentifier(string? text, string value)
    {
        // Whitespace inside the value is dropped and then allowed anywhere between characters, so
        // an IBAN stored as "DE89370400440532013000" also matches when printed in blocks of four.
        IEnumerable<string> characters = value.Where(c => !char.IsWhiteSpace(c)).Select(c => Regex.Escape(c.ToString()));
        string pattern = @"(?<![\p{L}\p{N}])" + string.Join(@"\s*", characters) + @"(?![\p{L}\p{N}])";
        return IsMatch(text, pattern);
    }

    /// <summary>Cultures whose date notation is recognised on the page.</summary>
    static readonly CultureInfo[] DateCultures =
    {
        CultureInfo.GetCultureInfo("de-DE"),
        CultureInfo.GetCultureInfo("de-AT"),
        CultureInfo.GetCultureInfo("en-US"),
        CultureInfo.GetCultureInfo("fr-FR"),
    };

    /// <summary>Layouts a creator uses to print a date.</summary>
    static readonly string[] DateFormats =
    {
        "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy",       // Numeric, two and one digit parts
        "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",     // ISO and European numeric
        "MM/dd/yyyy", "M/d/yyyy",                   // American numeric
        "dd-MM-yyyy",
        "d. MMMM yyyy", "d MMMM yyyy", "MMMM d, yyyy",  // Month names
        "d MMM yyyy", "MMM d, yyyy",                    // Abbreviated month names
    };

    /// <summary>
    /// Names are looked up exactly as written, which is why both spellings of the ZUGFeRD file are
    /// listed.
    /// </summary>
    static readonly string[] KnownFileNames =
    {
        "factur-x.xml", "zugferd-invoice.xml", "ZUGFeRD-invoice.xml", "xrechnung.xml",
    };

    /// <summary>
    /// Whether the page states <paramref name="value"/> (<c>yyyyMMdd</c> in the standard's
    /// <c>udt:DateTimeString</c>).
    /// </summary>
    /// <remarks>
    /// The date is recognised in every notation of <see cref="DateFormats"/> for each of the
    /// <see cref="DateCultures"/>.
    /// </remarks>
    static bool ContainsDate(string? text, string value)
    {
        if (!DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime date))
            return ContainsIdentifier(text, value);      // Not a date at all: it is an identifier.

        // The set takes the raw yyyyMMdd value as well, and case is ignored, so the same form
        // produced by several cultures is tested only once.
        var forms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { value };
        foreach (CultureInfo culture in DateCultures)
            foreach (string format in DateFormats)
                forms.Add(date.ToString(format, culture));

        // Every space in a layout may stretch to any amount of whitespace, or to none, so "5. März
        // 2024" also matches "5.März 2024". The boundary checks stop "5.3.2024" from matching
        // inside "15.3.2024".
        return forms.Any(form => IsMatch(text,
            @"(?<![\p{L}\p{N}])" + Regex.Escape(form).Replace(@"\ ", @"\s*") + @"(?![\p{L}\p{N}])"));
    }

    /// <summary>
    /// Whether the page states <paramref name="amount"/>, with optional group separators
    /// (<c>.</c>, <c>,</c>, an apostrophe or whitespace) and <c>,</c> or <c>.</c> as decimal separator.
    /// </summary>
    static bool ContainsAmount(string? text, decimal amount)
    {
        // Amounts with at most two decimals always print two places, so 12.5 becomes "12.50";
        // finer amounts keep their extra digits, so 1.2345 becomes "1.2345". The sign is dropped,
        // so a negative total also matches its printed magnitude.
        string digits = Math.Abs(amount).ToString(Math.Round(amount, 2) == amount ? "0.00" : "0.00########", CultureInfo.InvariantCulture);
        int dot = digits.IndexOf('.');
        string whole = digits[..dot];
        string fraction = digits[(dot + 1)..];

        // Split into groups of three from the right: 4126500 becomes 4, 126, 500.
        var groups = new List<string>();
        for (int end = whole.Length; end > 0; end -= 3)
            groups.Insert(0, whole[Math.Max(0, end - 3)..end]);

        // The lookbehind rejects a match that continues a longer number, so 26.50 is not found
        // inside 126.50. The lookahead rejects any further digit, so 26.5 does not match inside
        // 26.500.
        var pattern = new StringBuilder(@"(?<![\d.,'’])");
        // Each group boundary takes at most one separator, so 4126500.00 matches "4.126.500,00",
        // "4,126,500.00", "4'126'500.00" and "4126500.00". The fraction must follow a single "."
        // or ",", so an amount printed without decimals is not found.
        pattern.Append(string.Join(@"[.,'’\s]?", groups)).Append(@"[.,]").Append(fraction).Append(@"(?!\d)");
        return IsMatch(text, pattern.ToString());
    }

    static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether a pattern matches. A check that times out reads as "not visible", which turns into
    /// a finding.
    /// </summary>
    static bool IsMatch(string? text, string pattern)
    {
        try
        {
            // When no text could be extracted, the null is handed on to Regex, which throws
            // ArgumentNullException. Only a timeout is turned into "not visible".
            return Regex.IsMatch(text!, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Attaches a Factur-X/ZUGFeRD/XRechnung invoice XML as an associated file according to PDF/A-3,
    /// and declares the matching conformance level in the XMP metadata.
    /// </summary>
    /// <param name="document">Document holding the visual invoice.</param>
    /// <param name="xml">The invoice XML.</param>
    /// <param name="profile">Conformance level, see <see cref="DetectProfile"/>.</param>
    /// <param name="fileName">File name of the attachment; defaults to
    /// <c>factur-x.xml</c>, or <c>xrechnung.xml</c> for <see cref="FacturXProfile.XRechnung"/>.</param>
    /// <remarks>
    /// Any file attached by one of the known invoice file names is removed first, so
    /// <paramref name="fileName"/> becomes the only invoice candidate. When <paramref name="xml"/> is
    /// recognised as an invoice, its guideline id must agree with <paramref name="profile"/>.
    /// </remarks>
    public static PdfAttachment Attach(PdfDocument document, byte[] xml, FacturXProfile profile, string? fileName = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(xml);

        // When the XML is recognised, the declared level must match the content.
        string? guideline = GuidelineId(Parse(xml, nameof(xml)));
        // A guideline ID that is missing or not recognised does not block attaching, so any XML
        // with an unknown guideline is accepted with the profile the caller passes.
        if (guideline is not null && ProfileFromGuideline(guideline) is FacturXProfile declared && declared != profile)
            throw new ArgumentException(
                $"The XML declares the profile {ConformanceLevel(declared)} (guideline ID \"{guideline}\"), " +
                $"not {ConformanceLevel(profile)}.", nameof(profile));

        // This default must be one of KnownFileNames, or GetInvoiceXml will not find the
        // attachment later. A custom name outside that list can be attached but cannot be read
        // back.
        fileName ??= profile == FacturXProfile.XRechnung ? "xrechnung.xml" : "factur-x.xml";

        // Embedded invoice files require PDF/A-3.
        if (document.Conformance is not PdfAConformance.PdfA3A and not PdfAConformance.PdfA3B)
            document.Conformance = PdfAConformance.PdfA3B;

        // The requirement is one invoice candidate per document.
        foreach (string existing in KnownFileNames)
            document.RemoveAttachment(existing);

        // MINIMUM and BASIC WL cannot carry a complete invoice, so the XML is marked as Data. The
        // other profiles fully represent the visual invoice and use Alternative.
        AttachmentRelationship relationship = profile is FacturXProfile.Minimum or FacturXProfile.BasicWL
            ? AttachmentRelationship.Data : AttachmentRelationship.Alternative;
        PdfAttachment attachment = document.AddAttachment(
            fileName, xml, "text/xml", "Factur-X/ZUGFeRD invoice", relationship);

        // Replace any extension block previously added for this namespace.
        for (int i = document.XmpExtensions.Count - 1; i >= 0; i--)
            if (document.XmpExtensions[i].NamespaceUri == NamespaceUri)
                document.XmpExtensions.RemoveAt(i);

        document.XmpExtensions.Add(new XmpExtensionSchema("fx", NamespaceUri, "Factur-X PDFA Extension Schema", new[]
        {
            new XmpProperty("DocumentFileName", fileName, "Text", "external", "The name of the embedded XML document"),
            new XmpProperty("DocumentType", "INVOICE", "Text", "external", "The type of the hybrid document in capital letters, e.g. INVOICE or ORDER"),
            new XmpProperty("Version", "1.0", "Text", "external", "The actual version of the standard applying to the embedded XML document"),
            new XmpProperty("ConformanceLevel", ConformanceLevel(profile), "Text", "external", "The conformance level of the embedded XML document"),
        }));
        return attachment;
    }

    /// <summary>The <c>fx:ConformanceLevel</c> value of the profile, e.g. <c>EN 16931</c> or <c>XRECHNUNG</c>.</summary>
    public static string ConformanceLevel(FacturXProfile profile) => profile switch
    {
        FacturXProfile.Minimum => "MINIMUM",
        FacturXProfile.BasicWL => "BASIC WL",
        FacturXProfile.Basic => "BASIC",
        FacturXProfile.EN16931 => "EN 16931",
        FacturXProfile.Extended => "EXTENDED",
        _ => "XRECHNUNG",
    };

    /// <summary>
    /// Returns the embedded invoice XML of the document, or <c>null</c> when the document holds no
    /// invoice attachment.
    /// </summary>
    public static byte[]? GetInvoiceXml(PdfDocument document)
    {
        // The search follows the order of the list and takes the first name found. Attach removes
        // all of these names before adding its own file, so a document built by it holds only one
        // of them.
        foreach (string fileName in KnownFileNames)
        {
            PdfAttachment? attachment = document.GetAttachment(fileName);
            if (attachment is not null)
                return attachment.GetData();
        }

        return null;
    }

    /// <summary>
    /// The invoice profile declared in the XMP metadata of the document, or <c>null</c> when no
    /// Factur-X extension schema is present.
    /// </summary>
    public static FacturXProfile? GetProfile(PdfDocument document)
    {
        byte[]? xmp = document.GetXmpMetadata();
        if (xmp is null)
            return null;

        string text = Encoding.UTF8.GetString(xmp);
        int marker = text.IndexOf(":ConformanceLevel>", StringComparison.Ordinal);
        // The namespace is checked anywhere in the packet, not on the element itself, so a
        // ConformanceLevel from another prefix is read when the fx namespace also appears.
        if (marker < 0 || !text.Contains(NamespaceUri, StringComparison.Ordinal))
            return null;

        int close = text.IndexOf('<', marker);
        // The value starts at the fixed offset of 18, which is the length of ":ConformanceLevel>",
        // and runs up to the next '<'. This holds only for element syntax; a value given as an
        // attribute does not produce this marker and yields null.
        string value = text[(marker + 18)..close].Trim();
        foreach (FacturXProfile profile in Enum.GetValues<FacturXProfile>())
            if (ConformanceLevel(profile) == value)
                return profile;

        return null;
    }

    /// <summary>
    /// The profile declared by the <c>GuidelineSpecifiedDocumentContextParameter/ID</c> of the
    /// invoice XML. Returns <c>null</c> when the document is not recognised as an invoice.
    /// </summary>
    public static FacturXProfile? DetectProfile(byte[] xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        return ProfileFromGuideline(GuidelineId(Parse(xml, nameof(xml))));
    }

    internal static FacturXProfile? ProfileFromGuideline(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        id = id.Trim();
        // The XRechnung test comes first because its IDs also contain Factur-X or EN 16931 parts.
        if (id.Contains("xrechnung", StringComparison.OrdinalIgnoreCase))
            return FacturXProfile.XRechnung;
        if (id.EndsWith(":minimum", StringComparison.OrdinalIgnoreCase))
            return FacturXProfile.Minimum;
        // ":basicwl" is tested before ":basic" for clarity; neither suffix is a suffix of the
        // other.
        if (id.EndsWith(":basicwl", StringComparison.OrdinalIgnoreCase))
            return FacturXProfile.BasicWL;
        if (id.EndsWith(":basic", StringComparison.OrdinalIgnoreCase))
            return FacturXProfile.Basic;
        if (id.EndsWith(":extended", StringComparison.OrdinalIgnoreCase))
            return FacturXProfile.Extended;
        // Plain EN 16931 is recognised only by this exact ID, since it has no profile suffix of
        // its own.
        if (id == "urn:cen.eu:en16931:2017")
            return FacturXProfile.EN16931;

        return null;
    }

    static string? GuidelineId(XDocument invoice)
    {
        XElement? context = Element(invoice.Root, "ExchangedDocumentContext", "SpecifiedExchangedDocumentContext");
        XElement? parameter = context?.Elements().FirstOrDefault(e => e.Name.LocalName == "GuidelineSpecifiedDocumentContextParameter");
        return parameter?.Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value.Trim();
    }

    /// <summary>First child of the parent with any of the local names, <c>null</c> when absent.</summary>
    static XElement? Element(XElement? parent, params string[] localNames)
        => parent?.Elements().FirstOrDefault(e => localNames.Contains(e.Name.LocalName));

    static XDocument Parse(byte[] xml, string paramName)
    {
        try
        {
            using var stream = new MemoryStream(xml);
            using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            return XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            // Malformed XML becomes an ArgumentException naming the caller's parameter.
            // CheckConsistency converts it into a PdfException, because there the bytes come from
            // the document itself.
            throw new ArgumentException("The invoice is not well-formed XML: " + exception.Message, paramName, exception);
        }
    }
}
