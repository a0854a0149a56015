using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Content;

/// <summary>
/// Walks a content stream with its transformation state and reports what it draws: each image
/// (XObject or inline) with the matrix that maps its unit square onto the page, and the page-space
/// bounds of each painted path (as <see cref="PathCollector"/> finds them). Form XObjects are entered.
/// </summary>
internal sealed class GraphicsWalker
{
    /// <summary>Nesting deeper than this many forms is ignored, which also stops forms that draw themselves.</summary>
    private const int MaxDepth = 12;

    /// <summary>Called with the image, its CTM and the resources in force where it is drawn.</summary>
    public Action<PdfStream, Matrix, PdfDictionary?>? Image { get; set; }

    /// <summary>Called with the bounds of each stroked or filled path.</summary>
    public Action<PdfRectangle>? Path { get; set; }

    public void Walk(byte[] content, PdfDictionary? resources)
    {
        Walk(content, resources, Matrix.Identity, 0);
        if (Path != null)
            foreach (var path in PathCollector.Painted(content, resources))
                Path(path.Bounds);
    }

    private void Walk(byte[] content, PdfDictionary? resources, Matrix ctm, int depth)
    {
        if (depth > MaxDepth) return;
        var saved = new Stack<Matrix>();
        foreach (var op in ContentParser.Parse(content, false))
        {
            var o = op.Operands;
            double N(int i) => i < o.Count && o[i] is PdfNumber n ? n.Value : 0;
            switch (op.Operator)
            {
                case "q": saved.Push(ctm); break;
                // An unmatched "Q" is ignored.
                case "Q": if (saved.Count > 0) ctm = saved.Pop(); break;
                case "cm": if (o.Count >= 6) ctm = new Matrix(N(0), N(1), N(2), N(3), N(4), N(5)).Multiply(ctm); break;
                case "BI": if (op.InlineImage is { } inline) Image?.Invoke(inline, ctm, resources); break;
                case "Do":
                    if (o.Count < 1 || o[0] is not PdfName name || resources?.GetDictionary(PdfName.XObject)?.GetStream(name) is not { } xobject)
                        break;
                    if (xobject.GetName(PdfName.Subtype) == PdfName.Image)
                        Image?.Invoke(xobject, ctm, resources);
                    else if (xobject.GetName(PdfName.Subtype) == PdfName.Form)
                        Walk(xobject.GetBytes(), xobject.GetDictionary(PdfName.Resources) ?? resources,
                            PathCollector.FormMatrix(xobject).Multiply(ctm), depth + 1);
                    break;
            }
        }
    }
}
