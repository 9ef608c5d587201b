/*
 * Lets the user edit the online-booking portal options of one course in a modal window, and hands
 * the result back through ResultOptions and ResultIsOnlineCourse once Save_Click sets
 * DialogResult. The constructor turns the incoming options into a JSON string and reads them back.
 * LoadInitialValues then pushes them into the controls while _isInitializing makes the change
 * handlers ignore the events this raises, and the Update* helpers keep each panel's visibility or
 * enabled state in line with its checkbox or radio button. Extra course dates live in
 * _additionalSessions. SortAndNumberAdditionalSessions keeps them ordered and numbered around the
 * fixed primary date, and RebuildCalendarGrid mirrors them into a six-week month grid. In
 * tour-demo mode sample data is filled in, saving does nothing, and ShowTourStepAsync and
 * PositionPortalDetailsTour dim the window except for one highlighted card.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels;

namespace PraxismanagerV2.Views.Windows;

public partial class CoursePortalDetailsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// German culture, used only for display texts such as weekday and month names; stored dates
    /// are written and parsed as yyyy-MM-dd with the invariant culture.
    /// </summary>
    private static readonly CultureInfo DeCulture = new("de-DE");

    /// <summary>
    /// Read by the Closing handler: when it is false and the window is a tour demo, closing the
    /// window also ends a running tour through the main view model.
    /// </summary>
    public bool IsClosingFromTourManager { get; set; }
    /// <summary>
    /// Never null after construction, because a new settings model is used when none is passed in;
    /// it supplies bank data, PayPal name, invoice texts, logo path and postal code to the payment
    /// presets, logo embedding and holiday lookup.
    /// </summary>
    private readonly PracticeSettingsModel _praxis;
    /// <summary>
    /// Unit price shown in the price summary: per session when the per-session radio is checked,
    /// otherwise per participant.
    /// </summary>
    private readonly decimal _coursePrice;
    private readonly IReadOnlyList<DocumentTemplateItem> _documentTemplates;
    /// <summary>
    /// Date part only, so comparisons with calendar cells and session dates match exactly; this
    /// date is the first course session and can never be added as an additional session.
    /// </summary>
    private readonly DateTime _primaryDate;
    /// <summary>
    /// Normalized start and end of the primary session; the constructor makes sure the end lies
    /// after the start whenever both parse.
    /// </summary>
    private readonly string _defaultStartTime;
    private readonly string _defaultEndTime;
    /// <summary>
    /// The four collections are bound as ItemsSource in the constructor, so adding, removing or
    /// clearing them updates the matching list in the UI directly.
    /// </summary>
    private readonly ObservableCollection<CourseCalendarDayVm> _calendarDays = [];
    private readonly ObservableCollection<CourseAdditionalSessionRowVm> _additionalSessions = [];
    private readonly ObservableCollection<CoursePdfDisplayItem> _pdfs = [];
    private readonly ObservableCollection<BookingContractRef> _contracts = [];

    /// <summary>
    /// Always the first day of the month shown in the calendar grid; the month buttons and
    /// CalendarDay_Click move it.
    /// </summary>
    private DateTime _calendarMonth;
    /// <summary>
    /// True until the constructor has finished; the radio, Teams/Zoom and due-mode handlers return
    /// early while it is set, so assigning the initial values does not trigger their side effects.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Set while RtbDetails.Document is being replaced, so RtbDetails_TextChanged skips the text
    /// changes this causes.
    /// </summary>
    private bool _isUpdatingRichDoc;
    private readonly bool _isTourDemo;
    /// <summary>
    /// The step currently shown; ShowTourStepAsync compares against it after its delay to drop a
    /// step that a newer one has replaced.
    /// </summary>
    private UltraTourStep? _activeTourStep;
    /// <summary>
    /// Last highlighted hole in overlay coordinates; the next animated step starts its hole
    /// animation from this rect.
    /// </summary>
    private Rect _tourHoleRect = Rect.Empty;
    /// <summary>
    /// The two flags make the first placement of the ring and bubble jump straight to position, and
    /// only later moves animate.
    /// </summary>
    private bool _tourRingShown;
    private bool _tourBubblePlaced;

    /// <summary>
    /// Holds the copy of the incoming options until Save_Click replaces it with a model built from
    /// the controls; callers read it after DialogResult is true.
    /// </summary>
    public CoursePortalOptionsModel ResultOptions { get; private set; } = new();
    public bool ResultIsOnlineCourse { get; private set; }

    /// <summary>
    /// options may be null and are then treated as defaults; missing or unparsable default times
    /// become 14:00 and 15:00, and primaryDate defaults to today.
    /// </summary>
    public CoursePortalDetailsWindow(
        CoursePortalOptionsModel? options,
        bool isOnlineCourse,
        decimal coursePrice,
        PracticeSettingsModel? praxis,
        IReadOnlyList<DocumentTemplateItem> documentTemplates,
        DateTime? primaryDate = null,
        string? defaultStartTime = null,
        string? defaultEndTime = null,
        bool isTourDemo = false)
    {
        InitializeComponent();
        _isTourDemo = isTourDemo;

        _praxis = praxis ?? new PracticeSettingsModel();
        _coursePrice = coursePrice;
        _documentTemplates = documentTemplates ?? Array.Empty<DocumentTemplateItem>();
        _primaryDate = (primaryDate ?? DateTime.Today).Date;
        // NormalizeOrFallback returns the fallback when the given text cannot be used as a clock
        // time.
        _defaultStartTime = ClockTimeHelper.NormalizeOrFallback(defaultStartTime, "14:00");
        _defaultEndTime = ClockTimeHelper.NormalizeOrFallback(defaultEndTime, "15:00");
        // When the end is not after the start, the end becomes the start plus one hour via
        // AddClampedSameDay; for example a start of 16:30 with an end of 16:00 gives an end one
        // hour after 16:30.
        if (ClockTimeHelper.TryParseClockTime(_defaultStartTime, out var sMins) &&
            ClockTimeHelper.TryParseClockTime(_defaultEndTime, out var eMins) &&
            eMins <= sMins)
        {
            _defaultEndTime = ClockTimeHelper.Format(ClockTimeHelper.AddClampedSameDay(sMins, TimeSpan.FromHours(1)));
        }
        // The calendar opens on the month that contains the primary date.
        _calendarMonth = new DateTime(_primaryDate.Year, _primaryDate.Month, 1);

        var incoming = options ?? new CoursePortalOptionsModel();
        // ResultOptions is rebuilt from the serialized form of the input, not from the caller's
        // reference, so edits before Save work on the rebuilt model.
        var json = JsonSerializer.Serialize(incoming);
        ResultOptions = CoursePortalOptionsModel.FromJson(json);
        ResultIsOnlineCourse = isOnlineCourse;

        IcCalendarDays.ItemsSource = _calendarDays;
        IcAdditionalSessions.ItemsSource = _additionalSessions;
        IcAttachedPdfs.ItemsSource = _pdfs;
        IcAttachedContracts.ItemsSource = _contracts;

        // Registers OnRtbDetailsPasting so pasted text loses its foreign colors, fonts and sizes.
        DataObject.AddPastingHandler(RtbDetails, OnRtbDetailsPasting);

        // Demo samples are applied after the real values, and both run before _isInitializing is
        // cleared, so the events they raise are suppressed in the guarded handlers.
        LoadInitialValues();
        if (_isTourDemo)
        {
            ApplyTourDemoSamples();
        }
        _isInitializing = false;

        // The tour overlay binds to the main view model when the service provider can resolve it;
        // otherwise the overlay keeps its own DataContext.
        var main = App.Services?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (main != null)
            PortalDetailsTourOverlay.DataContext = main;
        // When the window is resized during a tour, the highlight and bubble are placed again at
        // once, without animation.
        SizeChanged += (_, _) =>
        {
            if (_activeTourStep != null) PositionPortalDetailsTour(_activeTourStep, false);
        };
        // Closing a demo window by hand ends the running tour; any exception here is caught, so
        // the window still closes.
        Closing += (_, _) =>
        {
            if (_isTourDemo && !IsClosingFromTourManager)
            {
                try
                {
                    var m = App.Services?.GetService(typeof(MainViewModel)) as MainViewModel;
                    if (m != null && m.IsUltraTourActive) m.EndUltraTourCommand.Execute(null);
                }
                catch {  }
            }
        };
    }

    /// <summary>
    /// Length of the default session, e.g. 14:00 to 15:30 gives 1 h 30 min; when either time fails
    /// to parse or the end is not later, one hour is used.
    /// </summary>
    private TimeSpan GetDefaultDuration()
    {
        if (ClockTimeHelper.TryParseClockTime(_defaultStartTime, out var s) &&
            ClockTimeHelper.TryParseClockTime(_defaultEndTime, out var e) &&
            e > s)
        {
            return e - s;
        }
        return TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Sort key is the date plus the start time; an unparsable start falls back to the default
    /// start, then to midnight, so every row gets a key.
    /// </summary>
    private DateTime GetSessionSortKey(DateTime date, string? startTime)
    {
        var startSpan = ClockTimeHelper.TryParseClockTime(startTime, out var s)
            ? s
            : ClockTimeHelper.TryParseClockTime(_defaultStartTime, out var fallback)
                ? fallback
                : TimeSpan.Zero;
        return date.Date + startSpan;
    }

    /// <summary>
    /// Fills unusable times with the defaults, then moves an end that is not after the start to
    /// start plus the default duration; e.g. with defaults 14:00–15:30, a row with 18:00–17:00
    /// becomes 18:00–19:30.
    /// </summary>
    private (string StartTime, string EndTime) NormalizeSessionTimePair(string? rawStart, string? rawEnd)
    {
        var start = ClockTimeHelper.NormalizeOrFallback(rawStart, _defaultStartTime);
        var end = ClockTimeHelper.NormalizeOrFallback(rawEnd, _defaultEndTime);

        if (ClockTimeHelper.TryParseClockTime(start, out var s) &&
            ClockTimeHelper.TryParseClockTime(end, out var e) &&
            e <= s)
        {
            end = ClockTimeHelper.Format(ClockTimeHelper.AddClampedSameDay(s, GetDefaultDuration()));
        }
        return (start, end);
    }

    /// <summary>
    /// Copies ResultOptions into the controls and collections and then brings every dependent
    /// panel, summary and the calendar up to date; it relies on being called while _isInitializing
    /// is still true.
    /// </summary>
    private void LoadInitialValues()
    {
        RbPricePerSession.IsChecked = ResultOptions.PricePerSession;
        RbPricePerCourse.IsChecked = !ResultOptions.PricePerSession;

        RbOnline.IsChecked = ResultIsOnlineCourse;
        RbPraesenz.IsChecked = !ResultIsOnlineCourse;
        // Visibility is set directly here because CourseModeRadio_Changed ignores the events
        // raised while values are assigned.
        UpdateOnlineModeVisibility();

        ChkCreateTeamsLink.IsChecked = ResultOptions.CreateTeamsLink;
        ChkCreateZoomLink.IsChecked = ResultOptions.CreateZoomLink;

        TxtCustomMeetingUrl.Text = ResultOptions.CustomMeetingUrl ?? string.Empty;
        ChkAllowWaitlist.IsChecked = ResultOptions.AllowWaitlist;
        ChkAllowPassCards.IsChecked = ResultOptions.AllowPassCards;
        RbPassCardPerSession.IsChecked = ResultOptions.PassCardPerSession;
        RbPassCardPerCourse.IsChecked = !ResultOptions.PassCardPerSession;

        // Rows are rebuilt from the stored sessions: null rows, blank or non-ISO dates and any row
        // on the primary date are dropped, and times go through NormalizeSessionTimePair.
        _additionalSessions.Clear();
        foreach (var row in ResultOptions.AdditionalSessions ?? Enumerable.Empty<CourseSessionDateItem>())
        {
            if (row == null || string.IsNullOrWhiteSpace(row.DateIso)) continue;
            if (!DateTime.TryParseExact(row.DateIso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                continue;
            }
            if (d.Date == _primaryDate) continue;

            var times = NormalizeSessionTimePair(row.StartTime, row.EndTime);

            _additionalSessions.Add(new CourseAdditionalSessionRowVm
            {
                Date = d.Date,
                DateIso = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                StartTime = times.StartTime,
                EndTime = times.EndTime,
                LinkedAppointmentId = row.LinkedAppointmentId ?? string.Empty
            });
        }
        // Sorting comes before the checkbox and panel updates, because the counters and price
        // summary read the numbered list.
        SortAndNumberAdditionalSessions();

        // A course with stored additional sessions is shown as multi-day even if its flag is off.
        ChkIsMultiDayCourse.IsChecked = ResultOptions.IsMultiDayCourse || _additionalSessions.Count > 0;
        // A null stored value means no course-level choice, so the practice's online-booking
        // default applies, and false when that is missing.
        ChkAllowPartialCourseCancellation.IsChecked =
            ResultOptions.AllowPartialCourseCancellation ?? _praxis.OnlineBooking?.AllowPartialCourseCancellation == true;

        TxtPrimarySessionDate.Text = _primaryDate.ToString("ddd, dd.MM.yyyy", DeCulture);
        TxtPrimarySessionTime.Text = _defaultStartTime + " – " + _defaultEndTime + " Uhr";

        UpdateMultiDayVisibility();
        UpdatePassCardCourseModeVisibility();
        UpdatePriceModeSummaryUI();
        RebuildCalendarGrid();

        ChkHasDetails.IsChecked = ResultOptions.HasDetails;
        // Guarded with try/finally so the flag is reset even if converting the stored HTML throws.
        _isUpdatingRichDoc = true;
        try
        {
            RtbDetails.Document = BookingServiceRichHtmlHelper.ToFlowDocument(ResultOptions.DetailsHtml);
        }
        finally
        {
            _isUpdatingRichDoc = false;
        }
        // Called after the document is loaded so the placeholder reflects the loaded content.
        UpdateDetailsEditorState();

        ChkShowPaymentInfo.IsChecked = ResultOptions.ShowPaymentInfo;
        TxtPaymentModeHint.Text = ResultOptions.PaymentModeHint ?? string.Empty;
        TxtPaymentInfoText.Text = ResultOptions.PaymentInfoText ?? string.Empty;
        ChkAutoCreateInvoice.IsChecked = ResultOptions.ShouldAutoCreateInvoice;
        // Due mode is clamped to 0–2 to match the three combo box entries.
        CmbPaymentDueMode.SelectedIndex = Math.Clamp(ResultOptions.PaymentDueMode, 0, 2);
        // A stored due-days value of zero or less is replaced: 14 days for mode 2, 7 days
        // otherwise.
        TxtPaymentDueDays.Text = (ResultOptions.PaymentDueDays > 0
            ? ResultOptions.PaymentDueDays
            : ResultOptions.PaymentDueMode == 2 ? 14 : 7).ToString();
        UpdatePaymentDueModeState();
        BuildPaymentPresetButtons();
        UpdatePaymentPanelState();

        ChkOverrideEmailText.IsChecked = ResultOptions.OverrideEmailText;
        TxtCustomEmailText.Text = ResultOptions.CustomEmailText ?? string.Empty;
        UpdateEmailPanelState();

        ChkAttachDocuments.IsChecked = ResultOptions.AttachDocuments;
        _pdfs.Clear();
        // PDFs without Base64 content and contracts without a template id are not loaded, so
        // Save_Click will not write them back.
        foreach (var p in ResultOptions.AttachedPdfs ?? Enumerable.Empty<PdfAttachment>())
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Base64)) continue;
            _pdfs.Add(new CoursePdfDisplayItem(p));
        }
        _contracts.Clear();
        foreach (var c in ResultOptions.AttachedContracts ?? Enumerable.Empty<BookingContractRef>())
        {
            if (c == null || string.IsNullOrWhiteSpace(c.TemplateId)) continue;
            _contracts.Add(c);
        }
        ChkAttachAnamnese.IsChecked = ResultOptions.AttachAnamnese;
        UpdateDocumentsPanelState();
    }

    /// <summary>
    /// Builds the PayPal line appended to the payment text: an email gives a recipient line,
    /// otherwise a handle extracted from the input gives a PayPal.Me link, and anything else gives
    /// an empty string. The leading blank line separates it from the main text.
    /// </summary>
    private static string BuildCoursePayPalInfoSnippet(string? rawHandleOrEmail)
    {
        if (string.IsNullOrWhiteSpace(rawHandleOrEmail)) return string.Empty;

        if (PayPalUrlHelper.IsPayPalEmail(rawHandleOrEmail))
        {
            return $"\n\nPayPal-Empfänger: {rawHandleOrEmail.Trim()}";
        }

        var handle = PayPalUrlHelper.ExtractPayPalMeHandle(rawHandleOrEmail);
        if (!string.IsNullOrWhiteSpace(handle))
        {
            return $"\n\nPayPal.Me-Link: https://www.paypal.me/{handle}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Rebuilds the preset buttons from the payment methods enabled in the practice settings. Each
    /// button overwrites the hint and info text and sets the show-info and auto-invoice boxes; when
    /// no method is enabled, a single default transfer preset is added.
    /// </summary>
    private void BuildPaymentPresetButtons()
    {
        PanelPaymentPresets.Children.Clear();

        if (_praxis.PaymentUeberweisungEnabled)
        {
            AddPresetButton("🏦 Überweisung / Rechnung", () =>
            {
                ChkShowPaymentInfo.IsChecked = true;
                ChkAutoCreateInvoice.IsChecked = true;
                TxtPaymentModeHint.Text = "Überweisung / Rechnung nach Anmeldung";
                // Only the bank fields that are filled in are listed, joined with a middle dot;
                // with none filled in, the Bankverbindung block is left out.
                var lines = new List<string>();
                if (!string.IsNullOrWhiteSpace(_praxis.Bank)) lines.Add($"Bank: {_praxis.Bank}");
                if (!string.IsNullOrWhiteSpace(_praxis.Iban)) lines.Add($"IBAN: {_praxis.Iban}");
                if (!string.IsNullOrWhiteSpace(_praxis.Bic)) lines.Add($"BIC: {_praxis.Bic}");
                var banksSnippet = lines.Count > 0 ? "\n\nBankverbindung:\n" + string.Join(" · ", lines) : "";
                // The practice's own transfer text, trimmed, replaces the built-in sentence when
                // it is not blank.
                var invoiceText = string.IsNullOrWhiteSpace(_praxis.RechnungstextUeberweisung)
                    ? "Du erhältst nach der Anmeldung eine Rechnung. Bitte überweise den Teilnahmebeitrag fristgerecht vor Kursbeginn."
                    : _praxis.RechnungstextUeberweisung.Trim();
                TxtPaymentInfoText.Text = invoiceText + banksSnippet;
            });
        }

        if (_praxis.PaymentPayPalEnabled)
        {
            AddPresetButton("🅿️ PayPal", () =>
            {
                ChkShowPaymentInfo.IsChecked = true;
                // The PayPal and card presets switch automatic invoice creation off, while both
                // transfer presets switch it on.
                ChkAutoCreateInvoice.IsChecked = false;
                TxtPaymentModeHint.Text = "Zahlung per PayPal";
                var snippet = BuildCoursePayPalInfoSnippet(_praxis.PayPalMeName);
                var infoText = string.IsNullOrWhiteSpace(_praxis.RechnungstextPayPal)
                    ? "Die Bezahlung erfolgt bequem per PayPal nach Bestätigung deiner Anmeldung."
                    : _praxis.RechnungstextPayPal.Trim();
                TxtPaymentInfoText.Text = infoText + snippet;
            });
        }

        // One card preset covers both EC and credit card, so it appears once when either is
        // enabled.
        if (_praxis.PaymentEcCardEnabled || _praxis.PaymentCreditCardEnabled)
        {
            AddPresetButton("💳 Kartenzahlung / Rechnung", () =>
            {
                ChkShowPaymentInfo.IsChecked = true;
                ChkAutoCreateInvoice.IsChecked = false;
                TxtPaymentModeHint.Text = "Kartenzahlung vor Ort / Rechnung";
                TxtPaymentInfoText.Text = "Die Abrechnung erfolgt unbar per Kartenzahlung vor Ort oder per Überweisung nach Rechnungserhalt.";
            });
        }

        // Checked after all methods, so the fallback appears only when none of the presets above
        // were added.
        if (PanelPaymentPresets.Children.Count == 0)
        {
            AddPresetButton("🏦 Überweisung (Standard)", () =>
            {
                ChkShowPaymentInfo.IsChecked = true;
                ChkAutoCreateInvoice.IsChecked = true;
                TxtPaymentModeHint.Text = "Überweisung nach Rechnungserhalt";
                TxtPaymentInfoText.Text = "Bitte überweise den Teilnahmebeitrag unbar nach Erhalt der Rechnung.";
            });
        }
    }

    /// <summary>
    /// Creates a secondary-style button in PanelPaymentPresets that runs onClick when clicked; the
    /// buttons appear in the order they are added.
    /// </summary>
    private void AddPresetButton(string caption, Action onClick)
    {
        var btn = new Wpf.Ui.Controls.Button
        {
            Content = caption,
            Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 8, 6)
        };
        btn.Click += (_, _) => onClick();
        PanelPaymentPresets.Children.Add(btn);
    }

    /// <summary>
    /// Shows or hides the online meeting panel when the online or in-person radio changes, except
    /// during initialization.
    /// </summary>
    private void CourseModeRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        UpdateOnlineModeVisibility();
    }

    private void UpdateOnlineModeVisibility()
    {
        var isOnline = RbOnline.IsChecked == true;
        PanelOnlineMeeting.Visibility = isOnline ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Teams and Zoom links are mutually exclusive: checking one unchecks the other; Save_Click
    /// enforces the same rule again when building the result.
    /// </summary>
    private void TeamsLink_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (ChkCreateTeamsLink.IsChecked == true) ChkCreateZoomLink.IsChecked = false;
    }

    private void ZoomLink_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (ChkCreateZoomLink.IsChecked == true) ChkCreateTeamsLink.IsChecked = false;
    }

    private void HasDetailsCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateDetailsEditorState();
    }

    /// <summary>
    /// Enables and fades the rich-text editor with the details checkbox and shows the placeholder
    /// while the document converts to an empty HTML string.
    /// </summary>
    private void UpdateDetailsEditorState()
    {
        bool enabled = ChkHasDetails.IsChecked == true;
        DetailsEditorRoot.IsEnabled = enabled;
        DetailsEditorRoot.Opacity = enabled ? 1.0 : 0.50;

        // Zeige Platzhalter, wenn kein Text vorhanden ist
        var html = BookingServiceRichHtmlHelper.ToSafeHtml(RtbDetails.Document);
        TxtDetailsPlaceholder.Visibility = string.IsNullOrEmpty(html) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The three checkbox handlers below enable or disable their panels and fade them to half
    /// opacity when off; the values inside are kept either way.
    /// </summary>
    private void ShowPaymentCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePaymentPanelState();
    }

    private void UpdatePaymentPanelState()
    {
        bool enabled = ChkShowPaymentInfo.IsChecked == true;
        PanelPaymentInfo.IsEnabled = enabled;
        PanelPaymentInfo.Opacity = enabled ? 1.0 : 0.50;
    }

    private void OverrideEmailCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateEmailPanelState();
    }

    private void UpdateEmailPanelState()
    {
        bool enabled = ChkOverrideEmailText.IsChecked == true;
        TxtCustomEmailText.IsEnabled = enabled;
        TxtCustomEmailText.Opacity = enabled ? 1.0 : 0.50;
    }

    private void AttachDocsCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateDocumentsPanelState();
    }

    private void UpdateDocumentsPanelState()
    {
        bool enabled = ChkAttachDocuments.IsChecked == true;
        PanelDocuments.IsEnabled = enabled;
        PanelDocuments.Opacity = enabled ? 1.0 : 0.50;
    }

    /// <summary>
    /// Skipped while the document is replaced in code; otherwise the placeholder follows the
    /// converted HTML after each edit.
    /// </summary>
    private void RtbDetails_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingRichDoc) return;
        var html = BookingServiceRichHtmlHelper.ToSafeHtml(RtbDetails.Document);
        TxtDetailsPlaceholder.Visibility = string.IsNullOrEmpty(html) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RtbDetails_SelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateFormatToolbarState();
    }

    /// <summary>
    /// Toggles a format on the current selection. The current value is read first; a selection with
    /// mixed formatting does not return a single FontWeight, FontStyle or decoration collection, so
    /// it counts as not formatted and the format is applied.
    /// </summary>
    private void DetailsFormatBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;

        switch (tag)
        {
            case "bold":
            {
                var cur = RtbDetails.Selection.GetPropertyValue(TextElement.FontWeightProperty);
                // Any weight of SemiBold or heavier counts as bold, so such text is toggled back
                // to Normal.
                bool isBold = cur is FontWeight fw && fw.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                RtbDetails.Selection.ApplyPropertyValue(TextElement.FontWeightProperty,
                    isBold ? FontWeights.Normal : FontWeights.Bold);
                break;
            }
            case "italic":
            {
                var cur = RtbDetails.Selection.GetPropertyValue(TextElement.FontStyleProperty);
                bool isItalic = cur is FontStyle fs && (fs == FontStyles.Italic || fs == FontStyles.Oblique);
                RtbDetails.Selection.ApplyPropertyValue(TextElement.FontStyleProperty,
                    isItalic ? FontStyles.Normal : FontStyles.Italic);
                break;
            }
            case "underline":
            {
                var cur = RtbDetails.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
                bool isUnderline = cur is TextDecorationCollection tdc &&
                                   tdc.Any(d => d.Location == TextDecorationLocation.Underline);
                // Applying null removes all text decorations of the selection, not only the
                // underline.
                RtbDetails.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty,
                    isUnderline ? null : TextDecorations.Underline);
                break;
            }
            case "clear":
            {
                // Clearing needs a non-empty selection; with only a caret it does nothing.
                if (!RtbDetails.Selection.IsEmpty)
                {
                    RtbDetails.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                    RtbDetails.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    RtbDetails.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, null);
                }
                break;
            }
        }

        // After any format change the placeholder and toolbar are refreshed, and focus returns to
        // the editor so typing can continue.
        UpdateDetailsEditorState();
        UpdateFormatToolbarState();
        RtbDetails.Focus();
    }

    /// <summary>
    /// Highlights the bold, italic and underline buttons that match the current selection; buttons
    /// are found by their Tag anywhere in the visual tree under DetailsEditorRoot, and buttons with
    /// other tags are left unchanged.
    /// </summary>
    private void UpdateFormatToolbarState()
    {
        var weight = RtbDetails.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        bool isBold = weight is FontWeight fw && fw.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();

        var style = RtbDetails.Selection.GetPropertyValue(TextElement.FontStyleProperty);
        bool isItalic = style is FontStyle fs && (fs == FontStyles.Italic || fs == FontStyles.Oblique);

        var deco = RtbDetails.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
        bool isUnderline = deco is TextDecorationCollection tdc && tdc.Any(d => d.Location == TextDecorationLocation.Underline);

        // Theme brushes are looked up at run time; when a resource is missing, active buttons get
        // a transparent background or border.
        var activeBg = TryFindResource("NdAccentTintBrush") as Brush ?? Brushes.Transparent;
        var activeFg = TryFindResource("NdAccentBrush") as Brush ?? Brushes.Transparent;

        foreach (var btn in FindVisualChildren<Button>(DetailsEditorRoot))
        {
            var t = btn.Tag as string;
            bool active = (t == "bold" && isBold) || (t == "italic" && isItalic) || (t == "underline" && isUnderline);
            if (t is "bold" or "italic" or "underline")
            {
                btn.Background = active ? activeBg : Brushes.Transparent;
                btn.BorderBrush = active ? activeFg : Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// The cleanup is queued at Background priority, so it runs after the paste has put its content
    /// into the document.
    /// </summary>
    private void OnRtbDetailsPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Formatierung nach dem Einfügen bereinigen: Fremde Farben/Schriften → Theme-Standard
        RtbDetails.Dispatcher.BeginInvoke(new Action(() =>
        {
            StripForeignVisualProperties(RtbDetails.Document);
            UpdateDetailsEditorState();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Clears foreground, background, font family and font size on all blocks and inlines, so
    /// pasted text takes the editor's theme values; bold, italic and underline are not touched.
    /// </summary>
    private static void StripForeignVisualProperties(FlowDocument doc)
    {
        if (doc is null) return;
        foreach (Block block in doc.Blocks)
            StripBlockProperties(block);
    }

    /// <summary>
    /// Paragraphs, lists and sections are walked into; other block types only have their own four
    /// values cleared.
    /// </summary>
    private static void StripBlockProperties(Block block)
    {
        block.ClearValue(TextElement.ForegroundProperty);
        block.ClearValue(TextElement.BackgroundProperty);
        block.ClearValue(TextElement.FontFamilyProperty);
        block.ClearValue(TextElement.FontSizeProperty);

        if (block is Paragraph p)
        {
            StripInlineProperties(p.Inlines);
        }
        else if (block is List list)
        {
            foreach (ListItem li in list.ListItems)
                foreach (Block b in li.Blocks)
                    StripBlockProperties(b);
        }
        else if (block is Section section)
        {
            foreach (Block b in section.Blocks)
                StripBlockProperties(b);
        }
    }

    /// <summary>
    /// Recurses into Span children, which also covers Bold, Italic, Underline and Hyperlink, since
    /// these derive from Span.
    /// </summary>
    private static void StripInlineProperties(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            inline.ClearValue(TextElement.ForegroundProperty);
            inline.ClearValue(TextElement.BackgroundProperty);
            inline.ClearValue(TextElement.FontFamilyProperty);
            inline.ClearValue(TextElement.FontSizeProperty);

            if (inline is Span span)
                StripInlineProperties(span.Inlines);
        }
    }

    /// <summary>
    /// Lazily yields every visual descendant of type T depth-first in pre-order: a match is yielded
    /// before its own children are searched.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject root)
        where T : System.Windows.DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (var item in FindVisualChildren<T>(child))
                yield return item;
        }
    }

    /// <summary>
    /// Shows a snackbar in this window's own presenter for the given number of seconds; any
    /// exception while showing it is caught and ignored.
    /// </summary>
    private void ShowLocalSnackbar(string title, string message, Wpf.Ui.Controls.ControlAppearance appearance, Wpf.Ui.Controls.SymbolRegular icon, int seconds = 4)
    {
        try
        {
            var snack = new Wpf.Ui.Controls.Snackbar(DetailsSnackbarPresenter)
            {
                Title = title,
                Content = message,
                Appearance = appearance,
                Icon = new Wpf.Ui.Controls.SymbolIcon(icon, 14),
                Timeout = TimeSpan.FromSeconds(seconds)
            };
            snack.Show();
        }
        catch {  }
    }

    /// <summary>
    /// Lets the user pick several PDFs and attaches them as Base64. A file over 2 MB is skipped
    /// with a message, while a file that would push the total over 5 MB stops the loop, so the
    /// files after it are not attached either.
    /// </summary>
    private void AddPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "PDF Dokumente (*.pdf)|*.pdf",
            Title = "PDF für Kurs-Bestätigungsmail auswählen",
            Multiselect = true
        };

        if (dlg.ShowDialog() != true) return;

        int added = 0;
        foreach (var path in dlg.FileNames)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > 2 * 1024 * 1024)
                {
                    ShowLocalSnackbar("Datei zu groß",
                        $"{Path.GetFileName(path)} ist größer als 2 MB.",
                        Wpf.Ui.Controls.ControlAppearance.Caution, Wpf.Ui.Controls.SymbolRegular.ShieldError24, 4);
                    continue;
                }

                // Recomputed on each pass, so files attached earlier in the same loop count; e.g.
                // with 4.5 MB attached, a 1 MB file gives 5.5 MB and stops the loop.
                var currentSize = _pdfs.Sum(p => p.Attachment.SizeBytes);
                if (currentSize + bytes.Length > 5 * 1024 * 1024)
                {
                    ShowLocalSnackbar("Speichergrenze erreicht",
                        "Die gesamten PDF-Anhänge dürfen 5 MB nicht überschreiten.",
                        Wpf.Ui.Controls.ControlAppearance.Caution, Wpf.Ui.Controls.SymbolRegular.ShieldError24, 4);
                    break;
                }

                _pdfs.Add(new CoursePdfDisplayItem(new PdfAttachment
                {
                    Name = Path.GetFileName(path),
                    Base64 = Convert.ToBase64String(bytes),
                    SizeBytes = bytes.Length
                }));
                added++;
            }
            catch (Exception ex)
            {
                ShowLocalSnackbar("Fehler", $"PDF konnte nicht geladen werden: {ex.Message}",
                    Wpf.Ui.Controls.ControlAppearance.Danger, Wpf.Ui.Controls.SymbolRegular.ShieldDismiss24, 4);
            }
        }
        // Turns the documents option on only when at least one file was actually attached.
        if (added > 0)
        {
            ChkAttachDocuments.IsChecked = true;
            ShowLocalSnackbar("PDF hinzugefügt", $"{added} PDF-Datei(en) angehängt.",
                Wpf.Ui.Controls.ControlAppearance.Success, Wpf.Ui.Controls.SymbolRegular.DocumentAdd24, 3);
        }
    }

    private void RemovePdf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is CoursePdfDisplayItem item)
        {
            _pdfs.Remove(item);
        }
    }

    /// <summary>
    /// Offers only templates whose Id is not yet used as a TemplateId, so the same template cannot
    /// be added twice; with none left, an info dialog is shown instead.
    /// </summary>
    private void AddContract_Click(object sender, RoutedEventArgs e)
    {
        var templates = _documentTemplates
            .Where(t => !_contracts.Any(c => c.TemplateId == t.Id))
            .ToList();

        if (templates.Count == 0)
        {
            AppDialog.Show(
                "Es gibt keine weiteren Vorlagen. Neue Verträge und Infoblätter legst du in den Einstellungen unter „Vorlagen & Verträge“ an.",
                "Keine Vorlagen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var selector = new ContractSendWindow(
            patientName: "",
            templates: templates,
            preselected: null,
            hint: "Teilnehmer erhalten bei der Online-Buchung dieses Kurses jeweils einen persönlichen Link pro gewähltem Dokument in der Bestätigungsmail.",
            buttonText: "Hinzufügen",
            header: "Dokumente für Kurs wählen");

        if (selector.ShowDialog() != true) return;

        // The practice logo is embedded only when its file exists and is at most 400,000 bytes; on
        // a missing or unreadable file it stays empty, and the contracts are added without a logo.
        string base64Logo = "";
        try
        {
            if (!string.IsNullOrWhiteSpace(_praxis.LogoPath) &&
                File.Exists(_praxis.LogoPath) &&
                new FileInfo(_praxis.LogoPath).Length <= 400_000)
            {
                base64Logo = Convert.ToBase64String(File.ReadAllBytes(_praxis.LogoPath));
            }
        }
        catch {  }

        // Each selected template is copied into a contract reference, title, content and signature
        // flag included, so later edits to the template do not change the references added here.
        foreach (var template in selector.SelectedTemplates)
        {
            _contracts.Add(new BookingContractRef
            {
                TemplateId = template.Id,
                Title = template.Title,
                Content = template.Content,
                RequiresSignature = template.RequiresSignature,
                LogoBase64 = base64Logo
            });
        }
        if (_contracts.Count > 0)
        {
            ChkAttachDocuments.IsChecked = true;
        }
    }

    private void RemoveContract_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is BookingContractRef contract)
        {
            _contracts.Remove(contract);
        }
    }

    /// <summary>
    /// The multi-day box feeds the session panel, the pass-card mode panel and the session count in
    /// the price summary, so all three are refreshed.
    /// </summary>
    private void MultiDayCourseCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateMultiDayVisibility();
        UpdatePassCardCourseModeVisibility();
        UpdatePriceModeSummaryUI();
    }

    private void PriceModeRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        UpdatePriceModeSummaryUI();
    }

    /// <summary>
    /// Recomputes the price line and the per-session explanation. Controls are null-checked, so a
    /// call before they exist does nothing to them.
    /// </summary>
    private void UpdatePriceModeSummaryUI()
    {
        var pricePerSession = RbPricePerSession?.IsChecked == true;
        // Additional sessions count only while multi-day is on; e.g. multi-day on with 3
        // additional sessions gives 4 sessions.
        var sessionCount = (ChkIsMultiDayCourse?.IsChecked == true && _additionalSessions.Count > 0)
            ? 1 + _additionalSessions.Count
            : 1;

        // Per-session pricing multiplies by the session count and rounds to cents, e.g. 25.00 € ×
        // 4 = 100.00 €; a negative price is treated as 0 for the total.
        decimal totalUnit = pricePerSession && sessionCount > 1
            ? Math.Round(Math.Max(0m, _coursePrice) * sessionCount, 2, MidpointRounding.AwayFromZero)
            : Math.Max(0m, _coursePrice);

        if (TxtCoursePriceInfo != null)
        {
            // A price of zero or less is shown as free, whatever pricing mode is chosen.
            if (_coursePrice <= 0)
            {
                TxtCoursePriceInfo.Text = "Kostenfrei";
            }
            else if (pricePerSession && sessionCount > 1)
            {
                TxtCoursePriceInfo.Text = $"{_coursePrice:N2} € / Termin (Gesamt: {totalUnit:N2} €)";
            }
            else if (pricePerSession)
            {
                TxtCoursePriceInfo.Text = $"{_coursePrice:N2} € / Termin";
            }
            else
            {
                TxtCoursePriceInfo.Text = $"{_coursePrice:N2} € / TN";
            }
        }

        if (TxtPricePerSessionSummary != null)
        {
            // The explanation is shown only in per-session mode, with the total when there is more
            // than one session and a hint about multiplying otherwise.
            if (!pricePerSession)
            {
                TxtPricePerSessionSummary.Visibility = Visibility.Collapsed;
            }
            else
            {
                TxtPricePerSessionSummary.Visibility = Visibility.Visible;
                TxtPricePerSessionSummary.Text = sessionCount > 1
                    ? $"Berechnung für diese Kursreihe: {sessionCount} Termine × {_coursePrice:N2} € = {totalUnit:N2} € Gesamtbetrag pro Teilnehmer."
                    : $"Aktuell ist 1 Termin hinterlegt ({_coursePrice:N2} €). Bei weiteren Kursterminen wird der Einzelpreis automatisch mit der Terminanzahl multipliziert.";
            }
        }
    }

    private void PassCardCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePassCardCourseModeVisibility();
    }

    /// <summary>
    /// The pass-card course mode choice is shown only when pass cards are allowed and the course is
    /// multi-day.
    /// </summary>
    private void UpdatePassCardCourseModeVisibility()
    {
        if (PanelPassCardCourseMode == null) return;

        bool isVisible = ChkAllowPassCards.IsChecked == true &&
                         ChkIsMultiDayCourse.IsChecked == true;

        PanelPassCardCourseMode.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows or hides the session panel and refreshes the session counters, which also refreshes
    /// the price summary.
    /// </summary>
    private void UpdateMultiDayVisibility()
    {
        if (PanelMultiDayCourse == null) return;
        bool isOn = ChkIsMultiDayCourse.IsChecked == true;

        PanelMultiDayCourse.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
        UpdateSessionsCounterUI();
    }

    /// <summary>
    /// The month buttons move the displayed month by one and redraw the grid; the selected sessions
    /// are not changed.
    /// </summary>
    private void CalendarPrevMonth_Click(object sender, RoutedEventArgs e)
    {
        _calendarMonth = _calendarMonth.AddMonths(-1);
        RebuildCalendarGrid();
    }

    private void CalendarNextMonth_Click(object sender, RoutedEventArgs e)
    {
        _calendarMonth = _calendarMonth.AddMonths(1);
        RebuildCalendarGrid();
    }

    /// <summary>
    /// Clicking a day toggles it as an additional session. The primary date is refused with an info
    /// message, and clicking a grey day from a neighbouring month also switches the view to that
    /// month.
    /// </summary>
    private void CalendarDay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not CourseCalendarDayVm vm) return;
        var clickedDate = vm.Date.Date;

        if (clickedDate == _primaryDate)
        {
            ShowLocalSnackbar("Haupttermin", $"Der {clickedDate:dd.MM.yyyy} ist bereits als 1. Termin (Haupttermin) gesetzt.",
                Wpf.Ui.Controls.ControlAppearance.Info, Wpf.Ui.Controls.SymbolRegular.Info24, 3);
            return;
        }

        var iso = clickedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Matches by date or by its ISO string, so a row whose two fields disagree is still found
        // and removed.
        var existing = _additionalSessions.FirstOrDefault(x => x.Date.Date == clickedDate || x.DateIso == iso);

        if (existing != null)
        {
            _additionalSessions.Remove(existing);
        }
        else
        {
            _additionalSessions.Add(new CourseAdditionalSessionRowVm
            {
                Date = clickedDate,
                DateIso = iso,
                StartTime = _defaultStartTime,
                EndTime = _defaultEndTime
            });
        }

        if (clickedDate.Month != _calendarMonth.Month || clickedDate.Year != _calendarMonth.Year)
        {
            _calendarMonth = new DateTime(clickedDate.Year, clickedDate.Month, 1);
        }

        SortAndNumberAdditionalSessions();
        RebuildCalendarGrid();
    }

    /// <summary>
    /// Selecting the whole text on focus lets a typed time replace the old one.
    /// </summary>
    private void SessionTimeTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }

    /// <summary>
    /// When a time box loses focus, both times of its row are normalized where possible. Only when
    /// the start box was edited and the end is not after the start is the end moved to start plus
    /// one hour; then the list is sorted again in the mode that keeps rows in place.
    /// </summary>
    private void SessionTimeTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not CourseAdditionalSessionRowVm row) return;

        if (ClockTimeHelper.TryNormalize(row.StartTime, out var normalizedStart, out _))
            row.StartTime = normalizedStart;

        if (ClockTimeHelper.TryNormalize(row.EndTime, out var normalizedEnd, out _))
            row.EndTime = normalizedEnd;

        if (string.Equals(tb.Tag as string, "Start", StringComparison.Ordinal) &&
            ClockTimeHelper.TryParseClockTime(row.StartTime, out var s) &&
            ClockTimeHelper.TryParseClockTime(row.EndTime, out var endMins) &&
            endMins <= s)
        {
            row.EndTime = ClockTimeHelper.Format(ClockTimeHelper.AddClampedSameDay(s, TimeSpan.FromHours(1)));
        }

        // Passing true keeps the collection as is when the order did not change, so the text boxes
        // in the list are not rebuilt while the user moves between them.
        SortAndNumberAdditionalSessions(true);
    }

    private void RemoveAdditionalSession_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not CourseAdditionalSessionRowVm row) return;
        _additionalSessions.Remove(row);
        SortAndNumberAdditionalSessions();
        RebuildCalendarGrid();
    }

    /// <summary>
    /// Series interval from the Tag of the selected combo item; WEEKLY when nothing usable is
    /// selected.
    /// </summary>
    private string GetSelectedModalSeriesInterval()
    {
        if (CmbModalSeriesInterval?.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag &&
            !string.IsNullOrWhiteSpace(tag))
        {
            return tag;
        }
        return "WEEKLY";
    }

    /// <summary>
    /// Count typed by the user, clamped to 2–52, or 8 when it does not parse; the clamped value is
    /// written back so the box shows what was used.
    /// </summary>
    private void GenerateSeriesInModal_Click(object sender, RoutedEventArgs e)
    {
        var totalCount = int.TryParse((TxtModalSeriesCount?.Text ?? "8").Trim(), out var n)
            ? Math.Clamp(n, 2, 52)
            : 8;
        if (TxtModalSeriesCount != null)
        {
            TxtModalSeriesCount.Text = totalCount.ToString(CultureInfo.InvariantCulture);
        }
        ApplyGeneratedSeriesInModal(totalCount);
    }

    /// <summary>
    /// Preset buttons carry their count in Tag; values that do not parse or are below 2 are
    /// ignored, with no upper clamp here.
    /// </summary>
    private void GenerateSeriesPresetInModal_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (!int.TryParse(tag, out var totalCount) || totalCount < 2) return;

        if (TxtModalSeriesCount != null)
        {
            TxtModalSeriesCount.Text = totalCount.ToString(CultureInfo.InvariantCulture);
        }
        ApplyGeneratedSeriesInModal(totalCount);
    }

    /// <summary>
    /// Replaces all additional sessions with a generated series starting at the primary date and
    /// times, using the selected interval and a count end. Holidays are not skipped here; generated
    /// rows whose date is not yyyy-MM-dd are dropped, and multi-day is switched on.
    /// </summary>
    private void ApplyGeneratedSeriesInModal(int totalCount)
    {
        var stateCode = GermanHolidayAndCourseSeriesHelper.InferGermanStateCode(_praxis.PlzOrt);
        var interval = GetSelectedModalSeriesInterval();

        var generated = GermanHolidayAndCourseSeriesHelper.GenerateAdditionalSessions(
            startDate: _primaryDate,
            startTime: _defaultStartTime,
            endTime: _defaultEndTime,
            interval: interval,
            weekdays: null,
            endMode: "COUNT",
            totalCount: totalCount,
            untilDate: null,
            skipHolidays: false,
            stateCode: stateCode);

        _additionalSessions.Clear();
        foreach (var item in generated)
        {
            if (DateTime.TryParseExact(item.DateIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                _additionalSessions.Add(new CourseAdditionalSessionRowVm
                {
                    Date = d.Date,
                    DateIso = item.DateIso,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime
                });
            }
        }

        ChkIsMultiDayCourse.IsChecked = true;
        SortAndNumberAdditionalSessions();
        RebuildCalendarGrid();
    }

    /// <summary>
    /// Sends the current sessions, with their linked appointment ids, to the holiday helper
    /// together with the primary date and interval, and replaces the list with the rows it returns;
    /// with no sessions it does nothing.
    /// </summary>
    private void SkipHolidaysInModal_Click(object sender, RoutedEventArgs e)
    {
        if (_additionalSessions.Count == 0) return;

        var stateCode = GermanHolidayAndCourseSeriesHelper.InferGermanStateCode(_praxis.PlzOrt);
        var interval = GetSelectedModalSeriesInterval();

        var current = _additionalSessions.Select(x => new CourseSessionDateItem
        {
            DateIso = x.DateIso,
            StartTime = x.StartTime,
            EndTime = x.EndTime,
            LinkedAppointmentId = x.LinkedAppointmentId
        }).ToList();

        var repaired = GermanHolidayAndCourseSeriesHelper.SkipHolidaysAndAppend(
            primaryDate: _primaryDate,
            primaryStartTime: _defaultStartTime,
            primaryEndTime: _defaultEndTime,
            additionalSessions: current,
            interval: interval,
            stateCode: stateCode);

        _additionalSessions.Clear();
        foreach (var item in repaired)
        {
            if (DateTime.TryParseExact(item.DateIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                _additionalSessions.Add(new CourseAdditionalSessionRowVm
                {
                    Date = d.Date,
                    DateIso = item.DateIso,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime,
                    LinkedAppointmentId = item.LinkedAppointmentId ?? string.Empty
                });
            }
        }

        SortAndNumberAdditionalSessions();
        RebuildCalendarGrid();
    }

    /// <summary>
    /// Sorts the additional sessions by date and start and numbers them around the primary session,
    /// which holds a number of its own. E.g. with the primary date on 10 March and sessions on 3,
    /// 17 and 24 March, they get 1, 3 and 4, leaving 2 for the primary.
    /// </summary>
    private void SortAndNumberAdditionalSessions(bool preserveContainersIfOrderUnchanged = false)
    {
        var sorted = _additionalSessions
            .OrderBy(x => GetSessionSortKey(x.Date, x.StartTime))
            .ToList();

        var primaryKey = GetSessionSortKey(_primaryDate, _defaultStartTime);

        // When the sorted order already matches, only the Number values are updated and the
        // collection is not cleared and filled again.
        if (preserveContainersIfOrderUnchanged &&
            sorted.SequenceEqual(_additionalSessions))
        {
            for (int i = 0; i < _additionalSessions.Count; i++)
            {
                var item = _additionalSessions[i];
                var key = GetSessionSortKey(item.Date, item.StartTime);
                // Sessions before the primary start take their position plus one; sessions after
                // it skip one number for the primary.
                item.Number = key < primaryKey ? i + 1 : i + 2;
            }
            UpdateSessionsCounterUI();
            return;
        }

        _additionalSessions.Clear();

        for (int i = 0; i < sorted.Count; i++)
        {
            var item = sorted[i];
            var key = GetSessionSortKey(item.Date, item.StartTime);
            item.Number = key < primaryKey ? i + 1 : i + 2;
            _additionalSessions.Add(item);
        }

        UpdateSessionsCounterUI();
    }

    /// <summary>
    /// Updates the header, badge and empty hint from the session count and then the price summary;
    /// the primary date always counts as one, so the total is at least 1.
    /// </summary>
    private void UpdateSessionsCounterUI()
    {
        if (TxtSelectedSessionsHeader is null) return;

        var total = 1 + _additionalSessions.Count;

        TxtSelectedSessionsHeader.Text = total == 1
            ? "Ausgewählte Kurstermine (1 Termin)"
            : $"Ausgewählte Kurstermine ({total} Termine)";

        TxtMultiDayBadge.Text = total == 1
            ? "1. Termin = Starttermin"
            : $"1 Starttermin + {_additionalSessions.Count} Folgetermin{(_additionalSessions.Count == 1 ? "" : "e")}";

        TxtNoAdditionalSessionsHint.Visibility = _additionalSessions.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        UpdatePriceModeSummaryUI();
    }

    /// <summary>
    /// Redraws the calendar as 42 cells, six full weeks starting on Monday, which is enough for any
    /// month. The primary date, selected additional dates and today each get their own brushes, in
    /// that order of precedence.
    /// </summary>
    private void RebuildCalendarGrid()
    {
        if (TxtCalendarMonthTitle is null) return;

        TxtCalendarMonthTitle.Text = _calendarMonth.ToString("MMMM yyyy", DeCulture);

        var first = new DateTime(_calendarMonth.Year, _calendarMonth.Month, 1);
        // Turns .NET's Sunday-first numbering into a Monday-first offset: Monday gives 0 and
        // Sunday gives 6, so a month that starts on a Wednesday begins the grid two days earlier.
        var startOffset = ((int)first.DayOfWeek + 6) % 7;
        var gridStart = first.AddDays(-startOffset);

        // Theme brushes are used where found; fixed fallback brushes keep the grid readable when a
        // resource is missing.
        var accentBrush = (TryFindResource("NdAccentBrush") as Brush) ?? ParseBrush("#0F766E");
        var accentTintBrush = (TryFindResource("NdAccentTintBrush") as Brush) ?? ParseBrush("#220F766E");
        var contrastBrush = (TryFindResource("NdAccentContrastBrush") as Brush) ?? Brushes.White;
        var primaryFgBrush = (TryFindResource("TextFillColorPrimaryBrush") as Brush) ?? Brushes.White;
        var secondaryFgBrush = (TryFindResource("TextFillColorSecondaryBrush") as Brush) ?? Brushes.Gray;
        var transparentBorder = (TryFindResource("ControlStrokeColorDefaultBrush") as Brush) ?? Brushes.Transparent;

        // A set of the selected dates makes the lookup for each of the 42 cells cheap.
        var selectedAdditional = new HashSet<DateTime>(_additionalSessions.Select(x => x.Date.Date));

        _calendarDays.Clear();

        for (int i = 0; i < 42; i++)
        {
            var date = gridStart.AddDays(i).Date;
            // Comparing only the month is enough, since six weeks cannot hold the same month of
            // another year.
            var isCurrentMonth = date.Month == _calendarMonth.Month;
            var isPrimaryDate = date == _primaryDate;
            var isSelectedAdditional = selectedAdditional.Contains(date);

            Brush bg = Brushes.Transparent;
            Brush border = Brushes.Transparent;
            Brush fg = isCurrentMonth ? primaryFgBrush : secondaryFgBrush;
            Brush dot = Brushes.Transparent;
            bool showDot = false;

            FontWeight weight = isCurrentMonth ? FontWeights.SemiBold : FontWeights.Normal;
            string toolTip = date.ToString("dddd, dd.MM.yyyy", DeCulture);

            if (isPrimaryDate)
            {
                bg = accentTintBrush;
                border = accentBrush;
                fg = accentBrush;
                dot = accentBrush;
                showDot = true;
                weight = FontWeights.Bold;
                toolTip += " (1. Termin / Starttermin)";
            }
            else if (isSelectedAdditional)
            {
                bg = accentBrush;
                border = accentBrush;
                fg = contrastBrush;
                dot = contrastBrush;
                showDot = true;
                weight = FontWeights.Bold;
                toolTip += " (Ausgewählter Kurstermin – Klicken zum Abwählen)";
            }
            else if (date == DateTime.Today)
            {
                border = transparentBorder;
            }

            _calendarDays.Add(new CourseCalendarDayVm
            {
                Date = date,
                IsCurrentMonth = isCurrentMonth,
                IsPrimaryDate = isPrimaryDate,
                IsSelectedAdditional = isSelectedAdditional,
                BgBrush = bg,
                BorderBrush = border,
                FgBrush = fg,
                DotBrush = dot,
                ShowDot = showDot,
                FontWeight = weight,
                ToolTipText = toolTip
            });
        }
    }

    /// <summary>
    /// Shows or hides the due-days input when the due mode changes, except during initialization.
    /// </summary>
    private void CmbPaymentDueMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        UpdatePaymentDueModeState();
    }

    /// <summary>
    /// Mode 0 hides the day input; mode 1 labels it as days before, and mode 2 plainly as days.
    /// </summary>
    private void UpdatePaymentDueModeState()
    {
        if (CmbPaymentDueMode == null || PanelPaymentDueDays == null) return;

        int mode = Math.Clamp(CmbPaymentDueMode.SelectedIndex, 0, 2);

        PanelPaymentDueDays.Visibility = mode == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (TxtPaymentDueDaysSuffix != null)
        {
            TxtPaymentDueDaysSuffix.Text = mode == 1 ? "Tage vorher" : "Tage";
        }
    }

    /// <summary>
    /// Builds a new options model from the controls and closes the dialog with true. In tour-demo
    /// mode it returns at once, so nothing is stored and the window stays open.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        ResultIsOnlineCourse = RbOnline.IsChecked == true;

        var detailsHtml = BookingServiceRichHtmlHelper.ToSafeHtml(RtbDetails.Document);
        // The logo from the previous options is kept unless the practice logo file can be read and
        // is at most 400,000 bytes.
        string logoBase64 = ResultOptions.LogoBase64 ?? string.Empty;
        
        try
        {
            if (!string.IsNullOrWhiteSpace(_praxis.LogoPath) &&
                File.Exists(_praxis.LogoPath) &&
                new FileInfo(_praxis.LogoPath).Length <= 400_000)
            {
                logoBase64 = Convert.ToBase64String(File.ReadAllBytes(_praxis.LogoPath));
            }
        }
        catch {  }

        int dueMode = Math.Clamp(CmbPaymentDueMode.SelectedIndex, 0, 2);
        // A positive day count is capped at 365; empty, invalid or non-positive input falls back
        // to 14 days for mode 2 and 7 days otherwise.
        int dueDays = int.TryParse((TxtPaymentDueDays.Text ?? "").Trim(), out var days) && days > 0
            ? Math.Min(days, 365)
            : dueMode == 2 ? 14 : 7;

        // Sessions are saved only while multi-day is on and at least one exists; each row's times
        // are normalized first and sorted with the normalized start, so the stored order matches
        // the stored times.
        var currentSessions = (ChkIsMultiDayCourse?.IsChecked == true && _additionalSessions.Count > 0)
            ? _additionalSessions
                .Select(x =>
                {
                    var normalizedTimes = NormalizeSessionTimePair(x.StartTime, x.EndTime);
                    return new
                    {
                        SortKey = GetSessionSortKey(x.Date, normalizedTimes.StartTime),
                        StartTime = normalizedTimes.StartTime,
                        EndTime = normalizedTimes.EndTime,
                        LinkedAppointmentId = x.LinkedAppointmentId ?? string.Empty,
                        Date = x.Date
                    };
                })
                .OrderBy(x => x.SortKey)
                .Select(x => new CourseSessionDateItem
                {
                    DateIso = x.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StartTime = x.StartTime,
                    EndTime = x.EndTime,
                    LinkedAppointmentId = x.LinkedAppointmentId
                })
                .ToList()
            : new List<CourseSessionDateItem>();

        // Multi-day is stored only with at least one session; partial cancellation is stored as
        // null when the course is not multi-day.
        bool isMultiDayEnabled = ChkIsMultiDayCourse?.IsChecked == true && _additionalSessions.Count > 0;

        ResultOptions = new CoursePortalOptionsModel
        {
            HasDetails = ChkHasDetails.IsChecked == true && !string.IsNullOrWhiteSpace(detailsHtml),
            DetailsHtml = detailsHtml,
            PricePerSession = RbPricePerSession.IsChecked == true,

            ShowPaymentInfo = ChkShowPaymentInfo.IsChecked == true,
            PaymentModeHint = (TxtPaymentModeHint.Text ?? string.Empty).Trim(),
            PaymentInfoText = (TxtPaymentInfoText.Text ?? string.Empty).Trim(),
            AutoCreateInvoice = ChkShowPaymentInfo.IsChecked == true && ChkAutoCreateInvoice.IsChecked == true,
            PaymentDueMode = dueMode,
            PaymentDueDays = dueDays,

            AllowWaitlist = ChkAllowWaitlist.IsChecked == true,
            AllowPassCards = ChkAllowPassCards.IsChecked == true,
            PassCardPerSession = RbPassCardPerSession.IsChecked != false,
            IsMultiDayCourse = isMultiDayEnabled,
            AllowPartialCourseCancellation = isMultiDayEnabled
                ? ChkAllowPartialCourseCancellation.IsChecked == true
                : null,
            AdditionalSessions = currentSessions,
            PrimaryCourseAppointmentId = ResultOptions.PrimaryCourseAppointmentId ?? string.Empty,
            CourseSeriesGroupId = ResultOptions.CourseSeriesGroupId ?? string.Empty,
            CourseSeriesBookingMode = ResultOptions.CourseSeriesBookingMode ?? "CLOSED_BLOCK",
            LogoBase64 = logoBase64,

            CreateTeamsLink = ResultIsOnlineCourse && ChkCreateTeamsLink.IsChecked == true,
            CreateZoomLink = ResultIsOnlineCourse && ChkCreateZoomLink.IsChecked == true && ChkCreateTeamsLink.IsChecked != true,
            CustomMeetingUrl = ResultIsOnlineCourse ? (TxtCustomMeetingUrl.Text ?? string.Empty).Trim() : string.Empty,

            OverrideEmailText = ChkOverrideEmailText.IsChecked == true,
            CustomEmailText = (TxtCustomEmailText.Text ?? string.Empty).Trim(),

            AttachDocuments = ChkAttachDocuments.IsChecked == true,
            AttachedPdfs = _pdfs.Select(p => p.Attachment).ToList(),
            AttachedContracts = _contracts.ToList(),
            AttachAnamnese = ChkAttachDocuments.IsChecked == true && ChkAttachAnamnese.IsChecked == true
        };

        // Setting DialogResult closes the modal window, and ShowDialog returns true to the caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Converts a hex color string into a frozen SolidColorBrush, which can be shared and cannot be
    /// changed afterwards.
    /// </summary>
    private static Brush ParseBrush(string hex)
    {
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Fills an empty demo with three weekly sessions after the primary date, one sample PDF entry
    /// and one sample contract reference, and turns multi-day and documents on; lists that already
    /// have entries are left as they are.
    /// </summary>
    private void ApplyTourDemoSamples()
    {
        if (_additionalSessions.Count == 0)
        {
            for (int i = 1; i <= 3; i++)
            {
                var d = _primaryDate.AddDays(i * 7);
                _additionalSessions.Add(new CourseAdditionalSessionRowVm
                {
                    Date = d,
                    DateIso = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StartTime = _defaultStartTime,
                    EndTime = _defaultEndTime
                });
            }
            ChkIsMultiDayCourse.IsChecked = true;
            // These updates are called directly because the multi-day checkbox may already have
            // been checked before the samples were added.
            SortAndNumberAdditionalSessions();
            UpdateMultiDayVisibility();
            UpdatePassCardCourseModeVisibility();
            RebuildCalendarGrid();
        }

        if (_pdfs.Count == 0)
        {
            _pdfs.Add(new CoursePdfDisplayItem(new PdfAttachment
            {
                Name = "Kurs-Infoblatt_Mitbringliste.pdf",
                Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("DEMO")),
                SizeBytes = 184 * 1024
            }));
        }

        if (_contracts.Count == 0)
        {
            _contracts.Add(new BookingContractRef
            {
                TemplateId = "DEMO_CONTRACT_1",
                Title = "Teilnahmebedingungen & Kurs-Info",
                RequiresSignature = false
            });
        }

        ChkAttachDocuments.IsChecked = true;
        UpdateDocumentsPanelState();
    }

    /// <summary>
    /// Scrolls the card for the step into view, lets layout settle and waits 80 ms. If no newer
    /// step has started in the meantime, it then places the overlay with animation at Loaded
    /// priority, after the layout pass.
    /// </summary>
    public async System.Threading.Tasks.Task ShowTourStepAsync(UltraTourStep step)
    {
        _activeTourStep = step;
        PortalDetailsTourOverlay.Visibility = Visibility.Visible;

        if (step.Target == "courseportal:multiday")
            PortalDetailsScrollViewer?.ScrollToTop();
        else if (step.Target == "courseportal:payment")
            CardPortalPaymentInfo?.BringIntoView();
        else if (step.Target == "courseportal:documents")
        {
            PortalDetailsScrollViewer?.ScrollToBottom();
            CardPortalDocuments?.BringIntoView();
        }

        UpdateLayout();
        await System.Threading.Tasks.Task.Delay(80);
        if (!ReferenceEquals(_activeTourStep, step)) return;
        await Dispatcher.InvokeAsync(() => PositionPortalDetailsTour(step, animate: true),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Maps the tour target names to the cards of this window; any other name gives null, and the
    /// overlay then centers the bubble with nothing highlighted.
    /// </summary>
    private FrameworkElement? FindPortalDetailsTourTarget(string target) => target switch
    {
        "courseportal:multiday" => CardPortalModeAndMultiDay,
        "courseportal:payment" => CardPortalPaymentInfo,
        "courseportal:documents" => CardPortalDocuments,
        _ => null
    };

    /// <summary>
    /// Dims the whole overlay except a rounded hole around the target card, draws a ring around the
    /// hole and puts the text bubble next to it. The window size stands in for the overlay size
    /// when the overlay has not been measured yet, and the bubble counts as at least 160 high.
    /// </summary>
    private void PositionPortalDetailsTour(UltraTourStep step, bool animate = false)
    {
        double w = PortalDetailsTourOverlay.ActualWidth, h = PortalDetailsTourOverlay.ActualHeight;
        if (w <= 0 || h <= 0)
        {
            w = ActualWidth;
            h = ActualHeight;
        }
        var fullRect = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(1, w), Math.Max(1, h)));

        PortalDetailsTourBubble.Measure(new Size(PortalDetailsTourBubble.Width, double.PositiveInfinity));
        double bw = PortalDetailsTourBubble.Width;
        double bh = Math.Max(PortalDetailsTourBubble.DesiredSize.Height, 160);

        var target = FindPortalDetailsTourTarget(step.Target);
        Rect rectOverlay = Rect.Empty;
        // The target's corners are mapped into overlay coordinates and the rect is widened by 6 on
        // each side; a failed transform leaves the rect empty.
        if (target != null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0)
        {
            try
            {
                var tl = target.TransformToVisual(PortalDetailsTourOverlay).Transform(new Point(0, 0));
                var br = target.TransformToVisual(PortalDetailsTourOverlay).Transform(new Point(target.ActualWidth, target.ActualHeight));
                rectOverlay = new Rect(tl, br);
                rectOverlay.Inflate(6, 6);
            }
            catch { rectOverlay = Rect.Empty; }
        }

        // With no usable target, the whole overlay is dimmed, the ring is hidden, the stored hole
        // is reset and the bubble is centered, at least 20 from the top.
        if (rectOverlay.IsEmpty)
        {
            PortalDetailsTourDimPath.Data = fullRect;
            PortalDetailsTourHighlightRing.Visibility = Visibility.Collapsed;
            _tourRingShown = false;
            _tourHoleRect = Rect.Empty;
            MovePortalDetailsTourBubble((w - bw) / 2, Math.Max(20, (h - bh) / 2), animate);
            return;
        }

        // When animating from an earlier hole, the geometry starts at the old rect and a 320 ms
        // eased animation moves it to the new one; otherwise it starts at the new rect.
        var holeTarget = new System.Windows.Media.RectangleGeometry(animate && !_tourHoleRect.IsEmpty ? _tourHoleRect : rectOverlay, 12, 12);
        PortalDetailsTourDimPath.Data = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, fullRect, holeTarget);
        if (animate && !_tourHoleRect.IsEmpty)
        {
            holeTarget.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty,
                new System.Windows.Media.Animation.RectAnimation(rectOverlay, TimeSpan.FromMilliseconds(320))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
        }
        _tourHoleRect = rectOverlay;

        // The ring only slides when it was already visible; the first time it jumps straight into
        // place.
        bool ringPop = animate && _tourRingShown;
        PortalDetailsTourHighlightRing.Visibility = Visibility.Visible;
        _tourRingShown = true;
        AnimatePortalDetailsTourProp(PortalDetailsTourHighlightRing, WidthProperty, rectOverlay.Width, ringPop);
        AnimatePortalDetailsTourProp(PortalDetailsTourHighlightRing, HeightProperty, rectOverlay.Height, ringPop);
        AnimatePortalDetailsTourProp(PortalDetailsTourHighlightRing, Canvas.LeftProperty, rectOverlay.X, ringPop);
        AnimatePortalDetailsTourProp(PortalDetailsTourHighlightRing, Canvas.TopProperty, rectOverlay.Y, ringPop);

        // Each side is usable when the bubble fits with an 18 gap and a 12 margin; e.g. with an
        // overlay 800 high, a target ending at 300 and a bubble 200 high, 300 + 18 + 200 = 518 ≤
        // 788, so the bubble goes 18 below the target.
        bool spaceBelow = rectOverlay.Bottom + 18 + bh <= h - 12;
        bool spaceAbove = rectOverlay.Top - 18 - bh >= 12;
        bool spaceRight = rectOverlay.Right + 18 + bw <= w - 12;
        bool spaceLeft = rectOverlay.Left - 18 - bw >= 12;

        double left, top;
        if (spaceBelow) { left = rectOverlay.X + rectOverlay.Width / 2 - bw / 2; top = rectOverlay.Bottom + 18; }
        else if (spaceAbove) { left = rectOverlay.X + rectOverlay.Width / 2 - bw / 2; top = rectOverlay.Top - bh - 18; }
        else if (spaceLeft || spaceRight) { left = (spaceLeft && (!spaceRight || rectOverlay.Left >= w - rectOverlay.Right)) ? rectOverlay.Left - bw - 18 : rectOverlay.Right + 18; top = rectOverlay.Y + rectOverlay.Height / 2 - bh / 2; }
        else { left = w - bw - 28; top = h - bh - 28; }

        // Clamps the bubble so it stays at least 12 inside each overlay edge.
        left = Math.Max(12, Math.Min(left, w - bw - 12));
        top = Math.Max(12, Math.Min(top, h - bh - 12));

        MovePortalDetailsTourBubble(left, top, animate);
    }

    /// <summary>
    /// Moves the bubble, animating only when asked and when it has been placed before.
    /// </summary>
    private void MovePortalDetailsTourBubble(double left, double top, bool animate)
    {
        bool pop = animate && _tourBubblePlaced;
        AnimatePortalDetailsTourProp(PortalDetailsTourBubble, Canvas.LeftProperty, left, pop);
        AnimatePortalDetailsTourProp(PortalDetailsTourBubble, Canvas.TopProperty, top, pop);
        _tourBubblePlaced = true;
    }

    /// <summary>
    /// Animates a double property to its target over 320 ms with ease-in-out. Otherwise any running
    /// animation is removed first, because an animated value would hide the value set locally.
    /// </summary>
    private static void AnimatePortalDetailsTourProp(System.Windows.UIElement el,
        System.Windows.DependencyProperty prop, double to, bool animate)
    {
        if (animate)
        {
            el.BeginAnimation(prop, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
        }
        else
        {
            el.BeginAnimation(prop, null);
            el.SetValue(prop, to);
        }
    }
}
