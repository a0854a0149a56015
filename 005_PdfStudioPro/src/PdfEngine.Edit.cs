/*
 * Runs PDF edits through PDFium while holding the shared Gate lock; each edit opens the source,
 * changes pages and writes a new output file that must not already exist. Watermarks, page
 * numbers, headers and footers are text objects tagged with a named mark whose "Text" parameter
 * holds the Base64 UTF-8 text; ModifyDecorations strips old ones and lets a callback add new ones,
 * and ReadDecorations also recognises untagged older page numbers and watermarks from their font,
 * colour, matrix and position. ReadGlyphs builds page-fraction glyph boxes that CopyGlyphs and
 * HighlightAreas use for selection, and PickImage finds the image under a point that
 * TransformImage later moves, rotates or removes.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

static partial class PdfEngine
{
    /// <summary>
    /// Opens the source without a password and rejects documents that cannot be edited. The page is
    /// disposed when the callback returns, and the document is saved after that while it is still
    /// open.
    /// </summary>
    static void Edit(string source, string output, Action<Document, Page> change, int pageIndex)
    {
        lock (Gate) { using var doc = new Document(source, null); doc.RequireEditable(); using (var page = new Page(doc, pageIndex)) change(doc,page); Save(doc,output); }
    }
    static void ValidateSimpleText(string text)
    {
        // The pattern allows only ' ' to '~' and U+00A0 to U+00FF, because "and" binds tighter
        // than "or". So 'é' (U+00E9) passes, while a line break, U+0080 or '€' (U+20AC) throws.
        // Text made only of whitespace, or longer than 200 characters, is also rejected.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 200 || text.Any(character => character is < ' ' or > '~' and < '\u00A0' or > '\u00FF')) throw new ArgumentException(UiText.Get("Inserisci da 1 a 200 caratteri latini su una sola riga."));
    }
    static unsafe void Save(Document doc, string path)
    {
        // FileMode.CreateNew makes the save throw when the output path already exists, so a file
        // is never overwritten.
        using var output = new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        Exception failure=null;
        // PDFium calls this delegate for each block of output. It returns 1 when the block is
        // written and 0 on failure, and it keeps the exception. An oversized block makes the
        // checked cast throw, and that is caught and reported the same way.
        var writer=new Pdfium.FileWriter{Version=1,Write=(_,data,size)=>{try{output.Write(new ReadOnlySpan<byte>((void*)data,checked((int)size)));return 1;}catch(Exception ex){failure=ex;return 0;}}};
        var result=Pdfium.FPDF_SaveAsCopy(doc.Handle,ref writer,2);
        // Keeps the delegate reachable until the native save has returned, so the function pointer
        // PDFium calls is not collected during the save.
        GC.KeepAlive(writer.Write);
        // A write error is checked before the PDFium result, so the caller sees the IOException
        // with its real cause and not the generic failure.
        if(failure!=null)throw new IOException(UiText.Get("Impossibile scrivere il PDF."),failure);
        Require(result);
    }
    /// <summary>
    /// Treats a zero handle or status as failure and otherwise passes the value through, so native
    /// calls can be wrapped inline.
    /// </summary>
    static nint Require(nint result){if(result==0)throw new InvalidOperationException(UiText.Get("PDFium non ha completato l'operazione."));return result;}
    /// <summary>
    /// Returns the text stored in the last header mark and the last footer mark, or "" for each.
    /// Because the stored text is the line as typed, placeholders such as {pagina} come back
    /// unexpanded.
    /// </summary>
    internal static (string Header,string Footer) ReadHeaderFooter(string source,int index)
    {lock(Gate){using var doc=new Document(source,null);using var page=new Page(doc,index);var marks=ReadDecorations(page);return(marks.LastOrDefault(mark=>mark.Kind==HeaderMark)?.Text??"",marks.LastOrDefault(mark=>mark.Kind==FooterMark)?.Text??"");}}
    internal static void SetHeaderFooter(string source,string output,string header,string footer,PageTextAlignment alignment,int[] pages)
    {
        // Only page indices in this set are touched; a repeated index counts once.
        var selected=pages.ToHashSet();
        // The font is picked to cover both lines plus the digits that replace the placeholders.
        // With both lines empty no font is embedded.
        string template=header.Length+footer.Length>0?TextFace.FontForText(TextFace.All[0].PdfName(false),[header,footer,"0123456789"])
            :null;
        ModifyDecorations(source,output,HeaderMark,(doc,page,index,found,font)=>
        {
            // When both lines are empty nothing is added, but the removed marks still cause the
            // page content to be regenerated.
            if(header.Length+footer.Length==0)return false;
            // Headers sit at 4.75% of the page height and footers at 95.5%.
            AddLine(HeaderMark,header,.0475);
            AddLine(FooterMark,footer,.955);
            return true;
            void AddLine(string kind,string line,double y)
            {
                if(line.Length==0)return;
                // {pagina} and {totale} (any case) become the one-based page number and the page
                // count; the mark keeps the line as typed, so it reads back for editing.
                string text=line.Replace("{pagina}",(index+1).ToString(CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase)
                    .Replace("{totale}",doc.Count.ToString(CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase);
                // The anchor sits 7% from the left edge, 93% across for right alignment, or at the
                // centre.
                double x=alignment switch{PageTextAlignment.Left=>.07,PageTextAlignment.Right=>.93,_=>.5};
                // Size 10, opaque black, baseline lowered by 3. The final .86 squeezes any line
                // wider than 86% of the page width back to that width.
                AddDecoration(doc,page,kind,text,10,font,y,0,0,255,-3,x,alignment,line,.86);
            }
        },template,selected,FooterMark);
    }
    /// <summary>
    /// Returns the first watermark text found, how many pages carry a watermark, the index of the
    /// first page with a page number, and the number shown there. The number defaults to 1 when it
    /// cannot be parsed.
    /// </summary>
    internal static PageDecorations ReadPageDecorations(string path)
    {
        lock(Gate)
        {
            using var doc=new Document(path,null);
            string template=null;
            int count=0;int? firstMarked=null;int number=1;
            for(int index=0;index<doc.Count;index++)
            {
                using var page=new Page(doc,index);var decorations=ReadDecorations(page);
                var watermark=decorations.LastOrDefault(item=>item.Kind==WatermarkMark);
                if(watermark!=null){template??=watermark.Text;count++;}
                if(firstMarked==null)
                {
                    var numbered=decorations.LastOrDefault(item=>item.Kind==PageNumberMark);
                    if(numbered!=null)
                    {
                        firstMarked=index;
                        // For "5 / 12" the part before the slash, "5", is trimmed and parsed,
                        // giving 5. A sign or another character makes the parse fail and leaves
                        // the default.
                        if(int.TryParse(numbered.Text.Split('/')[0].Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out int value))number=value;
                    }
                }
            }
            return new(template,count,firstMarked,number);
        }
    }
    internal static void SetWatermark(string source,string output,string value,bool editExisting)
        => ModifyDecorations(source,output,WatermarkMark,(doc,page,_,found,font) =>
        {
            // A null value only removes watermarks. With editExisting set, a new watermark goes
            // only on pages that already had one.
            if(value==null||editExisting&&!found)return false;
            // The size is 8% of the page width, clamped to 16 to 55; a 595-point page gives 47.6.
            // ReadDecorations repeats this formula to recognise untagged watermarks, so the two
            // must stay equal.
            float size=(float)Math.Clamp(ReadPageSize(page).Width*.08,16,55);
            // Grey 128 at alpha 65, turned 45 degrees, with the baseline lowered by 0.35 times the
            // size.
            AddDecoration(doc,page,WatermarkMark,value,size,font,.5,45,128u,65u,size*-.35);
            return true;
        },value==null?null:TextFace.FontForText(TextFace.All[0].PdfName(true),[value],true));
    internal static void SetPageNumbers(string source,string output,int? fromPage,int firstNumber)
        => ModifyDecorations(source,output,PageNumberMark,(doc,page,index,_,_)=>
        {
            // A null fromPage only removes page numbers; pages before fromPage get none.
            if(fromPage==null||index<fromPage.Value)return false;
            // With 10 pages, fromPage 2 and firstNumber 1, index 2 shows "1 / 8" and index 9 shows
            // "8 / 8", since the total is 1 + 10 - 2 - 1.
            string text=FormattableString.Invariant($"{firstNumber+(index-fromPage.Value)} / {firstNumber+doc.Count-fromPage.Value-1}");
            AddDecoration(doc,page,PageNumberMark,text,10,0,.9575,0,0,255,-3);
            return true;
        });
    /// <summary>
    /// For each selected page, removes every decoration of kind or secondKind, then calls add with
    /// the page index, whether anything was removed, and the embedded font handle (0 without a
    /// font). The font is embedded once per document and lives until after the save.
    /// </summary>
    static void ModifyDecorations(string source,string output,string kind,Func<Document,Page,int,bool,nint,bool> add,string font=null,HashSet<int> selected=null,string secondKind=null)
    {
        lock(Gate)
        {
            using var doc=new Document(source,null);doc.RequireEditable();
            using EmbeddedTextFont embeddedFont=font==null?null:new(doc.Handle,font);
            for(int index=0;index<doc.Count;index++)
            {
                if(selected!=null&&!selected.Contains(index))continue;
                using var page=new Page(doc,index);
                var removals=ReadDecorations(page).Where(mark=>mark.Kind==kind||mark.Kind==secondKind).ToArray();
                foreach(var removal in removals)
                {
                    // Once removed from the page, the object belongs to this code and is destroyed
                    // straight away.
                    Require(Pdfium.FPDFPage_RemoveObject(page.Handle,removal.Object));
                    Pdfium.FPDFPageObj_Destroy(removal.Object);
                }
                // Content is regenerated only when something was added or removed, so untouched
                // pages keep their content stream.
                if(add(doc,page,index,removals.Length>0,embeddedFont?.Handle??0)||removals.Length>0)Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
            }
            Save(doc,output);
        }
    }
    /// <summary>
    /// Builds a text object in built-in Helvetica when font is 0, or else in the embedded font. It
    /// places the object so the chosen anchor of the text lands on the fractional page point (x,
    /// y), rotated by degrees plus the page rotation. Then it tags the object with the kind and the
    /// stored text.
    /// </summary>
    static void AddDecoration(Document doc,Page page,string kind,string text,float size,nint font,double y,double degrees,uint grey,uint opacity,double baseline,double x=.5,PageTextAlignment alignment=PageTextAlignment.Center,string template=null,double maxWidth=0)
    {
        nint item=Require(font==0?Pdfium.FPDFPageObj_NewTextObj(doc.Handle,"Helvetica",size):FPDFPageObj_CreateTextObj(doc.Handle,font,size));
        try
        {
            Require(Pdfium.FPDFText_SetText(item,text));Require(Pdfium.FPDFPageObj_SetFillColor(item,grey,grey,grey,opacity));
            // anchorX holds the horizontal anchor: left edge, right edge or centre of the unplaced
            // text, depending on alignment; with no bounds the anchor is 0.
            bool hasBounds=Pdfium.FPDFPageObj_GetBounds(item,out float left,out _,out float right,out float anchorX)!=0;
            if(!hasBounds)anchorX=0;
            else
                anchorX=alignment==PageTextAlignment.Left?left:alignment==PageTextAlignment.Right?right:(left+right)/2;
            // For example, on a 600-point page with maxWidth .86 the limit is 516, so text 600
            // points wide gets scale 0.86. Only the horizontal matrix terms use the scale, so the
            // text is narrowed but keeps its height.
            double scale=hasBounds&&maxWidth>0&&right>left?Math.Min(1,ReadPageSize(page).Width*maxWidth/(right-left)):1;
            var point=DevicePoint(page,x,y);
            var angle=(degrees+Pdfium.FPDFPage_GetRotation(page.Handle)*90)*Math.PI/180;
            double cos=Math.Cos(angle),sin=Math.Sin(angle);
            // The translation moves the anchor onto the target point and shifts the baseline along
            // the rotated vertical axis.
            Pdfium.FPDFPageObj_Transform(item,cos*scale,sin*scale,-sin,cos,
                point.X-cos*anchorX*scale-sin*baseline,point.Y-sin*anchorX*scale+cos*baseline);
            // The mark stores the template when there is one, or else the final text, as Base64 of
            // UTF-8. ReadDecorations decodes it the same way.
            nint tag=Require(FPDFPageObj_AddMark(item,kind));Require(FPDFPageObjMark_SetStringParam(doc.Handle,item,tag,"Text",Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(template??text))));
            // Once inserted, the page owns the object; clearing item stops the finally block from
            // destroying it.
            Pdfium.FPDFPage_InsertObject(page.Handle,item);item=0;
        }
        finally{if(item!=0)Pdfium.FPDFPageObj_Destroy(item);}
    }
    /// <summary>
    /// Collects decoration text objects from the page. Tagged objects are read from their mark.
    /// Untagged ones count only when size, colour, matrix, font, text and position all match what
    /// the legacy layout would produce. The text page is created only when a candidate needs it.
    /// </summary>
    static List<Decoration> ReadDecorations(Page page)
    {
        TextPage text=null;var result=new List<Decoration>();
        double watermarkSize=Math.Clamp(ReadPageSize(page).Width*.08,16,55);
        try
        {
            int count=Pdfium.FPDFPage_CountObjects(page.Handle);
            for(int index=0;index<count;index++)
            {
                nint item=Pdfium.FPDFPage_GetObject(page.Handle,index);if(Pdfium.FPDFPageObj_GetType(item)!=Pdfium.FPDF_PAGEOBJ_TEXT)continue;
                string markedKind=DecorationMark(item,out nint tag);
                if(markedKind!=null)
                {
                    string encoded=ReadStudioValue(tag,"Text",12000)??"";
                    // Base64 never decodes to more bytes than it has characters, so this buffer is
                    // large enough; invalid Base64 yields "".
                    Span<byte> bytes=new byte[encoded.Length];
                    string value=Convert.TryFromBase64String(encoded,bytes,out int bytesWritten)
                        ?System.Text.Encoding.UTF8.GetString(bytes[..bytesWritten]):"";
                    result.Add(new(item,markedKind,value));continue;
                }
                if(Pdfium.FPDFTextObj_GetFontSize(item,out float fontSize)==0||FPDFPageObj_GetMatrix(item,out var matrix)==0
                    ||FPDFPageObj_GetFillColor(item,out uint red,out uint green,out uint blue,out uint opacity)==0)continue;
                // A legacy page number is 10-point opaque black. A legacy watermark is grey 127 or
                // 128 at alpha 63 or 64, with the page's computed watermark size.
                bool legacyPageNumber=Math.Abs(fontSize-10)<.02&&red==0&&green==0&&blue==0&&opacity==255;
                bool watermarkColour=Math.Abs(fontSize-watermarkSize)<.02&&red==green&&green==blue
                    &&(red==128||red==127)&&(opacity==63||opacity==64);
                if(!(watermarkColour||legacyPageNumber))continue;
                double rotation=(Pdfium.FPDFPage_GetRotation(page.Handle)*90+(watermarkColour?45:0))*Math.PI/180;
                double cos=Math.Cos(rotation),sin=Math.Sin(rotation);
                // The matrix must be an unscaled rotation by the page rotation, plus 45 degrees
                // for a watermark, within 0.004 for each term.
                if(Math.Abs(matrix.A-cos)>.004||Math.Abs(matrix.B-sin)>.004||Math.Abs(matrix.C+sin)>.004
                    ||Math.Abs(matrix.D-cos)>.004)continue;
                text??=new(page);
                if(!GetPageBounds(page,item,out var itemBounds)) continue;
                var target=ReadTextTarget(item,text,index,itemBounds,null,false);
                // Watermarks must be bold Helvetica and page numbers regular Helvetica, neither
                // italic. A page number must read exactly digits, space, slash, space, digits.
                if(target==null||!target.FontName.StartsWith("Helvetica",StringComparison.OrdinalIgnoreCase)||watermarkColour!=target.Bold||target.Italic
                    ||legacyPageNumber&&!System.Text.RegularExpressions.Regex.IsMatch(target.Text,@"\A[0-9]+ / [0-9]+\z"))continue;
                var standardFont=watermarkColour?CydeVan.Fonts.PdfStandardFont.HelveticaBold:CydeVan.Fonts.PdfStandardFont.Helvetica;
                // Rebuilds the expected translation with standard-font metrics, horizontally
                // centred at the middle of the page or at the page-number height. The object is
                // accepted only if both offsets are within 0.45.
                double halfWidth=standardFont.GetTextWidth(target.Text,fontSize)/2;
                double baseline=watermarkColour?-standardFont.CapHeight*fontSize/2000:-3;
                var point=DevicePoint(page,.5,legacyPageNumber?.9575:.5);
                if(Math.Abs(matrix.E-(point.X-cos*halfWidth-sin*baseline))<.45&&
                    Math.Abs(matrix.F-(point.Y-sin*halfWidth+cos*baseline))<.45)
                    result.Add(new(item,legacyPageNumber?PageNumberMark:WatermarkMark,target.Text));
            }
            return result;
        }
        finally{text?.Dispose();}
    }
    /// <summary>
    /// Returns the first mark name on the object that is one of the four decoration kinds, along
    /// with its handle. Otherwise it returns null and 0. Names are read into a 64-byte buffer.
    /// </summary>
    static string DecorationMark(nint obj,out nint mark)
    {
        int count=FPDFPageObj_CountMarks(obj);
        if(count>0)
        {
            byte[] name=new byte[64];
            for(uint markIndex=0;markIndex<count;markIndex++)
            {
                nint tag=FPDFPageObj_GetMark(obj,markIndex);
                if(tag!=0&&FPDFPageObjMark_GetName(tag,name,(uint)name.Length,out uint bytes)!=0)
                {
                    string found=ReadMarkString(name,bytes);
                    if(found is WatermarkMark or PageNumberMark or HeaderMark or FooterMark){mark=tag;return found;}
                }
            }
        }
        mark=0;return null;
    }
    /// <summary>
    /// Each visible character becomes a glyph. Spaces, tabs and non-breaking spaces are not glyphs
    /// but are kept as the separator of the next glyph. A line break becomes "\r\n" and is not
    /// replaced by a later space, so "a b\nc" gives a, b with " ", and c with "\r\n".
    /// </summary>
    internal static TextGlyph[] ReadGlyphs(string path,int pageIndex,string password=null)
    {
        lock(Gate)
        {
            using var doc=new Document(path,password);using var page=new Page(doc,pageIndex);using var text=new TextPage(page);
            var glyphs=new List<TextGlyph>();var objectModes=new Dictionary<nint,(bool Scan,bool HiddenText)>();
            int count=Pdfium.FPDFText_CountChars(text.Handle);string separator="";
            for(int index=0;index<count;index++)
            {
                uint unicode=FPDFText_GetUnicode(text.Handle,index);
                if(unicode is 10 or 13){separator="\r\n";continue;}
                if(unicode is 9 or 32 or 160)
                {
                    if(separator.Length==0)separator=" ";
                    continue;
                }
                if(unicode==0||!System.Text.Rune.IsValid((int)unicode))continue;
                if(FPDFText_GetCharBox(text.Handle,index,out double left,out double rightPt,out double bottomPt,out double topPt)==0)continue;
                // Mapping into a 10000 by 10000 device box and dividing by 10000 gives page
                // fractions with the origin at the top left, whatever the page rotation.
                if(Pdfium.FPDF_PageToDevice(page.Handle,0,0,10000,10000,0,left,topPt,out int x1,out int y1)==0)continue;
                if(Pdfium.FPDF_PageToDevice(page.Handle,0,0,10000,10000,0,rightPt,bottomPt,out int x2,out int y2)==0)continue;
                var bounds=new Rect(new Point(Math.Min(x1,x2)/10000.0,Math.Min(y1,y2)/10000.0),
                    new Point(Math.Max(x1,x2)/10000.0,Math.Max(y1,y2)/10000.0));
                // Boxes are clipped to the page, and glyphs lying fully outside it are dropped.
                // Their pending separator moves on to the next kept glyph.
                bounds.Intersect(new Rect(0,0,1,1));if(bounds.IsEmpty||bounds.Width<=0||bounds.Height<=0)continue;
                nint item=FPDFText_GetTextObject(text.Handle,index);
                // Scan and hidden-text flags are worked out once per text object and reused for
                // all of its characters.
                if(!objectModes.TryGetValue(item,out var mode))
                {
                    nint studioMark=item==0?0:ReadStudioBlock(item).Mark;
                    bool scan=studioMark!=0&&ReadStudioValue(studioMark,"Scan",16)!="1";
                    bool hiddenText=item!=0&&FPDFTextObj_GetTextRenderMode(item) is Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE or Pdfium.FPDF_TEXTRENDERMODE_CLIP;
                    mode=(scan,hiddenText);objectModes[item]=mode;
                }
                glyphs.Add(new(bounds,new System.Text.Rune((int)unicode).ToString(),separator,mode.Scan,mode.HiddenText));separator="";
            }
            return glyphs.ToArray();
        }
    }
    /// <summary>
    /// Joins glyphs from the lower to the higher index, both included, in either order; the first
    /// glyph's separator is left out. Both indices must be in range.
    /// </summary>
    internal static string CopyGlyphs(TextGlyph[] glyphs,int anchor,int end)
    {
        int from=Math.Min(anchor,end),to=Math.Max(anchor,end);
        var result=new System.Text.StringBuilder(glyphs[from].Text);
        for(int index=from+1;index<=to;index++)result.Append(glyphs[index].Separator).Append(glyphs[index].Text);
        return result.ToString();
    }
    internal static Rect[] HighlightAreas(TextGlyph[] glyphs,int anchor,int end)
    {
        int from=Math.Min(anchor,end),to=Math.Max(anchor,end);
        // Rect is a struct, so each widened area is written back into the list.
        var areas=new List<Rect>{glyphs[from].Bounds};
        for(int index=from+1;index<=to;index++)
        {
            var glyph=glyphs[index].Bounds;var lastArea=areas[^1];
            double vertical=Math.Min(lastArea.Bottom,glyph.Bottom)-Math.Max(lastArea.Top,glyph.Top);
            double gap=Math.Max(lastArea.Left,glyph.Left)-Math.Min(lastArea.Right,glyph.Right);
            // A glyph joins the current area when they overlap vertically by more than 38% of the
            // smaller height and the horizontal gap is under 2.2% of the page width. Glyphs that
            // overlap horizontally have a negative gap. Two glyphs .02 tall that overlap fully and
            // sit .005 apart merge into one area.
            if(vertical>.38*Math.Min(lastArea.Height,glyph.Height)&&gap<.022){lastArea.Union(glyph);areas[^1]=lastArea;}
            else areas.Add(glyph);
        }
        return areas.ToArray();
    }
    internal static void InsertLineShape(string source,string output,int index,Rect bounds,BitmapSource pixels,double angle)
    {
        // Works in two passes through a temporary PDF: the image is inserted first, and then the
        // copy is edited to tag it.
        using var work=new WorkFolder();
        string first=work.NewPath(".pdf");
        // A line shape fills its bounds exactly, so its ends stay where they were drawn.
        ProfessionalPdf.InsertImage(source,first,index,bounds,pixels,angle,stretch:true);
        Edit(first,output,(_,page)=>
        {
            // Takes the inserted image to be the last object on the page, and throws if that
            // object is not an image.
            nint visual=Require(Pdfium.FPDFPage_GetObject(page.Handle,Pdfium.FPDFPage_CountObjects(page.Handle)-1));
            if(Pdfium.FPDFPageObj_GetType(visual)!=Pdfium.FPDF_PAGEOBJ_IMAGE)throw new InvalidOperationException(UiText.Get("Impossibile inserire la forma."));
            Require(FPDFPageObj_AddMark(visual,LineShapeMark));
            Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
        },index);
    }
    /// <summary>
    /// Returns the topmost image under a page-fraction point, looking from the last object in paint
    /// order, or null. Boxes that are .002 or less in either dimension after clipping are ignored.
    /// </summary>
    internal static ImageTarget PickImage(string path,int pageIndex,Point position,bool includeScanBackground=false)
    {
        lock(Gate)
        {
            using var doc=new Document(path,null);using var page=new Page(doc,pageIndex);
            for(int index=Pdfium.FPDFPage_CountObjects(page.Handle)-1;index>=0;index--)
            {
                nint item=Pdfium.FPDFPage_GetObject(page.Handle,index);if(Pdfium.FPDFPageObj_GetType(item)!=Pdfium.FPDF_PAGEOBJ_IMAGE||!GetPageBounds(page,item,out var bounds))continue;
                string kind=OcrImageKind(item);
                bounds.Intersect(new Rect(0,0,1,1));if(bounds.IsEmpty||bounds.Width<=.002||bounds.Height<=.002||!bounds.Contains(position))continue;
                if(kind==OcrBackgroundMark)
                {
                    // Figures cut into a scan background come smallest first, so a nested figure
                    // is picked before the one around it. The background itself is returned only
                    // when includeScanBackground is set.
                    var scanned=ScanImageTargets(item,index,bounds).FirstOrDefault(candidate=>candidate.Bounds.Contains(position));
                    if(scanned!=null)return scanned;
                    if(!includeScanBackground)continue;
                }
                ImageFrame? frame=ReadImageFrame(page,item);
                // For a rotated image the point is mapped back into its frame, so a click in an
                // empty corner of the bounding box falls through to the images below it.
                if(frame is {} value&&!new Rect(0,0,1,1).Contains(value.Unmap(position,ReadPageSize(page))))continue;
                byte[] name=new byte[64];
                bool lineShape=Enumerable.Range(0,Math.Max(0,FPDFPageObj_CountMarks(item))).Any(markIndex=>FPDFPageObjMark_GetName(FPDFPageObj_GetMark(item,(uint)markIndex),name,(uint)name.Length,out uint bytes)!=0&&ReadMarkString(name,bytes)==LineShapeMark);
                return new(index,bounds,null,kind==OcrIllustrationMark,default,frame,lineShape);
            }
            return null;
        }
    }
    /// <summary>
    /// Moves, rotates or removes the picked image on the page.
    /// </summary>
    internal static void TransformImage(string source,string output,int pageIndex,ImageTarget image,Rect destination,bool remove,double angle=0)
    {
        if(image.ScanRegion is {} region)
        {
            // A figure lives in the pixels of the scan background: it is cut out of them, the
            // background keeps the paper tone in its place, and the figure becomes an image of its
            // own unless it is removed.
            var pixels=CopyImage(source,null,pageIndex,image with{ScanRegion=null},originalPixels:true);
            var paper=new ScanPixels(pixels);
            var figure=new System.Windows.Media.Imaging.CroppedBitmap(pixels,paper.PixelBounds(region,0));
            figure.Freeze();paper.Clear(region);
            Edit(source,output,(doc,page)=>
            {
                nint background=Require(Pdfium.FPDFPage_GetObject(page.Handle,image.Index));
                SetImageBitmap(background,paper.ToBitmap());
                SaveScanIllustrations(doc,background,ReadScanIllustrations(ScanImageMark(background)).Where(area=>area!=region).ToArray());
                if(!remove)InsertPageImage(doc,page,figure,destination,OcrIllustrationMark,angle);
                Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
            },pageIndex);
            return;
        }
        Edit(source,output,(doc,page)=>
        {
            nint item=Require(Pdfium.FPDFPage_GetObject(page.Handle,image.Index));
            // The object at the stored index must still lie within the bounds recorded when it was
            // picked. Otherwise the page has changed and the edit stops.
            if(!GetPageBounds(page,item,out var bounds))throw new InvalidOperationException(UiText.Get("The scanned object has changed; open it again."));
            bounds.Intersect(new Rect(0,0,1,1));
            if(!image.Bounds.Contains(bounds))throw new InvalidOperationException(UiText.Get("The scanned object has changed; open it again."));
            if(remove)Remove(item,page);else PlaceImage(page,item,new ImageFrame(destination,angle));
            Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
        },pageIndex);
    }
    /// <summary>
    /// Turns each figure region stored on a scan background into a target placed within the
    /// background's bounds, ordered from the smallest area to the largest.
    /// </summary>
    static ImageTarget[] ScanImageTargets(nint item,int index,Rect bounds)
        => ReadScanIllustrations(ScanImageMark(item)).Select(region=>new ImageTarget(index,PlaceScanRegion(bounds,region),null,true,region,null,false)).OrderBy(target=>target.Bounds.Width*target.Bounds.Height).ToArray();
}
