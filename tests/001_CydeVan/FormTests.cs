/*
 * Creates a form with one field of each kind, then reads, edits and exchanges it as XFDF and as
 * FDF, importing each into a fresh copy and flattening the result. Other tests check how imports
 * report unknown fields and values they cannot apply, how removal and partial flattening work, and
 * how kids under a parent field take its type and are exchanged under dotted names.
 */
using System.Text;
using CydeVan;
using CydeVan.Forms;
using CydeVan.Objects;
using Xunit;

namespace Tests.CydeVanLibrary;

public class FormTests
{
    /// <summary>
    /// Returns saved bytes so each test opens its own fresh copy of the form.
    /// </summary>
    private static byte[] NewForm()
    {
        using var doc = PdfDocument.Create();
        var page = doc.AddPage();
        var form = doc.GetOrCreateForm();
        form.AddTextField(page, "name", new PdfRectangle(72, 700, 300, 720), "Alice");
        form.AddTextField(page, "notes", new PdfRectangle(72, 600, 300, 680), "line one\nline two", 10, multiline: true);
        form.AddCheckBox(page, "agree", new PdfRectangle(72, 560, 90, 578), true);
        form.AddRadioGroup(page, "size", [("S", new PdfRectangle(72, 520, 90, 538)), ("M", new PdfRectangle(100, 520, 118, 538))], "M");
        form.AddComboBox(page, "country", new PdfRectangle(72, 480, 200, 500), ["DE", "FR", "IT"], "FR");
        form.AddListBox(page, "colors", new PdfRectangle(72, 400, 200, 470), ["red", "green", "blue"], "green", multiSelect: true);
        form.AddPushButton(page, "go", new PdfRectangle(250, 400, 320, 420), caption: "Go");
        form.AddSignatureField(page, "sig", new PdfRectangle(350, 400, 500, 450));
        return doc.ToArray();
    }

