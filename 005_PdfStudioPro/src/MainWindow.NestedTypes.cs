/*
 * Holds the data types and helpers that MainWindow uses for its open documents and editing tools.
 * Each tab keeps its undo history as a list of file revisions, an index into that list, and the
 * path last saved, so dirtiness is derived rather than stored. Fixed tables supply highlight
 * colours and vector shape icons. The paragraph helpers walk a WPF rich-text paragraph and flatten
 * its inlines into styled runs for the PDF engine, merging neighbouring runs that share a font.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using CydeVan;
using static PdfStudioPro.ProfessionalPdf;
using static PdfStudioPro.PdfEngine;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs a display label with its RGB highlight colour; the label is kept in Italian
    /// as it stands.
    /// </summary>
    static readonly (string Name, System.Windows.Media.Color Color)[] HighlightPalette =
    {
        ("Giallo", System.Windows.Media.Color.FromRgb(255, 222, 36)),
        ("Verde", System.Windows.Media.Color.FromRgb(90, 207, 114)),
        ("Azzurro", System.Windows.Media.Color.FromRgb(78, 177, 247)),
        ("Rosa", System.Windows.Media.Color.FromRgb(244, 125, 180)),
        ("Arancione", System.Windows.Media.Color.FromRgb(255, 160, 74)),
        ("Viola", System.Windows.Media.Color.FromRgb(171, 137, 238)),
    };
    /// <summary>
    /// One undo step: the file holding that state with its Info, plus an optional page number and
    /// selection.
    /// </summary>
    sealed record Revision(string Path, Info Info, int Page = 0, int[]? Selection = null);
    static readonly Brush LicensePromptBackground = ColorBrush(234, 246, 240);
    static readonly Brush LicenseWarningBackground = ColorBrush(255, 243, 214);
    static readonly Brush LicenseWarningInk = ColorBrush(104, 66, 11);
    static readonly Brush LicensePromptInk = ColorBrush(25, 72, 59);
    /// <summary>
    /// Registered without metadata, so the property starts as false.
    /// </summary>
    public static readonly DependencyProperty CanInsertPagesProperty = DependencyProperty.Register(nameof(CanInsertPages), typeof(bool), typeof(MainWindow));
    /// <summary>
    /// Per-tab state; property setters raise no change events, so bound views only see new values
    /// after Refresh.
    /// </summary>
    private sealed class DocumentTab : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Name { get; set; } = "";
        public int Zoom { get; set; }
        public double Horizontal { get; set; }
        public double Vertical { get; set; }
        public List<Revision> History { get; set; } = new();
        /// <summary>
        /// Index into History of the current revision; -1 means the tab has no revision yet, which
        /// keeps Dirty false.
        /// </summary>
        public int Version { get; set; } = -1;
        public string Saved { get; set; } = "";
        public string? Path { get; set; }
        public string? Fingerprint { get; set; }
        /// <summary>
        /// Structured tabs show the bare name; PDF tabs add the extension and a bullet when
        /// unsaved, e.g. "report" with changes becomes "report.pdf •".
        /// </summary>
        public string Label => Structured is not null ? Name : Name + ".pdf" + (Dirty ? " •" : "");
        /// <summary>
        /// Compares the current revision's file path with the saved one, so undoing back to the
        /// saved revision clears the flag.
        /// </summary>
        public bool Dirty => Version >= 0 && History[Version].Path != Saved;
        public string? Password { get; set; }
        public StructuredTab? Structured { get; set; }
        public bool Selected { get; private set; }
        /// <summary>
        /// Notifies both Selected and Label, so calling it also refreshes the dirty marker after an
        /// edit or save.
        /// </summary>
        public void Refresh(bool selected)
        {
            Selected = selected;
            PropertyChanged?.Invoke(this, new(nameof(Selected)));
            PropertyChanged?.Invoke(this, new(nameof(Label)));
        }
    }
    /// <summary>
    /// Icon paths use WPF path markup in a 64 by 40 box; Open is true only for the line and the
    /// arrows, which have no area to fill.
    /// </summary>
    static readonly (string Name, string Icon, bool Open)[] CommonShapes =
    {
        ("Linea", "M 6,20 L 58,20", true), ("Freccia", "M 6,20 L 58,20 M 49,13 L 58,20 L 49,27", true),
        ("Freccia a doppia punta", "M 6,20 L 58,20 M 15,13 L 6,20 L 15,27 M 49,13 L 58,20 L 49,27", true),
        ("Rettangolo", "M 6,4 H 58 V 36 H 6 Z", false), ("Rettangolo arrotondato", "M 14,4 H 50 Q 58,4 58,12 V 28 Q 58,36 50,36 H 14 Q 6,36 6,28 V 12 Q 6,4 14,4 Z", false),
        ("Ellisse", "M 6,20 A 26,16 0 1 1 58,20 A 26,16 0 1 1 6,20", false), ("Triangolo", "M 32,4 L 58,36 H 6 Z", false), ("Rombo", "M 32,4 L 58,20 L 32,36 L 6,20 Z", false),
    };
    /// <summary>
    /// Personal stamps are stored per user under the local application data folder.
    /// </summary>
    static readonly string StampDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RG-Tech", "PdfStudioPro", "Stamps");
    /// <summary>A saved image stamp: its size in page units, its angle and its PNG. The stored JSON
    /// also carries the format version and when it was saved.</summary>
    private sealed record PersonalStamp(string Name, double Width, double Height, double Angle, byte[] Png)
    {
        /// <summary>
        /// Lets a stamp be created with no arguments: empty name, zero size and angle, and an empty
        /// PNG.
        /// </summary>
        public PersonalStamp() : this("", 0, 0, 0, []) { }
        public int Version { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
    }
    private sealed record StampMenuEntry(PersonalStamp Stamp, BitmapSource Preview);
    /// <summary>
    /// Margin top and line height are divided by draftScale and clamped, so a 30 top margin at
    /// scale 1.5 gives 20 and 400 gives 180; NaN or infinite values, such as automatic line height,
    /// become 0.
    /// </summary>
    private InlineParagraph Payload(Paragraph paragraph)
    {
        List<InlineRun> spans = new();
        Collect(paragraph.Inlines, ref spans);
        // Justified and any other alignment fall back to Left.
        BoxAlignment alignment = paragraph.TextAlignment switch { TextAlignment.Center => BoxAlignment.Center, TextAlignment.Right => BoxAlignment.Right, _ => BoxAlignment.Left };
        double before = double.IsFinite(paragraph.Margin.Top) ? Math.Clamp(paragraph.Margin.Top / draftScale, 0, 180) : 0;
        double lineHeight = double.IsFinite(paragraph.LineHeight) ? Math.Clamp(paragraph.LineHeight / draftScale, 0, 220) : 0;
        // An empty paragraph still yields one empty run so its font survives.
        if (spans.Count == 0) spans.Add(new("", InlineStyle(paragraph)));
        // Leading is preserved when the source text came from OCR rows or any rich section asks
        // for it.
        return new(spans.ToArray(), alignment, before, lineHeight, PreserveLeading: originalText?.OcrRows == true || originalText?.Rich?.Any(section => section.PreserveLeading) == true);
    }
    /// <summary>
    /// Recurses into Span and its subclasses such as Bold or Hyperlink; inlines other than spans,
    /// runs and line breaks are dropped.
    /// </summary>
    private void Collect(InlineCollection group, ref List<InlineRun> spans)
    {
        foreach (Inline inline in group)
        {
            if (inline is Span span) Collect(span.Inlines, ref spans);
            else if (inline is Run run) Append(run.Text, run, ref spans);
            else if (inline is LineBreak) Append("\n", inline, ref spans);
        }
    }
    /// <summary>
    /// Control characters other than tab, newline and carriage return are removed, then text joins
    /// the previous run when the fonts are equal, so "Hel" and "lo" in one style become "Hello".
    /// </summary>
    private void Append(string value, TextElement element, ref List<InlineRun> spans)
    {
        string text = new(value.Where(character => !char.IsControl(character) || character is '\t' or '\n' or '\r').ToArray());
        InlineFont font = InlineStyle(element);
        InlineRun? last = spans.LastOrDefault();
        // Runs are records, so the merged run is a copy that replaces the last entry.
        if (last is not null && last.Font == font) spans[^1] = last with { Text = last.Text + text };
        else spans.Add(new(text, font));
    }
    /// <summary>
    /// Links a form widget on a page of a given revision to the control that edits it.
    /// </summary>
    sealed record WidgetEntry(Revision Source, int Page, ProfessionalPdf.Widget Widget, Control Editor);
    /// <summary>
    /// Draws a 2-pixel teal line at Y across the adorned element, inset 2 pixels left and 12 right;
    /// setting Y does not redraw on its own.
    /// </summary>
    private sealed class PageDropMarker : Adorner
    {
        static readonly Pen Stroke = new(System.Windows.Media.Brushes.Teal, 2);

        public PageDropMarker(UIElement element) : base(element) { }
        public double Y { get; set; }
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
            => drawingContext.DrawLine(Stroke, new(2, Y), new(RenderSize.Width - 12, Y));
    }
    /// <summary>
    /// The page number is fixed at creation; the thumbnail arrives later and notifies bindings when
    /// set.
    /// </summary>
    private sealed class PageTile : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public PageTile(int number) => Number = number;
        public int Number { get; }
        public BitmapSource? Thumbnail { get; private set; }

        internal void SetThumbnail(BitmapSource value)
        {
            Thumbnail = value;
            PropertyChanged?.Invoke(this, new(nameof(Thumbnail)));
        }
    }
    /// <summary>
    /// State of a tab showing a structured XML document: the parsed content, its signed envelope,
    /// the content type and the current view options.
    /// </summary>
    private sealed class StructuredTab
    {
        public StructuredTab(StructuredXml? xml, SignedEnvelope? envelope, string? contentType)
        {
            Xml = xml;
            Envelope = envelope;
            ContentType = contentType;
            // The starting view is the richest form available: the official form, then the compact
            // one, and the XML source when neither was parsed.
            Mode = xml?.Official is not null ? StructuredMode.Official : xml?.Compact is not null ? StructuredMode.Compact : StructuredMode.Source;
        }

        internal StructuredXml? Xml { get; }
        internal SignedEnvelope? Envelope { get; }
        internal string? ContentType { get; }
        internal StructuredMode Mode { get; set; }
        internal SignedEnvelope.SignatureCheck[]? Checks { get; set; }
        internal bool VerificationFailed { get; set; }
        internal bool Folded { get; set; }
    }
}
