/*
 * Builds normal appearance streams for AcroForm widgets: single-line, multiline and comb text
 * fields, combo and list boxes, and check box or radio buttons. A /DA string is parsed into a font
 * name, size and colour. The font is resolved from overrides, /DR resources or standard-font
 * names. A form XObject sized to the widget rect, with width and height swapped for 90/270
 * rotation, receives the /MK background and border and then the clipped content. Text and choice
 * generators store the XObject as /AP /N, while button generators store an on/off state dictionary
 * there and then set /AS.
 */
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.IO;
using CydeVan.Layout;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>A parsed /DA (default appearance) string.</summary>
internal sealed record DefaultAppearance(string FontName, double FontSize, PdfColor Color) {
    /// <summary>Parses strings like <c>/Helv 12 Tf 0 g</c>.</summary>
    public static DefaultAppearance Parse(string da) {
        // Defaults apply when the string has no Tf or colour operator; a size of 0 is treated by
        // callers as a request to auto-size.
        var fontName = "Helv";
        double size = 0;
        var color = PdfColor.Black;
        // Numbers pile up until a keyword consumes them, and the list is cleared after every
        // keyword, so each operator sees only its own operands; for "/Helv 12 Tf 0 g", Tf sees
        // [12] and g sees [0].
        var nums = new List<double>();
        string? lastName = null;
        var lexer = new PdfLexer(System.Text.Encoding.Latin1.GetBytes(da));
        while (lexer.Next()) {
            switch (lexer.Kind) {
                case TokenKind.Name:
                    // The last name is never cleared, so Tf takes the most recent name seen
                    // anywhere before it.
                    lastName = lexer.Text;
                    break;
                case TokenKind.Integer or TokenKind.Real:
                    nums.Add(lexer.RealValue);
                    break;
                case TokenKind.Keyword:
                    switch (lexer.Text) {
                        case "Tf":
                            if (lastName is not null) fontName = lastName;
                            // Tf with no numeric operand leaves the size unchanged.
                            if (nums.Count > 0) size = nums[^1];
                            break;
                        // A colour operator with too few operands is ignored, though the operand
                        // list is still cleared below.
                        case "g" when nums.Count >= 1:
                            color = PdfColor.Gray(nums[^1]);
                            break;
                        case "rg" when nums.Count >= 3:
                            color = PdfColor.Rgb(nums[^3], nums[^2], nums[^1]);
                            break;
                        case "k" when nums.Count >= 4:
                            color = PdfColor.Cmyk(nums[^4], nums[^3], nums[^2], nums[^1]);
                            break;
                    }
                    nums.Clear();
                    break;
            }
        }
        return new DefaultAppearance(fontName, size, color);
    }
}

/// <summary>
/// Generates <c>/AP /N</c> appearance streams for the standard AcroForm field types (spec 12.7.4),
/// respecting the widget <c>/MK</c> (background/border colors, caption) and rotation.
/// </summary>
internal static class AppearanceGenerator {
    private const double Padding = 2;

    /// <summary>Reads a colour from an <c>/MK</c> entry (device gray/RGB/CMYK array).</summary>
    internal static PdfColor? ReadColor(PdfDictionary? mk, string key) {
        // A missing /MK or key gives null, which means that colour is not painted; array lengths
        // other than 1, 3 or 4 also give null.
        PdfArray? arr = mk?.GetArray(PdfName.Get(key));
        if (arr is null) return null;
        return arr.Count switch {
            1 => PdfColor.Gray(arr.GetDouble(0)),
            3 => PdfColor.Rgb(arr.GetDouble(0), arr.GetDouble(1), arr.GetDouble(2)),
            4 => PdfColor.Cmyk(arr.GetDouble(0), arr.GetDouble(1), arr.GetDouble(2), arr.GetDouble(3)),
            _ => null,
        };
    }

