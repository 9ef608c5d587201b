/*
 * Shows and edits the participant list of one course appointment. On Loaded it reads patients,
 * participants, invoices and pass-card notes together, then works out for each participant the
 * linked invoice, the redeemed stamps, the amount still open and a payment status text with its
 * badge colours. The handlers add patients or guests, record attendance, bill one or all open
 * participants, stamp pass cards, mark invoices paid, and remove participants with a cancellation
 * invoice and promotion from the waitlist. Nearly every change is saved through `_db` and then
 * followed by `LoadDataAsync`, which rebuilds every row object, so code that runs after a reload
 * must look its row up again by entity Id. In tour demo mode the window shows fixed sample rows
 * and every action returns at once, while the overlay methods position a dimmed cut-out and a text
 * bubble over the highlighted area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Microsoft.Extensions.DependencyInjection;
using Button = System.Windows.Controls.Button;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PraxismanagerV2.Views.Windows;

public partial class CourseParticipantsWindow : FluentWindow
{
    /// <summary>
    /// The course whose price, options JSON, start and end times, title and participant cap feed
    /// every price, stamp and status calculation in this window.
    /// </summary>
    private readonly AppointmentEntity _course;
    private readonly IDatabaseService _db;
    private readonly IPdfGenerationService _pdfService;
    private readonly ISnackbarService _snackbar;
    /// <summary>
    /// Called again at each use instead of being stored, so changes to settings such as payment
    /// methods, dark mode, bank data or the form of address take effect on the next load or action.
    /// </summary>
    private readonly Func<PracticeSettingsModel> _getPraxis;
    /// <summary>
    /// Optional location. When it names a linked profile, `CreateInvoiceForParticipantAsync` uses
    /// that profile's invoice prefix and tax text. It also sets the header badge and is passed to
    /// the PDF export.
    /// </summary>
    private readonly PracticeLocation? _location;
    /// <summary>
    /// Set as `ItemsSource` of `IcParticipants` in the constructor. `LoadDataAsync` clears and
    /// refills it, so row objects held across a reload are stale and have to be found again by
    /// `Entity.Id`.
    /// </summary>
    private readonly ObservableCollection<CourseParticipantRowVm> _rows = new();
    /// <summary>
    /// Non-archived patients sorted by surname, then first name. It feeds the patient picker, guest
    /// matching in `EnsureLinkedPatientAsync`, and the lookups that try this list before
    /// `_db.GetPatientAsync`.
    /// </summary>
    private List<PatientEntity> _allPatients = new();
    /// <summary>
    /// One shared list handed to every row as `PaymentOptions`. Its indexes are what
    /// `SelectedPaymentOptionIndex` and `_lastBatchPaymentOptionIndex` point into, so the order in
    /// which options are built matters.
    /// </summary>
    private List<CoursePaymentOption> _paymentOptions = new();
    /// <summary>
    /// Session day the window was opened for. It adds a subtitle suffix and picks the day used by
    /// the stats summary and by the PDF export filter. When null, the course start date is used.
    /// </summary>
    private readonly DateTime? _focusedSessionDate;
    /// <summary>
    /// Index of the payment option chosen in the last batch billing run, preselected in the next
    /// batch dialog. `RefreshPaymentOptions` resets it to 0 when the option list has shrunk below
    /// it.
    /// </summary>
    private int _lastBatchPaymentOptionIndex = 0;
    /// <summary>
    /// True while `LoadDataAsync` rebuilds rows, so `AttendanceChanged` ignores checkbox events
    /// raised when the new rows' `IsPresent` values bind, and does not write statuses back.
    /// </summary>
    private bool _isLoadingUi;
    /// <summary>
    /// When set, `LoadDataAsync` fills sample rows without reading the database, and every action
    /// handler returns before doing any work.
    /// </summary>
    private readonly bool _isTourDemo;
    /// <summary>
    /// Step currently shown by the tour overlay. `SizeChanged` repositions it, and
    /// `ShowTourStepAsync` compares against it after its delay to drop a step that has been
    /// replaced in the meantime.
    /// </summary>
    private PraxismanagerV2.ViewModels.UltraTourStep? _activeTourStep;
    /// <summary>
    /// True once the highlight ring has been placed, so the first placement jumps into position and
    /// later ones animate.
    /// </summary>
    private bool _tourRingShown;
    /// <summary>
    /// Same rule for the bubble: `MoveCoursePartTourBubble` animates only after the first placement
    /// has set this.
    /// </summary>
    private bool _tourBubblePlaced;
    /// <summary>
    /// Last cut-out rectangle. An animated repositioning starts the hole from here, and it is reset
    /// to `Rect.Empty` when a step has no target.
    /// </summary>
    private Rect _tourHoleRect = Rect.Empty;


    /// <summary>
    /// Set to true before the window is closed by the tour itself, so the `Closing` handler does
    /// not end the tour a second time.
    /// </summary>
    public bool IsClosingFromTourManager { get; set; }
    /// <summary>
    /// Stores the dependencies, binds the row collection, restores column widths, builds the
    /// payment options, applies the theme and fills the header. Data is loaded later, on `Loaded`.
    /// </summary>
    public CourseParticipantsWindow(AppointmentEntity course, IDatabaseService db, IPdfGenerationService pdfService, ISnackbarService snackbar,
        Func<PracticeSettingsModel> getPraxis, PracticeLocation? location, DateTime? focusedSessionDate = null, bool isTourDemo = false)
    {
        InitializeComponent();
        _course = course;
        _db = db;
        _pdfService = pdfService;
        _snackbar = snackbar;
        _getPraxis = getPraxis;
        _location = location;
        _focusedSessionDate = focusedSessionDate;
        _isTourDemo = isTourDemo;

        // Bound before any data arrives, so later `Clear` and `Add` calls on `_rows` update the
        // list in place without reassigning the source.
        IcParticipants.ItemsSource = _rows;
        // Runs before the first layout pass, so the header and rows start with the saved widths
        // instead of jumping when the data appears.
        InitializeSavedColumnWidths();
        RefreshPaymentOptions();
        ApplyThemePalette();
        InitializeHeader();

        // The tour overlay gets the main view model as its data context, so its content comes from
        // there. If the service provider or view model is missing, the overlay keeps its default
        // context.
        if (App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel)) is PraxismanagerV2.ViewModels.MainViewModel vm)
            CoursePartTourOverlay.DataContext = vm;
        // Resizing moves the hole and bubble straight to their new positions without animation,
        // but only while a tour step is active.
        SizeChanged += (_, _) => { if (_activeTourStep is not null) PositionCoursePartTour(_activeTourStep, animate: false); };
        // When a demo window is closed by the user rather than by the tour
        // (`IsClosingFromTourManager` false), the running tour is ended. Any exception is
        // swallowed so closing the window is never blocked.
        Closing += (_, _) =>
        {
            if (_isTourDemo && !IsClosingFromTourManager)
            {
                try
                {
                    if (App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel)) is PraxismanagerV2.ViewModels.MainViewModel m && m.IsUltraTourActive)
                        m.EndUltraTourCommand.Execute(null);
                }
                catch { }
            }
        };
        // Loading waits for `Loaded` because the async data fetch needs the window's elements to
        // exist.
        Loaded += async (_, _) => await LoadDataAsync();
    }

    /// <summary>
    /// Each saved width is read under a key per column together with two numbers. The second number
    /// equals the minimum that `SetColumnWidthResource` enforces for that same column.
    /// </summary>
    private void InitializeSavedColumnWidths()
    {
        SetColumnWidthResource(2, PraxismanagerV2.Helpers.TableColumnWidthManager.GetCustomColumnWidth("CourseParticipantsWindow::Col2", 168, 158));
        SetColumnWidthResource(3, PraxismanagerV2.Helpers.TableColumnWidthManager.GetCustomColumnWidth("CourseParticipantsWindow::Col3", 290, 190));
        SetColumnWidthResource(5, PraxismanagerV2.Helpers.TableColumnWidthManager.GetCustomColumnWidth("CourseParticipantsWindow::Col5", 195, 185));
        SetColumnWidthResource(6, PraxismanagerV2.Helpers.TableColumnWidthManager.GetCustomColumnWidth("CourseParticipantsWindow::Col6", 114, 104));
    }

    /// <summary>
    /// Rounds the width to one decimal and clamps it between a per-column minimum and 520 px. For
    /// example, 600 for column 3 becomes 520 and 100 becomes 190. Columns other than 2, 3, 5 and 6
    /// have a minimum of 60. The result is stored as a pixel `GridLength` under the resource key
    /// `CourseCol{n}GridLength`.
    /// </summary>
    private void SetColumnWidthResource(int colIdx, double px)
    {
        int minPx = colIdx switch { 2 => 158, 3 => 190, 5 => 185, 6 => 104, _ => 60 };
        double clamped = Math.Clamp(Math.Round(px, 1), minPx, 520);
        Resources[$"CourseCol{colIdx}GridLength"] = new GridLength(clamped, GridUnitType.Pixel);
    }

    /// <summary>
    /// The thumb's `Tag` holds the column number. Each drag delta is added to the current resource
    /// value and clamped again, so dragging 15 px right on a 290 px column gives 305. A non-numeric
    /// tag ends the handler.
    /// </summary>
    private void HeaderColumnThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb || !int.TryParse(thumb.Tag?.ToString(), out var colIdx)) return;
        if (Resources[$"CourseCol{colIdx}GridLength"] is GridLength gl)
        {
            SetColumnWidthResource(colIdx, gl.Value + e.HorizontalChange);
        }
    }

    /// <summary>
    /// Saves the width only when the drag ends, using the final resource value, so intermediate
    /// positions are never persisted.
    /// </summary>
    private void HeaderColumnThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb || !int.TryParse(thumb.Tag?.ToString(), out var colIdx)) return;
        if (Resources[$"CourseCol{colIdx}GridLength"] is GridLength gl)
        {
            PraxismanagerV2.Helpers.TableColumnWidthManager.SetCustomColumnWidth($"CourseParticipantsWindow::Col{colIdx}", gl.Value, 60);
        }
    }

    /// <summary>
    /// Dark when either the app theme or the practice setting says so. If reading the app theme
    /// throws, only the setting decides.
    /// </summary>
    private bool IsDarkTheme()
    {
        try { return ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark || _getPraxis().IsDarkMode; }
        catch { return _getPraxis().IsDarkMode; }
    }

    /// <summary>
    /// Colours only the stats summary badge. Per-row badge colours are chosen inside
    /// `LoadDataAsync`, which calls this again on every load.
    /// </summary>
    private void ApplyThemePalette()
    {
        bool dark = IsDarkTheme();
        BadgeStatsSummary.Background = CourseParticipantRowVm.ParseBrush(dark ? "#338B5CF6" : "#F3E8FF");
        BadgeStatsSummary.BorderBrush = CourseParticipantRowVm.ParseBrush(dark ? "#88A78BFA" : "#C4B5FD");
        TxtStatsSummary.Foreground = CourseParticipantRowVm.ParseBrush(dark ? "#EDE9FE" : "#5B21B6");
    }

    /// <summary>
    /// Builds one entry for each enabled payment method. Transfer adds two entries with the same
    /// payment type that differ only in the mark-paid flag, and card, credit card and PayPal add
    /// one already-paid entry each. If nothing is enabled, a single open transfer entry is added,
    /// so the list is never empty.
    /// </summary>
    private List<CoursePaymentOption> BuildEnabledPaymentOptions()
    {
        var praxis = _getPraxis();
        var list = new List<CoursePaymentOption>();

        // Wenn Überweisung aktiv ist: Immer beide Optionen (Offen & Bezahlt) anbieten
        if (praxis.PaymentUeberweisungEnabled)
        {
            list.Add(new CoursePaymentOption("Überweisung (Offen)", "Überweisung (Rechnung offen)", "Überweisung", false));
            list.Add(new CoursePaymentOption("Überweisung (Bezahlt)", "Überweisung (bereits bezahlt)", "Überweisung", true));
        }
        if (praxis.PaymentEcCardEnabled)
            list.Add(new CoursePaymentOption("Kartenzahlung (Bezahlt)", "Kartenzahlung (direkt bezahlt)", "Kartenzahlung", true));
        if (praxis.PaymentCreditCardEnabled)
            list.Add(new CoursePaymentOption("Kreditkarte (Bezahlt)", "Kreditkarte (direkt bezahlt)", "Kreditkarte", true));
        if (praxis.PaymentPayPalEnabled)
            list.Add(new CoursePaymentOption("PayPal (Bezahlt)", "PayPal (direkt bezahlt)", "PayPal", true));

        // This fallback is why callers can take index 0 without checking for an empty list.
        if (list.Count == 0)
            list.Add(new CoursePaymentOption("Überweisung (Offen)", "Überweisung (Rechnung offen)", "Überweisung", false));

        return list;
    }

    /// <summary>
    /// Rebuilds the options from the current settings and brings the batch index back into range.
    /// For example, a stored index of 3 with only two options left becomes 0.
    /// </summary>
    private void RefreshPaymentOptions()
    {
        _paymentOptions = BuildEnabledPaymentOptions();
        if (_lastBatchPaymentOptionIndex < 0 || _lastBatchPaymentOptionIndex >= _paymentOptions.Count)
            _lastBatchPaymentOptionIndex = 0;
    }

    /// <summary>
    /// Prefers the window's own snackbar presenter so the message appears inside this window. If
    /// the presenter is missing, or creating or showing the snackbar throws, the shared snackbar
    /// service shows it instead. The early return prevents showing it twice.
    /// </summary>
    private void ShowCourseSnackbar(string title, string message, ControlAppearance appearance, SymbolRegular icon, int seconds = 4)
    {
        try
        {
            if (CourseSnackbarPresenter is not null)
            {
                var cSnackbar = new Snackbar(CourseSnackbarPresenter)
                {
                    Title = title,
                    Content = message,
                    Appearance = appearance,
                    Icon = new SymbolIcon(icon, 14),
                    Timeout = TimeSpan.FromSeconds(seconds)
                };
                cSnackbar.Show();
                return;
            }
        }
        catch { }
        _snackbar.Show(title, message, appearance, new SymbolIcon(icon, 14), TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// Fills title and subtitle, using a fallback title when the course has none. The subtitle
    /// combines weekday, date and times, the price label from the course options, an online or
    /// on-site marker, a portal marker, and the focused day when it differs from the start date.
    /// </summary>
    private void InitializeHeader()
    {
        TxtCourseTitle.Text = string.IsNullOrWhiteSpace(_course.Titel) ? "Workshop / Kurs" : _course.Titel;
        string priceLabel = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson).FormatCoursePriceLabel(_course.CoursePrice, _course.StartTime, _course.EndTime);
        string terminType = _course.IsOnlineCourse ? " · 💻 Online-Kurs" : " · 🏢 Präsenztermin";
        string portalBadge = _course.PublishCourseOnline ? " · 🌐 Im Online-Portal" : "";
        // The suffix is added only when a focused day is set and falls on a different date than
        // the course start, so opening the first session shows no extra day.
        string focusSuffix = _focusedSessionDate.HasValue && _focusedSessionDate.Value.Date != _course.StartTime.Date
            ? $" · Kurstag: {_focusedSessionDate.Value:dd.MM.yyyy}" : "";
        TxtCourseSubtitle.Text = $"{_course.StartTime:dddd, dd.MM.yyyy · HH:mm} – {_course.EndTime:HH:mm} Uhr · {priceLabel}{terminType}{portalBadge}{focusSuffix}";

        if (_location is not null)
        {
            BadgeLocation.Visibility = Visibility.Visible;
            TxtLocationName.Text = _location.IsMobile ? "🚗 " + _location.Name : "📍 " + _location.Name;
            if (!string.IsNullOrWhiteSpace(_location.ColorHex))
            {
                // An invalid colour string makes the converter throw, and the badge then keeps its
                // default background.
                try { BadgeLocation.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(_location.ColorHex)!; }
                catch { }
            }
        }
    }

    /// <summary>
    /// Rebuilds every row from the database. It fetches four data sets in parallel, builds lookups
    /// by Id, drops cancelled participants and lists regular participants before the waitlist. For
    /// each participant it works out the invoice link, the stamps, the open price, the status text
    /// and the badge colours. `_isLoadingUi` is cleared in `finally`, so attendance events work
    /// again even if loading throws.
    /// </summary>
    private async Task LoadDataAsync()
    {
        _isLoadingUi = true;
        try
        {
            // Theme and options are refreshed on every load, so changes made in settings while
            // this window is open show up after the next action.
            ApplyThemePalette();
            RefreshPaymentOptions();
            
            bool dark = IsDarkTheme();
            string onlineBg = dark ? "#330EA5E9" : "#E0F2FE";
            string onlineBorder = dark ? "#8838BDF8" : "#7DD3FC";
            string onlineFg = dark ? "#E0F2FE" : "#0369A1";

            // Demo mode fills the sample rows and returns early. The `finally` block still resets
            // `_isLoadingUi`.
            if (_isTourDemo)
            {
                PopulateTourDemoRows(dark, onlineBg, onlineBorder, onlineFg);
                TxtEmptyHint.Visibility = Visibility.Collapsed;
                if (BorderTableHeader is not null) BorderTableHeader.Visibility = Visibility.Visible;
                UpdateStatsSummary();
                return;
            }

            // The four queries are started before any is awaited, so they run concurrently. The
            // later `await`s on completed tasks only unwrap their results.
            var patientsTask = _db.GetAllPatientsAsync();
            var partsTask = _db.GetParticipantsForAppointmentAsync(_course.Id);
            var invoicesTask = _db.GetAllInvoicesAsync();
            var passNotesTask = _db.GetNotesByCategoryAsync("PassCard");
            await Task.WhenAll(patientsTask, partsTask, invoicesTask, passNotesTask);

            _allPatients = (await patientsTask)
                .Where(p => !p.IsArchived)
                .OrderBy(p => p.Nachname).ThenBy(p => p.Vorname)
                .ToList();
            RefreshFilteredPatientsCombo();

            var invoices = await invoicesTask;
            // Blank Ids are skipped and the lookup ignores case. Ids must be unique ignoring case,
            // otherwise `ToDictionary` throws.
            var invoicesById = invoices.Where(i => !string.IsNullOrWhiteSpace(i.Id))
                .ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);

            var passNotes = await passNotesTask;
            // Pass cards are parsed from notes in the `PassCard` category. Notes that do not parse
            // or have no Id are dropped before the dictionary is built.
            var passCardsById = passNotes.Select(n => PassCardModel.FromNote(n))
                .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Id))
                .ToDictionary(c => c!.Id, c => c!, StringComparer.OrdinalIgnoreCase);

            var courseOpts = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson);
            // The number of stamps a full course needs, taken from the course options for this
            // time span. Every row's stamp and remaining-price maths below uses it.
            int requiredStamps = courseOpts.GetRequiredPassCardStamps(_course.StartTime, _course.EndTime);

            // Participants with status `Storniert` are hidden. The sort key puts `Warteliste` (1)
            // after everyone else (0), and `CreatedAt` orders each group, so waitlist places
            // follow signup order.
            var parts = (await partsTask)
                .Where(p => !string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(p => p.CreatedAt)
                .ToList();

            _rows.Clear();
            
            // Counter for waitlist places: the first waitlisted row gets 1, the next 2, and so on.
            // Regular rows get 0.
            int waitlistPos = 1;
            foreach (var p in parts)
            {
                bool isWaitlist = string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase);
                int currentWaitlistPos = isWaitlist ? waitlistPos++ : 0;

                // An invoice counts as linked only for a non-waitlisted row whose `InvoiceId` is
                // found in the lookup and whose invoice is not cancelled, not held back and not
                // paid by `Storno`.
                InvoiceEntity? linkedInv = null;
                if (!isWaitlist && !string.IsNullOrWhiteSpace(p.InvoiceId) && invoicesById.TryGetValue(p.InvoiceId, out var inv)
                    && !inv.IsCanceled && !inv.IsZurueckgehalten && inv.Zahlart != "Storno")
                {
                    linkedInv = inv;
                }
                else if (!string.IsNullOrWhiteSpace(p.InvoiceId))
                {
                    // In every other case a non-empty `InvoiceId` is cleared and saved at once.
                    // This covers a waitlisted row, an unknown Id or a cancelled invoice, so the
                    // participant no longer points at that invoice.
                    p.InvoiceId = string.Empty;
                    await _db.SaveAppointmentParticipantAsync(p);
                }

                // Stamps are looked up only for regular rows that have a card Id or are flagged as
                // redeemed.
                int redeemedStamps = 0;
                string passCode = string.Empty;
                if (!isWaitlist && (!string.IsNullOrWhiteSpace(p.PassCardId) || p.PassCardRedeemed))
                {
                    // Redemptions for this participant are found through the reference
                    // `COURSEPART:` plus the participant Id.
                    string partRef = "COURSEPART:" + p.Id;
                    PassCardModel? card = null;
                    if (!string.IsNullOrWhiteSpace(p.PassCardId)) passCardsById.TryGetValue(p.PassCardId, out card);
                    // When the stored card Id is missing or unknown, every card is searched for
                    // redemptions with this participant's reference.
                    if (card is null)
                        card = passCardsById.Values.FirstOrDefault(c => PassCardService.CountRedeemedForReference(c, partRef) > 0);
                    if (card is not null)
                    {
                        passCode = card.Code ?? string.Empty;
                        redeemedStamps = PassCardService.CountRedeemedForReference(card, partRef);
                    }
                    // A flagged participant whose redemptions cannot be found is still counted as
                    // one redeemed stamp, so the row is treated as paid by card instead of fully
                    // open.
                    if (redeemedStamps == 0)
                        redeemedStamps = 1;
                }

                // For example, 4 required and 1 redeemed leaves 3. A row with no redemption keeps
                // the full required count.
                int remainingStamps = redeemedStamps > 0 ? Math.Max(0, requiredStamps - redeemedStamps) : requiredStamps;
                // The effective total comes from the course options and the base price. It is the
                // same for every row.
                decimal totalPrice = courseOpts.GetEffectiveTotalPrice(_course.CoursePrice, _course.StartTime, _course.EndTime);
                decimal openCoursePrice = 0;
                // An open amount exists only for regular, not-yet-invoiced rows of a priced
                // course. Without stamps it is the full total. With some stamps left uncovered it
                // is the pro-rata share: total 120, 4 required, 1 redeemed gives 120 × 3 / 4 =
                // 90.00. When every stamp is covered it is 0. `Math.Max(1, …)` avoids dividing by
                // zero.
                if (!isWaitlist && linkedInv is null && totalPrice > 0)
                {
                    if (redeemedStamps == 0)
                    {
                        openCoursePrice = Math.Max(0, totalPrice);
                    }
                    else if (remainingStamps > 0)
                    {
                        openCoursePrice = Math.Round(totalPrice * remainingStamps / Math.Max(1, requiredStamps), 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        openCoursePrice = 0;
                    }
                }
                // Defaults used by a regular row with neither card nor valid invoice: not paid,
                // the open status text and the neutral palette.
                bool isPaid = false;
                string paymentStatusText = "Offen (noch nicht abgerechnet)";
                
                var defaultBg = dark ? "#2B374151" : "#F3F4F6";
                var defaultBorder = dark ? "#669CA3AF" : "#D1D5DB";
                var defaultFg = dark ? "#E5E7EB" : "#374151";

                string badgeBg = defaultBg;
                string badgeBorder = defaultBorder;
                string badgeFg = defaultFg;

                // The branches are checked in order: waitlist, then card plus invoice, then card
                // only, then invoice only. The first match sets the text and palette.
                if (isWaitlist)
                {
                    paymentStatusText = $"⏳ Warteliste (Platz #{currentWaitlistPos})";
                    badgeBg = dark ? "#33D97706" : "#FEF3C7";
                    badgeBorder = dark ? "#88FBBF24" : "#FCD34D";
                    badgeFg = dark ? "#FEF3C7" : "#92400E";
                }
                else if (!string.IsNullOrWhiteSpace(p.PassCardId) && linkedInv is not null)
                {
                    string zk = string.IsNullOrWhiteSpace(linkedInv.Zahlart) ? "Bezahlt" : linkedInv.Zahlart;
                    // Paid when the gross total is zero or less, or when the amount paid reaches
                    // it. Gross 90 with 90 paid is paid; the text then shows stamps, payment type
                    // and invoice number.
                    if (linkedInv.SummeBrutto <= 0 || linkedInv.BetragBezahlt >= linkedInv.SummeBrutto)
                    {
                        isPaid = true;
                        paymentStatusText = $"✅ Bezahlt ({redeemedStamps}/{requiredStamps} Stempel + {zk} · {linkedInv.RechnungsNummer})";
                        badgeBg = dark ? "#2E16A34A" : "#DCFCE7";
                        badgeBorder = dark ? "#884ADE80" : "#86EFAC";
                        badgeFg = dark ? "#DCFCE7" : "#166534";
                    }
                    else
                    {
                        // Outstanding amount, never below zero. For example, gross 90 with 40 paid
                        // leaves 50.00.
                        decimal remaining = Math.Max(0, linkedInv.SummeBrutto - linkedInv.BetragBezahlt);
                        // A marker in the participant notes records that this invoice was
                        // e-mailed. It selects the sent text instead of the plain open text.
                        if (AppointmentParticipantEntity.IsInvoiceMarkedSent(p.Notes, linkedInv.Id))
                        {
                            paymentStatusText = $"📧 {redeemedStamps}/{requiredStamps} Stempel · RE gesendet ({linkedInv.RechnungsNummer} · {remaining:N2} € offen)";
                            badgeBg = dark ? "#330284C7" : "#E0F2FE";
                            badgeBorder = dark ? "#8838BDF8" : "#7DD3FC";
                            badgeFg = dark ? "#E0F2FE" : "#0369A1";
                        }
                        else
                        {
                            paymentStatusText = $"⏳ {redeemedStamps}/{requiredStamps} Stempel · Rest offen ({linkedInv.RechnungsNummer} · {remaining:N2} €)";
                            badgeBg = dark ? "#33D97706" : "#FEF3C7";
                            badgeBorder = dark ? "#88FBBF24" : "#FCD34D";
                            badgeFg = dark ? "#FEF3C7" : "#92400E";
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(p.PassCardId))
                {
                    // A card row with a remaining price and no invoice yet gets a status asking
                    // for the rest to be billed.
                    if (openCoursePrice > 0)
                    {
                        paymentStatusText = $"⚠️ {redeemedStamps}/{requiredStamps} Stempel · Rest {openCoursePrice:N2} € noch abzurechnen";
                        badgeBg = dark ? "#33D97706" : "#FEF3C7";
                        badgeBorder = dark ? "#88FBBF24" : "#FCD34D";
                        badgeFg = dark ? "#FEF3C7" : "#92400E";
                    }
                    else
                    {
                        isPaid = true;
                        // Fully covered by stamps. Courses needing more than one stamp show the
                        // stamp ratio; single-stamp courses show the redemption number when one is
                        // stored.
                        paymentStatusText = requiredStamps > 1
                            ? $"✅ Bezahlt (Mehrfachkarte · {redeemedStamps}/{requiredStamps} Stempel)"
                            : p.PassCardRedemptionNumber > 0
                                ? $"✅ Bezahlt (10er-Karte #{p.PassCardRedemptionNumber})"
                                : "✅ Bezahlt (10er-Karte)";
                        badgeBg = dark ? "#2E16A34A" : "#DCFCE7";
                        badgeBorder = dark ? "#884ADE80" : "#86EFAC";
                        badgeFg = dark ? "#DCFCE7" : "#166534";
                    }
                }
                else if (linkedInv is not null)
                {
                    // Invoice without a card uses the same paid, sent and open rules as the
                    // card-plus-invoice branch, only with shorter texts.
                    if (linkedInv.SummeBrutto <= 0 || linkedInv.BetragBezahlt >= linkedInv.SummeBrutto)
                    {
                        isPaid = true;
                        string zk = string.IsNullOrWhiteSpace(linkedInv.Zahlart) ? "Bezahlt" : linkedInv.Zahlart;
                        paymentStatusText = $"✅ Bezahlt ({zk} · {linkedInv.RechnungsNummer})";
                        badgeBg = dark ? "#2E16A34A" : "#DCFCE7";
                        badgeBorder = dark ? "#884ADE80" : "#86EFAC";
                        badgeFg = dark ? "#DCFCE7" : "#166534";
                    }
                    else
                    {
                        decimal remaining = Math.Max(0, linkedInv.SummeBrutto - linkedInv.BetragBezahlt);
                        if (AppointmentParticipantEntity.IsInvoiceMarkedSent(p.Notes, linkedInv.Id))
                        {
                            paymentStatusText = $"📧 RE gesendet ({linkedInv.RechnungsNummer} · {remaining:N2} € offen)";
                            badgeBg = dark ? "#330284C7" : "#E0F2FE";
                            badgeBorder = dark ? "#8838BDF8" : "#7DD3FC";
                            badgeFg = dark ? "#E0F2FE" : "#0369A1";
                        }
                        else
                        {
                            paymentStatusText = $"⏳ Rechnung offen ({linkedInv.RechnungsNummer} · {remaining:N2} €)";
                            badgeBg = dark ? "#33D97706" : "#FEF3C7";
                            badgeBorder = dark ? "#88FBBF24" : "#FCD34D";
                            badgeFg = dark ? "#FEF3C7" : "#92400E";
                        }
                    }
                }

                // `SelectedPaymentOptionIndex` starts at 0 on every reload, so a choice made
                // earlier on a row object does not carry over. `IsPresent` is true only for
                // regular rows whose status is `Teilgenommen`.
                _rows.Add(new CourseParticipantRowVm
                {
                    Entity = p,
                    FocusedSessionDate = _focusedSessionDate,
                    WaitlistPosition = currentWaitlistPos,
                    LinkedInvoice = linkedInv,
                    RedeemedStamps = redeemedStamps,
                    RequiredStamps = requiredStamps,
                    OpenCoursePriceToBill = openCoursePrice,
                    PassCardCode = passCode,
                    IsPaid = isPaid,
                    PaymentStatusText = paymentStatusText,
                    PaymentBadgeBgHex = badgeBg,
                    PaymentBadgeBorderHex = badgeBorder,
                    PaymentBadgeFgHex = badgeFg,
                    OnlineBadgeBgHex = onlineBg,
                    OnlineBadgeBorderHex = onlineBorder,
                    OnlineBadgeFgHex = onlineFg,
                    PaymentOptions = _paymentOptions,
                    IsPresent = !isWaitlist && string.Equals(p.Status, "Teilgenommen", StringComparison.OrdinalIgnoreCase),
                    SelectedPaymentOptionIndex = 0
                });
            }

            // The empty hint and the table header are swapped depending on whether any row was
            // built.
            TxtEmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (BorderTableHeader is not null) BorderTableHeader.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatsSummary();
        }
        finally
        {
            _isLoadingUi = false;
        }
    }

    /// <summary>
    /// Counts regular, waitlisted and paid regular rows, plus regular rows not cancelled on the
    /// target day. For example, 8 regulars with a cap of 10, 5 paid, 2 waitlisted and 7 active on
    /// the day give "8 / 10 Plätze · 5 bezahlt · 2 Warteliste · Am dd.MM.: 7 aktiv". The day part
    /// appears only when that count differs from the regular count.
    /// </summary>
    private void UpdateStatsSummary()
    {
        int regularCount = _rows.Count(r => !r.IsWaitlisted);
        int waitlistCount = _rows.Count(r => r.IsWaitlisted);
        int paidCount = _rows.Count(r => !r.IsWaitlisted && r.IsPaid);
        // The target day is the focused session, or the course start when none is set. Only the
        // date part is compared.
        var targetDay = (_focusedSessionDate ?? _course.StartTime).Date;
        int activeForSelectedDay = _rows.Count(r => !r.IsWaitlisted && !AppointmentParticipantEntity.IsSessionDateCancelled(r.Entity.Notes, targetDay));
        string seatsText = _course.MaxParticipants > 0 ? $"{regularCount} / {_course.MaxParticipants} Plätze" : $"{regularCount} Teilnehmer";
        string waitText = waitlistCount > 0 ? $" · {waitlistCount} Warteliste" : "";
        string dayStatText = activeForSelectedDay != regularCount ? $" · Am {targetDay:dd.MM.}: {activeForSelectedDay} aktiv" : "";
        TxtStatsSummary.Text = $"{seatsText} · {paidCount} bezahlt{waitText}{dayStatText}";
    }

    /// <summary>
    /// An empty filter shows the first 150 patients. Otherwise up to 100 patients whose display
    /// name, e-mail or city contains the text (ignoring case) are shown. The previous selection is
    /// kept if it is still in the list, otherwise the first entry, or nothing for an empty list, is
    /// selected.
    /// </summary>
    private void RefreshFilteredPatientsCombo()
    {
        var query = (TxtPatientFilter.Text ?? string.Empty).Trim();
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _allPatients.Take(150).ToList()
            : _allPatients.Where(p =>
                (p.DisplayName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (p.Email ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (p.Ort ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
            ).Take(100).ToList();

        var prevId = (CmbPatients.SelectedItem as PatientEntity)?.Id;
        CmbPatients.ItemsSource = filtered;
        if (!string.IsNullOrEmpty(prevId))
            CmbPatients.SelectedItem = filtered.FirstOrDefault(p => p.Id == prevId) ?? filtered.FirstOrDefault();
        else
            CmbPatients.SelectedItem = filtered.FirstOrDefault();
    }

    private void TxtPatientFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshFilteredPatientsCombo();
    }

    /// <summary>
    /// Can run before both panels are assigned while the XAML is still being built, so it returns
    /// until they exist. Then exactly one panel is shown, depending on the mode radio button.
    /// </summary>
    private void AddModeChanged(object sender, RoutedEventArgs e)
    {
        if (PanelExistingPatient is null || PanelGuestParticipant is null) return;
        bool existing = RbModeExisting.IsChecked == true;
        PanelExistingPatient.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;
        PanelGuestParticipant.Visibility = existing ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Asks only when a cap is set (above 0) and the regular participants already reach it, for
    /// example 10 of 10. Yes means waitlist, No means book anyway above the cap, and Cancel aborts.
    /// Without a cap, or below it, the participant is added as regular without asking.
    /// </summary>
    private (bool proceed, bool asWaitlist) ConfirmCapacityOrWaitlist()
    {
        int regularCount = _rows.Count(r => !r.IsWaitlisted);
        if (_course.MaxParticipants > 0 && regularCount >= _course.MaxParticipants)
        {
            string msg = $"Alle {_course.MaxParticipants} regulären Plätze ({regularCount}/{_course.MaxParticipants}) sind bereits belegt.\n\n" +
                "• JA = Auf die Warteliste setzen (rückt automatisch nach, sobald ein Platz frei wird)\n" +
                "• NEIN = Trotzdem direkt als festen Teilnehmer eintragen (Überbuchung)\n" +
                "• ABBRECHEN = Nicht eintragen";
            var result = AppDialog.Show(msg, "Kurs ausgebucht – Warteliste?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return (false, false);
            return (true, result == MessageBoxResult.Yes);
        }
        return (true, false);
    }

    /// <summary>
    /// Adds the selected patient. A patient already on the list needs a confirmation, and a full
    /// course asks about the waitlist. Contact fields are copied from the patient record before
    /// saving. After saving, the list is reloaded, and only then is an invoice offered, because the
    /// offer looks up the new row in `_rows`.
    /// </summary>
    private async void AddExistingParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (CmbPatients.SelectedItem is not PatientEntity pat)
        {
            ShowCourseSnackbar("Hinweis", "Bitte wähle zuerst einen Patienten aus.", ControlAppearance.Caution, SymbolRegular.Warning24, 3);
            return;
        }

        if (_rows.Any(r => string.Equals(r.Entity.PatientId, pat.Id, StringComparison.OrdinalIgnoreCase)))
        {
            if (AppDialog.Show($"{pat.DisplayName} steht bereits auf der Teilnehmerliste. Trotzdem ein zweites Mal hinzufügen?", "Bereits eingetragen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        var capacity = ConfirmCapacityOrWaitlist();
        if (!capacity.proceed) return;
        bool asWaitlist = capacity.asWaitlist;

        // The full name is built from trimmed first and last name, skipping blanks. If both are
        // empty, the display name is used.
        string fullName = string.Join(" ", new[] { pat.Vorname?.Trim(), pat.Nachname?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(fullName)) fullName = pat.DisplayName;
        // Mobile number when present, otherwise the general contact field.
        string phone = string.IsNullOrWhiteSpace(pat.Mobiltelefon) ? (pat.KontaktInfo ?? string.Empty) : pat.Mobiltelefon;
        // The address is stored as "street number, postcode city". `EnsureLinkedPatientAsync`
        // later splits it again at the last comma.
        string address = string.Join(", ", new[] { (pat.Strasse + " " + pat.Hausnummer).Trim(), (pat.PLZ + " " + pat.Ort).Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var entity = new AppointmentParticipantEntity
        {
            AppointmentId = _course.Id,
            PatientId = pat.Id,
            ParticipantName = fullName,
            ParticipantEmail = pat.Email ?? string.Empty,
            ParticipantPhone = phone,
            ParticipantAddress = address,
            Status = asWaitlist ? "Warteliste" : "Angemeldet",
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now
        };
        // A waitlisted participant gets status `Warteliste` and is never offered an invoice here,
        // matching `LoadDataAsync`, which never links invoices to waitlist rows.
        await _db.SaveAppointmentParticipantAsync(entity);

        await LoadDataAsync();
        if (asWaitlist)
        {
            ShowCourseSnackbar("Warteliste", $"{fullName} wurde auf die Warteliste gesetzt.", ControlAppearance.Info, SymbolRegular.Clock24, 3);
        }
        else
        {
            await OfferAutoInvoiceForNewParticipantAsync(entity);
        }
    }

    /// <summary>
    /// Adds a guest with no patient record (empty `PatientId`). At least a first or last name is
    /// required. A matching patient is found or created only later, when billing or linking needs
    /// one.
    /// </summary>
    private async void AddGuestParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        string vorname = (TxtGuestVorname.Text ?? string.Empty).Trim();
        string nachname = (TxtGuestNachname.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(vorname) && string.IsNullOrWhiteSpace(nachname))
        {
            ShowCourseSnackbar("Fehlende Daten", "Bitte mindestens Vor- oder Nachname angeben.", ControlAppearance.Caution, SymbolRegular.Warning24, 3);
            return;
        }

        var capacity = ConfirmCapacityOrWaitlist();
        if (!capacity.proceed) return;
        bool asWaitlist = capacity.asWaitlist;

        var entity = new AppointmentParticipantEntity
        {
            AppointmentId = _course.Id,
            PatientId = string.Empty,
            ParticipantName = (vorname + " " + nachname).Trim(),
            ParticipantEmail = (TxtGuestEmail.Text ?? string.Empty).Trim(),
            ParticipantPhone = (TxtGuestPhone.Text ?? string.Empty).Trim(),
            Status = asWaitlist ? "Warteliste" : "Angemeldet",
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now
        };
        await _db.SaveAppointmentParticipantAsync(entity);

        // The input fields are cleared only after the save, so a failed save leaves what was typed
        // in place.
        TxtGuestVorname.Text = string.Empty;
        TxtGuestNachname.Text = string.Empty;
        TxtGuestEmail.Text = string.Empty;
        TxtGuestPhone.Text = string.Empty;

        await LoadDataAsync();
        if (asWaitlist)
        {
            ShowCourseSnackbar("Warteliste", $"{entity.ParticipantName} wurde auf die Warteliste gesetzt.", ControlAppearance.Info, SymbolRegular.Clock24, 3);
        }
        else
        {
            await OfferAutoInvoiceForNewParticipantAsync(entity);
        }
    }

    /// <summary>
    /// Offers an invoice for a newly added regular participant. This needs a base price above 0,
    /// the course option for automatic invoices, and a row that `CanBill`. The invoice is an open
    /// transfer created without patient dialogs, so guests are matched or given a new record
    /// silently.
    /// </summary>
    private async Task OfferAutoInvoiceForNewParticipantAsync(AppointmentParticipantEntity entity)
    {
        if (_course.CoursePrice <= 0) return;
        var options = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson);
        if (!options.ShouldAutoCreateInvoice) return;

        var row = _rows.FirstOrDefault(r => r.Entity.Id == entity.Id);
        if (row is null || !row.CanBill) return;

        // The e-mail comes from the participant record. With an address the invoice is sent at
        // once; without one only a confirmation snackbar appears.
        string email = (row.Entity.Email ?? string.Empty).Trim();
        string msg = !string.IsNullOrWhiteSpace(email)
            ? $"Für diesen Kurs ist Vorauszahlung (Überweisung) hinterlegt.\n\nSoll für „{row.DisplayName}“ jetzt gleich eine Rechnung über {_course.CoursePrice:N2} € erstellt und per E-Mail an {email} mitgeschickt werden?"
            : $"Für diesen Kurs ist Vorauszahlung (Überweisung) hinterlegt.\n\nSoll für „{row.DisplayName}“ jetzt gleich eine Rechnung über {_course.CoursePrice:N2} € erstellt werden?";

        if (AppDialog.Show(msg, "Rechnung bei Vorauszahlung erstellen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var inv = await CreateInvoiceForParticipantAsync(row, "Überweisung", markPaid: false, allowInteractivePatientPrompt: false);
        if (inv is null) return;

        if (!string.IsNullOrWhiteSpace(email))
        {
            await SendInvoiceEmailToParticipantAsync(inv, row.Entity, email);
        }
        else
        {
            ShowCourseSnackbar("Rechnung erstellt", $"Beleg {inv.RechnungsNummer} über {inv.SummeBrutto:N2} € erstellt.", ControlAppearance.Success, SymbolRegular.Receipt24, 4);
        }
        // Reload so the row shows the new invoice and, if it was sent, the sent status.
        await LoadDataAsync();
    }

    /// <summary>
    /// Returns an empty string unless the invoice is active, still has an open amount above 0 and a
    /// PayPal.me name is known. The name stored on the invoice wins over the current settings. For
    /// example, gross 120 with nothing paid gives a button for 120.00. The `[[text|url]]` link is
    /// worded as the main way to pay when the invoice's payment type is PayPal, otherwise as an
    /// alternative.
    /// </summary>
    private static string BuildCourseInvoicePayPalBlock(InvoiceEntity inv, PracticeSettingsModel praxis, bool isSie)
    {
        // The open amount is rounded to cents half away from zero, the same rounding used for
        // prices and VAT elsewhere in the window.
        decimal openAmount = Math.Round(inv.SummeBrutto - inv.BetragBezahlt, 2, MidpointRounding.AwayFromZero);
        if (inv.IsCanceled || inv.IsZurueckgehalten || openAmount <= 0)
            return string.Empty;

        var payPalMe = string.IsNullOrWhiteSpace(inv.Snapshot_PayPalMeName) ? (praxis.PayPalMeName?.Trim() ?? string.Empty) : inv.Snapshot_PayPalMeName.Trim();
        string praxisName = string.IsNullOrWhiteSpace(inv.Snapshot_PraxisName) ? (praxis.PraxisName?.Trim() ?? string.Empty) : inv.Snapshot_PraxisName.Trim();
        if (string.IsNullOrEmpty(payPalMe))
            return string.Empty;

        string url = PraxismanagerV2.Helpers.PayPalUrlHelper.BuildPaymentUrl(payPalMe, openAmount, inv.RechnungsNummer, praxisName);
        if (string.IsNullOrEmpty(url))
            return string.Empty;

        string link = $"[[Jetzt mit PayPal bezahlen ({openAmount:N2} €)|{url}]]";
        if (string.Equals(inv.Zahlart, "PayPal", StringComparison.OrdinalIgnoreCase))
        {
            return isSie
                ? $"\n\nSie können den Betrag von {openAmount:N2} € direkt über folgenden Button mit PayPal begleichen:\n{link}"
                : $"\n\nDu kannst den Betrag von {openAmount:N2} € direkt über folgenden Button mit PayPal begleichen:\n{link}";
        }
        return isSie
            ? $"\n\nAlternativ können Sie den Betrag von {openAmount:N2} € auch direkt per PayPal begleichen:\n{link}"
            : $"\n\nAlternativ kannst du den Betrag von {openAmount:N2} € auch direkt per PayPal begleichen:\n{link}";
    }

    /// <summary>
    /// Writes the invoice PDF into a new unique temp folder, builds a formal or informal message,
    /// sends it with the PDF attached, then records the send in the participant notes and saves. It
    /// returns false without a message if the patient cannot be found. Any exception shows a
    /// snackbar saying the invoice exists but the mail failed, and returns false.
    /// </summary>
    private async Task<bool> SendInvoiceEmailToParticipantAsync(InvoiceEntity inv, AppointmentParticipantEntity part, string recipientEmail)
    {
        try
        {
            var patient = _allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? await _db.GetPatientAsync(inv.PatientId);
            if (patient == null) return false;

            var items = await _db.GetInvoiceItemsAsync(inv.Id);

            string tempDir = Path.Combine(Path.GetTempPath(), "SolreToCourseInvoices_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string pdfPath = Path.Combine(tempDir, "Rechnung_" + inv.RechnungsNummer + ".pdf");

            await _pdfService.GeneratePdfFromDataAsync(inv, patient, items, pdfPath, false, false);

            var praxis = _getPraxis();
            string anrede = patient.Briefanrede(praxis.StandardAnsprache);
            // The formal form is used when the letter salutation contains one of the formal words,
            // or when the default form of address setting is `Sie`.
            bool isSie = anrede.Contains("Frau") || anrede.Contains("Herr") || anrede.Contains("geehrte") || praxis.StandardAnsprache == "Sie";

            string shortName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.PraxisName : praxis.Inhaber;
            string courseTitle = string.IsNullOrWhiteSpace(_course.Titel) ? "Kurs / Workshop" : _course.Titel.Trim();
            
            string subject = $"Rechnung {inv.RechnungsNummer} – {courseTitle} ({praxis.PraxisName})";
            // The bank block is added only when an IBAN is set. BIC is optional, and the invoice
            // number becomes the transfer reference.
            string ibanBlock = string.IsNullOrWhiteSpace(praxis.Iban)
                ? ""
                : $"\nBankverbindung: {praxis.Bank} · IBAN: {praxis.Iban}{(string.IsNullOrWhiteSpace(praxis.Bic) ? "" : " · BIC: " + praxis.Bic)}\nVerwendungszweck: {inv.RechnungsNummer}";
            string payPalLine = BuildCourseInvoicePayPalBlock(inv, praxis, isSie);
            string body = isSie
                ? $"{anrede}\n\nvielen Dank für Ihre Anmeldung zum Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr.\n\nIm Anhang erhalten Sie Ihre Rechnung {inv.RechnungsNummer} über {inv.SummeBrutto:N2} € mit der Bitte um Überweisung vorab.{ibanBlock}{payPalLine}\n\nViele Grüße,\n{shortName}"
                : $"{anrede}\n\nvielen Dank für deine Anmeldung zum Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr.\n\nIm Anhang erhältst du deine Rechnung {inv.RechnungsNummer} über {inv.SummeBrutto:N2} € mit der Bitte um Überweisung vorab.{ibanBlock}{payPalLine}\n\nViele Grüße,\n{shortName}";
            var attachments = new List<string> { pdfPath };
            await App.Services.GetRequiredService<IEmailService>().SendEmailAsync(recipientEmail.Trim(), subject, body, attachments);

            // The sent marker is written only after sending returned, so a failed send leaves the
            // row in the open-but-not-sent state.
            part.Notes = AppointmentParticipantEntity.MarkInvoiceSent(part.Notes, inv.Id);
            part.ModifiedAt = DateTime.Now;
            await _db.SaveAppointmentParticipantAsync(part);

            ShowCourseSnackbar("Rechnung erstellt & gesendet", $"Rechnung {inv.RechnungsNummer} wurde erstellt und an {recipientEmail} versendet.", ControlAppearance.Success, SymbolRegular.Mail24, 4);
            return true;
        }
        catch (Exception ex)
        {
            ShowCourseSnackbar("E-Mail-Fehler", "Rechnung " + inv.RechnungsNummer + " wurde erstellt, aber der E-Mail-Versand schlug fehl: " + ex.Message, ControlAppearance.Caution, SymbolRegular.Warning24, 5);
            return false;
        }
    }


    /// <summary>
    /// Saves attendance at once by setting the status to `Teilgenommen` or back to `Angemeldet`,
    /// depending on the row's `IsPresent`. It is skipped during loading and in demo mode.
    /// </summary>
    private async void AttendanceChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingUi || _isTourDemo) return;
        if (sender is CheckBox cb && cb.DataContext is CourseParticipantRowVm row)
        {
            row.Entity.Status = row.IsPresent ? "Teilgenommen" : "Angemeldet";
            row.Entity.ModifiedAt = DateTime.Now;
            await _db.SaveAppointmentParticipantAsync(row.Entity);
        }
    }

    /// <summary>
    /// Returns the patient for a row, or finds or creates one. An existing `PatientId` other than
    /// `PORTAL` is looked up directly and may return null. Otherwise a patient is matched by
    /// e-mail, then by exact first and last name, and a new record is created if none matches. With
    /// prompts, Cancel or No returns null and nothing is saved.
    /// </summary>
    private async Task<PatientEntity?> EnsureLinkedPatientAsync(CourseParticipantRowVm row, bool allowInteractivePrompt)
    {
        var p = row.Entity;

        if (!string.IsNullOrWhiteSpace(p.PatientId) && !string.Equals(p.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase))
        {
            return _allPatients.FirstOrDefault(x => x.Id == p.PatientId) ?? await _db.GetPatientAsync(p.PatientId);
        }

        string rawName = (p.ParticipantName ?? string.Empty).Trim();
        // Splits at the last space: a three-word name gives the first two words as first name and
        // the last as surname. A single word becomes the first name only, which skips matching by
        // name below.
        int lastSpace = rawName.LastIndexOf(' ');
        string guestVorname = lastSpace > 0 ? rawName.Substring(0, lastSpace).Trim() : rawName;
        string guestNachname = lastSpace > 0 ? rawName.Substring(lastSpace + 1).Trim() : string.Empty;

        // Splits at the last comma into street and postcode-plus-city, the reverse of what
        // `AddExistingParticipant_Click` builds. Without a comma, text starting with a digit
        // counts as postcode and city, anything else as street.
        string raw = (p.ParticipantAddress ?? string.Empty).Trim();
        string strasse = string.Empty, plzOrt = string.Empty;
        if (!string.IsNullOrEmpty(raw))
        {
            int commaIdx = raw.LastIndexOf(',');
            if (commaIdx >= 0)
            {
                strasse = raw.Substring(0, commaIdx).Trim();
                plzOrt = raw.Substring(commaIdx + 1).Trim();
            }
            else
            {
                if (char.IsDigit(raw[0])) plzOrt = raw;
                else strasse = raw;
            }
        }

        PatientEntity? candidate = null;
        // An e-mail match (trimmed, ignoring case) is tried first because it is more specific. A
        // name match runs only if no e-mail matched and a surname exists.
        if (!string.IsNullOrWhiteSpace(p.ParticipantEmail))
        {
            candidate = _allPatients.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Email)
                && string.Equals(x.Email.Trim(), p.ParticipantEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        if (candidate is null && !string.IsNullOrWhiteSpace(guestNachname))
        {
            candidate = _allPatients.FirstOrDefault(x =>
                string.Equals((x.Vorname ?? "").Trim(), guestVorname, StringComparison.OrdinalIgnoreCase)
                && string.Equals((x.Nachname ?? "").Trim(), guestNachname, StringComparison.OrdinalIgnoreCase));
        }

        if (candidate is not null)
        {
            bool proceedLink = true;
            // With prompts, Yes links the match, No falls through to creating a new record, and
            // Cancel returns null. Without prompts, the match is linked silently.
            if (allowInteractivePrompt)
            {
                var res = AppDialog.ShowWithDetails(
                    "In der Kartei wurde ein passender Patient gefunden:",
                    BuildCandidatePatientDetailsDropdown(candidate),
                    "Soll dieser Teilnehmer mit dieser Akte verknüpft werden? (Nein = stattdessen neue Akte anlegen)",
                    "Patienten verknüpfen",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (res == MessageBoxResult.Cancel) return null;
                proceedLink = (res == MessageBoxResult.Yes);
            }

            if (proceedLink)
            {
                p.PatientId = candidate.Id;
                p.ModifiedAt = DateTime.Now;
                await _db.SaveAppointmentParticipantAsync(p);
                return candidate;
            }
        }
        else if (allowInteractivePrompt)
        {
            var createRes = AppDialog.Show(
                "Für „" + p.DisplayName + "“ existiert noch keine Patienten-Akte in der Kartei.\nSoll jetzt automatisch eine neue Akte angelegt werden (erforderlich für Rechnungen & Mahnwesen)?",
                "Neue Patienten-Akte anlegen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (createRes != MessageBoxResult.Yes) return null;
        }

        // A missing first name becomes `Kursteilnehmer`, and the phone goes into the general
        // contact field.
        var (plz, ort) = SplitPlzOrt(plzOrt);
        var newPat = new PatientEntity
        {
            Vorname = string.IsNullOrWhiteSpace(guestVorname) ? "Kursteilnehmer" : guestVorname,
            Nachname = guestNachname,
            Email = p.ParticipantEmail?.Trim() ?? string.Empty,
            KontaktInfo = p.ParticipantPhone?.Trim() ?? string.Empty,
            Strasse = strasse,
            PLZ = plz,
            Ort = ort,
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now
        };

        await _db.SavePatientAsync(newPat);
        // Added to the cache so later lookups in this window, such as those after invoice
        // creation, find the new patient without a database call.
        _allPatients.Add(newPat);

        p.PatientId = newPat.Id;
        p.ModifiedAt = DateTime.Now;
        await _db.SaveAppointmentParticipantAsync(p);

        // Also adds the patient to the patients page view model if one can be resolved, so that
        // list shows it without reloading. Failures are ignored because the record is already
        // saved.
        try
        {
            var patientsVm = App.Services.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
            if (patientsVm is not null && !patientsVm.Patients.Any(x => x.Id == newPat.Id))
            {
                patientsVm.Patients.Add(newPat);
            }
        }
        catch { }

        return newPat;
    }

    /// <summary>
    /// A leading all-digit token before the first space is taken as the postcode: "12345 Town"
    /// gives ("12345", "Town"). Otherwise everything becomes the city, so "12345" alone or "Some
    /// Town" give an empty postcode.
    /// </summary>
    private static (string Plz, string Ort) SplitPlzOrt(string plzOrt)
    {
        if (string.IsNullOrWhiteSpace(plzOrt))
            return (string.Empty, string.Empty);
        string trimmed = plzOrt.Trim();
        int spaceIdx = trimmed.IndexOf(' ');
        if (spaceIdx > 0)
        {
            string first = trimmed.Substring(0, spaceIdx);
            if (first.All(char.IsDigit))
                return (first, trimmed.Substring(spaceIdx + 1).Trim());
        }
        return (string.Empty, trimmed);
    }

    /// <summary>
    /// Builds the body of the patient-match dialog: the name with postcode and city, a Details
    /// toggle button, and a hidden card with e-mail, birth date, phone and address. Missing values
    /// are shown as a dash. Clicking the name or the button shows or hides the card.
    /// </summary>
    private static UIElement BuildCandidatePatientDetailsDropdown(PatientEntity candidate)
    {
        var panel = new StackPanel();

        string titleText = (candidate.PLZ + " " + candidate.Ort).Trim();
        string headerTitle = string.IsNullOrWhiteSpace(titleText) ? candidate.DisplayName : candidate.DisplayName + " (" + titleText + ")";

        var headerRow = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        var headerText = new TextBlock
        {
            Text = headerTitle,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        headerText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var arrowPath = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M 1,2.5 L 5,6.5 L 9,2.5"),
            StrokeThickness = 1.6,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Width = 10,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 1, 0, 0)
        };
        arrowPath.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "TextFillColorSecondaryBrush");

        var detailsLabel = new TextBlock
        {
            Text = "Details",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        detailsLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var btnContent = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        btnContent.Children.Add(detailsLabel);
        btnContent.Children.Add(arrowPath);

        // A custom template replaces the default button chrome with a rounded themed border around
        // a content presenter.
        var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.PaddingProperty, new Thickness(10, 3, 10, 3));
        border.AppendChild(new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)));
        template.VisualTree = border;

        var arrowBtn = new Button
        {
            Content = btnContent,
            Cursor = System.Windows.Input.Cursors.Hand,
            MinWidth = 0,
            MinHeight = 0,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null,
            Template = template
        };

        headerRow.Children.Add(headerText);
        headerRow.Children.Add(arrowBtn);
        panel.Children.Add(headerRow);

        var detailsCard = new Border
        {
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 0),
            BorderThickness = new Thickness(1)
        };
        detailsCard.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        detailsCard.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        var grid = new System.Windows.Controls.Grid();
        // A fixed 115 px label column, with the values filling the rest of the width.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(115) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        string email = !string.IsNullOrWhiteSpace(candidate.Email) ? candidate.Email.Trim() : "—";
        // The birth date is formatted with the de-DE culture, so it looks the same whatever the
        // machine's culture is.
        string geburtstag = candidate.Geburtstag.HasValue ? candidate.Geburtstag.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) : "—";

        var contactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(candidate.Mobiltelefon)) contactParts.Add(candidate.Mobiltelefon.Trim());
        // The general contact field is added only if it differs from the mobile number (ignoring
        // case), so the same number is not shown twice.
        if (!string.IsNullOrWhiteSpace(candidate.KontaktInfo) && !contactParts.Any(x => string.Equals(x, candidate.KontaktInfo.Trim(), StringComparison.OrdinalIgnoreCase)))
            contactParts.Add(candidate.KontaktInfo.Trim());
        string telefon = contactParts.Count > 0 ? string.Join(" · ", contactParts) : "—";

        string strasse = (candidate.Strasse + " " + candidate.Hausnummer).Trim();
        string adresse = string.Join(", ", new[] { strasse, (candidate.PLZ + " " + candidate.Ort).Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(adresse)) adresse = "—";

        var items = new[]
        {
            ("E-Mail-Adresse:", email),
            ("Geburtsdatum:", geburtstag),
            ("Telefonnummer:", telefon),
            ("Volle Adresse:", adresse)
        };

        for (int i = 0; i < items.Length; i++)
        {
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            // Every row except the last gets 5 px of bottom spacing, and the label copies that
            // spacing so both columns stay aligned.
            var margin = i < items.Length - 1 ? new Thickness(0, 0, 0, 5) : new Thickness(0);

            var labelText = new TextBlock
            {
                Text = items[i].Item1,
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, margin.Bottom),
                VerticalAlignment = VerticalAlignment.Top
            };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            System.Windows.Controls.Grid.SetRow(labelText, i);
            System.Windows.Controls.Grid.SetColumn(labelText, 0);

            var valueText = new TextBlock
            {
                Text = items[i].Item2,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Top
            };
            valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            System.Windows.Controls.Grid.SetRow(valueText, i);
            System.Windows.Controls.Grid.SetColumn(valueText, 1);

            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
        }

        detailsCard.Child = grid;
        panel.Children.Add(detailsCard);

        // Captured by the local function, so each dropdown instance keeps its own open state. The
        // arrow geometry is flipped to match.
        bool expanded = false;
        void ToggleExpand()
        {
            expanded = !expanded;
            detailsCard.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowPath.Data = System.Windows.Media.Geometry.Parse(expanded ? "M 1,6.5 L 5,2.5 L 9,6.5" : "M 1,2.5 L 5,6.5 L 9,2.5");
        }

        arrowBtn.Click += (_, _) => ToggleExpand();
        headerText.MouseLeftButtonUp += (_, _) => ToggleExpand();

        return panel;
    }

    /// <summary>
    /// Links or creates the patient with prompts, then reloads so the row shows the linked record.
    /// </summary>
    private async void LinkPatient_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is FrameworkElement fe && fe.Tag is CourseParticipantRowVm row)
        {
            await EnsureLinkedPatientAsync(row, true);
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Picks the payment type and paid flag from the row's selected option, falling back to the
    /// window list when the row has none. The index is clamped, so index 5 with three options picks
    /// the last one. An empty list gives an open transfer.
    /// </summary>
    private (string Zahlart, bool MarkPaid) ResolveRowPaymentMode(CourseParticipantRowVm row)
    {
        var options = row.PaymentOptions.Count > 0 ? row.PaymentOptions : _paymentOptions;
        if (options.Count == 0)
        {
            return ("Überweisung", false);
        }

        int idx = Math.Clamp(row.SelectedPaymentOptionIndex, 0, options.Count - 1);
        var opt = options[idx];
        return (opt.Zahlart, opt.MarkPaid);
    }

    /// <summary>
    /// Creates and saves one invoice with a single line for a row, then links it to the
    /// participant. It returns null, changing nothing, when no patient can be resolved. Callers
    /// reload afterwards to show the link.
    /// </summary>
    private async Task<InvoiceEntity?> CreateInvoiceForParticipantAsync(
        CourseParticipantRowVm row,
        string zahlart,
        bool markPaid,
        bool allowInteractivePatientPrompt)
    {
        var patient = await EnsureLinkedPatientAsync(row, allowInteractivePatientPrompt);
        if (patient is null) return null;

        var praxis = _getPraxis();
        // The location's linked profile is used when set, otherwise `MAIN`. An Id not found among
        // the additional profiles falls back to `MAIN` with the default prefix and tax text.
        string targetProfilId = _location is not null && !string.IsNullOrWhiteSpace(_location.LinkedProfileId)
            ? _location.LinkedProfileId
            : "MAIN";

        string rePrefix = "RE";
        string ustText = praxis.UmsatzsteuerBefreiung;
        if (!string.Equals(targetProfilId, "MAIN", StringComparison.OrdinalIgnoreCase))
        {
            var additionalProfile = praxis.ZusatzProfile?.FirstOrDefault(p =>
                string.Equals(p.Id, targetProfilId, StringComparison.OrdinalIgnoreCase));
            if (additionalProfile is not null)
            {
                if (!string.IsNullOrWhiteSpace(additionalProfile.InvoicePrefix))
                    rePrefix = additionalProfile.InvoicePrefix.Trim();
                if (!string.IsNullOrWhiteSpace(additionalProfile.UmsatzsteuerBefreiung))
                    ustText = additionalProfile.UmsatzsteuerBefreiung;
            }
            else
            {
                targetProfilId = "MAIN";
            }
        }
        // A blank prefix, or one starting with `ENTWURF`, is replaced by `RE`, so numbers are
        // never drawn from that series.
        if (string.IsNullOrWhiteSpace(rePrefix) || rePrefix.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
            rePrefix = "RE";

        bool taxable = PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(ustText);
        decimal vatRate = PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.ResolveTaxRate(ustText);

        // Taxable invoices get a label for 7% or 19% VAT. Exempt ones keep the configured text, or
        // a small-business label when it is empty.
        string ustValue = taxable
            ? (vatRate == 0.07m ? "Keine Befreiung (7% MwSt.)" : "Keine Befreiung (19% MwSt.)")
            : (string.IsNullOrWhiteSpace(ustText) ? "Kleinunternehmer (§ 19 UStG)" : ustText);

        var courseOpts = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson);
        // At least 1, so the per-session line below always has a positive quantity.
        int totalSessions = Math.Max(1, courseOpts.GetAllSessionsChronological(_course.StartTime, _course.EndTime).Count);
        decimal fullEffectivePrice = courseOpts.GetEffectiveTotalPrice(_course.CoursePrice, _course.StartTime, _course.EndTime);

        // Pass-card rows with a remaining amount are billed only that remainder. All other rows
        // are billed the full effective price, never below 0.
        decimal netto = (row.HasPassCard && row.OpenCoursePriceToBill > 0)
            ? row.OpenCoursePriceToBill
            : Math.Max(0, fullEffectivePrice);

        // VAT is rounded to cents. For example, net 90 at 19% gives 17.10 VAT and 107.10 gross.
        // Exempt invoices carry 0.
        decimal vat = taxable && vatRate > 0 ? Math.Round(netto * vatRate, 2, MidpointRounding.AwayFromZero) : 0m;
        decimal brutto = netto + vat;

        string titlePrefix = string.IsNullOrWhiteSpace(patient.Titel) ? "" : patient.Titel + " ";
        string fullName = (titlePrefix + patient.Vorname + " " + patient.Nachname).Trim();
        // An alternative invoice recipient replaces the address block. Otherwise name, street and
        // postcode-city lines are joined, skipping blanks.
        string addressBlock = patient.HasAlternativeInvoiceRecipient && !string.IsNullOrWhiteSpace(patient.AlternativeInvoiceRecipient)
            ? patient.AlternativeInvoiceRecipient
            : string.Join("\n", new[] { fullName, (patient.Strasse + " " + patient.Hausnummer).Trim(), (patient.PLZ + " " + patient.Ort).Trim() }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        // The number is drawn right before the invoice is built, from the series of the chosen
        // prefix.
        string nextNumber = await _db.GetNextInvoiceNumberAsync(rePrefix);

        var inv = new InvoiceEntity
        {
            Id = Guid.NewGuid().ToString("N"),
            PatientId = patient.Id,
            LocationId = _course.LocationId ?? string.Empty,
            ProfilId = targetProfilId,
            UmsatzsteuerBefreiung = ustValue,
            RechnungsNummer = nextNumber,
            RechnungsDatum = DateTime.Today,
            BehandlungsDatum = _course.StartTime.Date,
            EmpfaengerAnschrift = addressBlock,
            LeistungsempfaengerName = fullName,
            Zahlart = zahlart,
            SummeNetto = netto,
            SummeMwSt = vat,
            SummeBrutto = brutto,
            BetragBezahlt = markPaid ? brutto : 0m,
            ZahlungsDatum = markPaid ? DateTime.Today : null,
            IsZurueckgehalten = false,
            IsCanceled = false,
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now
        };

        string serviceName = string.IsNullOrWhiteSpace(_course.CourseServiceText) ? (string.IsNullOrWhiteSpace(_course.Titel) ? "Kursteilnahme" : _course.Titel) : _course.CourseServiceText;
        // Per-session pricing applies only without a pass card, with the per-session option set
        // and more than one session. The line then has quantity = number of sessions and unit
        // price = base price, for example 6 × 20.00.
        bool isPerSessionPricing = !row.HasPassCard && courseOpts.PricePerSession && totalSessions > 1;
        // For a partial card the line text states how many sessions are billed and how many the
        // card covered, with the card code when known.
        string leistungText = row.HasPassCard && row.RedeemedStamps > 0 && row.RequiredStamps > row.RedeemedStamps
            ? $"{serviceName} ({_course.StartTime:dd.MM.yyyy}) – Anteilig {row.RequiredStamps - row.RedeemedStamps} von {row.RequiredStamps} Terminen ({row.RedeemedStamps} über Mehrfachkarte{(string.IsNullOrWhiteSpace(row.PassCardCode) ? "" : " " + row.PassCardCode)})"
            : isPerSessionPricing
                ? $"{serviceName} ({totalSessions} Kurstermine ab {_course.StartTime:dd.MM.yyyy})"
                : $"{serviceName} ({_course.StartTime:dd.MM.yyyy})";

        var item = new InvoiceItemEntity
        {
            Ziffer = string.IsNullOrWhiteSpace(_course.CourseZiffer) ? "KURS" : _course.CourseZiffer.Trim(),
            LeistungText = leistungText,
            Menge = isPerSessionPricing ? totalSessions : 1,
            Faktor = 1.0m,
            Einzelpreis = isPerSessionPricing ? Math.Max(0, _course.CoursePrice) : netto
        };

        // Snapshot data must be filled first, because the due-date text below reads the stored
        // salutation.
        PraxismanagerV2.Helpers.InvoiceSnapshotHelper.PopulateFromSettings(inv, praxis, patient);
        // Only open transfer invoices get a due-date closing text. The payment term defaults to 14
        // days when the setting is 0 or less.
        if (!markPaid && string.Equals(zahlart, "Überweisung", StringComparison.OrdinalIgnoreCase))
        {
            int zielTage = praxis.ZahlungszielTage > 0 ? praxis.ZahlungszielTage : 14;
            bool isSie = (inv.Snapshot_Anrede ?? "").Contains("Frau") || (inv.Snapshot_Anrede ?? "").Contains("Herr") || (inv.Snapshot_Anrede ?? "").Contains("geehrte") || praxis.StandardAnsprache == "Sie";
            inv.Snapshot_Schlusstext = courseOpts.BuildCourseInvoiceDueText(_course.StartTime, zielTage, inv.RechnungsNummer, isSie);
        }

        await _db.SaveInvoiceAsync(inv, new List<InvoiceItemEntity> { item });
        PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, inv.PatientId);

        // Linking the participant after the invoice is saved is what makes `LoadDataAsync` show
        // the invoice on this row.
        row.Entity.InvoiceId = inv.Id;
        row.Entity.ModifiedAt = DateTime.Now;
        await _db.SaveAppointmentParticipantAsync(row.Entity);
        return inv;
    }

    /// <summary>
    /// Shows a dialog with a payment-type combo box preselected at a valid index. OK returns the
    /// chosen option and its index. Any other result returns null with index -1. The batch flag
    /// switches which display text the combo shows.
    /// </summary>
    private CoursePaymentOption? PromptCoursePaymentDialog(
        string topText,
        string bottomText,
        string caption,
        int initialIndex,
        bool useBatchDisplayText,
        out int selectedIndex)
    {
        selectedIndex = -1;
        // An empty option list is replaced by a single open-transfer entry, so the combo always
        // has something to select.
        var options = _paymentOptions.Count > 0 ? _paymentOptions : new List<CoursePaymentOption>
        {
            new("Überweisung (Offen)", "Überweisung (Rechnung offen)", "Überweisung", false)
        };

        int sanitizedIdx = (initialIndex >= 0 && initialIndex < options.Count) ? initialIndex : 0;

        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 2) };
        var lbl = new System.Windows.Controls.TextBlock
        {
            Text = "Zahlungsart auswählen:",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        lbl.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var combo = new System.Windows.Controls.ComboBox
        {
            ItemsSource = options,
            DisplayMemberPath = useBatchDisplayText ? nameof(CoursePaymentOption.BatchDisplayText) : nameof(CoursePaymentOption.DisplayText),
            SelectedIndex = sanitizedIdx,
            MinHeight = 36
        };
        panel.Children.Add(lbl);
        panel.Children.Add(combo);

        var res = AppDialog.ShowWithDetails(
            topText,
            panel,
            bottomText,
            caption,
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.OK);

        if (res != System.Windows.MessageBoxResult.OK) return null;
        int chosenIdx = combo.SelectedIndex;
        // If nothing valid is selected when OK is pressed, the preselected index is used.
        if (chosenIdx < 0 || chosenIdx >= options.Count) chosenIdx = sanitizedIdx;
        selectedIndex = chosenIdx;
        return options[chosenIdx];
    }

    /// <summary>
    /// Bills one row. It confirms the amount and payment type, creates the invoice with patient
    /// prompts allowed, offers to e-mail open invoices, and reloads. The success snackbar is
    /// skipped when the e-mail was sent, because the send shows its own.
    /// </summary>
    private async void BillParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row || !row.CanBill) return;

        // Pass-card rows with a remaining amount show that remainder as the amount to bill.
        bool isPassOrPartialRow = row.HasPassCard && row.OpenCoursePriceToBill > 0;
        decimal billAmount = isPassOrPartialRow ? row.OpenCoursePriceToBill : _course.CoursePrice;
        string amountLabel = isPassOrPartialRow ? $"{billAmount:N2} € (Restbetrag nach Mehrfachkarte)" : $"{billAmount:N2} €";
        var chosenOpt = PromptCoursePaymentDialog(
            $"Möchtest du für \"{row.DisplayName}\" eine GoBD-Rechnung über {amountLabel} erstellen?",
            "Hinweis: Nach Bestätigung wird eine unveränderliche GoBD-Rechnung erzeugt.",
            "Teilnehmer abrechnen",
            row.SelectedPaymentOptionIndex,
            false,
            out int chosenIdx);

        if (chosenOpt is null) return;
        // The chosen index is stored on the row, which lasts only until the reload at the end.
        if (chosenIdx >= 0 && chosenIdx != row.SelectedPaymentOptionIndex)
        {
            row.SelectedPaymentOptionIndex = chosenIdx;
        }

        string zahlart = chosenOpt.Zahlart;
        bool markPaid = chosenOpt.MarkPaid;

        var inv = await CreateInvoiceForParticipantAsync(row, zahlart, markPaid, true);
        if (inv is null) return;

        var patient = _allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? await _db.GetPatientAsync(inv.PatientId);
        // The participant's own e-mail wins; otherwise the linked patient's e-mail is used.
        string recipientEmail = !string.IsNullOrWhiteSpace(row.Entity.Email) ? row.Entity.Email.Trim() : (patient?.Email?.Trim() ?? string.Empty);

        bool emailAlreadySent = false;
        // Paid invoices are never offered for e-mail here.
        if (!markPaid && !string.IsNullOrWhiteSpace(recipientEmail))
        {
            var emailQuestion =
                    $"Rechnung {inv.RechnungsNummer} über {inv.SummeBrutto:N2} € ({zahlart}) wurde erstellt.\n\n" +
                    $"Soll die Rechnung jetzt direkt per E-Mail an {row.DisplayName} ({recipientEmail}) mitgeschickt werden?";
            if (AppDialog.Show(
                    emailQuestion,
                    "Rechnung per E-Mail senden",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                emailAlreadySent = await SendInvoiceEmailToParticipantAsync(inv, row.Entity, recipientEmail);
            }
        }

        if (!emailAlreadySent)
        {
            ShowCourseSnackbar(markPaid ? "Bezahlt & abgerechnet" : "Rechnung erstellt",
                $"Beleg {inv.RechnungsNummer} über {inv.SummeBrutto:N2} € für {row.DisplayName} erstellt.", ControlAppearance.Success, SymbolRegular.Receipt24, 4);
        }
        await LoadDataAsync();
    }

    /// <summary>
    /// Bills every row that `CanBill` with one payment type, creating invoices without prompts so
    /// guests are matched or created silently. Rows whose invoice could not be created are skipped
    /// without a message. The list is reloaded once, at the end.
    /// </summary>
    private async void BillAllOpen_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        // The targets are taken before the loop. No reload happens inside the loop, so these row
        // objects stay valid for the whole run.
        var targets = _rows.Where(r => r.CanBill).ToList();
        if (targets.Count == 0)
        {
            ShowCourseSnackbar("Alles abgerechnet", "Es gibt keine offenen Teilnehmer ohne Beleg oder 10er-Karte.", ControlAppearance.Info, SymbolRegular.CheckmarkCircle24, 3);
            return;
        }

        // Preselects the last batch choice while it is still a valid index.
        int inheritIdx = _lastBatchPaymentOptionIndex >= 0 && _lastBatchPaymentOptionIndex < _paymentOptions.Count
            ? _lastBatchPaymentOptionIndex
            : 0;

        string amountLabel = targets.Any(r => r.HasPassCard && r.OpenCoursePriceToBill > 0) 
            ? $"den jeweils offenen Betrag (bzw. anteiligen Restbetrag nach Mehrfachkarte)" 
            : $"{_course.CoursePrice:N2} €";

        var chosenOpt = PromptCoursePaymentDialog(
            $"Möchtest du für alle {targets.Count} offenen Teilnehmer jeweils eine GoBD-Rechnung über {amountLabel} erstellen?",
            "Für Online- oder Gast-Teilnehmer ohne Akte wird automatisch eine Kartei-Akte angelegt bzw. verknüpft.",
            "Alle offenen Teilnehmer abrechnen",
            inheritIdx,
            true,
            out int chosenBatchIdx);

        if (chosenOpt is null) return;
        // The choice is remembered for the next batch run, but only after the user confirms.
        if (chosenBatchIdx >= 0) _lastBatchPaymentOptionIndex = chosenBatchIdx;

        string zahlart = chosenOpt.Zahlart;
        bool markPaid = chosenOpt.MarkPaid;
        bool sendEmailsBatch = false;
        
        // E-mailing is offered only for open invoices. Paid batches never ask.
        if (!markPaid)
        {
            var emailAsk = AppDialog.Show(
                "Sollen die erstellten Rechnungen im Anschluss auch gleich per E-Mail an die Teilnehmer mit hinterlegter E-Mail-Adresse mitgeschickt werden?",
                "Rechnungen per E-Mail versenden",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            sendEmailsBatch = emailAsk == MessageBoxResult.Yes;
        }

        int createdCount = 0;
        int emailedCount = 0;

        // Each invoice is followed by its e-mail, if any, before the next one is created.
        // `emailedCount` counts only sends that returned true.
        foreach (var row in targets)
        {
            var inv = await CreateInvoiceForParticipantAsync(row, zahlart, markPaid, false);
            if (inv is not null)
            {
                createdCount++;
                if (sendEmailsBatch)
                {
                    var patient = _allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? await _db.GetPatientAsync(inv.PatientId);
                    string recipientEmail = !string.IsNullOrWhiteSpace(row.Entity.Email)
                        ? row.Entity.Email.Trim()
                        : (patient?.Email?.Trim() ?? string.Empty);
                    
                    if (!string.IsNullOrWhiteSpace(recipientEmail))
                    {
                        if (await SendInvoiceEmailToParticipantAsync(inv, row.Entity, recipientEmail))
                        {
                            emailedCount++;
                        }
                    }
                }
            }
        }

        ShowCourseSnackbar("Sammel-Abrechnung abgeschlossen", 
            emailedCount > 0 
                ? $"{createdCount} Rechnungen GoBD-konform erstellt und {emailedCount} per E-Mail versendet."
                : $"{createdCount} Rechnungen wurden GoBD-konform erstellt.", 
            ControlAppearance.Success, SymbolRegular.CheckmarkCircle24, 4);
        await LoadDataAsync();
    }

    /// <summary>
    /// Sets the linked invoice as fully paid today and saves it with its existing lines. The lines
    /// are loaded first because the save takes both the invoice and its items.
    /// </summary>
    private async void MarkInvoicePaid_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row || row.LinkedInvoice is null) return;

        var inv = row.LinkedInvoice;
        inv.BetragBezahlt = inv.SummeBrutto;
        inv.ZahlungsDatum = DateTime.Today;
        inv.ModifiedAt = DateTime.Now;
        var items = await _db.GetInvoiceItemsAsync(inv.Id);
        await _db.SaveInvoiceAsync(inv, items);
        PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, inv.PatientId);
        ShowCourseSnackbar("Als bezahlt markiert", "Rechnung " + inv.RechnungsNummer + " ist jetzt vollständig bezahlt.", ControlAppearance.Success, SymbolRegular.CheckmarkCircle24, 3);
        await LoadDataAsync();
    }

    /// <summary>
    /// Writes the PDF to a temp path each time and opens it with the default shell handler. Errors
    /// while opening are swallowed.
    /// </summary>
    private async void OpenInvoicePdf_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row || row.LinkedInvoice is null) return;
        var inv = row.LinkedInvoice;
        var patient = _allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? await _db.GetPatientAsync(inv.PatientId);
        if (patient is null) return;
        var items = await _db.GetInvoiceItemsAsync(inv.Id);

        string tempPath = PraxismanagerV2.Helpers.FileSecurityHelper.GetTempFilePathForInvoice(inv.RechnungsNummer);
        await _pdfService.GeneratePdfFromDataAsync(inv, patient, items, tempPath, false, false);
        try { Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Redeems pass-card stamps for a row. It needs license tier `PREM`, `PREMIUM` or `ULTRA`, a
    /// resolvable patient and an active card. When the card has fewer free stamps than the course
    /// needs, it asks first, then offers an invoice for the rest.
    /// </summary>
    private async void RedeemPassCard_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row || !row.ShowPassCardButton) return;

        var praxis = _getPraxis();
        if (praxis.LicenseTier != "PREM" && praxis.LicenseTier != "PREMIUM" && praxis.LicenseTier != "ULTRA")
        {
            ShowCourseSnackbar("Premium-Funktion", "5er-/10er-Karten sind ab der Premium-Edition verfügbar.", ControlAppearance.Caution, SymbolRegular.Star24, 4);
            return;
        }

        var patient = await EnsureLinkedPatientAsync(row, true);
        if (patient is null) return;

        var cards = (await PassCardService.GetPassCardsForPatientAsync(_db, patient.Id))
            .Where(c => c.IsActive).ToList();

        if (cards.Count == 0)
        {
            ShowCourseSnackbar("Keine aktive Karte", patient.DisplayName + " hat derzeit keine aktive 5er-/10er-Karte.", ControlAppearance.Caution, SymbolRegular.Warning24, 4);
            return;
        }

        // The first active card returned is used. With several cards the user must confirm it, and
        // No aborts rather than offering another card.
        PassCardModel card = cards[0];
        if (cards.Count > 1)
        {
            string choice = $"{patient.DisplayName} hat {cards.Count} aktive Karten.\nSoll auf die neueste Karte „{card.Title}“ ({card.ProgressText}) abgestempelt werden?";
            if (AppDialog.Show(choice, "Karte wählen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        var courseOpts = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson);
        int requiredStamps = courseOpts.GetRequiredPassCardStamps(_course.StartTime, _course.EndTime);
        int cardRemaining = card.RemainingCount;
        // For a short card, the hint price is the uncovered share of the base price. With 4
        // required and 1 free, the 3 uncovered sessions at a base price of 120 give 120 × 3 / 4 =
        // 90.00.
        if (cardRemaining < requiredStamps)
        {
            int stampsToRedeem = requiredStamps - cardRemaining;
            decimal pricePerStamp = _course.CoursePrice > 0
                ? Math.Round(_course.CoursePrice * stampsToRedeem / Math.Max(1, requiredStamps), 2, MidpointRounding.AwayFromZero)
                : 0m;
            string rechnungHint = pricePerStamp > 0 ? $" und die verbleibenden {stampsToRedeem} Termine anteilig mit {pricePerStamp:N2} € berechnet" : "";
            string msg = $"Für diesen Kurs werden {requiredStamps} Stempel benötigt, die Karte „{card.Title}“ hat jedoch nur noch {cardRemaining} freie(n) Stempel.\n\nSollen alle {cardRemaining} freien Stempel eingelöst{rechnungHint} werden?";
            if (AppDialog.Show(msg, "Mehrfachkarte anteilig einlösen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        var (ok, error, redeemedCount, firstSessionNum, _) = await PassCardService.RedeemCourseSessionsAsync(
            _db, card, patient, row.Entity.Id, requiredStamps, _course.StartTime, $"Kurs: {_course.Titel} ({_course.StartTime:dd.MM.yyyy})");
        // A failed call, or one that redeemed nothing, shows the service's error or a generic
        // message and leaves the participant unchanged.
        if (!ok || redeemedCount <= 0)
        {
            ShowCourseSnackbar("Fehler", string.IsNullOrWhiteSpace(error) ? "Karte konnte nicht abgestempelt werden." : error, ControlAppearance.Danger, SymbolRegular.ErrorCircle24, 3);
            return;
        }

        // The card Id and first session number are stored so `LoadDataAsync` can find the
        // redemptions and the removal code can refund them.
        row.Entity.PassCardRedeemed = true;
        row.Entity.PassCardId = card.Id;
        row.Entity.PassCardRedemptionNumber = firstSessionNum;
        row.Entity.ModifiedAt = DateTime.Now;
        await _db.SaveAppointmentParticipantAsync(row.Entity);
        await LoadDataAsync();

        decimal totalPrice = courseOpts.GetEffectiveTotalPrice(_course.CoursePrice, _course.StartTime, _course.EndTime);
        // The remainder uses the effective total: total 120 with 1 of 4 redeemed gives 120 × 3 / 4
        // = 90.00. The invoice is built from the reloaded row (`freshRow`), because only that row
        // carries the new `OpenCoursePriceToBill`.
        if (redeemedCount < requiredStamps && totalPrice > 0)
        {
            int remainingSessions = requiredStamps - redeemedCount;
            decimal restAmount = Math.Round(totalPrice * remainingSessions / Math.Max(1, requiredStamps), 2, MidpointRounding.AwayFromZero);
            string msgBill = $"Es wurden {redeemedCount} von {requiredStamps} Stempeln auf „{card.Title}“ eingelöst.\n\nSoll für die verbleibenden {remainingSessions} Termine direkt eine anteilige Überweisungs-Rechnung über {restAmount:N2} € (+ ggf. USt.) erstellt werden?";
            if (AppDialog.Show(msgBill, "Anteilige Restrechnung erstellen?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var freshRow = _rows.FirstOrDefault(r => r.Entity.Id == row.Entity.Id);
                if (freshRow is not null && freshRow.CanBill)
                {
                    await CreateInvoiceForParticipantAsync(freshRow, "Überweisung", false, false);
                    await LoadDataAsync();
                }
            }
        }
        else
        {
            // A single stamp is reported by its session number, several by their count.
            string stampDesc = redeemedCount == 1 ? $"Sitzung #{firstSessionNum}" : $"{redeemedCount} Stempel";
            ShowCourseSnackbar("Abgestempelt", $"{row.DisplayName}: {stampDesc} auf „{card.Title}“ eingelöst.", ControlAppearance.Success, SymbolRegular.CheckmarkCircle24, 4);
        }
    }


    /// <summary>
    /// Removes a participant. It refunds pass-card stamps, creates a cancellation invoice for an
    /// active invoice, offers a confirmation e-mail, deletes the participant, queues refund tasks
    /// for paid invoices, and finally promotes the first waitlisted person when a regular seat was
    /// freed.
    /// </summary>
    private async void RemoveParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row) return;
        string courseTitle = string.IsNullOrWhiteSpace(_course.Titel) ? "Kurs / Workshop" : _course.Titel.Trim();

        // An invoice counts as active by the same rule `LoadDataAsync` uses for linking.
        bool hasActiveInvoice = row.LinkedInvoice is not null && !row.LinkedInvoice.IsCanceled && !row.LinkedInvoice.IsZurueckgehalten && row.LinkedInvoice.Zahlart != "Storno";
        bool hasPassCard = row.HasPassCard;

        if (AppDialog.Show(
            hasActiveInvoice && hasPassCard
                ? $"Möchtest du „{row.DisplayName}“ aus der Teilnehmerliste entfernen / stornieren?\n\nDie eingelösten Stempel werden auf der Mehrfachkarte wieder gutgeschrieben UND für die anteilige Rechnung {row.LinkedInvoice!.RechnungsNummer} ({row.LinkedInvoice.SummeBrutto:N2} €) wird eine GoBD-Stornorechnung erstellt."
                : hasActiveInvoice
                    ? $"Möchtest du „{row.DisplayName}“ aus der Teilnehmerliste entfernen / stornieren?\n\nFür die bereits erstellte Rechnung {row.LinkedInvoice!.RechnungsNummer} ({row.LinkedInvoice.SummeBrutto:N2} €) wird dabei automatisch eine GoBD-Stornorechnung mit dem Grund „Stornierung des Kurses {courseTitle}“ erstellt."
                    : hasPassCard
                        ? "Möchtest du „" + row.DisplayName + "“ aus der Teilnehmerliste entfernen / stornieren?\n\nAlle eingelösten Stempel werden dabei automatisch wieder auf der Mehrfachkarte des Patienten gutgeschrieben."
                        : "Möchtest du „" + row.DisplayName + "“ aus der Teilnehmerliste entfernen?",
            "Teilnehmer entfernen / stornieren", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // 1. Patient & E-Mail bestimmen
        var pat = !string.IsNullOrWhiteSpace(row.Entity.PatientId) && row.Entity.PatientId != "PORTAL"
            ? (_allPatients.FirstOrDefault(p => p.Id == row.Entity.PatientId) ?? await _db.GetPatientAsync(row.Entity.PatientId))
            : null;

        // Falls es keinen Patienten gibt, aber eine Rechnung vorhanden ist:
        if (pat is null && hasActiveInvoice && !string.IsNullOrWhiteSpace(row.LinkedInvoice!.PatientId))
        {
            // A guest without a patient record can still have an invoice; its patient is used for
            // the cancellation invoice and the e-mail salutation.
            pat = _allPatients.FirstOrDefault(p => p.Id == row.LinkedInvoice.PatientId) ?? await _db.GetPatientAsync(row.LinkedInvoice.PatientId);
        }

        string recipientEmail = !string.IsNullOrWhiteSpace(row.Entity.Email) ? row.Entity.Email.Trim() : (pat?.Email?.Trim() ?? string.Empty);

        // 2. Stempel der Mehrfachkarte zurückschreiben
        bool passCardRefunded = false;
        if (hasPassCard)
        {
            // The refund service is tried first, using the participant reference and the
            // redemption number.
            passCardRefunded = await PassCardService.RefundSessionForReferenceAsync(
                _db, row.Entity.PassCardId, "COURSEPART:" + row.Entity.Id, row.Entity.PassCardRedemptionNumber);

            if (!passCardRefunded)
            {
                try
                {
                    // Fallback: the card is looked up among the patient's cards, and one
                    // redemption is removed, matched by session number or by a note containing the
                    // course title. Any failure just leaves `passCardRefunded` false.
                    var cards = !string.IsNullOrWhiteSpace(row.Entity.PatientId)
                        ? await PassCardService.GetPassCardsForPatientAsync(_db, row.Entity.PatientId)
                        : new List<PassCardModel>();
                    var card = cards.FirstOrDefault(c => c.Id == row.Entity.PassCardId);
                    if (card is not null)
                    {
                        var redemption = card.RedeemedSessions.FirstOrDefault(r =>
                            r.SessionNumber == row.Entity.PassCardRedemptionNumber || (r.Note ?? "").Contains(courseTitle, StringComparison.OrdinalIgnoreCase));
                        if (redemption is not null)
                        {
                            card.RedeemedSessions.Remove(redemption);
                            int n = 1;
                            // The remaining redemptions are renumbered from 1, ordered by session
                            // number and then time: after removing 3 from 1, 2, 3, 4 they become
                            // 1, 2, 3. The card is also un-archived.
                            foreach (var r in card.RedeemedSessions.OrderBy(x => x.SessionNumber).ThenBy(x => x.RedeemedAt)) r.SessionNumber = n++;
                            card.IsArchived = false;
                            await PassCardService.SavePassCardAsync(_db, card);
                            passCardRefunded = true;
                        }
                    }
                }
                catch { }
            }
        }

        // 3. Stornorechnung erstellen (falls vorhanden)
        InvoiceEntity? stornoInvoice = null;
        // Kept outside the branch because the e-mail step later needs the cancellation invoice
        // lines for its PDF.
        List<InvoiceItemEntity>? stornoItems = null;
        string? origInvoiceNum = row.LinkedInvoice?.RechnungsNummer;
        if (hasActiveInvoice)
        {
            string stornoReason = $"Stornierung des Kurses „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy}";
            (stornoInvoice, stornoItems) = await PraxismanagerV2.Services.InvoiceStornoHelper.CreateStornoInvoiceAsync(_db, row.LinkedInvoice!, pat, stornoReason);
        }

        bool sendCancelMail = false;
        // The e-mail question comes before the deletion; its wording depends on whether a
        // cancellation invoice or a card refund happened.
        if (!string.IsNullOrWhiteSpace(recipientEmail))
        {
            var mailAsk = AppDialog.Show(
                stornoInvoice != null
                    ? $"GoBD-Stornorechnung {stornoInvoice.RechnungsNummer} wurde erstellt.\n\nMöchtest du „{row.DisplayName}“ ({recipientEmail}) die Stornierungs-Bestätigung inkl. Stornorechnung als PDF per E-Mail senden?"
                    : passCardRefunded
                        ? $"Die Mehrfachkarte wurde wieder gutgeschrieben.\n\nMöchtest du „{row.DisplayName}“ ({recipientEmail}) eine Stornierungs-Bestätigung per E-Mail senden?"
                        : $"Möchtest du „{row.DisplayName}“ ({recipientEmail}) eine Stornierungs-Bestätigung per E-Mail senden?",
                "Stornierungs-E-Mail senden", MessageBoxButton.YesNo, MessageBoxImage.Question);
            sendCancelMail = mailAsk == MessageBoxResult.Yes;
        }

        // Captured before deletion, because after the reload the row is gone and cannot be asked.
        bool wasRegularParticipant = !row.IsWaitlisted;

        // 4. Teilnehmer löschen
        await _db.DeleteAppointmentParticipantAsync(row.Entity);
        await LoadDataAsync();

        // 5. Erstattungs-Hinweis, falls die stornierte Rechnung bereits bezahlt war
        if (stornoInvoice != null && stornoInvoice.BetragBezahlt < 0)
        {
            await PraxismanagerV2.Services.InvoiceStornoHelper.CreateRefundTodosAndShowNoticeAsync(_db, courseTitle, "Teilnehmer-Storno (" + row.DisplayName + ")", new[] {
                new PraxismanagerV2.Services.CourseRefundTodoItem {
                    PatientId = stornoInvoice.PatientId,
                    ParticipantName = row.DisplayName,
                    InvoiceNumber = origInvoiceNum ?? string.Empty,
                    RefundAmount = Math.Abs(stornoInvoice.BetragBezahlt)
                }
            });
        }

        if (passCardRefunded && stornoInvoice == null)
        {
            ShowCourseSnackbar("Mehrfachkarte gutgeschrieben", "Die Mehrfachkarte von „" + row.DisplayName + "“ wurde wieder gutgeschrieben.", ControlAppearance.Success, SymbolRegular.CheckmarkCircle24, 4);
        }

        // 6. E-Mail versenden (falls gewünscht)
        if (sendCancelMail)
        {
            try
            {
                var praxis = _getPraxis();
                string shortName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.PraxisName : praxis.Inhaber;
                string subject = stornoInvoice != null
                    ? $"Stornierungsbestätigung & Stornorechnung {stornoInvoice.RechnungsNummer}: {courseTitle} - {praxis.PraxisName}"
                    : "Stornierungsbestätigung: " + courseTitle + " - " + praxis.PraxisName;
                
                string anrede;
                bool isSie;
                if (pat != null)
                {
                    anrede = pat.Briefanrede(praxis.StandardAnsprache);
                    isSie = anrede.Contains("Frau") || anrede.Contains("Herr") || anrede.Contains("geehrte") || praxis.StandardAnsprache == "Sie";
                }
                else
                {
                    // Without a patient record, the first word of the display name serves as the
                    // first name in the informal salutation, and the form of address comes only
                    // from the setting.
                    string[] nameParts = (row.DisplayName ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string vorname = nameParts.Length > 0 ? nameParts[0] : row.DisplayName;
                    isSie = praxis.StandardAnsprache == "Sie";
                    anrede = isSie ? "Guten Tag " + row.DisplayName + "," : "Hallo " + vorname + ",";
                }

                var attachments = new List<string>();
                string stornoHint = "";

                // The cancellation PDF is attached only when invoice, lines and patient are all
                // known and the file was written. Otherwise a card-refund note is added when
                // stamps were refunded.
                if (stornoInvoice != null && stornoItems != null && pat != null)
                {
                    string tempDir = Path.Combine(Path.GetTempPath(), "SolreToCourseStorno_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);
                    string stornoPdfPath = Path.Combine(tempDir, "Stornorechnung_" + stornoInvoice.RechnungsNummer + ".pdf");
                    await _pdfService.GeneratePdfFromDataAsync(stornoInvoice, pat, stornoItems, stornoPdfPath, false, false);
                    if (File.Exists(stornoPdfPath))
                    {
                        attachments.Add(stornoPdfPath);
                        stornoHint = isSie
                            ? $"\n\nIm Anhang erhalten Sie die zugehörige Stornorechnung {stornoInvoice.RechnungsNummer} zur Aufhebung der Rechnung {origInvoiceNum}."
                            : $"\n\nIm Anhang erhältst du die zugehörige Stornorechnung {stornoInvoice.RechnungsNummer} zur Aufhebung der Rechnung {origInvoiceNum}.";
                    }
                }
                else if (passCardRefunded)
                {
                    stornoHint = isSie ? "\n\nDer eingelöste Termin wurde automatisch wieder auf Ihrer Mehrfachkarte gutgeschrieben." : "\n\nDer eingelöste Termin wurde automatisch wieder auf deiner Mehrfachkarte gutgeschrieben.";
                }

                string body = isSie
                    ? $"{anrede}\n\nhiermit bestätigen wir die Stornierung Ihrer Anmeldung zum Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr.{stornoHint}\n\nSollten Sie Fragen haben, melden Sie sich gerne bei uns.\n\nViele Grüße,\n{shortName}"
                    : $"{anrede}\n\nhiermit bestätigen wir die Stornierung deiner Anmeldung zum Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr.{stornoHint}\n\nSolltest du Fragen haben, melde dich gerne bei uns.\n\nViele Grüße,\n{shortName}";

                // The participant is already deleted at this point, so a failed send only shows a
                // warning and the other steps stand.
                await App.Services.GetRequiredService<IEmailService>().SendEmailAsync(recipientEmail, subject, body, attachments);
                ShowCourseSnackbar(stornoInvoice != null ? "Stornorechnung & E-Mail gesendet" : "Stornierung gesendet", stornoInvoice != null ? $"Stornorechnung {stornoInvoice.RechnungsNummer} erstellt und per E-Mail an {recipientEmail} versendet." : "Stornierungs-E-Mail an " + recipientEmail + " wurde versendet.", ControlAppearance.Success, SymbolRegular.Mail24, 4);
            }
            catch (Exception ex)
            {
                ShowCourseSnackbar("E-Mail-Fehler", "Stornierungs-E-Mail konnte nicht gesendet werden: " + ex.Message, ControlAppearance.Caution, SymbolRegular.Warning24, 5);
            }
        }
        else if (stornoInvoice != null)
        {
            ShowCourseSnackbar("Stornorechnung erstellt", "GoBD-Stornorechnung " + stornoInvoice.RechnungsNummer + " wurde erstellt.", ControlAppearance.Success, SymbolRegular.Receipt24, 4);
        }

        // 7. Nachrücken
        if (wasRegularParticipant)
        {
            // Runs on the reloaded `_rows`. The earliest waitlist signup is promoted when there is
            // no cap (0 or less) or the regular count is below it.
            var nextInLine = _rows.Where(r => r.IsWaitlisted).OrderBy(r => r.Entity.CreatedAt).FirstOrDefault();
            int currentRegularCount = _rows.Count(r => !r.IsWaitlisted);
            if (nextInLine is not null && (_course.MaxParticipants <= 0 || currentRegularCount < _course.MaxParticipants))
            {
                await PromoteWaitlistedParticipantAsync(nextInLine, isAutomatic: true);
            }
        }
    }

    /// <summary>
    /// Manual promotion, available only for rows that are on the waitlist.
    /// </summary>
    private async void PromoteWaitlist_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CourseParticipantRowVm row || !row.IsWaitlisted) return;
        await PromoteWaitlistedParticipantAsync(row, isAutomatic: false);
    }

    /// <summary>
    /// Saves the participant as `Angemeldet` and reloads. When automatic invoices apply, it bills
    /// an open transfer without prompts and reloads again. It then e-mails the participant with any
    /// invoice PDF, a PayPal block and the online meeting link. Send errors are swallowed and the
    /// snackbar always appears.
    /// </summary>
    private async Task PromoteWaitlistedParticipantAsync(CourseParticipantRowVm wlRow, bool isAutomatic)
    {
        // 1. Status auf regulär setzen
        wlRow.Entity.Status = "Angemeldet";
        wlRow.Entity.ModifiedAt = DateTime.Now;
        await _db.SaveAppointmentParticipantAsync(wlRow.Entity);

        // 2. UI neu laden
        await LoadDataAsync();

        // 3. Automatische Rechnung erstellen (wenn Kurs kostenpflichtig ist und NICHT bereits abgerechnet)
        var updatedRow = _rows.FirstOrDefault(r => r.Entity.Id == wlRow.Entity.Id);
        if (updatedRow is null) return;

        var opts = CoursePortalOptionsModel.FromJson(_course.CourseOptionsJson);
        decimal totalPrice = opts.GetEffectiveTotalPrice(_course.CoursePrice, _course.StartTime, _course.EndTime);
        InvoiceEntity? createdInv = null;

        if (totalPrice > 0 && opts.ShouldAutoCreateInvoice && updatedRow.CanBill)
        {
            // Überweisung → RE erstellen (markPaid = false)
            createdInv = await CreateInvoiceForParticipantAsync(updatedRow, "Überweisung", markPaid: false, allowInteractivePatientPrompt: false);
            await LoadDataAsync(); // neue Rechnung in der UI anzeigen
        }

        // 4. E-Mail mit Rechnung (falls vorhanden) an den nachgerückten Teilnehmer versenden
        string recipientEmail = (updatedRow.Entity.Email ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(recipientEmail))
        {
            try
            {
                var praxis = _getPraxis();
                string absenderName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.PraxisName : praxis.Inhaber;
                string courseTitle = string.IsNullOrWhiteSpace(_course.Titel) ? "Kurs / Workshop" : _course.Titel.Trim();
                // The form of address comes only from the setting here. The salutation is built
                // from the display name rather than from a patient record.
                bool isSie = praxis.StandardAnsprache == "Sie";
                string[] nameParts = (updatedRow.DisplayName ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string vorname = nameParts.Length > 0 ? nameParts[0] : updatedRow.DisplayName;
                string anrede = isSie ? "Guten Tag " + updatedRow.DisplayName + "," : "Hallo " + vorname + ",";

                var attachments = new List<string>();
                string invNote = "";

                if (createdInv is not null)
                {
                    var patient = _allPatients.FirstOrDefault(p => p.Id == createdInv.PatientId) ?? await _db.GetPatientAsync(createdInv.PatientId);
                    if (patient is not null)
                    {
                        var items = await _db.GetInvoiceItemsAsync(createdInv.Id);
                        string tempDir = Path.Combine(Path.GetTempPath(), "SolreToWaitlistPromo_" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(tempDir);
                        string pdfPath = Path.Combine(tempDir, "Rechnung_" + createdInv.RechnungsNummer + ".pdf");
                        await _pdfService.GeneratePdfFromDataAsync(createdInv, patient, items, pdfPath, false, false);
                        if (File.Exists(pdfPath))
                        {
                            attachments.Add(pdfPath);
                            string payPalLine = BuildCourseInvoicePayPalBlock(createdInv, praxis, isSie);
                            invNote = isSie
                                ? $"\n\nIm Anhang erhalten Sie direkt Ihre Rechnung {createdInv.RechnungsNummer} über {createdInv.SummeBrutto:N2} €.{payPalLine}"
                                : $"\n\nIm Anhang erhältst du direkt deine Rechnung {createdInv.RechnungsNummer} über {createdInv.SummeBrutto:N2} €.{payPalLine}";
                        }
                    }
                }

                // Online-Link hinzufügen, falls vorhanden
                string linkNote = "";
                // The meeting link is added only for online courses that have a custom URL set.
                if (_course.IsOnlineCourse && !string.IsNullOrWhiteSpace(opts.CustomMeetingUrl))
                {
                    linkNote = isSie ? $"\n\nTeilnahme-Link für den Online-Kurs:\n{opts.CustomMeetingUrl.Trim()}" : $"\n\nDein Teilnahme-Link für den Online-Kurs:\n{opts.CustomMeetingUrl.Trim()}";
                }

                string subject = $"Platz frei geworden – Anmeldebestätigung: {courseTitle} ({praxis.PraxisName})";
                string body = isSie
                    ? $"{anrede}\n\ngute Nachrichten: Im Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr ist ein Platz frei geworden!\n\nSie sind soeben von der Warteliste nachgerückt und jetzt verbindlich für den Kurs angemeldet.{linkNote}{invNote}\n\nWir freuen uns auf Ihre Teilnahme!\n\nViele Grüße,\n{absenderName}"
                    : $"{anrede}\n\ngute Nachrichten: Im Kurs „{courseTitle}“ am {_course.StartTime:dd.MM.yyyy} um {_course.StartTime:HH:mm} Uhr ist ein Platz frei geworden!\n\nDu bist soeben von der Warteliste nachgerückt und jetzt verbindlich für den Kurs angemeldet.{linkNote}{invNote}\n\nWir freuen uns auf deine Teilnahme!\n\nViele Grüße,\n{absenderName}";

                await App.Services.GetRequiredService<IEmailService>().SendEmailAsync(recipientEmail, subject, body, attachments);
                
                // Rechnung als versendet markieren
                if (createdInv is not null && attachments.Count > 0)
                {
                    updatedRow.Entity.Notes = AppointmentParticipantEntity.MarkInvoiceSent(updatedRow.Entity.Notes, createdInv.Id);
                    updatedRow.Entity.ModifiedAt = DateTime.Now;
                    await _db.SaveAppointmentParticipantAsync(updatedRow.Entity);
                }
            }
            catch
            {
                // Rechnung oder Promotion sind bereits erfolgreich, Fehler beim Senden ignorieren
            }
        }

        ShowCourseSnackbar(isAutomatic ? "Warteliste automatisch nachgerückt" : "Von Warteliste nachgerückt",
            updatedRow.DisplayName + " ist von der Warteliste auf einen festen Kursplatz nachgerückt" + (createdInv is not null ? " (inkl. Rechnung " + createdInv.RechnungsNummer + ")" : "") + ".",
            ControlAppearance.Success, SymbolRegular.ArrowUp24, 5);
    }

    /// <summary>
    /// Asks for a file name (the title with invalid characters replaced by `_`, plus the start
    /// date), then exports the regular participants who are not cancelled for the target day and
    /// opens the file. Rows are numbered from 1 after filtering. The leading status emojis are
    /// removed, and attendance becomes "Ja" or "Angemeldet".
    /// </summary>
    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_isTourDemo) return;
        string safeTitle = string.Concat((_course.Titel ?? "Kurs").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Teilnehmerliste als PDF speichern",
            Filter = "PDF-Dokument (*.pdf)|*.pdf",
            FileName = $"Teilnehmerliste_{safeTitle}_{_course.StartTime:yyyy-MM-dd}.pdf"
        };
        if (dlg.ShowDialog() != true) return;

        var targetDay = (_focusedSessionDate ?? _course.StartTime).Date;
        var printRows = _rows.Where(r => !r.IsWaitlisted && !AppointmentParticipantEntity.IsSessionDateCancelled(r.Entity.Notes, targetDay)).Select((r, idx) => new CourseParticipantPrintRow
        {
            Index = idx + 1,
            Name = r.DisplayName,
            Contact = string.Join(" · ", new[] { r.Entity.Email?.Trim(), r.Entity.Phone?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s))),
            PaymentStatus = r.PaymentStatusText.Replace("✅ ", "").Replace("⏳ ", "").Replace("📧 ", "").Replace("⚠️ ", ""),
            IsPaid = r.IsPaid,
            Attendance = r.IsPresent ? "Ja" : "Angemeldet"
        }).ToList();

        await _pdfService.GenerateCourseParticipantsPdfAsync(_course, printRows, dlg.FileName, _location);
        ShowCourseSnackbar("PDF erstellt", "Teilnehmerliste gespeichert:\n" + Path.GetFileName(dlg.FileName), ControlAppearance.Success, SymbolRegular.DocumentPdf24, 4);
        try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Fills four sample rows for the tour: paid by invoice, paid by pass card, open, and
    /// waitlisted at place 1. Nothing is read from or written to the database. The price is the
    /// course price, or 120 when the course has none.
    /// </summary>
    private void PopulateTourDemoRows(bool dark, string onlineBg, string onlineBorder, string onlineFg)
    {
        _rows.Clear();

        string badgeFg1 = dark ? "#DCFCE7" : "#166534";
        string badgeBg1 = dark ? "#2E16A34A" : "#DCFCE7";
        string badgeBorder1 = dark ? "#884ADE80" : "#86EFAC";

        string badgeFg2 = dark ? "#E5E7EB" : "#374151";
        string badgeBg2 = dark ? "#2B374151" : "#F3F4F6";
        string badgeBorder2 = dark ? "#669CA3AF" : "#D1D5DB";

        string wlFg = dark ? "#FEF3C7" : "#92400E";
        string wlBg = dark ? "#33D97706" : "#FEF3C7";
        string wlBorder = dark ? "#88FBBF24" : "#FCD34D";

        decimal demoPrice = _course.CoursePrice > 0 ? _course.CoursePrice : 120m;

        _rows.Add(new CourseParticipantRowVm
        {
            Entity = new AppointmentParticipantEntity
            {
                Id = "DEMO_P1",
                AppointmentId = _course.Id,
                PatientId = "DEMO_1",
                ParticipantName = "Maria Muster",
                Email = "maria.muster@beispiel.de",
                Phone = "0171 2345678",
                Status = "Teilgenommen"
            },
            FocusedSessionDate = _focusedSessionDate,
            LinkedInvoice = new InvoiceEntity { Id = "DEMO_INV_1", RechnungsNummer = "RE-2026-0142", Zahlart = "Überweisung", SummeBrutto = demoPrice, BetragBezahlt = demoPrice },
            IsPaid = true,
            PaymentStatusText = "✅ Bezahlt (Überweisung · RE-2026-0142)",
            PaymentBadgeBgHex = badgeBg1, PaymentBadgeBorderHex = badgeBorder1, PaymentBadgeFgHex = badgeFg1,
            OnlineBadgeBgHex = onlineBg, OnlineBadgeBorderHex = onlineBorder, OnlineBadgeFgHex = onlineFg,
            PaymentOptions = _paymentOptions,
            IsPresent = true,
            SelectedPaymentOptionIndex = 0
        });

        _rows.Add(new CourseParticipantRowVm
        {
            Entity = new AppointmentParticipantEntity
            {
                Id = "DEMO_P2",
                AppointmentId = _course.Id,
                PatientId = "DEMO_2",
                ParticipantName = "Thomas Berger",
                Email = "t.berger@beispiel.de",
                PassCardId = "DEMO_PC_1",
                PassCardRedemptionNumber = 4,
                Status = "Teilgenommen"
            },
            FocusedSessionDate = _focusedSessionDate,
            PassCardCode = "MK-2026-004",
            IsPaid = true,
            PaymentStatusText = "✅ Bezahlt (10er-Karte #4)",
            PaymentBadgeBgHex = badgeBg1, PaymentBadgeBorderHex = badgeBorder1, PaymentBadgeFgHex = badgeFg1,
            OnlineBadgeBgHex = onlineBg, OnlineBadgeBorderHex = onlineBorder, OnlineBadgeFgHex = onlineFg,
            PaymentOptions = _paymentOptions,
            IsPresent = true,
            SelectedPaymentOptionIndex = 0
        });

        _rows.Add(new CourseParticipantRowVm
        {
            Entity = new AppointmentParticipantEntity
            {
                Id = "DEMO_P3",
                AppointmentId = _course.Id,
                PatientId = "PORTAL",
                ParticipantName = "Sabine Beispiel",
                Email = "sabine.beispiel@beispiel.de",
                Phone = "0170 0000000",
                Status = "Angemeldet"
            },
            FocusedSessionDate = _focusedSessionDate,
            OpenCoursePriceToBill = demoPrice,
            IsPaid = false,
            PaymentStatusText = "Offen (noch nicht abgerechnet)",
            PaymentBadgeBgHex = badgeBg2, PaymentBadgeBorderHex = badgeBorder2, PaymentBadgeFgHex = badgeFg2,
            OnlineBadgeBgHex = onlineBg, OnlineBadgeBorderHex = onlineBorder, OnlineBadgeFgHex = onlineFg,
            PaymentOptions = _paymentOptions,
            IsPresent = false,
            SelectedPaymentOptionIndex = 0
        });

        _rows.Add(new CourseParticipantRowVm
        {
            Entity = new AppointmentParticipantEntity
            {
                Id = "DEMO_P4",
                AppointmentId = _course.Id,
                PatientId = "PORTAL",
                ParticipantName = "Julia König",
                Email = "julia.koenig@beispiel.de",
                Status = "Warteliste"
            },
            FocusedSessionDate = _focusedSessionDate,
            WaitlistPosition = 1,
            IsPaid = false,
            PaymentStatusText = "⏳ Warteliste (Platz #1)",
            PaymentBadgeBgHex = wlBg, PaymentBadgeBorderHex = wlBorder, PaymentBadgeFgHex = wlFg,
            OnlineBadgeBgHex = onlineBg, OnlineBadgeBorderHex = onlineBorder, OnlineBadgeFgHex = onlineFg,
            PaymentOptions = _paymentOptions,
            IsPresent = false,
            SelectedPaymentOptionIndex = 0
        });
    }

    /// <summary>
    /// Shows the overlay, forces a layout pass and waits 90 ms. If another step took over in the
    /// meantime, it stops. Otherwise it positions the hole and bubble with animation at `Loaded`
    /// priority, after pending layout work.
    /// </summary>
    public async Task ShowTourStepAsync(PraxismanagerV2.ViewModels.UltraTourStep step)
    {
        _activeTourStep = step;
        CoursePartTourOverlay.Visibility = Visibility.Visible;
        UpdateLayout();
        await Task.Delay(90);
        if (!ReferenceEquals(_activeTourStep, step)) return;
        await Dispatcher.InvokeAsync(() => PositionCoursePartTour(step, animate: true), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Maps the tour target keys to elements. The table target combines header and list, using
    /// whichever one is visible. Unknown keys give `Rect.Empty`, which centres the bubble.
    /// </summary>
    private Rect FindCoursePartTourRect(string target)
    {
        if (target == "coursepart:header") return GetElementRect(PanelHeaderActions);
        if (target == "coursepart:addbar") return GetElementRect(BorderAddParticipantCard);
        if (target == "coursepart:table")
        {
            var head = GetElementRect(BorderTableHeader);
            var list = GetElementRect(IcParticipants);
            if (!head.IsEmpty && !list.IsEmpty) return Rect.Union(head, list);
            return list.IsEmpty ? head : list;
        }
        return Rect.Empty;
    }

    /// <summary>
    /// Returns the element's bounds in overlay coordinates. An element that is missing, hidden or
    /// has no size gives `Rect.Empty`, as does a transform that throws, for example when the
    /// element shares no visual ancestor with the overlay.
    /// </summary>
    private Rect GetElementRect(FrameworkElement? el)
    {
        if (el == null || !el.IsVisible || el.ActualWidth <= 0 || el.ActualHeight <= 0) return Rect.Empty;
        try
        {
            Point topLeft = el.TransformToVisual(CoursePartTourOverlay).Transform(new Point(0, 0));
            Point bottomRight = el.TransformToVisual(CoursePartTourOverlay).Transform(new Point(el.ActualWidth, el.ActualHeight));
            return new Rect(topLeft, bottomRight);
        }
        catch { return Rect.Empty; }
    }

    /// <summary>
    /// Dims the whole overlay except a rounded hole around the target, grown by 6 px, and moves the
    /// ring and bubble there. Without a target the whole area is dimmed, the ring is hidden and the
    /// bubble is centred, at least 20 px from the top. The bubble height is at least 160.
    /// </summary>
    private void PositionCoursePartTour(PraxismanagerV2.ViewModels.UltraTourStep step, bool animate = false)
    {
        double W = CoursePartTourOverlay.ActualWidth;
        double H = CoursePartTourOverlay.ActualHeight;
        // Before the overlay has been laid out, the window size is used instead.
        if (W <= 0 || H <= 0) { W = ActualWidth; H = ActualHeight; }

        var fullRect = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(1, W), Math.Max(1, H)));

        CoursePartTourBubble.Measure(new Size(CoursePartTourBubble.Width, double.PositiveInfinity));
        double bubbleW = CoursePartTourBubble.Width;
        double bubbleH = Math.Max(CoursePartTourBubble.DesiredSize.Height, 160);

        var rect = FindCoursePartTourRect(step.Target);
        if (!rect.IsEmpty) rect.Inflate(6, 6);

        if (rect.IsEmpty)
        {
            CoursePartTourDimPath.Data = fullRect;
            CoursePartTourHighlightRing.Visibility = Visibility.Collapsed;
            _tourRingShown = false;
            _tourHoleRect = Rect.Empty;

            MoveCoursePartTourBubble((W - bubbleW) / 2, Math.Max(20, (H - bubbleH) / 2), animate);
        }
        else
        {
            // When animating from an earlier hole, the geometry starts at the old rectangle and
            // animates to the new one; otherwise it starts at the new one.
            var holeGeo = new System.Windows.Media.RectangleGeometry(animate && !_tourHoleRect.IsEmpty ? _tourHoleRect : rect, 12, 12);
            CoursePartTourDimPath.Data = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, fullRect, holeGeo);

            if (animate && !_tourHoleRect.IsEmpty)
                holeGeo.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty,
                    new System.Windows.Media.Animation.RectAnimation(rect, TimeSpan.FromMilliseconds(320))
                    { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
            _tourHoleRect = rect;

            bool ringAnim = animate && _tourRingShown;
            CoursePartTourHighlightRing.Visibility = Visibility.Visible;
            _tourRingShown = true;
            AnimateCoursePartTourProp(CoursePartTourHighlightRing, FrameworkElement.WidthProperty, rect.Width, ringAnim);
            AnimateCoursePartTourProp(CoursePartTourHighlightRing, FrameworkElement.HeightProperty, rect.Height, ringAnim);
            AnimateCoursePartTourProp(CoursePartTourHighlightRing, Canvas.LeftProperty, rect.X, ringAnim);
            AnimateCoursePartTourProp(CoursePartTourHighlightRing, Canvas.TopProperty, rect.Y, ringAnim);

            // Tries below, then above, then the side with room, then the bottom-right corner,
            // keeping an 18 px gap and 12 px margins. For example, a target ending at 300 with a
            // bubble 160 high in a 600 high overlay fits below (478 ≤ 588), so the bubble top is
            // 318.
            bool fitsBelow = rect.Bottom + 18 + bubbleH <= H - 12;
            bool fitsAbove = rect.Top - 18 - bubbleH >= 12;
            bool freeRight = rect.Right + 18 + bubbleW <= W - 12;
            bool freeLeft = rect.Left - 18 - bubbleW >= 12;

            double left, top;
            if (fitsBelow)                { left = rect.X + rect.Width / 2 - bubbleW / 2; top = rect.Bottom + 18; }
            else if (fitsAbove)           { left = rect.X + rect.Width / 2 - bubbleW / 2; top = rect.Top - bubbleH - 18; }
            else if (freeRight || freeLeft)
            {
                // Left is chosen when it fits and either right does not or there is at least as
                // much space on the left.
                left = (freeLeft && (!freeRight || rect.Left >= W - rect.Right)) ? rect.Left - bubbleW - 18 : rect.Right + 18;
                top = rect.Y + rect.Height / 2 - bubbleH / 2;
            }
            else                          { left = W - bubbleW - 28; top = H - bubbleH - 28; }

            // A final clamp keeps the bubble at least 12 px inside every edge, even for the
            // fallback placements.
            left = Math.Max(12, Math.Min(left, W - bubbleW - 12));
            top = Math.Max(12, Math.Min(top, H - bubbleH - 12));
            MoveCoursePartTourBubble(left, top, animate);
        }
    }

    /// <summary>
    /// The first call places the bubble at once; later calls animate when asked.
    /// </summary>
    private void MoveCoursePartTourBubble(double left, double top, bool animate)
    {
        bool bubbleAnim = animate && _tourBubblePlaced;
        AnimateCoursePartTourProp(CoursePartTourBubble, Canvas.LeftProperty, left, bubbleAnim);
        AnimateCoursePartTourProp(CoursePartTourBubble, Canvas.TopProperty, top, bubbleAnim);
        _tourBubblePlaced = true;
    }

    /// <summary>
    /// Animates over 320 ms with ease-in-out. The direct path first removes any running animation,
    /// because an active animation would otherwise keep overriding the value set with `SetValue`.
    /// </summary>
    private static void AnimateCoursePartTourProp(UIElement el, DependencyProperty prop, double to, bool animate)
    {
        if (animate)
            el.BeginAnimation(prop, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
        else
        { el.BeginAnimation(prop, null); el.SetValue(prop, to); }
    }
}
