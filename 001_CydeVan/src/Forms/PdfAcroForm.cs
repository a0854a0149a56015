using System.Text;
using System.Xml;
using System.Xml.Linq;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.IO;
using CydeVan.Layout;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>
/// The AcroForm: the document's interactive form fields, with the means to add, fill,
/// remove and flatten them and to exchange their data as XFDF or FDF.
/// </summary>
public sealed class PdfAcroForm {
    /// <summary>The namespace of the XML Forms Data Format (XFDF).</summary>
    private const string XfdfNamespace = "http://ns.adobe.com/xfdf/";

    private List<PdfFormField> _fields;
    private XfaForm _xfa;

    internal PdfAcroForm(PdfDocument document, PdfDictionary dictionary) {
        Document = document;
        Dictionary = dictionary;
    }

    /// <summary>The document the form belongs to.</summary>
    public PdfDocument Document { get; }
    /// <summary>The <c>AcroForm</c> dictionary.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>
    /// The font used for the generated push button captions. When unset, Helvetica.
    /// </summary>
    public PdfFont AppearanceFont { get; set; }

    /// <summary>
    /// Gets or sets a value stating whether the viewer is asked (the <c>NeedAppearances</c> flag)
    /// to generate the fields' appearances itself instead of using the ones in the file.
    /// </summary>
    public bool NeedAppearances {
        get => Dictionary.GetBool(PdfName.NeedAppearances);
        set {
            if (value) {
                Dictionary.Set(PdfName.NeedAppearances, true);
            } else {
                Dictionary.Remove(PdfName.NeedAppearances);
            }
        }
    }

    /// <summary>
    /// The form fields of the document, in field tree order. Changes made with the AcroForm
    /// methods are reflected on the next call.
    /// </summary>
    public IReadOnlyList<PdfFormField> Fields => _fields ??= LoadFields();

    /// <summary>Gets the field with the specified fully qualified name, or <see langword="null" />.</summary>
    public PdfFormField GetField(string fullName) =>
        Fields.FirstOrDefault(f => f.FullName == fullName);

    /// <summary>Gets the field with the specified name cast to <typeparamref name="T" />, or <see langword="null" />.</summary>
    public T GetField<T>(string fullName) where T : PdfFormField => GetField(fullName) as T;

    /// <summary>
    /// Sets the value of the field with the specified fully qualified name.
    /// </summary>
    /// <exception cref="KeyNotFoundException">There is no field with the specified name.</exception>
    public void SetValue(string fullName, string value) {
        PdfFormField field = GetField(fullName)
            ?? throw new KeyNotFoundException("Field '" + fullName + "' not found.");
        field.Value = value;
    }

    /// <summary>
    /// The values of the form's fields by fully qualified name; of fields sharing a name,
    /// the value of the first one.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetValues() =>
        Fields.GroupBy(f => f.FullName).ToDictionary(g => g.Key, g => g.First().Value);

    /// <summary>Invalidates the cached field list so it is rebuilt on the next access.</summary>
    internal void Invalidate() => _fields = null;

    /// <summary>
    /// Loads the fields from the AcroForm's field tree along with the pages their widgets
    /// lie on.
    /// </summary>
    private List<PdfFormField> LoadFields() {
        // A widget lies on a page when it is in the page's annotation list, here O(1) to find
        // instead of a scan of every page's annotations for each widget.
        Dictionary<PdfDictionary, PdfPage> widgetPages = new(ReferenceEqualityComparer.Instance);
        // If a widget appears in the annotation lists of several pages, the last page wins.
        foreach (PdfPage page in Document.Pages) {
            if ((page.Dictionary.Get(PdfName.Annots) as PdfArray) is { } annotations)
                foreach (PdfObject entry in annotations)
                    if (entry.Resolve() is PdfDictionary annotation)
                        widgetPages[annotation] = page;
        }

        List<PdfFormField> result = new();
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        if (Dictionary.GetArray(PdfName.Fields) is { } roots)
            foreach (PdfObject rootField in roots)
                if (rootField.Resolve() is PdfDictionary field)
                    Collect(field, null, result, visited, widgetPages, 0);
        return result;
    }

    /// <summary>Collects the fields and widgets below a field node, recursing over the field tree.</summary>
    private void Collect(PdfDictionary node, string parentName, List<PdfFormField> result, HashSet<PdfDictionary> visited,
                         Dictionary<PdfDictionary, PdfPage> widgetPages, int depth) {
        // Field trees nest only a few levels deep, so a depth over 32 or a node already seen marks
        // a malformed tree; stopping here prevents endless recursion on files whose /Kids point
        // back up the tree.
        if (depth > 32 || !visited.Add(node))
            return; // a cyclic or too deep field tree

        string ownName = node.GetText(PdfName.T);
        // A node without /T takes its parent's name; a root without /T gets the empty name. For
        // example, "address" under "form" gives "form.address".
        string fullName = ownName != null
            ? (parentName == null ? ownName : parentName + "." + ownName)
            : parentName ?? "";

        // Kids that do not resolve to dictionaries are dropped here, so a /Kids array of only
        // broken references counts as empty and the node is read as a widget.
        List<PdfDictionary> kids = node.GetArray(PdfName.Kids)?.Select(k => k.Resolve()).OfType<PdfDictionary>().ToList();
        // A node is a terminal field when it has no kids, or when every kid is a widget rather
        // than a child field: no /T of its own, and either marked as an annotation or widget or
        // carrying no /FT. A single untitled kid with /FT and no widget marks still counts as a
        // child field.
        bool isWidget = kids is null or { Count: 0 } || kids.All(k =>
            !k.ContainsKey(PdfName.T)
            && (k.IsType(PdfName.Annot) || k.GetName(PdfName.Subtype) == PdfName.Widget || !k.ContainsKey(PdfName.FT)));
        if (isWidget) {
            List<PdfWidget> widgets = new();
            if (kids is null or { Count: 0 })
                widgets.Add(new PdfWidget(node, widgetPages.GetValueOrDefault(node)));
            else
                widgets.AddRange(kids.Select(k => new PdfWidget(k, widgetPages.GetValueOrDefault(k))));
            result.Add(CreateField(node, fullName, widgets));
        } else {
            foreach (PdfDictionary kid in kids)
                Collect(kid, fullName, result, visited, widgetPages, depth + 1);
        }
    }