    private static PdfFont ResolveFont(PdfFormField field, string daFont) {
        // Precedence is the field override, then the form override, then resource lookup and name
        // mapping.
        if (field.AppearanceFont is not null) return field.AppearanceFont;
        if (field.Form.AppearanceFont is not null) return field.Form.AppearanceFont;
        // If the form's /DR /Font entry for the /DA name has a /BaseFont, that name is tried
        // first.
        string? resolved = field.Form.Dictionary.GetDictionary(PdfName.DR)
            ?.GetDictionary(PdfName.Font)?.GetDictionary(PdfName.Get(daFont))?.GetName(PdfName.BaseFont)?.Value;
        // Map the /DA resource name to a standard font.
        foreach (string candidate in (ReadOnlySpan<string>)[resolved ?? daFont, daFont]) {
            switch (candidate) {
                case "Helv": return PdfStandardFont.Helvetica;
                case "HeBo": return PdfStandardFont.HelveticaBold;
                case "TiRo": return PdfStandardFont.TimesRoman;
                case "TiBo": return PdfStandardFont.TimesBold;
                case "Cour": return PdfStandardFont.Courier;
                case "CoBo": return PdfStandardFont.CourierBold;
                case "ZaDb": return PdfStandardFont.ZapfDingbats;
                case "Symb": return PdfStandardFont.Symbol;
            }
            if (candidate is not null && StandardFontMetrics.IsStandardFont(candidate)) return PdfStandardFont.FromName(candidate);
        }
        // Unrecognised names fall back to Helvetica instead of failing.
        return PdfStandardFont.Helvetica;
    }

    /// <summary>
    /// A missing /MK or /R counts as 0. Integer division truncates toward zero and the double
    /// modulo folds negatives, so -90 becomes 270, 45 becomes 0 and 450 becomes 90.
    /// </summary>
    internal static int GetRotation(PdfDictionary widget) =>
        NormalizeRotation(widget.GetDictionary(PdfName.MK)?.GetInt(PdfName.Get("R"), 0) ?? 0);

    /// <summary>Normalizes a rotation to 0/90/180/270.</summary>
    internal static int NormalizeRotation(int degrees) => ((degrees / 90 * 90 % 360) + 360) % 360;

    private static PdfFormXObject CreateAppearance(PdfFormField field, PdfWidget widget, out double w, out double h) {
        return CreateRotated(field.Form.Document, widget.Rect, GetRotation(widget.Dictionary), out w, out h);
    }

    /// <summary>
    /// Creates an appearance form whose visible content is axis-aligned in the
    /// <paramref name="rotation"/>-rotated space (0/90/180/270). The form's /BBox and /Matrix switch
    /// width and height for 90°/270° so the glyphs match the widget rotation.
    /// </summary>
    internal static PdfFormXObject CreateRotated(PdfDocument document, PdfRectangle rect, int rotation,
        out double width, out double height) {
        // Normalizing first lets the switch below match exactly.
        rotation = NormalizeRotation(rotation);
        // For 90 or 270 the drawing space is the rect turned on its side; a 100×20 rect at 90
        // gives width 20 and height 100.
        bool swap = rotation is 90 or 270;
        width = swap ? rect.Height : rect.Width;
        height = swap ? rect.Width : rect.Height;
        // The matrices rotate form space by the given angle. The 0 case leaves the matrix null, so
        // the form draws unrotated.
        var xobject = new PdfFormXObject(document, new PdfRectangle(0, 0, width, height)) {
            Matrix = rotation switch {
                90 => new Matrix(0, 1, -1, 0, 0, 0),
                180 => new Matrix(-1, 0, 0, -1, 0, 0),
                270 => new Matrix(0, -1, 1, 0, 0, 0),
                _ => null,
            },
        };
        return xobject;
    }

    private static void DrawBackgroundAndBorder(PdfCanvas canvas, PdfDictionary widget, double w, double h) {
        PdfDictionary? mk = widget.GetDictionary(PdfName.MK);
        PdfColor? bg = ReadColor(mk, "BG");
        PdfColor? bc = ReadColor(mk, "BC");
        // Border width comes from /BS /W and defaults to 1; a width of 0 or less suppresses the
        // border.
        double lineWidth = widget.GetDictionary(PdfName.BS)?.GetDouble(PdfName.W, 1) ?? 1;
        // Background is painted before the border so the stroke lies on top.
        if (bg is { } backcolor) canvas.DrawRectangle(0, 0, w, h, fill: backcolor);
        // The stroke is inset by half its width so it stays inside the box; with w=100 and width
        // 2, it runs from x=1 to x=99.
        if (bc is { } bordercolor && lineWidth > 0) canvas.DrawRectangle(lineWidth / 2, lineWidth / 2, w - lineWidth, h - lineWidth, bordercolor, null, lineWidth);
    }

    private static void SetNormalAppearance(PdfWidget widget, PdfFormXObject xobject) {
        // Replaces the whole /AP, so any existing /D or /R appearances on the widget are dropped.
        var ap = new PdfDictionary { [PdfName.N] = xobject.Reference };
        widget.Dictionary[PdfName.AP] = ap;
    }

