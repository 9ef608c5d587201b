/*
 * Builds a procedure-documentation PDF for a practice from its settings model and writes it to a
 * file path, using QuestPDF's fluent layout API. The method first gathers everything the layout
 * needs: the typography settings, the edition flags, the application version, the OS label and the
 * machine name. A single Document.Create call then describes one A4 page definition with seven
 * numbered sections, using the shared BuildHeader and BuildFooter helpers from this partial class.
 * Wording and table rows switch on the Ultra flag, and one row also switches on the Premium flag.
 * GeneratePdf is the only call that writes output.
 */
using System;
using System.IO;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Requires a non-null settings model and a non-blank path. The other fields of the model
        /// are passed unchecked into text cells and into the place-name logic near the end.
        /// </summary>
        public void ExportVerfahrensdokumentation(PracticeSettingsModel praxis, string filePath)
        {
            // Both checks run before the license setting is touched or any layout is built, so bad
            // input fails with no side effects.
            if (praxis == null) throw new ArgumentNullException(nameof(praxis));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Gültiger Dateipfad muss angegeben werden.", nameof(filePath));

            // Sets a static, process-wide QuestPDF setting on every call. It must be set before
            // GeneratePdf runs.
            QuestPDF.Settings.License = LicenseType.Community;

            // Reads the stored typography settings and turns them into the body, sub-heading and
            // note sizes, fonts and colours used throughout the page.
            PdfTypography typo = PdfTypography.FromSettings(PdfTypography.LoadSettings());

            // These three hex colours style only the two tables. The signature block below repeats
            // the same literals inline, so changing a value here does not restyle it.
            string colorLine = "#E2E8F0";
            string colorTextMuted = "#64748B";
            string colorTextMain = "#0F172A";

            // Read once and reused everywhere. Ultra selects the client-server wording in sections
            // 2, 3 and 6 and in several table rows. Otherwise the local-installation wording is
            // used.
            bool isUltra = LicenseContext.IsUltra;
            // Application.Current is null when no WPF application is running, and TryFindResource
            // returns null for a missing key. Either null makes the chain fall through to the
            // fixed fallback string.
            string appVersion = System.Windows.Application.Current?.TryFindResource("AssemblyVersion")?.ToString()
                ?? "10.0.23"; // Fallback
            // Prints a fixed Windows label whenever the OS is Windows. It does not detect the
            // actual Windows release.
            string osInfo = OperatingSystem.IsWindows() ? "Microsoft Windows 10/11" : "Betriebssystem";
            // Reports the bitness of the operating system, not of the running process.
            string archInfo = Environment.Is64BitOperatingSystem ? "64-Bit (x64)" : "32-Bit (x86)";
            string pcName = Environment.MachineName;
            // Only affects the transit-interface row, and only when the edition is not Ultra.
            bool isPremiumOrHigher = LicenseContext.IsPremium;

            // If the content overflows, QuestPDF flows it onto further pages that reuse this page
            // definition, including its header and footer.
            var document = Document.Create(container =>
            {
                // PAGE 1: Allgemeine Angaben, Technische Dokumentation & Freigabe
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(2.0f, Unit.Centimetre);
                    // Every text element inherits this body style. Headings and notes override the
                    // size, font and colour explicitly.
                    page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                    page.Header().Element(container => BuildHeader(container, "Verfahrensdokumentation"));
                    page.Footer().Element(container => BuildFooter(container));

                    page.Content().Column(col =>
                    {
                        col.Item().PaddingBottom(6f).Text("1. Allgemeine Angaben zum Steuerpflichtigen").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // A relative ratio of 1 : 2.5 on A4 with 2 cm margins gives a usable width
                        // of 17 cm. That is about 4.9 cm for labels and 12.1 cm for values.
                        col.Item().PaddingBottom(15f).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);
                                c.RelativeColumn(2.5f);
                            });
                            // For example, name "A" with suffix "B" gives "A (B)". A blank suffix
                            // leaves the bare name.
                            var praxisName = string.IsNullOrWhiteSpace(praxis.PraxisZusatz) ? praxis.PraxisName : $"{praxis.PraxisName} ({praxis.PraxisZusatz})";
                            AddTableRow("Name der Praxis:", praxisName);
                            AddTableRow("Betreiber / Inhaber:", praxis.Inhaber);
                            // The comma separator is printed even when street or postcode/town is
                            // empty.
                            AddTableRow("Anschrift:", $"{praxis.Strasse}, {praxis.PlzOrt}");
                            AddTableRow("Steuernummer:", praxis.Steuernummer);
                            AddTableRow("Zuständiges Finanzamt:", praxis.Finanzamt);

                            // Local function capturing this table's descriptor. Each call adds two
                            // cells, which fill exactly one row of the two-column table, so the
                            // order of the calls above is the row order. C# allows calling a local
                            // function before its declaration.
                            void AddTableRow(string label, string value)
                            {
                                t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4f).Text(label).FontColor(colorTextMuted);
                                t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4f).Text(value).SemiBold().FontColor(colorTextMain);
                            }
                        });

                        col.Item().PaddingBottom(6f).Text("2. Technische Systemdokumentation").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // Chooses the architecture paragraph: Ultra gets the hybrid-cloud text,
                        // everything else the local-installation text.
                        if (isUltra)
                        {
                            col.Item().PaddingBottom(10f).Text("Das Hauptsystem ist eine professionelle Client-Server-Anwendung (Hybrid-Cloud) für Mehrplatz-Praxen. Die Arbeitsplätze im Praxisteam greifen über gesicherte, TLS-1.3-verschlüsselte Verbindungen auf eine zentrale, mandantenisolierte PostgreSQL-Cloud-Datenbank zu, die in einem nach ISO/IEC 27001 zertifizierten deutschen Rechenzentrum (Hetzner Online GmbH) gehostet wird. Alle steuerlich und medizinisch relevanten Daten und Dokumente werden dabei durchgehend verschlüsselt verarbeitet.").LineHeight(1.3f).Light();
                        }
                        else
                        {
                            col.Item().PaddingBottom(10f).Text("Das Hauptsystem ist eine lokal installierte Desktop-Anwendung ('On-Premise'). Kern-, Patienten- und Finanzdaten verbleiben physisch und mit AES-256 verschlüsselt auf dem Endgerät des Anwenders. Zur Erweiterung der Funktionalität werden optionale, TLS-gesicherte Schnittstellen auf zertifizierten deutschen Servern (Hetzner Online GmbH; z. B. Web-Anamnese sowie ab Edition Premium digitale Behandlungsverträge & elektronische Signaturen) ausschließlich als temporäre Transit-Speicher genutzt.").LineHeight(1.3f).Light();
                        }

                        // Uses the same 1 : 2.5 layout as the first table, so the label columns
                        // line up vertically.
                        col.Item().PaddingBottom(15f).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);
                                c.RelativeColumn(2.5f);
                            });
                            AddTableRow("Software-Name:", "SolreTo (Praxismanager V2)");
                            AddTableRow("Software-Version:", appVersion);
                            AddTableRow("Framework / Architektur:", isUltra ? "Microsoft .NET 8.0 (WPF / Client-Server Hybrid)" : "Microsoft .NET 8.0 (WPF / On-Premise)");
                            AddTableRow("Datenbank-System:", isUltra ? "PostgreSQL (Zentrales relationales Hochleistungs-Datenbanksystem)" : "SQLite mit SQLCipher AES-256 (Relationales Offline-Datenbanksystem)");
                            AddTableRow("Laufzeitumgebung (OS):", $"{osInfo} ({archInfo})");
                            AddTableRow("Autorisiertes Endgerät:", (isUltra ? $"Arbeitsplatz-Computer: {pcName} (Client im Praxisteam)" : $"Computername: {pcName}"));
                            // Both the label and the value depend on the edition. Ultra shows the
                            // hosting row. Otherwise Premium lists web anamnesis plus contracts,
                            // and any lower edition lists web anamnesis only.
                            AddTableRow(isUltra ? "Hosting / Infrastruktur:" : "Optionale Transit-Schnittstellen:", isUltra ? "Hetzner Online GmbH (Rechenzentrum Deutschland, ISO 27001 zertifiziert, AVV gem. Art. 28 DSGVO)" : (isPremiumOrHigher ? "Temporärer Transit auf deutschem Server (Hetzner Online GmbH, AVV: Web-Anamnese & Digitale Verträge)" : "Temporärer Transit auf deutschem Server (Hetzner Online GmbH, AVV: Web-Anamnese)"));
                            AddTableRow("Betriebsart:", isUltra ? "Multi-User System (Rollenbasiertes Rechtesystem mit Benutzerverwaltung)" : "Single-User System (1 autorisierter Benutzer)");

                            // A second copy is needed because each local function is scoped to its
                            // own table lambda and captures that table's descriptor.
                            void AddTableRow(string label, string value)
                            {
                                t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4f).Text(label).FontColor(colorTextMuted);
                                t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4f).Text(value).SemiBold().FontColor(colorTextMain);
                            }
                        });

                        col.Item().PaddingBottom(6f).Text("3. Datensicherheit, Kryptografie & Zugriffskontrolle").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // Section 3 text is chosen by the same Ultra flag as section 2.
                        col.Item().PaddingBottom(15f).Text(isUltra
                        ? "Sämtliche sensiblen Daten (medizinische Stammdaten, Behandlungsberichte, Finanz- und Kassenbücher) liegen in einer zentralen, professionellen Postgres-Datenbankinstanz. Die Datenbank ist vollständig mandantenisoliert (Tenant ID), verfügt über automatische Backups, detaillierte System-Logs und rollenbasierte Zugriffsrechte innerhalb des Systems (Administratoren, ZFAs, Prophylaxe-Assistentinnen). Die Verbindung ist durchgehend mit TLS 1.3 verschlüsselt."
                        : "Sensible personenbezogene (Patienten-)Daten, medizinische Stammdaten, Description-Berichte sowie Finanzdaten und Verwaltungsbücher liegen verschlüsselt in einer lokalen SQLite-Datenbank mit AES-256 Verschlüsselung (SQLCipher). Der Datenbankschutz erfolgt durch einen individuellen, exklusiven Geräteschlüssel, der plattformspezifisch gehärtet ist (z. B. Windows DPAPI). Der Zugriff auf die Software ist via Applikations-Login geschützt.").LineHeight(1.3f).Light();

                        col.Item().PaddingBottom(6f).Text("4. Internes Kontrollsystem (IKS) & Nachvollziehbarkeit").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // Sections 4 and 5 are identical for every edition.
                        col.Item().PaddingBottom(15f).Text("Die Anwendung unterstützt das innerbetriebliche Kontrollsystem durch automatische GoBD-Prüfverfahren (wie lückenlose Rechnungsnummernkreise, fortlaufende Kassenbuchung, einstellbare Abschreibungsnutzungsdauer und Aufbewahrungsprüfungen). Ein detaillierter Änderungs- und Zugriffsverlauf von buchhalterisch oder medizinisch relevanten Datensätzen wird historisiert. E-Rechnungen im XRechnung-Format sind gemäß EN 16931 konzipiert.").LineHeight(1.3f).Light();

                        col.Item().PaddingBottom(6f).Text("5. Erfassung, Teilzahlungen, Serienabrechnung & Stornowesen").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        col.Item().PaddingBottom(15f).Text("Der Umsatz wird praxisbezogen klassifiziert (umsatzsteuerfrei nach §4 Nr.14a UStG, umsatzsteuerpflichtig nach §12 Abs. 2 Nr.3 UStG, kein Kleinunternehmer). Analog zur Katalogbelegung ist eine Serienabrechnung (günstigere Einzelleistungspositionen) unterstützt, wobei Kostendifferenzen automatisch dokumentiert werden. Teilzahlungen lassen sich vor PDF- und ZUGFeRD-Erzeugung einstellen. Stornierungen heben vorausgegangene Rechnungen steuerkonform auf (mit Gegenbuchungen und Stornorechnung im Textkatalog).").LineHeight(1.3f).Light();

                        col.Item().PaddingBottom(6f).Text("6. Datensicherung & Aufbewahrung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // Rich text built from spans. The default style set first applies to every
                        // span. The non-Ultra branch is split into five spans only so that one
                        // phrase can be underlined and one italicised.
                        col.Item().PaddingBottom(15f).Text(x =>
                        {
                            x.DefaultTextStyle(s => s.LineHeight(1.3f).Light());
                            if (isUltra)
                            {
                                x.Span("Die Sicherung erfolgt zentral und unterbrechungsfrei über Systembackups sowie serverseitige Replikationen in deutschen High-Security-Rechenzentren. Die Durchführung wird im Superadmin-Auditlog protokolliert. Zusätzlich unterstützt das System den manuellen Export aller Praxis-PDFs in das WebDAV-Portal des Auftragsverarbeiters (STRATO) oder Nextcloud via HTTPS.");
                            }
                            else
                            {
                                x.Span("Zum Schutz vor versehentlichem Löschen oder physischem Geräteschaden bietet das System technische Backup-Werkzeuge. Auf Wunsch lädt das Programm eine bereits ");
                                x.Span("mit dem Geräteschlüssel verschlüsselte").Underline();
                                x.Span(" Datenbankdatei auf die stationäre Praxis-Cloud unter deutscher Rechtsprechung hoch (STRATO GmbH 1&1 Standardserver via WebDAV, Auftragsverarbeitungsvertrag nach Art. 28 DSGVO). Da die gesamte Sicherung durchgehend mit dem individuellen AES-256-Schlüssel des Geräts verschlüsselt bleibt, geht die strikte Hoheit und unmittelbare Verfügung über die medizinischen Daten ");
                                x.Span("jederzeit und unter allen Umständen direkt und ausschließlich beim Praxisinhaber").Italic();
                                x.Span(". Da das durchgängige Restore-Backup zur Gewährleistung maximaler Unabhängigkeit optional und auf der alleinigen Verantwortung des Praxisinhabers liegt, besteht kein Aufsichtsverbund zu fremden Dienstleistern.");
                            }
                        });

                        col.Item().PaddingBottom(6f).Text("7. Freigabe & Gültigkeit").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // This 30-point bottom padding adds to the 30-point top padding of the
                        // signature row, leaving a wide gap before the date line.
                        col.Item().PaddingBottom(30f).Text("Diese Verfahrens-Dokumentation beschreibt das aktuell in der Praxis eingesetzte System und die damit verbundenen Prozesse. Sie ist ab dem unten stehenden Datum gültig. Bei wesentlichen Änderungen des Systems, der Prozesse oder der gesetzlichen Vorgaben (GoBD / DSGVO) wird dieses Dokument entsprechend aktualisiert.").Light().LineHeight(1.3f);

                        // Takes the town from PlzOrt as everything after the first space. For
                        // example, "12345 Neustadt am See" becomes "Neustadt am See". A value
                        // without a space is used unchanged.
                        string ort = praxis.PlzOrt;
                        if (!string.IsNullOrWhiteSpace(ort) && ort.Contains(" "))
                        {
                            ort = ort.Substring(ort.IndexOf(" ") + 1).Trim();
                        }
                        // Null, blank, or a value like "12345 " (which yields an empty string
                        // after the space) falls back to a fill-in line.
                        if (string.IsNullOrWhiteSpace(ort)) ort = "___________________";

                        // Two equal-width columns: place and date on the left, signature on the
                        // right.
                        col.Item().PaddingTop(30f).Row(row =>
                        {
                            row.RelativeItem().Text(x => 
                            {
                                x.Span($"{ort}, den ").FontColor("#64748B");
                                // Uses the local current date, formatted as two-digit day,
                                // two-digit month and four-digit year separated by dots.
                                x.Span(DateTime.Now.ToString("dd.MM.yyyy")).SemiBold().FontColor("#0F172A");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                // This empty 40-point item reserves space for a handwritten
                                // signature above the rule.
                                c.Item().PaddingBottom(40f);
                                // The top border draws the signature line directly above the
                                // holder's name.
                                c.Item().BorderTop(1).BorderColor("#E2E8F0").PaddingTop(4f).Text(praxis.Inhaber).SemiBold().FontColor("#0F172A");
                                c.Item().Text("Unterschrift des Praxisinhabers").FontSize(typo.NoteSize).FontFamily(typo.NoteFont).FontColor(typo.NoteColor);
                            });
                        });
                    });
                });
            });

            // Layout and file output happen here. Layout or IO exceptions propagate to the caller
            // because nothing in this method catches them.
            document.GeneratePdf(filePath);
        }
    }
}
