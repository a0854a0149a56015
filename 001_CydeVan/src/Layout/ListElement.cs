using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>A bulleted or numbered list. Each item is a <see cref="ListItem"/> that can
/// contain multiple paragraphs/elements and nested lists. Items produce
/// <c>LI</c>/<c>Lbl</c>/<c>LBody</c> structure under <c>L</c>. When the list is not
/// tagged into a structure parent, the label is drawn as an artifact.</summary>
public sealed class ListElement : LayoutElement {
    private readonly List<ListItem> _items = new();

    public ListElement(ListStyle style = ListStyle.Bullet) => Style = style;

    public IReadOnlyList<ListItem> Items => _items;
    public ListStyle Style { get; set; }
    /// <summary>Starting number for ordered list styles. Default 1.</summary>
    public int StartNumber { get; set; } = 1;
    public PdfFont Font { get; set; } = PdfStandardFont.Helvetica;
    public double FontSize { get; set; } = 10;
    public PdfColor Color { get; set; } = PdfColor.Black;
    /// <summary>Width reserved for the item label (bullet/number) in points.
    /// Labels are right-aligned in this column. Default 18.</summary>
    public double LabelWidth { get; set; } = 18;
    public double ItemSpacing { get; set; } = 2;
    /// <summary>Custom label generator, e.g. <c>n => $"{n})"</c> or roman numerals.
    /// Overrides <see cref="Style"/>'s plain formatting when set; the list is then
    /// numbered as "Ordered" under PDF/UA-2 and carries no numbering attribute otherwise.</summary>
    public Func<int, string>? LabelFormatter { get; set; }

    /// <summary>Adds an item with a simple text body. Returns its <see cref="ListItem"/>
    /// for further configuration (nested lists, custom label, etc.).</summary>
    public ListItem AddItem(string text) {
        var item = new ListItem().Add(new Paragraph(text, Font, FontSize) { Color = Color });
        _items.Add(item);
        return item;
    }

    public ListItem AddItem(params LayoutElement[] content) {
        var item = new ListItem();
        foreach (var e in content) {
            item.Add(e);
        }

        _items.Add(item);
        return item;
    }

    public ListElement AddItems(params string[] texts) {
        foreach (var t in texts) {
            AddItem(t);
        }

        return this;
    }

    /// <summary>The label for item <paramref name="index"/> as it would be drawn.</summary>
    public string GetLabel(int index) {
        // A per-item custom label wins over the formatter and style; an index past the end skips
        // that check and still yields a generated label.
        if (_items.Count > index && _items[index].Label is { } custom) {
            return custom;
        }

        // Numbering is one-based from StartNumber, so with StartNumber 3 the item at index 2 is
        // labelled with 5.
        int n = StartNumber + index;
        if (LabelFormatter != null) {
            return LabelFormatter(n);
        }

        return Style switch {
            ListStyle.Bullet => "•",
            ListStyle.Dash => "–",
            ListStyle.Decimal => n + ".",
            ListStyle.LowerAlpha => Alpha(n).ToLowerInvariant() + ".",
            ListStyle.UpperAlpha => Alpha(n) + ".",
            ListStyle.LowerRoman => Roman(n).ToLowerInvariant() + ".",
            ListStyle.UpperRoman => Roman(n) + ".",
            _ => ""
        };
    }

    /// <summary>
    /// Bijective base-26: 1 gives A, 26 gives Z, 27 gives AA, 28 gives AB. Zero and negative
    /// numbers are clamped to 1, so they read as A.
    /// </summary>
    private static string Alpha(int n) {
        string s = "";
        n = Math.Max(1, n);
        while (n > 0) {
            // Subtracting one before the modulo and the division is what makes 26 map to Z rather
            // than to "A@" or "BA".
            s = (char)('A' + (n - 1) % 26) + s;
            n = (n - 1) / 26;
        }

        return s;
    }

    internal static string Roman(int n) {
        // Roman numerals have no zero or negatives, and this table cannot form 4000 or more, so
        // those numbers fall back to decimal digits.
        if (n <= 0 || n >= 4000) {
            return n.ToString();
        }

        // Subtractive pairs such as CM and IV sit between their neighbours, so the greedy loop
        // yields 1994 as MCMXCIV.
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < values.Length; i++) {
            while (n >= values[i]) {
                sb.Append(numerals[i]);
                n -= values[i];
            }
        }