    public static void TextField(PdfTextField field, PdfWidget widget) {
        DefaultAppearance da = DefaultAppearance.Parse(field.DefaultAppearance);
        PdfFont font = ResolveFont(field, da.FontName);
        string text = field.Value ?? "";
        // The mask repeats '*' once per UTF-16 code unit, so a surrogate pair shows as two stars.
        if (field.Password) text = new string('*', text.Length);

        PdfFormXObject xobject = CreateAppearance(field, widget, out double w, out double h);
        using (PdfCanvas canvas = xobject.GetCanvas()) {
            DrawBackgroundAndBorder(canvas, widget.Dictionary, w, h);
            // The clip, inset by half the padding, keeps text from overflowing the border. The
            // fill colour set here serves every text branch below.
            canvas.WriteRaw("/Tx BMC").SaveState().Rectangle(Padding / 2, Padding / 2,
                w - Padding, h - Padding).Clip(false).SetFillColor(da.Color);

            // Padding is removed from both sides; DrawLine adds it back as the left margin.
            double inner = w - 2 * Padding;
            if (field.Multiline) {
                double size = da.FontSize > 0 ? da.FontSize : AutoSizeMultiline(text, font, inner, h - 2 * Padding);
                IReadOnlyList<string> lines = TextLayout.BreakLines(text, font, size, inner);
                double lineHeight = font.GetLineHeight(size);
                // The first baseline sits one ascent below the top padding. Later lines step down
                // by the line height, and lines past the bottom are still emitted but clipped.
                double y = h - Padding - font.GetAscent(size);
                foreach (string line in lines) {
                    DrawLine(canvas, line, font, size, field.Alignment, inner, y);
                    y -= lineHeight;
                }
            } else {
                double size = da.FontSize > 0 ? da.FontSize : AutoSizeSingleLine(text, font, inner, h - 2 * Padding);
                double capTop = (font.Ascent - font.Descent) * size / 1000;
                // Centres the ascent-to-descent box of the chosen size vertically, then offsets by
                // the font descent to reach the baseline.
                double baseline = (h - capTop) / 2 - font.GetDescent(size);
                if (field.Comb && field.MaxLength > 0) {
                    // Cells divide the full width w, not the padded width; with w=100 and
                    // MaxLength 5, cells are 20 wide, and a 6-wide glyph at i=2 starts at 40+7=47.
                    double cell = w / field.MaxLength;
                    int i = 0;
                    // Runes keep surrogate pairs together in one cell; runes beyond MaxLength are
                    // dropped.
                    foreach (System.Text.Rune rune in text.EnumerateRunes()) {
                        string s = rune.ToString();
                        double cw = font.GetTextWidth(s, size);
                        canvas.BeginText().SetFont(font, size).SetTextPosition(i * cell + (cell - cw) / 2, baseline).ShowText(s).EndText();
                        if (++i >= field.MaxLength) break;
                    }
                } else {
                    DrawLine(canvas, text, font, size, field.Alignment, inner, baseline);
                }
            }
            canvas.RestoreState().WriteRaw("EMC");
        }
        SetNormalAppearance(widget, xobject);
    }

    private static void DrawLine(PdfCanvas canvas, string line, PdfFont font, double size, TextAlignment alignment,
        double innerWidth, double baseline) {
        double width = font.GetTextWidth(line, size);
        // With inner width 96 and text width 40, Center gives x=2+28=30 and Right gives x=58.
        double x = alignment switch {
            TextAlignment.Center => Padding + (innerWidth - width) / 2,
            TextAlignment.Right => Padding + innerWidth - width,
            _ => Padding,
        };
        canvas.BeginText().SetFont(font, size).SetTextPosition(x, baseline).ShowText(line).EndText();
    }

    private static double AutoSizeSingleLine(string text, PdfFont font, double width, double height) {
        // This size makes the ascent-to-descent box equal the available height; Max(1, …) prevents
        // division by zero.
        double size = height * 1000 / Math.Max(1, font.Ascent - font.Descent);
        double textWidth = font.GetTextWidth(text, 1);
        // Width scales linearly with size, so width over the size-1 width is the largest size that
        // fits horizontally.
        if (textWidth > 0) size = Math.Min(size, width / textWidth);
        // The result is kept within 4 to 24; for example, 2 becomes 4 and 30 becomes 24.
        return Math.Clamp(size, 4, Math.Max(4, Math.Min(size, 24)));
    }

