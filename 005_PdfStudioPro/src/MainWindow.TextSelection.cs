/*
 * Runs the page-decoration, link, bookmark, properties and export commands, and handles
 * mouse-driven text selection on the reading preview. Most commands follow one path: capture
 * `Current`, read existing state in the background (often through `Run`), show a `StudioDialog`,
 * confirm the same revision is still current, then call `Edit` with a delegate that writes the
 * changed PDF to `output`. The watermark and page-number commands share one cached decoration
 * read, keyed by path through `decorationPath` and `decorationTask`. Text selection is driven in
 * order by `BeginReadingSelection` on mouse down, `DragReadingSelection` on move and
 * `EndReadingSelection` on release, sharing `selectionAnchor`, `selectionEnd` and `selectingText`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
namespace PdfStudioPro;
public partial class MainWindow:Window{
/// <summary>
/// Offers one save option when no page carries a watermark, and save plus remove when any page
/// does; `existing` is also passed to `SetWatermark`.
/// </summary>
async void Watermark(object sender,RoutedEventArgs e){
Revision? source=PagesEditable?Current:null;
var decorations=source is null?null:await ReadDecorations(source);
// The await may outlast a document switch or a change to read-only mode, so the command stops
// rather than edit a revision that is no longer shown.
if(decorations is null||Current!=source||!PagesEditable)return;
bool existing=decorations.WatermarkedPages>0;const string Remove="Elimina filigrana";
string save=existing?"Salva filigrana":"Inserisci filigrana";
var dialog=new StudioDialog(this,existing?"Modifica filigrana":save,
existing?"":PageText(source.Info.Pages,"Applica la filigrana alla pagina.","Applica la filigrana a tutte le pagine."),
new[]{("Testo",decorations.Watermark??"BOZZA")},false,existing?new[]{save,Remove}:new[]{save},
validate:value=>value[^1]==Remove||!string.IsNullOrWhiteSpace(value[0])?null:"Inserisci il testo della filigrana.",
cancel:"Annulla");
if(dialog.ShowDialog()!=true)return;
bool remove=dialog.Values[^1]==Remove;
// Removal passes null text to the engine; otherwise the trimmed text is written.
await Edit(UiText.Get(remove?"Filigrana eliminata.":"Filigrana applicata."),PageIndex,output=>PdfEngine.SetWatermark(source.Path,output,remove?null:dialog.Values[0].Trim(),existing),selection:source.Selection);}

async void HeaderFooter(object sender,RoutedEventArgs e){
Revision? source=PagesEditable?Current:null;if(source is null)return;var index=PageIndex;
(string Header,string Footer)? existing=null;
// `existing` stays null unless the background read completes, which makes the next check return.
await Run(UiText.Get("Lettura di intestazione e piè di pagina…"),async token=>{existing=await Task.Run(()=>PdfEngine.ReadHeaderFooter(source.Path,index),token);},false);
if(existing is null||Current!=source)return;
var dialog=new StudioDialog(this,"Intestazione e piè di pagina","Usa {pagina} per il numero attuale e {totale} per il totale. Scegli l’allineamento oppure elimina.",
new[]{("Intestazione",existing.Value.Header),("Piè di pagina",existing.Value.Footer),("Pagine (vuoto per tutte)","")},false,
new[]{"Allinea a sinistra","Centra","Allinea a destra","Elimina intestazione e piè di pagina"},
cancel:"Annulla");
if(dialog.ShowDialog()!=true)return;
var input=dialog.Values;
bool removing=input[^1]=="Elimina intestazione e piè di pagina";
var alignment=input[^1] switch{
"Allinea a sinistra"=>PdfEngine.PageTextAlignment.Left,
"Allinea a destra"=>PdfEngine.PageTextAlignment.Right,_=>PdfEngine.PageTextAlignment.Center};
// A blank field selects every page, 0 to Count-1; otherwise the parser's result is used, and null
// marks input it rejected.
int[]? pages=string.IsNullOrWhiteSpace(input[2])?Enumerable.Range(0,Count).ToArray():PrintPageRange.Parse(input[2],Count);
// A bad range blocks applying but not removing, because removal ignores the field and always
// covers every page.
if(pages is null&&!removing){Status.Text=UiText.Format($"Usa numeri e intervalli da 1 a {Count}, separati da virgole.");return;}
await Edit(UiText.Get(removing?"Intestazione e piè di pagina eliminati.":"Intestazione e piè di pagina applicati."),index,
output=>PdfEngine.SetHeaderFooter(source.Path,output,removing?"":input[0],removing?"":input[1],alignment,removing?Enumerable.Range(0,Count).ToArray():pages),selection:source.Selection);}

async void PageNumbers(object sender,RoutedEventArgs e){
Revision? source=PagesEditable?Current:null;
var decorations=source is null?null:await ReadDecorations(source);
if(decorations is null||Current!=source||!PagesEditable)return;
int count=source.Info.Pages;
// The "from page" option exists only for multi-page documents, and removal is offered only when
// numbering is already present.
var choices=new List<string>{count==1?"Numera la pagina":"Applica a tutto il documento"};
if(count>1)choices.Add("Applica dalla pagina indicata");
if(decorations.NumberedFrom.HasValue)choices.Add("Elimina numerazione");
// `from` and `start` are filled by the validate callback, so the edit uses the values from the
// last validation that accepted the input.
int from=1,start=1;
var dialog=new StudioDialog(this,PageText(count,"Numera pagina","Numera pagine"),"",
count==1?new[]{("Numero di partenza",decorations.FirstNumber.ToString())}:
new[]{("Numero di partenza",decorations.FirstNumber.ToString()),("Pagina da cui iniziare",(decorations.NumberedFrom.GetValueOrDefault()+1).ToString())},
cancel:"Annulla",validate:values=>
{if(values[^1]=="Elimina numerazione")return null;
// Reset on every validation so a page typed earlier does not carry over into the whole-document
// choice.
from=1;
if(values[^1]=="Applica dalla pagina indicata"&&
(!int.TryParse(values[1],out from)||from is<1||from>count))return UiText.Format($"Inserisci una pagina tra 1 e {count}.");
// The upper bound keeps the last printed number within int range: with 10 pages from page 3, the
// last number is start+7, so start may be at most int.MaxValue-7.
return int.TryParse(values[0],out start)&&start>=1&&start<=int.MaxValue-(count-from)?null:"Inserisci un numero di partenza valido.";},
options:choices.ToArray());
if(dialog.ShowDialog()!=true)return;
var input=dialog.Values;
bool remove=input[^1]=="Elimina numerazione";
await Edit(UiText.Get(remove?"Numerazione eliminata.":"Numerazione applicata."),PageIndex,
output=>PdfEngine.SetPageNumbers(source.Path,output,remove?null:from-1,start),selection:source.Selection);}

/// <summary>
/// Starts a background read only when the path differs from the cached one; later callers for the
/// same path await the same task, and a faulted task shows its message and yields null each time.
/// </summary>
async Task<PdfEngine.PageDecorations?> ReadDecorations(Revision source){
if(decorationPath!=source.Path){
decorationPath=source.Path;
decorationTask=Task.Run(()=>PdfEngine.ReadPageDecorations(source.Path));
}
try{return await decorationTask;}
catch(Exception ex){if(closed is false && Current==source)Status.Text=ex.Message;return null;}}

async void UpdateWatermarkLabel(){
var source=Current;
// Without a document, or with a protected one, the label falls back to the insert wording.
if(source?.Info is not {Protected:false}){WatermarkLabel.Text=UiText.Get("Inserisci filigrana");return;}
// A read for this path is already pending, and the caller awaiting it will update the label.
if(decorationPath==source.Path&&decorationTask is not null&&!decorationTask.IsCompleted)return;
// On a new path the label is reset at once so the previous document's wording is not shown during
// the read.
if(decorationPath!=source.Path)WatermarkLabel.Text=UiText.Get("Inserisci filigrana");
var decorations=await ReadDecorations(source);
if(closed is false&&Current==source)WatermarkLabel.Text=UiText.Get(decorations?.WatermarkedPages>0?
"Modifica filigrana":"Inserisci filigrana");}
async void AddLink(object sender,RoutedEventArgs e){
var source=PagesEditable&&HasReadingSelection?Current:null;if(source is null)return;
var index=PageIndex;
// Areas are computed before the dialog opens, so the link covers the selection as it stood when
// the command was invoked.
var areas=PdfEngine.HighlightAreas(readingGlyphs,selectionAnchor,selectionEnd);
if(areas.Length==0)return;
var dialog=new StudioDialog(this,UiText.Get("Aggiungi link al testo"),
UiText.Get("Inserisci l’indirizzo da aprire quando si fa clic sul testo selezionato."),
new[]{("Indirizzo","https://")},false,validate:value=>LinkAddress(value[0])is null?
"Inserisci un indirizzo HTTP o HTTPS valido.":null,cancel:"Annulla");
if(dialog.ShowDialog()!=true)return;
// The dialog is modal but the document or page may change, so every precondition is checked again
// before editing.
if(LinkAddress(dialog.Values[0]) is not {} address||Current!=source||PageIndex!=index||!PagesEditable)return;
await Edit(UiText.Get("Collegamento aggiunto."),index,output=>ProfessionalPdf.Modify(source.Path,output,
document=>{var page=document.GetPage(index+1);foreach(var part in areas)
page.AddLink(ProfessionalPdf.Position(page,part),address.AbsoluteUri);}),selection:source.Selection);}
/// <summary>
/// Accepts only trimmed absolute http or https addresses with a non-blank host; for example, an ftp
/// address or a relative path returns null.
/// </summary>
static Uri? LinkAddress(string value)=>Uri.TryCreate(value.Trim(),UriKind.Absolute,out var address)&&
address.Scheme is "http" or "https"&&!string.IsNullOrWhiteSpace(address.Host)?address:null;
async void Bookmarks(object sender,RoutedEventArgs e){
var source=Current;var secret=password;var entries=Array.Empty<ProfessionalPdf.Outline>();
await Run(UiText.Get("Lettura segnalibri…"),async token=>{
entries=await Task.Run(()=>ProfessionalPdf.Read(source.Path,secret,token),token);},false);
// Bookmarks without a resolvable page are dropped, because they cannot be navigated to.
var readable=entries.Where(entry=>entry.Page is not null).ToArray();
bool add=CanEdit;
var choices=new List<string>();
if(add)choices.Add("Aggiungi segnalibro alla pagina corrente");
// The numeric prefix keeps labels unique, so the `IndexOf` below finds the right entry even when
// titles repeat.
choices.AddRange(readable.Select((entry,index)=>$"{index+1}. {entry.Title} · pagina {entry.Page}"));
var all=choices.ToArray();
if(all.Length==0){Status.Text=UiText.Get("Nessun segnalibro interno.");return;}
var selected=new StudioDialog(this,UiText.Get("Segnalibri"),UiText.Get("Scegli una destinazione o aggiungi un segnalibro."),
options:all,cancel:"Annulla");
if(selected.ShowDialog()!=true)return;
int chosen=Array.IndexOf(all,selected.Values[0]);
// When the add option is present it occupies index 0, so entries shift by one: with add, choice 2
// maps to readable[1]. Page is 1-based, while tiles are zero-based.
if(!add||chosen>0){SelectOnly(tiles[readable[chosen-(add?1:0)].Page!.Value-1],ViewPosition.Top);Pages.ScrollIntoView(Pages.SelectedItem);return;}
int page=PageIndex;
var name=new StudioDialog(this,UiText.Get("Nuovo segnalibro"),"",new[]{("Titolo",$"Pagina {page+1}")},false,cancel:"Annulla");
if(name.ShowDialog()==true&&!string.IsNullOrWhiteSpace(name.Values[0]))
await Edit(UiText.Get("Segnalibro aggiunto."),page,output=>ProfessionalPdf.AddBookmark(source.Path,output,page,name.Values[0].Trim()));}
async void ShowProperties(object sender,RoutedEventArgs e){
var source=Current;if(source is null)return;
ProfessionalPdf.DocumentProperties? properties=null;var secret=password;
await Run(UiText.Get("Analisi PDF…"),async token=>properties=await Task.Run(()=>ProfessionalPdf.Properties(source.Path,secret),token),false);
if(properties is null||Current!=source)return;
// Read-only documents get a report-only dialog with no editable fields.
if(!PagesEditable){
var summary=$"\n{UiText.Get("Autore")} · {properties.Author}\n{UiText.Get("Oggetto")} · {properties.Subject}\n{UiText.Get("Parole chiave")} · {properties.Keywords}";
new StudioDialog(this,"Proprietà PDF","",null,false,null,properties.Report+summary,cancel:"Annulla").ShowDialog();return;}
var dialog=new StudioDialog(this,"Proprietà PDF","",new[]{("Titolo",properties.Title),("Autore",properties.Author),
("Oggetto",properties.Subject),("Parole chiave",properties.Keywords)},false,new[]{"Applica"},properties.Report,cancel:"Annulla");
if(dialog.ShowDialog()!=true)return;
var updated=properties with{Title=dialog.Values[0].Trim(),Author=dialog.Values[1].Trim(),Subject=dialog.Values[2].Trim(),
Keywords=dialog.Values[3].Trim()};
// Record value equality skips the edit, and so the new revision, when no field changed after
// trimming.
if(updated==properties)return;
await Edit(UiText.Get("Proprietà PDF aggiornate."),PageIndex,output=>
ProfessionalPdf.SetProperties(source.Path,output,updated),selection:source.Selection);}
async void ExportArchive(object sender,RoutedEventArgs e){
var source=Current!;
if(MessageBox.Show(this,UiText.Get("Crea una copia visiva PDF/A-2b. Il testo selezionabile e gli elementi interattivi vengono appiattiti."),
UiText.Get("Esporta PDF/A"),MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)
return;
var destination=Destination("Documento PDF (*.pdf)|*.pdf",documentName+"-archivio.pdf");
if(destination is not null)await ExportAdvanced(destination,UiText.Get("Esportazione PDF/A…"),
output=>ProfessionalPdf.Archive(source.Path,output.Target,output.Token),true);}
/// <summary>
/// The action writes to a temporary path and `FileWriting.Replace` then moves the file onto the
/// target, so a failed or cancelled write leaves any existing target unchanged. The temporary file
/// is deleted in `finally`, and an `IOException` there is ignored.
/// </summary>
async Task ExportAdvanced(string target,string busyMessage,Action<(string Target,CancellationToken Token)> action,bool openResult=false){
bool written=false;
await Run(busyMessage,async token=>{
await Task.Run(()=>{var temporary=TemporaryPath(target);try{action((temporary,token));FileWriting.Replace(temporary,target,FileMode.Create);}
finally{try{FileWriting.Delete(temporary);}catch(IOException) {}}},token);written=true;},false);
// A failed, cancelled or refused run keeps the status Run left and opens nothing.
if(!written)return;
Status.Text=UiText.Get("Esportazione completata.");
if(openResult)StartDetached(new ProcessStartInfo{FileName=target,UseShellExecute=true});}
/// <summary>
/// True only when the recorded converted-OCR page belongs to the current document path and to the
/// page now shown.
/// </summary>
bool CurrentPageHasOcr=>Current is {} stableSource&&convertedOcrPage is {} stablePage&&stablePage.Path==stableSource.Path&&stablePage.Page==PageIndex;
/// <summary>
/// Both indexes are -1 when unset; a click without a drag sets only the anchor, so it is not a
/// selection.
/// </summary>
bool HasReadingSelection=>selectionAnchor>=0&&selectionEnd>=0;
async Task LoadReadingData(Revision source,string? secret,int page,int version,
PdfEngine.PageImage drawn){
// Form analysis runs once per document path, and only when form recognition is available.
try{bool analyze=CanRecognizeForm&&recognizedFormSource!=source.Path;
var data=await Task.Run(()=>
{
PdfEngine.TextGlyph[] glyphs;PdfEngine.ImageTarget[] images;
// When text copying is not permitted or the document is XFA, glyphs and images stay empty, which
// disables selection and image actions; internal links are still read.
if(!PdfEngine.CanCopyText(source.Path,secret)||source.Info.Xfa)
{glyphs=[];images=[];}
else{glyphs=PdfEngine.ReadGlyphs(source.Path,page,secret);
images=PdfEngine.ReadImages(source.Path,secret,page);}
return(glyphs,images,links:PdfEngine.ReadInternalLinks(source.Path,secret,page),
hasConvertedOcr:!source.Info.Protected&&PdfEngine.HasConvertedOcr(source.Path,page));
});
// A newer render has started or the window has closed, so these results are discarded.
if(version!=renderVersion||closed)return;
readingGlyphs=data.glyphs;readingImages=data.images;readingLinks=data.links;
convertedOcrPage=data.hasConvertedOcr?(source.Path,page):null;
OcrButton.IsEnabled=PagesEditable&&!CurrentPageHasOcr;
// OpenCV must not run on the WPF dispatcher.
if(analyze&&await Task.Run(()=>FormRecognition.LikelyForm(
FormRecognition.Detect(drawn,data.glyphs,CancellationToken.None)))&&version==renderVersion&&!closed)
{recognizedFormSource=source.Path;UpdateFormRecognitionControls();}}
catch(Exception ex) when(ex is IOException or InvalidOperationException or OpenCvSharp.OpenCVException)
{if(version==renderVersion&&!closed)Status.Text=ex.Message;}}
bool BeginReadingSelection(MouseButtonEventArgs e)
{
// Any earlier selection is dropped first, so a click that misses text, or a double-click, leaves
// nothing selected.
ClearReadingSelection();
if(e.ClickCount!=1||readingGlyphs.Length==0)return false;
var point=e.GetPosition(Preview);int index=GlyphAt(readingGlyphs,point,false,3);
if(index<0)return false;
selectionAnchor=index;selectionOrigin=point;
selectingText=true;Viewport.Focus();e.Handled=true;return true;
}
bool DragReadingSelection(MouseEventArgs e)
{
if(!selectingText||e.LeftButton!=MouseButtonState.Pressed)return false;
var point=e.GetPosition(Preview);
// Until a selection end exists, movement below the system drag threshold is swallowed, so a
// slightly shaky click still counts as a click.
if(selectionEnd<0&&
(point-selectionOrigin).Length<SystemParameters.MinimumHorizontalDragDistance)return true;
// Capture keeps move and release events arriving when the pointer leaves the viewport during a
// drag.
if(!Viewport.IsMouseCaptured)Viewport.CaptureMouse();
selectionEnd=GlyphAt(readingGlyphs,point,true,12);DrawReadingSelection();e.Handled=true;return true;
}
bool EndReadingSelection(MouseButtonEventArgs e)
{
if(!selectingText)return false;
selectingText=false;
if(Viewport.IsMouseCaptured)Viewport.ReleaseMouseCapture();
// No end was ever set, so the gesture was a click: the anchor is cleared and a link under the
// point is tried instead.
if(selectionEnd<0){selectionAnchor=-1;TryFollowLink(e.GetPosition(Preview));}
e.Handled=true;return true;
}
void ClearReadingSelection(){
// Capture is released only if this selection took it, leaving captures held by other interactions
// alone.
bool captured=selectingText&&Viewport.IsMouseCaptured;
selectingText=false;selectionAnchor=selectionEnd=-1;ReadingSelectionLayer?.Children.Clear();
if(captured)Viewport.ReleaseMouseCapture();
}
void DrawReadingSelection()
{
ReadingSelectionLayer.Children.Clear();
if(!HasReadingSelection)return;
foreach(var rect in PdfEngine.HighlightAreas(readingGlyphs,selectionAnchor,selectionEnd))
{
// Highlight areas are fractions of the page, scaled here by the sheet size: Left 0.25 on an
// 800-wide sheet gives x = 200.
var highlight=new Rectangle{Width=rect.Width*Sheet.Width,Height=rect.Height*Sheet.Height,
Fill=new SolidColorBrush(Color.FromArgb(92,33,121,224))};
Canvas.SetLeft(highlight,rect.Left*Sheet.Width);Canvas.SetTop(highlight,rect.Top*Sheet.Height);
ReadingSelectionLayer.Children.Add(highlight);
}
}
void CopyReadingText(object sender,RoutedEventArgs e){
if(HasReadingSelection)SetClipboard(()=>Clipboard.SetText(PdfEngine.CopyGlyphs(
readingGlyphs,selectionAnchor,selectionEnd)));}
async void EditSelectedLines(object sender,RoutedEventArgs? e){
// Returns while another operation runs, since the edit below starts its own `Run`.
if(!HasReadingSelection||!CanEdit||operation is not null)return;
var source=Current;if(source is null)return;
var rows=PdfEngine.HighlightAreas(readingGlyphs,selectionAnchor,selectionEnd);
int page=PageIndex;PdfEngine.TextTarget? target=null;
await Run(UiText.Get("Lettura delle righe selezionate…"),async token=>target=await Task.Run(()=>
PdfEngine.PickText(source.Path,page,paragraphPoint,true,rows),token),false);
// A null target means no editable text object was found, which the message treats as a scanned
// page.
if(target is not null&&Current==source&&PageIndex==page)
{ClearReadingSelection();paragraphPoint=rows[0].TopLeft;await EditTextObject(target,source.Path,page,false);}
else if(Current==source&&PageIndex==page)
  Status.Text=UiText.Get("Per modificare il testo di una scansione, usa prima il pulsante OCR.");
}
async void CopyContextImage(object sender,RoutedEventArgs e)
{
var pixels=await ReadContextImage();
if(pixels!=null)SetClipboard(()=>Clipboard.SetImage(pixels));
}
async void SaveContextImage(object sender,RoutedEventArgs e)
{
var pixels=await ReadContextImage();
if(pixels==null)return;
var destination=Destination("Immagine PNG (*.png)|*.png",$"{documentName}_pag{PageIndex+1}_immagine.png");
if(destination!=null)await ExportAdvanced(destination,UiText.Get("Salvataggio immagine…"),
stage=>ImageFiles.Write(pixels,new PngBitmapEncoder(),stage.Target),false);
}
async Task<BitmapSource?> ReadContextImage()
{
// Returns null, and so does nothing, when the license forbids editing, no document or context
// image exists, or an operation is running.
if(!license.CanEdit||Current is not{}source||contextImage is not{}target||operation is not null)return null;
int page=PageIndex;string? secret=password;BitmapSource? result=null;
await Run(UiText.Get("Lettura immagine…"),async token=>result=await Task.Run(
()=>PdfEngine.CopyImage(source.Path,secret,page,target),token),false);return result;
}
void SetClipboard(Action copy){
// Clipboard is single-threaded and may be briefly owned by another process.
try{copy();Status.Text=UiText.Get("Copiato negli appunti.");}
catch(ExternalException) {Status.Text=UiText.Get("Gli appunti sono occupati. Riprova.");}
}
void OpenRecentMenu(object sender,RoutedEventArgs e){
if(operation is not null||DraftInProgress)return;
// Opens the button's context menu on the right side of the button instead of waiting for a
// right-click.
var menu=FileRecentButton.ContextMenu!;
menu.PlacementTarget=FileRecentButton;menu.Placement=PlacementMode.Right;menu.IsOpen=true;}}
