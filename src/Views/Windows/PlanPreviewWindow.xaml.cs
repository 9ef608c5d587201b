/*
 * Shows a patient's plan as a preview and runs the export steps from that preview. The constructor
 * stores the plan, patient, database and practice settings, works out the accent color and logo,
 * and turns each plan item into a PreviewPlanItem for binding, with the window as its own
 * DataContext. The header and footer properties build their text from the selected practice
 * settings. Both action buttons first store the whole plan as JSON in a patient note through
 * SaveJsonDraftAsync. One then publishes a companion payload; the other writes a PDF, records it
 * as a document note, may encrypt and upload a copy, and offers to mail or open it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using System.Windows.Controls;
using PraxismanagerV2.Core; using System.Collections.Generic; using System.Diagnostics;

using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PlanPreviewWindow : FluentWindow
    {
        private PatientEntity _patient;
        /// <summary>
        /// Null until the first save; SaveJsonDraftAsync then keeps the created note here, so later
        /// saves from either button update that same note instead of adding another one.
        /// </summary>
        private PatientNoteEntity _existingPlan;
        private IDatabaseService _db;
        private IPdfGenerationService _pdf;
        /// <summary>
        /// Chooses the stored note category: true gives "Ordnungstherapie", false gives
        /// "Therapieplan".
        /// </summary>
        private bool _isHausaufgabenMode;
        /// <summary>
        /// Set in the constructor to the passed settings, or to an empty model when none is passed.
        /// </summary>
        private PracticeSettingsModel _selectedPraxis;
        /// <summary>
        /// Set while BtnSaveAndProcess_Click is running, so clicks that arrive during its awaits
        /// are ignored.
        /// </summary>
        private bool _isSaving = false;

        public PlanData Plan { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<PreviewPlanItem> PreviewItems { get; set; } =
            new System.Collections.ObjectModel.ObservableCollection<PreviewPlanItem>();

        public bool IsTherapieMode => !_isHausaufgabenMode;
        public bool IsOrdnungstherapieMode => _isHausaufgabenMode;

        /// <summary>
        /// Uses "Behandlungsplan" when the plan, or its title, is null, empty or whitespace.
        /// </summary>
        public string PlanTitleDisplay => !string.IsNullOrWhiteSpace(Plan?.Title) ? Plan.Title : "Behandlungsplan";
        public string CurrentDateDisplay => $"Erstellt am {System.DateTime.Today:dd. MMMM yyyy}";
        /// <summary>
        /// Prefers Schlusstext; when that is blank it uses AffiliateText, or "" if that is null as
        /// well. HasAffiliateText therefore turns true when either source has text.
        /// </summary>
        public string SchlusstextDisplay => string.IsNullOrWhiteSpace(Plan?.Schlusstext) ? (Plan?.AffiliateText ?? "") : Plan.Schlusstext;
        public bool HasAffiliateText => !string.IsNullOrWhiteSpace(SchlusstextDisplay);
        public bool HasEinleitung => !string.IsNullOrWhiteSpace(Plan?.Einleitungstext);
        // Akzentfarbe aus der PdfColor der gewaehlten Praxis.
        public string PrimaryColorHex { get; set; } = "#3A5A40";

        // Logo-Bild aus den Praxiseinstellungen (im Konstruktor geladen und eingefroren).
        public ImageSource LogoImageSource { get; set; }
        public bool HasLogo => LogoImageSource != null;
        /// <summary>
        /// The header section depends only on whether a logo loaded; header text is switched off by
        /// a constant.
        /// </summary>
        public bool ShowHeaderText => false;
        public bool HasHeaderSection => HasLogo;
        public string HeaderPraxisName => _selectedPraxis?.PraxisName ?? "";
        public string HeaderPraxisZusatz => _selectedPraxis?.PraxisZusatz ?? "";
        public bool HasHeaderZusatz => !string.IsNullOrWhiteSpace(HeaderPraxisZusatz);
        /// <summary>
        /// Joins the non-blank street and postcode/city with " • ": street S and city C give "S •
        /// C", a single part appears alone, and no parts give "".
        /// </summary>
        public string HeaderAddress
        {
            get
            {
                if (_selectedPraxis == null) return "";
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(_selectedPraxis.Strasse)) parts.Add(_selectedPraxis.Strasse);
                if (!string.IsNullOrWhiteSpace(_selectedPraxis.PlzOrt)) parts.Add(_selectedPraxis.PlzOrt);
                return string.Join(" • ", parts);
            }
        }
        /// <summary>
        /// The footer name falls back from PraxisName to Inhaber, then to "".
        /// </summary>
        public string FooterPrimaryName => _selectedPraxis != null && !string.IsNullOrWhiteSpace(_selectedPraxis.PraxisName)
            ? _selectedPraxis.PraxisName
            : (_selectedPraxis?.Inhaber ?? "");
        public string FooterAddressLine => HeaderAddress;
        public bool HasFooterAddress => !string.IsNullOrWhiteSpace(FooterAddressLine);
        /// <summary>
        /// Puts "Tel: " before the phone number, then adds email and website, skipping blank ones.
        /// The parts are joined with a bar padded by two spaces on each side.
        /// </summary>
        public string FooterContactLine
        {
            get
            {
                if (_selectedPraxis == null) return "";
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(_selectedPraxis.Telefon)) parts.Add("Tel: " + _selectedPraxis.Telefon);
                if (!string.IsNullOrWhiteSpace(_selectedPraxis.Email)) parts.Add(_selectedPraxis.Email);
                if (!string.IsNullOrWhiteSpace(_selectedPraxis.Webseite)) parts.Add(_selectedPraxis.Webseite);
                return string.Join("  |  ", parts);
            }
        }
        public bool HasFooterContact => !string.IsNullOrWhiteSpace(FooterContactLine);
        /// <summary>
        /// The footer is shown when at least one of its three lines has text.
        /// </summary>
        public bool HasFooter => !string.IsNullOrWhiteSpace(FooterPrimaryName) || HasFooterAddress || HasFooterContact;

        public string PatientNameDisplay
        {
            get
            {
                // With only a company set, the company alone is shown; with no company, the
                // trimmed first and last name. With both, Firma = F and only Nachname = N give "N
                // (F)" after trimming.
                var nameDisp = !string.IsNullOrWhiteSpace(_patient.Firma) ? _patient.Firma : (_patient.Vorname + " " + _patient.Nachname).Trim();
                if (!string.IsNullOrWhiteSpace(_patient.Firma) && (!string.IsNullOrWhiteSpace(_patient.Vorname) || !string.IsNullOrWhiteSpace(_patient.Nachname)))
                {
                    nameDisp = $"{_patient.Vorname} {_patient.Nachname} ({_patient.Firma})".Trim();
                }
                return nameDisp;
            }
        }

        // Sanitize a stored hex color string.
        private static string ResolveSafeHexColor(string hex, string fallback = "#3A5A40")
        {
            // Returns the fallback for null or blank input. Otherwise it adds a missing '#', e.g.
            // "3a5a40" becomes "#3a5a40".
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            var clean = hex.Trim();
            if (!clean.StartsWith("#")) clean = "#" + clean;
            // A total length of 7 or 9 allows exactly six or eight hex digits; "#12345" returns
            // the fallback.
            if (clean.Length != 7 && clean.Length != 9) return fallback;
            // Parsing as base 16 only validates the digits and the value is discarded; any non-hex
            // character throws, and the catch returns the fallback.
            try { Convert.ToInt32(clean.Substring(1), 16); return clean; }
            catch { return fallback; }
        }

        public PlanPreviewWindow(PlanData plan, PatientEntity patient, PatientNoteEntity existingPlan, IDatabaseService db, bool isHausaufgabenMode, PracticeSettingsModel selectedPraxis = null)
        {
            InitializeComponent();
            // Preview muss vor Hintergrund-Fenstern erscheinen
            var dlgOwner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w.IsVisible && w != this && !(w is AppDialog))
                ?? System.Windows.Application.Current?.MainWindow;
            // AppDialog windows are skipped as owner candidates. If no other window is active and
            // visible, the application's main window is used, and no owner is set when neither
            // exists.
            if (dlgOwner != null && dlgOwner != this) this.Owner = dlgOwner;
            Plan = plan;
            _patient = patient;
            _existingPlan = existingPlan;
            _db = db;
            _isHausaufgabenMode = isHausaufgabenMode;
            // Substituting an empty model means the later reads of PdfColor and LogoPath in the
            // constructor never touch a null settings object.
            _selectedPraxis = selectedPraxis ?? new PracticeSettingsModel();

            // Akzentfarbe der Vorschau folgt der PdfColor der gewaehlten Praxis.
            PrimaryColorHex = ResolveSafeHexColor(_selectedPraxis.PdfColor, "#3A5A40");

            // Logo-Bild sofort laden: BitmapCacheOption.OnLoad liest die Datei direkt ein,
            // Freeze() macht das BitmapImage unveraenderlich und threadsicher.
            if (!string.IsNullOrWhiteSpace(_selectedPraxis.LogoPath) && File.Exists(_selectedPraxis.LogoPath))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    // UriKind.Absolute needs a rooted path; a relative LogoPath throws here, and
                    // the catch below leaves the window without a logo.
                    bi.UriSource = new Uri(_selectedPraxis.LogoPath, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    LogoImageSource = bi;
                }
                catch
                {
                    // Defekte, unlesbare oder verschobene Datei — kein Crash, nur kein Logo-Kopf anzeigen.
                }
            }

            // GetRequiredService throws when no PDF service is registered, so the window cannot be
            // built without one.
            _pdf = App.Services.GetRequiredService<IPdfGenerationService>();

            foreach (var item in Plan.Items)
            {
                // Splits the item's dosage and subtitle into the three dosage texts bound by the
                // preview row.
                RezeptItem.SplitPlanDosierungForDisplay(item.Dosierung, item.Subtitle, out string dos, out string shortDos, out string longDos);
                // The cleaned description from RemoveDuplicateLines, given the description and
                // dos, is both the shown intake text and the text that the link checks below
                // search.
                string cleanEinn = RezeptItem.RemoveDuplicateLines(item.Description ?? string.Empty, dos);
                string qrPrintLink = RezeptItem.ResolveEffectiveLink(item.Link, cleanEinn);
                // A QR image is requested only in QR mode and only when ResolveEffectiveLink
                // returned a non-blank link.
                ImageSource qrImg = Plan.ShowLinksAsQrCode && !string.IsNullOrWhiteSpace(qrPrintLink)
                    ? RezeptItem.TryCreateQrImageSource(qrPrintLink)
                    : null;

                // Text links appear only outside QR mode, for a non-blank item.Link that the
                // cleaned description does not already contain, ignoring case. A description that
                // already holds the same URL gets no extra "Shop / Info" line.
                string displayLink = (!Plan.ShowLinksAsQrCode && !string.IsNullOrWhiteSpace(item.Link) && !cleanEinn.Contains(item.Link.Trim(), StringComparison.OrdinalIgnoreCase)) ? $"Shop / Info: {item.Link.Trim()}" : string.Empty;

                PreviewItems.Add(new PreviewPlanItem
                {
                    Kat = item.Kategorie ?? "",
                    Prep = item.Title ?? "",
                    Menge = item.Menge ?? "",
                    PZN = item.PZN ?? "",
                    Dos = dos,
                    ShortDos = shortDos,
                    LongDos = longDos,
                    Einn = cleanEinn,
                    // Bei QR-Darstellung bleibt der Link-Text leer.
                    LinkDisplay = displayLink,
                    QrImageSource = qrImg,
                    AccentColor = PrimaryColorHex
                });
            }
            // Set last, after every field and PreviewItems are filled, so the bindings read the
            // finished values.
            this.DataContext = this;
        }

        private async Task SaveJsonDraftAsync()
        {
            // Serializes the whole Plan; the note's Inhalt always holds the full current plan, not
            // a delta.
            var json = System.Text.Json.JsonSerializer.Serialize(Plan);
            // The first call creates the note with CreatedAt and keeps it in _existingPlan. Later
            // calls rewrite content and category and stamp ModifiedAt. Exceptions reach the
            // callers, which show an error and stop.
            if (_existingPlan == null)
            {
                _existingPlan = new PatientNoteEntity { PatientId = _patient.Id, Kategorie = _isHausaufgabenMode ? "Ordnungstherapie" : "Therapieplan", Inhalt = json, CreatedAt = DateTime.Now };
                await _db.SavePatientNoteAsync(_existingPlan);
            }
            else
            {
                _existingPlan.Inhalt = json;
                _existingPlan.Kategorie = _isHausaufgabenMode ? "Ordnungstherapie" : "Therapieplan";
                _existingPlan.ModifiedAt = DateTime.Now;
                await _db.SavePatientNoteAsync(_existingPlan);
            }
        }

        private void CloseDialogSafe(bool dialogResult)
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog; catching it lets Close still run.
            try { DialogResult = dialogResult; } catch (InvalidOperationException) { }
            try { Close(); } catch { }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => CloseDialogSafe(false);

        private async void BtnShareCompanion_Click(object sender, RoutedEventArgs e)
        {
            // Without AppSession.IsUltra the handler only shows an information dialog and saves
            // nothing.
            if (!PraxismanagerV2.Core.AppSession.IsUltra)
            {
                AppDialog.Show(
                    "Der interaktive Smartphone-Begleiter (inkl. Einnahme-Checkliste, Symptom-Tagebuch, "
                    + "Labor-Erfolgskurven & Befund-Upload) ist exklusiv in SolreTo Ultra enthalten.",
                    "SolreTo Ultra",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The draft must be stored before the payload is built; if saving fails, sharing does
            // not start.
            try { await SaveJsonDraftAsync(); }
            catch (Exception ex)
            {
                AppDialog.Show("Der Entwurf konnte nicht gespeichert werden:\n" + ex.Message, "Speicherfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Lab columns and rows are passed only when the patients view model has this same
            // patient selected; otherwise both are null, so another patient's lab data never
            // enters this payload.
            var patVm = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
            var laborCols = (patVm?.SelectedPatient?.Id == _patient.Id) ? patVm?.LabColumns : null;
            var laborRows = (patVm?.SelectedPatient?.Id == _patient.Id) ? patVm?.LabRows : null;

            var payload = PraxismanagerV2.Services.CompanionRemoteService.BuildPayload(
                _patient, Plan, _selectedPraxis,
                laborCols,
                laborRows);

            var (ok, info, err) = await PraxismanagerV2.Services.CompanionRemoteService.CreateOrUpdateAsync(
                _db, _patient, payload,
                null, null,
                true);

            // A failed call or a missing share info shows the returned error text and does not
            // open the share window.
            if (!ok || info == null)
            {
                AppDialog.Show(
                    "Der Smartphone-Begleiter konnte nicht bereitgestellt werden:\n\n" + err,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // If the open plan window belongs to the currently selected patient,
            // refresh that same patient's profile fallback card directly so no stale cross-patient ID is carried over.
            if (patVm != null && patVm.SelectedPatient?.Id == _patient.Id)
            {
                patVm.LoadBegleiterDataAsync(_patient.Id);
            }

            // The share window is modal and owned by this preview, which stays open afterwards.
            var dlg = new CompanionShareWindow(_patient, info, _selectedPraxis) { Owner = this };
            dlg.ShowDialog();
        }

        private async void BtnSaveAndProcess_Click(object sender, RoutedEventArgs e)
        {
            // Re-Entrancy / Doppel-Import verhindern.
            // Solange der Speichervorgang laeuft, werden weitere Klicks auf den Button ignoriert.
            if (_isSaving) return;
            _isSaving = true;
            // Disabling the clicked button and the _isSaving flag are both undone in the finally
            // block, on every exit path including the early returns.
            if (sender is UIElement uiSender) uiSender.IsEnabled = false;

            try
            {
                try { await SaveJsonDraftAsync(); }
                catch (Exception ex)
                {
                    AppDialog.Show("Der Entwurf konnte nicht gespeichert werden:\n" + ex.Message, "Speicherfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The default file name replaces characters that file names cannot hold with "_"
                // and adds a yyyyMMdd_HHmm timestamp. A title "Plan/A" becomes "Plan_A_" followed
                // by the timestamp and ".pdf".
                var safePath = SafeFile.GetWritablePatientDocFolder(_patient.Id);
                var safeTitle = string.Join("_", Plan.Title.Split(Path.GetInvalidFileNameChars()));
                var defaultFileName = $"{safeTitle}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";

                var dialog = new SaveFileDialog { Title = "PDF Datei speichern", InitialDirectory = safePath, FileName = defaultFileName, DefaultExt = ".pdf", Filter = "PDF Dokumente (*.pdf)|*.pdf" };

                // If the dialog is cancelled, the window stays open; the draft has already been
                // saved.
                if (dialog.ShowDialog() == true)
                {
                    var finalPdf = dialog.FileName;
                    // GeneratePlanPdfAsync is reached only through the concrete
                    // PdfGenerationService type. A generation error shows a message and ends the
                    // handler before any document note is written.
                    if (_pdf is PdfGenerationService pdfService)
                    {
                        try
                        {
                            await pdfService.GeneratePlanPdfAsync(Plan, _patient, finalPdf, _selectedPraxis);
                        }
                        catch (Exception ex)
                        {
                            AppDialog.Show("Der Behandlungsplan konnte nicht als PDF gespeichert werden:\n" + ex.Message, "Speicherfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // When no file exists at the chosen path, its AppData fallback location is
                        // checked. If the file is there, that path is used for the note,
                        // encryption, mail attachment and opening.
                        if (!File.Exists(finalPdf))
                        {
                            var fallback = SafeFile.MapToAppDataFallbackPath(finalPdf);
                            if (File.Exists(fallback)) finalPdf = fallback;
                        }
                    }

                    // The document note stores only the file name, not the folder.
                    var docNote = new PatientNoteEntity { PatientId = _patient.Id, Kategorie = "Dokument", Inhalt = Path.GetFileName(finalPdf), CreatedAt = DateTime.Now };
                    await _db.SavePatientNoteAsync(docNote);

                    // ULTRA: PDF wird verschluesselt und hochgeladen.
                    if (PraxismanagerV2.Core.AppSession.IsUltra)
                    {
                        try
                        {
                            // 1. Fetch the master key
                            var crypto = App.Services?.GetService(typeof(ICryptoService)) as ICryptoService ?? new PraxismanagerV2.Services.CryptoService();
                            // Uses the registered crypto service, or a new CryptoService when none
                            // is registered.
                            var masterKeyStr = crypto.RetrieveAndUnprotectDbKey();

                            // A null or empty key skips encryption and upload without a message.
                            if (!string.IsNullOrEmpty(masterKeyStr))
                            {
                                // Create an encrypted staging file for the PDF
                                var safePat = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", _patient.Id);
                                if (!System.IO.Directory.Exists(safePat))
                                    System.IO.Directory.CreateDirectory(safePat);
                                // The encrypted copy goes under the user's ApplicationData folder,
                                // in a folder per patient id, named as the PDF plus ".aes".
                                var encryptedPath = System.IO.Path.Combine(safePat, System.IO.Path.GetFileName(finalPdf) + ".aes");

                                // The upload reads the encrypted file's bytes but is named with
                                // the plain PDF file name. Any failure in this block is swallowed,
                                // so the success message still follows.
                                await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(finalPdf, encryptedPath, masterKeyStr);

                                // Upload the encrypted copy
                                await _db.UploadCloudDocumentAsync(
                                    _patient.Id,
                                    System.IO.Path.GetFileName(finalPdf),
                                    await System.IO.File.ReadAllBytesAsync(encryptedPath));
                            }
                        }
                        catch
                        {
                            // Silently handle failure to ensure the workflow does not block the clinician
                        }
                    }

                    // Answering Yes opens the mail preview with the PDF attached; answering No
                    // offers to open the file instead.
                    var result = AppDialog.Show("Das PDF wurde erfolgreich gespeichert!\n\nMöchtest du dieses PDF jetzt direkt per E-Mail versenden?", "Speichern erfolgreich", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        var attachments = new System.Collections.Generic.List<string> { finalPdf };
                        string draftText = $"Hallo {_patient.Vorname},\n\nanbei sende ich dir deinen aktualisierten {Plan.Title} als PDF.\nBei Fragen kannst du dich jederzeit bei mir melden.\n\nLiebe Grüße,\n";

                        // LoadDraft fills the window before the modal ShowDialog call.
                        var emailWin = App.Services.GetRequiredService<EmailPreviewWindow>();
                        emailWin.LoadDraft(_patient.Id, _patient.Email, $"Dein {Plan.Title}", draftText, attachments, "");
                        emailWin.ShowDialog();
                    }
                    else
                    {
                        // UseShellExecute opens the PDF with the system's default handler; errors
                        // while starting it are ignored.
                        var openResult = AppDialog.Show("Möchtest du das gespeicherte PDF stattdessen am Bildschirm öffnen?", "PDF öffnen", MessageBoxButton.YesNo, MessageBoxImage.Question); if (openResult == MessageBoxResult.Yes) { try { Process.Start(new ProcessStartInfo(finalPdf) { UseShellExecute = true }); } catch { } }
                    }

                    // Reached only after a file name was chosen, and still reached after a
                    // swallowed upload failure.
                    CloseDialogSafe(true);
                }
            }
            finally
            {
                _isSaving = false;
                if (sender is UIElement uiDone) uiDone.IsEnabled = true;
            }
        }
    }
}