    [Fact]
    public void FormIsCreatedReadFilledExchangedAsXfdfAndFdfAndFlattened()
    {
        byte[] pdf = NewForm();
        string xfdf;
        byte[] fdf;
        using (var doc = PdfDocument.Open(pdf))
        {
            var form = doc.GetForm()!;
            // Fields are listed in creation order. The checked box reads Yes, the radio group
            // reads its chosen export value and the multi-select list reads its first selection.
            // The push button and the signature field read empty.
            Assert.Equal(["PdfTextField name=Alice", "PdfTextField notes=line one\nline two", "PdfCheckBox agree=Yes", "PdfRadioButtonGroup size=M",
                "PdfChoiceField country=FR", "PdfChoiceField colors=green", "PdfPushButton go=", "PdfSignatureField sig="],
                form.Fields.Select(f => $"{f.GetType().Name} {f.FullName}={f.Value}"));
            form.SetValue("name", "Bob");
            form.GetField<PdfCheckBox>("agree")!.IsChecked = false;
            form.SetValue("size", "S");
            form.GetField<PdfChoiceField>("colors")!.SetSelection(["red", "blue"]);
            // Both exports are taken after the edits, so they carry the changed values.
            xfdf = form.ExportXfdf("form.pdf");
            fdf = form.ExportFdf("form.pdf");
        }
        foreach (bool useXfdf in new[] { true, false })
        {
            using var doc = PdfDocument.Open(pdf);
            var form = doc.GetForm()!;
            var result = useXfdf ? form.ImportXfdf(xfdf) : form.ImportFdf(fdf);
            // Six fields are set from the exported values, which covers every field except the
            // push button and the signature field.
            Assert.Equal((6, 0, 0), (result.FieldsSet, result.UnknownFields.Count, result.Errors.Count));
            // The unchecked box reads Off.
            Assert.Equal(("Bob", "Off", "S"), (form.GetField("name")!.Value, form.GetField("agree")!.Value, form.GetField("size")!.Value));
            Assert.Equal(["red", "blue"], form.GetField<PdfChoiceField>("colors")!.SelectedValues);
            form.Flatten();
            using var flat = PdfDocument.Open(doc.ToArray());
            Assert.Null(flat.GetForm());
            Assert.Empty(flat.GetPage(1).Annotations);
            // Flattening removes the form and every widget. The text fields, the chosen combo
            // value, all three list items and the button caption are drawn as page text.
            Assert.Equal(["Bob", "line one", "line two", "FR", "red", "green", "blue", "Go"], flat.GetPage(1).ExtractText().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    [Fact]
    public void ImportMatchesNestedNamesAndCheckedWordsAndReportsWhatItCannotApply()
    {
        using var doc = PdfDocument.Open(NewForm());
        var form = doc.GetForm()!;
        var result = form.ImportXfdf("""
            <xfdf><fields>
              <field name="agree"><value>on</value></field>
              <field name="country"><value>ES</value></field>
              <field name="go"><value>x</value></field>
              <field name="person"><field name="first"><value>Ann</value></field></field>
              <field name="name"><value>Carl</value></field>
            </fields></xfdf>
            """);
        // "on" is accepted for the check box and stored as Yes, and "Carl" is set. The value ES,
        // which is not among the combo's options, and the value given to the push button become
        // the two errors.
        Assert.Equal(2, result.FieldsSet);
        // A nested field element is matched under its dotted name. No field has that name, so it
        // is reported as unknown.
        Assert.Equal(["person.first"], result.UnknownFields);
        Assert.Equal(2, result.Errors.Count);
        Assert.Equal(("Yes", "FR", "Carl"), (form.GetField("agree")!.Value, form.GetField("country")!.Value, form.GetField("name")!.Value));
        // Malformed XFDF throws. FDF import also throws when given XFDF bytes.
        Assert.Throws<PdfException>(() => form.ImportXfdf("<xfdf><fields>"));
        Assert.Throws<PdfException>(() => form.ImportFdf(Encoding.ASCII.GetBytes("<xfdf/>")));
        Assert.Throws<KeyNotFoundException>(() => form.SetValue("missing", "x"));
        // The radio group accepts only its own export values, S and M.
        Assert.Throws<ArgumentException>(() => form.SetValue("size", "XL"));

        form.RemoveField(form.GetField("notes")!);
        form.Flatten([form.GetField("name")!]);
        Assert.Equal(["agree", "size", "country", "colors", "go", "sig"], form.Fields.Select(f => f.FullName));
        // The six remaining fields have seven widgets, because the radio group has one widget per
        // button.
        Assert.Equal(7, doc.GetPage(1).Annotations.Count(a => a.Subtype == "Widget"));
        // Only the flattened name field is now page text.
        Assert.Equal("Carl", doc.GetPage(1).ExtractText().Trim());
    }

    [Fact]
    public void FieldsBelowAParentFieldTakeItsTypeAndAreExchangedUnderTheirDottedNames()
    {
        byte[] pdf;
        using (var doc = PdfDocument.Create())
        {
            var page = doc.AddPage();
            var form = doc.GetOrCreateForm();
            // The parent holds the field type, its partial name and the default appearance, while
            // each kid is a widget with its own partial name and value.
            var parent = new PdfDictionary { [PdfName.FT] = PdfName.Get("Tx"), [PdfName.T] = new PdfString("person"), [PdfName.DA] = new PdfString("/Helv 10 Tf 0 g") };
            var parentReference = doc.AddObject(parent);
            parent[PdfName.Kids] = new PdfArray(new[] { "first", "last" }.Select(name => (PdfObject)page.AddAnnotation(new PdfDictionary
            {
                [PdfName.Subtype] = PdfName.Widget, [PdfName.Parent] = parentReference, [PdfName.T] = new PdfString(name),
                [PdfName.V] = new PdfString(name == "first" ? "Ann" : "Lee"), [PdfName.Rect] = PdfArray.FromNumbers(72, name == "first" ? 700 : 650, 300, name == "first" ? 720 : 670),
            }).Reference));
            // Only the parent is listed in the form's Fields array. Its kids are reached through
            // Kids.
            form.Dictionary.GetArray(PdfName.Fields)!.Add(parentReference);
            pdf = doc.ToArray();
        }
        using var saved = PdfDocument.Open(pdf);
        var fields = saved.GetForm()!;
        // Each kid takes the parent's Tx type and a full name made of the parent and kid names
        // joined by a dot.
        Assert.Equal(["PdfTextField person.first=Ann", "PdfTextField person.last=Lee"], fields.Fields.Select(f => $"{f.GetType().Name} {f.FullName}={f.Value}"));
        string xfdf = fields.ExportXfdf();
        var first = System.Xml.Linq.XDocument.Parse(xfdf).Descendants().Single(e => (string?)e.Attribute("name") == "first");
        // XFDF nests the kid's element inside an element named after the parent.
        Assert.Equal("person", (string?)first.Parent!.Attribute("name"));
        byte[] fdf = fields.ExportFdf();
        fields.SetValue("person.first", "Max");
        fields.SetValue("person.last", "Moe");
        // Importing the FDF exported before the edits sets both kids back to their exported
        // values.
        Assert.Equal(2, fields.ImportFdf(fdf).FieldsSet);
        Assert.Equal("Ann Lee", $"{fields.GetField("person.first")!.Value} {fields.GetField("person.last")!.Value}");
        fields.SetValue("person.first", "Max");
        Assert.Equal(2, fields.ImportXfdf(xfdf).FieldsSet);
        Assert.Equal("Ann", fields.GetField("person.first")!.Value);
    }
}
