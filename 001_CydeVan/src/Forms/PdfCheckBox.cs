/*
 * Models a check box whose value is a PDF name: either an on state taken from its widgets'
 * appearance dictionaries, or "Off". Setting it writes V on the field and AS on every widget.
 */
using CydeVan.Objects;

namespace CydeVan.Forms;

public sealed class PdfCheckBox : PdfFormField
{
    internal PdfCheckBox(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    /// <summary>On state of this check box (defaults to "Yes").</summary>
    public string OnValue => Widgets.SelectMany(w => w.OnStates).FirstOrDefault() ?? "Yes";
    public bool IsChecked
    {
        // Any name other than "Off" or empty counts as checked, including one that no widget lists
        // as an on state.
        get => Value is { } v && v != "Off" && v.Length > 0;
        set => Value = value ? OnValue : "Off";
    }
    public override string? Value
    {
        get => base.Value;
        set
        {
            var state = string.IsNullOrEmpty(value) || value == "Off" ? "Off" : value;
            // A state that no widget offers is rejected only when some widget lists on states. For
            // example, "No" with on states {Yes} throws, while widgets without on states accept
            // any value.
            if (state != "Off" && Widgets.All(w => !w.OnStates.Contains(state)))
            {
                if (Widgets.Any(w => w.OnStates.Count > 0))
                    throw new ArgumentException($"'{value}' is not a valid state of check box '{FullName}' (valid: {OnValue}, Off).");
            }
            Dictionary[PdfName.V] = PdfName.Get(state);
            // A widget without on states shows any non-Off state; every other widget shows the
            // state only if it lists it.
            foreach (var w in Widgets)
                w.Dictionary[PdfName.AS] = PdfName.Get(
                    w.OnStates.Contains(state) || (w.OnStates.Count == 0 && state != "Off") ? state : "Off");
        }
    }
    public override void RegenerateAppearance() => AppearanceGenerator.ButtonStates(this, '4');
}
