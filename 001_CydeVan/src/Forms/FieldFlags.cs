namespace CydeVan.Forms;

/// <summary>The field flags (/Ff) of a form field; the values are the PDF bits.</summary>
[Flags]
public enum FieldFlags
{
    None = 0,
    ReadOnly = 1,
    Required = 1 << 1,
    Multiline = 1 << 12,
    Password = 1 << 13,
    Radio = 1 << 15,
    PushButton = 1 << 16,
    Combo = 1 << 17,
    Edit = 1 << 18,
    MultiSelect = 1 << 21,
    Comb = 1 << 24,
    RadiosInUnison = 1 << 25,
}
