#nullable enable

using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using PraxismanagerV2.Views.Controls;
using WpfTextBox = Wpf.Ui.Controls.TextBox;
using WpfButton = Wpf.Ui.Controls.Button;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : Wpf.Ui.Controls.FluentWindow
    {
        #region Kopfbereich

        /// <summary>
        /// Every control field starts as a fresh instance, so it is never null, but it shows
        /// nothing until it is placed in the visual tree.
        /// </summary>
        internal Grid WindowRootGrid = new();
        internal TextBlock PatientInitialsText = new();
        internal TextBlock PatientNameText = new();
        internal TextBlock PatientKnText = new();
        internal TextBlock PatientInsuranceText = new();
        internal Button BtnQuickSwitchPatient = new();
        internal Popup PopupQuickSwitchPatient = new();
        internal WpfTextBox TxtQuickSwitchSearch = new();
        internal ListBox LstQuickSwitchPatients = new();
        internal Border HeaderCaveBadge = new();
        internal TextBlock HeaderCaveText = new();
        internal TextBlock PatientSubInfoText = new();
        internal Border LayoutModeSwitcherBorder = new();
        internal Button BtnLayoutLeftFull = new();
        internal TextBlock TxtLayoutLeftFull = new();
        internal Button BtnLayoutSplit = new();
        internal TextBlock TxtLayoutSplit = new();
        internal Button BtnLayoutRightFull = new();
        internal TextBlock TxtLayoutRightFull = new();
        internal Button BtnSessionPassCard = new();
        internal TextBlock TxtSessionPassCardLabel = new();
        internal Button BtnTabletMirror = new();
        internal Ellipse MirrorStatusDot = new();
        internal TextBlock MirrorButtonText = new();

        #endregion

        #region Linker Bereich

        internal Grid SplitMainGrid = new();
        internal ColumnDefinition LeftPaneColumn = new();
        internal ColumnDefinition SplitterColumn = new();
        internal ColumnDefinition RightPaneColumn = new();
        internal Border LeftPaneBorder = new();
        internal Border LeftTabHeaderBorder = new();
        internal Button TabBtnSpickzettel = new();
        internal Button TabBtnAnamnese = new();
        internal Button TabBtnNaturaTrack = new();
        internal Button TabBtnDoku = new();
        internal TextBlock TabBtnDokuText = new();
        internal Button TabBtnNotizen = new();
        internal TextBlock TabBtnNotizenText = new();
        internal Button TabBtnDokumente = new();
        internal TextBlock TabBtnDokumenteText = new();
        internal Button TabBtnBegleiter = new();
        internal Button BtnToggleLeftFullscreen = new();
        internal TextBlock TxtToggleLeftFullscreenIcon = new();
        internal TextBlock TxtToggleLeftFullscreenLabel = new();

        // Spickzettel
        internal ScrollViewer PanelSpickzettel = new();
        internal Border SpickzettelCaveBorder = new();
        internal SelectableTextBlock SpickzettelCaveText = new();
        internal Button BtnEditMainComplaint = new();
        internal StackPanel SpickzettelComplaintReadPanel = new();
        internal SelectableTextBlock SpickzettelMainComplaintText = new();
        internal SelectableTextBlock SpickzettelSecComplaintText = new();
        internal Border SpickzettelComplaintEditPanel = new();
        internal WpfTextBox TxtEditHauptbeschwerde = new();
        internal WpfTextBox TxtEditNebenbeschwerde = new();
        internal Button BtnCancelMainComplaint = new();
        internal Button BtnSaveMainComplaint = new();
        internal TextBlock SpickzettelTodoCountText = new();
        internal ItemsControl SpickzettelTodosItemsControl = new();
        internal TextBlock SpickzettelNoTodosText = new();
        internal WpfTextBox TxtQuickTodo = new();
        internal Button BtnAddQuickTodo = new();
        internal Button BtnQuickAddMedToggle = new();
        internal Button BtnOpenRezeptFromSession = new();
        internal Border SpickzettelMedEditPanel = new();
        internal TextBlock SpickzettelMedEditHeader = new();
        internal WpfTextBox TxtQuickMedPraeparat = new();
        internal Border QuickMedSuggestionsBorder = new();
        internal ListBox LstQuickMedSuggestions = new();
        internal WpfTextBox TxtQuickMedDosierung = new();
        internal WpfTextBox TxtQuickMedBemerkung = new();
        internal CheckBox ChkQuickMedEigen = new();
        internal Button BtnCancelQuickMed = new();
        internal Button BtnSaveQuickMed = new();
        internal ItemsControl SpickzettelMedsItemsControl = new();
        internal TextBlock SpickzettelNoMedsText = new();
        internal Button BtnSpickzettelCopyAllLabs = new();
        internal ItemsControl SpickzettelLabsItemsControl = new();
        internal TextBlock SpickzettelNoLabsText = new();
        internal TextBlock SpickzettelLastDokuHeader = new();
        internal Button BtnSpickzettelCopyLastDoku = new();
        internal TextBlock SpickzettelLastDokuText = new();

        // Anamnese
        internal Grid PanelAnamnese = new();
        internal ComboBox CmbAnamneseSelect = new();
        internal WpfTextBox TxtAnamneseSearch = new();
        internal CheckBox ChkAnamneseOnlyAnswered = new();
        internal CheckBox ChkAnamneseShowStatusQuo = new();
        internal TextBlock AnamneseEmptyHintText = new();
        internal ItemsControl AnamneseCategoriesItemsControl = new();

        // NaturaTrack
        internal Grid PanelNaturaTrack = new();
        internal WpfTextBox TxtQuickTlAge = new();
        internal WpfTextBox TxtQuickTlYear = new();
        internal WpfTextBox TxtQuickTlEvent = new();
        internal Button BtnAddQuickTimelineEvent = new();
        internal ToggleButton TogglePsyche = new();
        internal ToggleButton TogglePhysical = new();
        internal ToggleButton ToggleOp = new();
        internal ToggleButton ToggleHormone = new();
        internal ToggleButton ToggleToxin = new();
        internal ToggleButton ToggleLifestyle = new();
        internal ScrollViewer TimelineScrollViewer = new();
        internal ItemsControl VisualTimelineItemsControl = new();
        internal Border NaturaTrackPhasesSection = new();
        internal ItemsControl NaturaTrackPhasesItemsControl = new();
        internal TextBlock NaturaTrackEmptyHintText = new();
        internal ItemsControl NaturaTrackEventsItemsControl = new();

        // Doku & Notizen
        internal Grid PanelDoku = new();
        internal WpfTextBox TxtDokuSearch = new();
        internal TextBlock DokuEmptyHintText = new();
        internal ItemsControl PastDokusItemsControl = new();
        internal Grid PanelNotizen = new();
        internal WpfTextBox TxtNotesSearch = new();
        internal TextBlock NotesEmptyHintText = new();
        internal ItemsControl PastNotesItemsControl = new();

        // Dokumente
        internal Grid PanelDokumente = new();
        internal Grid DokumenteListContainer = new();
        internal WpfTextBox TxtDokumenteSearch = new();
        internal ItemsControl SessionDocColorChipsItemsControl = new();
        internal TextBlock DokumenteEmptyHintText = new();
        internal ItemsControl PatientDocumentsItemsControl = new();
        internal Grid DokumenteInlinePreviewContainer = new();
        internal Button BtnCloseInlineDocPreview = new();
        internal Button BtnPreviewDocColorDot = new();
        internal Ellipse PreviewDocColorDotEllipse = new();
        internal TextBlock TxtInlinePreviewTitle = new();
        internal TextBlock TxtInlinePreviewPageInfo = new();
        internal Button BtnInlineZoomOut = new();
        internal Button BtnInlineZoomReset = new();
        internal Button BtnInlineZoomIn = new();
        internal Button BtnInlineOpenExternal = new();
        internal Button BtnInlineCopyDocRef = new();
        internal ScrollViewer InlinePreviewScrollViewer = new();
        internal ItemsControl InlinePreviewPagesItemsControl = new();
        internal Border InlinePreviewLoadingPanel = new();
        internal Border InlinePreviewFallbackPanel = new();
        internal TextBlock TxtInlinePreviewFallbackMessage = new();
        internal Button BtnInlineOpenExternalFallback = new();

        // Begleiter
        internal ScrollViewer PanelBegleiter = new();
        internal TextBlock BegleiterTitleText = new();
        internal TextBlock BegleiterKpiText = new();
        internal Button BtnSyncBegleiterNow = new();
        internal Border BegleiterTrendsCard = new();
        internal Button BtnBegleiterCopyAllTrends = new();
        internal ItemsControl BegleiterTrendsItemsControl = new();
        internal Border BegleiterDiaryCard = new();
        internal ItemsControl BegleiterDiaryItemsControl = new();

        internal GridSplitter MainGridSplitter = new();

        #endregion

        #region Rechter Bereich — Behandlungsblatt & Abrechnung

        internal Border RightPaneBorder = new();
        internal Border SheetLiveSyncBadge = new();
        internal TextBlock SheetLiveSyncText = new();
        internal DatePicker TreatmentDatePicker = new();
        internal Button BtnToggleRightFullscreen = new();
        internal TextBlock TxtToggleRightFullscreenIcon = new();
        internal TextBlock TxtToggleRightFullscreenLabel = new();
        internal Button BtnFormatBold = new();
        internal Button BtnFormatItalic = new();
        internal Button BtnFormatBullet = new();
        internal Button BtnOpenBodyMap = new();
        internal TextBlock TxtBodyMapButtonLabel = new();
        internal Button BtnDictateSheet = new();
        internal TextBlock TxtDictateIcon = new();
        internal TextBlock TxtDictateLabel = new();
        internal Button BtnClearSheet = new();
        internal Button BtnInsertHeading1 = new();
        internal Button BtnInsertHeading2 = new();
        internal Button BtnInsertHeading3 = new();
        internal Button BtnInsertHeading4 = new();
        internal RichTextBox TxtTreatmentSheet = new();
        internal MenuItem MenuFormatBold = new();
        internal MenuItem MenuFormatItalic = new();
        internal MenuItem MenuFormatBullet = new();
        internal TextBlock SheetPlaceholderText = new();

        internal Expander BillingExpander = new();
        internal Border BillingSummaryBadge = new();
        internal TextBlock BillingSummaryBadgeText = new();
        internal IcdSearchControl IcdDiagSearchControl = new();
        internal ComboBox CmbDiagnoseCertainty = new();
        internal WpfTextBox TxtSessionDiagnose = new();
        internal Button BtnApplyDiagCertainty1 = new();
        internal Button BtnApplyDiagCertainty2 = new();
        internal Button BtnApplyDiagCertainty3 = new();
        internal Button BtnApplyDiagCertainty4 = new();
        internal WpfTextBox TxtGebuehQuickSearch = new();
        internal Button BtnAddCustomPosition = new();
        internal Button BtnInsertBillingIntoSheet = new();
        internal Button BtnCalcWegegeld = new();
        internal Border GebuehSuggestionsBorder = new();
        internal ListBox LstGebuehSuggestions = new();
        internal ItemsControl ServicePositionsItemsControl = new();
        internal TextBlock TxtBillingTotal = new();

        internal Border RightBottomActionBorder = new();
        internal TextBlock SheetStatusText = new();
        internal TextBlock SheetSaveFeedbackText = new();
        internal Button BtnSaveDraft = new();
        internal Button BtnConvertToNote = new();
        internal Button BtnFinishAndInvoice = new();
        internal Button BtnConvertToDoku = new();

        #endregion

        #region Tablet-Spiegelung & Tour

        internal Grid TabletMirrorOverlay = new();
        internal Border TabletMirrorDialogCard = new();
        internal WpfButton BtnCloseTabletOverlay = new();
        internal Image QrCodeImage = new();
        internal ComboBox CmbLocalIps = new();
        internal Border OverlayConnectionBadge = new();
        internal TextBlock OverlayConnectionStatusText = new();
        internal TextBlock TxtMirrorUrl = new();
        internal Button BtnCopyMirrorUrl = new();
        internal Button BtnOpenFirewallPort = new();
        internal Button BtnRegenerateQrToken = new();
        internal Button BtnStopMirrorServer = new();
        internal Button BtnCloseTabletOverlayFooter = new();

        internal Canvas TreatmentTourOverlay = new();
        /// <summary>
        /// This is written out in full because Path alone could also mean System.IO.Path, which the
        /// .NET 8 implicit usings can bring into scope.
        /// </summary>
        internal System.Windows.Shapes.Path TreatmentTourDimPath = new();
        internal Border TreatmentTourHighlightRing = new();
        internal Border TreatmentTourBubble = new();

        #endregion

        /// <summary>
        /// Handlers attach to whatever control instances these fields hold when this runs. Code
        /// that puts other instances into the fields must do so before this call, or the new
        /// instances get no handlers. Calling this twice attaches every handler twice.
        /// </summary>
        private void ConnectLayoutEvents()
        {
            // PreviewKeyDown tunnels down from the window, so this handler sees every key before
            // the focused control does, and before TxtTreatmentSheet_PreviewKeyDown. Marking a key
            // handled here hides it from the sheet and from every KeyDown handler further down.
            PreviewKeyDown += Window_PreviewKeyDown;
            // Closing is raised before the window closes and can be cancelled through its event
            // arguments.
            Closing += Window_Closing;

            BtnQuickSwitchPatient.Click += BtnQuickSwitchPatient_Click;
            TxtQuickSwitchSearch.TextChanged += TxtQuickSwitchSearch_TextChanged;
            // PreviewKeyDown is used because the TextBox consumes keys such as the arrow keys
            // itself, and a KeyDown handler would never see them.
            TxtQuickSwitchSearch.PreviewKeyDown += TxtQuickSwitchSearch_PreviewKeyDown;
            // SelectionChanged also fires when the selection is cleared, for example when the
            // items are replaced, so the handler can see a null SelectedItem.
            LstQuickSwitchPatients.SelectionChanged += LstQuickSwitchPatients_SelectionChanged;
            BtnLayoutLeftFull.Click += BtnLayoutLeftFull_Click;
            BtnLayoutSplit.Click += BtnLayoutSplit_Click;
            BtnLayoutRightFull.Click += BtnLayoutRightFull_Click;
            BtnSessionPassCard.Click += BtnSessionPassCard_Click;
            BtnTabletMirror.Click += BtnTabletMirror_Click;

            // All seven tabs share one handler, which must tell them apart by sender. A new tab
            // needs a branch there as well as a line here.
            TabBtnSpickzettel.Click += LeftTabButton_Click;
            TabBtnAnamnese.Click += LeftTabButton_Click;
            TabBtnNaturaTrack.Click += LeftTabButton_Click;
            TabBtnDoku.Click += LeftTabButton_Click;
            TabBtnNotizen.Click += LeftTabButton_Click;
            TabBtnDokumente.Click += LeftTabButton_Click;
            TabBtnBegleiter.Click += LeftTabButton_Click;
            BtnToggleLeftFullscreen.Click += BtnToggleLeftFullscreen_Click;

            BtnEditMainComplaint.Click += BtnEditMainComplaint_Click;
            // These boxes listen on KeyDown, so they only get keys the TextBox leaves unhandled,
            // such as Enter in a single-line box.
            TxtEditHauptbeschwerde.KeyDown += TxtEditComplaint_KeyDown;
            TxtEditNebenbeschwerde.KeyDown += TxtEditComplaint_KeyDown;
            BtnCancelMainComplaint.Click += BtnCancelMainComplaint_Click;
            BtnSaveMainComplaint.Click += BtnSaveMainComplaint_Click;
            TxtQuickTodo.KeyDown += TxtQuickTodo_KeyDown;
            BtnAddQuickTodo.Click += BtnAddQuickTodo_Click;
            BtnQuickAddMedToggle.Click += BtnQuickAddMedToggle_Click;
            BtnOpenRezeptFromSession.Click += BtnOpenRezeptFromSession_Click;
            TxtQuickMedPraeparat.TextChanged += TxtQuickMedPraeparat_TextChanged;
            TxtQuickMedPraeparat.KeyDown += TxtQuickMed_KeyDown;
            LstQuickMedSuggestions.SelectionChanged += LstQuickMedSuggestions_SelectionChanged;
            TxtQuickMedDosierung.KeyDown += TxtQuickMed_KeyDown;
            TxtQuickMedBemerkung.KeyDown += TxtQuickMed_KeyDown;
            BtnCancelQuickMed.Click += BtnCancelQuickMed_Click;
            BtnSaveQuickMed.Click += BtnSaveQuickMed_Click;
            // The labs copy, the document reference copy and the trends copy share this handler,
            // so it must pick the snippet by sender.
            BtnSpickzettelCopyAllLabs.Click += BtnCopySnippetToSheet_Click;
            BtnSpickzettelCopyLastDoku.Click += BtnSpickzettelCopyLastDoku_Click;

            CmbAnamneseSelect.SelectionChanged += CmbAnamneseSelect_SelectionChanged;
            TxtAnamneseSearch.TextChanged += TxtAnamneseSearch_TextChanged;
            // Click, unlike Checked and Unchecked, is raised only when the user toggles the box,
            // so setting IsChecked from code does not rerun the filter. Both boxes share this
            // handler, so it has to apply both settings together whichever box was clicked.
            ChkAnamneseOnlyAnswered.Click += ChkAnamneseOnlyAnswered_Click;
            ChkAnamneseShowStatusQuo.Click += ChkAnamneseOnlyAnswered_Click;

            TxtQuickTlEvent.KeyDown += TxtQuickTlEvent_KeyDown;
            BtnAddQuickTimelineEvent.Click += BtnAddQuickTimelineEvent_Click;
            // PreviewMouseWheel runs before the ScrollViewer's own wheel handling, so the handler
            // can replace the default vertical scroll by setting Handled.
            TimelineScrollViewer.PreviewMouseWheel += TimelineScrollViewer_PreviewMouseWheel;

            TxtDokuSearch.TextChanged += TxtDokuSearch_TextChanged;
            TxtNotesSearch.TextChanged += TxtNotesSearch_TextChanged;
            TxtDokumenteSearch.TextChanged += TxtDokumenteSearch_TextChanged;
            BtnCloseInlineDocPreview.Click += BtnCloseInlineDocPreview_Click;
            BtnPreviewDocColorDot.Click += BtnPreviewDocColorDot_Click;
            BtnInlineZoomOut.Click += BtnInlineZoomOut_Click;
            BtnInlineZoomReset.Click += BtnInlineZoomReset_Click;
            BtnInlineZoomIn.Click += BtnInlineZoomIn_Click;
            BtnInlineOpenExternal.Click += BtnInlineOpenExternal_Click;
            BtnInlineCopyDocRef.Click += BtnCopySnippetToSheet_Click;
            // This also runs before the ScrollViewer scrolls. SizeChanged fires on every size
            // change, possibly many times during one resize.
            InlinePreviewScrollViewer.PreviewMouseWheel += InlinePreviewScrollViewer_PreviewMouseWheel;
            InlinePreviewScrollViewer.SizeChanged += InlinePreviewScrollViewer_SizeChanged;
            // The fallback button reuses the toolbar handler, so both ways of opening a document
            // externally behave the same.
            BtnInlineOpenExternalFallback.Click += BtnInlineOpenExternal_Click;

            BtnSyncBegleiterNow.Click += BtnSyncBegleiterNow_Click;
            BtnBegleiterCopyAllTrends.Click += BtnCopySnippetToSheet_Click;

            // SelectedDateChanged also fires when SelectedDate is set from code, so setting the
            // date while loading runs this handler too.
            TreatmentDatePicker.SelectedDateChanged += TreatmentDatePicker_SelectedDateChanged;
            BtnToggleRightFullscreen.Click += BtnToggleRightFullscreen_Click;
            BtnFormatBold.Click += BtnFormatBold_Click;
            BtnFormatItalic.Click += BtnFormatItalic_Click;
            BtnFormatBullet.Click += BtnFormatBullet_Click;
            BtnOpenBodyMap.Click += BtnOpenBodyMap_Click;
            BtnDictateSheet.Click += BtnDictateSheet_Click;
            BtnClearSheet.Click += BtnClearSheet_Click;
            // The four heading buttons share one handler, which has to take the heading level from
            // the sender.
            BtnInsertHeading1.Click += BtnInsertHeading_Click;
            BtnInsertHeading2.Click += BtnInsertHeading_Click;
            BtnInsertHeading3.Click += BtnInsertHeading_Click;
            BtnInsertHeading4.Click += BtnInsertHeading_Click;
            TxtTreatmentSheet.PreviewKeyDown += TxtTreatmentSheet_PreviewKeyDown;
            TxtTreatmentSheet.PreviewMouseLeftButtonDown += TxtTreatmentSheet_PreviewMouseLeftButtonDown;
            TxtTreatmentSheet.SelectionChanged += TxtTreatmentSheet_SelectionChanged;
            // On a RichTextBox, TextChanged fires for any change to the document, including
            // formatting changes and changes made from code.
            TxtTreatmentSheet.TextChanged += TxtTreatmentSheet_TextChanged;
            // The context menu items reuse the toolbar handlers, so the handlers must not assume
            // the sender is a Button.
            MenuFormatBold.Click += BtnFormatBold_Click;
            MenuFormatItalic.Click += BtnFormatItalic_Click;
            MenuFormatBullet.Click += BtnFormatBullet_Click;

            TxtSessionDiagnose.TextChanged += TxtSessionDiagnose_TextChanged;
            // The four certainty buttons share one handler, which has to take the certainty from
            // the sender.
            BtnApplyDiagCertainty1.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty2.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty3.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty4.Click += BtnApplyDiagCertainty_Click;
            TxtGebuehQuickSearch.TextChanged += TxtGebuehQuickSearch_TextChanged;
            BtnAddCustomPosition.Click += BtnAddCustomPosition_Click;
            BtnInsertBillingIntoSheet.Click += BtnInsertBillingIntoSheet_Click;
            BtnCalcWegegeld.Click += BtnCalcWegegeld_Click;
            LstGebuehSuggestions.SelectionChanged += LstGebuehSuggestions_SelectionChanged;

            BtnSaveDraft.Click += BtnSaveDraft_Click;
            BtnConvertToNote.Click += BtnConvertToNote_Click;
            BtnFinishAndInvoice.Click += BtnFinishAndInvoice_Click;
            BtnConvertToDoku.Click += BtnConvertToDoku_Click;

            // The card has its own handler apart from the overlay's. If the card sits inside the
            // overlay, a click on the card reaches the card handler first and then the overlay
            // handler, unless the card handler marks it handled.
            TabletMirrorOverlay.MouseLeftButtonDown += TabletMirrorOverlay_MouseLeftButtonDown;
            TabletMirrorDialogCard.MouseLeftButtonDown += TabletMirrorCard_MouseLeftButtonDown;
            // The header and footer close buttons share one handler, so both close the overlay the
            // same way.
            BtnCloseTabletOverlay.Click += BtnCloseTabletOverlay_Click;
            CmbLocalIps.SelectionChanged += CmbLocalIps_SelectionChanged;
            BtnCopyMirrorUrl.Click += BtnCopyMirrorUrl_Click;
            BtnOpenFirewallPort.Click += BtnOpenFirewallPort_Click;
            BtnRegenerateQrToken.Click += BtnRegenerateQrToken_Click;
            BtnStopMirrorServer.Click += BtnStopMirrorServer_Click;
            BtnCloseTabletOverlayFooter.Click += BtnCloseTabletOverlay_Click;
        }
    }
}
