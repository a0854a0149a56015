namespace CydeVan.IO;

/// <summary>
/// One entry of a cross-reference table or stream.
/// </summary>
internal sealed class XrefEntry
{
    /// <summary>
    /// Type decides which of the fields below apply, e.g. Offset for a direct entry and
    /// StreamNumber with StreamIndex for one inside an object stream.
    /// </summary>
    public XrefEntryType Type;
    public long Offset;
    public int Generation;
    public int StreamNumber;
    public int StreamIndex;
    public int Section;
}