    /// <summary>Creates the <see cref="PdfFormField" /> object for a field dictionary and its widgets.</summary>
    private PdfFormField CreateField(PdfDictionary node, string name, List<PdfWidget> widgets) {
        // The field type and flags are read through a text field wrapper first, so /FT and /Ff
        // inherited from parents resolve the same way for every field kind; an unknown or missing
        // /FT falls back to that text field.
        PdfTextField text = new(this, node, name, widgets);
        FieldFlags flags = text.Flags;
        return text.FieldType switch {
            "Tx" => text,
            "Btn" when flags.HasFlag(FieldFlags.PushButton) => new PdfPushButton(this, node, name, widgets),
            "Btn" when flags.HasFlag(FieldFlags.Radio) => new PdfRadioButtonGroup(this, node, name, widgets),
            "Btn" => new PdfCheckBox(this, node, name, widgets),
            "Ch" => new PdfChoiceField(this, node, name, widgets),
            "Sig" => new PdfSignatureField(this, node, name, widgets),
            _ => text
        };
    }

    /// <summary>Makes sure the default resources include a standard font and returns its resource reference.</summary>
    internal PdfReference EnsureDefaultFont(string resourceName, PdfStandardFont font) {
        if (Dictionary.GetDictionary(PdfName.DR) is not { } dr)
            Dictionary[PdfName.DR] = dr = new PdfDictionary();
        if (dr.GetDictionary(PdfName.Font) is not { } fonts)
            dr[PdfName.Font] = fonts = new PdfDictionary();

        // An existing entry under the name is kept as it stands, so a font already in the default
        // resources is never replaced by the standard font.
        if (fonts[PdfName.Get(resourceName)] is PdfReference existing)
            return existing;
        PdfReference reference = Document.GetFontResource(font).Reference;
        fonts[PdfName.Get(resourceName)] = reference;
        return reference;
    }

    /// <summary>Creates the dictionary of a new widget field on a page and registers the field.</summary>
    private PdfDictionary NewWidgetField(PdfPage page, string name, PdfRectangle rect, string fieldType) {
        // A dot separates the parts of a fully qualified name, so a dot in a root name would be
        // read back as a nested field.
        if (name.Contains('.'))
            throw new ArgumentException("Field names must not contain '.'.", nameof(name));
        // Lookup is by full name, so a second root of the same name would be hidden behind the
        // first in GetField and in the exported data.
        if (GetField(name) != null)
            throw new ArgumentException("A field named '" + name + "' already exists.", nameof(name));

        PdfDictionary widget = new();
        widget[PdfName.FT] = PdfName.Get(fieldType);
        widget.SetText(PdfName.T, name);
        widget[PdfName.Subtype] = PdfName.Widget;
        widget[PdfName.Rect] = PdfArray.FromRectangle(rect);
        widget.Set(PdfName.F, (int)AnnotationFlags.Print);
        // The widget must be an indirect object on the page before it is listed in /Fields, which
        // stores the reference returned here.
        PdfAnnotation annotation = page.AddAnnotation(widget);
        AddRootField(annotation.Reference);
        return widget;
    }

    /// <summary>Adds a field to the top of the field tree.</summary>
    internal void AddRootField(PdfReference field) {
        if (Dictionary.GetArray(PdfName.Fields) is not { } roots)
            Dictionary[PdfName.Fields] = roots = new PdfArray();
        roots.Add(field);
        // The cached list is dropped so that the GetField call right after adding a field finds
        // the new one.
        _fields = null;
    }

    /// <summary>Validates a border width, returning the border color to draw it in (black by default) or <see langword="null" /> for no border.</summary>
    private static PdfColor? BorderColor(PdfColor? border, double borderWidth) {
        if (borderWidth < 0)
            throw new ArgumentOutOfRangeException(nameof(borderWidth), "The border width must not be negative.");
        // A width of 0 means no border at all, so no border color is written even if one was
        // given.
        return borderWidth > 0 ? border ?? PdfColor.Black : null;
    }

    /// <summary>Sets /BS for a non-default border width (the width is 1 by default and normally not written otherwise).</summary>
    private static void SetBorderWidth(PdfDictionary widget, double borderWidth) {
        // A width of 1 is left unwritten so fields with the default border keep their dictionary
        // small.
        if (borderWidth != 1)
            widget[PdfName.BS] = new PdfDictionary { [PdfName.W] = new PdfNumber(borderWidth) };
    }

