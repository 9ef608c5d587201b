/*
 * Builds the subject and plain-text body of an invoice e-mail, choosing formal (Sie) or informal
 * (du) wording from patient and practice settings. Cancellation invoices with Zahlart "Storno" get
 * fixed text and return early. Otherwise either the practice's templates are filled, with an
 * invoice-number block and a PayPal block inserted before the greeting when missing, or a built-in
 * text adds transfer or PayPal instructions. Payment text and the PayPal link appear only for a
 * final, uncancelled invoice with an open amount that is not paid by cash or card.
 */
using System;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    public static class InvoiceEmailTemplateHelper
    {
        /// <summary>
        /// Baut den E-Mail-Subject und den E-Mail-Body für eine Rechnungs-E-Mail anhand der Praxiseinstellungen und der Rechnung.
        /// </summary>
        public static (string Subject, string Body) BuildInvoiceEmail(
            PracticeSettingsModel? praxis,
            PatientEntity patient,
            InvoiceEntity invoice,
            bool hasXRechnungXml = false,
            bool includePayPalButton = false)
        {
            // A missing settings object is replaced by a default instance, so the property reads
            // below need no null checks.
            if (praxis == null)
            {
                praxis = new PracticeSettingsModel();
            }

            var anrede = patient.Briefanrede(praxis.StandardAnsprache);

            // Formal wording is chosen if any one condition holds: the patient is flagged as
            // always formal, the practice default is "Sie", or the built salutation contains
            // "Frau", "Herr" or "geehrte".
            var sie = patient.AlwaysFormal ||
                      string.Equals(praxis.StandardAnsprache, "Sie", StringComparison.OrdinalIgnoreCase) ||
                      anrede.Contains("Frau", StringComparison.Ordinal) ||
                      anrede.Contains("Herr", StringComparison.Ordinal) ||
                      anrede.Contains("geehrte", StringComparison.OrdinalIgnoreCase);

            // The trailing space lets the title sit directly before the surname, as in "Frau Dr.
            // {Nachname}".
            var titlePrefix = string.IsNullOrWhiteSpace(patient.Titel) ? string.Empty : patient.Titel.Trim() + " ";

            // Informal address uses the first name. For formal mail this value is replaced further
            // down; ReplacePlaceholders captures the variable and runs later, so it sees the
            // replaced value.
            var patientAnsprache = patient.Vorname?.Trim() ?? string.Empty;

            // Tries the greetings in this order and uses the first one found. Replace puts the
            // block before every occurrence of that greeting. If no greeting is found, the block
            // is appended at the end.
            static string InsertBlockBeforeGreeting(string text, string block)
            {
                string[] greetings = { "Mit freundlichen Grüßen", "Viele Grüße", "Herzliche Grüße", "Liebe Grüße" };
                foreach (var greeting in greetings)
                {
                    if (text.Contains(greeting, StringComparison.Ordinal))
                    {
                        return text.Replace(greeting, block + "\n\n" + greeting);
                    }
                }
                return text.TrimEnd() + "\n\n" + block;
            }

            string ReplacePlaceholders(string template)
            {
                // A comma directly after {Anrede} is removed before substitution.
                // {Rechnungsbetrag} is the gross total, not the open amount, formatted with N2 in
                // the current culture.
                var result = (template ?? string.Empty)
                    .Replace("{Anrede},", "{Anrede}")
                    .Replace("{Anrede}", anrede)
                    .Replace("{PatientAnsprache}", patientAnsprache)
                    .Replace("{PatientVorname}", patient.Vorname ?? string.Empty)
                    .Replace("{PatientNachname}", patient.Nachname ?? string.Empty)
                    .Replace("{Praxisname}", praxis.PraxisName ?? string.Empty)
                    .Replace("{Inhaber}", praxis.Inhaber ?? string.Empty)
                    .Replace("{Rechnungsnummer}", invoice.RechnungsNummer ?? string.Empty)
                    .Replace("{Rechnungsbetrag}", invoice.SummeBrutto.ToString("N2"));

                return result;
            }

            if (sie)
            {
                if (patient.Geschlecht == "Weiblich")
                {
                    patientAnsprache = $"Frau {titlePrefix}{patient.Nachname}".Trim();
                }
                else if (patient.Geschlecht == "Männlich")
                {
                    patientAnsprache = $"Herr {titlePrefix}{patient.Nachname}".Trim();
                }
                else
                {
                    patientAnsprache = $"{titlePrefix}{patient.Nachname}".Trim();
                }
            }

            // The signature falls back from the owner to the practice name to a fixed informal
            // team phrase.
            var patientSignature =
                !string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.Inhaber.Trim() :
                !string.IsNullOrWhiteSpace(praxis.PraxisName) ? praxis.PraxisName.Trim() :
                "Dein Praxisteam";

            var patientSubjectSuffix = !string.IsNullOrWhiteSpace(praxis.PraxisName)
                ? " - " + praxis.PraxisName.Trim()
                : string.Empty;

            string subject;
            string body;

            // Cash and whatever IsCardPayment accepts count as already settled, so these invoices
            // get no payment instructions or PayPal link.
            bool isGiroOrCash = string.Equals(invoice.Zahlart, "Barzahlung", StringComparison.OrdinalIgnoreCase) || InvoiceSnapshotHelper.IsCardPayment(invoice.Zahlart);
            // Rounds the open amount to cents away from zero: 100.00 - 40.005 = 59.995 becomes
            // 60.00.
            decimal openAmount = Math.Round(invoice.SummeBrutto - invoice.BetragBezahlt, 2, MidpointRounding.AwayFromZero);
            // Invoices that are held back, have no number, or have a number starting with
            // "ENTWURF" count as not final.
            bool isRealInvoice = !invoice.IsZurueckgehalten && !string.IsNullOrWhiteSpace(invoice.RechnungsNummer) && !invoice.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase);
            // Payment text requires all four conditions; a fully paid invoice has an open amount
            // of 0 and gets none.
            bool shouldIncludePayment = !invoice.IsCanceled && isRealInvoice && openAmount > 0 && !isGiroOrCash;

            // Values stored with the invoice take precedence over the practice's current settings.
            string paypalMe = string.IsNullOrWhiteSpace(invoice.Snapshot_PayPalMeName) ? (praxis.PayPalMeName?.Trim() ?? string.Empty) : invoice.Snapshot_PayPalMeName.Trim();
            string? practiceName = string.IsNullOrWhiteSpace(invoice.Snapshot_PraxisName) ? (praxis.PraxisName?.Trim() ?? string.Empty) : invoice.Snapshot_PraxisName.Trim();
            string? payPalUrl = null;
            // A PayPal link is built only when the caller asks for it, payment is due, and a
            // PayPal.me name exists.
            if (includePayPalButton && shouldIncludePayment && !string.IsNullOrEmpty(paypalMe))
            {
                payPalUrl = PayPalUrlHelper.BuildPaymentUrl(paypalMe, openAmount, invoice.RechnungsNummer, practiceName);
            }
            // The link is emitted as "[[label|url]]" text, with the open amount in the label.
            string payPalButtonMarkup = !string.IsNullOrEmpty(payPalUrl) ? $"[[Jetzt mit PayPal bezahlen ({openAmount:N2} €)|{payPalUrl}]]" : string.Empty;

            // Cancellations ignore custom templates and payment text and return here with their
            // own XRechnung note, so the general note at the end is not also added.
            if (string.Equals(invoice.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase))
            {
                subject = sie
                    ? "Ihre Stornorechnung " + invoice.RechnungsNummer + patientSubjectSuffix
                    : "Deine Stornorechnung " + invoice.RechnungsNummer + patientSubjectSuffix;

                body = sie
                    ? $"{anrede}\n\nanbei erhalten Sie Ihre Stornorechnung {invoice.RechnungsNummer} vom {invoice.RechnungsDatum:dd.MM.yyyy} als PDF-Dokument.\n\nMit freundlichen Grüßen\n{patientSignature}"
                    : $"{anrede}\n\nanbei erhältst du deine Stornorechnung {invoice.RechnungsNummer} vom {invoice.RechnungsDatum:dd.MM.yyyy} als PDF-Dokument.\n\nViele Grüße\n{patientSignature}";

                if (hasXRechnungXml)
                {
                    body += "\n\nHinweis: Im Anhang befindet sich zudem der Beleg als maschinenlesbare XRechnung (XML-Format).";
                }

                return (subject, body);
            }
            else if (praxis.UseCustomEmailTemplates)
            {
                // Blank custom subject or body templates fall back to built-in defaults that use
                // the same placeholders.
                var subjectTemplate = sie
                    ? (string.IsNullOrWhiteSpace(praxis.MailSubjectRechnungSie) ? "Ihre Rechnung " + invoice.RechnungsNummer + patientSubjectSuffix : praxis.MailSubjectRechnungSie)
                    : (string.IsNullOrWhiteSpace(praxis.MailSubjectRechnungDu) ? "Deine Rechnung " + invoice.RechnungsNummer + patientSubjectSuffix : praxis.MailSubjectRechnungDu);

                var bodyTemplate = sie
                    ? (string.IsNullOrWhiteSpace(praxis.MailBodyRechnungSie) ? "{Anrede}\n\nanbei erhalten Sie Ihre Rechnung als PDF-Dokument.\n\nMit freundlichen Grüßen" : praxis.MailBodyRechnungSie)
                    : (string.IsNullOrWhiteSpace(praxis.MailBodyRechnungDu) ? "{Anrede}\n\nanbei erhältst du deine Rechnung als PDF-Dokument.\n\nViele Grüße" : praxis.MailBodyRechnungDu);

                subject = ReplacePlaceholders(subjectTemplate);
                body = ReplacePlaceholders(bodyTemplate);

                // Inserts the number and the gross total only if the filled body does not already
                // mention the invoice number, compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(invoice.RechnungsNummer) && !body.Contains(invoice.RechnungsNummer, StringComparison.OrdinalIgnoreCase))
                {
                    string autoInvoiceInfo = $"Rechnungsnummer: {invoice.RechnungsNummer}\nBetrag: {invoice.SummeBrutto:N2} €";
                    body = InsertBlockBeforeGreeting(body, autoInvoiceInfo);
                }

                // Skips the PayPal block when the template already contains a paypal.com or
                // paypal.me link, so the link does not appear twice. In this branch no greeting or
                // signature is appended, so the template must supply them.
                if (!string.IsNullOrEmpty(payPalButtonMarkup) && !body.Contains("paypal.com", StringComparison.OrdinalIgnoreCase) && !body.Contains("paypal.me", StringComparison.OrdinalIgnoreCase))
                {
                    string autoPayPalInfo = sie
                        ? "Sie können den offenen Betrag bequem direkt per PayPal begleichen:\n" + payPalButtonMarkup
                        : "Du kannst den offenen Betrag bequem direkt per PayPal begleichen:\n" + payPalButtonMarkup;
                    body = InsertBlockBeforeGreeting(body, autoPayPalInfo);
                }
            }
            else
            {
                subject = sie
                    ? "Ihre Rechnung " + invoice.RechnungsNummer + patientSubjectSuffix
                    : "Deine Rechnung " + invoice.RechnungsNummer + patientSubjectSuffix;

                body = sie
                    ? $"{anrede}\n\nanbei erhalten Sie Ihre Rechnung {invoice.RechnungsNummer} vom {invoice.RechnungsDatum:dd.MM.yyyy} als PDF-Dokument.\n\n"
                    : $"{anrede}\n\nanbei erhältst du deine Rechnung {invoice.RechnungsNummer} vom {invoice.RechnungsDatum:dd.MM.yyyy} als PDF-Dokument.\n\n";

                if (shouldIncludePayment)
                {
                    // A PayPal invoice with a link gets only the PayPal text. Any other method, or
                    // PayPal without a link, gets transfer instructions plus the link as an
                    // alternative when one exists.
                    if (string.Equals(invoice.Zahlart, "PayPal", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(payPalButtonMarkup))
                    {
                        body += sie
                            ? $"Sie können den Betrag von {openAmount:N2} € direkt über folgenden Button mit PayPal begleichen:\n{payPalButtonMarkup}\n\n"
                            : $"Du kannst den Betrag von {openAmount:N2} € direkt über folgenden Button mit PayPal begleichen:\n{payPalButtonMarkup}\n\n";
                    }
                    else
                    {
                        body += sie
                            ? $"Bitte überweisen Sie den Betrag von {openAmount:N2} € auf das in der Rechnung angegebene Konto.\n\n"
                            : $"Bitte überweise den Betrag von {openAmount:N2} € auf das in der Rechnung angegebene Konto.\n\n";

                        if (!string.IsNullOrEmpty(payPalButtonMarkup))
                        {
                            body += sie
                                ? "Alternativ können Sie den Betrag auch direkt per PayPal begleichen:\n" + payPalButtonMarkup + "\n\n"
                                : "Alternativ kannst du den Betrag auch direkt per PayPal begleichen:\n" + payPalButtonMarkup + "\n\n";
                        }
                    }
                }

                // Greeting and signature come last, after any payment paragraphs.
                body += sie
                    ? "Mit freundlichen Grüßen\n" + patientSignature
                    : "Viele Grüße\n" + patientSignature;
            }

            // Appended after the greeting for both the template branch and the built-in branch.
            if (hasXRechnungXml)
            {
                body += "\n\nHinweis: Im Anhang befindet sich zudem die Rechnung als maschinenlesbare XRechnung (XML-Format).";
            }

            return (subject, body);
        }
    }
}
