/*
 * Builds the page of the data-processing register under Art. 30 DSGVO with QuestPDF. It works only
 * from fields of the enclosing scope: practice data, typography, colors, license-tier flags and
 * flags that record which external services are linked. ComposePage sets the page-wide styling
 * first, then the header, a content column of numbered sections, and the footer. QuestPDF lets the
 * column run over as many pages as the text needs. The flags choose each section's wording and
 * decide whether optional sections and paragraphs appear. Two lists are filled before the
 * section-4 text block so that block can print them.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Microsoft.Web.WebView2.Wpf;
using MimeKit;
using MailKit.Security;
using MailKit.Net.Smtp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Previewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Timers;

namespace PraxismanagerV2.Services;

/// <summary>PDF-Generierung mittels QuestPDF.</summary>
public partial class PdfGenerationService : IPdfGenerationService
{
    // The register page; GenerateVvtPdfAsync sets every field before Generate.
    private sealed partial class ProcessingRegisterScope
    {
        /// <summary>
        /// Fills every slot of the page descriptor in one pass. It reads the scope's fields but
        /// assigns none of them. The output therefore depends only on those fields, the database
        /// service's sandbox setting and today's date.
        /// </summary>
        internal void ComposePage(PageDescriptor page)
        {
                // The watermark goes into the background layer, so all content is drawn over it.
                // It is added only while the database service reports sandbox mode, which marks
                // the output as a test document.
                if (service._databaseService.IsSandboxMode)
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST")
                        .FontSize(100).FontColor(Colors.Red.Lighten4).SemiBold();
                }

                // Top and bottom margins differ (0.5 cm vs 1.5 cm). The content adds its own 1 cm
                // horizontal padding to the 1 cm side margins, so body text sits 2 cm from each
                // side edge while header and footer use only the margin.
                page.MarginTop(0.5f, Unit.Centimetre);
                page.MarginBottom(1.5f, Unit.Centimetre);
                page.MarginLeft(1f, Unit.Centimetre);
                page.MarginRight(1f, Unit.Centimetre);

                // This default style applies to every text element below unless a call overrides
                // it. The commLines entries in section 4 depend on it because they set only the
                // line height, not the weight or color.
                page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                // QuestPDF repeats the header on each page, so the title block also appears on
                // continuation pages of a long register.
                page.Header().Column(header =>
                {
                    // The three title strings and the typography title size go to the shared
                    // header builder. The color argument combines the practice's own PDF color
                    // with a fixed hex default.
                    service.BuildCustomHeader(header, praxis, "VERZEICHNIS VON", "VERARBEITUNGSTÄTIGKEITEN", "(VVT) GEM. ART. 30 DSGVO", service.GetSafeColor(praxis.PdfColor, "#D97706"), typo.TitleSize);
                });

                // Sections stack in the order of the Item() calls. Each heading item has 6 points
                // of padding below it and each body item has 15 (25 after the measures text),
                // which gives the gaps between sections.
                page.Content().PaddingHorizontal(1, Unit.Centimetre).PaddingVertical(10).Column(col =>
                {
                    // 1. Angaben zum Verantwortlichen
                    col.Item().PaddingBottom(6).Text("1. Angaben zum Verantwortlichen (Art. 30 Abs. 1 S. 2 lit. a DSGVO)").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    // Holds the controller's identification data as label/value pairs.
                    col.Item().PaddingBottom(15).Table(t =>
                    {
                        // Two relative columns in the ratio 1 : 2.5 split the width so the label
                        // gets 1/3.5, about 29 %, and the value about 71 %.
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1);
                            c.RelativeColumn(2.5f);
                        });

                        // Local function that captures the table t. QuestPDF fills cells left to
                        // right and starts a new row after two cells. Each call must therefore add
                        // exactly one label cell and then one value cell, or every later row
                        // shifts by a column.
                        void AddTableRow(string label, string value)
                        {
                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Text(label).FontColor(colorTextMuted);
                            // Labels use the muted color and values use the main color in
                            // semi-bold. Both colors come from scope fields, not from the
                            // typography record.
                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Text(value).SemiBold().FontColor(colorTextMain);
                        }

                        // Appends the practice suffix in parentheses only when it has visible
                        // text. Name "A" with suffix "B" gives "A (B)", and a null, empty or blank
                        // suffix gives just "A".
                        string nameFall = string.IsNullOrWhiteSpace(praxis.PraxisZusatz)
                            ? praxis.PraxisName
                            : $"{praxis.PraxisName} ({praxis.PraxisZusatz})";

                        AddTableRow("Name des Unternehmens / der Praxis:", nameFall);
                        AddTableRow("Inhaber / Verantwortlicher:", praxis.Inhaber);
                        AddTableRow("Anschrift:", $"{praxis.Strasse}, {praxis.PlzOrt}");
                        AddTableRow("Kontaktdaten:", $"Tel: {praxis.Telefon} | E-Mail: {praxis.Email}");
                        // The cloud flag is checked first, so a cloud database always gets the
                        // ultra hybrid-cloud text whatever isPremOrUltra says. Otherwise the tier
                        // word is PREMIUM when isPremOrUltra is set, else BASIC.
                        AddTableRow("Eingesetztes System & Betriebsart:", isCloudDb 
                            ? "SolreTo ULTRA (Mandantenisolierte Hybrid-Cloud / Mehrplatzbetrieb, Serverstandort Deutschland)"
                            : $"SolreTo {(isPremOrUltra ? "PREMIUM" : "BASIC")} (Lokale AES-256-Datenbank / On-Premise)");
                        // The register date is today's date at render time, formatted
                        // day.month.year. Regenerating the document therefore updates it, and no
                        // stored date is used.
                        AddTableRow("Stand des Verzeichnisses:", DateTime.Today.ToString("dd.MM.yyyy"));
                    });

                    // 2. Triple-Check Verarbeitungstätigkeit
                    col.Item().PaddingBottom(6).Text("2. Verarbeitungstätigkeit: Patientenverwaltung, Diagnostik & Heilbehandlung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    // Each label and paragraph is a span inside one Text block. "\n\n" ends each
                    // paragraph to leave a blank line before the next label. The last paragraph
                    // has no trailing newlines because the item padding supplies that gap.
                    col.Item().PaddingBottom(15).Text(x =>
                    {
                        x.Span("Zweck der Verarbeitung:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Erfassung, Verwaltung und Dokumentation von Patientendaten zur Durchführung von Heilbehandlungen, Therapien oder Coachings, Anamnese, Befund- und Labordokumentation, Führung der Patientenakte (§ 630f BGB), Medikamenten- und Therapieplanung sowie Termin- und Serienverwaltung.\n\n").Light().LineHeight(1.3f);

                        x.Span("Rechtsgrundlage:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Art. 9 Abs. 2 lit. h DSGVO i. V. m. § 22 Abs. 1 Nr. 1 lit. b BDSG (Gesundheitsvorsorge / Heilbehandlung durch Berufsgeheimnisträger), Art. 6 Abs. 1 lit. b DSGVO (Behandlungsvertrag) sowie ggf. ausdrückliche Einwilligung gem. Art. 6 Abs. 1 lit. a, Art. 9 Abs. 2 lit. a DSGVO.\n\n").Light().LineHeight(1.3f);

                        x.Span("Kategorien betroffener Personen:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Patientinnen, Patienten, Klientinnen/Klienten sowie ggf. gesetzliche Vertreter / Sorgeberechtigte.\n\n").Light().LineHeight(1.3f);

                        x.Span("Datenkategorien:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Stammdaten (Name, Anschrift, Geburtsdatum, Kontaktdaten, Kundennummer, Versicherungsart), Gesundheitsdaten gem. Art. 9 DSGVO (Anamnesebögen, Diagnosen nach ICD-10 / Alpha-ID-SE, Behandlungsdokumentation, Laborbefunde, Medikamenten- und Rezepturpläne, Therapiepläne, Body Maps, 5er-/10er-Karten sowie Behandlungsverträge und elektronische Unterschriften).\n\n").Light().LineHeight(1.3f);

                        x.Span("Empfänger / Auftragsverarbeiter:\n").SemiBold().FontColor(colorTextMain);
                        // The recipient paragraph follows where the records are stored: a cloud
                        // database gets the processor wording, and local storage gets the wording
                        // that describes the server only as a transit mailbox.
                        if (isCloudDb)
                        {
                            x.Span("Keine inhaltliche Weitergabe an unbefugte Dritte (gesetzliche/vertragliche Schweigepflicht). Die technische Bereitstellung der mandantenisolierten Praxis-Datenbank (TLS 1.3) und des clientseitig mit AES-256 verschlüsselten Cloud-Dokumentenspeichers erfolgt im Rahmen einer Auftragsverarbeitung gem. Art. 28 DSGVO durch SolreTo (Praxisservice Erika Beispiel, Musterstadt) im ISO-27001-zertifizierten deutschen Rechenzentrum der Hetzner Online GmbH (Gunzenhausen, Deutschland).\n\n").Light().LineHeight(1.3f);
                        }
                        else
                        {
                            // In local mode, the named transit services widen with the tier. With
                            // isPremOrUltra, digital contract transmission and signing are added
                            // to the web anamnesis; otherwise only the web anamnesis is named.
                            string hybridHinweis = isPremOrUltra 
                                ? "digitalen Web-Anamnese sowie der digitalen Übermittlung/Unterzeichnung von Behandlungsverträgen"
                                : "digitalen Web-Anamnese";
                            x.Span($"Keine Weitergabe der Patientenakte an Dritte. Die Patientenakten werden primär lokal in einer mit SQLCipher (AES-256) vollverschlüsselten Offline-Datenbank auf dem Endgerät der Praxis gespeichert. Ausschließlich bei Nutzung der {hybridHinweis} fungiert SolreTo (Praxisservice Erika Beispiel, Musterstadt; Hosting: Hetzner Online GmbH, Deutschland; AVV gem. Art. 28 DSGVO geschlossen) als verschlüsseltes Durchgangspostfach; Transit-Daten werden nach Übernahme in die Praxissoftware automatisiert vom Server gelöscht.\n\n").Light().LineHeight(1.3f);
                        }

                        x.Span("Regelfristen für die Löschung:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Mindestens 10 Jahre nach Abschluss der Behandlung (gesetzliche Aufbewahrungspflicht nach § 630f Abs. 3 BGB, soweit keine längeren Fristen im Einzelfall erforderlich sind).").Light().LineHeight(1.3f);
                    });

                    // 3. Abrechnung & Buchhaltung Schritt
                    col.Item().PaddingBottom(6).Text("3. Verarbeitungstätigkeit: Abrechnung, Zahlungsverwaltung & Buchhaltung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    // Section 3 has no conditional parts. Its text is the same for every
                    // configuration of flags.
                    col.Item().PaddingBottom(15).Text(x =>
                    {
                        x.Span("Zweck der Verarbeitung:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Tagesabschluss, Belegerstellung, Kassenbuch, Umsatzstatistiken, Verwaltung offener Posten (OP-Liste).\n\n").Light().LineHeight(1.3f);

                        x.Span("Rechtsgrundlage:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("§ 147 Abfgabenordnung (AO) / § 257 HGB i. V. m. Art. 6 Abs. 1 lit. c DSGVO (rechtliche Verpflichtung). Die Buchhaltung unterliegt den formellen und materiellen Zulässigkeitskriterien der Grundsätze zur ordnungsmäßigen Buchführung (GoBD).\n\n").Light().LineHeight(1.3f);

                        x.Span("Kategorien betroffener Personen:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Patientinnen, Patienten, Klientinnen / Klienten, bezahlende Dritte (z. B. bei Coachings oder multiprofessionellen Therapieleistungen).\n\n").Light().LineHeight(1.3f);

                        x.Span("Datenkategorien:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Name, Adresse, Belegbezug, Rechnungsbetrag, Zahlungsart (bar, EC, digital), Mehrwertsteuersätze, Rabattaktionen.\n\n").Light().LineHeight(1.3f);

                        x.Span("Empfänger:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Steuerberater bzw. Finanzbehörden (auf Wort oder schriftliche Anfrage). Es besteht keine Weitergabe an Dritte als dem Auftraggeber.\n\n").Light().LineHeight(1.3f);

                        x.Span("Regelfristen für die Löschung:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Finanzamts-Aufbewahrungsfrist von 10 Jahren (§ 147 Abs. 1, 3 AO / §§ 257 Abs. 1, 4 HGB) ab dem Schluss des Kalenderjahres der Entstehung.").Light().LineHeight(1.3f);
                    });

                    // Online-Services / Kommunikation / Schnittstellen -- Inhalt de-facto aus dem Live-Zustand der Verknuepfungen.
                    var commLines = new List<string>();
                    // This list is filled before the section-4 Text block because its entries are
                    // printed inside that block. Web hosting is listed only when configured, and a
                    // generic provider phrase replaces a null or blank hosting name.
                    if (vvtConfig.HasWebHosting)
                    {
                        string webHoster = string.IsNullOrWhiteSpace(vvtConfig.WebHostingName)
                            ? "Eigener Web-/E-Mail-Provider der Praxis"
                            : vvtConfig.WebHostingName;
                        commLines.Add($"• Praxis-Webseite & E-Mail-Hosting: {webHoster} (AVV gem. Art. 28 DSGVO geschlossen; TLS-verschlüsselter Versand von Korrespondenz und ggf. passwortgeschützten PDF-Dokumenten).");
                    }
                    // One portal or transit entry is added in every case. The ultra branch
                    // describes the online portals, with wording that depends on online booking,
                    // and adds an SMS entry only when SMS is on. The other tiers get one transit
                    // entry whose scope again depends on isPremOrUltra.
                    if (isUltra)
                    {
                        string portale = hasOnlineBooking
                            ? "Online-Terminbuchungsportal (aktiviert), digitale Vertragsunterzeichnung sowie optionaler PIN-geschützter Therapie-Begleiter (Bereitstellung von Therapie-/Einnahmeplänen, Symptom-Tagebuch & Patienten-Uploads)"
                            : "Optionale Online-Portale (Online-Terminbuchung, digitale Vertragsunterzeichnung, PIN-geschützter Therapie-Begleiter)";
                        commLines.Add($"• {portale}: Bereitstellung über SolreTo / Hetzner Online GmbH (Deutschland, AVV gem. Art. 28 DSGVO).");
                        if (hasSms)
                        {
                            commLines.Add("• Automatisierter SMS-Versand (Terminerinnerungen / Buchungsbestätigungen / SMS-PINs): Zustellung über Seven Communications GmbH & Co. KG, Kiel (Serverstandort Deutschland, TLS-verschlüsselt, AVV über SolreTo).");
                        }
                    }
                    else
                    {
                        commLines.Add(isPremOrUltra
                            ? "• Digitale Formulare (Web-Anamnese sowie digitale Behandlungsverträge & Signaturen): Verschlüsselter Transit über SolreTo / Hetzner Online GmbH (Deutschland, AVV gem. Art. 28 DSGVO; Löschung vom Server direkt nach Abruf)."
                            : "• Digitale Web-Anamnese: Verschlüsselter Transit über SolreTo / Hetzner Online GmbH (Deutschland, AVV gem. Art. 28 DSGVO; Löschung vom Server direkt nach Abruf).");
                    }

                    // Each linked external service below adds two entries in step: a description
                    // to commLines and a third-country note. The transfer paragraph therefore
                    // names exactly the services whose flags are set.
                    var thirdCountryNotes = new List<string>();
                    if (hasMicrosoft)
                    {
                        // The mail flag changes only this wording. It is read only when the
                        // Microsoft link is active.
                        string msNutzung = hasMicrosoftMail
                            ? "automatischen Erstellung von Microsoft-Teams-Besprechungslinks, Outlook-Kalendersynchronisierung sowie E-Mail-Versand über das eigene Business-Postfach"
                            : "automatischen Erstellung von Microsoft-Teams-Besprechungslinks und Outlook-Kalendersynchronisierung";
                        commLines.Add($"• Microsoft 365 Business & Microsoft Teams (aktiv verknüpft): Nutzung zur {msNutzung} (Microsoft Ireland Operations Limited, Dublin, Irland).");
                        thirdCountryNotes.Add("Microsoft Corporation (USA) auf Grundlage des EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC)");
                    }
                    if (hasGoogleCalendar)
                    {
                        commLines.Add("• Google Kalender (aktiv verknüpft): Synchronisierung ausschließlich anonymisierter Terminblöcke ('Praxis-Termin (Blockiert)', ohne Klarnamen oder Gesundheitsdaten) mit Google Ireland Limited, Dublin, Irland.");
                        thirdCountryNotes.Add("Google LLC (USA) auf Grundlage des EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC)");
                    }
                    // Same pattern as the two checks above. With all three services linked, the
                    // notes are joined in the fixed order of these checks.
                    if (hasZoom)
                    {
                        commLines.Add("• Zoom Videokonferenzen (aktiv verknüpft): Automatische Anlage von Online-Meetings ausschließlich mit Zeitpunkt, Dauer und neutraler Bezeichnung 'Praxis-Termin' ohne Patientennamen oder Diagnosen (Zoom Video Communications, Inc.).");
                        thirdCountryNotes.Add("Zoom Video Communications, Inc. (USA) auf Grundlage des EU-US Data Privacy Framework (DPF) bzw. EU-Standardvertragsklauseln (SCC)");
                    }

                    col.Item().PaddingBottom(6).Text("4. Verarbeitungstätigkeit: Online-Services, Kommunikation & Schnittstellen").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    // The section-4 heading and its fixed paragraphs always appear. Only the data
                    // categories and the later conditional paragraphs inside this block vary with
                    // the flags.
                    col.Item().PaddingBottom(15).Text(x =>
                    {
                        x.Span("Zweck der Verarbeitung:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Online-Terminbuchung, Erinnerungen, digitale Vertragsunterzeichnung, Nutzung des Patienten-Portals (falls aktiviert), digitale Web-Anamnese-Übermittlung, sowie Übermittlung von Arztberichten, computergenerierten Rechnungen (GoBD), Heilmittelverordnungen und gesundheitsbezogenen Dokumenten per E-Mail/Messenger mit automatischer AES-256-PDF-Verschlüsselung.\n\n").Light().LineHeight(1.3f);

                        x.Span("Rechtsgrundlage:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Art. 6 Abs. 1 lit. b DSGVO (Vertragsanbahnung und -erfüllung), Art. 6 Abs. 1 lit. a DSGVO / Art. 9 Abs. 2 lit. a DSGVO (ausdrückliche Einwilligung des Patienten, z. B. für SMS-/E-Mail-Kommunikation oder PIN-geschützte Portale). Soweit hierzu eine separate technische Verarbeitung auf einem Microsoft-365-/Cloud-Dienst erfolgt, wird diese eigenständig unter Ziffer 5 dargestellt.\n\n").Light().LineHeight(1.3f);

                        x.Span("Kategorien betroffener Personen:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("Patientinnen, Patienten, Interessenten sowie bevollmächtigte Ansprechpartner.\n\n").Light().LineHeight(1.3f);

                        x.Span("Datenkategorien:\n").SemiBold().FontColor(colorTextMain);
                        // catParts is rebuilt on each render from the feature flags and joined
                        // with ", " plus a final period. The last entry is added unconditionally,
                        // so the list is never empty. Example: with only hasSms set, the text is
                        // "Name, Datum/Uhrzeit des Termins, Rechnungsdateien / gesundheitsbezogene
                        // Dokumente (sofern vom Patienten freigegeben)."
                        var catParts = new List<string>();
                        if (hasOnlineBooking) catParts.Add("Name, Kontakt (E-Mail/Mobilfunknummer), Terminwunsch/-zeit, Behandlungsart, Notiz");
                        if (hasSms) catParts.Add("Name, Datum/Uhrzeit des Termins");
                        if (hasZoom) catParts.Add("Zeitpunkt, Dauer und neutraler Betreff 'Praxis-Termin' (keine Patientennamen, keine Diagnosen im Videoraum)");
                        // The ultra categories combine freely with those of the other flags. With
                        // every flag on, all five entries appear in the order of these lines.
                        if (isUltra) catParts.Add("Name, E-Mail-Adresse, in Anmeldung, Verordnung anhängige PDF-Dokumente (z. B. Heilmittelverordnung), Versicherungsart, Messenger-Kontakt-ID");
                        catParts.Add("Rechnungsdateien / gesundheitsbezogene Dokumente (sofern vom Patienten freigegeben)");
                        x.Span(string.Join(", ", catParts) + ".\n\n").Light().LineHeight(1.3f);

                        x.Span("Empfänger / Auftragsverarbeiter:\n").SemiBold().FontColor(colorTextMain);
                        x.Span("SolreTo (Praxisservice Erika Beispiel, Musterstadt; Hosting: Hetzner Online GmbH, Deutschland; AVV gem. Art. 28 DSGVO geschlossen). Es besteht keine Weitergabe an Dritte, wenn Patienten digital Termine buchen oder Anamnesebögen ausfüllen.\n\n").Light().LineHeight(1.3f);

                        // The commLine spans carry no Light(), so they print in the default weight
                        // set at the top of the page, unlike the other body paragraphs. The single
                        // newline after the loop adds the blank line that the entries themselves
                        // lack.
                        if (commLines.Count > 0)
                        {
                            x.Span("Empfänger sonstiger Dienste:\n").SemiBold().FontColor(colorTextMain);
                            foreach (var commLine in commLines)
                            {
                                x.Span(commLine + "\n").LineHeight(1.3f);
                            }
                            x.Span("\n");
                        }

                        // Uses the same condition as the SMS entry added to commLines, so this
                        // paragraph appears exactly when that list entry does.
                        if (hasSms && isUltra)
                        {
                            x.Span("Automatisierter SMS-Versand (Terminerinnerungen / Buchungsbestätigungen / SMS-PINs):\n").SemiBold().FontColor(colorTextMain);
                            x.Span("Zustellung über Seven Communications GmbH & Co. KG, Kiel (Serverstandort Deutschland, TLS-verschlüsselt, AVV über SolreTo).\n\n").Light().LineHeight(1.3f);
                        }

                        // Shown only for ultra with online booking, the same combination that
                        // selects the activated-portal wording in commLines.
                        if (isUltra && hasOnlineBooking)
                        {
                            x.Span("Lizenzfeature ULTRA — Serverseitige Echtzeit-Synchronisierung:\n").SemiBold().FontColor(colorTextMain);
                            x.Span("Online-Terminbuchung (aktiviert), digitale Vertragsunterzeichnung sowie optionaler PIN-geschützter Therapie-Begleiter (Bereitstellung von Therapie-/Einnahmeplänen, Symptom-Tagebuch und Patienten-Uploads). Die Inhalte sind mit AES-256 vollverschlüsselte Blob-Payloads und werden serverseitig nur so lange vorgehalten, wie sie für Buchung oder Vertragsabschluss erforderlich sind (anschließend Löschung).\n\n").Light().LineHeight(1.3f);
                        }

                        // With no linked external service, the notes list is empty and the
                        // transfer paragraph is left out. Otherwise the notes are joined with "; "
                        // into a single sentence.
                        if (thirdCountryNotes.Count > 0)
                        {
                            x.Span("Internationale Datenübermittlung (Drittlandtransfer):\n").SemiBold().FontColor(colorTextMain);
                            x.Span($"Im Rahmen der konfigurierten Dienste werden Kontaktdaten bzw. Kommunikationsinhalte ggf. an folgende Empfänger im Drittland (USA) übermittelt: {string.Join("; ", thirdCountryNotes)}. Die Übermittlung erfolgt ausschließlich auf Grundlage des EU-US Data Privacy Framework (DPF) einschließlich zugehöriger Standardvertragsklauseln (SCC).\n\n").Light().LineHeight(1.3f);
                        }
                    });

                    // tomNumber keeps the headings numbered without gaps. Without ultra, the
                    // measures section is number 5. With ultra, the team-management section takes
                    // 5 and the measures become 6.
                    int tomNumber = 5;
                    if (isUltra)
                    {
                        col.Item().PaddingBottom(6).Text("5. Verarbeitungstätigkeit: Benutzer-, Rollen- & Teamverwaltung (Mehrplatz)").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                        // Unlike sections 2 to 4, this block lists only purpose and legal basis.
                        col.Item().PaddingBottom(15).Text(x =>
                        {
                            x.Span("Zweck der Verarbeitung:\n").SemiBold().FontColor(colorTextMain);
                            x.Span("Los-Authentifizierung, Historisierung von Datensatzänderungen, Arbeitsauslastungsmonitoring.\n\n").Light().LineHeight(1.3f);

                            x.Span("Rechtsgrundlage:\n").SemiBold().FontColor(colorTextMain);
                            x.Span("Art. 6 Abs. 1 lit. b DSGVO i. V. m. Art. 88 Abs. 1 DSGVO i. V. m. § 26 Abs. 1 BDSG (Nutzungsvertrag & Beschäftigtendatenschutz).\n\n").Light().LineHeight(1.3f);
                        });
                        tomNumber = 6;
                    }

                    col.Item().PaddingBottom(6).Text($"{tomNumber}. Technische und Organisatorische Maßnahmen (TOMs gem. Art. 32 DSGVO)").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    // The measures text has two fixed variants chosen by the cloud flag alone. The
                    // tier and service flags do not change it.
                    col.Item().PaddingBottom(25).Text(isCloudDb
                        ? "Gemäß Art. 32 DSGVO sind umfassende technische und organisatorische Schutzmaßnahmen umgesetzt: Mandantenisolierte Datenhaltung im ISO-27001-zertifizierten deutschen Rechenzentrum (Hetzner Online GmbH), durchgehende TLS-1.3-Transportverschlüsselung, clientseitige AES-256-Verschlüsselung aller Cloud-Dokumente, speicherhartes Argon2id-Passwort-Hashing, rollenbasierte Zugriffskontrolle (RBAC) inkl. optionaler 2FA, PIN-Schutz für Patienten-Portale, SHA-256-verkettetes Audit-Log sowie tägliche automatisierte Backups. Details sind in Anlage 2 des AVV sowie in der 'Verfahrensdokumentation nach GoBD' der Praxis dokumentiert."
                        : "Gemäß Art. 32 DSGVO sind umfassende technische und organisatorische Schutzmaßnahmen umgesetzt: Echtzeit-Datenbankverschlüsselung mittels SQLCipher (AES-256), Passwort-Hashing über Argon2id mit individuellem Salt, Bindung des lokalen Schlüssels über die Windows Data Protection API (DPAPI), TLS-Verschlüsselung für Transit-Dienste mit automatischer Server-Bereinigung, SHA-256-verkettetes Audit-Log sowie automatisierte rotierende ZIP-Backups. Details sind in der separaten 'Verfahrensdokumentation nach GoBD' der Praxis dokumentiert.").Light().LineHeight(1.3f);

                    // Derives the place name by dropping everything up to and including the first
                    // space, which assumes the postal code comes first. "12345 Altdorf" gives
                    // "Altdorf" and "12345 Bad Altdorf" gives "Bad Altdorf". A value without a
                    // space is kept whole.
                    string ort = praxis.PlzOrt;
                    if (!string.IsNullOrWhiteSpace(ort) && ort.Contains(" "))
                    {
                        ort = ort.Substring(ort.IndexOf(" ") + 1).Trim();
                    }
                    // A null or blank PlzOrt falls back to an underscore line to be filled in by
                    // hand. So does a value like "12345 " whose part after the space trims to
                    // empty.
                    if (string.IsNullOrWhiteSpace(ort))
                    {
                        ort = "___________________";
                    }

                    // The two fields share the line width and wrap when their text is longer
                    // (sized to their text, they overflow the page width). The 80-point padding
                    // is the gap between the date field and the signature field.
                    col.Item().PaddingTop(20).Row(row =>
                    {
                        // The signing date is left as an underscore blank to be handwritten,
                        // separate from the register date printed in section 1.
                        row.RelativeItem().Text($"Datum / Ort: {ort}, ______________");
                        row.RelativeItem().PaddingLeft(80).Text("Unterschrift Verantwortlicher / Inhaber: ______________________________");
                    });
                });

                // The footer gets the same line and muted colors as the section-1 table, so its
                // rules and labels match the body. Like the header, QuestPDF repeats it on each
                // page.
                service.BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
        }
    }
}
