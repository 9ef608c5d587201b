/*
 * Wires the treatment session window's controls to their handlers in one place, so every click,
 * key, text, selection, scroll and size event on the named elements is routed to a method of this
 * partial class. Several controls deliberately share one handler (left tab buttons, heading
 * buttons, diagnosis certainty buttons, snippet-copy buttons, the quick-medication boxes, format
 * buttons and their menu twins), and WPF passes the raised control as the sender. Subscription
 * uses +=, so each call to ConnectLayoutEvents attaches every handler again.
 */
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
        /// <summary>
        /// The named element fields are null until InitializeComponent has run, so this must be
        /// called after it or the first subscription throws a NullReferenceException. Calling it
        /// twice makes every handler fire twice per event.
        /// </summary>
        private void ConnectLayoutEvents()
        {
            // PreviewKeyDown tunnels from the window down, so Window_PreviewKeyDown sees each key
            // before the quick-switch search box and the treatment sheet get their own
            // PreviewKeyDown. If it marks the event handled, those later handlers do not run.
            PreviewKeyDown += Window_PreviewKeyDown;
            // Closing receives a CancelEventArgs, so the handler can set Cancel and keep the
            // window open.
            Closing += Window_Closing;

            // The quick patient switch is split across four handlers: the button, search text
            // changes, key previews in the search box and selection in the result list.
            BtnQuickSwitchPatient.Click += BtnQuickSwitchPatient_Click;
            TxtQuickSwitchSearch.TextChanged += TxtQuickSwitchSearch_TextChanged;
            TxtQuickSwitchSearch.PreviewKeyDown += TxtQuickSwitchSearch_PreviewKeyDown;
            LstQuickSwitchPatients.SelectionChanged += LstQuickSwitchPatients_SelectionChanged;
            BtnLayoutLeftFull.Click += BtnLayoutLeftFull_Click;
            BtnLayoutSplit.Click += BtnLayoutSplit_Click;
            BtnLayoutRightFull.Click += BtnLayoutRightFull_Click;
            BtnSessionPassCard.Click += BtnSessionPassCard_Click;
            BtnTabletMirror.Click += BtnTabletMirror_Click;

            // All seven left-side tab buttons share LeftTabButton_Click, so adding a tab means
            // subscribing its button here as well.
            TabBtnSpickzettel.Click += LeftTabButton_Click;
            TabBtnAnamnese.Click += LeftTabButton_Click;
            TabBtnNaturaTrack.Click += LeftTabButton_Click;
            TabBtnDoku.Click += LeftTabButton_Click;
            TabBtnNotizen.Click += LeftTabButton_Click;
            TabBtnDokumente.Click += LeftTabButton_Click;
            TabBtnBegleiter.Click += LeftTabButton_Click;
            BtnToggleLeftFullscreen.Click += BtnToggleLeftFullscreen_Click;

            // Both complaint edit boxes share TxtEditComplaint_KeyDown, which fires after the text
            // box has done its own key handling.
            BtnEditMainComplaint.Click += BtnEditMainComplaint_Click;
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
            // BtnCopySnippetToSheet_Click also serves the inline preview's copy-reference button
            // and the companion trend copy button further down, three senders in all.
            BtnSpickzettelCopyAllLabs.Click += BtnCopySnippetToSheet_Click;
            BtnSpickzettelCopyLastDoku.Click += BtnSpickzettelCopyLastDoku_Click;

            CmbAnamneseSelect.SelectionChanged += CmbAnamneseSelect_SelectionChanged;
            TxtAnamneseSearch.TextChanged += TxtAnamneseSearch_TextChanged;
            ChkAnamneseOnlyAnswered.Click += ChkAnamneseOnlyAnswered_Click;
            // The status-quo checkbox is deliberately routed to the same handler as the
            // only-answered filter, so either toggle runs the same refresh path.
            ChkAnamneseShowStatusQuo.Click += ChkAnamneseOnlyAnswered_Click;

            TxtQuickTlEvent.KeyDown += TxtQuickTlEvent_KeyDown;
            BtnAddQuickTimelineEvent.Click += BtnAddQuickTimelineEvent_Click;
            // PreviewMouseWheel tunnels, so this handler runs before the ScrollViewer scrolls and
            // can suppress the default scroll by marking the event handled.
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
            // Wheel and size changes of the inline preview reach their handlers alongside the zoom
            // buttons above. The fallback open-external button below shares the main button's
            // handler.
            InlinePreviewScrollViewer.PreviewMouseWheel += InlinePreviewScrollViewer_PreviewMouseWheel;
            InlinePreviewScrollViewer.SizeChanged += InlinePreviewScrollViewer_SizeChanged;
            BtnInlineOpenExternalFallback.Click += BtnInlineOpenExternal_Click;

            BtnSyncBegleiterNow.Click += BtnSyncBegleiterNow_Click;
            BtnBegleiterCopyAllTrends.Click += BtnCopySnippetToSheet_Click;

            TreatmentDatePicker.SelectedDateChanged += TreatmentDatePicker_SelectedDateChanged;
            BtnToggleRightFullscreen.Click += BtnToggleRightFullscreen_Click;
            BtnFormatBold.Click += BtnFormatBold_Click;
            BtnFormatItalic.Click += BtnFormatItalic_Click;
            BtnFormatBullet.Click += BtnFormatBullet_Click;
            BtnOpenBodyMap.Click += BtnOpenBodyMap_Click;
            BtnDictateSheet.Click += BtnDictateSheet_Click;
            BtnClearSheet.Click += BtnClearSheet_Click;
            // The four heading buttons share BtnInsertHeading_Click, which receives the clicked
            // button as sender.
            BtnInsertHeading1.Click += BtnInsertHeading_Click;
            BtnInsertHeading2.Click += BtnInsertHeading_Click;
            BtnInsertHeading3.Click += BtnInsertHeading_Click;
            BtnInsertHeading4.Click += BtnInsertHeading_Click;
            // The sheet gets a key preview, a mouse-down preview, selection changes and text
            // changes.
            TxtTreatmentSheet.PreviewKeyDown += TxtTreatmentSheet_PreviewKeyDown;
            TxtTreatmentSheet.PreviewMouseLeftButtonDown += TxtTreatmentSheet_PreviewMouseLeftButtonDown;
            TxtTreatmentSheet.SelectionChanged += TxtTreatmentSheet_SelectionChanged;
            TxtTreatmentSheet.TextChanged += TxtTreatmentSheet_TextChanged;
            // The menu items reuse the toolbar's format handlers, so a format action behaves the
            // same from either entry point.
            MenuFormatBold.Click += BtnFormatBold_Click;
            MenuFormatItalic.Click += BtnFormatItalic_Click;
            MenuFormatBullet.Click += BtnFormatBullet_Click;

            TxtSessionDiagnose.TextChanged += TxtSessionDiagnose_TextChanged;
            // The four certainty buttons share one handler, just like the heading buttons.
            BtnApplyDiagCertainty1.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty2.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty3.Click += BtnApplyDiagCertainty_Click;
            BtnApplyDiagCertainty4.Click += BtnApplyDiagCertainty_Click;
            TxtGebuehQuickSearch.TextChanged += TxtGebuehQuickSearch_TextChanged;
            BtnAddCustomPosition.Click += BtnAddCustomPosition_Click;
            BtnInsertBillingIntoSheet.Click += BtnInsertBillingIntoSheet_Click;
            BtnCalcWegegeld.Click += BtnCalcWegegeld_Click;
            LstGebuehSuggestions.SelectionChanged += LstGebuehSuggestions_SelectionChanged;

            // These four buttons end or convert the session.
            BtnSaveDraft.Click += BtnSaveDraft_Click;
            BtnConvertToNote.Click += BtnConvertToNote_Click;
            BtnFinishAndInvoice.Click += BtnFinishAndInvoice_Click;
            BtnConvertToDoku.Click += BtnConvertToDoku_Click;

            // MouseLeftButtonDown bubbles from inner to outer elements, so the order in which the
            // overlay and card handlers run follows the visual tree, not the order of these two
            // lines.
            TabletMirrorOverlay.MouseLeftButtonDown += TabletMirrorOverlay_MouseLeftButtonDown;
            TabletMirrorDialogCard.MouseLeftButtonDown += TabletMirrorCard_MouseLeftButtonDown;
            BtnCloseTabletOverlay.Click += BtnCloseTabletOverlay_Click;
            CmbLocalIps.SelectionChanged += CmbLocalIps_SelectionChanged;
            BtnCopyMirrorUrl.Click += BtnCopyMirrorUrl_Click;
            BtnOpenFirewallPort.Click += BtnOpenFirewallPort_Click;
            BtnRegenerateQrToken.Click += BtnRegenerateQrToken_Click;
            BtnStopMirrorServer.Click += BtnStopMirrorServer_Click;
            // The footer close button shares the header close button's handler.
            BtnCloseTabletOverlayFooter.Click += BtnCloseTabletOverlay_Click;
        }
    }
}
