/*
 * Builds XMP metadata packets for PDF documents from document info and from PDF/A and PDF/UA
 * identification. It also reads the common dc, pdf and xmp properties back into a PDF info
 * dictionary, and edits an existing packet so it agrees with the info. Create writes the packet as
 * plain text and escapes values on the way. ReadInfo and Update both go through Parse, which
 * rejects DTDs and turns malformed XML into null. Update can call ReadInfo first to learn the
 * packet's current values, and its local helpers share a changed flag so that an untouched packet
 * yields null.
 */
using System.Xml;
using System.Xml.Linq;
using CydeVan.Objects;

namespace CydeVan.PdfA;

public static class XmpMetadata
{
    /// <summary>
    /// These namespaces are used only for lookups in parsed packets, while Create writes the same
    /// URIs literally into its markup.
    /// </summary>
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Pdf = "http://ns.adobe.com/pdf/1.3/";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    // PDF/UA identification schema.
    private static XmpExtensionSchema PdfUASchema(PdfUAConformance ua)
    {
        // The part value is "2" only for PDF/UA-2 and "1" for every other conformance, and the rev
        // property is added only for PDF/UA-2.
        var props = new List<XmpProperty>
        {
            new("part", ua == PdfUAConformance.PdfUA2 ? "2" : "1",
                "Integer", "internal",
                "Indicates, which part of ISO 14289 standard is followed"),
        };

        if (ua == PdfUAConformance.PdfUA2)
        {
            props.Add(new XmpProperty("rev", "2024", "Integer", "internal",
                "Indicates the year of the ISO 14289 part that is followed"));
        }

        // The prefix and namespace given here become both a property block in the packet and, for
        // PDF/A parts below 4, an entry in the extension declarations.
        return new XmpExtensionSchema("pdfuaid", "http://www.aiim.org/pdfua/ns/id/",
            "PDF/UA Universal Accessibility Schema", props);
    }

    /// <summary>
    /// Both shorter overloads delegate to the full Create, passing no PDF/UA level, no language and
    /// an empty extension list.
    /// </summary>
    public static byte[] Create(PdfDocumentInfo info, PdfAConformance? conformance)
        => Create(info, conformance, null, null);

    public static byte[] Create(PdfDocumentInfo info, PdfAConformance? conformance,
        PdfUAConformance? ua, string? language)
        => Create(info, conformance, ua, language, []);

    /// <summary>
    /// Creates a complete XMP packet. For PDF/A parts below 4 the custom schemas
    /// are also declared via pdfaExtension:schemas.
    /// </summary>
    public static byte[] Create(PdfDocumentInfo info, PdfAConformance? conformance,
        PdfUAConformance? ua, string? language,
        IEnumerable<XmpExtensionSchema> extensions)
    {
        // The extensions are copied into a new list so that inserting the PDF/UA schema leaves the
        // caller's sequence alone, and inserting at index 0 puts that schema first in both the
        // property blocks and the declarations.
        var extensionList = extensions.ToList();
        if (ua != null)
        {
            extensionList.Insert(0, PdfUASchema(ua.Value));
        }

        // E escapes markup characters, including quotes, so escaped values can go into element
        // text and into the xmlns attribute values.
        static string E(string o) => System.Security.SecurityElement.Escape(o)!;

        // D gives a four-digit year, time to the second and a colon-separated offset such as
        // +01:00, using the invariant culture so the output is the same on any locale.
        static string D(DateTimeOffset o) =>
            o.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

        var xml = new System.Text.StringBuilder();
        xml.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        xml.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
        // All dc, xmp, pdf and pdfaid properties share this single rdf:Description, and its empty
        // rdf:about refers to the containing document.
        xml.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" " +
                   "xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n");

        if (conformance != null)
        {
            // The rev element is written only for part 4, and the conformance element is left out
            // whenever Level() returns an empty string.
            xml.Append($"<pdfaid:part>{conformance.Value.Part()}</pdfaid:part>\n");
            if (conformance.Value.Part() == 4)
            {
                xml.Append("<pdfaid:rev>2020</pdfaid:rev>\n"); // required by the PDF/A-4 specification
            }

            if (conformance.Value.Level().Length > 0)
            {
                xml.Append($"<pdfaid:conformance>{conformance.Value.Level()}</pdfaid:conformance>\n");
            }
        }

