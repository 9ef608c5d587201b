/*
 * Prepares practice data and shared text for generated PDFs. ApplyProfileData and
 * ApplyLocationOverride change the passed PracticeSettingsModel in place. Overrides applied before
 * BuildProfessionalFooter therefore show up in the footer that it builds from the same object.
 * GetSnap prefers a stored snapshot value over the live setting, and GenerateSalutation builds the
 * greeting line from patient fields.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Fonts;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using QRCoder;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Builds a three-block footer (address and contact, bank details, tax details) with a page
        /// counter on the right, inset by horizontalPaddingCm on both sides.
        /// </summary>
        private void BuildProfessionalFooter(PageDescriptor page, Core.Models.PracticeSettingsModel praxis, string colorLine, string colorTextMuted, bool isInvoice = false, float horizontalPaddingCm = 1f)
        {
            // Only the footer font, size and color of the resolved typography are read here, and
            // every footer text uses those three values.
            var b           = ResolvePdfTypography(praxis, 18f, 11f, 9f, 7.5f);
            string fFont    = b.FooterFont;
            float  fSize    = b.FooterSize;
            string fColor   = b.FooterColor;

            page.Footer()
                .PaddingHorizontal(horizontalPaddingCm, Unit.Centimetre)
                .Column(footer =>
            {
                // A 0.5 pt rule in colorLine separates the footer from the page body.
                footer.Item().Height(0.5f, Unit.Point).Background(colorLine);

                footer.Item().PaddingTop(5, Unit.Point).Row(row =>
                {
                    // The three blocks share the width left after the auto-sized page counter in a
                    // 4.5 : 4 : 2 ratio, so this block gets 4.5 / 10.5, about 43 percent.
                    row.RelativeItem(4.5f).PaddingRight(15, Unit.Point).Column(c =>
                    {
                        c.Item().Text(praxis.PraxisName).FontFamily(fFont).FontSize(fSize).SemiBold().FontColor(fColor);
                        // Blank optional lines are skipped. Name, owner, street and place always
                        // render, with a null street or place becoming an empty line.
                        if (!string.IsNullOrWhiteSpace(praxis.PraxisZusatz)) c.Item().Text(praxis.PraxisZusatz).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text(praxis.Inhaber).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text(praxis.Strasse ?? "").FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text(praxis.PlzOrt ?? "").FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        // An empty item with 3 pt top padding acts as a spacer before the contact
                        // lines.
                        c.Item().PaddingTop(3, Unit.Point);

                        if (!string.IsNullOrWhiteSpace(praxis.Telefon)) c.Item().Text("Tel: " + praxis.Telefon).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        if (!string.IsNullOrWhiteSpace(praxis.Email)) c.Item().Text("Mail: " + praxis.Email).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        if (!string.IsNullOrWhiteSpace(praxis.Webseite)) c.Item().Text("Web: " + praxis.Webseite).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                    });

                    row.RelativeItem(4f).PaddingRight(10, Unit.Point).Column(c =>
                    {
                        // The bank block is always printed with its labels, even when Bank or Iban
                        // is empty. Only the BIC line is optional.
                        c.Item().Text("Bankverbindung").FontFamily(fFont).FontSize(fSize).SemiBold().FontColor(fColor);
                        c.Item().Text("Kontoinhaber: " + praxis.Inhaber).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text("Bank: " + praxis.Bank).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text("IBAN: " + praxis.Iban).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        if (!string.IsNullOrWhiteSpace(praxis.Bic)) c.Item().Text("BIC: " + praxis.Bic).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                    });

                    row.RelativeItem(2f).Column(c =>
                    {
                        // Finanzamt and Steuernummer are printed unconditionally, so profile
                        // overrides applied earlier decide which tax number appears.
                        c.Item().Text("Steuerliche Angaben").FontFamily(fFont).FontSize(fSize).SemiBold().FontColor(fColor);
                        c.Item().Text("Finanzamt: " + praxis.Finanzamt).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        c.Item().Text("St.-Nr.: " + praxis.Steuernummer).FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                    });

                    // AutoItem sizes to the text, and AlignBottom keeps the counter on the last
                    // footer line. QuestPDF fills in the current and total page numbers while
                    // rendering.
                    row.AutoItem().AlignBottom().Text(x =>
                    {
                        x.Span("Seite ").FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        x.CurrentPageNumber().FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        x.Span(" von ").FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                        x.TotalPages().FontFamily(fFont).FontSize(fSize).FontColor(fColor);
                    });
                });
            });
        }

        /// <summary>
        /// A snapshot value that is null or whitespace counts as missing. For example, snapshot ""
        /// with live null gives "", and snapshot "Hauptstr. 1" wins over any live value.
        /// </summary>
        private string GetSnap(string snapshotValue, string liveValue) => !string.IsNullOrWhiteSpace(snapshotValue) ? snapshotValue : liveValue ?? "";

        /// <summary>
        /// Leaves praxis unchanged when there is no invoice, the profile id is blank or "MAIN",
        /// ZusatzProfile is null, or no profile has that id. Otherwise the profile values are
        /// written straight into praxis.
        /// </summary>
        private void ApplyProfileData(Core.Models.PracticeSettingsModel praxis, Core.Models.InvoiceEntity invoice)
        {
            if (invoice == null || string.IsNullOrWhiteSpace(invoice.ProfilId) || invoice.ProfilId == "MAIN") return;

            var selectedProfile = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == invoice.ProfilId);
            if (selectedProfile == null) return;

            // The tax number and VAT exemption text are taken from the profile even when
            // HasAbweichendeDaten is false.
            if (!string.IsNullOrWhiteSpace(selectedProfile.Steuernummer))
                praxis.Steuernummer = selectedProfile.Steuernummer;
            if (!string.IsNullOrWhiteSpace(selectedProfile.UmsatzsteuerBefreiung))
                praxis.UmsatzsteuerBefreiung = selectedProfile.UmsatzsteuerBefreiung;

            if (selectedProfile.HasAbweichendeDaten)
            {
                // Each text field overrides only when the profile value is non-blank, so blank
                // profile fields keep the main practice data.
                if (!string.IsNullOrWhiteSpace(selectedProfile.PraxisName)) praxis.PraxisName = selectedProfile.PraxisName;
                if (!string.IsNullOrWhiteSpace(selectedProfile.PraxisZusatz)) praxis.PraxisZusatz = selectedProfile.PraxisZusatz;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Strasse)) praxis.Strasse = selectedProfile.Strasse;
                if (!string.IsNullOrWhiteSpace(selectedProfile.PlzOrt)) praxis.PlzOrt = selectedProfile.PlzOrt;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Telefon)) praxis.Telefon = selectedProfile.Telefon;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Email)) praxis.Email = selectedProfile.Email;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Webseite)) praxis.Webseite = selectedProfile.Webseite;
                if (!string.IsNullOrWhiteSpace(selectedProfile.LogoPath)) praxis.LogoPath = selectedProfile.LogoPath;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Bank)) praxis.Bank = selectedProfile.Bank;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Iban)) praxis.Iban = selectedProfile.Iban;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Bic)) praxis.Bic = selectedProfile.Bic;
                if (!string.IsNullOrWhiteSpace(selectedProfile.PayPalMeName))
                    praxis.PayPalMeName = selectedProfile.PayPalMeName;

                // Logo scale, offsets and the header-text flag are copied unconditionally. A
                // profile's zero or default values therefore replace the main settings.
                praxis.LogoScale = selectedProfile.LogoScale;
                praxis.LogoScaleRezept = selectedProfile.LogoScaleRezept;
                praxis.LogoOffsetX = selectedProfile.LogoOffsetX;
                praxis.LogoOffsetY = selectedProfile.LogoOffsetY;
                praxis.LogoOffsetRezeptX = selectedProfile.LogoOffsetRezeptX;
                praxis.LogoOffsetRezeptY = selectedProfile.LogoOffsetRezeptY;
                praxis.HideTextInHeader = selectedProfile.HideTextInHeader;
            }
        }

        /// <summary>
        /// Überschreibt die Absenderadresse im Header mit den optionalen Standortdaten der
        /// Sitzungs-Betriebsstätte — aber NUR, wenn im Standort-Editor „Adresse auf Rechnungen
        /// verwenden" für genau diesen Standort aktiviert wurde. Ohne ein klar zugeordnetes
        /// Standort-Objekt bleiben die globalen Stammdaten unberührt.
        /// Die bereits gebundenen Schnappschuss-Werte für Straße und PLZ/Ort werden als
        /// <c>ref</c> mit überschrieben.
        /// </summary>
        private static void ApplyLocationOverride(Core.Models.PracticeSettingsModel praxis, Core.Models.InvoiceEntity? invoice,
                                                   ref string snapStrasse, ref string snapPlzOrt)
        {
            if (invoice == null || string.IsNullOrWhiteSpace(invoice.LocationId) || praxis.Locations == null) return;
            // The location id is compared case-insensitively, and the first matching location is
            // used.
            var loc = praxis.Locations.FirstOrDefault(l =>
                string.Equals(l.Id, invoice.LocationId, StringComparison.OrdinalIgnoreCase));
            if (loc == null || !loc.UseLocationAddressOnInvoice) return;
            if (!string.IsNullOrWhiteSpace(loc.Strasse))
            {
                praxis.Strasse = loc.Strasse;
                snapStrasse    = loc.Strasse;
            }
            if (!string.IsNullOrWhiteSpace(loc.PlzOrt))
            {
                praxis.PlzOrt = loc.PlzOrt;
                snapPlzOrt    = loc.PlzOrt;
            }
            // The phone number changes only praxis and has no snapshot ref, so it reaches output
            // that reads praxis.Telefon directly.
            if (!string.IsNullOrWhiteSpace(loc.Telefon))
                praxis.Telefon = loc.Telefon;
        }

        private string GenerateSalutation(Core.Models.PatientEntity? patient, bool globalSettingsIsSie)
        {
            // Without a patient, a neutral formal greeting is returned.
            if (patient == null) return "Sehr geehrte(r) Patient(in)";
            // AlwaysFormal on the patient forces the formal form even when the global setting is
            // informal.
            var useSie  = globalSettingsIsSie || patient.AlwaysFormal;
            // Example: Titel "Dr.", Nachname "Meier", Geschlecht "Weiblich" gives "Sehr geehrte
            // Frau Dr. Meier". Without a title, titlePart is empty and only one space remains
            // before the surname.
            var titlePart = !string.IsNullOrWhiteSpace(patient.Titel) ? " " + patient.Titel : "";

            if (useSie)
            {
                // Gender is matched as an exact, case-sensitive string. Any other value, including
                // null, falls through to the neutral "Sehr geehrte(r)" form.
                if (patient.Geschlecht == "Weiblich") return "Sehr geehrte Frau" + titlePart + " " + patient.Nachname;
                else if (patient.Geschlecht == "Männlich") return "Sehr geehrter Herr" + titlePart + " " + patient.Nachname;
                else return "Sehr geehrte(r)" + titlePart + " " + patient.Nachname;
            }
            else
            {
                // The informal greeting uses only the first name and ignores title and gender.
                return "Hallo " + patient.Vorname;
            }
        }
    }
}
