/*
 * Walks PDF content streams operator by operator, tracking a graphics state, and records the
 * vector paths that get painted (and, if the options ask, clipping paths), with device-space
 * geometry, colours, opacity and line style. Collect runs the walk over a page's content and then,
 * when enabled, over each visible annotation's normal appearance, fitted into its rectangle.
 * Painted and PaintedBounds run the same walk without a document, so no content is treated as
 * hidden. Process keeps its path-building state in locals and recurses into form XObjects with a
 * cloned state. The _hidden counter and the _paths list are fields, so they are shared by every
 * nested call.
 */
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Text;
namespace CydeVan.Content;
internal sealed class PathCollector
{
    private readonly PathExtractionOptions _options;
    private readonly PdfDocument? _document;
    /// <summary>
    /// Counts the open BDC sections that were judged hidden, including those opened in nested
    /// forms; while it is above zero, Finish records nothing.
    /// </summary>
    private int _hidden;
    private readonly List<PdfPath> _paths=new();
    private PathCollector(PdfDocument? document,PathExtractionOptions options){_document=document;_options=options;}
    /// <summary>
    /// Returns the union of the bounds of every path the document-less walk records, or null when
    /// nothing qualifies.
    /// </summary>
    public static PdfRectangle? PaintedBounds(byte[] content,PdfDictionary? resources)
    {
        var paths=Painted(content,resources);
        return paths.Count==0?null:PdfTextExtractor.Union(paths.Select(p=>p.Bounds));
    }
    internal static List<PdfPath> Painted(byte[] content,PdfDictionary? resources)
    {
        // Starting at depth 1 leaves one fewer level of form nesting than Collect, which starts at
        // 0, before the cap in Process stops the walk.
        var collector=new PathCollector(null,new PathExtractionOptions());
        collector.Process(content,resources,new State(),1);
        return collector._paths;
    }

    public static List<PdfPath> Collect(PdfPage page,PathExtractionOptions options)
    {
        var collector=new PathCollector(page.Document,options);
        // May be null, in which case gs, cs, Properties and Do lookups find nothing and those
        // operators are skipped or fall back.
        var resources=page.GetInheritable(PdfName.Resources) as PdfDictionary;
        collector.Process(page.GetContentBytes(),resources,new State(),0);
        // Only appearances that are not hidden by optional content and lack the Hidden flag are
        // walked. They fall back to page resources and start from a matrix that maps the form onto
        // the annotation rectangle.
        if(options.IncludeAnnotations)
            foreach(var annotation in page.Annotations)
                if(annotation.Dictionary.GetDictionary(PdfName.AP)?.Get(PdfName.N) is PdfStream appearance
                   && !collector.IsHidden(annotation.Dictionary)&&(annotation.Flags&AnnotationFlags.Hidden)==0)
                    collector.Process(appearance.GetBytes(),appearance.GetDictionary(PdfName.Resources)??resources,new State{Ctm=AppearanceMatrix(appearance,annotation.Rect)},1);
        return collector._paths;
    }
    /// <summary>
    /// Transforms the BBox (or dest when it is missing) by the form matrix, then scales and
    /// translates so the box fills dest. Example: BBox 0 0 100 50, identity matrix, Rect 200 300
    /// 400 400 gives sx=2, sy=2, offset (200,300), so (100,50) maps to (400,400). A zero-size box
    /// keeps a scale of 1 instead of dividing by zero.
    /// </summary>
    internal static Matrix AppearanceMatrix(PdfStream appearance,PdfRectangle dest)
    {
        var matrix=FormMatrix(appearance);var box=Transformed(appearance.GetRectangle(PdfName.BBox)??dest,matrix);
        var sx=box.Width>0?dest.Width/box.Width:1;var sy=box.Height>0?dest.Height/box.Height:1;
        return matrix.Multiply(new Matrix(sx,0,0,sy,dest.Left-box.Left*sx,dest.Bottom-box.Bottom*sy));
    }
    /// <summary>
    /// A Matrix entry of any length other than six is ignored in favour of the identity.
    /// </summary>
    internal static Matrix FormMatrix(PdfStream form)=>form.GetArray(PdfName.Get("Matrix")) is{Count:6} m?new Matrix(m.GetDouble(0,0),m.GetDouble(1,0),m.GetDouble(2,0),m.GetDouble(3,0),m.GetDouble(4,0),m.GetDouble(5,0)):Matrix.Identity;
    /// <summary>
    /// Takes the axis-aligned box of the four transformed corners, so a rotation yields a larger
    /// enclosing box.
    /// </summary>
    private static PdfRectangle Transformed(PdfRectangle r,Matrix m){var p=new[]{m.Transform(r.Left,r.Bottom),m.Transform(r.Right,r.Bottom),m.Transform(r.Right,r.Top),m.Transform(r.Left,r.Top)};return new PdfRectangle(p.Min(c=>c.X),p.Min(c=>c.Y),p.Max(c=>c.X),p.Max(c=>c.Y));}
    /// <summary>
    /// False whenever hidden layers are included or there is no document to resolve optional
    /// content.
    /// </summary>
    private bool IsHidden(PdfDictionary dict)=>!_options.IncludeHiddenLayers&&_document is not null&&_document.IsHiddenContent(dict[PdfName.Get("OC")]);