    private static double AutoSizeMultiline(string text, PdfFont font, double width, double height) {
        // Sizes step down from 12 in 0.5 steps until the wrapped lines fit the height. The loop
        // ends at 4, which is returned even if the text still overflows.
        for (double size = 12; size > 4; size -= 0.5)
            if (TextLayout.BreakLines(text, font, size, width).Count * font.GetLineHeight(size) <= height) return size;
        return 4;
    }

    public static void ChoiceField(PdfChoiceField field, PdfWidget widget) {
        DefaultAppearance da = DefaultAppearance.Parse(field.DefaultAppearance);
        PdfFont font = ResolveFont(field, da.FontName);
        IReadOnlyList<(string Export, string Display)> options = field.Options;
        IReadOnlyList<string> selected = field.SelectedValues;

        PdfFormXObject xobject = CreateAppearance(field, widget, out double w, out double h);
        using (PdfCanvas canvas = xobject.GetCanvas()) {
            DrawBackgroundAndBorder(canvas, widget.Dictionary, w, h);
            canvas.WriteRaw("/Tx BMC").SaveState().Rectangle(Padding / 2, Padding / 2,
                w - Padding, h - Padding).Clip(false);

            if (field.IsComboBox) {
                // FirstOrDefault on a missing export yields a default tuple whose Display is null,
                // so the raw selected value is shown. Nothing selected shows an empty string.
                string? display = selected.Count > 0 ? options.FirstOrDefault(o => o.Export == selected[0]).Display ?? selected[0] : "";
                // An option with an empty display string also falls back to the selected export
                // value.
                string shown = string.IsNullOrEmpty(display) && selected.Count > 0 ? selected[0]! : display;
                double size = da.FontSize > 0 ? da.FontSize : AutoSizeSingleLine(shown, font, w - 2 * Padding, h - 2 * Padding);
                double capTop = (font.Ascent - font.Descent) * size / 1000;
                double baseline = (h - capTop) / 2 - font.GetDescent(size);
                canvas.SetFillColor(da.Color);
                DrawLine(canvas, shown, font, size, TextAlignment.Left, w - 2 * Padding, baseline);
            } else {
                // List box: each row, highlighting selected ones. Top row is first.
                double size = da.FontSize > 0 ? da.FontSize : 10;
                // List boxes are not auto-sized; without a /DA size they use 10.
                double rowHeight = font.GetLineHeight(size);
                double y = h - Padding;
                foreach ((string export, string display) in options) {
                    // Drawing stops at the first row that would not fit fully above the bottom
                    // edge.
                    if (y - rowHeight < 0) break;
                    if (selected.Contains(export)) canvas.DrawRectangle(Padding / 2, y - rowHeight, w - Padding, rowHeight,
                        fill: PdfColor.Rgb(0.6, 0.75, 0.85));
                    // The text colour is set again on each row, after any highlight rectangle has
                    // been filled.
                    canvas.SetFillColor(da.Color);
                    DrawLine(canvas, display, font, size, TextAlignment.Left, w - 2 * Padding, y - font.GetAscent(size));
                    y -= rowHeight;
                }
            }
            canvas.RestoreState().WriteRaw("EMC");
        }
        SetNormalAppearance(widget, xobject);
    }

    public static void CheckBoxStates(PdfAcroForm form, PdfDictionary widget, string onState, char symbol) {
        // A widget without /Rect is treated as a 12×12 box.
        PdfRectangle rect = widget.GetRectangle(PdfName.Rect) ?? new PdfRectangle(0, 0, 12, 12);
        int rotation = GetRotation(widget);
        PdfStandardFont font = PdfStandardFont.ZapfDingbats;
        // Each call builds a full state. The off state has only background and border, while the
        // on state adds a vector symbol or, failing that, a ZapfDingbats glyph.
        PdfFormXObject Make(bool on) {
            PdfFormXObject xobject = CreateRotated(form.Document, rect, rotation, out double w, out double h);
            using (PdfCanvas canvas = xobject.GetCanvas()) {
                DrawBackgroundAndBorder(canvas, widget, w, h);
                // Returning inside the using block still disposes the canvas.
                if (on && DrawSymbol(canvas, symbol, w, h)) return xobject;
                if (on) {
                    // Fall back to a glyph from ZapfDingbats.
                    double size = Math.Min(w, h) * 0.8;
                    string text = symbol.ToString();
                    double width = font.GetTextWidth(text, size);
                    // Centring uses cap height rather than ascent, which suits these glyphs, as
                    // they sit near cap height.
                    double y = (h - font.CapHeight * size / 1000) / 2;
                    canvas.SetFillColor(PdfColor.Black).BeginText().SetFont(font, size).SetTextPosition((w - width) / 2, y).ShowText(text).EndText();
                }
                return xobject;
            }
        }
        // /AP /N becomes a state dictionary keyed by the on-state name and /Off.
        var apn = new PdfDictionary {
            [PdfName.Get(onState)] = Make(true).Reference,
            [PdfName.Off] = Make(false).Reference,
        };
        widget[PdfName.AP] = new PdfDictionary { [PdfName.N] = apn };
        // /AS starts at /Off; ButtonStates may restore the previous state afterwards.
        widget[PdfName.AS] = PdfName.Off;
    }

