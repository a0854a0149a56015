using CydeVan.IO;

namespace CydeVan.Objects;

/// <summary>Base of all PDF objects.</summary>
public abstract class PdfObject
{
    public abstract PdfObjectType ObjectType { get; }

    /// <summary>The direct object: itself, or for a reference the object it points to (null when dangling).</summary>
    public virtual PdfObject? Resolve() => this;

    /// <summary>A deep copy; references are kept, not followed.</summary>
    public abstract PdfObject Clone();

    public override string ToString() => PdfObjectSerializer.ToDebugString(this);
}

public enum PdfObjectType
{
    Null,
    Boolean,
    Number,
    String,
    Name,
    Array,
    Dictionary,
    Stream,
    Reference,
}

/// <summary>The PDF null object.</summary>
public sealed class PdfNull : PdfObject
{
    public static readonly PdfNull Instance = new();

    private PdfNull() { }

    public override PdfObjectType ObjectType => PdfObjectType.Null;

    public override PdfObject Clone() => this;
}

/// <summary>A PDF boolean (true / false).</summary>
public sealed class PdfBoolean : PdfObject
{
    public static readonly PdfBoolean True = new(true);
    public static readonly PdfBoolean False = new(false);

    private PdfBoolean(bool value) => Value = value;

    public bool Value { get; }

    public override PdfObjectType ObjectType => PdfObjectType.Boolean;

    public override PdfObject Clone() => this;
}
