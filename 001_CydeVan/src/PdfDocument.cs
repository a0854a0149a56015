using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CydeVan.Fonts;
using CydeVan.Forms;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.IO;
using CydeVan.Objects;
using CydeVan.PdfA;
using CydeVan.Redaction;
using CydeVan.Security;
using CydeVan.Tagging;
using CydeVan.Text;

namespace CydeVan;

/// <summary>An open PDF document.</summary>
public sealed class PdfDocument : IDisposable
{
    private PdfStructureTree? _structureTree;
    private List<PdfPage>? _pages;
    private bool _pageTreeDirty;
    private bool _redacted;
    private StandardSecurityHandler? _security;
    private bool _encryptionChanged;
    private PdfViewerPreferences? _viewerPreferences;
    private PdfPageLabels? _pageLabels;

    /// <summary>The document's logical structure (tag tree); see <see cref="EnableTagging"/>.</summary>
    public PdfStructureTree? StructureTree => _structureTree;

    /// <summary>Whether the document declares itself tagged (<c>/MarkInfo /Marked</c>).</summary>
    public bool IsTagged =>
        Catalog.GetDictionary(PdfName.Get("MarkInfo"))?.GetBool(PdfName.Get("Marked"), false) ?? false;

    /// <summary>
    /// Creates the document structure tree (tagging) and declares the document tagged.
    /// Needed for new accessible documents; existing structure trees are read when a file
    /// is opened. Tagging alone does not make a document <see cref="UAConformance">PDF/UA</see>
    /// compliant — alternative texts, language, reading order and a permissive font set
    /// are the creator's responsibility.
    /// </summary>
    public PdfStructureTree EnableTagging() => _structureTree ??= new PdfStructureTree(this);

    /// <summary>Document language (BCP 47, e.g. <c>en-US</c>), the catalog's <c>/Lang</c>.</summary>
    public string? Language
    {
        get => Catalog.GetText(PdfName.Get("Lang"));
        set => Catalog.SetText(PdfName.Get("Lang"), value);
    }

    /// <summary>
    /// The PDF/UA level. Setting it records the PDF/UA claim in XMP: the extension
    /// schema declaration, the <c>pdfuaid:part</c> identification and the viewer
    /// preference <c>DisplayDocTitle</c>. Checking content conformance is
    /// <see cref="CheckPdfUA"/>'s job.
    /// </summary>
    public PdfUAConformance? UAConformance
    {
        get => _uaConformance;
        set
        {
            _uaConformance = value;
            if (value != null) EnableTagging();
        }
    }

    private PdfUAConformance? _uaConformance;

    /// <summary>
    /// Checks content-level PDF/UA compliance. Only the
    /// automatically checkable subset is verified; complete conformance must also be
    /// validated with PAC and checked by human reviewers.
    /// </summary>
    public IReadOnlyList<string> CheckPdfUA()
    {
        // With a PDF/UA claim, the accessibility and metadata steps of a save are applied first.
        if (_uaConformance != null) { var simulated = new PdfSaveOptions(); ApplyAccessibility(simulated); ApplyConformance(simulated); }
        return PdfUAChecker.Check(this);
    }

    /// <summary>
    /// Applies the PDF/UA requirements before saving: shows the document title,
    /// declares the tab order on pages with annotations, and tags annotations without
    /// structure parents as <c>Link</c>/<c>Form</c>/<c>Annot</c> structure elements.
    /// PDF/UA-2 tags are written under the PDF 2.0 namespace.
    /// </summary>
    private void ApplyAccessibility(PdfSaveOptions options)
    {
        if (_uaConformance is { } ua)
        {
            var tagging = EnableTagging();
            // 7.1-3: the title is shown in the title bar.
            ViewerPreferences.DisplayDocTitle = true;
            // 7.1-8: every page having annotations must declare the tab order.
            foreach (PdfPage page in Pages)
            {
                var annotations = page.Annotations;
                if (annotations.Count == 0) continue;
                // /Tabs /S makes the tab order follow the structure tree.
                page.Dictionary[PdfName.Get("Tabs")] = PdfName.S;
                foreach (var annotation in annotations)
                {
                    if (annotation.Subtype == "Popup") continue;
                    // Annotations that already have a structure parent, direct annotations with no
                    // reference, and popups are left untagged.
                    if (annotation.Dictionary.ContainsKey(PdfName.Get("StructParent"))) continue;
                    if (annotation.Reference == null) continue;
                    // Hidden annotations are not tagged.
                    bool hidden = (annotation.Flags & AnnotationFlags.Hidden) != 0;
                    if (hidden) continue;
                    string tag = annotation.Subtype switch { "Link" => "Link", "Widget" => "Form", _ => "Annot" };
                    // A link without /Contents receives its URI as its text alternative.
                    if (annotation.Subtype == "Link" && annotation.Contents == null && annotation.Uri is { } uri)
                        annotation.Contents = uri;
                    var structureElement = tagging.Root.AddChild(tag);
                    if (annotation.Subtype == "Widget" && FieldDescription(annotation.Dictionary) is { } description)
                    {
                        structureElement.AlternateText = description; // 7.18.1-2
                        if (_uaConformance == PdfUAConformance.PdfUA2)
                            annotation.Contents ??= description;
                    }
                    structureElement.AddAnnotation(annotation, page);
                }
            }
            // 14.8.2.1: the document must use the standard structure namespace.
            if (_uaConformance == PdfUAConformance.PdfUA2)
                tagging.UsePdf20Namespace();
        }
    }

    /// <summary>The field description (/TU), inherited from parent fields.</summary>
    private static string? FieldDescription(PdfDictionary widget)
    {
        PdfDictionary? current = widget;
        // The field's /TU is searched up the /Parent chain, at most 32 levels, so a cyclic chain
        // ends.
        for (var depth = 0; current != null && depth < 32; depth++)
        {
            if (current.GetText(PdfName.Get("TU")) is { } value) return value;
            current = current.GetDictionary(PdfName.Parent);
        }
        return null;
    }
    /// <summary>Document file attachments (the <c>/Names /EmbeddedFiles</c> tree).</summary>
    public IReadOnlyList<PdfAttachment> Attachments =>
        NameTree.Read(Catalog.GetDictionary(PdfName.Get("Names"))?.GetDictionary(EmbeddedFilesKey))
            .Where(e => e.Value.Resolve() is PdfDictionary)
            .Select(e => new PdfAttachment(PdfString.DecodeText(e.Key),
                (PdfDictionary)e.Value.Resolve()!)).ToList();

    /// <summary>Finds an attachment by its name-tree key or Unicode file name.</summary>
    public PdfAttachment? GetAttachment(string name) =>
        Attachments.FirstOrDefault(a => a.Name == name || a.FileName == name);

    /// <summary>
    /// Attaches a file to the document (embedded file stream plus a <c>/Filespec</c> in the
    /// <c>/EmbeddedFiles</c> name tree, and an <c>/AF</c> association).
    /// </summary>
    public PdfAttachment AddAttachment(string fileName, byte[] data,
        string? mimeType = null, string? description = null,
        AttachmentRelationship relationship = AttachmentRelationship.Unspecified,
        DateTimeOffset? modificationDate = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentNullException.ThrowIfNull(data);
        // An attachment with the same name is removed first, so the name tree never holds two
        // entries under one key.
        RemoveAttachment(fileName); // replace any existing one with the same name
        var stream = new PdfStream(data);
        stream[PdfName.Type] = PdfName.Get("EmbeddedFile");
        stream[PdfName.Subtype] = PdfName.Get(mimeType ?? "application/octet-stream");
        // Embedded file parameters expected by PDF/A (rules 6.4/6.9).
        var parameters = new PdfDictionary();
        parameters.Set(PdfName.Size, data.Length);
        var now = new PdfString(PdfDate.Format(modificationDate ?? DateTimeOffset.Now));
        parameters[PdfName.ModDate] = now;
        parameters[PdfName.CreationDate] = now.Clone();
        // /CheckSum is the MD5 digest of the uncompressed file bytes, written as a hex string.
        parameters[PdfName.Get("CheckSum")] = new PdfString(MD5.HashData(data), true);
        stream[PdfName.Get("Params")] = parameters;

        var streamReference = AddObject(stream);
        var spec = new PdfDictionary(PdfName.Get("Filespec"));
        // /F needs an ASCII name; every character outside printable ASCII becomes an underscore.
        // Example: "Résumé.pdf" becomes "R_sum_.pdf", while /UF keeps the Unicode name.
        spec[PdfName.F] = new PdfString(Encoding.ASCII.GetBytes(AsciiFileName(fileName)));
        spec.SetText(PdfName.Get("UF"), fileName);
        if (description != null) spec.SetText(PdfName.Get("Desc"), description);
        spec[PdfName.Get("AFRelationship")] = PdfName.Get(relationship.ToString());
        spec[PdfName.Get("EF")] = new PdfDictionary { [PdfName.F] = streamReference, [PdfName.Get("UF")] = streamReference };
        var specReference = AddObject(spec);

        // The whole name tree is read and written again, so an existing tree split over /Kids is
        // stored as a rewritten tree.
        var entries = NameTree.Read(EmbeddedFilesTree()).ToList();
        entries.Add((PdfString.EncodeText(fileName), specReference));
        SetEmbeddedFilesTree(entries);
        var af = Catalog.GetArray(PdfName.Get("AF"));
        if (af == null) Catalog[PdfName.Get("AF")] = af = new PdfArray();
        af.Add(specReference);
        return new PdfAttachment(fileName, spec);
    }