        xml.Append("<dc:format>application/pdf</dc:format>\n");
        // Each property is written only when its value is present. Language uses a Bag, title and
        // description use an Alt with an x-default item, and creator uses a Seq, the same
        // containers that Value reads and SetStructured writes.
        if (language != null) xml.Append($"<dc:language><rdf:Bag><rdf:li>{E(language)}</rdf:li></rdf:Bag></dc:language>\n");
        if (info.Title is { } title) xml.Append($"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(title)}</rdf:li></rdf:Alt></dc:title>\n");
        if (info.Author is { } author) xml.Append($"<dc:creator><rdf:Seq><rdf:li>{E(author)}</rdf:li></rdf:Seq></dc:creator>\n");
        if (info.Subject is { } subject) xml.Append($"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(subject)}</rdf:li></rdf:Alt></dc:description>\n");
        if (info.Keywords is { } kw) xml.Append($"<pdf:Keywords>{E(kw)}</pdf:Keywords>\n");
        if (info.Producer is { } producer) xml.Append($"<pdf:Producer>{E(producer)}</pdf:Producer>\n");
        if (info.Creator is { } creator) xml.Append($"<xmp:CreatorTool>{E(creator)}</xmp:CreatorTool>\n");
        if (info.CreationDate is { } created) xml.Append($"<xmp:CreateDate>{D(created)}</xmp:CreateDate>\n");
        // The modification date is written as both ModifyDate and MetadataDate, and Update's dates
        // branch also sets the two together.
        if (info.ModificationDate is { } modified) xml.Append($"<xmp:ModifyDate>{D(modified)}</xmp:ModifyDate>\n<xmp:MetadataDate>{D(modified)}</xmp:MetadataDate>\n");

        xml.Append("</rdf:Description>\n");

        // Each extension schema gets its own rdf:Description that binds the schema prefix, with
        // each property written as an element carrying its escaped value.
        foreach (var schema in extensionList)
        {
            xml.Append($"<rdf:Description rdf:about=\"\" xmlns:{schema.Prefix}=\"{E(schema.NamespaceUri)}\">\n");
            foreach (var property in schema.Properties)
            {
                xml.Append($"<{schema.Prefix}:{property.Name}>{E(property.Value)}</{schema.Prefix}:{property.Name}>\n");
            }

            xml.Append("</rdf:Description>\n");
        }

        // PDF/A parts below 4 get a declaration of every custom schema;
        // PDF/A-4 leaves the declarations out.
        if (conformance != null && conformance.Value.Part() < 4 && extensionList.Count > 0)
        {
            // The declaration block lists each schema's name, namespace and prefix, plus each
            // property's name, value type, category and description, inside a
            // pdfaExtension:schemas Bag.
            xml.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" " +
                       "xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n" +
                       "<pdfaExtension:schemas><rdf:Bag>\n");
            foreach (var schema in extensionList)
            {
                xml.Append($"<rdf:li rdf:parseType=\"Resource\">\n" +
                           $"<pdfaSchema:schema>{E(schema.SchemaName)}</pdfaSchema:schema>\n" +
                           $"<pdfaSchema:namespaceURI>{E(schema.NamespaceUri)}</pdfaSchema:namespaceURI>\n" +
                           $"<pdfaSchema:prefix>{schema.Prefix}</pdfaSchema:prefix>\n" +
                           "<pdfaSchema:property><rdf:Seq>\n");
                foreach (var property in schema.Properties)
                {
                    xml.Append("<rdf:li rdf:parseType=\"Resource\">\n" +
                               $"<pdfaProperty:name>{property.Name}</pdfaProperty:name>\n" +
                               $"<pdfaProperty:valueType>{property.ValueType}</pdfaProperty:valueType>\n" +
                               $"<pdfaProperty:category>{property.Category}</pdfaProperty:category>\n" +
                               $"<pdfaProperty:description>{E(property.Description)}</pdfaProperty:description>\n" +
                               "</rdf:li>\n");
                }

                xml.Append("</rdf:Seq></pdfaSchema:property>\n</rdf:li>\n");
            }