    /// <summary>Creates a /MK appearance characteristics dictionary with the colors that are set.</summary>
    private static PdfDictionary CreateMk(PdfColor? border, PdfColor? background) {
        PdfDictionary mk = new();
        if (border != null)
            mk[PdfName.Get("BC")] = PdfArray.FromNumbers(border.Value.Components);
        if (background != null)
            mk[PdfName.Get("BG")] = PdfArray.FromNumbers(background.Value.Components);
        return mk;
    }

    /// <summary>The XFA part of the form.</summary>
    public XfaForm Xfa => _xfa ??= new XfaForm(this);

    /// <summary>Adds a push button with an optional icon and caption.</summary>
    public PdfPushButton AddPushButton(PdfPage page, string name, PdfRectangle rect, PdfImage icon = null, string caption = null,
                                       PdfColor? border = null, PdfColor? background = null) {
        EnsureDefaultFont("Helv", PdfStandardFont.Helvetica);
        PdfDictionary widget = NewWidgetField(page, name, rect, "Btn");
        // CreateField reads the push button bit of /Ff to build a PdfPushButton.
        widget.Set(PdfName.Ff, (int)FieldFlags.PushButton);
        widget[PdfName.DA] = new PdfString("/Helv 0 Tf 0 g");
        widget[PdfName.MK] = CreateMk(border, background);
        // The cast holds because the flag set above makes CreateField build a PdfPushButton for
        // this name.
        PdfPushButton button = (PdfPushButton) GetField(name);
        button.SetAppearance(icon, caption);
        return button;
    }

    /// <summary>Sets the icon and caption of a push button widget and generates its normal appearance.</summary>
    internal void SetPushButtonAppearance(PdfDictionary widget, PdfImage icon, string caption) {
        // A widget with no /Rect yields a zero-sized rectangle here, and so an empty appearance
        // box.
        PdfRectangle rect = widget.GetRectangle(PdfName.Rect).GetValueOrDefault();
        double width = rect.Width;
        double height = rect.Height;
        if (widget.GetDictionary(PdfName.MK) is not { } mk)
            widget[PdfName.MK] = mk = new PdfDictionary();

        if (icon != null) {
            // The icon is wrapped in its own form XObject so /MK /I can refer to it apart from the
            // generated appearance.
            PdfFormXObject iconForm = new(Document, new PdfRectangle(0, 0, icon.Width, icon.Height));
            using (PdfCanvas iconCanvas = iconForm.GetCanvas())
                iconCanvas.DrawImage(icon, 0, 0, icon.Width, icon.Height);
            mk[PdfName.Get("I")] = iconForm.Reference;
            mk[PdfName.Get("IF")] = new PdfDictionary {
                [PdfName.Get("SW")] = PdfName.Get("A"),
                [PdfName.S] = PdfName.P,
                [PdfName.Get("A")] = PdfArray.FromNumbers(new[] { 0.5, 0.5 })
            };
        } else {
            mk.Remove(PdfName.Get("I"));
        }
        if (caption != null)
            mk.SetText(PdfName.Get("CA"), caption);
        else
            mk.Remove(PdfName.Get("CA"));
        // text position: 1 icon only, 2 caption below the icon, 0 caption only
        mk.Set(PdfName.Get("TP"), icon != null && caption == null ? 1 : icon != null ? 2 : 0);

        PdfFormXObject appearance = new(Document, new PdfRectangle(0, 0, width, height));
        using (PdfCanvas canvas = appearance.GetCanvas()) {
            if (mk.GetArray(PdfName.Get("BG")) is { } backgroundColor)
                canvas.DrawRectangle(0, 0, width, height, null, ToColor(backgroundColor), 1);
            if (mk.GetArray(PdfName.Get("BC")) is { } borderColor)
                canvas.DrawRectangle(0.5, 0.5, width - 1, height - 1, ToColor(borderColor), null, 1);
            // The caption strip under an icon is 30% of the height but at most 14 units; a 40-unit
            // button gets 12, a 100-unit button gets 14.
            double captionHeight = caption != null && icon != null ? Math.Min(height * 0.3, 14) : 0;
            if (icon != null)
                canvas.DrawImage(icon, new PdfRectangle(1, 1 + captionHeight, width - 1, height - 1));
            if (caption != null) {
                PdfFont font = AppearanceFont ?? PdfStandardFont.Helvetica;
                PdfRectangle box = icon != null
                    ? new PdfRectangle(1, 1, width - 1, 1 + captionHeight)
                    : new PdfRectangle(1, 1, width - 1, height - 1);
                // The size fits the caption both to 70% of the box height and to the box width
                // less 4, with a floor of 4. For a 20 by 100 box and a caption 2 units wide at
                // size 1: min(14, 96 / 2 = 48) gives 14.
                double fontSize = Math.Max(4, Math.Min(box.Height * 0.7, (box.Width - 4) / Math.Max(1, font.GetTextWidth(caption, 1))));
                canvas.DrawTextBox(caption, font, fontSize, box, TextAlignment.Center, VerticalAlignment.Middle, null, 1.15);
            }
        }
        widget[PdfName.AP] = new PdfDictionary { [PdfName.N] = appearance.Reference };
    }

    /// <summary>Converts a gray, RGB or CMYK component array to a color.</summary>
    private static PdfColor ToColor(PdfArray components) => components.Count switch {
        1 => PdfColor.Gray(components.GetDouble(0, 0)),
        4 => PdfColor.Cmyk(components.GetDouble(0, 0), components.GetDouble(1, 0), components.GetDouble(2, 0), components.GetDouble(3, 0)),
        _ => PdfColor.Rgb(components.GetDouble(0, 0), components.GetDouble(1, 0), components.GetDouble(2, 0))
    };

