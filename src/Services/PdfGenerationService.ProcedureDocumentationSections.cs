/*
 * Builds the German-language body text and signature line of a procedure documentation PDF with
 * QuestPDF's fluent descriptors, and starts rendering of a processing register document. Each
 * Compose*Text method appends spans to a TextDescriptor it is handed, as pairs of a semi-bold
 * heading and a light body paragraph, and isUltra picks between multi-user server wording and
 * single-workstation local wording. SignatureScope holds a place name and a reference to a
 * ProcedureDocumentationScope, from which it reads the muted color and the practice owner.
 * ProcessingRegisterScope carries edition flags, styling and an output path, and Generate hands a
 * document built by ComposeDocument and ComposePage to QuestPdfMarkdownHelper.GeneratePdfSafe.
 */
using System;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : PraxismanagerV2.Core.Interfaces.IPdfGenerationService
    {
        private sealed partial class ProcedureDocumentationScope
        {
            /// <summary>
            /// Writes the access and security section. When isUltra is set, it emits six
            /// heading/body pairs and returns early. Otherwise it falls through to seven pairs
            /// describing the local variant. Every body except the last of each branch ends in
            /// "\n\n", so the next heading follows after one blank line. The final paragraph has no
            /// trailing break, so the section does not end in empty space.
            /// </summary>
            internal void ComposeAccessSecurityText(TextDescriptor txt)
            {
                // Only one edition's wording may appear. The return at the end of this branch is
                // what keeps the two variants exclusive, and removing it would print both texts
                // one after the other.
                if (isUltra)
                {
                    // The heading style used throughout is SemiBold with colorTextMain. Body
                    // paragraphs use Light with LineHeight(1.3f), and changing one pair without
                    // the others makes sections look inconsistent.
                    txt.Span("Zugangskontrolle & Benutzerverwaltung:\n").SemiBold().FontColor(colorTextMain);
                    txt.Span("Im Mehrplatz-System (Ultra) erfolgt der Zugang über eine feingranulare, rollenbasierte Benutzerverwaltung (RBAC). Jedes Teammitglied verfügt über ein persönliches Benutzerkonto mit individuellem Passwort (optional ergänzt durch Zwei-Faktor-Authentifizierung / TOTP). Der Zugriff auf Patientenakten, Termine, Räume, Rechnungen, Buchhaltung und Systemeinstellungen ist je nach Berechtigungsprofil strikt abgegrenzt.\n\n").Light().LineHeight(1.3f);
                    txt.Span("Authentifizierung & Sitzungssicherheit:\n").SemiBold().FontColor(colorTextMain);
                    txt.Span("Die Authentifizierung erfolgt über kryptografisch gesicherte Verfahren. Passwörter werden unter Verwendung des speicherharten Algorithmus Argon2id inkl. Salt gehasht. Sitzungen werden tokenbasiert geschützt und nach Inaktivität bzw. bei Fehlversuchen gesperrt.\n\n").Light().LineHeight(1.3f);
                    txt.Span("Verschlüsselung in Transit & at Rest (Hybrid-Cloud):\n").SemiBold().FontColor(colorTextMain);
                    txt.Span("Die Kommunikation zwischen Praxis-Clients und dem zentralen Server erfolgt durchgehend verschlüsselt über TLS 1.3 mit modernen Cipher-Suites. Die zentrale PostgreSQL-Datenbank wird in einem zertifizierten deutschen Rechenzentrum (Hetzner Online GmbH, ISO 27001) betrieben (AVV gem. Art. 28 DSGVO). Sämtliche hochgeladenen Dokumente, Behandlungsverträge und sensiblen Patienten-Dateien ('cloud_documents') werden bereits vor dem Upload clientseitig mit AES-256 verschlüsselt und liegen serverseitig ausschließlich als verschlüsselte Blobs (.aes) vor.\n\n").Light().LineHeight(1.3f);
                    txt.Span("Schnittstellen, Patienten-Portale & Drittanbieter:\n").SemiBold().FontColor(colorTextMain);
                    txt.Span("Online-Terminbuchung, Web-Anamnese, digitale Vertragsunterzeichnung und der PIN-geschützte Therapie-Begleiter werden über TLS-verschlüsselte deutsche Server (Hetzner Online GmbH) abgewickelt; automatisierte SMS-Benachrichtigungen laufen über das deutsche Gateway Seven Communications GmbH & Co. KG (Kiel). Bei optional durch die Praxis verknüpften Konten für Microsoft 365 Business (automatische Teams-Besprechungslinks, Outlook-Abgleich, E-Mail-Versand), Google Kalender oder – sofern freigeschaltet – Zoom werden für Kalender-/Videotermine ausschließlich datensparsame, neutrale Terminplatzhalter (z. B. \"Praxis-Termin\") ohne Klarnamen oder Diagnosen übertragen.\n\n").Light().LineHeight(1.3f);
                    txt.Span("Schutz der lokalen Arbeitsplätze:\n").SemiBold().FontColor(colorTextMain);
                    txt.Span("Für die lokalen Client-Arbeitsplätze wird den Nutzern dringend empfohlen, die betriebssystemeigene Festplatten-Verschlüsselung (z.B. Windows BitLocker) zu aktivieren. Nur so ist bei Diebstahl des physischen Endgerätes ein unautorisiertes Auslesen von lokalen Caches oder exportierten PDFs restlos ausgeschlossen.").Light().LineHeight(1.3f);
                    return;
                }

                // Local-edition text starts here and is reached only when isUltra is false.
                txt.Span("Zugangskontrolle:\n").SemiBold().FontColor(colorTextMain);
                // userName is concatenated into the sentence as is. If it is null, C# string
                // concatenation treats it as empty, so the quotes would enclose nothing instead of
                // causing an exception.
                txt.Span("Der Zugang zum System ist auf den Windows-Benutzer '" + userName + "' beschränkt. Das Starten der Anwendung und das Entsperren der Datenbank erfordert zwingend die Eingabe eines Master-Passworts.\n\n").Light().LineHeight(1.3f);
                txt.Span("Authentifizierung & Hashing:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Das Master-Passwort wird nicht im Klartext gespeichert. Die Anwendung nutzt den speicherharten Key-Derivation-Algorithmus 'Argon2id' (inklusive eines dynamisch generierten kryptografischen Salts), um einen Abgleichs-Hash zu erzeugen. Dies verhindert Brute-Force- und Rainbow-Table-Angriffe effizient.\n\n").Light().LineHeight(1.3f);
                txt.Span("Verschlüsselung der Rohdaten (Data at Rest):\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Die relationale SQLite-Datenbankdatei wird auf Dateiebene durch SQLCipher mit dem Algorithmus AES-256 (Advanced Encryption Standard) in Echtzeit verschlüsselt. Eine Manipulation oder das Auslesen der Rohdaten durch Drittprogramme ist ohne den kryptografischen Schlüssel ausgeschlossen.\n\n").Light().LineHeight(1.3f);
                txt.Span("Schlüsselverwaltung (Key Management):\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Der AES-Entschlüsselungs-Key für die Datenbank wird mittels der Windows Data Protection API (DPAPI) an das lokale Windows-Benutzerkonto gebunden und physisch geschützt abgelegt. Ein Kopieren der verschlüsselten Datenbank auf ein fremdes System führt zur Unlesbarkeit der Daten.\n\n").Light().LineHeight(1.3f);
                txt.Span("Schnittstellen & Cloud-Datentransit:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Optionale Online-Funktionen (z. B. Web-Anamnese sowie ab Edition Premium digitale Behandlungsverträge & elektronische Signaturen; optionaler Kalender-/E-Mail-Abgleich über Google Kalender oder ein eigenes Microsoft-365-Business-Konto) werden ausschließlich über TLS-verschlüsselte Verbindungen abgewickelt. Transit-Daten auf dem deutschen Server werden nach dem gesicherten Abruf in das lokale System automatisiert gelöscht (Datenminimierung nach DSGVO).\n\n").Light().LineHeight(1.3f);
                txt.Span("Schutz von Dateianhängen (Dokumente & Bilder):\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Patientendokumente, exportierte PDFs und medizinische Bilder (z.B. Body Maps), die nicht direkt in der Datenbank liegen, werden systembedingt auf Dateiebene abgelegt. Den Nutzern der Software wird dringend empfohlen, die betriebssystemeigene Festplatten-Verschlüsselung (z.B. Windows BitLocker) zu aktivieren. Nur so ist bei Diebstahl des physischen Endgerätes ein unautorisiertes Auslesen dieser Dateien restlos ausgeschlossen.").Light().LineHeight(1.3f);
            }

            /// <summary>
            /// Writes the audit trail section. The first heading is shared by both editions, and
            /// only the first body paragraph depends on isUltra. The hash chaining and data-loss
            /// paragraphs after the branch are printed for every edition.
            /// </summary>
            internal void ComposeAuditTrailText(TextDescriptor txt)
            {
                txt.Span("Kryptografische Protokollierung (Audit Trail):\n").SemiBold().FontColor(colorTextMain);
                // Both branches end in "\n\n", so the shared heading below always starts after one
                // blank line whichever text was chosen.
                if (isUltra)
                {
                    txt.Span("Jede Anlage, Änderung oder Löschung von steuerlich, organisatorisch oder dokumentarisch relevanten Daten (insbesondere Rechnungen inkl. Zahlungs-/Teilzahlungs- und Stornostatus, Ausgabenbelege, Abo-Ausgaben, Provisionen, Patientenstammdaten, Dokumentationen, Medikamentenpläne, Termine inkl. Abrechnungsstatus, Cloud-Dokumente, Backups sowie Benutzer- und Rollenänderungen) wird vollautomatisch in der Audit-Log-Tabelle erfasst und im Mehrplatzbetrieb unveränderlich mit der Benutzerkennung des handelnden Mitarbeiters ausgewiesen (UI & GoBD-Excel-Export).\n\n").Light().LineHeight(1.3f);
                }
                else
                {
                    txt.Span("Jede Anlage, Änderung oder Löschung von steuerlich, organisatorisch oder dokumentarisch relevanten Daten (insbesondere Rechnungen inkl. Zahlungs-/Teilzahlungs- und Stornostatus, Ausgabenbelege, Abo-Ausgaben, Provisionen, Patientenstammdaten, Dokumentationen, Medikamentenpläne, Termine inkl. Abrechnungsstatus sowie Backups) wird vollautomatisch samt Zeitstempel und Benutzerkennung in der Audit-Log-Tabelle erfasst und ist jederzeit als GoBD-Excel-Protokoll exportierbar.\n\n").Light().LineHeight(1.3f);
                }
                // From here on, the text is identical for all editions.
                txt.Span("Hash-Verkettung (Blockchain-Prinzip):\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Das System garantiert die GoBD-konforme Unveränderbarkeit durch Hash-Verkettung. Jeder Log-Eintrag wird mittels SHA-256 signiert. Die Signatur schließt den Hashwert des vorherigen Eintrags, die Art der Manipulation, den Datensatz, den Benutzer und den exakten Zeitstempel ein. Eine nachträgliche, unprotokollierte Änderung der Historie auf Datenbankebene bricht die mathematische Hash-Kette und macht Manipulationen für Prüfer sofort detektierbar.\n\n").Light().LineHeight(1.3f);
                txt.Span("Verhinderung von Datenverlust:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Festgeschriebene steuerlich relevante Belege (Rechnungen) können durch den Anwender über die Benutzeroberfläche nicht spurlos verändert oder überschrieben werden. Eine buchhalterische Aufhebung oder Korrektur erfolgt ausschließlich über den dokumentierten Storno- bzw. Gutschrift-Prozess.").Light().LineHeight(1.3f);
            }

            /// <summary>
            /// Writes the accounting section, which has no edition branch, so every edition gets
            /// the same four heading/body pairs. As in the other sections, only the last body omits
            /// the trailing blank line.
            /// </summary>
            internal void ComposeAccountingText(TextDescriptor txt)
            {
                txt.Span("Belegnummernkreise & Sammelrechnungen:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Das System generiert bei Rechnungsfreigabe fortlaufende, lückenlose Belegnummernkreise (z.B. RE-2026-0001). Einmal vergebene Nummern werden nicht neu vergeben. Vorläufig zurückgehaltene Leistungsentwürfe (z. B. für spätere Sammelrechnungen) sowie 5er-/10er-Karten und Behandlungsserien werden getrennt verwaltet und erhalten erst mit Erstellung der finalen Einzel-, Karten- oder Sammelrechnung ihre endgültige Belegnummer.\n\n").Light().LineHeight(1.3f);
                txt.Span("Steuerliche Trennung:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("SolreTo trennt systemisch strikt zwischen umsatzsteuerfreien Heilbehandlungen (gemäß § 4 Nr. 14a UStG bzw. Kleinunternehmerregelung nach § 19 UStG) und umsatzsteuerpflichtigen Leistungen oder Nebeneinnahmen (z.B. Coaching, Wellness oder Affiliate-Provisionen). Die Ausweisungen der Umsatzsteuer erfolgen separat in allen Auswertungen.\n\n").Light().LineHeight(1.3f);
                txt.Span("Einnahmen-Überschuss-Rechnung (EÜR), Teilzahlungen & Zahlungsarten:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Die steuerliche Auswertung (EÜR) und der Steuer-/DATEV-Export erfolgen strikt nach dem Zufluss-/Abflussprinzip (§ 11 EStG). Unterstützt werden sowohl Vollzahlungen als auch datumsgenau erfasste Teilzahlungen sowie Mahnstufen und Mahngebühren. Einnahmen und Betriebsausgaben werden im Rechnungsjournal und im Ausgaben-/Belegbuch erfasst (Hinweis: SolreTo bildet ausschließlich den unbaren Zahlungsverkehr ab; Bargeldzahlungen sowie eine Barkasse / ein Kassenbuch werden nicht geführt).\n\n").Light().LineHeight(1.3f);
                txt.Span("Storno- & Gutschriftprozess:\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Wird eine unbezahlte oder voll bezahlte Rechnung storniert, erzeugt das System automatisch einen referenzierten Storno-Gegenbeleg mit neuer fortlaufender Belegnummer und negativen Beträgen. Liegt bereits eine Teilzahlung vor, bietet das System GoBD-konform entweder eine Rechnungskorrektur/Gutschrift über den offenen Restbetrag (sodass der bereits zugeflossene Teilbetrag unverfälscht bestehen bleibt) oder ein vollständiges Storno an.").Light().LineHeight(1.3f);
            }

            /// <summary>
            /// Writes the backup section. It has a shared heading, an edition-specific first
            /// paragraph chosen by isUltra, and a shared paragraph on retention periods.
            /// </summary>
            internal void ComposeBackupText(TextDescriptor txt)
            {
                txt.Span("Automatische Backups:\n").SemiBold().FontColor(colorTextMain);
                if (isUltra)
                {
                    txt.Span("Die zentrale PostgreSQL-Cloud-Datenbank wird im zertifizierten deutschen Rechenzentrum (Hetzner Online GmbH) automatisiert täglich durch vollständige Datensicherungen (Snapshots) gesichert und redundant vorgehalten. Zusätzlich kann die Praxis jederzeit über die integrierte Export-Funktion eine vollständige Datensicherung zur revisionssicheren Eigenarchivierung anfertigen.\n\n").Light().LineHeight(1.3f);
                }
                else
                {
                    txt.Span("Das System führt bei jedem regulären Schließen der Anwendung ein vollautomatisch Backup durch. Dabei wird die gesamte AES-verschlüsselte Datenbank sowie alle erzeugten unverschlüsselten Beleg-PDFs in ein ZIP-Archiv komprimiert. Die Sicherungen werden lokal unter 'Dokumente/PraxismanagerV2_Backups' abgelegt. Das System rotiert die Backups automatisch und bewahrt die letzten 30 Versionen auf.\n\n").Light().LineHeight(1.3f);
                }
                // Printed after either branch; both branch texts end in "\n\n", so this heading is
                // separated by one blank line.
                txt.Span("Gesetzliche Löschfristen (10 Jahre):\n").SemiBold().FontColor(colorTextMain);
                txt.Span("Das System verfügt über eine DSGVO/GoBD-konforme Bereinigungsfunktion. Steuerlich relevante Daten werden exakt nach Ablauf der 10-jährigen Aufbewahrungsfrist (§ 147 Abs. 4 AO) – beginnend mit dem Schluss des jeweiligen Kalenderjahres – unwiderruflich aus der Datenbank entfernt.").Light().LineHeight(1.3f);
            }
        }

        /// <summary>
        /// Composes the signature line at the foot of a document. ort and documentScope are plain
        /// public fields with no checks here. If documentScope is null, composing the column throws
        /// a NullReferenceException when it reads the color or the owner.
        /// </summary>
        private sealed class SignatureScope
        {
            /// <summary>
            /// Place name printed before the date in the caption.
            /// </summary>
            public string ort;
            /// <summary>
            /// Source of colorTextMuted and praxis.Inhaber for the caption.
            /// </summary>
            public ProcedureDocumentationScope documentScope;

            /// <summary>
            /// Splits the row into two items of equal relative weight (1 and 1), so each takes half
            /// the row width. The left half holds the signature column. The right half is an empty
            /// item with 50 points of left padding, which keeps the signature to the left.
            /// </summary>
            internal void ComposeSignatureRow(RowDescriptor r)
            {
                // Passing the method group lets QuestPDF call ComposeSignatureColumn with the
                // column descriptor for this item.
                r.RelativeItem(1).Column(ComposeSignatureColumn);
                r.RelativeItem(1).PaddingLeft(50);
            }

            internal void ComposeSignatureColumn(ColumnDescriptor sigCol)
            {
                // An item that is 0.5 points tall with a background color and no content renders
                // as a thin horizontal rule, which is the line to sign on.
                sigCol.Item().Height(0.5f).Background(documentScope.colorTextMuted);
                // The caption sits 4 points below the rule. The dd.MM.yyyy format gives a
                // two-digit day and month and a four-digit year; the dots are literal characters
                // in a .NET custom format, so they do not change with culture. DateTime.Today is
                // read when the column is composed, so the printed date is the date of generation.
                sigCol.Item().PaddingTop(4)
                    .Text($"{ort}, den {DateTime.Today:dd.MM.yyyy}   |   Unterschrift ({documentScope.praxis.Inhaber})")
                    .FontSize(9)
                    .FontColor(documentScope.colorTextMuted);
            }
        }

        private sealed partial class ProcessingRegisterScope
        {
            /// <summary>
            /// Back-reference to the owning service instance.
            /// </summary>
            public PdfGenerationService service;
            public PdfTypography typo;
            public PracticeSettingsModel praxis;
            /// <summary>
            /// Color strings for lines and text, used by the page composition.
            /// </summary>
            public string colorLine;
            public string colorTextMuted;
            public string colorTextMain;
            /// <summary>
            /// Edition and feature flags are kept as individual booleans. They must be set before
            /// Generate is called, because composition reads them while the document is being
            /// built.
            /// </summary>
            public bool isCloudDb;
            public bool isPremOrUltra;
            public VvtConfigModel vvtConfig;
            public bool isUltra;
            public bool hasOnlineBooking;
            public bool hasSms;
            public bool hasMicrosoft;
            public bool hasMicrosoftMail;
            public bool hasGoogleCalendar;
            public bool hasZoom;
            /// <summary>
            /// Output location that Generate passes to GeneratePdfSafe together with the composed
            /// document.
            /// </summary>
            public string targetPath;
            /// <summary>
            /// Delegate that receives a TextStyle and returns an adjusted TextStyle, so callers can
            /// apply one shared style through a single function.
            /// </summary>
            public Func<TextStyle, TextStyle> textStyle;

            /// <summary>
            /// Starts rendering. Document.Create receives ComposeDocument as its composition
            /// callback, and the resulting document goes to QuestPdfMarkdownHelper.GeneratePdfSafe
            /// with targetPath. All fields above need their values before this call, since
            /// composition reads them during rendering.
            /// </summary>
            internal void Generate()
            {
                QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(ComposeDocument), targetPath);
            }

            /// <summary>
            /// Registers exactly one page definition by passing ComposePage as the page handler.
            /// QuestPDF flows that content onto as many physical pages as it needs.
            /// </summary>
            internal void ComposeDocument(IDocumentContainer container)
            {
                container.Page(ComposePage);
            }
        }
    }
}