    private void Process(byte[] content,PdfDictionary? resources,State initial,int depth)
    {
        // Caps recursion so forms that draw themselves, directly or in a cycle, cannot recurse
        // without end.
        if(depth>12)return;
        var stack=new Stack<State>();
        var markedContentHidden=new Stack<bool>();
        // gs is the passed state itself and is mutated in place. Each caller hands in a fresh
        // state or a clone, so its own state is untouched.
        var gs=initial;var subpaths=new List<List<PdfPathSegment>>();List<PdfPathSegment>? current=null;
        (double x,double y)cp=(0,0),start=(0,0);PdfFillRule? clip=null;
        foreach(var op in ContentParser.Parse(content,false))
        {
            // A missing or non-numeric operand reads as 0. P transforms by the CTM in force at
            // that moment, so stored points are in device space and a later cm does not move them.
            var o=op.Operands;double N(int i)=>i<o.Count&&o[i] is PdfNumber n?n.Value:0;
            (double x,double y)P(int i)=>gs.Ctm.Transform(N(i),N(i+1));
            switch(op.Operator)
            {
            // q saves a copy because State is mutable; a Q with nothing saved is ignored.
            case "q":stack.Push(gs.Clone());break;case "Q":if(stack.Count>0)gs=stack.Pop();break;
            // The new matrix is multiplied in front of the current CTM, as PDF concatenation
            // requires.
            case "cm":if(o.Count>=6)gs.Ctm=new Matrix(N(0),N(1),N(2),N(3),N(4),N(5)).Multiply(gs.Ctm);break;
            case "w":gs.LineWidth=N(0);break;
            // Clamping keeps the later casts to LineCap and LineJoin within 0 to 2.
            case "J":gs.Cap=Math.Clamp((int)N(0),0,2);break;
            case "j":gs.Join=Math.Clamp((int)N(0),0,2);break;
            case "d":if(o.Count>=2&&o[0] is PdfArray dash){gs.Dash=dash.OfType<PdfNumber>().Select(n=>n.Value).ToArray();gs.DashPhase=N(1);}break;
            case "gs":
                if(o.Count>=1&&o[0] is PdfName gsName&&resources?.GetDictionary(PdfName.ExtGState)?.GetDictionary(gsName) is{} ext)
                    ApplyExtGState(ext,gs);
                break;
            case "g":gs.FillSpace=ColorSpace.Gray;gs.Fill=ContentColor.ToColor(gs.FillSpace,o);break;
            case "G":gs.StrokeSpace=ColorSpace.Gray;gs.Stroke=ContentColor.ToColor(gs.StrokeSpace,o);break;
            case "rg":gs.FillSpace=ColorSpace.Rgb;gs.Fill=ContentColor.ToColor(gs.FillSpace,o);break;
            case "RG":gs.StrokeSpace=ColorSpace.Rgb;gs.Stroke=ContentColor.ToColor(gs.StrokeSpace,o);break;
            case "k":gs.FillSpace=ColorSpace.Cmyk;gs.Fill=ContentColor.ToColor(gs.FillSpace,o);break;
            case "K":gs.StrokeSpace=ColorSpace.Cmyk;gs.Stroke=ContentColor.ToColor(gs.StrokeSpace,o);break;
            // Selecting a colour space also resets the colour to that space's initial colour.
            case "cs":if(o.Count>=1){gs.FillSpace=ContentColor.ResolveSpace(o[0],resources);gs.Fill=ContentColor.InitialColor(gs.FillSpace);}break;
            case "CS":if(o.Count>=1){gs.StrokeSpace=ContentColor.ResolveSpace(o[0],resources);gs.Stroke=ContentColor.InitialColor(gs.StrokeSpace);}break;
            case "sc":case "scn":gs.Fill=ContentColor.ToColor(gs.FillSpace,o);break;
            case "SC":case "SCN":gs.Stroke=ContentColor.ToColor(gs.StrokeSpace,o);break;
            // start is remembered so that h and the closing paint operators can return to it.
            case "m":cp=start=P(0);current=new List<PdfPathSegment>{new(PdfPathSegmentKind.MoveTo,cp,cp,cp)};subpaths.Add(current);break;
            // Segments before any m or re have no subpath to join and are dropped.
            case "l":if(current is null)break;cp=P(0);current.Add(new(PdfPathSegmentKind.LineTo,cp,cp,cp));break;
            case "c":case "v":case "y":
                if(current is null)break;
                (double x,double y)c1,c2,p3;
                // v reuses the current point as the first control point; y repeats the end point
                // as the second.
                if(op.Operator=="c"){c1=P(0);c2=P(2);p3=P(4);}
                else if(op.Operator=="v"){c1=cp;c2=P(0);p3=P(2);}
                else{c1=P(0);c2=p3=P(2);}
                current.Add(new(PdfPathSegmentKind.CurveTo,p3,c1,c2));cp=p3;break;
            // Closing twice adds no second segment; the current point returns to the subpath
            // start.
            case "h":if(current is null)break;if(current[^1].Kind!=PdfPathSegmentKind.ClosePath){current.Add(new(PdfPathSegmentKind.ClosePath,start,start,start));cp=start;}break;
            case "re":
                // Corners are transformed one by one, so a rotated CTM gives a rotated
                // quadrilateral. Example: re 10 20 30 40 under identity gives (10,20), (40,20),
                // (40,60), (10,60).
                double x=N(0),y=N(1),w=N(2),h=N(3);var corners=new[]{gs.Ctm.Transform(x,y),gs.Ctm.Transform(x+w,y),gs.Ctm.Transform(x+w,y+h),gs.Ctm.Transform(x,y+h)};
                current=new List<PdfPathSegment>{new(PdfPathSegmentKind.MoveTo,corners[0],corners[0],corners[0])};
                for(int i=1;i<4;i++)current.Add(new(PdfPathSegmentKind.LineTo,corners[i],corners[i],corners[i]));
                current.Add(new(PdfPathSegmentKind.ClosePath,corners[0],corners[0],corners[0]));
                subpaths.Add(current);start=cp=corners[0];break;
            // W and W* only mark a pending clip, which is applied by the next painting operator
            // through Finish.
            case "W":clip=PdfFillRule.NonZeroWinding;break;case "W*":clip=PdfFillRule.EvenOdd;break;
            case "S":Finish(null,true);break;case "s":Finish(null,true,true);break;
            case "F":case "f":Finish(PdfFillRule.NonZeroWinding,false);break;case "f*":Finish(PdfFillRule.EvenOdd,false);break;
            case "B":Finish(PdfFillRule.NonZeroWinding,true);break;case "B*":Finish(PdfFillRule.EvenOdd,true);break;
            case "b":Finish(PdfFillRule.NonZeroWinding,true,true);break;case "b*":Finish(PdfFillRule.EvenOdd,true,true);break;
            // n paints nothing, so its path is kept only when a clip is pending and clipping paths
            // are requested.
            case "n":Finish(null,false);break;
            // An entry is pushed even for untagged sections so that every EMC pops the matching
            // level.
            case "BMC":markedContentHidden.Push(false);break;
            case "BDC":
                var hidden=false;
                // Only a BDC with tag /OC naming an entry in the resources' Properties can hide
                // content.
                if(!_options.IncludeHiddenLayers&&o.Count>=2&&o[0] is PdfName tag&&tag.Value=="OC"&&o[1] is PdfName propertyName&&_document is not null)
                    hidden=_document.IsHiddenContent(resources?.GetDictionary(PdfName.Get("Properties"))?[propertyName]);
                markedContentHidden.Push(hidden);if(hidden)_hidden++;break;
            // An EMC with nothing open is ignored; popping a hidden level releases one count.
            case "EMC":if(markedContentHidden.Count>0&&markedContentHidden.Pop())_hidden--;break;
            // Only Form XObjects that are not hidden are walked, with the form matrix placed in
            // front of the CTM and resources falling back to the current ones. The nested call has
            // its own subpaths and pending clip.
            case "Do":if(o.Count>=1&&o[0] is PdfName xobjectName&&resources?.GetDictionary(PdfName.XObject)?.GetStream(xobjectName) is{} xobject&&xobject.GetName(PdfName.Subtype)==PdfName.Form&&!IsHidden(xobject))
            {var nested=gs.Clone();nested.Ctm=FormMatrix(xobject).Multiply(gs.Ctm);Process(xobject.GetBytes(),xobject.GetDictionary(PdfName.Resources)??resources,nested,depth+1);}break;
            }
        }

        void Finish(PdfFillRule? fill,bool stroke,bool closeFirst=false)
        {
            // s, b and b* close the last subpath before painting.
            if(closeFirst&&current is not null&&current[^1].Kind!=PdfPathSegmentKind.ClosePath)current.Add(new(PdfPathSegmentKind.ClosePath,start,start,start));
            var hasClip=clip.HasValue;
            // Subpaths made of a lone MoveTo are dropped, which also ensures Bounds never sees an
            // empty list.
            var shapes=subpaths.Where(s=>s.Count>1).Select(s=>new PdfSubpath(s)).ToList();
            if(shapes.Count>0&&_hidden==0&&((fill.HasValue||stroke)||(hasClip&&_options.IncludeClippingPaths)))
            {
                // The square root of the absolute determinant converts widths to device units.
                // Example: CTM 2 0 0 3 gives sqrt(6)≈2.449, so a width of 1 becomes about 2.449.
                var scale=Math.Sqrt(Math.Abs(gs.Ctm.A*gs.Ctm.D-gs.Ctm.B*gs.Ctm.C));
                _paths.Add(new PdfPath(shapes)
                {IsFilled=fill.HasValue,IsStroked=stroke,IsClipping=hasClip,FillRule=fill ?? clip.GetValueOrDefault(),
                    FillColor=fill.HasValue?gs.Fill:null,StrokeColor=stroke?gs.Stroke:null,FillOpacity=gs.FillAlpha,StrokeOpacity=gs.StrokeAlpha,
                    LineWidth=gs.LineWidth*scale,LineCap=(LineCap)gs.Cap,LineJoin=(LineJoin)gs.Join,
                    DashArray=gs.Dash.Select(d=>d*scale).ToArray(),DashPhase=gs.DashPhase*scale,Bounds=PathCollector.Bounds(shapes)});
            }
            // The reset happens even when nothing was recorded, so a dropped path or clip never
            // carries into the next one.
            subpaths=new();current=null;clip=null;
        }
    }