    /// <summary>Adds a text field; a font size of 0 sizes the text automatically.</summary>
    public PdfTextField AddTextField(PdfPage page, string name, PdfRectangle rect, string value = null, double fontSize = 0,
                                     bool multiline = false, PdfColor? border = null, PdfColor? background = null,
                                     double borderWidth = 1) {
        PdfColor? borderColor = BorderColor(border, borderWidth);
        EnsureDefaultFont("Helv", PdfStandardFont.Helvetica);
        PdfDictionary widget = NewWidgetField(page, name, rect, "Tx");
        // A size of 0 in /DA tells the viewer to size the text automatically.
        widget[PdfName.DA] = new PdfString("/Helv " + PdfNumber.FormatReal(fontSize) + " Tf 0 g");
        if (multiline)
            widget.Set(PdfName.Ff, (int)FieldFlags.Multiline);
        widget[PdfName.MK] = CreateMk(borderColor, background);
        SetBorderWidth(widget, borderWidth);
        PdfTextField field = (PdfTextField) GetField(name);
        // Setting the value builds the appearance even when no value is given. /V is removed again
        // afterwards so an empty field is kept apart from one set to an empty string.
        field.Value = value ?? "";
        if (value == null)
            widget.Remove(PdfName.V);
        return field;
    }

    /// <summary>Adds a check box whose on state is "Yes".</summary>
    public PdfCheckBox AddCheckBox(PdfPage page, string name, PdfRectangle rect, bool isChecked = false, PdfColor? border = null,
                                   CheckBoxStyle style = CheckBoxStyle.Check, double borderWidth = 1, PdfColor? background = null) {
        PdfColor? borderColor = BorderColor(border, borderWidth);
        EnsureDefaultFont("ZaDb", PdfStandardFont.ZapfDingbats);
        PdfDictionary widget = NewWidgetField(page, name, rect, "Btn");
        widget[PdfName.DA] = new PdfString("/ZaDb 0 Tf 0 g");
        // the ZapfDingbats character drawn for the style
        char symbol = style switch {
            CheckBoxStyle.Cross => '8',
            CheckBoxStyle.Circle => 'l',
            CheckBoxStyle.Square => 'n',
            CheckBoxStyle.Diamond => 'u',
            _ => '4'
        };
        PdfDictionary mk = CreateMk(borderColor, background);
        mk[PdfName.Get("CA")] = new PdfString(symbol.ToString());
        widget[PdfName.MK] = mk;
        SetBorderWidth(widget, borderWidth);
        // The states are generated before the field is looked up, so setting IsChecked finds both
        // an on state named "Yes" and an off state to switch to.
        AppearanceGenerator.CheckBoxStates(this, widget, "Yes", symbol);
        PdfCheckBox checkBox = (PdfCheckBox) GetField(name);
        checkBox.IsChecked = isChecked;
        return checkBox;
    }

    /// <summary>Adds a radio button group with one widget per option (export value and rectangle).</summary>
    /// <exception cref="ArgumentException">A field with the name already exists.</exception>
    public PdfRadioButtonGroup AddRadioGroup(PdfPage page, string name, IEnumerable<(string, PdfRectangle)> options,
                                             string selected = null, PdfColor? border = null, PdfColor? background = null,
                                             double borderWidth = 1) {
        // Radio groups skip NewWidgetField, so the duplicate check is repeated here; unlike that
        // path, this one does not reject dots in the name.
        if (GetField(name) != null)
            throw new ArgumentException("A field named '" + name + "' already exists.", nameof(name));
        PdfColor? borderColor = BorderColor(border, borderWidth);
        EnsureDefaultFont("ZaDb", PdfStandardFont.ZapfDingbats);

        PdfDictionary field = new();
        field[PdfName.FT] = PdfName.Get("Btn");
        field.SetText(PdfName.T, name);
        // 49152 sets both the radio bit and the no-toggle-to-off bit, so once chosen an option can
        // be cleared only by choosing another.
        field.Set(PdfName.Ff, 49152); // radio, no toggle to off
        field[PdfName.DA] = new PdfString("/ZaDb 0 Tf 0 g");
        // The group must have a reference before its widgets are built, because every widget
        // points back to it through /Parent.
        PdfReference reference = Document.AddObject(field);
        PdfArray kids = new();
        field[PdfName.Kids] = kids;
        foreach ((string value, PdfRectangle rect) in options) {
            PdfDictionary widget = new();
            widget[PdfName.Subtype] = PdfName.Widget;
            widget[PdfName.Rect] = PdfArray.FromRectangle(rect);
            widget[PdfName.Parent] = reference;
            widget.Set(PdfName.F, (int)AnnotationFlags.Print);
            PdfDictionary mk = CreateMk(borderColor, background);
            mk[PdfName.Get("CA")] = new PdfString("l");
            widget[PdfName.MK] = mk;
            SetBorderWidth(widget, borderWidth);
            // Each widget's on state is named by its option's export value, which is the value the
            // group reports when that widget is chosen.
            AppearanceGenerator.CheckBoxStates(this, widget, value, 'l');
            kids.Add(page.AddAnnotation(widget).Reference);
        }
        AddRootField(reference);
        PdfRadioButtonGroup group = (PdfRadioButtonGroup) GetField(name);
        // A null selection leaves every option off.
        group.Value = selected;
        return group;
    }

