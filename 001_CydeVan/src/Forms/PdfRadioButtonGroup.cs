/*
 * Models a radio group whose value is the on state of the widgets to be shown selected, or "Off"
 * for none.
 */
using CydeVan.Objects;

namespace CydeVan.Forms;

public sealed class PdfRadioButtonGroup : PdfFormField
{
    internal PdfRadioButtonGroup(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    /// <summary>All export values (ON states) of this group.</summary>
    public IReadOnlyList<string> Options => Widgets.SelectMany(w => w.OnStates).Distinct().ToList();
    public override string? Value
    {
        get => base.Value;
        set
        {
            var state = string.IsNullOrEmpty(value) ? "Off" : value;
            // Unlike a check box, a group whose widgets offer no on states accepts only "Off".
            if (state != "Off" && !Options.Contains(state))
                throw new ArgumentException($"'{value}' is not an option of radio group '{FullName}' (valid: {string.Join(", ", Options)}).");
            Dictionary[PdfName.V] = PdfName.Get(state);
            // Each widget shows the state only if it lists it. For example, widgets A and B with
            // value B get AS Off and B.
            foreach (var w in Widgets)
                w.Dictionary[PdfName.AS] = PdfName.Get(w.OnStates.Contains(state) ? state : "Off");
        }
    }
    public override void RegenerateAppearance() => AppearanceGenerator.ButtonStates(this, 'l');
}
