/*
 * Commits a new value for a form widget and brings the page view in line with the saved file. It
 * refuses unless a writable preview exists, no other operation is running and the same revision is
 * still current, and it treats an unchanged value as already saved. Inside `Run` it writes the
 * value through the engine, reopens the revisions and swaps every active widget of that field for
 * its counterpart in the newest revision. It then re-renders the page, refreshes the thumbnail,
 * and reloads hotspots and page text. The result says whether every step finished, and on failure
 * focus returns to the widget editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ProfessionalPdf;
using PdfEngine;
using PdfStudioPro.Licensing;
using PdfStudioPro.StudioOffice;
using WpfRect=System.Windows.Rect;
using WpfPoint=System.Windows.Point;

namespace PdfStudioPro;

public partial class MainWindow
{
    private async Task<bool> CommitWidgetValueAsync(Widget widget,Revision source,int page,string value)
    {
        #pragma warning disable IDE0058
        // Returning false here means nothing was written, so the caller keeps the edit open.
        if(image?.Bitmap is not WriteableBitmap preview||
            operation!=null||Current!=source||!CanEdit)return false;
        if(value==widget.Field.Value)return true;
        bool savedValue=false;
        // Every widget of the same field number is snapshotted because reopening the file yields
        // new widget objects, and each one on screen must be replaced.
        Widget[] previous=[..activeWidgets.Where(item=>item.Field.Number==widget.Field.Number)];
        // Size and tile list are captured before the await so the thumbnail refresh uses the
        // values from when the commit began.
        int width=preview.PixelWidth;int height=preview.PixelHeight;
        List<PageTile>thumbnailTargets=tiles;
        await Run(UiText.Get("Compilazione del campo…"),async ct=>
        {
            try
            {
                engine.SetFormValue(source.Path,page,widget,value,ct);
                revisions=engine.Open(source.Path);
                // An empty revision list falls back to the source's own info, so widget remapping
                // still has data.
                PdfInfo info=revisions.Count==0?source.Info:revisions[^1];
                foreach(Widget search in previous)
                {
                    // Matching loosens in three passes: field number, page, rectangle and name;
                    // then the same without the page; then field number alone.
                    Widget[]matches=info.Widgets.Where(widget=>
                        widget.Field.Number==search.Field.Number&&
                        widget.PageNumber==search.PageNumber&&
                        widget.Rect==search.Rect&&
                        (widget.Field.FullName==search.Field.FullName||widget.Field.Name==search.Field.Name||search.Field.FullName is null)).ToArray();
                    if(matches.Length==0)matches=info.Widgets.Where(widget=>
                        widget.Field.Number==search.Field.Number&&
                        widget.Rect==search.Rect&&
                        (widget.Field.FullName==search.Field.FullName||widget.Field.Name==search.Field.Name||search.Field.FullName is null)).ToArray();
                    if(matches.Length==0)matches=info.Widgets.Where(widget=>widget.Field.Number==search.Field.Number).ToArray();
                    // With occurrence 3 and two matches, wanted becomes 1 and the nearest
                    // occurrence wins; with no matches replacement is null and the old widget
                    // stays.
                    int wanted=Math.Clamp(search.FieldOccurrence,0,Math.Max(matches.Length-1,0));
                    Widget? replacement=matches.OrderBy(widget=>Math.Abs(widget.FieldOccurrence-wanted)).FirstOrDefault();
                    // The replacement is appended at the end, so widget order in the list can
                    // change.
                    if(replacement!=null)activeWidgets=[..activeWidgets.Where(item=>item!=search),replacement];
                }
                PageIndex=page;
                PageImage rendered=await Task.Run(()=>engine.RenderPage(source.Path,page,info,password,500),ct);
                // When another document became current or the operation ended during rendering,
                // the render is dropped and savedValue stays false.
                if(!ReferenceEquals(Current,source)||operation==null)return;
                image=rendered;Preview.Source=image.Bitmap;
                SizePreview();PositionViewport();
                // The thumbnail is only redrawn when the field does not need appearances.
                if(!widget.Field.NeedAppearances)await Task.Run(()=>engine.RefreshThumbnail(source.Path,page,info,password,thumbnailTargets[page].Image,width,height),ct);
                var rendering=info.AcroForm?RenderingQuick.Off:md.Appearance.QuickPicks;
                await Task.WhenAll(
                    LoadPageHotspots(source,password,page,renderVersion),
                    Task.Run(()=>engine.PageContent(source,page,rendering,info,ct))
                        .ContinueWith(task=>
                        {
                            // Text data applies only while the same document is still current on
                            // the committed page and the operation was not cancelled.
                            if(ct.IsCancellationRequested||operation==null||!ReferenceEquals(Current,source)||PageIndex!=page)return;
                            // The editor cache is cleared so it cannot reuse text data from before
                            // the commit.
                            pageTextData=task.Result;pageEditor.ClearCache();
                            if(PageElementMode==ProfessionalPdfCode.PageElementSelectionMode&&pageLayerPage==page)BuildPageElements();
                        },ct,TaskContinuationOptions.None,TaskScheduler.FromCurrentSynchronizationContext()));
                // Reached only after every await; an exception thrown while cancellation is
                // requested is swallowed, and the finally block still refreshes the revision list
                // whenever tiles exist.
                savedValue=true;
            }
            catch when(ct.IsCancellationRequested){}
            finally{if(tiles.Count>0)_=RefreshRevision(source);}
        },false);
        if(!savedValue)widgetEntry?.Editor.Focus();
        return savedValue;
    }
}