    /// <summary>Adds a combo box, optionally editable.</summary>
    public PdfChoiceField AddComboBox(PdfPage page, string name, PdfRectangle rect, IEnumerable<string> options, string selected = null,
                                      bool editable = false, PdfColor? border = null, PdfColor? background = null,
                                      double borderWidth = 1) =>
        AddChoice(page, name, rect, options, selected, editable ? FieldFlags.Combo | FieldFlags.Edit : FieldFlags.Combo,
                  border, background, borderWidth);

    /// <summary>Adds a list box, optionally allowing several selected options.</summary>
    public PdfChoiceField AddListBox(PdfPage page, string name, PdfRectangle rect, IEnumerable<string> options, string selected = null,
                                     bool multiSelect = false, PdfColor? border = null, PdfColor? background = null,
                                     double borderWidth = 1) =>
        AddChoice(page, name, rect, options, selected, multiSelect ? FieldFlags.MultiSelect : default,
                  border, background, borderWidth);

    /// <summary>Adds a choice field with the specified flags.</summary>
    private PdfChoiceField AddChoice(PdfPage page, string name, PdfRectangle rect, IEnumerable<string> options, string selected,
                                     FieldFlags flags, PdfColor? border, PdfColor? background, double borderWidth) {
        PdfColor? borderColor = BorderColor(border, borderWidth);
        EnsureDefaultFont("Helv", PdfStandardFont.Helvetica);
        PdfDictionary widget = NewWidgetField(page, name, rect, "Ch");
        widget[PdfName.DA] = new PdfString("/Helv 0 Tf 0 g");
        widget.Set(PdfName.Ff, (int) flags);
        widget[PdfName.Opt] = new PdfArray(options.Select(o => new PdfString(o)));
        widget[PdfName.MK] = CreateMk(borderColor, background);
        SetBorderWidth(widget, borderWidth);
        PdfChoiceField field = (PdfChoiceField) GetField(name);
        // Setting a value builds the appearance too; with no selection the appearance is built
        // directly so the options still show.
        if (selected != null)
            field.Value = selected;
        else
            field.RegenerateAppearance();
        return field;
    }

    /// <summary>Adds an unsigned signature field.</summary>
    public PdfSignatureField AddSignatureField(PdfPage page, string name, PdfRectangle rect) {
        PdfDictionary widget = NewWidgetField(page, name, rect, "Sig");
        // The print flag is combined with the locked flag, so viewers keep the field from being
        // moved or deleted.
        widget.Set(PdfName.F, (int)(AnnotationFlags.Print | AnnotationFlags.Locked));
        // A zero or negative size gets no appearance at all, since an XObject with an empty box
        // would have no use.
        if (rect.Width > 0 && rect.Height > 0) {
            // an empty normal appearance
            PdfFormXObject appearance = new(Document, new PdfRectangle(0, 0, rect.Width, rect.Height));
            // The empty stream gives viewers an appearance to show for an unsigned field instead
            // of one they would make up.
            appearance.Stream.SetBytes(Array.Empty<byte>(), true);
            widget[PdfName.AP] = new PdfDictionary { [PdfName.N] = appearance.Reference };
        }
        return (PdfSignatureField) GetField(name);
    }

    /// <summary>Removes a field and its widgets from the form and the pages.</summary>
    public void RemoveField(PdfFormField field) {
        foreach (PdfWidget widget in field.Widgets)
            widget.Page?.RemoveAnnotation(new PdfAnnotation(widget.Dictionary, null));
        RemoveFromTree(field.Dictionary);
        _fields = null;
    }

    /// <summary>Removes a node from the field tree, and its parent when that is left without kids.</summary>
    private void RemoveFromTree(PdfDictionary node) {
        PdfDictionary parent = node.GetDictionary(PdfName.Parent);
        PdfArray siblings = parent?.GetArray(PdfName.Kids) ?? Dictionary.GetArray(PdfName.Fields);
        if (siblings == null)
            return;
        // The loop runs backwards so removals do not shift the entries still to be checked; every
        // entry that resolves to the node is removed, duplicates included.
        for (int i = siblings.Count - 1; i >= 0; i--)
            if (ReferenceEquals(siblings[i].Resolve(), node))
                siblings.RemoveAt(i);
        // Parents left with no kids are removed up the tree, while an empty /Fields at the top is
        // kept.
        if (parent != null && siblings.Count == 0)
            RemoveFromTree(parent);
    }

    /// <summary>
    /// Draws the appearances of the fields (all fields by default) into the page content and
    /// removes the fields; the AcroForm itself goes when no field is left.
    /// </summary>
    public void Flatten(IEnumerable<PdfFormField> fields = null) {
        // The list is copied first because removing fields changes the tree the cached Fields list
        // was built from.
        foreach (PdfFormField field in (fields ?? Fields).ToList()) {
            foreach (PdfWidget widget in field.Widgets) {
                // A widget on no page has nowhere to draw, and it also has no annotation to
                // remove.
                if (widget.Page == null)
                    continue;
                // Hidden widgets are removed without being drawn, so flattening does not make them
                // show.
                if (!widget.IsHidden)
                    DrawAppearance(widget.Page, widget.Dictionary);
                widget.Page.RemoveAnnotation(new PdfAnnotation(widget.Dictionary, null));
            }
            RemoveFromTree(field.Dictionary);
        }
        _fields = null;
        // When the last field goes the whole AcroForm is dropped from the catalog, so a document
        // with no fields carries no empty form.
        if (Dictionary.GetArray(PdfName.Fields) is not { Count: > 0 })
            Document.Catalog.Remove(PdfName.AcroForm);
    }

