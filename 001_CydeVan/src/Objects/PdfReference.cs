using CydeVan.IO;

namespace CydeVan.Objects;

/// <summary>An indirect reference (n g R); <see cref="Resolve"/> asks the resolver (the document's object store) for the object.</summary>
public sealed class PdfReference : PdfObject
{
    public PdfReference(int objectNumber, int generation) : this(objectNumber, generation, null) { }

    internal PdfReference(int objectNumber, int generation, IPdfObjectResolver? resolver)
    {
        ObjectNumber = objectNumber;
        Generation = generation;
        Resolver = resolver;
    }

    public int ObjectNumber { get; }

    public int Generation { get; }

    internal IPdfObjectResolver? Resolver { get; }

    public override PdfObjectType ObjectType => PdfObjectType.Reference;

    public override PdfObject? Resolve() => Resolver?.ResolveReference(this);

    /// <summary>A reference is shared, not copied.</summary>
    public override PdfObject Clone() => this;

    public override string ToString() => $"{ObjectNumber} {Generation} R";
}
