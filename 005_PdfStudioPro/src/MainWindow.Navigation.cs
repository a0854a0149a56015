/*
 * Renders the current page into the preview and loads its reading data, and saves or discards the
 * open image draft. `renderVersion` acts as a generation counter. A refresh that finishes after a
 * newer one has started returns without touching the view, and its errors are dropped.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using static PdfStudioPro.ProfessionalPdf;
using static PdfStudioPro.PdfEngine;
using WpfRect=System.Windows.Rect;

namespace PdfStudioPro;

public partial class MainWindow
{
    private async Task RefreshPreviewCore()
    {
        Revision? current=Current;
        if(current!=null&&PageIndex>=0&&!closed)
        {
            // An adjustment section left open for another revision or page is closed before the
            // new page is shown.
            if(adjustmentSource!=null&&(adjustmentSource!=current||adjustmentPage!=PageIndex))CloseSection(this,new RoutedEventArgs());
            // If calls 5 and 6 overlap and 5 finishes last, 5 sees renderVersion 6 and returns.
            int version=++renderVersion;
            int page=PageIndex;string secret=password;string search=query;
            // Per-page state is cleared before the await so nothing from the previous page stays
            // visible or clickable while rendering.
            image=null;Preview.Source=null;Highlights.Children.Clear();
            ClearReadingSelection();
            readingGlyphs=[];readingLinks=[];readingImages=[];pageHotspots=[];activeWidgets=[];pageHighlights=[];contextHighlight=null;
            PageElementLayer.Children.Clear();
            try
            {
                PageImage rendered=await RenderCurrentPageAsync(current,page,secret,search);
                if(version!=renderVersion||closed)return;
                // Form documents get a writable bitmap copy, which the widget commit path requires
                // before it will save a value.
                image=current.Info.AcroForm?rendered with{Bitmap=new WriteableBitmap(rendered.Bitmap)}:rendered;
                Preview.Source=image.Bitmap;QueuePageTonePreview();SizePreview();PositionViewport();RestoreDocumentScroll();PositionLinkedDestination();
                // If this fails, the message only reaches the status bar while this is still the
                // latest render and the window is open.
                await Task.WhenAll(LoadPageHotspots(current,secret,page,version),LoadReadingData(current,secret,page,version,rendered));
            }
            catch(Exception ex){if(version==renderVersion&&!closed)Status.Text=ex.Message;}
        }
    }

    private async Task SaveImageChange(bool remove)
    {
        if(operation!=null||!ImageDraftOpen||registeringStamp)return;
        Revision? source=Current;if(source==null||!CanEdit)return;
        WpfRect bounds=draftBounds;
        ImageTarget? target=imageTarget;
        // An unfrozen replacement is swapped for a frozen copy before it goes to the background
        // update.
        BitmapSource? replacement=draftImageReplacement is{IsFrozen:false}unfrozen?(BitmapSource)unfrozen.GetAsFrozen():draftImageReplacement;
        double angle=draftImageAngle;
        bool line=editingLineShape;
        bool stretch=stretchDraftImage;
        // Without a new image, unchanged bounds and angle just close the draft; when there is no
        // target, the comparison fails and the update still runs.
        if(!remove&&replacement==null)
        {
            WpfRect? sourceFrame=target?.Frame is{} siteFrame?siteFrame.Bounds:null;
            if((sourceFrame??target?.Bounds)==bounds&&(target?.Frame?.Angle??0)==angle)
            {
                CloseImageDraft();UpdateControls();Status.Text=UiText.Get("Modifica dell'immagine conclusa.");return;
            }
        }
        int page=PageIndex;
        // Draft values were copied into locals above, so later edits to the draft fields do not
        // change this update.
        await Run(UiText.Get("Applicazione della modifica…"),ct=>UpdateTransformedImageAsync(source,page,target,replacement,line,bounds,angle,stretch,remove),false);
    }
}