    /// <summary>Draws the normal appearance of an annotation into the page content, fitted to its rectangle.</summary>
    internal static void DrawAppearance(PdfPage page, PdfDictionary annotation) {
        PdfObject normal = annotation.GetDictionary(PdfName.AP)?.Get(PdfName.N);
        // a dictionary of appearance states: the one named by /AS
        if (normal is PdfDictionary states and not PdfStream) {
            PdfName state = annotation.GetName(PdfName.AS);
            normal = state != null ? states.Get(state) : null;
        }
        if (normal is not PdfStream stream || annotation.GetRectangle(PdfName.Rect) is not { } rect)
            return;
        // An empty or inverted box cannot be mapped onto the rectangle and would cause a divide by
        // zero.
        if (stream.GetRectangle(PdfName.BBox) is not { } bbox || bbox.Width <= 0 || bbox.Height <= 0)
            return;

        PdfArray matrixArray = stream.GetArray(PdfName.Get("Matrix"));
        Matrix matrix = matrixArray != null && matrixArray.Count == 6
            ? new Matrix(matrixArray.GetDouble(0, 0), matrixArray.GetDouble(1, 0), matrixArray.GetDouble(2, 0),
                         matrixArray.GetDouble(3, 0), matrixArray.GetDouble(4, 0), matrixArray.GetDouble(5, 0))
            : Matrix.Identity;
        // the bounding box as transformed by the form matrix, then mapped onto the annotation rectangle
        (double X, double Y)[] corners = {
            matrix.Transform(bbox.Left, bbox.Bottom), matrix.Transform(bbox.Right, bbox.Bottom),
            matrix.Transform(bbox.Left, bbox.Top), matrix.Transform(bbox.Right, bbox.Top)
        };
        double minX = corners.Min(c => c.X);
        double minY = corners.Min(c => c.Y);
        double maxX = corners.Max(c => c.X);
        double maxY = corners.Max(c => c.Y);
        // The box bounds after the matrix are stretched onto /Rect. For example, a box 0 0 50 20
        // with identity matrix on a rect 100 200 200 240 gives scale 2 by 2 and offset 100, 200.
        double scaleX = maxX - minX == 0 ? 1 : rect.Width / (maxX - minX);
        double scaleY = maxY - minY == 0 ? 1 : rect.Height / (maxY - minY);

        // An appearance stream that is not yet indirect is registered so the page's resources can
        // refer to it.
        PdfReference reference = page.Document.GetReference(stream) ?? page.Document.AddObject(stream);
        PdfName resource = page.AddResource(PdfName.XObject, reference, "Fm");
        StringBuilder content = new();
        content.Append("q ")
            .Append(string.Join(' ', new[] { scaleX, 0, 0, scaleY, rect.Left - minX * scaleX, rect.Bottom - minY * scaleY }
                .Select(v => PdfNumber.FormatReal(v))))
            .Append(" cm /").Append(resource.Value).Append(" Do Q\n");
        // The drawing is wrapped in q ... Q so the cm transform does not leak into content that
        // follows.
        page.AppendContent(Encoding.ASCII.GetBytes(content.ToString()), true, true);
    }