    /// <summary>Removes an attachment (from the name tree and the <c>/AF</c> array).</summary>
    public bool RemoveAttachment(string name)
    {
        var entries = NameTree.Read(EmbeddedFilesTree()).ToList();
        var index = entries.FindIndex(e => PdfString.DecodeText(e.Key) == name);
        if (index < 0) return false;
        var spec = entries[index].Value.Resolve();
        entries.RemoveAt(index);
        SetEmbeddedFilesTree(entries);
        // Entries are removed from the back so the indices of items still to be checked do not
        // shift; every /AF entry resolving to the removed file spec is taken out.
        if (Catalog.GetArray(PdfName.Get("AF")) is { } af)
            for (var i = af.Count - 1; i >= 0; i--)
                if (ReferenceEquals(af[i].Resolve(), spec)) af.RemoveAt(i);
        return true;
    }

    private PdfDictionary? EmbeddedFilesTree() =>
        Catalog.GetDictionary(PdfName.Get("Names"))?.GetDictionary(EmbeddedFilesKey);

    private void SetEmbeddedFilesTree(List<(byte[] Key, PdfObject Value)> entries)
    {
        var names = Catalog.GetDictionary(PdfName.Get("Names"));
        if (names == null) Catalog[PdfName.Get("Names")] = names = new PdfDictionary();
        // An empty list removes the key rather than leaving an empty name tree.
        if (entries.Count == 0)
        {
            names.Remove(EmbeddedFilesKey);
            return;
        }
        names[EmbeddedFilesKey] = NameTree.Write(entries);
    }

    private static string AsciiFileName(string name) =>
        new(name.Select(c => c is >= ' ' and < '\x7F' ? c : '_').ToArray());
    internal IO.PdfObjectStore Store { get; }
    internal DiagnosticSink DiagnosticSink { get; } = new();

    /// <summary>
    /// Conformance and repairs the parser performed while reading this document. Diagnostics
    /// gathered while loading fire <see cref="PdfOpenOptions.OnDiagnostic"/> as the document
    /// opens.
    /// </summary>
    public IReadOnlyList<PdfDiagnostic> Diagnostics => DiagnosticSink.Items;
    /// <summary>The PDF version, e.g. <c>1.7</c>.</summary>
    public string Version { get; set; } = "1.7";
    /// <summary>Custom XMP extension schemas written with the document's metadata.</summary>
    public IList<XmpExtensionSchema> XmpExtensions { get; } = new List<XmpExtensionSchema>();
    /// <summary>The trailer dictionary.</summary>
    public PdfDictionary Trailer => Store.Trailer;
    /// <summary>The document catalog.</summary>
    public PdfDictionary Catalog =>
        Trailer.GetDictionary(PdfName.Root)
        ?? throw new PdfException("The document has no catalog.");

    /// <summary>The document information dictionary.</summary>
    public PdfDocumentInfo Info => _info;
    private readonly PdfDocumentInfo _info;
    private PdfAcroForm? _form;

    /// <summary>Whether the cross-reference table had to be rebuilt while opening.</summary>
    public bool WasRepaired => Store.WasRepaired;

    /// <summary>Whether the document was read from an existing file.</summary>
    public bool IsOpenedFromFile => Store.IsFromFile;

    private const string ProducerName = "miPDFlib";
    private readonly Dictionary<PdfFont, FontResource> _fontResources =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfImage, PdfReference> _images =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(double, double, string?), PdfReference> _graphicsStates = [];

    private PdfDocument(IO.PdfObjectStore store)
    {
        Store = store;
        _info = new PdfDocumentInfo(this);
        // Claim references are matched by identity, so resolve an object's
        // number through the store (which interns every indirect object).
        DiagnosticSink.ObjectNumberOf = o => Store.GetReferenceOf(o)?.ObjectNumber;
        store.Diagnostics = DiagnosticSink;
    }

    /// <summary>Creates a new, empty document.</summary>
    public static PdfDocument Create()
    {
        var document = new PdfDocument(new IO.PdfObjectStore());
        var pages = new PdfDictionary(PdfName.Pages);
        pages[PdfName.Kids] = new PdfArray();
        pages.Set(PdfName.Count, 0);
        var catalog = new PdfDictionary(PdfName.Catalog);
        catalog[PdfName.Pages] = document.AddObject(pages);
        document.Trailer[PdfName.Root] = document.AddObject(catalog);
        document.Info.Producer = ProducerName;
        document.Info.CreationDate = DateTimeOffset.Now;
        document._pages = [];
        return document;
    }

    /// <summary>Opens a document from a file.</summary>
    public static PdfDocument Open(string path, string? password = null) =>
        Open(path, new PdfOpenOptions { Password = password });

    /// <summary>
    /// Opens a document from a file. Unlike File.ReadAllBytes, the file is read lazily:
    /// streams are materialised on demand, so only the parts of the document that are
    /// actually used are loaded. With <see cref="PdfOpenOptions.ReadFromFile"/> == false
    /// the whole file is kept in memory instead.
    /// </summary>
    public static PdfDocument Open(string path, PdfOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(options);
        // Files larger than the largest array cannot be read in one piece, so they are always read
        // lazily even when in-memory reading was requested.
        if (!options.ReadFromFile && new FileInfo(path).Length <= Array.MaxLength)
            return Open(PdfFileData.FromArray(File.ReadAllBytes(path)), options.Password,
                options.Certificate, options.OnDiagnostic);
        var data = PdfFileData.OpenFile(path);
        // On failure the file handle is released here, since no document exists to dispose of it
        // later.
        try { return Open(data, options.Password, options.Certificate, options.OnDiagnostic); }
        catch { data.Dispose(); throw; }
    }

    /// <summary>Opens a document from a stream.</summary>
    public static PdfDocument Open(Stream stream, string? password = null) =>
        Open(stream, new PdfOpenOptions { Password = password });

    /// <summary>Opens a document from a stream.</summary>
    public static PdfDocument Open(Stream stream, PdfOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(options);
        // A sized stream (notably a file-backed one) is read at once, with no
        // intermediate copy; only unsized streams are buffered first.
        long remaining = stream.CanSeek ? stream.Length - stream.Position : -1;
        // A seekable stream is read exactly from its current position; an unseekable stream or one
        // holding more than int.MaxValue bytes takes the buffered path.
        if (remaining is >= 0 and <= int.MaxValue)
        {
            var tight = new byte[remaining];
            stream.ReadExactly(tight);
            return Open(tight, options);
        }
        using var buffer = new IO.ChunkedBufferStream();
        stream.CopyTo(buffer);
        return Open(buffer.ToArray(), options);
    }

    /// <summary>Opens a document from a byte array. A document opened this way can still be saved incrementally — the array provides the base file.</summary>
    public static PdfDocument Open(byte[] data, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Open(PdfFileData.FromArray(data), password);
    }

    /// <summary>Opens a document from a byte array. A document opened this way can still be saved incrementally — the array provides the base file.</summary>
    public static PdfDocument Open(byte[] data, PdfOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(options);
        return Open(PdfFileData.FromArray(data), options.Password, options.Certificate,
            options.OnDiagnostic);
    }

