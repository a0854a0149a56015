using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    /// <summary>
    /// An open pdfium document. The file is read into unmanaged memory, which pdfium reads from
    /// until the document is closed; a null path creates a new empty document. Callers hold Gate.
    /// </summary>
    internal sealed class Document : IDisposable
    {
        private nint buffer;

        internal nint Handle { get; private set; }

        /// <summary>The form-fill environment of an XFA document, null for every other document.</summary>
        internal Pdfium.XfaForm? Xfa { get; }

        internal int Count => Pdfium.FPDF_GetPageCount(Handle);

        internal Document(string? path, string? password = null)
        {
            if (path is null)
            {
                Handle = Require(Pdfium.FPDF_CreateNewDocument());
                return;
            }
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The whole file must fit the 256 MiB input limit before any memory is taken.
                    if (file.Length > MaxInputBytes)
                        throw new InvalidDataException(UiText.Get("Il PDF supera la dimensione massima di 256 MB."));
                    int length = (int)file.Length;
                    buffer = Marshal.AllocHGlobal(Math.Max(1, length));
                    unsafe
                    {
                        file.ReadExactly(new Span<byte>((void*)buffer, length));
                    }
                    Handle = Pdfium.FPDF_LoadMemDocument64(buffer, (nuint)length, password);
                }
                if (Handle == 0)
                    throw Pdfium.FPDF_GetLastError() switch
                    {
                        // 4 is a missing or wrong password; 3 a file that is not a PDF or is
                        // damaged; 5 an unsupported security handler.
                        4 => new PdfPasswordException(),
                        5 => new InvalidDataException(UiText.Get("Il PDF usa una protezione non supportata.")),
                        _ => new InvalidDataException(UiText.Get("Il file non è un PDF valido o è danneggiato."))
                    };
                // Form types 2 and 3 carry an XFA form, which is drawn and filled through its own
                // environment for as long as the document is open.
                if (Pdfium.FPDF_GetFormType(Handle) is 2 or 3)
                    Xfa = new Pdfium.XfaForm(Handle);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>Refuses documents that an edit would break: encrypted, signed or XFA.</summary>
        internal void RequireEditable()
        {
            if (Pdfium.FPDF_GetSecurityHandlerRevision(Handle) >= 0 || Pdfium.FPDF_GetSignatureCount(Handle) > 0 ||
                Xfa is not null)
                throw new InvalidOperationException(UiText.Get(
                    "La modifica richiede un PDF senza protezione, firme digitali o moduli XFA."));
        }

        public void Dispose()
        {
            // The form environment goes first, because it holds pages of the document; the buffer
            // last, because pdfium reads it until the document is closed.
            Xfa?.Dispose();
            if (Handle != 0) Pdfium.FPDF_CloseDocument(Handle);
            Handle = 0;
            if (buffer != 0) Marshal.FreeHGlobal(buffer);
            buffer = 0;
        }
    }

    /// <summary>
    /// A loaded page. Pages of an XFA document belong to its form environment, which closes them;
    /// any other page is closed here.
    /// </summary>
    internal sealed class Page : IDisposable
    {
        private readonly bool owned;

        internal nint Handle { get; private set; }

        internal Page(Document document, int index)
        {
            owned = document.Xfa is null;
            Handle = Require(document.Xfa?.GetPage(index) ?? Pdfium.FPDF_LoadPage(document.Handle, index));
        }

        /// <summary>Takes ownership of a page handle, such as a page just created.</summary>
        internal Page(nint handle)
        {
            owned = true;
            Handle = Require(handle);
        }

        public void Dispose()
        {
            if (owned && Handle != 0) Pdfium.FPDF_ClosePage(Handle);
            Handle = 0;
        }
    }

    /// <summary>The text layer of a page, for character boxes, search and extraction.</summary>
    internal sealed class TextPage : IDisposable
    {
        internal nint Handle { get; private set; }

        internal TextPage(Page page) => Handle = Require(Pdfium.FPDFText_LoadPage(page.Handle));

        internal string Extract()
        {
            int count = Pdfium.FPDFText_CountChars(Handle);
            if (count <= 0) return "";
            // The count written includes the terminator, which is left out of the text.
            var units = new ushort[count + 1];
            int written = Pdfium.FPDFText_GetText(Handle, 0, count, units);
            return new string(MemoryMarshal.Cast<ushort, char>(units.AsSpan(0, Math.Clamp(written - 1, 0, count))));
        }

        public void Dispose()
        {
            if (Handle != 0) Pdfium.FPDFText_ClosePage(Handle);
            Handle = 0;
        }
    }

    /// <summary>A rendered page: Width and Height are the page size in points; Matches are the
    /// search hits as fractions of the page.</summary>
    internal sealed record PageImage(BitmapSource Bitmap, double Width, double Height, IReadOnlyList<Rect> Matches);

    internal sealed record Info(int Pages, bool Protected, int Signatures, bool Xfa, bool AcroForm);

    /// <summary>A glyph of a text object: its box as a fraction of the displayed page and its origin
    /// in page points.</summary>
    private sealed record CellGlyph(string Text, Rect Area, double X, double Y)
    {
        internal bool IsIn(Rect cell) => cell.Contains(new Point(Area.Left + Area.Width / 2, Area.Top + Area.Height / 2));
    }

    /// <summary>A note annotation: Page counts from 1, Index is its annotation index on the page,
    /// Title is the label of its pop-up (/T).</summary>
    internal sealed record Note(int Page, string Text, Rect Bounds, int Index, string Title = "");

    /// <summary>The Bgr32 pixels of one repainted area of a rendered page.</summary>
    internal sealed record WidgetPixels(Int32Rect Area, byte[] Pixels);

    /// <summary>A watermark, header, footer or page number object and its text.</summary>
    private sealed record Decoration(nint Object, string Kind, string Text);

    /// <summary>The mark that tags every object of a recognised table (see TableMark).</summary>
    private const string ContentMark = "SelneRaTable";

    /// <summary>The tool recorded on the content it wrote.</summary>
    private enum EditTool
    {
        Atlas
    }

    private enum PageObjectType
    {
        Text = 1,
        Path,
        Image,
        Shading,
        Form
    }
}
