/*
 * Opens, edits and saves PDF files for a desktop viewer, so that each edit reads one file and
 * writes a new one. Most editing methods pass a lambda to Modify, which opens the source, runs the
 * lambda and only then creates the output file. Pages are chosen by a zero-based index that
 * becomes GetPage(index + 1). Positions arrive as fractions of the visible page, with the origin
 * at the top left. Position converts them into page space, taking the page rotation into account,
 * and ViewRect converts back. A Widget returned by ReadWidgets stores the annotation's index on
 * its page, and SetWidgetValue and MoveWidget use that index to find the annotation again, so the
 * file must be unchanged between the read and the write.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Forms;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.IO;
using CydeVan.Objects;
using CydeVan.Redaction;
using CydeVan.Security;
using CydeVan.Signatures;

namespace PdfStudioPro;

internal static class ProfessionalPdf
{
    /// <summary>
    /// The output stream is created only after the action returns, so an exception thrown inside
    /// the action leaves no output file. FileMode.CreateNew throws if the output path already
    /// exists, which also rules out overwriting the source.
    /// </summary>
    internal static void Modify(string source, string output, Action<PdfDocument> action, string? secret = null, PdfSaveOptions? options = null)
    {
        using var document = PdfDocument.Open(source, secret);
        action(document);
        using var target = new FileStream(output, FileMode.CreateNew);
        document.Save(target, options);
    }

    /// <summary>
    /// Converts both corners and then takes the minima and maxima, because a rotation of 90, 180 or
    /// 270 degrees can swap which corner is left or bottom. The result is therefore always ordered.
    /// </summary>
    internal static PdfRectangle Position(PdfPage page, Rect area)
    {
        var topLeft = Position(page, area.TopLeft);
        var bottomRight = Position(page, area.BottomRight);
        return new(
            Math.Min(topLeft.X, bottomRight.X),
            Math.Min(topLeft.Y, bottomRight.Y),
            Math.Max(topLeft.X, bottomRight.X),
            Math.Max(topLeft.Y, bottomRight.Y));
    }

    /// <summary>
    /// Maps a fraction of the displayed page (0 to 1, y pointing down) to page units inside the
    /// CropBox. The rotation is normalised into 0 to 359 first, so -90 becomes (-90 + 360) % 360 =
    /// 270. Rotations that are not 0, 90, 180 or 270 fall through to the unrotated case. Example at
    /// rotation 0 with a CropBox of 0,0,600,800: the point (0.5, 0.25) maps to x = 300 and y = 800
    /// - 200 = 600.
    /// </summary>
    internal static Point Position(PdfPage page, Point point)
    {
        var box = page.CropBox;
        var x = point.X;
        var y = point.Y;
        return ((page.Rotation % 360 + 360) % 360) switch
        {
            90 => new Point(box.Left + y * box.Width, box.Bottom + x * box.Height),
            180 => new Point(box.Right - x * box.Width, box.Bottom + y * box.Height),
            270 => new Point(box.Right - y * box.Width, box.Top - x * box.Height),
            _ => new Point(box.Left + x * box.Width, box.Top - y * box.Height),
        };
    }

    /// <summary>
    /// Loads the single image file and delegates to the overload below with no extra angle and the
    /// aspect ratio kept.
    /// </summary>
    internal static void InsertImage(string source, string output, int index, Rect area, string image)
        => InsertImage(source, output, index, area, ImageFiles.Load([image])[0]);

    internal static void InsertImage(string source, string output, int index, Rect area, BitmapSource pixels, double angle = 0, bool stretch = false)
    {
        // The image is encoded once, outside the edit lambda, and drawn from the PNG bytes.
        var picture = PdfImage.FromBytes(ImageFiles.EncodePng(pixels));
        Modify(source, output, document =>
        {
            var page = document.GetPage(index + 1);
            var rectangle = Position(page, area);
            var width = rectangle.Width;
            var height = rectangle.Height;
            // The SaveState and RestoreState pair keeps the translation and rotation from
            // affecting anything drawn on the canvas afterwards.
            using var canvas = page.GetCanvas();
            canvas.SaveState();
            // Moves the origin to the centre of the target rectangle, so the rotation turns the
            // image about that centre.
            canvas.Translate(rectangle.Left + width / 2, rectangle.Bottom + height / 2);
            canvas.Rotate(page.Rotation - angle);
            // After a rotation of 90 or 270 degrees, the image's own width lies along the page's
            // vertical axis, so the two target sizes are swapped.
            if (page.Rotation % 180 != 0)
            {
                (width, height) = (height, width);
            }

            // Fits the image inside the box without distortion. Example: a 200 by 100 box and a
            // 400 by 400 pixel image give a ratio of min(0.5, 0.25) = 0.25, which draws the image
            // at 100 by 100.
            if (!stretch)
            {
                var ratio = Math.Min(width / pixels.PixelWidth, height / pixels.PixelHeight);
                width = pixels.PixelWidth * ratio;
                height = pixels.PixelHeight * ratio;
            }

            canvas.DrawImage(picture, -width / 2, -height / 2, width, height);
            canvas.RestoreState();
        });
    }

    /// <summary>
    /// Builds the UI view of a field. Options are null for free-text fields and editable combo
    /// boxes, where any value may be typed.
    /// </summary>
    private static FormField DescribeField(PdfFormField field)
    {
        // A checkbox offers Off and its own on value. A radio group offers its option names. A
        // fixed choice list offers its export values, not its display texts.
        var options = field switch
        {
            PdfCheckBox checkbox => new[] { "Off", checkbox.OnValue },
            PdfRadioButtonGroup group => group.Options.ToArray(),
            PdfChoiceField choice when !choice.IsEditable => choice.Options.Select(option => option.Export).ToArray(),
            _ => null,
        };
        // Any field type other than text, checkbox, radio group and choice, such as a signature
        // field, is reported as read-only even when its flag is clear. MaxLength stays 0 for
        // non-text fields.
        return new FormField(
            field.FullName,
            field.Value,
            options,
            field.ReadOnly || field is not (PdfTextField or PdfCheckBox or PdfRadioButtonGroup or PdfChoiceField),
            field.ToolTip,
            (field as PdfTextField)?.MaxLength ?? 0,
            (field as PdfTextField)?.Multiline == true);
    }

    /// <summary>
    /// Returns an empty array when the document has no form.
    /// </summary>
    internal static FormField[] ReadFields(string source, string? secret = null)
    {
        using var doc = PdfDocument.Open(source, secret);
        return doc.GetForm()?.Fields.Select(DescribeField).ToArray() ?? [];
    }

    internal sealed record FormField(
        string Name,
        string? Value,
        string[]? Options,
        bool ReadOnly,
        string? Label = null,
        int MaxLength = 0,
        bool Multiline = false);

    /// <summary>
    /// AnnotationIndex counts every annotation on the page, including the ones ReadWidgets skips,
    /// so it stays usable as an index into page.Annotations.
    /// </summary>
    internal sealed record Widget(int AnnotationIndex, FormField Field, Rect Bounds, string? OnState, bool IsCheckbox);

    internal static Widget[] ReadWidgets(string path, int index, string? password)
    {
        using var document = PdfDocument.Open(path, password);
        var form = document.GetForm();
        if (form == null)
        {
            return [];
        }

        var page = document.GetPage(index + 1);
        var result = new List<Widget>();
        var annotations = page.Annotations;
        // Pairs every widget with its field and keys the pairs by the identity of the widget
        // dictionary. Page annotations are matched to fields by the same dictionary object, not by
        // value.
        var fields = form.Fields
            .SelectMany(field => field.Widgets.Select(widget => (field, widget)))
            .ToLookup(item => (object)item.widget.Dictionary, ReferenceEqualityComparer.Instance);
        for (var i = 0; i < annotations.Count; i++)
        {
            var annotation = annotations[i];
            // The flag mask covers Invisible (1), Hidden (2) and NoView (32). Widgets with any of
            // these are not offered for editing.
            if (annotation.Subtype != "Widget" || (annotation.Dictionary.GetInt(PdfName.F, 0) & (int)(AnnotationFlags.Invisible | AnnotationFlags.Hidden | AnnotationFlags.NoView)) != 0)
            {
                continue;
            }

            var rectangle = annotation.Dictionary.GetRectangle(PdfName.Rect);
            if (rectangle == null)
            {
                continue;
            }

            // An annotation that no form field claims yields a default tuple whose field is null,
            // and that annotation is skipped.
            var match = fields[annotation.Dictionary].FirstOrDefault();
            if (match.field == null)
            {
                continue;
            }

            var bounds = ViewRect(page, rectangle.Value);
            // Checkbox and radio widgets carry the export name that turns that particular widget
            // on. A checkbox falls back to the field's on value. Other field kinds get null.
            var state = match.field is PdfCheckBox checkbox
                ? match.widget.OnStates.FirstOrDefault() ?? checkbox.OnValue
                : match.field is PdfRadioButtonGroup ? match.widget.OnStates.FirstOrDefault() : null;
            var description = DescribeField(match.field);
            if (state != null)
            {
                // For on/off widgets, the value shown is the widget's own appearance state when it
                // has one, so each radio button reports whether it alone is selected.
                description = description with { Value = match.widget.AppearanceState ?? match.field.Value };
            }

            // Widgets that lie entirely outside the CropBox, or that have zero size after
            // clipping, are left out.
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                result.Add(new Widget(i, description, bounds, state, match.field is PdfCheckBox));
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns the zero-based pages whose display changed. When the field has several widgets, this
    /// covers every page holding one of them, plus the page that was edited.
    /// </summary>
    internal static int[] SetWidgetValue(string source, string output, int page, Widget widget, string? value)
    {
        // The lambda below may reassign this local, and the returned value is read after Modify
        // has finished.
        var affected = new[] { page };
        Modify(source, output, doc =>
        {
            var annotation = doc.GetPage(page + 1).Annotations[widget.AnnotationIndex];
            var field = doc.GetForm()?.Fields.FirstOrDefault(candidate
                => candidate.Widgets.Any(item => ReferenceEquals(item.Dictionary, annotation.Dictionary)));
            // Also throws when the field became read-only, or is of a kind that DescribeField
            // treats as read-only.
            if (field == null || DescribeField(field).ReadOnly)
            {
                throw new InvalidOperationException(UiText.Get("Il campo non è più disponibile."));
            }

            if (field.Widgets.Count > 1)
            {
                // Page references are compared, not page objects. Widgets without a page reference
                // are ignored.
                var pages = field.Widgets.Select(item => item.Page?.Reference).Where(reference => reference != null).ToHashSet()!;
                affected = Enumerable.Range(0, doc.PageCount)
                    .Where(index => index == page || pages.Contains(doc.GetPage(index + 1).Reference))
                    .ToArray();
            }

            field.Value = value;
            // Unless the RadiosInUnison flag is set, the clicked widget's appearance is switched
            // to the value and every sibling is switched to Off. This way only one button looks
            // selected even when several buttons share an export value. Clearing the group, with
            // null or Off, skips the loop.
            if (field is PdfRadioButtonGroup && value != null
                && value != "Off" && (field.Flags & FieldFlags.RadiosInUnison) == 0)
            {
                foreach (var item in field.Widgets)
                {
                    item.Dictionary[PdfName.AS] = PdfName.Get(ReferenceEquals(item.Dictionary, annotation.Dictionary) ? value : "Off");
                }
            }
        });
        return affected;
    }

    /// <summary>
    /// Inverse of Position: page units become fractions of the displayed page. Example at rotation
    /// 0 with a CropBox of 0,0,600,800: Left 300, Bottom 600, Right 360, Top 640 give the corners
    /// (0.5, 0.25) and (0.6, 0.2), which make the Rect x 0.5, y 0.2, width 0.1, height 0.05.
    /// </summary>
    internal static Rect ViewRect(PdfPage page, PdfRectangle rectangle)
    {
        var box = page.CropBox;
        Point Unrotate(double x, double y) => ((page.Rotation % 360 + 360) % 360) switch
        {
            90 => new Point((y - box.Bottom) / box.Height, (x - box.Left) / box.Width),
            180 => new Point((box.Right - x) / box.Width, (y - box.Bottom) / box.Height),
            270 => new Point((box.Top - y) / box.Height, (box.Right - x) / box.Width),
            _ => new Point((x - box.Left) / box.Width, (box.Top - y) / box.Height),
        };
        var bounds = new Rect(Unrotate(rectangle.Left, rectangle.Bottom), Unrotate(rectangle.Right, rectangle.Top));
        // Clips to the visible page. A rectangle with no overlap becomes Rect.Empty, which
        // ReadWidgets then rejects.
        bounds.Intersect(new Rect(0, 0, 1, 1));
        return bounds;
    }

    /// <summary>
    /// Rewrites only the widget's Rect entry from the new view fractions. The Subtype check guards
    /// against the annotation list having changed since the read.
    /// </summary>
    internal static void MoveWidget(string source, string output, int index, Widget widget, Rect bounds)
        => Modify(source, output, document =>
        {
            var page = document.GetPage(index + 1);
            var annotation = page.Annotations[widget.AnnotationIndex];
            if (annotation.Subtype != "Widget")
            {
                throw new InvalidOperationException("Il campo non è più disponibile.");
            }

            annotation.Dictionary[PdfName.Rect] = PdfArray.FromRectangle(Position(page, bounds));
        });

    /// <summary>
    /// Returns the first broken rule as a message, or null when the input is acceptable. Dots are
    /// refused because PDF uses them to join partial names into a field's full name.
    /// </summary>
    internal static string? FieldRule(string name, string kind, string initial)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('.') || name.Length > 100)
        {
            return "Il nome del campo deve contenere da 1 a 100 caratteri e non può contenere punti.";
        }

        if (kind == "Elenco a discesa")
        {
            // Options are split on semicolons, trimmed, stripped of empty entries and deduplicated
            // by exact case. For example, "a; b;;a" gives 2 options.
            var count = initial.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).Count();
            if (count is < 1 or > 100)
            {
                return "Inserisci da 1 a 100 opzioni separate da punto e virgola.";
            }
        }

        return null;
    }

    /// <summary>
    /// Repeats the FieldRule check before any file is opened, so invalid input never creates an
    /// output file.
    /// </summary>
    internal static void AddField(string source, string output, int index, Rect area, string id, string kind, string initial)
    {
        var rule = FieldRule(id, kind, initial);
        if (rule != null)
        {
            throw new ArgumentException(rule);
        }

        Modify(source, output, document =>
        {
            var page = document.GetPage(index + 1);
            var form = document.GetOrCreateForm();
            // Field names must be unique within the form, and the check runs against the fully
            // loaded document.
            if (form.GetField(id) != null)
            {
                throw new InvalidOperationException("Esiste già un campo con questo nome.");
            }

            var rectangle = Position(page, area);
            var border = PdfColor.Rgb(0.2, 0.4, 0.52);
            var background = PdfColor.Rgb(0.92, 0.96, 0.99);
            switch (kind)
            {
                case "Casella di spunta":
                    form.AddCheckBox(page, id, rectangle, false, border, default(CheckBoxStyle), 1, background);
                    break;
                case "Elenco a discesa":
                    // The same parsing as FieldRule is applied. The first option becomes the
                    // initial selection.
                    var options = initial.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToArray();
                    if (options.Length is < 1 or > 100)
                    {
                        throw new ArgumentException("Inserisci da 1 a 100 opzioni separate da punto e virgola.");
                    }

                    form.AddComboBox(page, id, rectangle, options, options[0], false, border, background, 1);
                    break;
                case "Firma digitale":
                    form.AddSignatureField(page, id, rectangle);
                    break;
                // Any kind without its own case, including unknown labels, becomes a text field
                // prefilled with the initial value.
                default:
                    form.AddTextField(page, id, rectangle, initial, 12, false, border, background);
                    break;
            }
        });
    }

    /// <summary>
    /// Each entry maps a full field name to its new value. Names that are missing, read-only or of
    /// an unsupported kind are skipped silently, and no error is raised.
    /// </summary>
    internal static void UpdateFields(string source, string output, IReadOnlyDictionary<string, string?> changes)
        => Modify(source, output, document =>
        {
            var form = document.GetForm() ?? throw new InvalidOperationException("Il PDF non contiene moduli AcroForm.");
            foreach (var (name, value) in changes)
            {
                var field = form.GetField(name);
                if (field != null && !field.ReadOnly && field is PdfTextField or PdfCheckBox or PdfRadioButtonGroup or PdfChoiceField)
                {
                    field.Value = value;
                }
            }
        });

    /// <summary>
    /// The rules are checked in order and only the first failure is reported. For example, user
    /// "abc123" with owner "abc123" fails on the owner's length before the equality test is
    /// reached.
    /// </summary>
    internal static string? PasswordRule(string user, string owner)
        => user.Length is < 6 or > 100 ? "La password di apertura deve contenere da 6 a 100 caratteri."
        : owner.Length is < 8 or > 100 ? "La password proprietario deve contenere da 8 a 100 caratteri."
        : user == owner ? "Le due password devono essere diverse."
        : null;

    internal static void Encrypt(string source, string output, string user, string owner, bool allowCopy)
    {
        var rule = PasswordRule(user, owner);
        if (rule != null)
        {
            throw new ArgumentException(rule);
        }

        // Without allowCopy, the only permission granted is extraction for accessibility.
        Modify(source, output, document => document.Encrypt(new PdfEncryptionOptions
        {
            UserPassword = user,
            OwnerPassword = owner,
            Algorithm = PdfEncryptionAlgorithm.Aes256,
            Permissions = allowCopy ? PdfPermissions.Default : PdfPermissions.ExtractForAccessibility,
        }));
    }

    /// <summary>
    /// The owner password is passed as the opening secret. Unless the file is encrypted and owner
    /// access was obtained, the action throws and no output is written.
    /// </summary>
    internal static void Decrypt(string source, string output, string owner)
        => Modify(source, output, document =>
        {
            if (!document.IsEncrypted || !document.IsOwnerAccess)
            {
                throw new InvalidOperationException("È necessaria la password proprietario del PDF.");
            }

            document.RemoveEncryption();
        }, owner);

    internal static void Sign(
        string source, string output, string pfx, string pin, int pageIndex, string reason, string fieldName)
    {
        // EphemeralKeySet keeps the private key in memory instead of persisting it to a key store.
        // The certificate is disposed when the method ends.
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, pin, X509KeyStorageFlags.EphemeralKeySet);
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidOperationException("Il file PFX non contiene una chiave privata.");
        }

        PdfRectangle? rectangle = null;
        // Without a field name, a new visible signature box is placed at x 0.57 to 0.94 and y 0.86
        // to 0.95 of the displayed page, which is near its bottom right. The source is opened only
        // to read that page's geometry.
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            using var document = PdfDocument.Open(source);
            rectangle = Position(document.GetPage(pageIndex + 1), new Rect(0.57, 0.86, 0.37, 0.09));
        }

        // Signing works on the raw source bytes, and the signed result is written to a new file
        // that must not already exist.
        var signed = PdfSigner.Sign(File.ReadAllBytes(source), certificate, new PdfSignatureOptions
        {
            Format = PdfSignatureFormat.PAdES,
            Reason = reason,
            PageNumber = pageIndex + 1,
            Rectangle = rectangle,
            FieldName = string.IsNullOrWhiteSpace(fieldName) ? null : fieldName,
            SignatureCreator = "RG-PdfPro",
        });
        using var stream = new FileStream(output, FileMode.CreateNew);
        stream.Write(signed);
    }

    /// <summary>
    /// The signatures of a document and the report on them. A signature is valid when the signed
    /// bytes are intact and no disallowed change followed; trust in its certificate is reported
    /// apart. Revisions counts the distinct signed revisions.
    /// </summary>
    internal sealed record SignatureReport(IReadOnlyList<SignatureValidationResult> Signatures, string Text)
    {
        /// <summary>
        /// A report with no signatures counts as all valid, because All holds over an empty list.
        /// </summary>
        internal bool AllValid => Signatures.All(Valid);
        /// <summary>
        /// Signatures covering the same byte length count once. For example, three signatures over
        /// two lengths give 2.
        /// </summary>
        internal int Revisions => Signatures.Select(s => s.SignedRevisionLength).Distinct().Count();
        /// <summary>
        /// Takes only errors from signatures that fail the Valid test. Errors listed on valid
        /// signatures are ignored.
        /// </summary>
        internal string? FirstError => Signatures.Where(s => !Valid(s)).SelectMany(s => s.Errors).FirstOrDefault();
        private static bool Valid(SignatureValidationResult s) => s.IsIntegrityValid && !s.HasDisallowedChanges;
    }

    internal static SignatureReport Verify(string source, string? secret)
    {
        // The chain is built and revocation is checked offline only, so no network lookup is made.
        var results = PdfSignatureValidator.Validate(source, new SignatureValidationOptions
        {
            CheckCertificateChain = true,
            RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Offline,
        }, secret);
        if (results.Count == 0)
        {
            return new(results, "Il documento non contiene firme digitali.");
        }

        // Each signature becomes one text block, and blocks are separated by a blank line. A trust
        // value of null or false both read as not confirmed.
        return new(results, string.Join("\n\n", results.Select(s =>
            $"{s.FieldName} · {s.Level?.ToString() ?? s.SubFilter}\n" +
            $"Firmatario: {s.SignerName ?? s.SignerCertificate?.Subject ?? "non indicato"}\n" +
            $"Integrità: {(s.IsIntegrityValid ? "verificata" : "non valida")}\n" +
            $"Copre la revisione corrente: {(s.CoversWholeDocument ? "sì" : "no")}\n" +
            $"Catena attendibile nell'archivio locale: {(s.IsCertificateTrusted == true ? "sì" : "non confermata")}\n" +
            (s.HasDisallowedChanges ? "Sono presenti modifiche non consentite.\n" : "")
            + string.Join("\n", s.Errors))));
    }

    internal sealed record DocumentProperties(
        string Report,
        string Title,
        string Author,
        string Subject,
        string Keywords);

    /// <summary>
    /// Report holds a readable summary. The other four values are the editable Info fields, with
    /// null turned into an empty string.
    /// </summary>
    internal static DocumentProperties Properties(string source, string? secret)
    {
        using var document = PdfDocument.Open(source, secret);
        var conformance = document.GetPdfAIdentification();
        var report = new List<string>
        {
            $"{document.PageCount} pagine · {new FileInfo(source).Length:N0} byte",
            $"Titolo: {document.Info.Title ?? "non impostato"}",
            $"Lingua: {document.Language ?? "non impostata"} · Struttura con tag: {(document.IsTagged ? "sì" : "no")}",
            $"Profilo PDF/A dichiarato: {conformance?.ToString() ?? "nessuno"}",
            $"Output intent: {(document.Catalog.ContainsKey(PdfName.Get("OutputIntents")) ? "presente" : "assente")}",
            $"Pagine con TrimBox esplicito: {document.Pages.Count(p => p.Dictionary.ContainsKey(PdfName.Get("TrimBox")))}",
        };
        return new DocumentProperties(
            string.Join("\n", report),
            document.Info.Title ?? "",
            document.Info.Author ?? "",
            document.Info.Subject ?? "",
            document.Info.Keywords ?? "");
    }

    internal static void SetProperties(string source, string output, DocumentProperties properties)
        => Modify(source, output, document =>
        {
            // Changes are decided after blank values are normalised to null. For example, a Title
            // of "  " against a missing Info title counts as unchanged, so the XMP title is left
            // as it is.
            var titleChanged = Optional(properties.Title) != Optional(document.Info.Title ?? "");
            var authorChanged = Optional(properties.Author) != Optional(document.Info.Author ?? "");
            var subjectChanged = Optional(properties.Subject) != Optional(document.Info.Subject ?? "");
            var keywordsChanged = Optional(properties.Keywords) != Optional(document.Info.Keywords ?? "");
            document.Info.Title = Optional(properties.Title);
            document.Info.Author = Optional(properties.Author);
            document.Info.Subject = Optional(properties.Subject);
            document.Info.Keywords = Optional(properties.Keywords);
            UpdatePropertiesXmp(document, properties, titleChanged, authorChanged, subjectChanged, keywordsChanged);
        });

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the Info entry is cleared instead of set to
    /// an empty string.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static void UpdatePropertiesXmp(
        PdfDocument document, DocumentProperties properties,
        bool titleChanged, bool authorChanged, bool subjectChanged, bool keywordsChanged)
    {
        // XMP that is missing, empty or larger than 8,000,000 bytes is left untouched.
        var bytes = document.GetXmpMetadata();
        if (bytes is not { Length: > 0 and <= 8_000_000 })
        {
            return;
        }

        System.Xml.Linq.XDocument metadata;
        try
        {
            using var input = new MemoryStream(bytes);
            // DTDs are refused and the character count is capped. Malformed XMP is kept as it is,
            // and only the Info dictionary changes.
            using var reader = System.Xml.XmlReader.Create(input, new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                MaxCharactersInDocument = 8_000_000,
            });
            metadata = System.Xml.Linq.XDocument.Load(reader);
        }
        catch (System.Xml.XmlException)
        {
            return;
        }

        var rdf = (System.Xml.Linq.XNamespace)"http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        var dc = (System.Xml.Linq.XNamespace)"http://purl.org/dc/elements/1.1/";
        var pdf = (System.Xml.Linq.XNamespace)"http://ns.adobe.com/pdf/1.3/";
        var root = metadata.Descendants(rdf + "RDF").FirstOrDefault();
        if (root == null)
        {
            return;
        }

        // Only top-level rdf:Description elements with an empty or missing rdf:about are edited.
        // When none exist, one is added.
        var descriptions = root.Elements(rdf + "Description").Where(item => string.IsNullOrEmpty((string?)item.Attribute(rdf + "about"))).ToArray();
        if (descriptions.Length == 0)
        {
            var description = new System.Xml.Linq.XElement(rdf + "Description", new System.Xml.Linq.XAttribute(rdf + "about", ""));
            root.Add(description);
            descriptions = [description];
        }

        // Rewrites one property across all chosen descriptions. The attribute form is dropped, the
        // new element goes into the first description, and the old element occurrences are removed
        // last; they were collected beforehand, so the new element survives.
        void Replace(System.Xml.Linq.XName name, string? value, string? container = null)
        {
            foreach (var description in descriptions)
            {
                description.Attribute(name)?.Remove();
            }

            var occurrences = descriptions.SelectMany(description => description.Elements(name)).ToArray();
            if (container == "Alt")
            {
                // Keeps copies of the language-specific entries other than x-default. For example,
                // a title with x-default "Old" and it-IT "Vecchio", set to "New", becomes
                // x-default "New" followed by it-IT "Vecchio". A blank value keeps only the it-IT
                // entry, and the element is omitted when nothing remains.
                var items = occurrences.Elements(rdf + "Alt").Elements(rdf + "li")
                    .Where(item => (string?)item.Attribute(System.Xml.Linq.XNamespace.Xml + "lang") is { } language && language != "x-default")
                    .Select(item => new System.Xml.Linq.XElement(item)).ToArray();
                var alternatives = new System.Xml.Linq.XElement(rdf + "Alt", items);
                if (Optional(value) != null)
                {
                    alternatives.AddFirst(new System.Xml.Linq.XElement(rdf + "li", new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xml + "lang", "x-default"), value));
                }

                if (alternatives.HasElements)
                {
                    descriptions[0].Add(new System.Xml.Linq.XElement(name, alternatives));
                }
            }
            else if (Optional(value) != null)
            {
                // Seq and Bag containers get a single list item. A null container writes plain
                // text, as used for pdf:Keywords.
                descriptions[0].Add(container == null
                    ? new System.Xml.Linq.XElement(name, value)
                    : new System.Xml.Linq.XElement(name, new System.Xml.Linq.XElement(rdf + container, new System.Xml.Linq.XElement(rdf + "li", value))));
            }

            foreach (var occurrence in occurrences)
            {
                occurrence.Remove();
            }
        }

        if (titleChanged) Replace(dc + "title", properties.Title, "Alt");
        if (authorChanged) Replace(dc + "creator", properties.Author, "Seq");
        if (subjectChanged) Replace(dc + "description", properties.Subject, "Alt");
        if (keywordsChanged) Replace(pdf + "Keywords", properties.Keywords);
        using var output = new MemoryStream();
        metadata.Save(output, System.Xml.Linq.SaveOptions.DisableFormatting);
        document.SetXmpMetadata(output.ToArray());
    }

    /// <summary>
    /// Builds a PDF/A-2b copy in which each page holds only a rendered picture of the source page.
    /// A page's size equals the size reported for its rendering.
    /// </summary>
    internal static void Archive(string source, string output, CancellationToken cancellation)
    {
        using var document = PdfDocument.Create();
        document.Conformance = CydeVan.PdfA.PdfAConformance.PdfA2B;
        var info = PdfEngine.Inspect(source);
        for (var i = 0; i < info.Pages; i++)
        {
            // Checked before every page, so a cancellation stops the work before anything is
            // written.
            cancellation.ThrowIfCancellationRequested();
            var page = PdfEngine.Render(source, null, index: i, scale: 2.5, maxPixels: 3600);
            using var png = new MemoryStream();
            // Each rendering is JPEG-encoded at quality 94 before it is embedded.
            var encoder = new JpegBitmapEncoder { QualityLevel = 94 };
            encoder.Frames.Add(BitmapFrame.Create(page.Bitmap));
            encoder.Save(png);
            using var canvas = document.AddPage(new PdfRectangle(0, 0, page.Width, page.Height)).GetCanvas();
            canvas.DrawImage(PdfImage.FromBytes(png.ToArray()), 0, 0, page.Width, page.Height);
        }

        using (var target = new FileStream(output, FileMode.CreateNew))
        {
            document.Save(target);
        }

        // The saved copy is reopened and checked against PDF/A-2b. The first reported issue
        // becomes the error message.
        using var checkedDocument = PdfDocument.Open(output);
        // When issues are found, the exception is thrown after the file has been written, so that
        // output stays on disk.
        var issues = checkedDocument.CheckPdfA(CydeVan.PdfA.PdfAConformance.PdfA2B);
        if (issues.Count > 0)
        {
            throw new IOException("La copia non supera il controllo PDF/A. " + issues[0]);
        }
    }

    internal sealed record Outline(string Title, int? Page);

    /// <summary>
    /// Walks the outline tree depth-first with an explicit stack, which avoids recursion on deep
    /// trees. The iterator is lazy, so the document must stay open until enumeration ends.
    /// </summary>
    internal static IEnumerable<Outline> EnumerateBookmarks(PdfDocument doc)
    {
        if (!doc.HasOutlines)
        {
            yield break;
        }

        // Roots are pushed in reverse, so popping yields them in document order.
        var pending = new Stack<(PdfOutline Node, int Level)>(doc.Outlines.Children.Reverse().Select(n => (n, 0)));
        var seen = new HashSet<int>();
        // Stops after 3000 distinct nodes have been visited. The seen set, keyed by object number,
        // also breaks reference cycles.
        while (pending.TryPop(out var next) && seen.Count < 3000)
        {
            if (!seen.Add(next.Node.Reference.ObjectNumber))
            {
                continue;
            }

            // Each level is indented by two spaces.
            yield return new Outline(new string(' ', next.Level * 2) + next.Node.Title, next.Node.PageNumber);
            // Nodes at level 30 do not expand their children, so the depth stops at 30.
            if (next.Level < 30)
            {
                foreach (var child in next.Node.Children.Reverse())
                {
                    pending.Push((child, next.Level + 1));
                }
            }
        }
    }

    /// <summary>The document's bookmarks in outline order; Page is one-based.</summary>
    internal static Outline[] Read(string source, string? secret, CancellationToken cancellation)
    {
        // The lazy bookmark sequence is fully materialised inside the using block, while the
        // document is still open.
        using var document = PdfDocument.Open(source, secret);
        var entries = new List<Outline>();
        foreach (var entry in EnumerateBookmarks(document))
        {
            cancellation.ThrowIfCancellationRequested();
            entries.Add(entry);
        }
        return entries.ToArray();
    }

    /// <summary>Appends a top-level bookmark to the zero-based page.</summary>
    internal static void AddBookmark(string source, string output, int page, string title)
        => Modify(source, output, document => document.Outlines.AddChild(title, document.GetPage(page + 1)));

    /// <summary>
    /// Matching ignores case. Finding nothing, or receiving any warning, throws inside Modify
    /// before the output is created.
    /// </summary>
    internal static void RedactText(string source, string output, string query)
    {
        Modify(source, output, document =>
        {
            var result = document.RedactText(
                query,
                StringComparison.OrdinalIgnoreCase);
            if (result.GlyphsRemoved == 0)
            {
                throw new InvalidOperationException("Nessun testo corrispondente è stato rimosso.");
            }

            if (result.Warnings.Count > 0)
            {
                throw new IOException("La rimozione vettoriale non è affidabile per questo file. " + result.Warnings[0]);
            }
        });
        // The saved output is read back as text. If the query still appears, an exception is
        // thrown, and the written file remains in place.
        if (PdfEngine.ExtractText(output).Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Il controllo del testo dopo la rimozione non è riuscito.");
        }
    }

    /// <summary>
    /// Removes the Info dictionary and the XMP metadata, and optionally every embedded attachment.
    /// </summary>
    internal static void Sanitize(string source, string output, bool attachments)
        => Modify(source, output, document =>
        {
            document.Trailer.Remove(PdfName.Info);
            document.SetXmpMetadata(null);
            if (attachments)
            {
                // The names are copied to an array first, so the attachment collection is not
                // changed while it is being enumerated.
                foreach (var name in document.Attachments.Select(item => item.Name).ToArray())
                {
                    document.RemoveAttachment(name);
                }
            }
        }, options: new PdfSaveOptions
        {
            UpdateModificationDate = false,
            UpdateProducer = false,
            UseObjectStreams = true,
        });
}
