/*
 * Models a list or combo box whose options come from the inherited Opt array and whose selection
 * is stored in V, with matched option indices in I. SetSelection resolves each requested text
 * against the options, writes both entries and then rebuilds every widget's appearance. The Value
 * property wraps it for a single selection.
 */
using System.Text;
using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Forms;

public sealed class PdfChoiceField : PdfFormField
{
    internal PdfChoiceField(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    public bool IsComboBox => Flags.HasFlag(FieldFlags.Combo);
    public bool IsEditable => Flags.HasFlag(FieldFlags.Edit);
    public bool IsMultiSelect => Flags.HasFlag(FieldFlags.MultiSelect);
    /// <summary>Options (export value, display text).</summary>
    public IReadOnlyList<(string Export, string Display)> Options
    {
        get
        {
            var list = new List<(string, string)>();
            if (GetInheritable(PdfName.Opt) is not PdfArray opts) return list;
            // A plain string serves as both export value and display text. A pair uses element 0
            // as export and element 1 as display, and other entries are skipped.
            foreach (var o in opts.Select(o => o.Resolve()))
            {
                if (o is PdfString s)
                    list.Add((s.Text, s.Text));
                else if (o is PdfArray pair && pair.Count >= 2)
                    list.Add((pair.GetString(0)?.Text ?? "", pair.GetString(1)?.Text ?? ""));
            }
            return list;
        }
    }
    /// <summary>Selected values (for multiple selection).</summary>
    public IReadOnlyList<string> SelectedValues => GetInheritable(PdfName.V) switch
    {
        PdfString s => new[] { s.Text },
        PdfArray a => a.Select(o => o.Resolve()).OfType<PdfString>().Select(s => s.Text).ToList(),
        _ => Array.Empty<string>()
    };
    public override string? Value
    {
        get => SelectedValues.Count > 0 ? SelectedValues[0] : null;
        set => SetSelection(value is null ? Array.Empty<string>() : new[] { value });
    }
    /// <summary>Sets the selection field; export values or display texts are accepted.</summary>
    public void SetSelection(IEnumerable<string> values)
    {
        var options = Options;
        var selected = new List<string>();
        var indices = new PdfArray();
        foreach (var v in values)
        {
            int idx = options.ToList().FindIndex(o => o.Export == v || o.Display == v);
            if (idx < 0 && !IsEditable)
                throw new ArgumentException($"'{v}' is not an option of '{FullName}'.");
            selected.Add(idx >= 0 ? options[idx].Export : v);
            if (idx >= 0) indices.Add(new PdfNumber(idx));
        }
        // No selection sets V to null, one sets a string, and several set an array of strings.
        Dictionary[PdfName.V] = selected.Count == 0 ? null
            : selected.Count == 1 ? new PdfString(selected[0])
            : new PdfArray(selected.Select(s => (PdfObject)new PdfString(s)));
        Dictionary[PdfName.Get("I")] = indices.Count > 0 ? indices : null;
        RegenerateAppearance();
    }
    public override void RegenerateAppearance()
    {
        foreach (var w in Widgets)
            AppearanceGenerator.ChoiceField(this, w);
    }
}