    /// <summary>The AcroForm fields rendered as an XML Forms Data Format (XFDF) package:
    /// each part of a field's dotted name is a nested &lt;field&gt; element, holding a
    /// &lt;value&gt; element per value; push buttons and signature fields are left out.</summary>
    public string ExportXfdf(string pdfFileName = null) {
        // Elements are matched by name under each parent, so "a.b" and "a.c" share one "a"
        // element.
        static XElement Node(XElement parent, XNamespace ns, string[] path) {
            foreach (string part in path) {
                XElement child = parent.Elements(ns + "field")
                    .FirstOrDefault(n => (string) n.Attribute("name") == part);
                if (child == null)
                    parent.Add(child = new XElement(ns + "field", new XAttribute("name", part)));
                parent = child;
            }
            return parent;
        }

        XNamespace ns = XfdfNamespace;
        XElement fields = new(ns + "fields");
        foreach ((string name, List<string> values) in ExportableValues()) {
            XElement node = Node(fields, ns, name.Split('.'));
            node.Add(values.Select(v => new XElement(ns + "value", v)));
        }
        // xml:space="preserve" keeps leading and trailing spaces in values when another reader
        // loads the file.
        XElement xfdf = new(ns + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"));
        if (pdfFileName != null)
            xfdf.Add(new XElement(ns + "f", new XAttribute("href", pdfFileName)));
        xfdf.Add(fields);
        StringBuilder sb = new();
        // The UTF-8 string writer makes the declaration say UTF-8, though the result is a .NET
        // string.
        using (XmlWriter xmlWriter = XmlWriter.Create(new StringWriterUtf8(sb), new XmlWriterSettings {
            Indent = true,
            Encoding = Encoding.UTF8
        }))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), xfdf).Save(xmlWriter);
        return sb.ToString();
    }

    /// <summary>Fills the fields from an XML Forms Data Format (XFDF) package; unknown fields
    /// and values that cannot be applied are reported rather than failing.</summary>
    /// <exception cref="PdfException">The data is not well-formed XML, or not an XFDF package.</exception>
    public FormDataImportResult ImportXfdf(string xfdf) {
        ArgumentNullException.ThrowIfNull(xfdf);
        XDocument document;
        try {
            using StringReader text = new(xfdf);
            using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            document = XDocument.Load(reader);
        } catch (XmlException e) {
            throw new PdfException("The form data is not well-formed XML: " + e.Message, e);
        }
        // Only local names are compared here and below, so files with or without the XFDF
        // namespace are both read.
        if (document.Root?.Name.LocalName != "xfdf")
            throw new PdfException("The form data is not XFDF (root element 'xfdf' expected).");

        List<(string, List<string>)> data = new();
        // A field's value elements are its own; its children are addressed by their own name.
        void Collect(XElement element, string prefix) {
            foreach (XElement field in element.Elements().Where(e => e.Name.LocalName == "field")) {
                string name = prefix + (string) field.Attribute("name");
                List<string> values = field.Elements().Where(e => e.Name.LocalName == "value").Select(e => e.Value).ToList();
                // A field with no value elements is skipped but its children are still read; a
                // value element set to "" is kept as an empty value.
                if (values.Count > 0)
                    data.Add((name, values));
                Collect(field, name + ".");
            }
        }
        foreach (XElement fields in document.Root.Elements().Where(e => e.Name.LocalName == "fields"))
            Collect(fields, "");
        return Import(data);
    }

    /// <summary>Fills the fields from an XML Forms Data Format (XFDF) package in a stream.</summary>
    /// <exception cref="PdfException">The data is not well-formed XML, or not an XFDF package.</exception>
    public FormDataImportResult ImportXfdf(Stream xfdf) {
        ArgumentNullException.ThrowIfNull(xfdf);
        using StreamReader reader = new(xfdf, Encoding.UTF8, true, -1, true);
        return ImportXfdf(reader.ReadToEnd());
    }

    // A StringWriter that reports UTF-8, so that the XML declaration written through it
    // states UTF-8.
    private sealed class StringWriterUtf8(StringBuilder sb) : StringWriter(sb) {
        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>The AcroForm fields rendered as a Forms Data Format (FDF) file: each field is
    /// a dictionary nested by its dotted name with /V holding the values; push buttons and
    /// signature fields are left out.</summary>
    public byte[] ExportFdf(string pdfFileName = null) {
        PdfDictionary GetFdfNode(PdfArray top, Dictionary<string, PdfDictionary> byPath, string fullName) {
            PdfDictionary node = null;
            string path = "";
            foreach (string part in fullName.Split('.')) {
                path = path.Length == 0 ? part : path + "." + part;
                if (!byPath.TryGetValue(path, out PdfDictionary child)) {
                    child = new PdfDictionary();
                    child.SetText(PdfName.T, part);
                    if (node == null) {
                        top.Add(child);
                    } else {
                        if (node.GetArray(PdfName.Kids) is not { } kids)
                            node[PdfName.Kids] = kids = new PdfArray();
                        kids.Add(child);
                    }
                    byPath[path] = child;
                }
                node = child;
            }
            return node;
        }

        PdfArray fields = new();
        Dictionary<string, PdfDictionary> byPath = new(StringComparer.Ordinal);
        foreach ((string name, List<string> values) in ExportableValues()) {
            PdfDictionary node = GetFdfNode(fields, byPath, name);
            // Check boxes and radio groups write their state as a name, the way the PDF itself
            // stores /V for buttons; only the first value is used.
            node[PdfName.V] = GetField(name) is PdfCheckBox or PdfRadioButtonGroup
                ? PdfName.Get(values[0])
                : values.Count == 1 ? new PdfString(values[0]) : new PdfArray(values.Select(v => new PdfString(v)));
        }
        PdfDictionary fdf = new();
        fdf[PdfName.Fields] = fields;
        if (pdfFileName != null)
            fdf.SetText(PdfName.F, pdfFileName);
        PdfDictionary catalog = new();
        catalog[PdfName.Get("FDF")] = fdf;

        using MemoryStream stream = new();
        PdfOutput output = new(stream, 0);
        // The comment line of four bytes above 127 marks the file as binary for tools that check
        // for it.
        output.Write("%FDF-1.2\n%").Write([0xE2, 0xE3, 0xCF, 0xD3]).Write("\n");
        new PdfObjectSerializer().WriteIndirect(output, 1, 0, catalog);
        output.Write("trailer\n<< /Root 1 0 R >>\n%%EOF\n");
        return stream.ToArray();
    }

    /// <summary>Fills the fields from a Forms Data Format (FDF) data file; unknown fields and
    /// values that cannot be applied are reported rather than failing.</summary>
    /// <exception cref="PdfException">The data is not an FDF file.</exception>
    public FormDataImportResult ImportFdf(byte[] fdf) {
        ArgumentNullException.ThrowIfNull(fdf);
        // The header check runs before parsing so that text or XFDF data passed here fails with a
        // clear message.
        if (fdf.Length < 5 || Encoding.ASCII.GetString(fdf, 0, 5) != "%FDF-")
            throw new PdfException("The form data is not FDF (header %FDF- expected).");

        FdfFile file = FdfFile.Parse(fdf);
        List<(string, List<string>)> data = new();
        // /V may sit on any node of the tree; export writes it on the terminal nodes.
        void Collect(PdfArray fields, string prefix, int depth) {
            if (fields == null || depth > 32)
                return;
            foreach (PdfDictionary field in fields.Select(o => o.Resolve()).OfType<PdfDictionary>()) {
                string t = field.GetText(PdfName.T);
                // A node without /T takes its parent's name, so a /V on it applies to the parent
                // field.
                string name = t == null ? prefix.TrimEnd('.') : prefix + t;
                List<string> values = field.Get(PdfName.V)?.Resolve() switch {
                    null => null,
                    PdfString value => [value.Text],
                    PdfName value => [value.Value],
                    PdfArray value => value.Select(o => o.Resolve() switch {
                        PdfString s => s.Text,
                        PdfName n => n.Value,
                        _ => null
                    }).OfType<string>().ToList(),
                    _ => null
                };
                // Values with no name, as at the top without /T, cannot be matched to a field and
                // are left out.
                if (values != null && name.Length > 0)
                    data.Add((name, values));
                Collect(field.GetArray(PdfName.Kids), name.Length > 0 ? name + "." : "", depth + 1);
            }
        }
        Collect(file.Fields, "", 0);
        return Import(data);
    }

    // values that check a check box whose own on value differs
    private static readonly string[] CheckedWords = ["yes", "on", "true", "1", "x"];

    /// <summary>The values to export per fully qualified name, from the first field of each
    /// name; push buttons, signature fields and fields without a value are left out.</summary>
    private IEnumerable<(string name, List<string> values)> ExportableValues() {
        // Names that repeat are written once, from the first field in tree order, the same rule
        // GetValues uses.
        foreach (PdfFormField field in Fields.GroupBy(f => f.FullName, StringComparer.Ordinal).Select(g => g.First())) {
            List<string> values = field switch {
                PdfPushButton or PdfSignatureField => null, // button captions are appearance resources; signatures are not data
                PdfChoiceField choice => choice.SelectedValues.Count > 0 ? choice.SelectedValues.ToList() : null,
                _ => field.Value != null ? [field.Value] : null
            };
            if (values != null)
                yield return (field.FullName, values);
        }
    }

    /// <summary>Shared import for the XFDF and FDF readers: looks each field up by name and
    /// sets its value, collecting unknown names and errors.</summary>
    private FormDataImportResult Import(List<(string name, List<string> values)> data) {
        int setCount = 0;
        List<string> unknown = new();
        List<string> errors = new();
        foreach ((string name, List<string> values) in data) {
            if (GetField(name) is not { } field) {
                unknown.Add(name);
                continue;
            }
            try {
                switch (field) {
                    case PdfPushButton or PdfSignatureField:
                        errors.Add(name + ": " + field.GetType().Name + " has no value");
                        continue;
                    case PdfChoiceField choice:
                        choice.SetSelection(values);
                        break;
                    // A common word for checked is turned into the box's own on value; a word
                    // equal to that on value goes through the default branch as a plain value.
                    case PdfCheckBox check when values[0] != check.OnValue && CheckedWords.Contains(values[0].ToLowerInvariant()):
                        // a common word for checked instead of the box's own on value
                        check.IsChecked = true;
                        break;
                    default:
                        field.Value = values[0];
                        break;
                }
                setCount++;
            } catch (Exception e) when (e is ArgumentException or NotSupportedException) {
                errors.Add(name + ": " + e.Message);
            }
        }
        // FieldsSet counts fields set, not names read, so a name repeated in the data is counted
        // each time.
        return new FormDataImportResult {FieldsSet = setCount, UnknownFields = unknown, Errors = errors};
    }

    /// <summary>An FDF data file parsed with regular PDF object syntax – it shares the
    /// document's syntax but none of its fixed structures.</summary>
    private sealed class FdfFile : IPdfObjectResolver {
        private readonly Dictionary<int, PdfObject> _objects = new();
        public PdfArray Fields { get; private set; }
        public PdfObject ResolveReference(PdfReference reference) => _objects.GetValueOrDefault(reference.ObjectNumber);

        /// <summary>Parses the objects of the file.</summary>
        /// <exception cref="PdfException">The file cannot be parsed or does not carry the FDF data dictionary.</exception>
        public static FdfFile Parse(byte[] data) {
            FdfFile file = new();
            try {
                PdfLexer lexer = new(data);
                PdfObjectParser parser = new(lexer, (n, g) => new PdfReference(n, g, file));
                PdfDictionary trailer = null;
                while (lexer.Next()) {
                    if (lexer.IsKeyword("trailer")) {
                        trailer = parser.ParseObject() as PdfDictionary;
                        continue;
                    }
                    // "number generation obj" heads an object; a duplicate number keeps the
                    // later definition
                    if (lexer.Kind != TokenKind.Integer)
                        continue;
                    long number = lexer.IntValue;
                    int tokenPosition = lexer.Position;
                    if (lexer.Next() && lexer.Kind == TokenKind.Integer && lexer.Next() && lexer.IsKeyword("obj")
                            && number is > 0 and < 1_000_000 && file._objects.Count < 100_000) {
                        if (parser.ParseObject() is { } value)
                            file._objects[(int) number] = value;
                    } else {
                        // The lexer is moved back so a token taken as the start of an "obj" header
                        // is read again as an ordinary token.
                        lexer.Position = tokenPosition;
                    }
                }
                PdfDictionary root = trailer?.Get(PdfName.Root)?.Resolve() as PdfDictionary
                    ?? file._objects.Values.OfType<PdfDictionary>().FirstOrDefault(d => d.ContainsKey(PdfName.Get("FDF")));
                if (root?.GetDictionary(PdfName.Get("FDF")) is not { } fdf)
                    throw new PdfException("The FDF data has no /FDF dictionary.");
                file.Fields = fdf.GetArray(PdfName.Fields);
                return file;
            } catch (PdfParseException e) {
                throw new PdfException("The FDF data cannot be parsed: " + e.Message, e);
            }
        }
    }
}
