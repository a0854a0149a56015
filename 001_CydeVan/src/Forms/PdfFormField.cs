/*
 * Base of the form field types, wrapping a field dictionary and its widget annotations. The
 * constructor points each widget back at its field, so widget setters can ask the field to rebuild
 * appearances. Entries that may sit on ancestor fields are read through GetInheritable, while
 * setters write only the field's own dictionary. Subclasses override Value and
 * RegenerateAppearance, and the base Value setter throws.
 */
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>Base class of all form fields.</summary>
public abstract class PdfFormField
{
    internal PdfFormField(PdfAcroForm form, PdfDictionary dictionary, string fullName,
        List<PdfWidget> widgets)
    {
        Form = form;
        Dictionary = dictionary;
        FullName = fullName;
        Widgets = widgets;
        foreach (var w in widgets)
            w.Field = this;
    }

    public PdfAcroForm Form { get; }
    public PdfDictionary Dictionary { get; }
    /// <summary>Fully qualified name (e.g. "person.name").</summary>
    public string FullName { get; }
    /// <summary>Partial name (last name component).</summary>
    public string PartialName => Dictionary.GetText(PdfName.T) ?? "";
    public IReadOnlyList<PdfWidget> Widgets { get; }
    public string? ToolTip
    {
        get => Dictionary.GetText(PdfName.Get("TU"));
        set => Dictionary.SetText(PdfName.Get("TU"), value);
    }
    /// <summary>Field type: /Tx, /Btn, /Ch, /Sig.</summary>
    public string FieldType => (GetInheritable(PdfName.FT) as PdfName)?.Value ?? "";
    public FieldFlags Flags
    {
        get => GetInheritable(PdfName.Ff) is PdfNumber n ? (FieldFlags)n.IntValue : FieldFlags.None;
        // Writes only this dictionary, so flags inherited from a Parent and combined by ReadOnly
        // or Required become a local Ff entry that shadows the parent's from then on.
        set => Dictionary.Set(PdfName.Ff, (int)value);
    }
    public bool ReadOnly
    {
        get => Flags.HasFlag(FieldFlags.ReadOnly);
        set => Flags = value ? Flags | FieldFlags.ReadOnly : Flags & ~FieldFlags.ReadOnly;
    }
    public bool Required
    {
        get => Flags.HasFlag(FieldFlags.Required);
        set => Flags = value ? Flags | FieldFlags.Required : Flags & ~FieldFlags.Required;
    }
    public virtual string? Value
    {
        // An array reads as joined text, so V [(a) (b)] gives "a, b". A name returns its value,
        // and any other type gives null.
        get => GetInheritable(PdfName.V) switch
        {
            PdfString s => s.Text,
            PdfName n => n.Value,
            PdfArray a => string.Join(", ", a.Select(o => o.Resolve()).Select(o => o is PdfString s ? s.Text : o.ToString())),
            _ => null
        };
        set => throw new NotSupportedException($"Setting the value of a {GetType().Name} is not supported.");
    }
    /// <summary>Font used by the appearance generator.</summary>
    public PdfFont? AppearanceFont { get; set; }
    internal PdfObject? GetInheritable(PdfName key)
    {
        var d = Dictionary;
        // Returns the first non-null value found while walking up Parent links. It stops after 32
        // dictionaries, so a cyclic Parent chain ends with null instead of looping.
        for (int depth = 0; d is not null && depth < 32; depth++)
        {
            var v = d.Get(key);
            if (v is not null) return v;
            d = d.GetDictionary(PdfName.Parent);
        }
        return null;
    }
    /// <summary>Default appearance (DA) string, e.g. "/Helv 12 Tf 0 g".</summary>
    internal string DefaultAppearance =>
        (GetInheritable(PdfName.DA) as PdfString)?.Text
        ?? Form.Dictionary.GetText(PdfName.DA)
        ?? "/Helv 0 Tf 0 g";
    /// <summary>Regenerates all widget appearance streams from the field value.</summary>
    public virtual void RegenerateAppearance() { }
    public override string ToString() => $"{GetType().Name} '{FullName}' = {Value}";
}