            xml.Append("</rdf:Bag></pdfaExtension:schemas>\n</rdf:Description>\n");
        }

        xml.Append("</rdf:RDF>\n</x:xmpmeta>\n");
        // A trailer of 2000 spaces before the end marker is the usual XMP padding, and end="w"
        // marks the packet as writable, so the packet can grow when edited in place.
        xml.Append(new string(' ', 2000));
        xml.Append("\n<?xpacket end=\"w\"?>");
        // GetBytes adds no preamble, so the only byte order mark is the one inside the xpacket
        // header.
        return System.Text.Encoding.UTF8.GetBytes(xml.ToString());
    }

    private static XDocument? Parse(byte[] xmp)
    {
        try
        {
            // With DTD processing prohibited, a packet that contains a DTD raises XmlException and
            // returns null, and the null resolver stops any external resource from being fetched.
            // PreserveWhitespace keeps the original layout when Update saves the tree again.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new MemoryStream(xmp), settings);
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException)
        {
            return null; // damaged metadata cannot be reconciled; callers decide
        }
    }

    /// <summary>Extracts the first value of a dc:/pdf:/xmp: property (Alt/Bag/Seq/rdf:Description).</summary>
    private static string? Value(XNamespace ns, string name, List<XElement> descriptions, XDocument document)
    {
        // The attribute form on any rdf:Description wins, and otherwise the first matching element
        // in the whole document is used. With no rdf:li items its trimmed text is returned, an Alt
        // gives its x-default item or else its first item, and a Bag or Seq joins all items, so
        // items "A" and "B" give "A, B".
        var simple = descriptions.Attributes(ns + name).FirstOrDefault();
        if (simple != null) return simple.Value;

        var element = document.Descendants(ns + name).FirstOrDefault();
        if (element == null) return null;

        var items = element.Descendants(Rdf + "li").ToList();
        if (items.Count == 0) return element.Value.Trim();
        if (element.Element(Rdf + "Alt") != null)
        {
            return (items.FirstOrDefault(li => li.Attribute(XNamespace.Xml + "lang")?.Value == "x-default") ?? items[0]).Value;
        }

        return string.Join(", ", items.Select(li => li.Value));
    }

    private static void Put(PdfName key, string? value, PdfDictionary info)
    {
        // Null and empty values are skipped, so ReadInfo's count reflects only properties that
        // really carry text.
        if (!string.IsNullOrEmpty(value)) info.SetText(key, value);
    }

    private static void PutDate(PdfName key, string? value, PdfDictionary info)
    {
        // A missing or unparsable date writes nothing, because TryParse returns false for null as
        // well as for bad text, while a parsed date is stored in PdfDate's text form.
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var date)) return;
        info.SetText(key, PdfDate.Format(date));
    }

    /// <summary>
    /// Reads the document description from an XMP packet. Returns null when the
    /// packet cannot be parsed or carries no description at all.
    /// </summary>
    internal static PdfDictionary? ReadInfo(byte[] xmp)
    {
        var document = Parse(xmp);
        if (document == null) return null;

        // All rdf:Description elements are collected so that Value can find attribute-form
        // properties in whichever block holds them.
        var descriptions = document.Descendants(Rdf + "Description").ToList();
        var info = new PdfDictionary();
        Put(PdfName.Title, Value(Dc, "title", descriptions, document), info);
        Put(PdfName.Author, Value(Dc, "creator", descriptions, document), info);
        Put(PdfName.Subject, Value(Dc, "description", descriptions, document), info);
        Put(PdfName.Keywords, Value(Pdf, "Keywords", descriptions, document), info);
        Put(PdfName.Creator, Value(Xmp, "CreatorTool", descriptions, document), info);
        Put(PdfName.Producer, Value(Pdf, "Producer", descriptions, document), info);
        PutDate(PdfName.CreationDate, Value(Xmp, "CreateDate", descriptions, document), info);
        PutDate(PdfName.ModDate, Value(Xmp, "ModifyDate", descriptions, document), info);
        // An empty dictionary becomes null, matching the documented result for a packet with no
        // description.
        return info.Count > 0 ? info : null;
    }

    /// <summary>
    /// Keeps an existing XMP packet consistent with the document info. Returns null
    /// when the packet needs no change or is unusable. New properties are written
    /// with the conventional prefixes (dc/xmp/pdf) when the packet lacks them.
    /// </summary>
    internal static byte[]? Update(byte[] xmp, PdfDocumentInfo info, bool dates, bool producer,
        bool allProperties = false)
    {
        var document = Parse(xmp);
        if (document == null) return null;

        // When broader updating is enabled the packet's existing description is
        // read first; properties of the document info that differ from it are
        // then written into the packet.
        var current = allProperties ? ReadInfo(xmp) ?? new PdfDictionary() : null;
        var changed = false;

        // New elements and namespace bindings are added to the first rdf:Description, and a packet
        // without one is returned as unusable.
        var description = document.Descendants(Rdf + "Description").FirstOrDefault();
        if (description == null) return null;

        void SetSimple(XNamespace ns, string p, string n, string text)
        {
            // The flag is set before any check, so writing an identical value, or skipping a
            // structured element, still causes the packet to be serialised again. The lookup order
            // is a plain element anywhere, then an attribute on any rdf:Description, and only then
            // a new element with the prefix bound if the namespace is not yet in scope.
            changed = true;
            var element = document.Descendants(ns + n).FirstOrDefault();
            if (element != null && !element.HasElements) { element.Value = text; return; }
            var attribute = document.Descendants(Rdf + "Description").Attributes(ns + n).FirstOrDefault();
            if (attribute != null) { attribute.Value = text; return; }
            if (element != null) return; // rich structure; do not guess

            if (description.GetPrefixOfNamespace(ns) == null)
            {
                description.SetAttributeValue(XNamespace.Xmlns + p, ns.NamespaceName);
            }

            description.Add(new XElement(ns + n, text));
        }

        // dc: values live in Alt/Bag/Seq containers (or as attributes of
        // rdf:Description), never as bare elements
        void SetStructured(XNamespace ns, string p, string n, string container, string value)
        {
            // Removing attribute forms from every rdf:Description first stops the value from
            // appearing twice. An element whose container differs, such as a Bag where Seq is
            // asked for, has its content replaced by the requested container.
            changed = true;
            foreach (var attribute in document.Descendants(Rdf + "Description").Attributes(ns + n).ToList())
            {
                attribute.Remove();
            }

            var element = document.Descendants(ns + n).FirstOrDefault();
            if (element == null)
            {
                if (description.GetPrefixOfNamespace(ns) == null)
                {
                    description.SetAttributeValue(XNamespace.Xmlns + p, ns.NamespaceName);
                }

                description.Add(element = new XElement(ns + n));
            }

            var list = element.Element(Rdf + container);
            if (list == null)
            {
                element.RemoveNodes();
                element.Add(list = new XElement(Rdf + container));
            }

            if (container == "Alt")
            {
                // For an Alt only the x-default item is replaced or inserted first, so items in
                // other languages are kept. A Bag or Seq is cleared and refilled with the single
                // value.
                var item = list.Elements(Rdf + "li").FirstOrDefault(li => li.Attribute(XNamespace.Xml + "lang")?.Value == "x-default");
                if (item == null)
                {
                    list.AddFirst(item = new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default")));
                }

                item.Value = value;
            }
            else
            {
                list.RemoveNodes();
                list.Add(new XElement(Rdf + "li", value));
            }
        }

        // Differs is only reached when current is set, and a null info value never counts as
        // different, so absent info properties never erase packet values.
        bool Differs(PdfName key, string? value) => value != null && current!.GetText(key) != value;

        // Both dates receive the same text, in the same format that Create's D helper produces.
        if (dates && info.ModificationDate is { } modified)
        {
            var text = modified.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            SetSimple(Xmp, "xmp", "ModifyDate", text);
            SetSimple(Xmp, "xmp", "MetadataDate", text);
        }

        if (producer && info.Producer is { } currentProducer)
        {
            SetSimple(Pdf, "pdf", "Producer", currentProducer);
        }

        if (current != null)
        {
            if (Differs(PdfName.Title, info.Title))
            {
                SetStructured(Dc, "dc", "title", "Alt", info.Title!);
            }

            if (Differs(PdfName.Author, info.Author))
            {
                SetStructured(Dc, "dc", "creator", "Seq", info.Author!);
            }

            if (Differs(PdfName.Subject, info.Subject))
            {
                SetStructured(Dc, "dc", "description", "Alt", info.Subject!);
            }

            if (Differs(PdfName.Keywords, info.Keywords))
            {
                SetSimple(Pdf, "pdf", "Keywords", info.Keywords!);
            }

            if (Differs(PdfName.Creator, info.Creator))
            {
                SetSimple(Xmp, "xmp", "CreatorTool", info.Creator!);
            }

            // The creation date is compared as a date value rather than as text, because ReadInfo
            // stored it in PdfDate's form while the packet holds the offset form written below.
            if (info.CreationDate is { } createdValue
                && PdfDate.Parse(current.GetText(PdfName.CreationDate)) != createdValue)
            {
                SetSimple(Xmp, "xmp", "CreateDate",
                    createdValue.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // A null result means no setter ran, and the original bytes need no rewrite.
        if (!changed) return null;

        using var output = new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark, and an XML declaration is written only
        // when the parsed packet had one.
        var settings = new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false),
            OmitXmlDeclaration = document.Declaration == null
        };
        // The writer is disposed in its own block so that its buffered output is flushed into the
        // stream before ToArray reads it.
        using (var writer = XmlWriter.Create(output, settings))
        {
            document.Save(writer);
        }

        return output.ToArray();
    }
}
