using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using WpfImage = System.Windows.Controls.Image;
namespace PdfStudioPro
{
public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
    internal Button GuideButton;
    internal TextBlock TrialCountdown;
    internal Button LicenseButton;
    internal TextBlock NoDocumentTitle;
    internal ScrollViewer DocumentTabs;
    internal ItemsControl DocumentTabItems;
    internal Canvas TabMarkerLayer;
    internal Border TabMarker;
    internal Grid MainCommandBar;
    internal Button SearchButton;
    internal Button PrintButton;
    internal System.Windows.Shapes.Path PrintIcon;
    internal Button MailPdfButton;
    internal Button SaveButton;
    internal Button SaveMore;
    internal MenuItem SaveAsMenu;
    internal MenuItem VersionHistoryMenu;
    internal Button OpenButton;
    internal Button UndoButton;
    internal Button RedoButton;
    internal Button ZoomOut;
    internal TextBlock ZoomLabel;
    internal Button ZoomIn;
    internal Button FitButton;
    internal Button RotateLeftButton;
    internal Button RotateRightButton;
    internal StackPanel EditingCommands;
    internal Button StampButton;
    internal Button InsertImageButton;
    internal Button ReviewStampButton;
    internal Button ShapeButton;
    internal Button NoteButton;
    internal Button MarkButton;
    internal Button OcrButton;
    internal Border VersionNotice;
    internal Button VersionNoticeSettings;
    internal Button VersionNoticeDismiss;
    internal Border LicenseBanner;
    internal Button LicenseBannerPrimary;
    internal Button LicenseBannerSecondary;
    internal Button LicenseBannerDismiss;
    internal TextBlock LicenseBannerTitle;
    internal TextBlock LicenseBannerDetail;
    internal Border UpdateBanner;
    internal Button UpdateReviewButton;
    internal TextBlock UpdateBannerLabel;
    internal Border RecognizedFormBanner;
    internal Button RecognizedFormNotice;
    internal TextBlock RecognizedFormTitle;
    internal Border StructuredNotice;
    internal Button StructuredBadge;
    internal DockPanel StructuredDetails;
    internal Button OfficialViewButton;
    internal Button CompactViewButton;
    internal Button TreeViewButton;
    internal Button SourceViewButton;
    internal Button EnvelopeVerifyButton;
    internal Button EnvelopeExtractButton;
    internal Button InvoicePdfButton;
    internal TextBlock StructuredTitle;
    internal Border SearchStrip;
    internal Button NextMatch;
    internal TextBox SearchBox;
    internal Border DraftFormat;
    internal ToggleButton DraftMoveButton;
    internal TextBlock DraftTitle;
    internal ComboBox FontPick;
    internal ComboBox SizePick;
    internal ToggleButton BoldPick;
    internal ToggleButton ItalicPick;
    internal ComboBox AlignPick;
    internal ComboBox ColorPick;
    internal Border ImageFormat;
    internal Button ApplyImageButton;
    internal Button RemoveImageButton;
    internal TextBlock ImageDraftTitle;
    internal Border FormDraftFormat;
    internal Button FieldPropertiesButton;
    internal Grid Workspace;
    internal ColumnDefinition ActionRailColumn;
    internal ColumnDefinition CommandColumn;
    internal Border ActionRail;
    internal ToggleButton PinActions;
    internal Border RailLabels;
    internal Button ReadSectionButton;
    internal Button ImproveSectionButton;
    internal Border CommandPane;
    internal TextBlock CommandTitle;
    internal Grid CommandGroups;
    internal Button FileOpenButton;
    internal Button FileOpenXmlButton;
    internal TextBlock FileOpenXmlLabel;
    internal Button FileOpenP7mButton;
    internal TextBlock FileOpenP7mLabel;
    internal Button FileRecentButton;
    internal Button VersionHistoryButton;
    internal Button VersionSettingsButton;
    internal Button OcrSettingsButton;
    internal Button ScanButton;
    internal Button BlankPdfButton;
    internal Button ImageButton;
    internal Button MergeButton;
    internal Button CompactButton;
    internal Button BookmarkButton;
    internal Button CompareButton;
    internal Button InfoButton;
    internal Button CheckForUpdatesButton;
    internal Button WordButton;
    internal Button ExcelButton;
    internal Button ExcelTableButton;
    internal Button PowerPointButton;
    internal Button PdfAButton;
    internal Button AccessibleButton;
    internal Button PngAllButton;
    internal TextBlock PngAllLabel;
    internal Button StraightenButton;
    internal TextBlock StraightenLabel;
    internal Button InsertPagesButton;
    internal TextBlock InsertPagesLabel;
    internal Button ReplacePagesButton;
    internal TextBlock ReplacePagesLabel;
    internal Button SplitButton;
    internal Button ExtractButton;
    internal TextBlock ExtractPagesLabel;
    internal Button CropButton;
    internal Button WatermarkButton;
    internal TextBlock WatermarkLabel;
    internal Button NumberButton;
    internal TextBlock NumberLabel;
    internal Button HeaderFooterButton;
    internal Button UnderlineButton;
    internal Button StrikeButton;
    internal Button ListNotesButton;
    internal Button RestoreDocumentButton;
    internal Button PageToneButton;
    internal StackPanel AdjustPagePanel;
    internal TextBlock AdjustPageLabel;
    internal Slider BrightnessSlider;
    internal Slider ContrastSlider;
    internal Slider SaturationSlider;
    internal Button RecognizeFormButton;
    internal Button FormCreateButton;
    internal Button FormFlattenButton;
    internal Button ProtectButton;
    internal Button UnlockButton;
    internal Button VerifyButton;
    internal GridSplitter CommandSplitter;
    internal Border Rail;
    internal ListBox Pages;
    internal MenuItem PageContextTitle;
    internal MenuItem CopyPagesMenu;
    internal MenuItem PastePagesMenu;
    internal MenuItem ExtractPagesMenu;
    internal MenuItem StraightenPagesMenu;
    internal MenuItem PngPageMenu;
    internal MenuItem SplitPageMenu;
    internal MenuItem RestorePageMenu;
    internal MenuItem DeletePagesMenu;
    internal Grid StructuredViewer;
    internal TextBox StructuredXmlText;
    internal ContentControl StructuredBrowserHost;
    internal TextBlock StructuredUnsupported;
    internal ScrollViewer Viewport;
    internal Border Sheet;
    internal WpfImage Preview;
    internal MenuItem ReadCopyMenu;
    internal MenuItem ReadEditMenu;
    internal MenuItem CopyImageMenu;
    internal MenuItem SaveImageMenu;
    internal MenuItem EditImageMenu;
    internal MenuItem EditParagraphMenu;
    internal MenuItem MoveTextMenu;
    internal MenuItem AddLinkMenu;
    internal MenuItem RemoveHighlightMenu;
    internal Canvas ReadingSelectionLayer;
    internal Canvas Highlights;
    internal Canvas TextHighlightLayer;
    internal Canvas PageElementLayer;
    internal Canvas DraftLayer;
    internal Border DraftBox;
    internal RichTextBox DraftText;
    internal Thumb TextResizeRight;
    internal Thumb TextResizeBottom;
    internal Thumb TextResizeCorner;
    internal Grid FormDraftBox;
    internal TextBlock FieldDraftLabel;
    internal Grid ImageBox;
    internal RotateTransform ImageBoxRotation;
    internal WpfImage ImageGhost;
    internal Canvas ImageRotationOverlay;
    internal System.Windows.Shapes.Line ImageRotationStem;
    internal Thumb LineStartGrip;
    internal Thumb LineEndGrip;
    internal Thumb ImageRotationHandle;
    internal Border Welcome;
    internal Border WelcomeTrialCard;
    internal Button WelcomeTrialButton;
    internal Button WelcomeLicenseCodeButton;
    internal Button WelcomeOpenButton;
    internal Button WelcomeCreateButton;
    internal Button CancelButton;
    internal TextBlock PageCountLabel;
    internal TextBlock Status;
    private bool _contentLoaded;

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                ((global::PdfStudioPro.MainWindow)target).SourceInitialized += new global::System.EventHandler(this.FitStartupWindow);
                ((global::PdfStudioPro.MainWindow)target).Loaded += new global::System.Windows.RoutedEventHandler(this.OnWorkspaceLoaded);
                ((global::PdfStudioPro.MainWindow)target).Closing += new global::System.ComponentModel.CancelEventHandler(this.OnClosing);
                ((global::PdfStudioPro.MainWindow)target).Closed += new global::System.EventHandler(this.OnClosed);
                ((global::PdfStudioPro.MainWindow)target).PreviewKeyDown += new global::System.Windows.Input.KeyEventHandler(this.OnKey);
                ((global::PdfStudioPro.MainWindow)target).PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.FinishDraftOnOutsideClick);
                ((global::PdfStudioPro.MainWindow)target).DragOver += new global::System.Windows.DragEventHandler(this.DocumentDragOver);
                ((global::PdfStudioPro.MainWindow)target).Drop += new global::System.Windows.DragEventHandler(this.DocumentDrop);
                return;
            case 2:
                this.GuideButton = ((System.Windows.Controls.Button)(target));
                this.GuideButton.Click += new System.Windows.RoutedEventHandler(this.ShowGuide);
                return;
            case 3:
                this.TrialCountdown = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 4:
                this.LicenseButton = ((System.Windows.Controls.Button)(target));
                this.LicenseButton.Click += new System.Windows.RoutedEventHandler(this.ManageLicense);
                return;
            case 5:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowAbout);
                return;
            case 6:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowFeedback);
                return;
            case 7:
                this.NoDocumentTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 8:
                this.DocumentTabs = ((System.Windows.Controls.ScrollViewer)(target));
                this.DocumentTabs.DragOver += new System.Windows.DragEventHandler(this.TabDragOver);
                this.DocumentTabs.Drop += new System.Windows.DragEventHandler(this.TabDrop);
                this.DocumentTabs.DragLeave += new System.Windows.DragEventHandler(this.TabDragLeave);
                return;
            case 9:
                this.DocumentTabItems = ((System.Windows.Controls.ItemsControl)(target));
                return;
            case 12:
                this.TabMarkerLayer = ((System.Windows.Controls.Canvas)(target));
                return;
            case 13:
                this.TabMarker = ((System.Windows.Controls.Border)(target));
                return;
            case 14:
                this.MainCommandBar = ((System.Windows.Controls.Grid)(target));
                this.MainCommandBar.SizeChanged += new System.Windows.SizeChangedEventHandler(this.ToolbarResized);
                return;
            case 15:
                this.SearchButton = ((System.Windows.Controls.Button)(target));
                this.SearchButton.Click += new System.Windows.RoutedEventHandler(this.OpenSearch);
                return;
            case 16:
                this.PrintButton = ((System.Windows.Controls.Button)(target));
                this.PrintButton.Click += new System.Windows.RoutedEventHandler(this.Print);
                return;
            case 17:
                this.PrintIcon = ((System.Windows.Shapes.Path)(target));
                return;
            case 18:
                this.MailPdfButton = ((System.Windows.Controls.Button)(target));
                this.MailPdfButton.Click += new System.Windows.RoutedEventHandler(this.MailPdf);
                return;
            case 19:
                this.SaveButton = ((System.Windows.Controls.Button)(target));
                this.SaveButton.Click += new System.Windows.RoutedEventHandler(this.Save);
                return;
            case 20:
                this.SaveMore = ((System.Windows.Controls.Button)(target));
                this.SaveMore.Click += new System.Windows.RoutedEventHandler(this.OpenSaveMenu);
                return;
            case 21:
                this.SaveAsMenu = ((System.Windows.Controls.MenuItem)(target));
                this.SaveAsMenu.Click += new System.Windows.RoutedEventHandler(this.SaveAs);
                return;
            case 22:
                this.VersionHistoryMenu = ((System.Windows.Controls.MenuItem)(target));
                this.VersionHistoryMenu.Click += new System.Windows.RoutedEventHandler(this.ShowVersionHistory);
                return;
            case 23:
                this.OpenButton = ((System.Windows.Controls.Button)(target));
                this.OpenButton.Click += new System.Windows.RoutedEventHandler(this.Open);
                return;
            case 24:
                this.UndoButton = ((System.Windows.Controls.Button)(target));
                this.UndoButton.Click += new System.Windows.RoutedEventHandler(this.Undo);
                return;
            case 25:
                this.RedoButton = ((System.Windows.Controls.Button)(target));
                this.RedoButton.Click += new System.Windows.RoutedEventHandler(this.Redo);
                return;
            case 26:
                this.ZoomOut = ((System.Windows.Controls.Button)(target));
                this.ZoomOut.Click += new System.Windows.RoutedEventHandler(this.Zoom);
                return;
            case 27:
                this.ZoomLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 28:
                this.ZoomIn = ((System.Windows.Controls.Button)(target));
                this.ZoomIn.Click += new System.Windows.RoutedEventHandler(this.Zoom);
                return;
            case 29:
                this.FitButton = ((System.Windows.Controls.Button)(target));
                this.FitButton.Click += new System.Windows.RoutedEventHandler(this.Fit);
                return;
            case 30:
                this.RotateLeftButton = ((System.Windows.Controls.Button)(target));
                this.RotateLeftButton.Click += new System.Windows.RoutedEventHandler(this.Rotate);
                return;
            case 31:
                this.RotateRightButton = ((System.Windows.Controls.Button)(target));
                this.RotateRightButton.Click += new System.Windows.RoutedEventHandler(this.Rotate);
                return;
            case 32:
                this.EditingCommands = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 33:
                this.StampButton = ((System.Windows.Controls.Button)(target));
                this.StampButton.Click += new System.Windows.RoutedEventHandler(this.TextTool);
                return;
            case 34:
                this.InsertImageButton = ((System.Windows.Controls.Button)(target));
                this.InsertImageButton.Click += new System.Windows.RoutedEventHandler(this.InsertImage);
                return;
            case 35:
                this.ReviewStampButton = ((System.Windows.Controls.Button)(target));
                this.ReviewStampButton.Click += new System.Windows.RoutedEventHandler(this.ShowStampMenu);
                return;
            case 36:
                this.ShapeButton = ((System.Windows.Controls.Button)(target));
                this.ShapeButton.Click += new System.Windows.RoutedEventHandler(this.InsertReviewShape);
                return;
            case 37:
                this.NoteButton = ((System.Windows.Controls.Button)(target));
                this.NoteButton.Click += new System.Windows.RoutedEventHandler(this.Annotate);
                return;
            case 38:
                this.MarkButton = ((System.Windows.Controls.Button)(target));
                this.MarkButton.Click += new System.Windows.RoutedEventHandler(this.ShowHighlightColors);
                return;
            case 39:
                this.OcrButton = ((System.Windows.Controls.Button)(target));
                this.OcrButton.Click += new System.Windows.RoutedEventHandler(this.Ocr);
                return;
            case 40:
                this.VersionNotice = ((System.Windows.Controls.Border)(target));
                return;
            case 41:
                this.VersionNoticeSettings = ((System.Windows.Controls.Button)(target));
                this.VersionNoticeSettings.Click += new System.Windows.RoutedEventHandler(this.ManageVersionHistory);
                return;
            case 42:
                this.VersionNoticeDismiss = ((System.Windows.Controls.Button)(target));
                this.VersionNoticeDismiss.Click += new System.Windows.RoutedEventHandler(this.DismissVersionNotice);
                return;
            case 43:
                this.LicenseBanner = ((System.Windows.Controls.Border)(target));
                return;
            case 44:
                this.LicenseBannerPrimary = ((System.Windows.Controls.Button)(target));
                this.LicenseBannerPrimary.Click += new System.Windows.RoutedEventHandler(this.LicenseBannerAction);
                return;
            case 45:
                this.LicenseBannerSecondary = ((System.Windows.Controls.Button)(target));
                this.LicenseBannerSecondary.Click += new System.Windows.RoutedEventHandler(this.EnterLicenseCode);
                return;
            case 46:
                this.LicenseBannerDismiss = ((System.Windows.Controls.Button)(target));
                this.LicenseBannerDismiss.Click += new System.Windows.RoutedEventHandler(this.ContinueInReader);
                return;
            case 47:
                this.LicenseBannerTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 48:
                this.LicenseBannerDetail = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 49:
                this.UpdateBanner = ((System.Windows.Controls.Border)(target));
                return;
            case 50:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DismissUpdate);
                return;
            case 51:
                this.UpdateReviewButton = ((System.Windows.Controls.Button)(target));
                this.UpdateReviewButton.Click += new System.Windows.RoutedEventHandler(this.ShowUpdate);
                return;
            case 52:
                this.UpdateBannerLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 53:
                this.RecognizedFormBanner = ((System.Windows.Controls.Border)(target));
                return;
            case 54:
                this.RecognizedFormNotice = ((System.Windows.Controls.Button)(target));
                this.RecognizedFormNotice.Click += new System.Windows.RoutedEventHandler(this.PrepareRecognizedForm);
                return;
            case 55:
                this.RecognizedFormTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 56:
                this.StructuredNotice = ((System.Windows.Controls.Border)(target));
                return;
            case 57:
                this.StructuredBadge = ((System.Windows.Controls.Button)(target));
                this.StructuredBadge.Click += new System.Windows.RoutedEventHandler(this.ToggleStructuredNotice);
                return;
            case 58:
                this.StructuredDetails = ((System.Windows.Controls.DockPanel)(target));
                return;
            case 59:
                this.OfficialViewButton = ((System.Windows.Controls.Button)(target));
                this.OfficialViewButton.Click += new System.Windows.RoutedEventHandler(this.ShowOfficialXml);
                return;
            case 60:
                this.CompactViewButton = ((System.Windows.Controls.Button)(target));
                this.CompactViewButton.Click += new System.Windows.RoutedEventHandler(this.ShowCompactXml);
                return;
            case 61:
                this.TreeViewButton = ((System.Windows.Controls.Button)(target));
                this.TreeViewButton.Click += new System.Windows.RoutedEventHandler(this.ShowTreeXml);
                return;
            case 62:
                this.SourceViewButton = ((System.Windows.Controls.Button)(target));
                this.SourceViewButton.Click += new System.Windows.RoutedEventHandler(this.ShowSourceXml);
                return;
            case 63:
                this.EnvelopeVerifyButton = ((System.Windows.Controls.Button)(target));
                this.EnvelopeVerifyButton.Click += new System.Windows.RoutedEventHandler(this.VerifyPdf);
                return;
            case 64:
                this.EnvelopeExtractButton = ((System.Windows.Controls.Button)(target));
                this.EnvelopeExtractButton.Click += new System.Windows.RoutedEventHandler(this.ExtractEnvelope);
                return;
            case 65:
                this.InvoicePdfButton = ((System.Windows.Controls.Button)(target));
                this.InvoicePdfButton.Click += new System.Windows.RoutedEventHandler(this.ExportInvoice);
                return;
            case 66:
                this.StructuredTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 67:
                this.SearchStrip = ((System.Windows.Controls.Border)(target));
                return;
            case 68:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Search);
                return;
            case 69:
                this.NextMatch = ((System.Windows.Controls.Button)(target));
                this.NextMatch.Click += new System.Windows.RoutedEventHandler(this.JumpMatch);
                return;
            case 70:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseSearch);
                return;
            case 71:
                this.SearchBox = ((System.Windows.Controls.TextBox)(target));
                this.SearchBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.SearchKey);
                return;
            case 72:
                this.DraftFormat = ((System.Windows.Controls.Border)(target));
                return;
            case 73:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyDraft);
                return;
            case 74:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelDraft);
                return;
            case 75:
                this.DraftMoveButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.DraftMoveButton.Click += new System.Windows.RoutedEventHandler(this.ToggleTextMove);
                return;
            case 76:
                this.DraftTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 77:
                this.FontPick = ((System.Windows.Controls.ComboBox)(target));
                this.FontPick.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.FormatDraft);
                this.FontPick.DropDownClosed += new System.EventHandler(this.ReturnToDraft);
                return;
            case 78:
                this.SizePick = ((System.Windows.Controls.ComboBox)(target));
                this.SizePick.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, ((System.Windows.Controls.TextChangedEventHandler)(this.SizeDraft)));
                this.SizePick.DropDownClosed += new System.EventHandler(this.ReturnToDraft);
                return;
            case 79:
                this.BoldPick = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.BoldPick.Checked += new System.Windows.RoutedEventHandler(this.StyleDraft);
                this.BoldPick.Unchecked += new System.Windows.RoutedEventHandler(this.StyleDraft);
                return;
            case 80:
                this.ItalicPick = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ItalicPick.Checked += new System.Windows.RoutedEventHandler(this.StyleDraft);
                this.ItalicPick.Unchecked += new System.Windows.RoutedEventHandler(this.StyleDraft);
                return;
            case 81:
                this.AlignPick = ((System.Windows.Controls.ComboBox)(target));
                this.AlignPick.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.FormatDraft);
                this.AlignPick.DropDownClosed += new System.EventHandler(this.ReturnToDraft);
                return;
            case 82:
                this.ColorPick = ((System.Windows.Controls.ComboBox)(target));
                this.ColorPick.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.FormatDraft);
                this.ColorPick.DropDownClosed += new System.EventHandler(this.ReturnToDraft);
                return;
            case 83:
                this.ImageFormat = ((System.Windows.Controls.Border)(target));
                return;
            case 84:
                this.ApplyImageButton = ((System.Windows.Controls.Button)(target));
                this.ApplyImageButton.Click += new System.Windows.RoutedEventHandler(this.ApplyImage);
                return;
            case 85:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelImage);
                return;
            case 86:
                this.RemoveImageButton = ((System.Windows.Controls.Button)(target));
                this.RemoveImageButton.Click += new System.Windows.RoutedEventHandler(this.RemoveImage);
                return;
            case 87:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ReplaceDraftImage);
                return;
            case 88:
                this.ImageDraftTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 89:
                this.FormDraftFormat = ((System.Windows.Controls.Border)(target));
                return;
            case 90:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyFieldDraft);
                return;
            case 91:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelFieldDraft);
                return;
            case 92:
                this.FieldPropertiesButton = ((System.Windows.Controls.Button)(target));
                this.FieldPropertiesButton.Click += new System.Windows.RoutedEventHandler(this.FieldProperties);
                return;
            case 93:
                this.Workspace = ((System.Windows.Controls.Grid)(target));
                this.Workspace.SizeChanged += new System.Windows.SizeChangedEventHandler(this.WorkspaceResized);
                return;
            case 94:
                this.ActionRailColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                return;
            case 95:
                this.CommandColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                return;
            case 96:
                this.ActionRail = ((System.Windows.Controls.Border)(target));
                this.ActionRail.MouseEnter += new System.Windows.Input.MouseEventHandler(this.ActionRailEnter);
                this.ActionRail.MouseLeave += new System.Windows.Input.MouseEventHandler(this.ActionRailLeave);
                return;
            case 97:
                this.PinActions = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.PinActions.Checked += new System.Windows.RoutedEventHandler(this.PinChanged);
                this.PinActions.Unchecked += new System.Windows.RoutedEventHandler(this.PinChanged);
                return;
            case 98:
                this.RailLabels = ((System.Windows.Controls.Border)(target));
                return;
            case 99:
                this.ReadSectionButton = ((System.Windows.Controls.Button)(target));
                this.ReadSectionButton.Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 100:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 101:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 102:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 103:
                this.ImproveSectionButton = ((System.Windows.Controls.Button)(target));
                this.ImproveSectionButton.Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 104:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 105:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 106:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSection);
                return;
            case 107:
                this.CommandPane = ((System.Windows.Controls.Border)(target));
                return;
            case 108:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseSection);
                return;
            case 109:
                this.CommandTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 110:
                this.CommandGroups = ((System.Windows.Controls.Grid)(target));
                return;
            case 111:
                this.FileOpenButton = ((System.Windows.Controls.Button)(target));
                this.FileOpenButton.Click += new System.Windows.RoutedEventHandler(this.Open);
                return;
            case 112:
                this.FileOpenXmlButton = ((System.Windows.Controls.Button)(target));
                this.FileOpenXmlButton.Click += new System.Windows.RoutedEventHandler(this.OpenXml);
                return;
            case 113:
                this.FileOpenXmlLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 114:
                this.FileOpenP7mButton = ((System.Windows.Controls.Button)(target));
                this.FileOpenP7mButton.Click += new System.Windows.RoutedEventHandler(this.OpenP7m);
                return;
            case 115:
                this.FileOpenP7mLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 116:
                this.FileRecentButton = ((System.Windows.Controls.Button)(target));
                this.FileRecentButton.Click += new System.Windows.RoutedEventHandler(this.OpenRecentMenu);
                return;
            case 117:
                ((System.Windows.Controls.ContextMenu)(target)).Opened += new System.Windows.RoutedEventHandler(this.LoadRecentMenu);
                return;
            case 118:
                this.VersionHistoryButton = ((System.Windows.Controls.Button)(target));
                this.VersionHistoryButton.Click += new System.Windows.RoutedEventHandler(this.ShowVersionHistory);
                return;
            case 119:
                this.VersionSettingsButton = ((System.Windows.Controls.Button)(target));
                this.VersionSettingsButton.Click += new System.Windows.RoutedEventHandler(this.ManageVersionHistory);
                return;
            case 120:
                this.OcrSettingsButton = ((System.Windows.Controls.Button)(target));
                this.OcrSettingsButton.Click += new System.Windows.RoutedEventHandler(this.ConfigureOcr);
                return;
            case 121:
                this.ScanButton = ((System.Windows.Controls.Button)(target));
                this.ScanButton.Click += new System.Windows.RoutedEventHandler(this.ScanDocument);
                return;
            case 122:
                this.BlankPdfButton = ((System.Windows.Controls.Button)(target));
                this.BlankPdfButton.Click += new System.Windows.RoutedEventHandler(this.CreateBlankPdf);
                return;
            case 123:
                this.ImageButton = ((System.Windows.Controls.Button)(target));
                this.ImageButton.Click += new System.Windows.RoutedEventHandler(this.CreateFromFiles);
                return;
            case 124:
                this.MergeButton = ((System.Windows.Controls.Button)(target));
                this.MergeButton.Click += new System.Windows.RoutedEventHandler(this.Merge);
                return;
            case 125:
                this.CompactButton = ((System.Windows.Controls.Button)(target));
                this.CompactButton.Click += new System.Windows.RoutedEventHandler(this.Optimize);
                return;
            case 126:
                this.BookmarkButton = ((System.Windows.Controls.Button)(target));
                this.BookmarkButton.Click += new System.Windows.RoutedEventHandler(this.Bookmarks);
                return;
            case 127:
                this.CompareButton = ((System.Windows.Controls.Button)(target));
                this.CompareButton.Click += new System.Windows.RoutedEventHandler(this.Compare);
                return;
            case 128:
                this.InfoButton = ((System.Windows.Controls.Button)(target));
                this.InfoButton.Click += new System.Windows.RoutedEventHandler(this.ShowProperties);
                return;
            case 129:
                this.CheckForUpdatesButton = ((System.Windows.Controls.Button)(target));
                this.CheckForUpdatesButton.Click += new System.Windows.RoutedEventHandler(this.CheckForUpdates);
                return;
            case 130:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowserIntegration);
                return;
            case 131:
                this.WordButton = ((System.Windows.Controls.Button)(target));
                this.WordButton.Click += new System.Windows.RoutedEventHandler(this.ExportOffice);
                return;
            case 132:
                this.ExcelButton = ((System.Windows.Controls.Button)(target));
                this.ExcelButton.Click += new System.Windows.RoutedEventHandler(this.ExportOffice);
                return;
            case 133:
                this.ExcelTableButton = ((System.Windows.Controls.Button)(target));
                this.ExcelTableButton.Click += new System.Windows.RoutedEventHandler(this.ExtractExcelTable);
                return;
            case 134:
                this.PowerPointButton = ((System.Windows.Controls.Button)(target));
                this.PowerPointButton.Click += new System.Windows.RoutedEventHandler(this.ExportOffice);
                return;
            case 135:
                this.PdfAButton = ((System.Windows.Controls.Button)(target));
                this.PdfAButton.Click += new System.Windows.RoutedEventHandler(this.ExportArchive);
                return;
            case 136:
                this.AccessibleButton = ((System.Windows.Controls.Button)(target));
                this.AccessibleButton.Click += new System.Windows.RoutedEventHandler(this.ExportAccessible);
                return;
            case 137:
                this.PngAllButton = ((System.Windows.Controls.Button)(target));
                this.PngAllButton.Click += new System.Windows.RoutedEventHandler(this.ExportAllImages);
                return;
            case 138:
                this.PngAllLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 139:
                this.StraightenButton = ((System.Windows.Controls.Button)(target));
                this.StraightenButton.Click += new System.Windows.RoutedEventHandler(this.StraightenPages);
                return;
            case 140:
                this.StraightenLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 141:
                this.InsertPagesButton = ((System.Windows.Controls.Button)(target));
                this.InsertPagesButton.Click += new System.Windows.RoutedEventHandler(this.InsertPagesClick);
                return;
            case 142:
                this.InsertPagesLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 143:
                this.ReplacePagesButton = ((System.Windows.Controls.Button)(target));
                this.ReplacePagesButton.Click += new System.Windows.RoutedEventHandler(this.ReplacePagesClick);
                return;
            case 144:
                this.ReplacePagesLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 145:
                this.SplitButton = ((System.Windows.Controls.Button)(target));
                this.SplitButton.Click += new System.Windows.RoutedEventHandler(this.SplitPages);
                return;
            case 146:
                this.ExtractButton = ((System.Windows.Controls.Button)(target));
                this.ExtractButton.Click += new System.Windows.RoutedEventHandler(this.Extract);
                return;
            case 147:
                this.ExtractPagesLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 148:
                this.CropButton = ((System.Windows.Controls.Button)(target));
                this.CropButton.Click += new System.Windows.RoutedEventHandler(this.CropPage);
                return;
            case 149:
                this.WatermarkButton = ((System.Windows.Controls.Button)(target));
                this.WatermarkButton.Click += new System.Windows.RoutedEventHandler(this.Watermark);
                return;
            case 150:
                this.WatermarkLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 151:
                this.NumberButton = ((System.Windows.Controls.Button)(target));
                this.NumberButton.Click += new System.Windows.RoutedEventHandler(this.PageNumbers);
                return;
            case 152:
                this.NumberLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 153:
                this.HeaderFooterButton = ((System.Windows.Controls.Button)(target));
                this.HeaderFooterButton.Click += new System.Windows.RoutedEventHandler(this.HeaderFooter);
                return;
            case 154:
                this.UnderlineButton = ((System.Windows.Controls.Button)(target));
                this.UnderlineButton.Click += new System.Windows.RoutedEventHandler(this.UnderlineText);
                return;
            case 155:
                this.StrikeButton = ((System.Windows.Controls.Button)(target));
                this.StrikeButton.Click += new System.Windows.RoutedEventHandler(this.StrikeText);
                return;
            case 156:
                this.ListNotesButton = ((System.Windows.Controls.Button)(target));
                this.ListNotesButton.Click += new System.Windows.RoutedEventHandler(this.ListNotes);
                return;
            case 157:
                this.RestoreDocumentButton = ((System.Windows.Controls.Button)(target));
                this.RestoreDocumentButton.Click += new System.Windows.RoutedEventHandler(this.RestoreDocumentClick);
                return;
            case 158:
                this.PageToneButton = ((System.Windows.Controls.Button)(target));
                this.PageToneButton.Click += new System.Windows.RoutedEventHandler(this.AdjustPageClick);
                return;
            case 159:
                this.AdjustPagePanel = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 160:
                this.AdjustPageLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 161:
                this.BrightnessSlider = ((System.Windows.Controls.Slider)(target));
                this.BrightnessSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.AdjustToneChanged);
                return;
            case 162:
                this.ContrastSlider = ((System.Windows.Controls.Slider)(target));
                this.ContrastSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.AdjustToneChanged);
                return;
            case 163:
                this.SaturationSlider = ((System.Windows.Controls.Slider)(target));
                this.SaturationSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.AdjustToneChanged);
                return;
            case 164:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyPageTone);
                return;
            case 165:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyDocumentTone);
                return;
            case 166:
                this.RecognizeFormButton = ((System.Windows.Controls.Button)(target));
                this.RecognizeFormButton.Click += new System.Windows.RoutedEventHandler(this.PrepareRecognizedForm);
                return;
            case 167:
                this.FormCreateButton = ((System.Windows.Controls.Button)(target));
                this.FormCreateButton.Click += new System.Windows.RoutedEventHandler(this.CreateField);
                return;
            case 168:
                this.FormFlattenButton = ((System.Windows.Controls.Button)(target));
                this.FormFlattenButton.Click += new System.Windows.RoutedEventHandler(this.FlattenForm);
                return;
            case 169:
                this.ProtectButton = ((System.Windows.Controls.Button)(target));
                this.ProtectButton.Click += new System.Windows.RoutedEventHandler(this.ProtectPdf);
                return;
            case 170:
                this.UnlockButton = ((System.Windows.Controls.Button)(target));
                this.UnlockButton.Click += new System.Windows.RoutedEventHandler(this.UnlockPdf);
                return;
            case 171:
                this.VerifyButton = ((System.Windows.Controls.Button)(target));
                this.VerifyButton.Click += new System.Windows.RoutedEventHandler(this.VerifyPdf);
                return;
            case 172:
                this.CommandSplitter = ((System.Windows.Controls.GridSplitter)(target));
                return;
            case 173:
                this.Rail = ((System.Windows.Controls.Border)(target));
                return;
            case 174:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.InsertPagesClick);
                return;
            case 175:
                this.Pages = ((System.Windows.Controls.ListBox)(target));
                this.Pages.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SelectPage);
                this.Pages.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.PageDragStart);
                this.Pages.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(this.PageDragMove);
                this.Pages.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.PageDragEnd);
                this.Pages.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SelectContextPage);
                this.Pages.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.PageContextOpening);
                this.Pages.DragOver += new System.Windows.DragEventHandler(this.PageDragOver);
                this.Pages.DragLeave += new System.Windows.DragEventHandler(this.PageDragLeave);
                this.Pages.Drop += new System.Windows.DragEventHandler(this.PageDrop);
                return;
            case 176:
                this.PageContextTitle = ((System.Windows.Controls.MenuItem)(target));
                return;
            case 177:
                this.CopyPagesMenu = ((System.Windows.Controls.MenuItem)(target));
                this.CopyPagesMenu.Click += new System.Windows.RoutedEventHandler(this.CopyPages);
                return;
            case 178:
                this.PastePagesMenu = ((System.Windows.Controls.MenuItem)(target));
                this.PastePagesMenu.Click += new System.Windows.RoutedEventHandler(this.PastePages);
                return;
            case 179:
                this.ExtractPagesMenu = ((System.Windows.Controls.MenuItem)(target));
                this.ExtractPagesMenu.Click += new System.Windows.RoutedEventHandler(this.Extract);
                return;
            case 180:
                this.StraightenPagesMenu = ((System.Windows.Controls.MenuItem)(target));
                this.StraightenPagesMenu.Click += new System.Windows.RoutedEventHandler(this.StraightenPages);
                return;
            case 181:
                this.PngPageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.PngPageMenu.Click += new System.Windows.RoutedEventHandler(this.ExportImage);
                return;
            case 182:
                this.SplitPageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.SplitPageMenu.Click += new System.Windows.RoutedEventHandler(this.SplitPageClick);
                return;
            case 183:
                this.RestorePageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.RestorePageMenu.Click += new System.Windows.RoutedEventHandler(this.RestorePageClick);
                return;
            case 184:
                this.DeletePagesMenu = ((System.Windows.Controls.MenuItem)(target));
                this.DeletePagesMenu.Click += new System.Windows.RoutedEventHandler(this.DeletePage);
                return;
            case 187:
                this.StructuredViewer = ((System.Windows.Controls.Grid)(target));
                return;
            case 188:
                this.StructuredXmlText = ((System.Windows.Controls.TextBox)(target));
                return;
            case 189:
                this.StructuredBrowserHost = ((System.Windows.Controls.ContentControl)(target));
                return;
            case 190:
                this.StructuredUnsupported = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 191:
                this.Viewport = ((System.Windows.Controls.ScrollViewer)(target));
                this.Viewport.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.BeginDocumentPan);
                this.Viewport.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(this.DragDocumentPan);
                this.Viewport.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.EndDocumentPan);
                this.Viewport.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.DocumentPanCaptureLost);
                this.Viewport.SizeChanged += new System.Windows.SizeChangedEventHandler(this.ViewportResized);
                this.Viewport.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.ScrollDocument);
                return;
            case 192:
                this.Sheet = ((System.Windows.Controls.Border)(target));
                return;
            case 193:
                this.Preview = ((System.Windows.Controls.Image)(target));
                this.Preview.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.PageClicked);
                this.Preview.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.PreviewContextOpening);
                this.Preview.MouseMove += new System.Windows.Input.MouseEventHandler(this.DragOnPage);
                this.Preview.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.EndPageDrag);
                this.Preview.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.PreviewCaptureLost);
                return;
            case 194:
                this.ReadCopyMenu = ((System.Windows.Controls.MenuItem)(target));
                this.ReadCopyMenu.Click += new System.Windows.RoutedEventHandler(this.CopyReadingText);
                return;
            case 195:
                this.ReadEditMenu = ((System.Windows.Controls.MenuItem)(target));
                this.ReadEditMenu.Click += new System.Windows.RoutedEventHandler(this.EditSelectedLines);
                return;
            case 196:
                this.CopyImageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.CopyImageMenu.Click += new System.Windows.RoutedEventHandler(this.CopyContextImage);
                return;
            case 197:
                this.SaveImageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.SaveImageMenu.Click += new System.Windows.RoutedEventHandler(this.SaveContextImage);
                return;
            case 198:
                this.EditImageMenu = ((System.Windows.Controls.MenuItem)(target));
                this.EditImageMenu.Click += new System.Windows.RoutedEventHandler(this.EditContextImage);
                return;
            case 199:
                this.EditParagraphMenu = ((System.Windows.Controls.MenuItem)(target));
                this.EditParagraphMenu.Click += new System.Windows.RoutedEventHandler(this.EditParagraph);
                return;
            case 200:
                this.MoveTextMenu = ((System.Windows.Controls.MenuItem)(target));
                this.MoveTextMenu.Click += new System.Windows.RoutedEventHandler(this.MoveContextText);
                return;
            case 201:
                this.AddLinkMenu = ((System.Windows.Controls.MenuItem)(target));
                this.AddLinkMenu.Click += new System.Windows.RoutedEventHandler(this.AddLink);
                return;
            case 202:
                this.RemoveHighlightMenu = ((System.Windows.Controls.MenuItem)(target));
                this.RemoveHighlightMenu.Click += new System.Windows.RoutedEventHandler(this.RemoveHighlight);
                return;
            case 203:
                this.ReadingSelectionLayer = ((System.Windows.Controls.Canvas)(target));
                return;
            case 204:
                this.Highlights = ((System.Windows.Controls.Canvas)(target));
                return;
            case 205:
                this.TextHighlightLayer = ((System.Windows.Controls.Canvas)(target));
                return;
            case 206:
                this.PageElementLayer = ((System.Windows.Controls.Canvas)(target));
                return;
            case 207:
                this.DraftLayer = ((System.Windows.Controls.Canvas)(target));
                return;
            case 208:
                this.DraftBox = ((System.Windows.Controls.Border)(target));
                return;
            case 209:
                this.DraftText = ((System.Windows.Controls.RichTextBox)(target));
                this.DraftText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.DraftContentChanged);
                return;
            case 210:
                this.TextResizeRight = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.TextResizeRight.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeTextDraft);
                return;
            case 211:
                this.TextResizeBottom = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.TextResizeBottom.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeTextDraft);
                return;
            case 212:
                this.TextResizeCorner = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.TextResizeCorner.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeTextDraft);
                return;
            case 213:
                this.FormDraftBox = ((System.Windows.Controls.Grid)(target));
                return;
            case 214:
                this.FieldDraftLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 215:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.MoveFieldDraft);
                return;
            case 216:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 217:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 218:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 219:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 220:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 221:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 222:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 223:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeFieldDraft);
                return;
            case 224:
                this.ImageBox = ((System.Windows.Controls.Grid)(target));
                return;
            case 225:
                this.ImageBoxRotation = ((System.Windows.Media.RotateTransform)(target));
                return;
            case 226:
                this.ImageGhost = ((System.Windows.Controls.Image)(target));
                return;
            case 227:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.MoveImageDraft);
                return;
            case 228:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 229:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 230:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 231:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 232:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 233:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 234:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 235:
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageDrag);
                ((System.Windows.Controls.Primitives.Thumb)(target)).DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.ResizeImageDraft);
                return;
            case 236:
                this.ImageRotationOverlay = ((System.Windows.Controls.Canvas)(target));
                return;
            case 237:
                this.ImageRotationStem = ((System.Windows.Shapes.Line)(target));
                return;
            case 238:
                this.LineStartGrip = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.LineStartGrip.DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartLineEndpoint);
                this.LineStartGrip.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.MoveLineEndpoint);
                return;
            case 239:
                this.LineEndGrip = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.LineEndGrip.DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartLineEndpoint);
                this.LineEndGrip.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.MoveLineEndpoint);
                return;
            case 240:
                this.ImageRotationHandle = ((System.Windows.Controls.Primitives.Thumb)(target));
                this.ImageRotationHandle.DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.StartImageRotation);
                this.ImageRotationHandle.DragDelta += new System.Windows.Controls.Primitives.DragDeltaEventHandler(this.RotateImageDraft);
                this.ImageRotationHandle.DragCompleted += new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.FinishImageRotation);
                return;
            case 241:
                this.Welcome = ((System.Windows.Controls.Border)(target));
                return;
            case 242:
                this.WelcomeTrialCard = ((System.Windows.Controls.Border)(target));
                return;
            case 243:
                this.WelcomeTrialButton = ((System.Windows.Controls.Button)(target));
                this.WelcomeTrialButton.Click += new System.Windows.RoutedEventHandler(this.StartPublicTrial);
                return;
            case 244:
                this.WelcomeLicenseCodeButton = ((System.Windows.Controls.Button)(target));
                this.WelcomeLicenseCodeButton.Click += new System.Windows.RoutedEventHandler(this.EnterLicenseCode);
                return;
            case 245:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ContinueInReader);
                return;
            case 246:
                this.WelcomeOpenButton = ((System.Windows.Controls.Button)(target));
                this.WelcomeOpenButton.Click += new System.Windows.RoutedEventHandler(this.Open);
                return;
            case 247:
                this.WelcomeCreateButton = ((System.Windows.Controls.Button)(target));
                this.WelcomeCreateButton.Click += new System.Windows.RoutedEventHandler(this.CreateFromFiles);
                return;
            case 248:
                this.CancelButton = ((System.Windows.Controls.Button)(target));
                this.CancelButton.Click += new System.Windows.RoutedEventHandler(this.Cancel);
                return;
            case 249:
                this.PageCountLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 250:
                this.Status = ((System.Windows.Controls.TextBlock)(target));
                return;
        }
        this._contentLoaded = true;
    }
}
}