    /// <summary>
    /// Only keys that are present with the expected type override the state; D must be a
    /// two-element [array phase] pair, and alphas are clamped to 0 to 1.
    /// </summary>
    private static void ApplyExtGState(PdfDictionary ext,State gs)
    {
        if(ext.Get(PdfName.Get("LW")) is PdfNumber lw)gs.LineWidth=lw.Value;
        if(ext.Get(PdfName.Get("LC")) is PdfNumber lc)gs.Cap=Math.Clamp((int)lc.Value,0,2);
        if(ext.Get(PdfName.Get("LJ")) is PdfNumber lj)gs.Join=Math.Clamp((int)lj.Value,0,2);
        if(ext.Get(PdfName.Get("D")) is PdfArray dash&&dash.Count==2&&dash[0].Resolve() is PdfArray a)
        {gs.Dash=a.OfType<PdfNumber>().Select(n=>n.Value).ToArray();gs.DashPhase=dash[1].Resolve() is PdfNumber p?p.Value:0;}
        if(ext.Get(PdfName.Get("ca")) is PdfNumber ca)gs.FillAlpha=Math.Clamp(ca.Value,0,1);
        if(ext.Get(PdfName.Get("CA")) is PdfNumber sa)gs.StrokeAlpha=Math.Clamp(sa.Value,0,1);
    }