    internal static PdfDocument Open(PdfFileData data, string? password,
        X509Certificate2? certificate = null, Action<PdfDiagnostic>? onDiagnostic = null)
    {
        try
        {
            var document = new PdfDocument(new IO.PdfObjectStore(data))
            {
                DiagnosticSink = { Callback = onDiagnostic },
            };
            // A rebuilt cross-reference table is reported as a warning; the document still opens.
            if (document.Store.WasRepaired)
                document.DiagnosticSink.Report(PdfDiagnosticSeverity.Warning,
                    "XrefRepaired",
                    "The cross-reference table is damaged; the objects were located by scanning the file.");
            document.Version = document.Store.Version;
            // Security is set up before the catalog is read, because every later object read needs
            // the decryptor.
            document.InitSecurity(password, certificate);
            // An incremental update may raise the version in the catalog.
            var catalogVersion = document.Catalog.GetName(PdfName.Get("Version"));
            // Versions are compared as ordinal strings, so "1.7" against "2.0" gives the expected
            // order for single-digit major and minor numbers.
            if (catalogVersion != null && string.CompareOrdinal(catalogVersion.Value, document.Version) > 0)
                document.Version = catalogVersion.Value;
            return document;
        }
        // A truncated or corrupt file can surface as virtually any framework
        // exception; contain them all at the open boundary.
        catch (Exception exception) when (PdfException.IsUnexpectedInputError(exception))
        {
            throw new PdfParseException("The document cannot be read: " + exception.Message);
        }
    }

    /// <summary>Adds an object to the document and returns its reference.</summary>
    public PdfReference AddObject(PdfObject obj) => Store.Add(obj);

    /// <summary>Gets an object by number.</summary>
    public PdfObject? GetObject(int objectNumber) => Store.GetObject(objectNumber);

    /// <summary>Returns the existing reference of an object, if any.</summary>
    public PdfReference? GetReference(PdfObject obj) => Store.GetReferenceOf(obj);

    /// <summary>Replaces an object while keeping its object number (and so its place in every reference to it).</summary>
    public void ReplaceObject(PdfReference reference, PdfObject obj) =>
        Store.Replace(reference.ObjectNumber, obj);

    /// <summary>All object numbers with a body in this document.</summary>
    public IEnumerable<int> GetObjectNumbers() => Store.GetObjectNumbers();

    // --- Pages ---

    /// <summary>The pages in document order.</summary>
    public IReadOnlyList<PdfPage> Pages => EnsurePages();

    /// <summary>The number of pages.</summary>
    public int PageCount => EnsurePages().Count;