    /// <summary>Checkbox / radio widgets: builds on/off appearance streams and keeps /AS only when it names the on state.</summary>
    public static void ButtonStates(PdfFormField field, char defaultSymbol) {
        foreach (PdfWidget widget in field.Widgets) {
            // The on-state name comes from the widget's existing appearance states first, then the
            // check box OnValue, then "Yes".
            string onState = widget.OnStates.FirstOrDefault() ?? (field as PdfCheckBox)?.OnValue ?? "Yes";
            string? ca = widget.Dictionary.GetDictionary(PdfName.MK)?.GetText(PdfName.Get("CA"));
            // /AS is read here because CheckBoxStates overwrites it with /Off.
            PdfName? desired = widget.Dictionary.GetName(PdfName.AS);
            // The first character of the /MK /CA caption chooses the symbol; without a caption the
            // caller's default is used.
            CheckBoxStates(field.Form, widget.Dictionary, onState, string.IsNullOrEmpty(ca) ? defaultSymbol : ca![0]);
            // A prior /AS is kept only if it names this widget's on state; any other value becomes
            // /Off, and widgets without one stay /Off.
            if (desired is not null) widget.Dictionary[PdfName.AS] = desired.Value == onState ? desired : PdfName.Off;
        }
    }

    /// <summary>Draws a ZapfDingbats style glyph centered in the rect; returns false if unsupported.</summary>
    private static bool DrawSymbol(PdfCanvas canvas, char symbol, double w, double h) {
        // The symbol sits in a centred square 70% of the smaller side, and X/Y map unit fractions
        // into it; for w=20 and h=10, s=7, x0=6.5 and y0=1.5.
        double s = Math.Min(w, h) * 0.7;
        double x0 = (w - s) / 2, y0 = (h - s) / 2;
        double X(double fx) => x0 + fx * s;
        double Y(double fy) => y0 + fy * s;
        // Saving state keeps line width, caps and colours from leaking, and both exit paths
        // restore it.
        canvas.SaveState().SetFillColor(PdfColor.Black).SetStrokeColor(PdfColor.Black);
        switch (symbol) {
            case '4': // ✓
                canvas.SetLineWidth(s * 0.14).SetLineCap(LineCap.Round).SetLineJoin(LineJoin.Round)
                    .MoveTo(X(0.08), Y(0.5)).LineTo(X(0.38), Y(0.15)).LineTo(X(0.92), Y(0.85)).Stroke();
                break;
            case '8': // ✗
                canvas.SetLineWidth(s * 0.14).SetLineCap(LineCap.Round)
                    .MoveTo(X(0.12), Y(0.12)).LineTo(X(0.88), Y(0.88))
                    .MoveTo(X(0.12), Y(0.88)).LineTo(X(0.88), Y(0.12)).Stroke();
                break;
            case 'l': // ● dot
                // The dot is centred on the box with radius 0.35·s, independent of x0 and y0.
                canvas.Circle(w / 2, h / 2, s * 0.35).Fill();
                break;
            case 'n': // ■ square
                canvas.Rectangle(X(0.2), Y(0.2), s * 0.6, s * 0.6).Fill();
                break;
            case 'u': // ◆ diamond
                canvas.MoveTo(X(0.5), Y(0.05)).LineTo(X(0.95), Y(0.5)).LineTo(X(0.5), Y(0.95)).LineTo(X(0.05), Y(0.5)).ClosePath().Fill();
                break;
            // Unknown symbols restore state and return false so the caller falls back to a font
            // glyph.
            default:
                canvas.RestoreState();
                return false;
        }
        canvas.RestoreState();
        return true;
    }
}
