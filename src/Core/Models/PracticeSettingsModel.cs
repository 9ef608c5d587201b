/*
 * Holds the practice's saved configuration as plain property bags, with most defaults supplied by
 * property initializers. PracticeSettingsModel is the root object and has no logic of its own. It
 * carries scalar settings plus lists and objects of nested items, such as PracticeLocation and
 * RoomItem. PracticeLocation and LeistungItem derive from ObservableObject, so UI bindings see
 * their edits at once; the other classes raise no change events. The [JsonIgnore] markers keep
 * computed or aliased properties out of System.Text.Json output, so each value is stored only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models
{
    public partial class PracticeLocation : ObservableObject
    {
        /// <summary>
        /// The default is a new Guid in the 32-hex-digit "N" format, without hyphens, so each new
        /// location gets a distinct id. The setter is public, so a value read from JSON replaces
        /// the generated one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// For each [ObservableProperty] field, the CommunityToolkit source generator emits a
        /// public property (Name, Strasse, PlzOrt and so on). That property raises PropertyChanging
        /// and PropertyChanged only when the value actually changes. Code and JSON must go through
        /// these generated properties, not the private fields.
        /// </summary>
        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _strasse = string.Empty;
        [ObservableProperty] private string _plzOrt = string.Empty;
        [ObservableProperty] private string _telefon = string.Empty;
        /// <summary>
        /// Colours are #RRGGBB hex strings, the same format RoomItem.ColorHex uses.
        /// </summary>
        [ObservableProperty] private string _colorHex = "#0F766E";
        [ObservableProperty] private bool _isMobile = false;
        [ObservableProperty] private bool _isActive = true;
        /// <summary>
        /// Defaults to the literal "MAIN". It is kept as a plain string id, and nothing in this
        /// class checks it against existing profiles.
        /// </summary>
        [ObservableProperty] private string _linkedProfileId = "MAIN";
        [ObservableProperty] private bool _useLocationAddressOnInvoice = false;
        [ObservableProperty] private bool _overrideOnlineSchedule = false;
        
        // Weekly schedule template for this location
        public List<WeeklyScheduleDay> WeeklySchedule { get; set; } = CreateDefaultLocationSchedule();

        /// <summary>
        /// Rebuilt from Strasse and PlzOrt on every read and left out of JSON. Null parts are
        /// skipped through ?. and the blank filter. Parts are trimmed and blank ones dropped before
        /// joining with ", ". Example: " Hauptstr. 1 " and "12345 Ort" give "Hauptstr. 1, 12345
        /// Ort". An empty PlzOrt gives just "Hauptstr. 1" with no trailing comma, and two blanks
        /// give an empty string.
        /// </summary>
        [JsonIgnore]
        public string DisplayAddress => string.Join(", ", new[] { Strasse?.Trim(), PlzOrt?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// The generator calls this hook after Strasse changes. DisplayAddress has no backing
        /// field, so bound views would not refresh it without this extra notification.
        /// </summary>
        partial void OnStrasseChanged(string value)
        {
            base.OnPropertyChanged(nameof(DisplayAddress));
        }

        /// <summary>
        /// Raises the same notification as the Strasse hook, because PlzOrt is the second input of
        /// DisplayAddress.
        /// </summary>
        partial void OnPlzOrtChanged(string value)
        {
            base.OnPropertyChanged(nameof(DisplayAddress));
        }
        
        /// <summary>
        /// Builds a new seven-day list on every call, so each location's WeeklySchedule initializer
        /// gets its own list and editing one location never changes another. DayOfWeek follows
        /// System.DayOfWeek numbering, where Sunday is 0; that is why Sonntag comes last but
        /// carries 0. Monday to Friday start active, and Saturday and Sunday start inactive. Only
        /// DayOfWeek, DayName and IsActive are set here; the other members keep WeeklyScheduleDay's
        /// own defaults.
        /// </summary>
        public static List<WeeklyScheduleDay> CreateDefaultLocationSchedule()
        {
            return new List<WeeklyScheduleDay>
            {
                new WeeklyScheduleDay { DayOfWeek = 1, DayName = "Montag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 2, DayName = "Dienstag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 3, DayName = "Mittwoch", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 4, DayName = "Donnerstag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 5, DayName = "Freitag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 6, DayName = "Samstag", IsActive = false },
                new WeeklyScheduleDay { DayOfWeek = 0, DayName = "Sonntag", IsActive = false }
            };
        }
    }

    /// <summary>
    /// Plain class without change notification, so a view bound directly to it will not see values
    /// changed in code. When System.Text.Json reads an older file that lacks some properties, the
    /// parameterless constructor runs first. Those missing properties therefore keep the
    /// initializer defaults below.
    /// </summary>
    public class PracticeSettingsModel
    {
        // ---------------------------------------------------------
        // --- BLOCK 1: STAMMDATEN & IDENTITÄT ---
        // ---------------------------------------------------------
public string PraxisName { get; set; } = string.Empty;
        public string PraxisZusatz { get; set; } = string.Empty;
        public string Inhaber { get; set; } = string.Empty;
        public string Berufsbezeichnung { get; set; } = string.Empty;
        /// <summary>
        /// Practice-level address. PracticeLocation keeps its own Strasse and PlzOrt of the same
        /// shape.
        /// </summary>
        public string Strasse { get; set; } = string.Empty;
        public string PlzOrt { get; set; } = string.Empty;
        public string Telefon { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Webseite { get; set; } = string.Empty;
        /// <summary>
        /// IsDarkMode and UseSystemThemeAuto are independent flags, and nothing in this model
        /// decides which one wins when both are true.
        /// </summary>
        public bool IsDarkMode { get; set; } = false;
        public bool UseSystemThemeAuto { get; set; } = false;
        public bool HighContrastText { get; set; } = false;
        public bool CalmModeEnabled { get; set; } = false;
        
        // Office / Calendar Integration
        public bool MicrosoftConnected { get; set; } = false;
        public bool EnableTeamsIntegration { get; set; } = false;
        public bool EnableOutlookSync { get; set; } = false;
        public bool EnableMicrosoftEmail { get; set; } = false;
        public bool ZoomConnected { get; set; } = false;

        // --- NEU: PREISPROFILE ---
        public List<PriceProfileModel> PriceProfiles { get; set; }
        // NEU: Logo-Offset für Patientenakte & Dashboard
        public double LogoOffsetX { get; set; } = 0;
        /// <summary>
        /// Both offsets are doubles defaulting to 0, which means no shift.
        /// </summary>
        public double LogoOffsetY { get; set; } = 0;

        // NEU: Logo-Offsets für Rezeptvordruck (separat vom Standard-Dokument-Layout)
        public double LogoOffsetRezeptX { get; set; } = 0;
        public double LogoOffsetRezeptY { get; set; } = 0;

        // NEU: Text-/PDF-Optionen
        public bool HideTextInHeader { get; set; } = false;
        public bool ShowArchivedPatients { get; set; } = false;
        /// <summary>
        /// AutoLogoutMinutes and InactivityShieldMinutes both default to 0. This class enforces no
        /// range, so any int can be stored, negatives included.
        /// </summary>
        public int AutoLogoutMinutes { get; set; } = 0;
        // Inactivity privacy shield: minutes idle before the shield appears.
        public int InactivityShieldMinutes { get; set; } = 0;

        // --- NEU: Optionen für das Finanz-Chart-Widget ---
        public bool DbFinanceChartCompare { get; set; } = false;
        public bool DbFinanceChartExpenses { get; set; } = false;
        public bool DbShowAllAppointments { get; set; } = false;

        // --- NEU: Farbkategorien für Word/Google-Dokument-Ablage ---
        public List<DocumentColorCategoryItem> DocumentColorCategories { get; set; }

        // Standard-Vorbelegung für neue Termine als Hausbesuch
        public bool DefaultAppointmentsAsHouseCall { get; set; } = false;

        // --- NEU: SUMUP-EINSTELLUNGEN ---
        // Zahlungsarten im Barkasse-Zahlungsfenster.
        public bool PaymentBarEnabled { get; set; } = false;
        /// <summary>
        /// All payment types of the cash dialog start disabled. PaymentUeberweisungEnabled further
        /// down starts true instead.
        /// </summary>
        public bool PaymentPayPalEnabled { get; set; } = false;
        public bool PaymentEcCardEnabled { get; set; } = false;
        public bool PaymentCreditCardEnabled { get; set; } = false;

        // NEU: Optionen für den Behandlungsdatumstempel
        public bool DefaultHideBehandlungsdatum { get; set; } = false;

        // SMTP-Verschlüsselung: akzeptiert ungültige/selbstsignierte Zertifikate.
        // false = strikt (Standard), true = ignoriert Zertifikatsfehler.
        public bool SmtpAcceptInvalidCertificate { get; set; } = false;

        // true = benutzerdefinierte HTML-Vorlagen verwenden
        public bool UseCustomEmailTemplates { get; set; } = false;

        // Google-Kalender: private Termine anonymisieren (Standard: aus).
        public bool AnonymizeGoogleCalendar { get; set; } = false;

        // Lizenz-Ablaufdatum (null = permanente Lizenz)
        public DateTime? LicenseExpiresAt { get; set; } = null;

        // Zeitpunkt der letzten erfolgreichen Online-Verifikation.
        public DateTime LastOnlineCheck { get; set; }

        // Limitiertes Trial: Anzahl genutzter Premium-Anamnesen
        public int PremiumAnamnesenUsed { get; set; } = 0;

        /// <summary>
        /// Stored as decimal, so a balance such as 123.45 round-trips without binary rounding.
        /// </summary>
        public decimal LetzterKassenbestand { get; set; } = 0m;

        // Testphase - Installationsdatum zur Nachvollziehbarkeit
        public long InstallDateTicks { get; set; } = 0;

        // --- BLOCK: ZAHLUNGSINFOS ---
        public string Bank { get; set; } = string.Empty;
        /// <summary>
        /// Bank details are free text; IBAN and BIC are neither validated nor normalised in this
        /// model.
        /// </summary>
        public string Iban { get; set; } = string.Empty;
        public string Bic { get; set; } = string.Empty;
        public string PayPalMeName { get; set; } = string.Empty;
        public string Steuernummer { get; set; } = string.Empty;
        public string Finanzamt { get; set; } = string.Empty;
        
        // --- BLOCK 2: LOGO & BRANDING ---
        public string LogoPath { get; set; } = string.Empty;
        /// <summary>
        /// Settings like UiFontScale, UiColorTheme, LogoSize, LogoAlignment and UiDensity are
        /// display strings such as "Normal", "Green" or "Mittel", not enums. Readers must compare
        /// against exactly the same literals.
        /// </summary>
        public string UiFontScale { get; set; } = "Normal";
        public string UiColorTheme { get; set; } = "Green"; // NEU: Speichert das gewählte Theme
        public string MicrosoftAccountEmail { get; set; } = string.Empty;
        public string ZoomAccountEmail { get; set; } = string.Empty;

        // --- BLOCK 3: ABRECHNUNG & TOOLS ---
        public string StandardAnsprache { get; set; } = "Du";
        // Datev Einstellungen
        public string DatevErlosKonto { get; set; } = string.Empty;
        public string DatevKontoBank { get; set; } = string.Empty;
        public string DatevKontoBar { get; set; } = string.Empty;

        // --- NEU: ERWEITERUNGEN FÜR DAS DATEV-EXPORT UPGRADE ---
        public string DatevKontenrahmen { get; set; } = "SKR03";
        /// <summary>
        /// DATEV numbers are stored as strings, so leading zeros and exact digit counts are
        /// preserved. The account defaults are fixed literals, and none of them switches when
        /// DatevKontenrahmen changes.
        /// </summary>
        public string DatevBeraternummer { get; set; } = string.Empty;
        public string DatevMandantennummer { get; set; } = string.Empty;
        public string DatevErlosKontoSteuerfrei14 { get; set; } = "8100";
        public string DatevErlosKontoKleinunternehmer19 { get; set; } = "8195"; // NEU: SKR03 Kleinunternehmer-Konto
        public string DatevErlosKonto19Ust { get; set; } = "8400"; // SKR04 Standard-Erlöskonto
        public string DatevErlosKonto7Ust { get; set; } = "8300"; // SKR04 ermäßigter 7%-Steuersatz
        public string DatevKontoMahngebuehren { get; set; } = "2700"; // NEU: SKR03 Mahnungen/Gebühren/Auslagen (steuerfrei, z.B. S 1305)

        // --- ZUSATZPROFILE (Vertretung etc.) ---
        public List<StammdatenProfil> ZusatzProfile { get; set; } = new List<StammdatenProfil>();

        // --- NEW: CUSTOM PRACTICE LOCATIONS (Filialen, Center, Hausbesuche) ---
        public List<PracticeLocation> Locations { get; set; } = new List<PracticeLocation>();


        // 🔥 NEU: INDIVIDUELLE DOKUMENT-FORMATIERUNG
        public string FontCompanyName { get; set; } = "Georgia";
        public string FontPraxisZusatz { get; set; } = "Segoe UI";
        public string FontSubtitle { get; set; } = "Segoe UI";
        public string FontAddress { get; set; } = "Segoe UI";
        public string FontDocumentTitle { get; set; } = "Georgia";
                
        /// <summary>
        /// Colours are #RRGGBB strings and sizes are floats. For example, the document title
        /// defaults to 18 and the address line to 8.
        /// </summary>
        public string ColorDocumentTitle { get; set; } = "#3A5A40";
        public float SizeDocumentTitle { get; set; } = 18f;

        public string ColorCompanyName { get; set; } = "#3A5A40";
        public string ColorPraxisZusatz { get; set; } = "#666666";
        public string ColorSubtitle { get; set; } = "#3A5A40";
        public string ColorAddress { get; set; } = "#666666";

        public float SizeCompanyName { get; set; } = 16f;
        public float SizePraxisZusatz { get; set; } = 12f;
        public float SizeSubtitle { get; set; } = 11f;
        public float SizeAddress { get; set; } = 8f;

        // 🔥 NEU: CORPORATE DESIGN FÜR ALLE DOKUMENTE
        public string FontBodyText { get; set; } = "Segoe UI";
        public string ColorBodyText { get; set; } = "#333333";
        public float SizeBodyText { get; set; } = 9f;

        /// <summary>
        /// LogoSize is a named preset, LogoHeight is a float height and LogoScale is a double
        /// multiplier where 1.0 means unscaled. They are independent properties, and nothing here
        /// keeps them consistent.
        /// </summary>
        public string LogoSize { get; set; } = "Mittel";   
        public float LogoHeight { get; set; } = 50;        
        public double LogoScale { get; set; } = 1.0;       

        // NEU: Separater Zoom für das Rezept-Logo
        public double LogoScaleRezept { get; set; } = 1.0;

        public string LogoAlignment { get; set; } = "Zentriert";
        public string PdfColor { get; set; } = "#3A5A40";
        // Crop of scanned source images in previews: 0 = off, 1 = A4, 2 = A5 (read by the treatment window).
        public int SourceCropFormat { get; set; } = 0;
        // Area labels and findings of the localisation grid the therapy report prints as a heatmap.
        public ScleraGridModel? ScleraGrid { get; set; }

        // --- BLOCK 5: UI DENSITY ---
        public string UiDensity { get; set; } = "Komfortabel";

        // NEU: Finanzübersicht auf Start-Dashboard an/aus
        public bool ShowFinanceOnDashboard { get; set; } = true;

        // --- NEU: GRANULARE TOAST-NOTIFICATIONS ---
        public bool DesktopNotificationsEnabled { get; set; } = true;
        /// <summary>
        /// Storage limit in megabytes, held as a long; 2048 MB is 2 GB.
        /// </summary>
        public long CloudMaxStorageMb { get; set; } = 2048;

        /// <summary>
        /// One switch per notification category, all on by default. DesktopNotificationsEnabled is
        /// stored separately, and nothing here combines that master switch with these flags.
        /// </summary>
        public bool ToastChat { get; set; } = true;
        public bool ToastBooking { get; set; } = true;
        public bool ToastCancel { get; set; } = true;
        public bool ToastReschedule { get; set; } = true;
        public bool ToastAnamnese { get; set; } = true;
        public bool ToastDunning { get; set; } = true;
        public bool ToastExpenses { get; set; } = true;
        public bool ToastSystem { get; set; } = true;

        // --- NEU: DASHBOARD UI LAYOUT & WIDGETS ---
        public string DbLayoutMode { get; set; } = "Standard (Ausgewogen)";
        
        /// <summary>
        /// Each dashboard widget flag is paired with a timeframe or filter string holding a German
        /// label such as "Aktueller Monat". Consumers must match those exact texts.
        /// </summary>
        public bool DbShowFinanceSummary { get; set; } = true;
        public string DbFinanceSummaryTimeframe { get; set; } = "Aktueller Monat";
        
        public bool DbShowFinanceChart { get; set; } = true;
        public string DbFinanceChartTimeframe { get; set; } = "Aktuelles Halbjahr (6 Monate)";
        public bool DbFinanceChartProfitLine { get; set; } = true;

        public bool DbShowTasks { get; set; } = true;
        public string DbTasksFilter { get; set; } = "Alle";

        public bool DbShowBirthdays { get; set; } = true;
        public string DbBirthdaysFilter { get; set; } = "Dieser Monat";

        public bool DbShowAppointments { get; set; } = true;
        /// <summary>
        /// Per-user appointment filter keyed by a user string. It starts as an empty dictionary, so
        /// reading an unknown user must use TryGetValue or ContainsKey to avoid
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> DbAppointmentFilterByUser { get; set; } = new();

        // --- PDF & DRUCK ---
        public bool OpenPdfAfterSaveRezept { get; set; } = true;
        public bool OpenPdfAfterSaveInvoice { get; set; } = true;

        // --- MAHNWESEN ---
        public int ZahlungszielTage { get; set; } = 14;
        /// <summary>
        /// The fee is a decimal, default 5. MahngebuehrAbStufe holds a stage number, default 2.
        /// Both are plain values with no range check.
        /// </summary>
        public decimal Mahngebuehr { get; set; } = 5m;
        public int MahngebuehrAbStufe { get; set; } = 2;

        // --- MAHNVORSCHLAG (Auto/Ask/Off) ---
        public string DunningMode { get; set; } = "Ask"; // Ask | Auto | Off
        public int DunningFristTage { get; set; } = 7; // Tage bis zur nächsten Mahnung

        // --- WEGEGELD & ANFAHRT ---
        public string TravelStartAddress { get; set; } = string.Empty;
        public string TravelCalculationMode { get; set; } = "Custom";
        /// <summary>
        /// Money and distance values are decimals to avoid rounding drift. The defaults are 0.80
        /// per km, a 0.00 base fee and 0.00 free km. The two booleans below only store choices;
        /// this class applies none of them.
        /// </summary>
        public decimal TravelRatePerKm { get; set; } = 0.80m;
        public decimal TravelBaseFee { get; set; } = 0.00m;
        public decimal TravelFreeKm { get; set; } = 0.00m;
        public bool TravelChargeBothWays { get; set; } = true;
        public bool TravelSplitSameAddress { get; set; } = true;
        /// <summary>
        /// The {KM} token is stored literally in the template; this model performs no substitution.
        /// </summary>
        public string TravelBillingTextTemplate { get; set; } = "Wegegeld / Anfahrt ({KM} km)";

        // --- MODULARE RECHNUNGS-TEXTE ---
        public string Rechnungstext { get; set; } = string.Empty;
        /// <summary>
        /// Invoice wording is split into an introduction and one closing text per payment type. The
        /// 14 days inside RechnungstextUeberweisung is literal text and does not follow
        /// ZahlungszielTage.
        /// </summary>
        public string RechnungstextEinleitung { get; set; } = "Für meine Bemühungen erlaube ich mir, wie folgt zu berechnen:";
        public string RechnungstextUeberweisung { get; set; } = "Bitte überweise den noch offenen Betrag innerhalb von 14 Tagen nach Rechnungserhalt auf das unten angegebene Konto.";
        public string RechnungstextBar { get; set; } = "Der Rechnungsbetrag wurde dankend in bar erhalten.";
        public string RechnungstextPayPal { get; set; } = "Bitte sende den noch offenen Betrag per PayPal an unsere E-Mail Adresse oder scanne einfach den QR-Code mit deinem Smartphone.";
        public string RechnungstextEcCard { get; set; } = "Der Rechnungsbetrag wurde dankend per Karte beglichen.";
        public string RechnungstextCreditCard { get; set; } = "Der Rechnungsbetrag wurde dankend per Kreditkarte beglichen.";
        // Checkbox "Überweisung" für QR-Code (SEPA-Zahlung mit QR)
        public bool PaymentUeberweisungEnabled { get; set; } = true;
        public string UmsatzsteuerBefreiung { get; set; } = "Heilpraktiker (§ 4 Nr. 14 UStG)";

        // --- NEU: KATALOG SICHTBARKEIT ---
        public string KatalogSichtbarkeit { get; set; } = "Alle";

        // Eigene HTML-Signatur
        public bool UseHtmlSignature { get; set; } = true;
        /// <summary>
        /// UseHtmlSignature defaults to true while CustomHtmlSignature starts empty, so a fresh
        /// settings object has the flag on and no signature text.
        /// </summary>
        public string CustomHtmlSignature { get; set; } = string.Empty;

        // --- NEU: BLOCK 4 - E-MAIL ---
        // Legacy-RTF-Signatur aus der alten RTF-Editor-Ära.
        public string CustomSignatureRtf { get; set; } = string.Empty;

        // E-Mail Konto (SMTP) Einstellungen
        public string SenderEmail { get; set; } = string.Empty;
        public string SmtpServer { get; set; } = string.Empty;
        /// <summary>
        /// The port is kept as a string ("587"), so consumers must parse it and handle text that is
        /// not a number.
        /// </summary>
        public string SmtpPort { get; set; } = "587";
        public string SmtpUser { get; set; } = string.Empty;
        public string SmtpPassword { get; set; } = string.Empty;

        // Wiederherstellungs-E-Mail
        public string RecoveryEmail { get; set; } = string.Empty;
        // Standardmäßig alle E-Mail-Anhänge verschlüsseln
        public bool DefaultEncryptEmailAttachments { get; set; } = true;

        // --- NEU: CUSTOM DEFAULT EMAIL TEMPLATES ---
        public string MailSubjectRechnungDu { get; set; } = "Deine Rechnung";
        /// <summary>
        /// Each mail template exists as a subject and body in a Du and a Sie variant. Bodies begin
        /// with the literal {Anrede} token and use \n line breaks, and nothing here replaces the
        /// token.
        /// </summary>
        public string MailBodyRechnungDu { get; set; } = "{Anrede}\n\nanbei erhältst du deine Rechnung als PDF-Dokument.\n\nViele Grüße";

        public string MailSubjectRechnungSie { get; set; } = "Ihre Rechnung";
        public string MailBodyRechnungSie { get; set; } = "{Anrede}\n\nanbei erhalten Sie Ihre Rechnung als PDF-Dokument.\n\nMit freundlichen Grüßen";

        public string MailSubjectBestaetigungDu { get; set; } = "Deine Terminbestätigung";
        public string MailBodyBestaetigungDu { get; set; } = "{Anrede}\n\nhiermit bestätige ich deinen Termin.\n\nViele Grüße";

        public string MailSubjectBestaetigungSie { get; set; } = "Ihre Terminbestätigung";
        public string MailBodyBestaetigungSie { get; set; } = "{Anrede}\n\nhiermit bestätige ich Ihren Termin.\n\nMit freundlichen Grüßen";

        public string MailSubjectErinnerungDu { get; set; } = "Erinnerung an deinen Termin";
        public string MailBodyErinnerungDu { get; set; } = "{Anrede}\n\nich möchte dich an deinen anstehenden Termin erinnern.\n\nViele Grüße";

        public string MailSubjectErinnerungSie { get; set; } = "Erinnerung an Ihren Termin";
        public string MailBodyErinnerungSie { get; set; } = "{Anrede}\n\nich möchte Sie an Ihren anstehenden Termin erinnern.\n\nMit freundlichen Grüßen";

        public string MailSubjectAnamneseDu { get; set; } = "Dein Anamnesebogen";
        public string MailBodyAnamneseDu { get; set; } = "{Anrede}\n\nbitte fülle den angehängten Anamnesebogen vor deinem Termin aus.\n\nViele Grüße";

        public string MailSubjectAnamneseSie { get; set; } = "Ihr Anamnesebogen";
        public string MailBodyAnamneseSie { get; set; } = "{Anrede}\n\nbitte füllen Sie den angehängten Anamnesebogen vor Ihrem Termin aus.\n\nMit freundlichen Grüßen";

        public string MailSubjectDokumentDu { get; set; } = "Dein Dokument";
        public string MailBodyDokumentDu { get; set; } = "{Anrede}\n\nanbei erhältst du das gewünschte Dokument aus deiner Patientenakte.\n\nViele Grüße";

        public string MailSubjectDokumentSie { get; set; } = "Ihr Dokument";
        public string MailBodyDokumentSie { get; set; } = "{Anrede}\n\nanbei erhalten Sie das gewünschte Dokument aus Ihrer Patientenakte.\n\nMit freundlichen Grüßen";

        // --- BLOCK 3: KALENDER & TERMINE ---
        public string AppleCalendarUrl { get; set; } = string.Empty;
        public string GoogleCalendarUrl { get; set; } = string.Empty;
        /// <summary>
        /// Calendar bounds are "HH:mm" strings, 08:00 to 18:00 by default. They are not parsed
        /// here, and nothing checks that start comes before end.
        /// </summary>
        public string KalenderStart { get; set; } = "08:00";
        public string KalenderEnde { get; set; } = "18:00";
        public bool ShowWeekends { get; set; } = true;
        /// <summary>
        /// Validity window in hours; the default 48 is two days.
        /// </summary>
        public int ProposalValidityHours { get; set; } = 48;

        // --- BLOCK 4: SICHERHEIT & BACKUP ---
        public string BackupFolderPath { get; set; } = string.Empty;
        public string AffiliateText { get; set; } = string.Empty;

        // --- LIZENZ ---
        public string LicenseKey { get; set; } = string.Empty;
        /// <summary>
        /// The tier is a string defaulting to "FREE", and the order id defaults to "-" rather than
        /// an empty string.
        /// </summary>
        public string LicenseTier { get; set; } = "FREE";
        public string LicenseOrderId { get; set; } = "-";
        public string LicenseProvider { get; set; } = string.Empty;

        // --- BLOCK 6: FIREBASE ---
        public string FirebaseProjectId { get; set; } = string.Empty;
        public string FirebaseCredentialsPath { get; set; } = string.Empty;

        // --- NEU: VELOPACK UPDATE-TRACKING & NEWS ---
        public string IgnoredUpdateVersion { get; set; } = "0.0.0.0";
        public string DismissedNewsId { get; set; } = string.Empty;

        // --- CLOUD-SYNC ---
        public string CloudConnectionString { get; set; } = string.Empty;

        // --- ONLINE-BUCHUNG ---
        public OnlineBookingSettings OnlineBooking { get; set; } = new OnlineBookingSettings();

        // --- RÄUME ---
        public List<RoomItem> Rooms { get; set; } = new List<RoomItem>();

        // Speichert den Stand der letzten Testphasen-Prüfung
        public string LastKnownTier { get; set; } = string.Empty;

        // ---------------------------------------------------------
        // --- BLOCK: AUTOMATISCHE ERINNERUNGEN ---
        // ---------------------------------------------------------
        public bool AutoReminderEnabled { get; set; } = false;
        /// <summary>
        /// Reminder offset in hours, default 24. Email is on and SMS is off by default, while
        /// AutoReminderEnabled itself starts false.
        /// </summary>
        public int AutoReminderHours { get; set; } = 24;
        public bool AutoReminderEmailEnabled { get; set; } = true;
        // Erzwungene 2FA für den Web-Login. Standard = eingeschaltet.
        public bool EnforceWebAppTwoFactor { get; set; } = true;
        public bool AutoReminderSmsEnabled { get; set; } = false;

        // Zuletzt angezeigter Release-Tour-Versions-String. Leer = nie gesehen.
        public string LastSeenReleaseTourVersion { get; set; } = string.Empty;
        /// <summary>
        /// One-time flow flags start false, so a new settings object, or a file that lacks them,
        /// reads as not yet done.
        /// </summary>
        public bool UltraTourCompleted { get; set; } = false;
        public bool UltraProfileSetupCompleted { get; set; } = false;
        public bool UltraCloudMigrationDone { get; set; } = false;

        public bool UseCloudDatabase { get; set; } = false;

        /// <summary>
        /// Null is the default and the only unset marker for this timestamp.
        /// </summary>
        public DateTime? CloudDowngradeDetectedAt { get; set; } = null;

    }

    /// <summary>
    /// Room entry with the same id scheme as PracticeLocation: a 32-hex-digit Guid that a
    /// deserialised value replaces.
    /// </summary>
    public class RoomItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Neuer Raum";
        public string ColorHex { get; set; } = "#5C9E54";
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Read-only alias that always returns the current ColorHex. It is left out of JSON so the
        /// colour is written only once.
        /// </summary>
        [JsonIgnore]
        public string Hex => ColorHex;
    }

    public class IcdCodeItem
    {
        /// <summary>
        /// A diagnosis text paired with a code. Both default to empty, and nothing ties them
        /// together or checks the code format.
        /// </summary>
        public string Diagnose { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
    }

    // Neue Klasse für die individuelle Honorar-Datenbank
    public class LeistungItem : ObservableObject
    {
        /// <summary>
        /// Backing fields for the hand-written properties below. Faktor and Menge start at 1 rather
        /// than 0, while Preis starts at 0.
        /// </summary>
        private string _ziffer = string.Empty;
        private string _name = string.Empty;
        private decimal _preis = 0m;
        private decimal _faktor = 1m;
        private decimal _menge = 1m;

        /// <summary>
        /// Each setter goes through SetProperty, which writes the field and raises PropertyChanged
        /// only when the new value differs. Assigning the same value again triggers no UI update.
        /// </summary>
        public string Ziffer { get => _ziffer; set => SetProperty(ref _ziffer, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public decimal Preis { get => _preis; set => SetProperty(ref _preis, value); }
        public decimal Faktor { get => _faktor; set => SetProperty(ref _faktor, value); }
        public decimal Menge { get => _menge; set => SetProperty(ref _menge, value); }
    }
}
