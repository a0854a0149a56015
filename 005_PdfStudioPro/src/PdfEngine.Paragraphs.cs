/*
 * Groups PDF text fragments into paragraphs and writes edited text boxes back onto pages.
 * AnalyzeNativeBlock picks fragments from the layout analyzer's block under a point, and
 * ExpandParagraph picks them by geometry alone. Both hand the fragments to CollectVisualParagraph,
 * which sorts them into rows and uses CollectBlock to infer alignment and leading.
 * CollectStudioBlock replaces the inferred values with any stored in the first object's mark. On
 * output, PutTextBox validates the lines and ApplyTextBox adds one marked text object per line,
 * then removes the originals and regenerates the content once; RenderWithoutObjects renders with
 * chosen objects deactivated, holding Gate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Linq;
using System.Windows;
namespace PdfStudioPro;
internal static partial class PdfEngine
{
    /// <summary>
    /// Returns null when no block matches, when the seed is not among the matched fragments, or
    /// when opening or analysing the page throws one of the listed exceptions; any other exception
    /// propagates.
    /// </summary>
    private static TextTarget? AnalyzeNativeBlock(string path,int index,Point point,TextTarget seed,List<TextTarget> targets,double pageHeight)
    {
        try
        {
            using var document=CydeVan.PdfDocument.Open(path);
            // The index argument is zero-based, while GetPage takes one-based numbers.
            CydeVan.PdfPage page=document.GetPage(index+1);
            var blocks=CydeVan.Text.PdfLayoutAnalyzer.Analyze(page,new CydeVan.Text.TextExtractionOptions{
                IncludeHiddenLayers=false}).Blocks;
            // Of the non-artifact blocks that contain the point or pass FitsText against the seed
            // bounds, the smallest by area wins, so a nested block is preferred over the block
            // enclosing it.
            var layout=blocks.Where(item=>item.Kind!=CydeVan.Text.LayoutBlockKind.Artifact).Select(item=>(item,bounds:ProfessionalPdf.ViewRect(page,item.Bounds))).Where(item=>item.bounds.Contains(point)||FitsText(seed.Bounds,item.bounds)).OrderBy(item=>item.bounds.Width*item.bounds.Height).FirstOrDefault();
            // FirstOrDefault on a tuple yields a default tuple when nothing matches, so a null
            // item means no block.
            if(layout.item==null)return null;
            Rect[] rows=layout.item.Lines.Select(line=>ProfessionalPdf.ViewRect(page,line.Bounds)).ToArray();
            var fragments=targets.Where(item=>rows.Any(row=>FitsText(item.Bounds,row))).ToArray();
            // Requiring the seed among the fragments keeps the result tied to the fragment the
            // user picked.
            return fragments.Length==0||!fragments.Contains(seed)?null:CollectVisualParagraph(seed,fragments,pageHeight);
        }
        catch(Exception ex)when(ex is CydeVan.PdfException or IOException or ArgumentException or InvalidOperationException) {
            return null;
        }
    }
    private static TextTarget CollectVisualParagraph(TextTarget seed,TextTarget[] fragments,double pageHeight)
    {
        static double RowAnchor(TextTarget target)=>target.Baseline??target.Bounds.Top;
        var rows=new List<List<TextTarget>>();
        foreach(var item in fragments.OrderBy(RowAnchor)) {
            var last=rows.LastOrDefault();
            // Anchors are fractions of the page height, so the difference is scaled to points.
            // With seed size 10 and page height 792 the limit is 3.8 points, and anchors 0.004
            // apart (3.17 points) share a row. Each comparison is against the row's first item, so
            // small offsets cannot chain rows together.
            if(last==null||Math.Abs(RowAnchor(item)-RowAnchor(last[0]))*pageHeight>seed.Size*0.38)rows.Add([item]);
            else last.Add(item);
        } var orderedRows=rows.Select(row=>row.OrderBy(item=>item.Bounds.Left).ToArray()).ToArray();
        // Each row becomes its first fragment, carrying the union of the row's bounds and the
        // concatenated run text.
        var runRows=orderedRows.Select(row=>row[0] with{Bounds=row.Select(item=>item.Bounds).Aggregate(Rect.Union),
            Text=string.Concat(NativeRuns(row,pageHeight).Select(run=>run.Text))}).ToArray();
        // The dominant font and style is the one covering the most non-whitespace characters; 40
        // regular characters beat 8 bold ones.
        var emphasis=fragments.GroupBy(fragment=>(fragment.FontName,fragment.Bold,fragment.Italic)).MaxBy(group=>group.Sum(fragment=>fragment.Text.Count(ch=>!char.IsWhiteSpace(ch)))).Key;
        var block=CollectBlock(seed with{FontName=emphasis.FontName,Bold=emphasis.Bold,Italic=emphasis.Italic},runRows,pageHeight);
        // Runs are joined per row, using the alignment and leading that CollectBlock inferred from
        // the row summaries.
        var joined=JoinNativeLines(orderedRows.Select(row=>NativeRuns(row,pageHeight)),block.Alignment,block.LineHeight);
        return block with{Text=string.Concat(joined.Runs.Select(run=>run.Text)),
            Bounds=fragments.Select(item=>item.Bounds).Aggregate(Rect.Union),
            Paragraph=fragments.Select(item=>item.Index).Distinct().ToArray(),
            UnmappedText=fragments.Any(fragment=>fragment.UnmappedText),Rich=[joined]};
    }
    private static TextTarget ExpandParagraph(TextTarget seed,List<TextTarget> candidates,double pageHeight)
    {
        // The tolerance is a share of the seed size in points, and comparisons below multiply
        // offsets by the page height, so they are measured in points against this value.
        double Tolerance=seed.Size*0.6;
        // Candidates must match the seed's height within 45 percent and its size within the larger
        // of 0.8 points or 18 percent, and share its font family and colour. Their left, right or
        // centre must fall within tolerance. For a size-10 seed that means 1.8 points of size
        // difference and 6 points of edge offset.
        var lines=candidates.Where(c=>Math.Abs(c.Bounds.Height-seed.Bounds.Height)<=seed.Bounds.Height*0.45&&SameWritingFlow(c,seed)&&Math.Abs(c.Size-seed.Size)<=Math.Max(.8,seed.Size*.18)&&(Math.Abs(c.Bounds.Left-seed.Bounds.Left)*pageHeight<=Tolerance||
            Math.Abs(c.Bounds.Right-seed.Bounds.Right)*pageHeight<=Tolerance||Math.Abs((c.Bounds.Left+c.Bounds.Right)/2-(seed.Bounds.Left+seed.Bounds.Right)/2)*pageHeight<=Tolerance)).OrderBy(c=>c.Bounds.Top).ToArray();
        // The walk spreads outward from the seed while top-to-top steps stay within LineGap, so a
        // wider spacing ends the paragraph on that side.
        int first=Array.IndexOf(lines,seed),last=first;
        while(first>0&&Math.Abs(lines[first].Bounds.Top-lines[first-1].Bounds.Top)*pageHeight<=LineGap(lines[first-1],lines[first]))first--;
        while(last+1<lines.Length&&Math.Abs(lines[last+1].Bounds.Top-lines[last].Bounds.Top)*pageHeight<=LineGap(lines[last],lines[last+1]))last++;
        var chosen=lines[first..(last+1)];
        // Related fragments lie within the chosen lines' vertical span, extended by half a line
        // height at each end, and pass the same font, size and edge tests but no height test. This
        // catches fragments on those lines whose height differs from the seed's.
        var related=candidates.Where(c=>c.Bounds.Top>=chosen[0].Bounds.Top-chosen[0].Bounds.Height*.5&&c.Bounds.Bottom<=chosen[^1].Bounds.Bottom+chosen[^1].Bounds.Height*.5&&SameWritingFlow(c,seed)&&Math.Abs(c.Size-seed.Size)<=Math.Max(.8,seed.Size*.18)&&(Math.Abs(c.Bounds.Left-seed.Bounds.Left)*pageHeight<=Tolerance||Math.Abs(c.Bounds.Right-seed.Bounds.Right)*pageHeight<=Tolerance||
            Math.Abs((c.Bounds.Left+c.Bounds.Right)/2-(seed.Bounds.Left+seed.Bounds.Right)/2)*pageHeight<=Tolerance));
        return CollectVisualParagraph(seed,chosen.Concat(related).DistinctBy(item=>item.Index).ToArray(),pageHeight);
    }
    private static TextTarget CollectBlock(TextTarget seed,TextTarget[] group,double pageHeight)
    {
        // A single line keeps the seed unchanged, with no alignment or leading inferred.
        if(group.Length<=1)return seed;
        var bounds=group.Select(line=>line.Bounds).Aggregate(Rect.Union);
        double Spread(Func<Rect,double> anchor)=>group.Max(line=>anchor(line.Bounds))-group.Min(line=>anchor(line.Bounds));
        // The edge whose values vary least among the lines sets the alignment; on a tie MinBy
        // keeps the earliest entry, so Left wins over Right and Right over Center.
        var alignment=new[]{(Alignment:BoxAlignment.Left,Spread:Spread(rect=>rect.Left)),(Alignment:BoxAlignment.Right,Spread:Spread(rect=>rect.Right)),
            (Alignment:BoxAlignment.Center,Spread:Spread(rect=>(rect.Left+rect.Right)/2))}.MinBy(item=>item.Spread).Alignment;
        var collected=seed with{Text=string.Join(Environment.NewLine,group.Select(line=>line.Text)),Bounds=bounds,
            Paragraph=group.Select(line=>line.Index).ToArray(),Alignment=alignment};
        // Leading is the mean top-to-top step in points, taken from the first and last entries, so
        // the lines must arrive in top-to-bottom order. Three lines with tops 0.10 and 0.13 on an
        // 800-point page give 0.03*800/2 = 12.
        return collected with{LineHeight=(group[^1].Bounds.Top-group[0].Bounds.Top)*pageHeight/(group.Length-1)};
    }
    private static TextTarget CollectStudioBlock(Page page,TextTarget seed,TextTarget[] lines)
    {
        var collected=CollectBlock(seed,lines,ReadPageSize(page).Height);
        // Only the first line's object is read for stored block values; without a mark the
        // inferred block is returned.
        nint mark=ReadStudioBlock(Pdfium.FPDFPage_GetObject(page.Handle,lines[0].Index)).Mark;
        if(mark==0)return collected;
        if(ReadStudioValue(mark,"Content",256*1024) is{Length:>0} content) {
            // The buffer holds the largest possible decoded length, 3 bytes for every 4 characters
            // rounded up, so 8 characters reserve 6 bytes.
            var decoded=new byte[(content.Length+3)/4*3];
            if(Convert.TryFromBase64String(content,decoded,out int bytes)) {
                string text=Encoding.UTF8.GetString(decoded,0,bytes);
                // A U+FFFD replacement character in the decoded text marks it as containing
                // characters that could not be mapped.
                collected=collected with{Text=text,UnmappedText=text.Contains('�')};
            }
        }
        // Stored leading is accepted only above 0 and up to 1600; anything else keeps the inferred
        // value.
        if(double.TryParse(ReadStudioValue(mark,"Leading",64),NumberStyles.Float,CultureInfo.InvariantCulture,
            out double leading)&&leading is>0 and<=1600)collected=collected with{LineHeight=leading};
        if(int.TryParse(ReadStudioValue(mark,"Alignment",16),out int alignment)&&alignment is>=0 and<=2)
            collected=collected with{Alignment=(BoxAlignment)alignment};
        // Bit 1 means bold and bit 2 italic, so 3 sets both.
        if(int.TryParse(ReadStudioValue(mark,"Emphasis",16),out int emphasis)&&emphasis is>=0 and<=3)
            collected=collected with{Bold=(emphasis&1)!=0,Italic=(emphasis&2)!=0};
        bool scan=ReadStudioValue(mark,"Scan",16)=="1";
        var rich=ReadInline(mark);
        bool rows=ReadStudioValue(mark,"SourceRows",16)=="1";
        // Without stored inline runs, scanned or source-row blocks rebuild them from the lines,
        // one run per line, and keep the line spacing only for source rows.
        if(rich is null&&(scan|rows)) {
            var source=lines.Select(line=>new[]{new InlineRun(line.Text,FontOf(line))});
            rich=[JoinNativeLines(source,collected.Alignment,collected.LineHeight)with{PreserveLeading=rows}];
        }
        return collected with{Rich=rich,ScanText=scan,OcrRows=rows};
    }
    internal static PageImage RenderWithoutObject(string path,int index,int objectIndex)
        =>RenderWithoutObjects(path,index,[objectIndex]);
    internal static PageImage RenderWithoutObjects(string path,int index,int[] objectIndices,Rect? nativeCell=null)
    {
        lock(Gate) {
            // The document is opened afresh inside the lock, so deactivating objects here leaves
            // other open documents untouched.
            using var document=new Document(path);using var page=new Page(document,index);
            // PreserveOutsideCell runs before any object is deactivated.
            if(nativeCell is{} cell)
                PreserveOutsideCell(document,page,objectIndices.Select(i=>Pdfium.FPDFPage_GetObject(page.Handle,i)).ToArray(),cell);
            foreach(int objectIndex in objectIndices)Require(Pdfium.FPDFPageObj_SetIsActive(Require(Pdfium.FPDFPage_GetObject(page.Handle,objectIndex)),0));
            return RenderPage(document,page,2,RestoreResolution,"",true);
        }
    }
    internal static void PutTextBox(string source,string output,int pageIndex,BoxText box,int? removeObject)
    {
        // Validation runs before Edit, so bad input fails before the source is opened.
        ValidateTextLines(box.Lines,continuous:false);
        Edit(source,output,(doc,page)=>ApplyTextBox(doc,page,box,removeObject),pageIndex);
    }
    private static void ValidateTextLines(string[] lines,bool continuous)
    {
        // More than 1000 lines fails in every case; an all-blank box fails only when continuous is
        // false.
        if(lines.Length>1000||!continuous&&lines.All(string.IsNullOrWhiteSpace))throw new ArgumentException(UiText.Get("Inserisci testo entro il limite di 1000 righe."));
        // char.IsControl also matches tab and newline, so lines must arrive already split.
        if(lines.Any(line=>line.Length>2000||line.Any(char.IsControl)))throw new ArgumentException(UiText.Get("Una riga contiene caratteri di controllo o è troppo lunga."));
    }
    private static void ApplyTextBox(Document doc,Page page,BoxText box,int? removeObject,bool generate=true,
        ImageRecognition.TextLine[]? positions=null,EmbeddedTextFont? sharedFont=null,Dictionary<string,EmbeddedTextFont>? scanFonts=null)
    {
        // Originals are the paragraph's objects, otherwise the single removeObject, otherwise
        // none. They are resolved before any new object is inserted, while the indices still refer
        // to them.
        var originals=(box.Paragraph??(removeObject is{} index?[index]:[])).Select(i=>Pdfium.FPDFPage_GetObject(page.Handle,i)).ToArray();
        // A non-text original stops the edit before the page is changed.
        if(originals.Any(item=>Pdfium.FPDFPageObj_GetType(item)!=Pdfium.FPDF_PAGEOBJ_TEXT))
            throw new InvalidOperationException(UiText.Get("L’oggetto selezionato non è testo."));
        if(box.InlineRows is not null) {DrawInlineRows(doc,page,box);FinishTextEdit();return;}
        // An embedded font is needed for "RGFont:" faces or any character above code 127.
        bool embedText = box.Lines.Length>0&&(box.Font.StartsWith("RGFont:",StringComparison.Ordinal)||
            box.Lines.Any(line=>line.Any(c=>c>127)));
        // The local font is created only when the caller passes none, and is disposed when the
        // method returns; a shared font stays with the caller.
        using var embeddedFont=sharedFont==null&embedText?new EmbeddedTextFont(doc.Handle,TextFace.FontForText(box.Font,box.Lines,box.Bold,box.Italic)):null;
        var activeFont=sharedFont??embeddedFont;
        nint embeddedHandle=activeFont?.Handle??0;
        // The page rotation is a count of quarter turns, turned into radians for the transform
        // matrix.
        double h=Pdfium.FPDF_GetPageHeightF(page.Handle),r=Pdfium.FPDFPage_GetRotation(page.Handle)*Math.PI/2;
        // Without an explicit leading, lines step 1.2 times the size; padding is 4 points.
        double c=Math.Cos(r),s=Math.Sin(r),padding=4,step=box.LineHeight>0?box.LineHeight:box.Size*1.2;
        double pageWidth=Pdfium.FPDF_GetPageWidthF(page.Handle),width=box.Bounds.Width*pageWidth-padding*2;
        var recognitionId=Guid.NewGuid().ToString("N");string recognitionBounds=EncodeTextBounds(box.Bounds);
        string? recognitionContent=box.EditableContent is null?null:Convert.ToBase64String(Encoding.UTF8.GetBytes(box.EditableContent));
        for(int i=0;i<box.Lines.Length;i++) {
            if(box.Lines[i].Length==0)continue;
            // Recognition positions are read by line index, so they must have one entry per line.
            var recognitionLine=positions?[i];
            double baseline=recognitionLine?.Baseline??box.Bounds.Y+
                (padding+box.Size*0.86+i*step)/h;
            if(positions==null&&baseline>box.Bounds.Bottom)
                throw new InvalidOperationException(UiText.Get("Il testo supera la casella. Aumenta l'altezza o riduci la dimensione del carattere."));
            nint lineFont=embeddedHandle;
            // Scan fonts are cached in the caller's dictionary by font name, so each one is
            // embedded once across lines and calls.
            if(scanFonts!=null&&recognitionLine!=null) {
                string scanFont=TextFace.FontForText(TextFace.All[0].PdfName(recognitionLine.Bold,recognitionLine.Italic),[box.Lines[i]],recognitionLine.Bold,recognitionLine.Italic);
                if(!scanFonts.TryGetValue(scanFont,out var cached))scanFonts[scanFont]=cached=new EmbeddedTextFont(doc.Handle,scanFont);
                lineFont=cached.Handle;
            }
            nint text=Require((lineFont!=0?FPDFPageObj_CreateTextObj(doc.Handle,lineFont,(float)box.Size):Pdfium.FPDFPageObj_NewTextObj(doc.Handle,box.Font,(float)box.Size)));
            // Until the object is inserted, the finally block destroys it on failure; clearing
            // text after insertion hands ownership to the page.
            try {
            Require(Pdfium.FPDFText_SetText(text,box.Lines[i]));
            double xOffset=0,horizontalScale=1,verticalScale=1;
            // Scaling is computed only when the object reports bounds of positive width.
            if(Pdfium.FPDFPageObj_GetBounds(text,out float left,out float bottom,out float right,out float top)!=0&&right>left)
                if(recognitionLine!=null) {
                    // Ratio of target width to natural width: a 200-point target over 250 points
                    // of text gives 0.8.
                    double widthScale=recognitionLine.Bounds.Width*pageWidth/(right-left);
                    // Scanned text is only ever shrunk, equally in both directions, so it never
                    // outgrows the recognised area.
                    if(box.ScanText) horizontalScale=verticalScale=Math.Min(1,widthScale);
                    else {
                        horizontalScale=Math.Clamp(widthScale,0.35,2.5);
                        verticalScale=Math.Clamp(Math.Min(top>bottom?recognitionLine.Bounds.Height*h/(top-bottom):1,widthScale),0.35,1);
                    }
                }
                else if(box.Alignment!=BoxAlignment.Left)xOffset=Math.Max(0,width-(right-left))/(box.Alignment==BoxAlignment.Center?2:1);
            double lineLeft=recognitionLine?.Bounds.Left??box.Bounds.X+(padding+xOffset)/pageWidth;
            var devicePoint=DevicePoint(page,lineLeft,baseline);
            Require(Pdfium.FPDFPageObj_SetFillColor(text,box.R,box.G,box.B,255));
            // The matrix combines the page rotation with the separate horizontal and vertical
            // scales and places the origin at the baseline point.
            Pdfium.FPDFPageObj_Transform(text,c*horizontalScale,s*horizontalScale,-s*verticalScale,c*verticalScale,devicePoint.X,devicePoint.Y);
            SetStudioBlock(doc.Handle,text,recognitionId,recognitionBounds,recognitionContent,step,box.Alignment,
                recognitionLine?.Bold??box.Bold,recognitionLine?.Italic??box.Italic);
            if(box.ScanText)Require(FPDFPageObjMark_SetStringParam(doc.Handle,text,FPDFPageObj_GetMark(text,0),"Scan","1"));
            if(recognitionLine!=null)Require(FPDFPageObjMark_SetStringParam(doc.Handle,text,FPDFPageObj_GetMark(text,0),"SourceRows","1"));
            // The encoded content is written only to the first line's mark; later lines share the
            // block id without it.
            recognitionContent=null;
            Pdfium.FPDFPage_InsertObject(page.Handle,text);
            text=0;
            } finally {if(text!=0)Pdfium.FPDFPageObj_Destroy(text);}
        }
        FinishTextEdit();

        // Each original is removed from the page before it is destroyed, and the content is
        // regenerated once, after every removal.
        void FinishTextEdit()
        {
            foreach(var original in originals){Require(Pdfium.FPDFPage_RemoveObject(page.Handle,original));Pdfium.FPDFPageObj_Destroy(original);}
            if(generate)Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
        }
    }
    /// <summary>
    /// Greatest top-to-top distance, in points, at which two lines still belong to one paragraph:
    /// 1.6 times the larger size, which admits ordinary leading and stops at paragraph spacing.
    /// </summary>
    private static double LineGap(TextTarget upper,TextTarget lower)=>Math.Max(upper.Size,lower.Size)*1.6;
    /// <summary>Lines of one paragraph share the font family and the ink.</summary>
    private static bool SameWritingFlow(TextTarget line,TextTarget seed)
        =>TextFace.Match(line.FontName)==TextFace.Match(seed.FontName)&&line.R==seed.R&&line.G==seed.G&&line.B==seed.B;
    /// <summary>
    /// Bounds are joined with pipes in invariant culture and round-trip format, so parsing them
    /// back yields the same doubles.
    /// </summary>
    private static string EncodeTextBounds(Rect area)
        =>FormattableString.Invariant($"{area.X:R}|{area.Y:R}|{area.Width:R}|{area.Height:R}");
}
