/*
 * Edits PDF pages through Pdfium and lays out inline rich text for the editor. The page operations
 * open the source as a Document, check that it may be edited, validate the selection, change the
 * pages natively and Save to a separate output path, holding the shared Gate lock while native
 * handles are live. Printing and raster redaction build a new document from rendered bitmaps
 * through AppendImage. Scan restoration swaps a page's image objects for a cleaned JPEG placed by
 * InsertPageBitmap. LayoutInline turns InlineParagraph runs into wrapped rows, and EncodeInline
 * and ReadInline carry those paragraphs as base64 JSON inside a page-object mark, rejecting
 * out-of-range values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;
internal static partial class PdfEngine {
    /// <summary>
    /// Returns the index where the moved block starts, so the caller can find it. Example: pages
    /// [1,2] with gap 4 in a six-page file give 4-2=2.
    /// </summary>
    internal static int MovePages(string source, string output, int[] pages, int gap) {
        lock (Gate) {
            using var document=new Document(source,null);
            document.RequireEditable();
            ValidateSelection(pages,document.Count);
            int destination=DestinationAfterRemoval(pages,gap,document.Count);
            Require(Pdfium.FPDF_MovePages(document.Handle,pages,(uint)pages.Length,destination));
            Save(document,output);
            return destination;
        }
    }

    /// <summary>
    /// The gap is a slot between pages: 0 is before the first page and count is after the last.
    /// Selected pages before it are subtracted because they leave the sequence when lifted out.
    /// Example: pages [0,3], gap 3 and count 5 give 3-1=2; page 3 is not before the gap, so it is
    /// not counted.
    /// </summary>
    internal static int DestinationAfterRemoval(int[] pages,int gap,int count) {
        if(gap<0||gap>count) throw new ArgumentOutOfRangeException(nameof(gap));
        return gap-pages.Count(page=>page<gap);
    }

    internal static void AlterPages(string path,string output,int[] pages,int? rotation=null) {
        lock (Gate) {
            using var document=new Document(path,null);document.RequireEditable();ValidateSelection(pages,document.Count);
            if(rotation.HasValue) {
                foreach(int index in pages) { using var page=new Page(document,index);
                    // Rotation is in quarter turns. Adding 4 before the modulo keeps a -1 turn
                    // non-negative, so rotating a page at 0 by -1 gives (0-1+4)%4=3.
                    Pdfium.FPDFPage_SetRotation(page.Handle,(Pdfium.FPDFPage_GetRotation(page.Handle)+rotation.Value+4)%4); }
            } else {
                // Deleting every page would leave an empty document, so that case is refused
                // before any change.
                if(pages.Length==document.Count) throw new InvalidOperationException(UiText.Get("Il documento deve contenere almeno una pagina."));
                // ValidateSelection guarantees ascending order, so deleting from the highest index
                // down keeps the lower indices pointing at the intended pages.
                foreach(int index in Enumerable.Reverse(pages)) Pdfium.FPDFPage_Delete(document.Handle,index);
            }
            Save(document,output);
        }
    }
    internal static void InsertPages(string path,string output,int gap,string? source,int[] indices,int removeCount=0) {
        lock (Gate) {
            using var document=new Document(path,null);document.RequireEditable();
            // gap may equal Count to append. removeCount counts the pages starting at gap that the
            // inserted pages replace, and it must fit within the pages that follow gap.
            if(gap<0||gap>document.Count||removeCount<0||removeCount>document.Count-gap) throw new ArgumentOutOfRangeException(nameof(gap));
            int imported;
            if(source==null) {
                // A blank page takes the size of the page currently at gap, or of the last page
                // when appending at the end.
                using var anchor=new Page(document,Math.Min(gap,document.Count-1));
                using var page=new Page(Pdfium.FPDFPage_New(document.Handle,gap,Pdfium.FPDF_GetPageWidthF(anchor.Handle),Pdfium.FPDF_GetPageHeightF(anchor.Handle)));
                imported=1;
            } else {
                using var extra=new Document(source,null);extra.RequireEditable();ValidateSelection(indices,extra.Count);
                // Imported pages land at gap in the order given by indices.
                Require(Pdfium.FPDF_ImportPagesByIndex(document.Handle,extra.Handle,indices,(uint)indices.Length,gap));imported=indices.Length;
            }
            // The replaced pages now sit just after the imported ones, so deletion runs from
            // gap+imported+removeCount-1 down to gap+imported. Example: gap 2, one imported page
            // and removeCount 2 delete indices 4 then 3, which were the old pages 2 and 3.
            for(int index=gap+imported+removeCount-1;index>=gap+imported;index--) Pdfium.FPDFPage_Delete(document.Handle,index);
            Save(document,output);
        }
    }
    /// <summary>
    /// A selection is valid when it is non-empty, every index lies within 0..count-1 and the
    /// indices are strictly ascending. The uint cast turns negative indices into huge values that
    /// fail the range check. [2,1] and [1,1] are both rejected because they differ from their
    /// distinct sorted form.
    /// </summary>
    static void ValidateSelection(int[] pages,int count) {
        if(pages.Length==0||pages.Any(index=>(uint)index>=(uint)count)||!pages.SequenceEqual(pages.Distinct().Order()))
            throw new ArgumentException(UiText.Get("La selezione delle pagine non è valida."),nameof(pages));
    }

    internal static void WritePrintedPdf(string source,string? password,string output,PrintPdfJob job,
                                         CancellationToken cancellation) {
        lock (Gate) {
            cancellation.ThrowIfCancellationRequested();using(var inspected=new Document(source,password)) {
                // Mask 0x14 holds the PDF permission bits for printing (4) and copying content
                // (16), and both must be granted. The inspecting document is closed before the
                // paginator reopens the source.
                if((FPDF_GetDocPermissions(inspected.Handle)&0x14)!=0x14)
                    throw new InvalidOperationException(UiText.Get("Il PDF limita la stampa o la copia dei contenuti."));
            }
            using var paginator=new PdfPrintPaginator(source,password,job.Pages,1,job.Layout,job.Scale,cancellation,
                job.Arrangement,false,job.Frames);
            using var printed=new Document(null,null);
            var size=paginator.PageSize;
            // The factor is at most 25/8 of the paginator size, which is 300 dpi at 96 units per
            // inch, and keeps each page at about 23 million pixels at most. Example: a size of
            // 794×1123 gives sqrt(23e6/891662)≈5.08, so 25/8 applies and the bitmap is 2482×3510.
            double factor=Math.Min(25d/8,Math.Sqrt(23_000_000d/(size.Width*size.Height)));
            // checked makes an oversized pixel count throw instead of wrapping into a wrong size.
            int width=checked((int)Math.Ceiling(size.Width*factor)),height=checked((int)Math.Ceiling(size.Height*factor));
            for(int index=0;index<paginator.PageCount;index++) {
                cancellation.ThrowIfCancellationRequested();
                using var page=paginator.GetPage(index)!;var bitmap=new RenderTargetBitmap(width,height,
                    width*96d/size.Width,height*96d/size.Height,PixelFormats.Pbgra32);
                // Multiplying by .75 converts units of 1/96 inch into 72-per-inch PDF points.
                bitmap.Render(page.Visual);AppendImage(printed,bitmap,size.Width*.75,size.Height*.75);
            }
            cancellation.ThrowIfCancellationRequested();
            Save(printed,output);
        }
    }

    internal static void RedactRaster(string source,string output,int selectedPage,Rect normalized,
        IProgress<string>? progress,CancellationToken cancellation) {
        // The area is a fraction of the page: every edge must lie within 0..1, and the area must
        // not be empty.
        if(normalized.X<0||normalized.Y<0||normalized.Right>1||normalized.Bottom>1||normalized.IsEmpty)
            throw new ArgumentException(UiText.Get("Area da oscurare non valida."));
        // Inspect runs before the lock. Protected or signed files are refused because the output
        // replaces every page with an image.
        var info=Inspect(source,null);if(info.Protected||info.Signatures>0)throw new InvalidOperationException(
            UiText.Get("L'oscuramento richiede un PDF senza protezione o firme digitali."));
        lock (Gate) {
            using var destination=new Document(null,null);
            for(int page=0;page<info.Pages;page++) {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"Oscuramento · pagina {page+1} di {info.Pages}");
                // Every page is rasterized, not only the selected one, so no page of the output
                // keeps text or vector content.
                var image=Render(source,null,page,300d/90,3600,"");
                // Only the selected page has its pixels blacked out; the other pages are copied as
                // rendered.
                var cleaned=page==selectedPage?MaskPixels(image.Bitmap,normalized):image.Bitmap;
                AppendImage(destination,cleaned,image.Width,image.Height);
            }
            cancellation.ThrowIfCancellationRequested();
            Save(destination,output);
        }
    }

    /// <summary>
    /// Zeroes a rectangle in a 32-bit copy of the bitmap. Floor on the near edges and Ceiling on
    /// the far edges widen the area to whole pixels, so partly covered pixels are cleared too.
    /// Example: with width 1000, Left .1234 and Right .5 clear columns 123 to 499. Because the
    /// edges lie within 0..1, the cleared span stays inside each row.
    /// </summary>
    static BitmapSource MaskPixels(BitmapSource bitmap,Rect area) {
        int width=bitmap.PixelWidth,height=bitmap.PixelHeight,stride=width*4;
        var pixels=new byte[stride*height];bitmap.CopyPixels(pixels,stride,0);
        int x1=(int)Math.Floor(area.Left*width),x2=(int)Math.Ceiling(area.Right*width);
        int y1=(int)Math.Floor(area.Top*height),y2=(int)Math.Ceiling(area.Bottom*height);
        for(int y=y1;y<y2;y++)Array.Clear(pixels,y*stride+x1*4,(x2-x1)*4);
        // Zero bytes read as Bgr32 are black, since that format has no alpha channel. Freezing the
        // bitmap lets it be used from other threads.
        var output=BitmapSource.Create(width,height,96,96,PixelFormats.Bgr32,null,pixels,stride);output.Freeze();return output;
    }

    internal static BitmapSource ReadScanPreview(string input,int index) {
        lock (Gate) {
            using var document=new Document(input,null);using var page=new Page(document,index);
            // Only pages that FindScanLayers accepts can be previewed; other pages raise
            // InvalidDataException with a user message.
            if(FindScanLayers(page)==null)throw new InvalidDataException(
                UiText.Get("Restaura pagina è disponibile per le pagine scansionate o fotografiche prive di annotazioni."));
            return RenderPage(document,page,1.5,1000,"",true).Bitmap;
        }
    }

    internal static int RestoreScanPages(string input,string output,IReadOnlyList<int> indices,
        ScanCorrection? chosenCorrection,CancellationToken cancellation) {
        lock (Gate) {
            using var document=new Document(input,null);document.RequireEditable();int restored=0;
            foreach(int index in indices) {
                cancellation.ThrowIfCancellationRequested();
                // Pages that are not pure scans are skipped, not rejected; only the total count is
                // checked at the end.
                using var page=new Page(document,index);var layers=FindScanLayers(page);if(layers==null)continue;
                var image=RenderPage(document,page,4d,RestoreResolution,"",true).Bitmap;
                // A null chosenCorrection means each page detects its own correction from its own
                // render.
                var correction=chosenCorrection??ScanRestoration.Detect(image,cancellation);
                var cleaned=ScanRestoration.Apply(image,correction,RestoreResolution,cancellation);
                // The original images are always removed. Invisible text is removed only when the
                // correction changes geometry, because its positions would no longer line up with
                // the reshaped image.
                foreach(var obsolete in layers.Images.Concat(correction.ChangesGeometry?layers.HiddenText:[])) {
                    // Each object is detached from the page before it is destroyed, so the page
                    // keeps no handle to a freed object.
                    Require(Pdfium.FPDFPage_RemoveObject(page.Handle,obsolete));Pdfium.FPDFPageObj_Destroy(obsolete);
                }
                // GenerateContent writes the object changes into the page content; without it,
                // Save would keep the old content.
                InsertRestoredImage(document,page,cleaned);Require(Pdfium.FPDFPage_GenerateContent(page.Handle));restored++;
            }
            cancellation.ThrowIfCancellationRequested();
            // Throws when no page qualified, so no output file is written in that case.
            if(restored==0)throw new InvalidDataException(
                UiText.Get("Non ci sono pagine scansionate o fotografiche idonee al restauro."));
            Save(document,output);return restored;
        }
    }

    /// <summary>
    /// A page counts as a scan only when it has no annotations and every object is either invisible
    /// text or raster, meaning an image or a form made only of images. Each image's bounds are
    /// clipped to the unit page square. The union rectangle of all images must cover at least 55%
    /// of the page; this measures the enclosing box, not the area actually painted. Any other kind
    /// of object makes the method return null.
    /// </summary>
    static ScanLayers? FindScanLayers(Page page) {
        if(Pdfium.FPDFPage_GetAnnotCount(page.Handle)!=0)return null;
        var images=new List<IntPtr>();var hiddenText=new List<IntPtr>();Rect bounds=Rect.Empty;
        for(int index=0;index<Pdfium.FPDFPage_CountObjects(page.Handle);index++) {
            var item=Require(Pdfium.FPDFPage_GetObject(page.Handle,index));
            if(Pdfium.FPDFPageObj_GetType(item)==Pdfium.FPDF_PAGEOBJ_TEXT&&FPDFTextObj_GetTextRenderMode(item)==Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE) {
                hiddenText.Add(item);continue;
            }
            if(!IsRaster(item,0)||!GetPageBounds(page,item,out Rect itemBounds))return null;
            itemBounds.Intersect(new Rect(0,0,1,1));
            if(itemBounds.IsEmpty||itemBounds.Width<=0||itemBounds.Height<=0)return null;
            bounds.Union(itemBounds);images.Add(item);
        }
        // Example: one image covering 0.7×0.7 gives 0.49 and is rejected, while two side-by-side
        // halves of 0.5×1 unite to 1.0.
        if(images.Count<=0||bounds.Width*bounds.Height<.55)return null;
        return new(images.ToArray(),hiddenText.ToArray());
    }

    /// <summary>
    /// A form counts as raster only when it is non-empty and every nested object is raster. Forms
    /// nested deeper than eight levels return false, which bounds the recursion.
    /// </summary>
    static bool IsRaster(IntPtr item,int depth) {
        int type=Pdfium.FPDFPageObj_GetType(item);
        if(type==Pdfium.FPDF_PAGEOBJ_IMAGE)return true;
        if(type!=(int)PageObjectType.Form||depth>=8)return false;
        int count=FPDFFormObj_CountObjects(item);if(count<=0)return false;
        for(int index=0;index<count;index++) {
            IntPtr nested=FPDFFormObj_GetObject(item,index);
            if(nested==IntPtr.Zero||!IsRaster(nested,depth+1))return false;
        }
        return true;
    }

    /// <summary>
    /// Fits the image inside the page, keeping its aspect ratio, and centres it, with the placement
    /// given in page fractions. Example: a 600×800 page and a 1200×1800 image give scale
    /// min(.5,.444)=.444, width .889 and height 1, so the image starts .056 from the left.
    /// </summary>
    static void InsertRestoredImage(Document document,Page page,BitmapSource image) {
        var size=ReadPageSize(page);
        double scale=Math.Min(size.Width/image.PixelWidth,size.Height/image.PixelHeight);
        double width=Math.Min(1,image.PixelWidth*scale/size.Width),height=Math.Min(1,image.PixelHeight*scale/size.Height);
        InsertPageBitmap(document,page,image,new((1-width)/2,(1-height)/2,width,height));
    }

    /// <summary>
    /// Encodes the bitmap as JPEG at quality 94 and loads it into a new image object through a read
    /// callback over the encoded bytes. area is given in page fractions. marker tags the object,
    /// and index places it at that position in the page's object list instead of appending it.
    /// </summary>
    static void InsertPageBitmap(Document document,Page page,BitmapSource image,Rect area,
        string? marker=null,int? index=null) {
        var encoder=new JpegBitmapEncoder{QualityLevel=94};encoder.Frames.Add(BitmapFrame.Create(image));
        using var target=new MemoryStream();encoder.Save(target);
        var bytes=target.ToArray();
        PdfReadBlock readAtPosition=(_,start,buffer,length)=>{
            // Returns 0 when the requested range runs past the data. The long arithmetic keeps
            // start plus length from overflowing.
            if(start>(uint)bytes.Length||length>bytes.Length-(long)start)return 0;
            Marshal.Copy(bytes,(int)start,buffer,(int)length);return 1;
        };
        var file=new PdfMemoryFile { Length=(uint)bytes.Length,Read=readAtPosition };
        IntPtr item=Require(Pdfium.FPDFPageObj_NewImageObj(document.Handle));
        try {
            // KeepAlive stops the delegate from being collected while native code may still call
            // it during the load.
            Require(FPDFImageObj_LoadJpegFileInline(IntPtr.Zero,0,item,ref file));GC.KeepAlive(readAtPosition);
            // The matrix maps the unit image square onto the page. origin is the point at area's
            // Left and Bottom, and right and top are the edge vectors measured from it.
            var origin=DevicePoint(page,area.Left,area.Bottom);var right=DevicePoint(page,area.Right,area.Bottom)-origin;
            var top=DevicePoint(page,area.Left,area.Top)-origin;
            Require(Pdfium.FPDFImageObj_SetMatrix(item,right.X,right.Y,top.X,top.Y,origin.X,origin.Y));
            if(marker!=null)Require(FPDFPageObj_AddMark(item,marker));
            if(index is int position) {
                // Once the page has been given the object, item is cleared so that the finally
                // block does not destroy it.
                var inserted=item;item=IntPtr.Zero;Require(FPDFPage_InsertObjectAtIndex(page.Handle,inserted,(nuint)position));
            }
            else Pdfium.FPDFPage_InsertObject(page.Handle,item);item=IntPtr.Zero;
        } finally { if(item!=IntPtr.Zero)Pdfium.FPDFPageObj_Destroy(item); }
    }

    static InlineFont FontOf(TextTarget target)=>new(target.FontName,target.Size,target.R,target.G,target.B,
        target.Bold,target.Italic);

    /// <summary>
    /// Rich paragraphs are returned as stored. Plain text is split on \r\n, \r or \n into one
    /// paragraph per line. Each paragraph is a single run in the target font, with gap 0 and the
    /// target line height as leading, so "a\r\nb" becomes two paragraphs.
    /// </summary>
    internal static InlineParagraph[] InlineText(TextTarget target) {
        if(target.Rich is {Length:>0} rich)return rich;
        return target.Text.Replace("\r\n","\n").Replace('\r','\n').Split('\n').Select(part=>new InlineParagraph(
            [new InlineRun(part,FontOf(target))],target.Alignment,0,target.LineHeight)).ToArray();
    }

    /// <summary>
    /// Starts from the column that ReadTextFlow returns and then adjusts it. A table cell gets a
    /// band from near the text's left edge to the cell's lower right corner. Rich free text gets
    /// its top realigned to the first paragraph object's baseline. Cells and blocks come back as
    /// fixed regions with no following text.
    /// </summary>
    internal static TextFlow ReadEditableBand(string path,int index,TextTarget seed) {
        var flow=ReadTextFlow(path,index,seed);
        using var source=new PrintSource(path,null);
        var size=source.Dimensions(index);
        Rect column=flow.Column;
        if(seed.Cell is Rect tableCell) {
            // The left edge starts 4 page units left of the text, but never before 4 units left of
            // the cell and never past the cell's right edge.
            double left=Math.Clamp(seed.Bounds.Left-4d/size.Width,Math.Max(0,tableCell.Left-4d/size.Width),tableCell.Right);
            // A saved box of rich text keeps its own top-left corner; otherwise the band spans the
            // full cell height from the computed left edge.
            Rect editable=seed.SavedBox is Rect saved&&seed.Rich!=null?
                new(saved.TopLeft,tableCell.BottomRight):
                new(new(left,tableCell.Top),tableCell.BottomRight);
            column=editable;
        }
        // Rich documents measure their complete paragraphs, not only the selected run, so old PDF text objects
        // and current images share one top in preview and output even when the source box was inaccurate.
        if(seed.Cell is null&&seed.SavedBox is null&&seed.Rich!=null&&!seed.OcrRows) {
            lock (Gate) {
                using var document=new Document(path,null);using var page=new Page(document,index);
                // Picks the paragraph object with the smallest top among those that have page
                // bounds. When there is no paragraph list it uses the seed's own index, and
                // negative indices are ignored.
                var paragraph=(seed.Paragraph??[seed.Index]).Where(i=>i>=0).Select(i=>Pdfium.FPDFPage_GetObject(page.Handle,i))
                    .Where(item=>GetPageBounds(page,item,out _)).OrderBy(item=>{GetPageBounds(page,item,out var bounds);return bounds.Top;}).FirstOrDefault();
                if(paragraph!=IntPtr.Zero&&FPDFPageObj_GetMatrix(paragraph,out var matrix)!=0&&
                    Pdfium.FPDF_PageToDevice(page.Handle,0,0,100000,100000,0,matrix.E,matrix.F,out int deviceX,out int baseline)!=0) {
                    var previous=InlineText(seed)[0].Runs.FirstOrDefault()?.Font??FontOf(seed);
                    var probe=new InlineParagraph([new("Hg",previous)],BoxAlignment.Left);
                    // The new top is the baseline minus the probe font's baseline offset and 3
                    // units of room, converted to a page fraction.
                    double bottom=baseline/100000d-(3+LayoutInline([probe],1000,previous)[0].Baseline)/size.Height;
                    double minimum=seed.Cell is Rect existing?Math.Max(0,existing.Top-3/size.Height):0;
                    // The clamp keeps the computed top between the minimum and .001 above the
                    // column's lower edge, so the column keeps a positive height.
                    bottom=Math.Clamp(bottom,minimum,Math.Max(minimum,column.Bottom-.001));
                    column=new(column.Left,bottom,column.Width,column.Bottom-bottom);
                }
            }
        }
        if(seed.Cell!=null||seed.Block!=null) {
            var root=seed.Cell??seed.SavedBox;
            // Recognized scan text stretches the column down to the existing box's bottom, and the
            // height is never less than .004 of the page.
            if(root is Rect existing&&seed.ScanText)column.Height=Math.Max(.004,existing.Bottom-column.Top);
            if(seed.Cell!=null)return flow with{Column=column,Following=[],FixedRegion=true};
            // Measure the entire editor reflow while Following still comes from the unshifted body layout.
            // This keeps blank rows inside paragraphs and following text shifted consistently.
            var fullFlow=seed.SavedBox is Rect fullOrigin?ReadTextFlow(path,index,seed with{SavedBox=null}):flow;
            double right=Math.Max(column.Right,fullFlow.Column.Right);
            double bottom=Math.Max(column.Bottom,fullFlow.Column.Bottom);
            // Keep only alignment room, rather than branding a full normal paragraph gap as part of the movable block.
            double margin=seed.OcrRows?.5/size.Height:3/size.Height;
            // Each following item whose top lies below the seed pulls the limit up to that top
            // minus the margin, but never above the column's current bottom.
            foreach(var item in fullFlow.Following.Where(item=>item.Bounds.Top>=seed.Bounds.Bottom))
                bottom=Math.Min(bottom,Math.Max(column.Bottom,item.Bounds.Top-margin));
            var limit=new Rect(column.TopLeft,new Point(right,bottom));
            // ResizeLimit is the largest box the block may grow into: from the column's top-left
            // corner to the widest right edge and the lowest allowed bottom.
            return flow with{Column=column,Following=[],FixedRegion=true,ResizeLimit=limit};
        }
        return flow with {Column=column};
    }

    /// <summary>
    /// Splits each paragraph into tokens, places them on rows up to width, and measures them with
    /// WPF FormattedText at each font's point size. A line break in a run ends the row, and a word
    /// that does not fit starts a new row. Whitespace never wraps and stays on the current row,
    /// even past width. A word wider than width on its own is split by MainWindow.WrapLines, with
    /// each part on its own row.
    /// </summary>
    internal static InlineRow[] LayoutInline(InlineParagraph[] paragraphs,double width,InlineFont defaultFont) {
        const double space=2.4;
        var rows=new List<InlineRow>();
        var measures=new Dictionary<(InlineFont Font,string Text),(double Width,double Height,double Baseline)>();
        // Results are cached per font and text. Unknown families fall back to Arial, and empty
        // text is measured as one space so that height and baseline stay meaningful.
        (double Width,double Height,double Baseline) Measure(InlineFont font,string text) {
            var key=(font,text);
            if(!measures.TryGetValue(key,out var value)) {
                int face=TextFace.Match(font.Family);
                var typeface=new Typeface(new FontFamily(face>=0?TextFace.All[face].Family:"Arial"),
                    font.Italic?FontStyles.Italic:FontStyles.Normal,font.Bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal);
                var measured=new FormattedText(text.Length==0?" ":text,System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,typeface,font.Points,Brushes.Black,1);
                // The width includes trailing whitespace, so spaces between runs take room on the row.
                value=(measured.WidthIncludingTrailingWhitespace,measured.Height,measured.Baseline);measures[key]=value;
            }
            return value;
        }
        // paragraphIndex is passed by reference only so the row can be tied to its paragraph.
        // Flush resets pieces, used and first for the next row.
        void Flush(ref int paragraphIndex,ref List<InlinePiece> pieces,ref double used,ref bool first) {
            var paragraph=paragraphs[paragraphIndex];
            // "Hg" has an ascender and a descender, so each font of the row gives a full line
            // height and baseline; an empty row takes the paragraph's first font.
            var metrics=pieces.Select(piece=>piece.Run.Font).Distinct()
                .DefaultIfEmpty(paragraph.Runs.FirstOrDefault()?.Font??defaultFont).Select(font=>Measure(font,"Hg")).ToArray();
            // Leading kept from the source is used as it is; otherwise it is raised to the tallest
            // font of the row.
            double leading=paragraph.PreserveLeading&&paragraph.Leading>0?paragraph.Leading
                :Math.Max(paragraph.Leading,metrics.Max(metric=>metric.Height));
            // Overfull rows are never shifted left; centre takes half the free room, right all of it.
            double free=Math.Max(0,width-used);
            double indent=paragraph.Alignment switch{BoxAlignment.Center=>free/2,BoxAlignment.Right=>free,_=>0};
            // The paragraph gap goes before its first row only.
            rows.Add(new InlineRow(pieces.ToArray(),leading,metrics.Max(metric=>metric.Baseline),first?paragraph.Gap:0,
                indent,paragraph.Alignment,paragraphIndex));
            pieces=[];used=0;first=false;
        }
        for(int paragraphIndex=0;paragraphIndex<paragraphs.Length;paragraphIndex++) {
            var paragraph=paragraphs[paragraphIndex];List<InlinePiece> pieces=[];double used=0;bool first=true;
            foreach(var run in paragraph.Runs) {
                // Each token is a line break (\r\n is matched first so it counts once), a run of
                // whitespace without line breaks, or a run of non-whitespace. Example: "ab  c\nd"
                // yields "ab", "  ", "c", "\n" and "d".
                foreach(Match match in Regex.Matches(run.Text,@"\r\n|[\r\n]|[^\S\r\n]+|[^\s]+")) {
                    if(match.Value[0]is '\n' or '\r') {Flush(ref paragraphIndex,ref pieces,ref used,ref first);continue;}
                    // Tabs become four spaces before measuring, so they take up width on the row.
                    string raw=match.Value.Replace("\t","    ");var measured=Measure(run.Font,raw).Width;
                    // The used>0 check keeps an empty row from being flushed.
                    if(used>0&&used+measured>width&&!string.IsNullOrWhiteSpace(raw))Flush(ref paragraphIndex,ref pieces,ref used,ref first);
                    if(measured<=width||string.IsNullOrWhiteSpace(raw)) {
                        pieces.Add(new InlinePiece(new InlineRun(raw,run.Font),measured));used+=measured;
                    } else foreach(string part in MainWindow.WrapLines(raw,width,text=>Measure(run.Font,text).Width)) {
                        if(used>0)Flush(ref paragraphIndex,ref pieces,ref used,ref first);
                        double size=Measure(run.Font,part).Width;
                        // After a flush used is 0, so setting it to the part's width starts the
                        // new row.
                        pieces.Add(new InlinePiece(new InlineRun(part,run.Font),size));used=size;
                    }
                }
            }
            // Every paragraph ends with a flush, so an empty paragraph still yields one row and
            // keeps its height.
            Flush(ref paragraphIndex,ref pieces,ref used,ref first);
        }
        return [.. rows];
    }

    /// <summary>
    /// Paragraphs are stored as base64 of UTF-8 JSON, so the stored value contains only base64
    /// characters.
    /// </summary>
    static string EncodeInline(InlineParagraph[] paragraphs)=>Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(paragraphs));

    /// <summary>
    /// Returns null instead of throwing for a missing, malformed or out-of-range value. It accepts
    /// 1 to 1000 paragraphs, gap 0..180, leading 0..220, a defined alignment, a font family of
    /// 1..200 characters, 6..120 points and finite numbers. Text may total at most 24000 characters
    /// summed over all runs.
    /// </summary>
    static InlineParagraph[]? ReadInline(IntPtr mark) {
        string encoded=ReadStudioValue(mark,"Inline",850000u);if(string.IsNullOrEmpty(encoded))return null;
        try{
            var paragraphs=JsonSerializer.Deserialize<InlineParagraph[]>(Convert.FromBase64String(encoded));
            if(paragraphs is not {Length:>0 and <=1000})return null;int budget=0;
            foreach(var paragraph in paragraphs) {
                if(paragraph?.Runs==null||!Enum.IsDefined(paragraph.Alignment)||!double.IsFinite(paragraph.Gap)||
                    paragraph.Gap<0||paragraph.Gap>180||!double.IsFinite(paragraph.Leading)||
                    paragraph.Leading<0||paragraph.Leading>220)return null;
                foreach(var run in paragraph.Runs) {
                    if(run?.Text==null||run.Font?.Family is not {Length:>0 and <=200}||
                        !double.IsFinite(run.Font.Points)||run.Font.Points<6||run.Font.Points>120||
                        run.Text.Length>24000)return null;
                    budget+=run.Text.Length;if(budget>24000)return null;
                }
            }
            return paragraphs;
        }catch(Exception exception) when(exception is JsonException or FormatException or ArgumentException) {return null;}
    }
}