    /// <summary>Gets a page by its one-based number.</summary>
    public PdfPage GetPage(int pageNumber)
    {
        var pages = EnsurePages();
        if (pageNumber < 1 || pageNumber > pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageNumber));
        return pages[pageNumber - 1];
    }

    /// <summary>Adds an empty page (A4 unless a size is given) at the end.</summary>
    public PdfPage AddPage(PdfRectangle? size = null) => InsertPage(PageCount, size);

    /// <summary>Inserts an empty page (A4 unless a size is given) at a zero-based index.</summary>
    public PdfPage InsertPage(int index, PdfRectangle? size = null)
    {
        var dictionary = new PdfDictionary(PdfName.Page);
        dictionary[PdfName.MediaBox] = PdfArray.FromRectangle(size ?? PageSize.A4);
        dictionary[PdfName.Resources] = new PdfDictionary();
        var page = new PdfPage(this, dictionary, AddObject(dictionary));
        InsertPage(index, page);
        return page;
    }

    internal void InsertPage(int index, PdfPage page)
    {
        var pages = EnsurePages();
        // Insertion at pages.Count is allowed and appends.
        if (index < 0 || index > pages.Count) throw new ArgumentOutOfRangeException(nameof(index));
        pages.Insert(index, page);
        _pageTreeDirty = true;
    }

    /// <summary>Removes the page at a zero-based index.</summary>
    public void RemovePage(int index)
    {
        var pages = EnsurePages();
        if (index < 0 || index >= pages.Count) throw new ArgumentOutOfRangeException(nameof(index));
        pages.RemoveAt(index);
        _pageTreeDirty = true;
    }

    /// <summary>Moves a page from one zero-based index to another.</summary>
    public void MovePage(int fromIndex, int toIndex)
    {
        var pages = EnsurePages();
        if (fromIndex < 0 || fromIndex >= pages.Count) throw new ArgumentOutOfRangeException(nameof(fromIndex));
        // toIndex is the page's final position after removal, so it must be below the current
        // count. Example: with 5 pages, moving 0 to 4 makes the first page last.
        if (toIndex < 0 || toIndex >= pages.Count) throw new ArgumentOutOfRangeException(nameof(toIndex));
        var page = pages[fromIndex];
        pages.RemoveAt(fromIndex);
        pages.Insert(toIndex, page);
        _pageTreeDirty = true;
    }

    /// <summary>Reorders the pages; <paramref name="order"/> lists zero-based indices of the current pages.</summary>
    public void ReorderPages(IEnumerable<int> order)
    {
        var pages = EnsurePages();
        // Indices are zero-based; an index out of range throws from the page list, and a page left
        // out of the order is dropped from the document.
        var reordered = order.Select(i => pages[i]).ToList();
        // A page listed twice gets its own copy, so no page object appears twice in the tree.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < reordered.Count; i++)
        {
            // Only the second and later occurrences of a page are copied; the first keeps the
            // original object, so references to it remain valid.
            if (seen.Add(reordered[i].Dictionary)) continue;
            var copy = (PdfDictionary)reordered[i].Dictionary.Clone();
            reordered[i] = new PdfPage(this, copy, AddObject(copy));
        }
        pages.Clear();
        pages.AddRange(reordered);
        _pageTreeDirty = true;
    }

    internal int? PageNumberOf(PdfPage page)
    {
        var index = EnsurePages().IndexOf(page);
        return index < 0 ? null : index + 1;
    }

    private List<PdfPage> EnsurePages()
    {
        if (_pages != null) return _pages;
        var pages = new List<PdfPage>();
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        CollectPages(Catalog[PdfName.Pages], pages, visited, 0);
        _pages = pages;
        return pages;
    }

    private void CollectPages(PdfObject? node, List<PdfPage> list, HashSet<PdfDictionary> visited, int depth)
    {
        // A page tree node is skipped when it is not a dictionary, lies deeper than 256 levels, or
        // was already visited; this stops cyclic or shared /Kids from looping or yielding a page
        // twice.
        if (node?.Resolve() is not PdfDictionary dictionary || depth > 256 || !visited.Add(dictionary)) return;
        var kids = dictionary.GetArray(PdfName.Kids);
        // A node typed /Page is a page; so is an untyped node without /Kids, while a /Pages node
        // without /Kids is an empty branch.
        if (dictionary.IsType(PdfName.Page) || (kids == null && !dictionary.IsType(PdfName.Pages)))
        {
            // An inline page gets its own object number here, because every PdfPage needs a
            // reference for /Kids and for destinations.
            var reference = node as PdfReference ?? GetReference(dictionary) ?? AddObject(dictionary);
            list.Add(new PdfPage(this, dictionary, reference));
            return;
        }
        if (kids == null) return;
        foreach (var kid in kids)
            CollectPages(kid, list, visited, depth + 1);
    }

    private void RebuildPageTreeIfNeeded()
    {
        // Nothing is rebuilt while the page list was never loaded, since then no page operation
        // can have changed it.
        if (!_pageTreeDirty || _pages == null) return;
        var catalog = Catalog;
        var root = catalog.GetDictionary(PdfName.Pages);
        PdfReference rootReference;
        if (root == null)
        {
            root = new PdfDictionary(PdfName.Pages);
            rootReference = AddObject(root);
            catalog[PdfName.Pages] = rootReference;
        }
        else if (catalog[PdfName.Pages] is not PdfReference existing)
        {
            rootReference = AddObject(root);
        }
        else
        {
            rootReference = existing;
        }
        // Inherited attributes must apply after the move, to whichever ancestors
        // remain; leaving them on the old root would silently re-parent them.
        foreach (var page in _pages)
            page.MaterializeInheritedAttributes();
        foreach (var key in PdfPage.InheritableKeys)
            root.Remove(key);
        var kids = new PdfArray();
        foreach (var page in _pages)
        {
            // The tree is flattened into one level: each page points to the root, and /Count is
            // the page count.
            page.Dictionary[PdfName.Parent] = rootReference;
            kids.Add(page.Reference);
        }
        root[PdfName.Kids] = kids;
        root.Set(PdfName.Count, _pages.Count);
        // The root of the page tree must have no /Parent.
        root.Remove(PdfName.Parent);
        _pageTreeDirty = false;
    }

    // --- Saving ---

    /// <summary>Saves the document to a file.</summary>
    public void Save(string path, PdfSaveOptions? options = null)
    {
        // Write next to the target and move it into place, so a failed save (exception,
        // full disk) never damages the file — and so saving over the currently open
        // file works.
        var target = Path.GetFullPath(path);
        // The temporary name is hidden, unique and in the target directory, so the final move
        // stays on the same volume.
        var temp = Path.Combine(Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 64 * 1024))
                Save(stream, options);
            ReplaceFile(temp, target, Store.File.FilePath);
        }
        catch
        {
            // Best effort only: never let the cleanup mask the real save failure.
            try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    internal static void ReplaceFile(string temp, string target, string? openFile)
    {
        // Paths are compared case-insensitively on Windows and macOS, which commonly use
        // case-insensitive file systems.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Windows will not move a new file over an open one, and that file is still
        // being read (lazily), so set it aside first and delete it once nothing holds it.
        if (openFile == null || !string.Equals(Path.GetFullPath(openFile), target, comparison)
            || !OperatingSystem.IsWindows())
        {
            File.Move(temp, target, overwrite: true);
            return;
        }
        var aside = Path.Combine(Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.old");
        // The open file can be renamed but not overwritten; renaming keeps the open handle valid
        // while the new file takes the name.
        File.Move(target, aside);
        try { File.Move(temp, target); }
        catch
        {
            File.Move(aside, target); // put back the open file if the new one cannot take its place
            throw;
        }
        // Deleting the set-aside file may fail while it is still open; it is then left behind,
        // since the save itself succeeded.
        try { File.Delete(aside); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Saves the document to a stream.</summary>
    public void Save(Stream stream, PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        PrepareForSave(options);
        // The encryptor is created after preparation, because preparation may itself add objects
        // that must be encrypted.
        var writer = new PdfFileWriter(Store, options, CreateEncryptor(options))
        {
            OmitInfo = OmitsInfo,
        };
        if (options.Incremental)
            writer.WriteIncremental(stream);
        else
            writer.WriteFull(stream, EffectiveVersion(options));
        stream.Flush();
    }

    /// <summary>Saves the document to a byte array.</summary>
    public byte[] ToArray(PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        // The direct concatenation is only possible when a base file exists; otherwise the whole
        // document is written through Save.
        if (options.Incremental && Store.IsFromFile)
        {
            // Base file plus the update, concatenated directly — building the whole
            // file in a second buffer first would double peak memory.
            using var delta = new IO.ChunkedBufferStream();
            WriteIncrementalUpdate(delta, options);
            var file = Store.File;
            // The prefix is the base file length, plus one byte when the file does not end in a
            // newline.
            long prefix = IO.PdfFileWriter.IncrementalPrefixLength(Store);
            if (prefix + delta.Length > Array.MaxLength)
                throw new PdfException("The document is too large for a byte array; save it to a file or stream.");
            var result = new byte[prefix + delta.Length];
            // Read straight into the array: a stream round-trip would copy the base twice.
            file.Read(0, result.AsSpan(0, (int)file.Length));
            // A base file without a final newline gets one, so the update starts on a line of its own.
            if (prefix > file.Length) result[(int)file.Length] = (byte)'\n';
            delta.CopyTo(result.AsSpan((int)prefix));
            return result;
        }
        using var buffer = new IO.ChunkedBufferStream();
        Save(buffer, options);
        return buffer.ToArray();
    }

    /// <summary>
    /// Writes only the incremental update (the changed objects), without the base file.
    /// </summary>
    internal void WriteIncrementalUpdate(Stream stream, PdfSaveOptions options)
    {
        if (!options.Incremental)
            throw new ArgumentException("The options must be for an incremental save.", nameof(options));
        PrepareForSave(options);
        new PdfFileWriter(Store, options, CreateEncryptor(options)) { OmitInfo = OmitsInfo }
            .WriteIncremental(stream, updateOnly: true);
    }

    private void PrepareForSave(PdfSaveOptions options)
    {
        // The page tree is rebuilt first so the later steps see the final pages and their /Parent
        // links.
        RebuildPageTreeIfNeeded();
        OnBeforeSave(options);
        // An incremental update cannot change the header, so a raised version
        // goes into the catalog's /Version.
        if (options.Incremental && string.CompareOrdinal(Version, Store.Version) > 0)
            Catalog[PdfName.Get("Version")] = PdfName.Get(Version);
    }

    /// <summary>
    /// Part 4 (PDF/A-4) is the level that leaves out the Info dictionary; a claimed conformance is
    /// checked before one read from existing XMP.
    /// </summary>
    private bool OmitsInfo => (Conformance?.Part() ?? GetPdfAIdentification()?.Part) == 4;

    private string EffectiveVersion(PdfSaveOptions options)
    {
        var version = options.Version ?? Version;
        // Object streams need PDF 1.5 cross-reference streams.
        if (options.UseObjectStreams && string.CompareOrdinal(version, "1.5") < 0) version = "1.5";
        return version;
    }

    private void OnBeforeSave(PdfSaveOptions options)
    {
        // The redaction check runs before any change is made, so a rejected save leaves the
        // document as it was.
        CheckRedactedSave(options);
        UpdateDocumentInfo(options);
        // Structure and annotation /StructParent entries precede the metadata.
        ApplyAccessibility(options);
        BeforeSave?.Invoke(options);
        ApplyConformance(options);
        // Font resources are finished only at save time.
        foreach (var font in _fontResources.Values) font.Finish();
    }

    /// <summary>Releases the underlying file data.</summary>
    public void Dispose() => Store.Dispose();

    // --- Form ---

    /// <summary>The form, or null when the document has none.</summary>
    public PdfAcroForm? GetForm()
    {
        // The wrapper records only the dictionary; when AcroForm is replaced by
        // another one (for example after removing and re-adding), re-read it.
        if (_form != null && ReferenceEquals(Catalog.GetDictionary(PdfName.AcroForm), _form.Dictionary))
            return _form;
        var dictionary = Catalog.GetDictionary(PdfName.AcroForm);
        _form = dictionary == null ? null : new PdfAcroForm(this, dictionary);
        return _form;
    }

    /// <summary>The form, created on first use (Helvetica default appearance).</summary>
    public PdfAcroForm GetOrCreateForm()
    {
        if (GetForm() is { } form) return form;
        var dictionary = new PdfDictionary();
        dictionary[PdfName.Fields] = new PdfArray();
        // The default appearance refers to a font named /Helv at automatic size (0) in black.
        dictionary[PdfName.DA] = new PdfString("/Helv 0 Tf 0 g");
        Catalog[PdfName.AcroForm] = AddObject(dictionary);
        return GetForm()!;
    }

    // --- Importing and splitting ---

    /// <summary>
    /// Imports pages from another document. The page object (with everything it
    /// references) is deep-copied into this document; changes to the imported
    /// pages do not propagate back to the source.
    /// </summary>
    public IReadOnlyList<PdfPage> ImportPages(PdfDocument source,
        IEnumerable<int>? pageNumbers = null, int? insertIndex = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var sourcePages = (pageNumbers ?? Enumerable.Range(1, source.PageCount))
            .ToList().Select(source.GetPage).ToList();
        var imported = new List<PdfPage>();
        int index = insertIndex ?? PageCount;
        // Recorded before any insertion so the structure import knows whether this document had no
        // pages yet.
        bool isFirstPage = PageCount == 0;

        if (source == this)
        {
            // Same document: no copying, no references into a foreign object store.
            foreach (var page in sourcePages)
            {
                // Copy the page dictionary so the new page has its own attributes;
                // its children are shared.
                page.MaterializeInheritedAttributes();
                var copy = (PdfDictionary)page.Dictionary.Clone();
                copy.Remove(PdfName.Parent);
                // Annotations and /StructParents are dropped from a same-document copy:
                // annotations refer back to their page through /P, and a structure parent key
                // cannot belong to two pages.
                copy.Remove(PdfName.Annots);
                copy.Remove(PdfName.Get("StructParents"));
                var newPage = new PdfPage(this, copy, AddObject(copy));
                InsertPage(index++, newPage);
                imported.Add(newPage);
            }
            return imported;
        }

        var importer = new ObjectImporter(this);
        // First pass: create the pages so annotations (/P references) can find them.
        var pairs = new List<(PdfPage Source, PdfReference Target)>();
        // A source page listed twice registers once.
        var importedPages = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Every target page gets an object number before any content is copied, so annotations and
        // destinations that point at source pages can be redirected to them during import.
        foreach (var page in sourcePages)
        {
            var pageReference = AddObject(new PdfDictionary(PdfName.Page));
            // A source page listed twice is registered only once, so references to it go to its
            // first copy; each listing still gets its own page object.
            if (importedPages.Add(page.Dictionary))
                importer.RegisterPage(page.Dictionary, pageReference);
            pairs.Add((page, pageReference));
        }
        foreach (var (sourcePage, pageReference) in pairs)
        {
            // The placeholder created above is replaced under the same number, so references
            // already pointing at it stay valid.
            var dictionary = importer.ImportPageDictionary(sourcePage);
            dictionary[PdfName.Type] = PdfName.Page;
            ReplaceObject(pageReference, dictionary);
            var page = new PdfPage(this, dictionary, pageReference);
            InsertPage(index++, page);
            imported.Add(page);
        }
        OnPagesImported(source, importer, pairs);
        StructureImporter.Import(source, this, importer,
            imported.Zip(sourcePages).ToList(), isFirstPage);
        return imported;
    }

    /// <summary>
    /// Links widgets imported from a document with a form into this document's own
    /// field tree, and merges the source form's default fonts and flags.
    /// </summary>
    private void OnPagesImported(PdfDocument source, ObjectImporter importer,
        List<(PdfPage Source, PdfReference Target)> pages)
    {
        var sourceForm = source.GetForm();
        if (sourceForm == null) return; // no fields came across, nothing to link
        // Every imported widget's root field joins this form's /Fields, once per root.
        PdfAcroForm? form = null;
        var linkedRoots = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var (page, pageReference) in pages)
        {
            if (pageReference.Resolve() is not PdfDictionary copy
                || copy.Get(PdfName.Annots) is not PdfArray annots) continue;
            foreach (var item in annots)
            {
                if (item.Resolve() is not PdfDictionary annot
                    || annot.GetName(PdfName.Subtype) != PdfName.Widget) continue;
                PdfDictionary root = annot;
                PdfReference? rootReference = item as PdfReference;
                for (var depth = 0; depth < 32 && root[PdfName.Parent] is PdfReference parentReference
                                               && parentReference.Resolve() is PdfDictionary up; depth++)
                { root = up; rootReference = parentReference; }
                // A widget with no indirect root (an inline annotation with no reference parent)
                // cannot be listed in /Fields, and a root already linked through another widget is
                // skipped so it joins once.
                if (rootReference == null || !linkedRoots.Add(root)) continue;
                form ??= GetOrCreateForm();
                // The root may already be in /Fields when the target form existed before; the
                // check compares resolved objects, so a second reference to the same root is not
                // added.
                if (!form.Dictionary.GetArray(PdfName.Fields)!.Any(f => f.Resolve() == root))
                    form.AddRootField(rootReference);
            }
        }
        if (form == null) return;
        // Copy the source form's default fonts this form does not have yet.
        var sourceDr = sourceForm.Dictionary.GetDictionary(PdfName.DR)?.GetDictionary(PdfName.Font);
        if (sourceDr != null)
        {
            var dr = form.Dictionary.GetDictionary(PdfName.DR) is { } existing ? existing : new PdfDictionary();
            form.Dictionary[PdfName.DR] = dr;
            var fonts = dr.GetDictionary(PdfName.Font) is { } existingFonts ? existingFonts : new PdfDictionary();
            dr[PdfName.Font] = fonts;
            foreach (var (name, value) in sourceDr)
                if (!fonts.ContainsKey(name)) fonts[name] = importer.Import(value);
        }
        if (sourceForm.NeedAppearances) form.NeedAppearances = true;
        // Signature flags are combined.
        int sigFlags = sourceForm.Dictionary.GetInt(PdfName.SigFlags, 0);
        if (sigFlags > 0) form.Dictionary.Set(PdfName.SigFlags,
            form.Dictionary.GetInt(PdfName.SigFlags, 0) | sigFlags);
        // The imported fields changed the tree behind the wrapper's cache.
        form.Invalidate();
    }

    /// <summary>
    /// Imports a single page, at <paramref name="insertIndex"/> or at the end of this document.
    /// </summary>
    public PdfPage ImportPage(PdfPage sourcePage, int? insertIndex = null)
    {
        // The source page's one-based number is its index plus one; a page not found in its
        // document gives index -1 and so page 0, which GetPage rejects.
        var sourceIndex = sourcePage.Document.Pages.ToList().IndexOf(sourcePage);
        return ImportPages(sourcePage.Document, [sourceIndex + 1], insertIndex)[0];
    }

    /// <summary>Deep-copies an object into this document (graph import, used for resources and annotations).</summary>
    public PdfObject ImportObject(PdfObject obj) => new ObjectImporter(this).Import(obj);

    /// <summary>
    /// Imports a page as a form XObject (placed with Do).
    /// </summary>
    public PdfFormXObject ImportPageAsTemplate(PdfPage sourcePage)
    {
        static string F(double value) => PdfNumber.FormatReal(value);

        var importer = new ObjectImporter(this);
        var box = sourcePage.CropBox;
        // Undo the rotation so that the template keeps the page's own orientation:
        // rotate part of a coordinate system first, then move into place.
        string rotation = sourcePage.Rotation switch
        {
            90 => $"0 -1 1 0 {F(-box.Bottom)} {F(box.Right)} cm\n",
            180 => $"-1 0 0 -1 {F(box.Right)} {F(box.Top)} cm\n",
            270 => $"0 1 -1 0 {F(box.Top)} {F(-box.Left)} cm\n",
            _ => $"1 0 0 1 {F(-box.Left)} {F(-box.Bottom)} cm\n",
        };
        var content = Encoding.ASCII.GetBytes("q " + rotation);
        var pageBytes = sourcePage.GetContentBytes();
        ReadOnlySpan<byte> tail = "\nQ\n"u8;
        var contentBytes = new byte[content.Length + pageBytes.Length + tail.Length];
        var cspan = contentBytes.AsSpan();
        content.AsSpan().CopyTo(cspan);
        int coff = content.Length;
        pageBytes.AsSpan().CopyTo(cspan[coff..]);
        coff += pageBytes.Length;
        tail.CopyTo(cspan[coff..]);
        coff += tail.Length;
        var template = new PdfFormXObject(this,
            new PdfRectangle(0, 0, sourcePage.Width, sourcePage.Height));
        // /Resources is inheritable and may live in a page-tree ancestor rather
        // than on the page itself; import whatever the page actually uses.
        if (sourcePage.GetInheritable(PdfName.Resources) is PdfDictionary resources)
            template.Stream[PdfName.Resources] = sourcePage.Document == this ? resources : importer.Import(resources);
        template.Stream.SetBytes(contentBytes, compress: true);
        return template;
    }

    /// <summary>Creates a new document with the given pages of this one (in the order listed).</summary>
    public PdfDocument ExtractPages(IEnumerable<int> pageNumbers)
    {
        var result = Create();
        result.Info.Producer = Info.Producer ?? ProducerName;
        result.ImportPages(this, pageNumbers);
        return result;
    }

    /// <summary>Splits the document; each returned document holds at most <paramref name="pagesPerDocument"/> pages.</summary>
    public IEnumerable<PdfDocument> Split(int pagesPerDocument = 1)
    {
        if (pagesPerDocument < 1) throw new ArgumentOutOfRangeException(nameof(pagesPerDocument));
        // The last document may hold fewer pages. Example: 7 pages with 3 per document give pages
        // 1-3, 4-6 and 7.
        for (int start = 1; start <= PageCount; start += pagesPerDocument)
            yield return ExtractPages(Enumerable.Range(start,
                Math.Min(pagesPerDocument, PageCount - start + 1)));
    }

    /// <summary>Merges any number of documents into a new one, in the given order.</summary>
    public static PdfDocument Merge(IEnumerable<PdfDocument> documents)
    {
        var result = Create();
        foreach (var document in documents)
            result.ImportPages(document);
        return result;
    }

    /// <summary>Merges files on disk into a new document, in the given order.</summary>
    public static PdfDocument Merge(params string[] paths) =>
        Merge(paths.Select(p => Open(p, (string?)null)));
    // --- Optional content (layers) ---

    /// <summary>Document layers (optional content groups). Visibility defaults to the /OCProperties configuration.</summary>
    public IReadOnlyList<PdfLayer> Layers =>
        Catalog.GetDictionary(OCProperties)?.GetArray(OCGs)?.OfType<PdfReference>()
            .Where(r => r.Resolve() is PdfDictionary)
            .Select(r => new PdfLayer(this, (PdfDictionary)r.Resolve()!, r)).ToList()
        ?? (IReadOnlyList<PdfLayer>)[];

    /// <summary>Adds a layer (optional content group). New layers show in the default configuration.</summary>
    public PdfLayer AddLayer(string name, bool visible = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        var group = new PdfDictionary(PdfName.Get("OCG"));
        group.SetText(PdfName.Name, name);
        var reference = AddObject(group);
        var config = Catalog.GetDictionary(OCProperties);
        if (config == null) Catalog[OCProperties] = config = new PdfDictionary();
        var groups = config.GetArray(OCGs);
        if (groups == null) config[OCGs] = groups = new PdfArray();
        groups.Add(reference);
        // The default configuration's /Order lists the new group so viewers show it in the layers
        // panel; LayerConfiguration(true) creates /D when missing, so the result is never null.
        var defaults = LayerConfiguration(true)!;
        var order = defaults.GetArray(PdfName.Get("Order"));
        if (order == null) defaults[PdfName.Get("Order")] = order = new PdfArray();
        order.Add(reference);
        var layer = new PdfLayer(this, group, reference);
        // Hiding goes through the layer so the /ON and /OFF lists are kept consistent with the
        // base state.
        if (!visible) layer.IsVisible = false;
        return layer;
    }

    internal PdfDictionary? LayerConfiguration(bool create = false)
    {
        var config = Catalog.GetDictionary(OCProperties);
        if (config?.GetDictionary(PdfName.Get("D")) is { } defaults) return defaults;
        if (!create) return null;
        if (config == null) Catalog[OCProperties] = config = new PdfDictionary();
        defaults = new PdfDictionary();
        defaults.SetText(PdfName.Name, "Default");
        config[PdfName.Get("D")] = defaults;
        return defaults;
    }

    internal static bool ContainsReference(PdfArray array, PdfReference reference) =>
        array.Any(item => item is PdfReference r && r.ObjectNumber == reference.ObjectNumber);

    internal bool IsLayerVisible(PdfReference group)
    {
        var config = LayerConfiguration();
        if (config == null) return true;
        // With BaseState OFF every group is hidden unless /ON names it; otherwise every group is
        // shown unless /OFF names it. A missing /D configuration counts as all visible.
        if (config.GetName(PdfName.Get("BaseState"))?.Value == "OFF")
        {
            var on = config.GetArray(PdfName.Get("ON"));
            return on != null && ContainsReference(on, group);
        }
        var off = config.GetArray(PdfName.Get("OFF"));
        return off == null || !ContainsReference(off, group);
    }

    internal void SetLayerState(PdfLayer layer, string key, bool add)
    {
        void Remove(PdfArray? from)
        {
            if (from == null) return;
            for (var i = from.Count - 1; i >= 0; i--)
                if (from[i] is PdfReference r && r.ObjectNumber == layer.Reference.ObjectNumber)
                    from.RemoveAt(i);
        }

        var configuration = LayerConfiguration(true)!;
        // The OFF key is handled by visibility rather than by list: with BaseState OFF a visible
        // layer must be named in /ON, with any other base state a hidden layer must be named in
        // /OFF.
        if (key == "OFF")
        {
            // The layer leaves both lists; the base state decides which list, if any, must name it.
            bool baseOff = configuration.GetName(PdfName.Get("BaseState"))?.Value == "OFF";
            Remove(configuration.GetArray(PdfName.Get("ON")));
            Remove(configuration.GetArray(PdfName.Get("OFF")));
            // Here add means "should be hidden"; when it equals baseOff, the base state alone
            // already gives that result, so the layer is left out of both lists.
            if (baseOff == add) return; // base state already gives the wanted result
            key = baseOff ? "ON" : "OFF";
        }
        else { Remove(configuration.GetArray(PdfName.Get(key))); if (!add) return; }
        var array = configuration.GetArray(PdfName.Get(key));
        if (array == null) configuration[PdfName.Get(key)] = array = new PdfArray();
        array.Add(layer.Reference);
    }

    private static readonly PdfName EmbeddedFilesKey = PdfName.Get("EmbeddedFiles");
    private static readonly PdfName OCProperties = PdfName.Get("OCProperties");
    private static readonly PdfName OCGs = PdfName.Get("OCGs");

    // Visibility of optional content: an OCG or a membership dictionary; unknown
    // values are drawn.
    internal bool IsHiddenContent(PdfObject? optionalContent)
    {
        if (optionalContent is not PdfReference reference || reference.Resolve() is not PdfDictionary node) return false;
        // A plain OCG reference is looked up directly; only a dictionary typed /OCMD is read as a
        // membership dictionary.
        if (node.GetName(PdfName.Type)?.Value != "OCMD") return !IsLayerVisible(reference);
        var references = node[OCGs] is PdfArray array ? array.OfType<PdfReference>().ToList()
            : node[OCGs] is PdfReference single ? [single] : [];
        // A membership dictionary that names no groups has nothing to test against, so its content
        // stays drawn.
        if (references.Count == 0) return false;
        var visible = references.Select(IsLayerVisible).ToList();
        // An absent or unknown /P is read as AnyOn, the default visibility policy. Example: groups
        // visible [true, false] give AllOn hidden, AnyOn shown, AnyOff shown, AllOff hidden.
        bool shown = node.GetName(PdfName.P)?.Value switch
        {
            "AllOn" => visible.All(v => v),
            "AnyOff" => !visible.All(v => v),
            "AllOff" => !visible.Any(v => v),
            _ => visible.Any(v => v),
        };
        return !shown;
    }
    // --- PDF/A ---

    /// <summary>
    /// The PDF/A conformance level to claim. On save the XMP identification and an
    /// output intent are written and the PDF version is adjusted.
    /// </summary>
    public PdfAConformance? Conformance { get; set; }

    /// <summary>The PDF/A identification declared in the XMP metadata, or null.</summary>
    public PdfAIdentification? GetPdfAIdentification()
    {
        var xmp = GetXmpMetadata();
        if (xmp == null) return null;
        var text = Encoding.UTF8.GetString(xmp);
        // A part outside 1 to 4 or an unparsable value counts as no PDF/A identification; a
        // missing conformance becomes an empty string.
        if (!int.TryParse(FindValue("part"), out var part) || part is < 1 or > 4) return null;
        return new PdfAIdentification(part, (FindValue("conformance") ?? "").ToUpperInvariant());

        // Element ("<pdfaid:part>1</pdfaid:part>") or attribute ("pdfaid:part=\"1\"") form.
        string? FindValue(string property)
        {
            var element = System.Text.RegularExpressions.Regex.Match(text,
                $@"<pdfaid:{property}>\s*([^<\s]+)\s*</pdfaid:{property}>");
            if (element.Success) return element.Groups[1].Value;
            var attribute = System.Text.RegularExpressions.Regex.Match(text,
                "pdfaid:" + property + @"\s*=\s*[""']([^""']+)[""']");
            return attribute.Success ? attribute.Groups[1].Value : null;
        }
    }

    /// <summary>The document's XMP metadata stream (the <c>/Metadata</c> catalog entry), or null.</summary>
    public byte[]? GetXmpMetadata() => Catalog.GetStream(PdfName.Metadata)?.GetBytes();

    /// <summary>Replaces (or removes, given null) the document's XMP metadata stream.</summary>
    public void SetXmpMetadata(byte[]? xmp)
    {
        if (xmp == null)
        {
            Catalog.Remove(PdfName.Metadata);
            return;
        }
        // The metadata stream is stored uncompressed so it remains readable as plain XML.
        var stream = new PdfStream(xmp, compress: false);
        stream[PdfName.Type] = PdfName.Metadata;
        stream[PdfName.Subtype] = PdfName.XML;
        // An existing indirect stream is replaced under its object number, so other references to
        // it remain valid.
        if (Catalog[PdfName.Metadata] is PdfReference current)
            ReplaceObject(current, stream);
        else
            Catalog[PdfName.Metadata] = AddObject(stream);
    }

    /// <summary>
    /// Checks the document against a PDF/A conformance level. When a conformance
    /// is claimed, its metadata is applied first, as a save would. Only the
    /// automatically checkable rules are verified; the rest of the standard
    /// remains the user's responsibility.
    /// </summary>
    public IReadOnlyList<string> CheckPdfA(PdfAConformance conformance)
    {
        // With a claim on an unencrypted document, the save-time metadata is written into the
        // document first, so the check sees what a save would produce.
        if (Conformance != null && !IsEncrypted) ApplyConformance(new PdfSaveOptions());
        return PdfAChecker.Check(this, conformance);
    }

    /// <summary>Keeps the Info dictionary and the XMP metadata in step with each other and with the save options.</summary>
    private void UpdateDocumentInfo(PdfSaveOptions options)
    {
        bool producerChanged = false;
        // The producer is changed only for documents read from a file; a new document already
        // carries the library name from Create.
        if (options.UpdateProducer && IsOpenedFromFile)
        {
            var producer = Info.Producer;
            if (string.IsNullOrWhiteSpace(producer)) Info.Producer = ProducerName;
            else if (!producer.Contains(ProducerName, StringComparison.Ordinal))
                Info.Producer = producer + "; modified with " + ProducerName;
            // producerChanged drives the XMP update below; it stays false when the producer
            // already named this library.
            producerChanged = Info.Producer != producer;
        }
        if (options.UpdateModificationDate)
            Info.ModificationDate = DateTimeOffset.Now;
        // Keep already-present XMP in step without implying any PDF/A promise.
        if (Conformance == null && _uaConformance == null && XmpExtensions.Count <= 0
            && GetXmpMetadata() is { } xmp)
        {
            bool isPdfA = GetPdfAIdentification() != null;
            if (options.UpdateModificationDate || producerChanged || isPdfA)
                if (PdfA.XmpMetadata.Update(xmp, Info,
                        options.UpdateModificationDate, producerChanged, isPdfA) is { } updated)
                    SetXmpMetadata(updated);
        }
    }

    private void ApplyConformance(PdfSaveOptions options)
    {
        // Nothing is rewritten when neither a conformance claim nor custom extension schemas
        // exist.
        if (Conformance is not { } level && _uaConformance == null && XmpExtensions.Count == 0)
            return;
        if (Conformance is { } known)
        {
            if (IsEncrypted)
                throw new PdfException("PDF/A documents must not be encrypted.");
            // The equality binds first: the check throws when "is PDF/UA-2" and "is PDF/A-4"
            // disagree, so UA-2 requires part 4 and part 4 requires UA-2, while UA-1 with A-1, A-2
            // or A-3 passes.
            if (_uaConformance is { } ua && ua == PdfUAConformance.PdfUA2 != (known.Part() == 4))
                throw new PdfException(ua == PdfUAConformance.PdfUA2
                    ? "PDF/UA-2 is based on PDF 2.0 and can only be combined with PDF/A-4."
                    : "PDF/A-4 is based on PDF 2.0 and can only be combined with PDF/UA-2.");
            if (known == PdfAConformance.PdfA1B)
            {
                if (options.UseObjectStreams)
                    throw new PdfException("PDF/A-1 does not allow object streams; set UseObjectStreams = false.");
                // PDF/A-1 always writes 1.4, even for an incremental save.
                Version = "1.4";
            }
            else if (known.Part() == 4)
            {
                // PDF/A-4 is based on PDF 2.0; an incremental update keeps the base file's version.
                if (!options.Incremental) Version = "2.0";
            }
            else if (string.CompareOrdinal(Version, "1.7") != 0 && !options.Incremental)
                Version = "1.7"; // PDF/A-2 and -3 are based on 1.7
        }
        else if (_uaConformance == PdfUAConformance.PdfUA2)
        {
            if (string.CompareOrdinal(Version, "2.0") < 0 && !options.Incremental)
                Version = "2.0"; // PDF/UA-2, ISO 14289-2
        }
        else if (string.CompareOrdinal(Version, "1.7") < 0 && !options.Incremental)
            Version = "1.7"; // claim-driven extension schema, PDF 1.7 baseline
        // The creation date falls back to the modification date.
        Info.ModificationDate = DateTimeOffset.Now;
        Info.CreationDate ??= Info.ModificationDate;
        Info.Producer ??= ProducerName;
        // /Trapped is removed from Info, so Info holds no entry the newly written XMP omits.
        Info.Remove(PdfName.Trapped);
        SetXmpMetadata(PdfA.XmpMetadata.Create(Info, Conformance, _uaConformance, Language, XmpExtensions));
        // A PDF/UA claim or extension schemas alone need no output intent.
        if (Conformance == null) return;
        // PDF/A requires an output intent; an sRGB one is added when none exists.
        var intents = Catalog.GetArray(PdfName.Get("OutputIntents"));
        // An existing, non-empty /OutputIntents array is kept as it is.
        if (intents == null || intents.Count == 0)
        {
            var profile = new PdfStream(SrgbProfile.Bytes);
            profile.Set(PdfName.N, 3);
            var intent = new PdfDictionary(PdfName.Get("OutputIntent"));
            intent[PdfName.S] = PdfName.Get("GTS_PDFA1");
            intent.SetText(PdfName.Get("OutputConditionIdentifier"), "sRGB IEC61966-2.1");
            intent.SetText(PdfName.Get("Info"), "sRGB IEC61966-2.1");
            intent.SetText(PdfName.Get("RegistryName"), "http://www.color.org");
            intent[PdfName.Get("DestOutputProfile")] = AddObject(profile);
            Catalog[PdfName.Get("OutputIntents")] = new PdfArray(AddObject(intent));
        }
    }

    // --- Redaction ---

    internal void MarkRedacted()
    {
        _redacted = true;
    }

    /// <summary>Removes every occurrence of the text from the pages' content and reports what was changed.</summary>
    public RedactionResult RedactText(string text,
        StringComparison comparison = StringComparison.Ordinal,
        RedactionOptions? options = null) => PdfRedactor.RedactText(this, text, comparison, options);

    /// <summary>Removes every match of the pattern from the pages' content and reports what was changed.</summary>
    public RedactionResult RedactText(System.Text.RegularExpressions.Regex pattern,
        RedactionOptions? options = null) => PdfRedactor.RedactText(this, pattern, options);

    /// <summary>Applies the document's marked redaction areas, removing the content beneath them.</summary>
    public RedactionResult ApplyRedactions(RedactionOptions? options = null) => PdfRedactor.ApplyRedactions(this, options);

    /// <summary>An incremental update would keep the original bytes, leaving the
    /// removed content recoverable in the prior revision.</summary>
    private void CheckRedactedSave(PdfSaveOptions options)
    {
        if (_redacted && options.Incremental)
            throw new PdfException("Redacted documents must be saved completely (Incremental = false); an incremental update would keep the removed content in the file.");
    }

    /// <summary>Raised with the save options before the document is saved.</summary>
    internal event Action<PdfSaveOptions>? BeforeSave;
    internal FontResource GetFontResource(PdfFont font)
    {
        if (!_fontResources.TryGetValue(font, out var resource))
        {
            resource = font.CreateResource(this);
            _fontResources[font] = resource;
        }
        return resource;
    }

    /// <summary>Adds an image (or finds an already added one) and returns its reference.</summary>
    public PdfReference GetImageReference(PdfImage image)
    {
        if (!_images.TryGetValue(image, out var reference))
        {
            reference = AddObject(image.CreateStream(this));
            _images[image] = reference;
        }
        return reference;
    }

    internal PdfReference GetGraphicsState(double fillAlpha, double strokeAlpha, string? blendMode)
    {
        // Alphas are rounded to three decimals before they become the key, so values like 0.5 and
        // 0.50001 share one ExtGState; the rounded values are also what gets written.
        var key = (Math.Round(fillAlpha, 3), Math.Round(strokeAlpha, 3), blendMode);
        if (!_graphicsStates.TryGetValue(key, out var reference))
        {
            var dictionary = new PdfDictionary(PdfName.ExtGState);
            dictionary.Set(PdfName.Get("ca"), key.Item1);
            dictionary.Set(PdfName.Get("CA"), key.Item2);
            if (blendMode != null) dictionary[PdfName.Get("BM")] = PdfName.Get(blendMode);
            reference = AddObject(dictionary);
            _graphicsStates[key] = reference;
        }
        return reference;
    }

    internal void PrepareFontsForReading()
    {
        foreach (var resource in _fontResources.Values) resource.PrepareForReading();
    }

    // --- Encryption ---

    /// <summary>Whether the document is encrypted.</summary>
    public bool IsEncrypted => Trailer.ContainsKey(PdfName.Encrypt);

    /// <summary>Whether the password opened the document as its owner (false for a
    /// user-password open and for public-key decryption, whose permissions are
    /// recipient-specific). Documents without encryption report true.</summary>
    public bool IsOwnerAccess => _security?.IsOwnerAccess ?? true;

    /// <summary>When true, changing or removing the encryption does not require owner access.</summary>
    public bool IgnorePermissions { get; set; }

    /// <summary>The permissions granted by the password used to open the document.</summary>
    public PdfPermissions Permissions =>
        _security is { IsOwnerAccess: false } security ? (PdfPermissions)(security.Permissions & (int)PdfPermissions.All) : PdfPermissions.All;

    /// <summary>The encryption revision, or 0 for a document without encryption.</summary>
    public int EncryptionRevision => _security?.Revision ?? 0;

    private string? _openPassword; internal string? OpenPassword => _openPassword;
    private X509Certificate2? _openCertificate; internal X509Certificate2? OpenCertificate => _openCertificate;

    /// <summary>Whether the document uses certificate-based (public-key) encryption.</summary>
    public bool IsCertificateEncrypted
    {
        get
        {
            var security = Trailer.GetDictionary(PdfName.Encrypt);
            return security != null && PublicKeySecurity.IsPublicKey(security);
        }
    }

    private void InitSecurity(string? password, X509Certificate2? certificate)
    {
        _openPassword = password;
        _openCertificate = certificate;
        if (!IsEncrypted) return;
        // The encryption dictionary itself is never decrypted.
        if (Trailer[PdfName.Encrypt] is PdfReference securityReference)
            Store.EncryptObjectNumber = securityReference.ObjectNumber;
        var security = (Trailer.GetDictionary(PdfName.Encrypt))
            ?? throw new PdfException("Invalid /Encrypt entry.");
        // Which handler opens the file depends on the /Encrypt dictionary: a public-key dictionary
        // needs the certificate, a standard one needs the password and the first /ID string.
        _security = PublicKeySecurity.IsPublicKey(security)
            ? PublicKeySecurity.Open(security, certificate)
            : StandardSecurityHandler.Open(security, Trailer.GetArray(PdfName.ID), password);
        Store.Decryptor = _security;
    }

    /// <summary>
    /// Encrypts the document. The /ID of the trailer is kept (or created), the
    /// security handler is created from the options (passwords or recipient
    /// certificates), and everything is encrypted on save.
    /// </summary>
    public void Encrypt(PdfEncryptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!IsOwnerAccess && !IgnorePermissions)
            throw new PdfException("Changing the encryption requires the owner password (or IgnorePermissions).");
        var id = Trailer.GetArray(PdfName.ID);
        // The standard handler derives its key from the first /ID string, so one is created when
        // missing or unreadable; both halves get the same 16 random bytes.
        if (id is not { Count: > 0 } || id.GetString(0) == null)
        {
            var identifier = new PdfString(RandomNumberGenerator.GetBytes(16), true);
            Trailer[PdfName.ID] = new PdfArray(identifier, identifier);
            id = Trailer.GetArray(PdfName.ID)!;
        }
        (StandardSecurityHandler Handler, PdfDictionary Dictionary) created;
        if (options.Recipients.Count > 0)
        {
            // Certificate encryption supplies its own keys; passwords would be silently ignored.
            if (options.UserPassword.Length > 0 || options.OwnerPassword.Length > 0)
                throw new ArgumentException(
                    "Use either passwords or recipient certificates, not both.", nameof(options));
            created = PublicKeySecurity.Create(options);
        }
        else
        {
            created = StandardSecurityHandler.Create(options, id.GetString(0)!.Bytes);
        }
        var (handler, dictionary) = created;
        Trailer[PdfName.Encrypt] = AddObject(dictionary);
        _security = handler;
        _encryptionChanged = true;
        // AES-256 raises the version to at least 2.0 and AES-128 to at least 1.6; a version
        // already higher is never lowered.
        if (options.Algorithm == PdfEncryptionAlgorithm.Aes256 && string.CompareOrdinal(Version, "2.0") < 0) Version = "2.0";
        else if (options.Algorithm == PdfEncryptionAlgorithm.Aes128 && string.CompareOrdinal(Version, "1.6") < 0) Version = "1.6";
    }

    /// <summary>Removes encryption (needs the owner password when the document is encrypted).</summary>
    public void RemoveEncryption()
    {
        if (!IsEncrypted) return;
        if (!IsOwnerAccess && !IgnorePermissions)
            throw new PdfException("Removing the encryption requires the owner password (or IgnorePermissions).");
        Trailer.Remove(PdfName.Encrypt);
        _security = null;
        _encryptionChanged = true;
    }

    private IO.IObjectEncryptor? CreateEncryptor(PdfSaveOptions options)
    {
        // Changed or removed encryption has to be written into every object, which an incremental
        // update of the prior revision cannot do.
        if (options.Incremental && _encryptionChanged)
            throw new PdfException("Encryption settings were changed; the document must be saved completely (Incremental = false).");
        // With encryption removed the trailer has no /Encrypt, so null is returned and objects are
        // written in plain form.
        if (!IsEncrypted) return null;
        return _security;
    }

    /// <summary>The page layout used when the document is opened.</summary>
    public PdfPageLayout PageLayout
    {
        get => Enum.TryParse(Catalog.GetName(PdfName.Get("PageLayout"))?.Value, out PdfPageLayout layout)
            ? layout : PdfPageLayout.SinglePage;
        set => Catalog[PdfName.Get("PageLayout")] = PdfName.Get(value.ToString());
    }

    /// <summary>
    /// How the window should be presented when the document is opened.
    /// </summary>
    public PdfPageMode PageMode
    {
        get => Enum.TryParse(Catalog.GetName(PdfName.Get("PageMode"))?.Value, out PdfPageMode mode)
            ? mode : PdfPageMode.UseNone;
        set => Catalog[PdfName.Get("PageMode")] = PdfName.Get(value.ToString());
    }

    /// <summary>Viewer preferences, created on the catalog on demand.</summary>
    public PdfViewerPreferences ViewerPreferences =>
        _viewerPreferences ??= new PdfViewerPreferences(this);

    /// <summary>
    /// The outline tree, created on first use. Creating it makes the document open the
    /// bookmarks pane (<see cref="PdfPageMode.UseOutlines"/>), which callers can override later.
    /// </summary>
    public PdfOutline Outlines
    {
        get
        {
            var catalog = Catalog;
            if (catalog.GetDictionary(PdfName.Outlines) is { } existing)
            {
                // An inline outline dictionary is made an indirect object.
                var reference = catalog[PdfName.Outlines] as PdfReference ?? AddObject(existing);
                catalog[PdfName.Outlines] = reference;
                return new PdfOutline(this, existing, reference);
            }
            var root = new PdfDictionary(PdfName.Outlines);
            var rootReference = AddObject(root);
            catalog[PdfName.Outlines] = rootReference;
            // Only a newly created outline changes the page mode; opening an existing one leaves
            // it unchanged.
            PageMode = PdfPageMode.UseOutlines;
            return new PdfOutline(this, root, rootReference);
        }
    }

    /// <summary>Whether the document has an outline tree at all (read-only inspection).</summary>
    public bool HasOutlines => Catalog.GetDictionary(PdfName.Outlines)?.ContainsKey(PdfName.First) == true;

    /// <summary>The one-based page index that an outline item or name points at, or null.</summary>
    internal int? ResolveDestinationPage(PdfObject? destination)
    {
        destination = destination?.Resolve();
        // Names and strings are looked up as named destinations; a dictionary found there holds
        // the destination in /D.
        if (destination is PdfString or PdfName) destination = LookupNamedDestination(destination);
        if (destination is PdfDictionary { } hasD) destination = hasD.Get(PdfName.Get("D"));
        if (destination is not PdfArray { Count: > 0 } array) return null;
        if (array[0] is PdfReference pageReference)
        {
            var page = pageReference.Resolve();
            var pages = Pages;
            for (var i = 0; i < pages.Count; i++)
                if (ReferenceEquals(pages[i].Dictionary, page)) return i + 1;
            return null;
        }
        // A number as the first element is a zero-based page index, as used in remote
        // destinations; one is added to give the one-based number.
        if (array[0] is PdfNumber pageIndex) return pageIndex.IntValue + 1;
        return null;
    }

    private PdfObject? LookupNamedDestination(PdfObject name)
    {
        // A name looks in the catalog's /Dests dictionary, while a string looks in the /Names
        // /Dests name tree.
        if (name is PdfName legacyName)
            return Catalog.GetDictionary(PdfName.Dests)?.Get(legacyName);
        // A named destination tree lookup, resolving through /Kids links.
        var key = ((PdfString)name).Bytes;
        var tree = Catalog.GetDictionary(PdfName.Get("Names"))
            ?.GetDictionary(PdfName.Dests);
        return tree == null ? null : FindInNameTree(tree, key, 0);
    }

    private static PdfObject? FindInNameTree(PdfDictionary node, byte[] key, int depth)
    {
        // Recursion stops after 32 levels, so a cyclic /Kids chain cannot overflow the stack.
        if (depth > 32) return null;
        if (node.GetArray(PdfName.Get("Names")) is { } names)
            for (var i = 0; i + 1 < names.Count; i += 2)
                if (names.Get(i) is PdfString s && s.Bytes.AsSpan().SequenceEqual(key))
                    return names.Get(i + 1);
        if (node.GetArray(PdfName.Kids) is { } kids)
            foreach (var kid in kids)
                if (kid.Resolve() is PdfDictionary result && FindInNameTree(result, key, depth + 1) is { } found)
                    return found;
        return null;
    }

    /// <summary>
    /// The text of the document, in page order. The text layer is reconstructed
    /// from the glyphs' code→Unicode mapping (see <see cref="TextExtractionOptions"/> for
    /// the limits); content that cannot be read is skipped.
    /// </summary>
    public string ExtractText(TextExtractionOptions? options = null) =>
        PdfTextExtractor.ExtractText(this, options);

    /// <summary>Logical page numbering (/PageLabels), created on first use.</summary>
    public PdfPageLabels PageLabels => _pageLabels ??= new PdfPageLabels(this);

    /// <summary>The printed label of a page, or null when labels are not used (or the page does not exist).</summary>
    public string? GetPageLabel(int pageNumber) => PageLabels.GetLabel(pageNumber);
}
