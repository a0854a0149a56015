using System.Collections.Generic;

namespace CydeVan.PdfA;

/// <summary>
/// A custom property for a PDF/A extension schema: an XMP property name plus its
/// string value, value type, category and description.
/// </summary>
public sealed record XmpProperty(
    string Name,
    string Value,
    string ValueType = "Text",
    string Category = "external",
    string Description = "");

/// <summary>
/// A PDF/A extension schema: the prefix, namespace URI and name of the schema
/// together with the properties it declares.
/// </summary>
public sealed record XmpExtensionSchema(
    string Prefix,
    string NamespaceUri,
    string SchemaName,
    IReadOnlyList<XmpProperty> Properties);