    private static PdfRectangle Bounds(List<PdfSubpath> subpaths)
    {
        double l=double.MaxValue,b=double.MaxValue,r=double.MinValue,t=double.MinValue;
        void Include((double x,double y)p){l=Math.Min(l,p.x);r=Math.Max(r,p.x);b=Math.Min(b,p.y);t=Math.Max(t,p.y);}
        // Endpoints are always included; for curves, the points at the x and y extrema are added
        // instead of the control points, which may lie outside the curve.
        foreach(var s in subpaths){var prev=s.Segments[0].Point;foreach(var seg in s.Segments){Include(seg.Point);if(seg.Kind==PdfPathSegmentKind.CurveTo){foreach(var tt in PathGeometry.CurveExtrema(prev.x,seg.Control1.x,seg.Control2.x,seg.Point.x).Concat(PathGeometry.CurveExtrema(prev.y,seg.Control1.y,seg.Control2.y,seg.Point.y)))Include(PathGeometry.CurvePoint(prev,seg.Control1,seg.Control2,seg.Point,tt));}prev=seg.Point;}}
        return new PdfRectangle(l,b,r,t);
    }

    /// <summary>
    /// Defaults are identity CTM, width 1, full opacity, and black Gray fill and stroke. Clone is
    /// shallow, so Dash is shared but only ever replaced whole.
    /// </summary>
    private sealed class State
    {
        public Matrix Ctm=Matrix.Identity;
        public double LineWidth=1,FillAlpha=1,StrokeAlpha=1,DashPhase;
        public int Cap,Join;
        public double[] Dash=Array.Empty<double>();
        public ColorSpace FillSpace=ColorSpace.Gray,StrokeSpace=ColorSpace.Gray;
        public PdfColor? Fill=PdfColor.Black,Stroke=PdfColor.Black;
        public State Clone()=>(State)MemberwiseClone();
    }
}