        return sb.ToString();
    }

    /// <summary>The /ListNumbering value for the structure element, or null when
    /// none applies (custom labels and dash bullets outside PDF/UA-2).</summary>
    internal string? Numbering(bool pdf20) {
        // A custom formatter's output is opaque, so only the PDF 2.0 generic "Ordered" value can
        // describe it.
        if (LabelFormatter != null) {
            return pdf20 ? "Ordered" : null;
        }

        return Style switch {
            ListStyle.Bullet => "Disc",
            ListStyle.Dash => pdf20 ? "Unordered" : null,
            ListStyle.Decimal => "Decimal",
            ListStyle.LowerAlpha => "LowerAlpha",
            ListStyle.UpperAlpha => "UpperAlpha",
            ListStyle.LowerRoman => "LowerRoman",
            ListStyle.UpperRoman => "UpperRoman",
            _ => null
        };
    }

    /// <summary>
    /// Holds per-item render state across page breaks, so the label and LI/LBody elements are
    /// created once even when the item spans several pages.
    /// </summary>
    private sealed class PreparedItem {
        public PreparedItem(string label, List<LayoutBox> boxes) { Label = label; Boxes = boxes; }
        public string Label { get; }
        public List<LayoutBox> Boxes { get; }
        public bool LabelDrawn { get; set; }
        public PdfStructureElement? ListItemElement { get; set; }
        public PdfStructureElement? BodyElement { get; set; }
    }

    internal override LayoutBox Prepare(double width) {
        // Item content is laid out in the width left after the label column, with at least 1 point
        // so that a narrow list still prepares.
        double contentWidth = Math.Max(1, width - LabelWidth);
        var prepared = new List<PreparedItem>();
        for (int i = 0; i < _items.Count; i++) {
            prepared.Add(new PreparedItem(GetLabel(i), _items[i].Content.Select(e => e.Prepare(contentWidth)).ToList()));
        }

        return new ListBox(this, prepared, SpacingBefore, SpacingAfter);
    }

    private sealed class ListBox : LayoutBox {
        private readonly ListElement _list;
        private readonly List<PreparedItem> _items;
        private readonly double _before;
        private readonly double _after;
        private PdfStructureElement? _element;

        public ListBox(ListElement list, List<PreparedItem> items, double before, double after, PdfStructureElement? element = null) {
            _list = list;
            _items = items;
            _before = before;
            _after = after;
            _element = element;
        }

        /// <summary>
        /// Spacing is only added between items, so one item adds none and three items add two gaps.
        /// </summary>
        public override double Height =>
            _before + _items.Sum(i => i.Boxes.Sum(b => b.Height)) + Math.Max(0, _items.Count - 1) * _list.ItemSpacing + _after;

        /// <summary>
        /// With no explicit baseline on the first box, the font ascent stands in so that callers
        /// can still align the list.
        /// </summary>
        public override double? FirstBaseline => _items.Count > 0 && _items[0].Boxes.Count > 0
            ? _before + (_items[0].Boxes[0].FirstBaseline ?? _list.Font.GetAscent(_list.FontSize))
            : null;

        public override LayoutBox? Render(PdfCanvas canvas, double x, double top, double availableHeight, bool force, out double usedHeight) {
            double consumed = _before;
            bool renderedAny = false;

            PdfStructureElement? previousParent = canvas.StructureParent;
            // Register under the structure parent in effect when the list first RENDERS,
            // not where Add() was called: the document is often still inside artifact
            // markup (header/footer content) at Add time, which would push the L into
            // /Artifact /Structure. Continuation pages reuse the same element so the
            // list flows as one L.
            if (previousParent != null && _element is null) {
                _element = previousParent.AddChild(_list.StructureType ?? "L");
                if (_list.Numbering(canvas.Document.UAConformance == PdfUAConformance.PdfUA2) is { } numbering) {
                    _element.SetAttribute("List", "ListNumbering", PdfName.Get(numbering));
                }
            }

            try {
                for (int i = 0; i < _items.Count; i++) {
                    var item = _items[i];
                    if (i > 0) {
                        consumed += _list.ItemSpacing;
                    }

                    if (_element != null) {
                        // The ??= keeps one LI and one LBody per item when a split item resumes on
                        // a later page.
                        item.ListItemElement ??= _element.AddChild("LI");
                        item.BodyElement ??= item.ListItemElement.AddChild("LBody");
                    }

                    while (item.Boxes.Count > 0) {
                        var first = item.Boxes[0];
                        double itemTop = top - consumed;
                        // Body content is parented to LBody while it renders; the parent is
                        // restored straight after, so the label and later items see the list's own
                        // parent.
                        canvas.StructureParent = item.BodyElement ?? previousParent;
                        // Force applies only until something renders, so at most one forced box
                        // per page, which prevents an endless carry-over when a box cannot fit
                        // anywhere.
                        var rest = first.Render(canvas, x + _list.LabelWidth, itemTop, Math.Max(0, availableHeight - consumed), force && !renderedAny, out double h);
                        canvas.StructureParent = previousParent;

                        // A zero-height render that still finished the box counts as drawn; a
                        // zero-height render that left a remainder means nothing fit here.
                        if (h > 0 || rest is null) {
                            // Draw the bullet/number only once, on the first
                            // page the item actually touches.
                            renderedAny = true;
                            if (!item.LabelDrawn) {
                                DrawLabel(canvas, item, x, itemTop - (first.FirstBaseline ?? _list.Font.GetAscent(_list.FontSize)));
                                item.LabelDrawn = true;
                            }
                        }

                        consumed += h;
                        if (rest is null) {
                            item.Boxes.RemoveAt(0);
                            continue;
                        }

                        item.Boxes[0] = rest;
                        // Reporting zero when nothing fit lets the caller move the whole list to
                        // the next page.
                        usedHeight = renderedAny ? consumed : 0;
                        // The remainder starts at the current item, keeping its prepared state;
                        // the top spacing is dropped once any content has been placed.
                        return new ListBox(_list, _items.GetRange(i, _items.Count - i), renderedAny ? 0 : _before, _after, _element);
                    }
                }
            }
            finally {
                // Restores the caller's structure parent even if a child render throws.
                canvas.StructureParent = previousParent;
            }

            // Trailing spacing is clipped to the space left but never below the content height, so
            // the last page may overflow only by content, never by spacing.
            usedHeight = Math.Min(consumed + _after, Math.Max(availableHeight, consumed));
            return null;
        }

        private void DrawLabel(PdfCanvas canvas, PreparedItem item, double x, double baseline) {
            // An empty label, such as from an unknown style, draws nothing and adds no Lbl
            // element.
            if (item.Label.Length == 0) {
                return;
            }

            var lbl = item.ListItemElement?.AddChild("Lbl");

            // Move the newly added /Lbl kid to the front of the item's /K so the
            // item reads as /Lbl /LBody.
            if (lbl != null) {
                var lblParentK = item.ListItemElement!.Dictionary.GetArray(PdfName.K);
                // AddChild appends, and LBody was added before the label, so the last kid is
                // rotated to the front.
                if (lblParentK != null && lblParentK.Count >= 2) {
                    var labelKid = lblParentK[lblParentK.Count - 1];
                    lblParentK.RemoveAt(lblParentK.Count - 1);
                    lblParentK.Insert(0, labelKid);
                }
            }

            // Untagged items on a tagged canvas draw the label as an artifact.
            if (lbl != null) {
                canvas.BeginTag(lbl);
            }
            else if (canvas.IsTagged) {
                canvas.BeginArtifact();
            }

            // The label is right-aligned 4 points short of the content column, which leaves a gap
            // before the body text.
            canvas.DrawText(
                item.Label, _list.Font, _list.FontSize,
                x + _list.LabelWidth - 4, baseline, _list.Color, TextAlignment.Right);

            // This matches the BeginTag or BeginArtifact above, so every opened tag is closed.
            if (item.ListItemElement != null || canvas.IsTagged) {
                canvas.EndTag();
            }
        }
    }
}
