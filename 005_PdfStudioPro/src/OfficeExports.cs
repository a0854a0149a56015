/*
 * Converts a PDF file into an Office Open XML package by writing XML parts and PNG images straight
 * into a new zip archive. Write creates the file and hands the archive to the PowerPoint, Word or
 * Excel builder for the requested format. The PowerPoint builder writes the fixed master, theme
 * and layout parts first, then for each page renders a raster, optionally recognises text lines
 * and tables on it, erases those areas from the picture and lays native text boxes and tables over
 * it. The presentation part, content types and package relationships come last, because they list
 * every slide added in the loop. The other helpers convert points to EMU or twips, build anchored
 * Word drawings, and turn strings into Excel cells and column letters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
namespace PdfStudioPro;

internal static partial class OfficeExports
{
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string WordType="application/vnd.openxmlformats-officedocument.wordprocessingml."; private const string ExcelType="application/vnd.openxmlformats-officedocument.spreadsheetml."; private const string PowerPointType="application/vnd.openxmlformats-officedocument.presentationml.";

    internal static void Write(string source,string output,string format,CancellationToken cancellation)
    {
        // CreateNew throws if the output file already exists. The archive is declared after the
        // stream, so it is disposed first and finishes writing its entries before the file stream
        // closes.
        using var stream=new FileStream(output,FileMode.CreateNew); using var zip=new ZipArchive(stream,ZipArchiveMode.Create);
        if(format=="pptx"){PowerPoint(source,zip,cancellation);return;} if(format=="docx"){Word(source,zip,cancellation);return;} if(format=="xlsx"){Excel(source,zip,cancellation);return;} throw new ArgumentException(UiText.Get("Formato Office non supportato."));
    }
    /// <summary>
    /// Builds a picture that fills its frame from offset 0,0 with the size of area. The page
    /// position is set on the surrounding anchor, and background only changes the drawing name and
    /// whether it sits behind the text.
    /// </summary>
    private static XElement WordPicture(string relId,int index,Rect area,bool background)
    {
        XNamespace a="http://schemas.openxmlformats.org/drawingml/2006/main",pic="http://schemas.openxmlformats.org/drawingml/2006/picture";long width=Emu(area.Width),height=Emu(area.Height);
        var image=new XElement(pic+"pic",new XElement(pic+"nvPicPr",new XElement(pic+"cNvPr",new XAttribute("id",index),new XAttribute("name","Grafica "+index)),new XElement(pic+"cNvPicPr")),new XElement(pic+"blipFill",new XElement(a+"blip",new XAttribute(R+"embed",relId)),new XElement(a+"stretch",new XElement(a+"fillRect"))),new XElement(pic+"spPr",new XElement(a+"xfrm",Point(a+"off",0,0),Extent(a+"ext",width,height)),new XElement(a+"prstGeom",new XAttribute("prst","rect"),new XElement(a+"avLst"))));
        var graphic=new XElement(a+"graphic",new XElement(a+"graphicData",new XAttribute("uri",pic.NamespaceName),image));
        return AnchoredWordDrawing(area,index,background?"Grafica pagina":"Immagine",background,graphic);
    }
    /// <summary>
    /// 12,700 EMU make one point, so a 612 pt page width becomes 7,772,400 EMU.
    /// </summary>
    private static long Emu(double points)=>(long)Math.Round(points*12_700);
    private static XElement AnchoredWordDrawing(Rect area,int index,string name,bool background,XElement graphic)
    {
        XNamespace wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";long width=Emu(area.Width),height=Emu(area.Height);
        // Positions are measured from the page edge with no wrapping and no text distance. The
        // same index serves as the z-order and the drawing id, so callers need a distinct index
        // for each drawing.
        var anchor=new XElement(wp+"anchor",new XAttribute("distT",0),new XAttribute("distB",0),new XAttribute("distL",0),new XAttribute("distR",0),new XAttribute("simplePos",0),new XAttribute("relativeHeight",index),new XAttribute("behindDoc",background?1:0),new XAttribute("locked",0),new XAttribute("layoutInCell",0),new XAttribute("allowOverlap",1),Point(wp+"simplePos",0,0),
            new XElement(wp+"positionH",new XAttribute("relativeFrom","page"),new XElement(wp+"posOffset",Emu(area.X))),new XElement(wp+"positionV",new XAttribute("relativeFrom","page"),new XElement(wp+"posOffset",Emu(area.Y))),Extent(wp+"extent",width,height),new XElement(wp+"effectExtent",new XAttribute("l",0),new XAttribute("t",0),new XAttribute("r",0),new XAttribute("b",0)),
            new XElement(wp+"wrapNone"),new XElement(wp+"docPr",new XAttribute("id",index),new XAttribute("name",$"{name} {index}")),new XElement(wp+"cNvGraphicFramePr"),graphic);
        return new XElement(W+"r",new XElement(W+"drawing",anchor));
    }
    /// <summary>
    /// The PNG is encoded into memory first, then copied into a new zip entry whose stream is
    /// closed when the method returns.
    /// </summary>
    private static void SavePng(ZipArchive zip,string name,BitmapSource bitmap){var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var memory=new MemoryStream();encoder.Save(memory);memory.Position=0;using var target=zip.CreateEntry(name).Open();memory.CopyTo(target);}
    /// <summary>
    /// Twenty twips make one point, so 72 pt becomes 1440.
    /// </summary>
    private static long Twips(double points)=>(long)Math.Round(points*20);

    private static XElement ExcelCell(XNamespace ns,string address,string value)
    {
        string raw=value.Trim();
        // A leading zero followed by another digit, as in "007", keeps the value as text so the
        // zero survives. "0.5" still parses because its second character is not a digit.
        bool protectedZero=raw.Length>1&&raw[0]=='0'&&char.IsAsciiDigit(raw[1]);
        // A comma selects the Italian culture, where the comma is the decimal separator. Thousands
        // separators are not allowed by the styles below, so "3,5" is stored as 3.5, while
        // "1.234,5" fails to parse and becomes text.
        var culture=raw.Contains(',')?CultureInfo.GetCultureInfo("it-IT"):CultureInfo.InvariantCulture;
        // More than 15 digits stays text, since Excel keeps only 15 significant digits. Numbers
        // are always written in invariant form.
        if(!protectedZero&&raw.Count(char.IsAsciiDigit)<=15&&decimal.TryParse(raw,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,culture,out var number))
            return new XElement(ns+"c",new XAttribute("r",address),new XElement(ns+"v",number.ToString(CultureInfo.InvariantCulture)));
        // The text branch writes the untrimmed value with preserved spacing as an inline string.
        return new XElement(ns+"c",new XAttribute("r",address),new XAttribute("t","inlineStr"),new XElement(ns+"is",new XElement(ns+"t",new XAttribute(XNamespace.Xml+"space","preserve"),Clean(value))));
    }
    /// <summary>
    /// Bijective base 26: 1 gives A, 26 gives Z, and 28 gives 27%26 = B, then 0 gives A, so "AB".
    /// Zero or a negative index returns an empty string.
    /// </summary>
    internal static string ColumnName(int index){string result="";while(index>0){index--;char letter=(char)('A'+index%26);result=letter+result;index/=26;}return result;}

    private static void PowerPoint(string source,ZipArchive zip,CancellationToken cancellation)
    {
        XNamespace p="http://schemas.openxmlformats.org/presentationml/2006/main", a="http://schemas.openxmlformats.org/drawingml/2006/main";
        // Each call returns a new, empty shape tree whose group shape takes id 1, so the picture
        // and text shapes start at id 2.
        XElement Group()=>new(p+"spTree",new XElement(p+"nvGrpSpPr",new XElement(p+"cNvPr",new XAttribute("id",1),new XAttribute("name","")),new XElement(p+"cNvGrpSpPr"),new XElement(p+"nvPr")),new XElement(p+"grpSpPr",new XElement(a+"xfrm",Point(a+"off",0,0),Extent(a+"ext",0,0),Point(a+"chOff",0,0),Extent(a+"chExt",0,0))));
        int pages=PdfEngine.Inspect(source).Pages;using var sourceDocument=new PdfEngine.PrintSource(source);
        // Only the first page sets the slide size. The scale is 12,700 EMU per point unless that
        // would push the longer side past 50,000,000 EMU, and each side is then clamped to at
        // least 914,400 EMU (one inch). For example, an A4 page of 595×842 pt gives 7,556,500 ×
        // 10,693,400 EMU.
        var first=sourceDocument.Dimensions(0);double scale=Math.Min(12_700,50_000_000/Math.Max(first.Width,first.Height));long width=(long)Math.Clamp(first.Width*scale,914_400,50_000_000),height=(long)Math.Clamp(first.Height*scale,914_400,50_000_000);
        var parts=new List<(string Path,string Type)>{("ppt/presentation.xml","application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml"),("ppt/slideMasters/slideMaster1.xml","application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml"),("ppt/slideLayouts/slideLayout1.xml","application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml"),("ppt/theme/theme1.xml","application/vnd.openxmlformats-officedocument.theme+xml")};
        // masterRels becomes the presentation's relationship list. rId1 is the master, and slides
        // take rId2 onward.
        var masterRels=new List<(string Id,string Type,string Target)>{("rId1","slideMaster","slideMasters/slideMaster1.xml")};var slideIds=new XElement(p+"sldIdLst");var scanner=new ImageRecognition();
        // The master and layout ids start at 2,147,483,648, the lowest value the schema allows for
        // them.
        Xml(zip,"ppt/slideMasters/slideMaster1.xml",new XElement(p+"sldMaster",new XElement(p+"cSld",Group()),new XElement(p+"clrMap",new XAttribute("bg1","lt1"),new XAttribute("tx1","dk1"),new XAttribute("bg2","lt2"),new XAttribute("tx2","dk2"),new XAttribute("accent1","accent1"),new XAttribute("accent2","accent2"),new XAttribute("accent3","accent3"),new XAttribute("accent4","accent4"),new XAttribute("accent5","accent5"),new XAttribute("accent6","accent6"),new XAttribute("hlink","hlink"),new XAttribute("folHlink","folHlink")),new XElement(p+"sldLayoutIdLst",new XElement(p+"sldLayoutId",new XAttribute("id","2147483649"),new XAttribute(R+"id","rId1"))),new XElement(p+"txStyles",new XElement(p+"titleStyle"),new XElement(p+"bodyStyle"),new XElement(p+"otherStyle"))));
        AddRels(zip,"ppt/slideMasters/_rels/slideMaster1.xml.rels",new[]{("rId1","slideLayout","../slideLayouts/slideLayout1.xml"),("rId2","theme","../theme/theme1.xml")});Xml(zip,"ppt/theme/theme1.xml",PresentationTheme(a));
        Xml(zip,"ppt/slideLayouts/slideLayout1.xml",new XElement(p+"sldLayout",new XAttribute("type","blank"),new XElement(p+"cSld",Group()),new XElement(p+"clrMapOvr",new XElement(a+"masterClrMapping"))));AddRels(zip,"ppt/slideLayouts/_rels/slideLayout1.xml.rels",[("rId1","slideMaster","../slideMasters/slideMaster1.xml")]);
        for(int page=1;page<=pages;page++)
        {
            // Cancellation is checked once per page, before rendering. texts holds the page's
            // native text, which is kept as real text boxes.
            cancellation.ThrowIfCancellationRequested();var (render,texts)=PdfEngine.RenderSlide(source,page-1,false);
            // Draw the source raster first, then selectable native PowerPoint text above it.
            var result=PdfEngine.ReadImages(source,null,page-1,true,true).Any(image=>image.Bounds.Width*image.Bounds.Height>=0.016)?scanner.ReadLayout(render.Bitmap,cancellation,74f,true): null;
            // Recognition runs only when the page holds an image whose width times height is at
            // least 0.016; otherwise result is null and grids and lines stay empty. A table is
            // dropped when native text covers more than 0.6 of it.
            var grids=result?.Tables.Where(table=>table.IsValid&&!texts.Any(text=>Overlap(table.Bounds,text.Bounds)>0.6)).ToArray()??[];
            // A recognised line is kept only if it is not inside a kept table, not mostly inside a
            // recognised image and not a repeat of native text.
            var lines=result?.Paragraphs.SelectMany(paragraph=>paragraph).Where(line=>!grids.Any(table=>Overlap(table.Bounds,line.Bounds)>0.6)&&!result.Images.Any(image=>Overlap(image,line.Bounds)>0.7)&&!texts.Any(text=>Overlap(text.Bounds,line.Bounds)>0.5)).ToArray()??[];
            // Only the recognised lines and tables are erased from the raster, because they are
            // rebuilt as editable objects. Native text areas stay in the picture.
            var background=EraseBitmapRegions(render.Bitmap,lines.Select(line=>line.Bounds).Concat(grids.Select(table=>table.Bounds)),false);SavePng(zip,$"ppt/media/page{page}.png",background);
            // Fits the render inside the slide while keeping its aspect ratio. Half of the
            // leftover space centres it on each axis.
            double imageScale=Math.Min(width/render.Width,height/render.Height);long imageWidth=(long)(render.Width*imageScale),imageHeight=(long)(render.Height*imageScale);var group=Group();
            // The picture refers to rId2, which the slide relationships below point at this page's
            // PNG.
            group.Add(new XElement(p+"pic",new XElement(p+"nvPicPr",new XElement(p+"cNvPr",new XAttribute("id",2),new XAttribute("name",$"Pagina {page}")),new XElement(p+"cNvPicPr"),new XElement(p+"nvPr")),new XElement(p+"blipFill",new XElement(a+"blip",new XAttribute(R+"embed","rId2")),new XElement(a+"stretch",new XElement(a+"fillRect"))),new XElement(p+"spPr",new XElement(a+"xfrm",Point(a+"off",(width-imageWidth)/2,(height-imageHeight)/2),Extent(a+"ext",imageWidth,imageHeight)),new XElement(a+"prstGeom",new XAttribute("prst","rect"),new XElement(a+"avLst")))));
            // Native text comes first, followed by recognised lines in Arial and a near-black
            // colour. Their size comes from line height × render height × 1.04, clamped to 4–100.
            int id=3;var textBoxes=texts.Concat(lines.Select(line=>new PdfEngine.TextTarget(0,line.Text,line.Bounds,Math.Clamp(line.Bounds.Height*render.Height*1.04,4,100),"Arial",24,24,24,null,0,PdfEngine.BoxAlignment.Left,null,null,line.Bold)));
            foreach(var text in textBoxes)
            {
                // Bounds are fractions of the page, so they are scaled by the placed image size
                // and shifted by the centring offset.
                long x=(width-imageWidth)/2+(long)(text.Bounds.Left*imageWidth),y=(height-imageHeight)/2+(long)(text.Bounds.Top*imageHeight);
                // Size × imageScale gives EMU, and dividing by 127 turns it into hundredths of a
                // point: size 12 at scale 12,700 gives 1200, so 12 pt. The clamp keeps it between
                // 4 and 4000 pt. Each box is widened by size × 100 EMU so that unwrapped text is
                // not clipped.
                long size=Math.Clamp((long)Math.Round(text.Size*imageScale/127),400,400_000),cx=Math.Max(1,(long)(text.Bounds.Width*imageWidth+size*100)),cy=Math.Max(1,(long)(text.Bounds.Height*imageHeight+size*100));
                // Zero insets and no wrapping keep each run on one line at its measured position.
                // Bold, italic and the font name are added only when set, because XElement ignores
                // null content.
                group.Add(new XElement(p+"sp",new XElement(p+"nvSpPr",new XElement(p+"cNvPr",new XAttribute("id",id++),new XAttribute("name","Testo "+(id-1))),new XElement(p+"cNvSpPr",new XAttribute("txBox","1")),new XElement(p+"nvPr")),new XElement(p+"spPr",new XElement(a+"xfrm",Point(a+"off",x,y),Extent(a+"ext",cx,cy)),new XElement(a+"prstGeom",new XAttribute("prst","rect"),new XElement(a+"avLst"))),new XElement(p+"txBody",new XElement(a+"bodyPr",new XAttribute("lIns",0),new XAttribute("tIns",0),new XAttribute("rIns",0),new XAttribute("bIns",0),new XAttribute("wrap","none")),new XElement(a+"lstStyle"),new XElement(a+"p",new XElement(a+"r",new XElement(a+"rPr",new XAttribute("sz",size),text.Bold?new XAttribute("b",1):null,text.Italic?new XAttribute("i",1):null,new XElement(a+"solidFill",new XElement(a+"srgbClr",new XAttribute("val",$"{text.R:X2}{text.G:X2}{text.B:X2}"))),string.IsNullOrWhiteSpace(text.FontName)?null:new XElement(a+"latin",new XAttribute("typeface",Clean(text.FontName)))),new XElement(a+"t",Clean(text.Text)))))));
            }
            // Tables are added after the text so their ids continue the same sequence.
            foreach(var table in grids) group.Add(SlideTable(table,(width-imageWidth)/2,(height-imageHeight)/2,imageWidth,imageHeight,id++));
            string target=$"slides/slide{page}.xml";Xml(zip,"ppt/"+target,new XElement(p+"sld",new XElement(p+"cSld",group)));
            AddRels(zip,$"ppt/slides/_rels/slide{page}.xml.rels",[("rId1","slideLayout","../slideLayouts/slideLayout1.xml"),("rId2","image",$"../media/page{page}.png")]);
            // Slide ids start at 256, the lowest value the schema allows, and each relationship id
            // is page + 1 because rId1 is taken by the master.
            string relId="rId"+(page+1);slideIds.Add(new XElement(p+"sldId",new XAttribute("id",255+page),new XAttribute(R+"id",relId)));masterRels.Add((relId,"slide",target));parts.Add(("ppt/"+target,"application/vnd.openxmlformats-officedocument.presentationml.slide+xml"));
        }
        // Written after the loop because slideIds is only complete then. The notes size is the
        // slide size with width and height swapped.
        Xml(zip,"ppt/presentation.xml",new XElement(p+"presentation",new XElement(p+"sldMasterIdLst",new XElement(p+"sldMasterId",new XAttribute("id","2147483648"),new XAttribute(R+"id","rId1"))),slideIds,Extent(p+"sldSz",width,height),Extent(p+"notesSz",height,width),new XElement(p+"defaultTextStyle")));
        AddTypes(zip,parts,true);AddRels(zip,"_rels/.rels",[("rId1","officeDocument","ppt/presentation.xml")]);AddRels(zip,"ppt/_rels/presentation.xml.rels",masterRels);
    }
}
