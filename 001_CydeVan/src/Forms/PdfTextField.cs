/*
 * Models a text field whose setters store the value and layout entries on the field dictionary.
 * After a value change, it rebuilds the appearance of each widget.
 */
using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Forms;

public sealed class PdfTextField : PdfFormField
{
    internal PdfTextField(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    public bool Multiline => Flags.HasFlag(FieldFlags.Multiline);
    public bool Password => Flags.HasFlag(FieldFlags.Password);
    public bool Comb => Flags.HasFlag(FieldFlags.Comb);
    public int MaxLength
    {
        // Gives 0 when MaxLen is absent all the way up the Parent chain, which the Value setter
        // treats as no limit.
        get => (GetInheritable(PdfName.Get("MaxLen")) as PdfNumber)?.IntValue ?? 0;
        set => Dictionary.Set(PdfName.Get("MaxLen"), value);
    }
    public TextAlignment Alignment
    {
        get
        {
            // A Q found on the field chain wins, and only when none is found is the form's own Q
            // used. 1 means center, 2 means right and anything else means left.
            var q = (GetInheritable(PdfName.Q) as PdfNumber)?.IntValue ?? Form.Dictionary.GetInt(PdfName.Q);
            return q switch
            {
                1 => TextAlignment.Center,
                2 => TextAlignment.Right,
                _ => TextAlignment.Left
            };
        }
        set
        {
            var d = Dictionary;
            int q = value switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Center => 1,
                TextAlignment.Right => 2,
                _ => throw new ArgumentException("Form fields can only be aligned left, center or right.", nameof(value))
            };
            d.Set(PdfName.Q, q);
        }
    }
    public override string? Value
    {
        get => base.Value;
        set
        {
            // Longer text is cut to MaxLength, so MaxLen 5 turns "Hello world" into "Hello".
            if (value is not null && MaxLength > 0 && value.Length > MaxLength)
                value = value[..MaxLength];
            Dictionary[PdfName.V] = value is null ? null : new PdfString(value);
            RegenerateAppearance();
        }
    }
    public override void RegenerateAppearance()
    {
        foreach (var w in Widgets)
            AppearanceGenerator.TextField(this, w);
    }
}
