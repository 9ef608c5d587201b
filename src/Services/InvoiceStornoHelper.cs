/*
 * Creates credit and cancellation invoices that carry negative sums, Zahlart "Storno" and a
 * StornoReferenceId pointing at the original invoice, and updates the original's payment and
 * cancel state. There are three paths: a full cancellation over whatever remains of the original,
 * a partial credit for cancelled course sessions, and a write-off of the open remainder. The first
 * two sum the earlier credits linked to the same original so that no amount is credited twice.
 * Every path takes a new number in the original's prefix series via ExtractPrefix and copies the
 * original's tax snapshot onto the credit before saving it. Helpers also reset billed appointments
 * so they can be billed again, and create refund to-dos with a warning dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Zentraler Helper fuer Storno-/Gutschriftsrechnungen (§14 UStG Berichtigung von Pflichtangaben).
    /// </summary>
    public static class InvoiceStornoHelper
    {
        /// <summary>
        /// Erstellt eine Storno-/Gutschriftsrechnung ueber den noch offenen Restbetrag
        /// (mit negativem Vorzeichen) und markiert den Orginalbeleg als storniert. Das
        /// urspruengliche Abrechnungsdatum (= spaeteste das Kurs-Termindatum) bleibt
        /// unveraendert. Wurde die Rechnung bereits teilweise bezahlt, erstattet die
        /// Gutschrift den gezahlten Betrag automatisch zurueck (negativer BetragBezahlt),
        /// sodass keine „doppelte Eintragung“ noetig ist.
        /// </summary>
        public static async Task<(InvoiceEntity newInvoice, List<InvoiceItemEntity> items)> CreateStornoInvoiceAsync(
            IDatabaseService db, InvoiceEntity origInvoice, PatientEntity currentPatient, string reason)
        {
            // The original is marked canceled and saved before any amounts are worked out. Even
            // when the early-return branch below creates nothing new, the original therefore stays
            // canceled and its appointments are unlocked.
            origInvoice.IsCanceled = true;
            origInvoice.CancellationReason = reason;
            origInvoice.ModifiedAt = DateTime.Now;
            // These items are loaded once and used three times: to save the original again, to
            // find appointment dates to unlock, and as the template for the mirrored credit lines.
            var origItems = await db.GetInvoiceItemsAsync(origInvoice.Id);
            await db.SaveInvoiceAsync(origInvoice, origItems);

            // Billed appointments on the dates this invoice covered are reset to unbilled so they
            // can appear on a new invoice.
            await UnlockMatchingAppointmentsAsync(db, origInvoice, origItems);

            // Bereits in vorangegangenen Gutschriften dieser Original-Rechnung gutgeschriebene
            // Anteile duerfen NICHT erneut storniert werden, sonst entsteht eine doppelte
            // Gutschrift („Erstattung zum 2.“). Daher wird der verbleibende Anteil gekuerzt.
            var priorStornos = string.IsNullOrWhiteSpace(origInvoice.PatientId)
                ? new List<InvoiceEntity>()
                : (await db.GetInvoicesForPatientAsync(origInvoice.PatientId))
                    .Where(i => i.StornoReferenceId == origInvoice.Id && i.Zahlart == "Storno")
                    .ToList();
            // Earlier credits are stored with negative sums, so Math.Abs turns them into amounts
            // already credited. Example: original 100.00 brutto with one earlier credit of -30.00
            // gives priorCreditedBrutto 30.00.
            decimal priorCreditedBrutto = priorStornos.Sum(c => Math.Abs(c.SummeBrutto));
            decimal priorCreditedNetto = priorStornos.Sum(c => Math.Abs(c.SummeNetto));
            decimal priorCreditedMwSt = priorStornos.Sum(c => Math.Abs(c.SummeMwSt));
            // An earlier credit counts as cash already returned only if it has a payment date and
            // a negative BetragBezahlt. This sum is passed to ApplyRefundFields so the same money
            // is not refunded again.
            decimal priorCashRefunded = priorStornos
                .Where(c => c.ZahlungsDatum.HasValue && c.BetragBezahlt < 0)
                .Sum(c => Math.Abs(c.BetragBezahlt));

            // Each remainder is floored at zero, so earlier over-crediting can never produce a
            // positive credit. Continuing the example, 100.00 - 30.00 = 70.00, and the new credit
            // gets SummeBrutto -70.00.
            decimal remainingBrutto = Math.Max(0m, origInvoice.SummeBrutto - priorCreditedBrutto);
            decimal remainingNetto = Math.Max(0m, origInvoice.SummeNetto - priorCreditedNetto);
            decimal remainingMwSt = Math.Max(0m, origInvoice.SummeMwSt - priorCreditedMwSt);

            // Earlier credits already cover the whole amount, so no new document is created. The
            // last earlier credit is returned together with its items, which means the caller gets
            // back an existing invoice. The list cannot be empty here, because priorCreditedBrutto
            // > 0 needs at least one entry.
            if (priorCreditedBrutto > 0 && remainingBrutto <= 0)
            {
                // Bereits vollstaendig durch vorherige Gutschriften ausgeglichen -> KEINE neue
                // Gutschrift erzeugen (sonst §14 UStG-Doppelkorrektur).
                var lastCredit = priorStornos.Last();
                var noop = await db.GetInvoiceItemsAsync(lastCredit.Id);
                return (lastCredit, noop);
            }

            // The credit continues the number series of the original's prefix. Drafts and numbers
            // without a dash fall back to "RE".
            string newNum = await db.GetNextInvoiceNumberAsync(ExtractPrefix(origInvoice.RechnungsNummer));

            // Empfaenger fuer die Gutschrift: bei Mehrrechnungsempfaenger den AZ-Empfaenger verwenden
            string stornoRecipient = origInvoice.EmpfaengerAnschrift;
            // With no patient, the original's recipient address is kept. Otherwise a set
            // alternative recipient takes precedence over an address built from the patient's own
            // fields.
            if (currentPatient != null)
            {
                if (currentPatient.HasAlternativeInvoiceRecipient && !string.IsNullOrWhiteSpace(currentPatient.AlternativeInvoiceRecipient))
                {
                    stornoRecipient = currentPatient.AlternativeInvoiceRecipient;
                }
                else
                {
                    // Each non-blank part becomes its own line: company, then name, then street,
                    // then postcode and city, then the country in upper case. If every part is
                    // blank, the list stays empty and the original's address is kept.
                    var plist = new List<string>();
                    if (!string.IsNullOrWhiteSpace(currentPatient.Firma)) plist.Add(currentPatient.Firma);
                    string fullName = (currentPatient.Vorname + " " + currentPatient.Nachname).Trim();
                    if (!string.IsNullOrWhiteSpace(fullName)) plist.Add(fullName);
                    string street = (currentPatient.Strasse + " " + currentPatient.Hausnummer).Trim();
                    if (!string.IsNullOrWhiteSpace(street)) plist.Add(street);
                    string cityLine = (currentPatient.PLZ + " " + currentPatient.Ort).Trim();
                    if (!string.IsNullOrWhiteSpace(cityLine)) plist.Add(cityLine);
                    if (!string.IsNullOrWhiteSpace(currentPatient.Land)) plist.Add(currentPatient.Land.ToUpper());
                    if (plist.Count > 0) stornoRecipient = string.Join("\n", plist);
                }
            }

            // The invoice date is today, but BehandlungsDatum stays the original's. Payment fields
            // start at zero and null here, and ApplyRefundFields fills them in afterwards.
            var stornoInvoice = new InvoiceEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = origInvoice.PatientId,
                LocationId = origInvoice.LocationId ?? string.Empty,
                RechnungsNummer = newNum,
                RechnungsDatum = DateTime.Today,
                BehandlungsDatum = origInvoice.BehandlungsDatum,
                Zahlart = "Storno",
                // §14 UStG: Berichtigung ueber die Kosten-/Steuergruppen der Original-
                // Rechnung (nicht nur den Gesamtwert). Vorzeichen sind negativ.
                SummeNetto = -remainingNetto,
                SummeMwSt = -remainingMwSt,
                SummeBrutto = -remainingBrutto,
                BetragBezahlt = 0m,
                ZahlungsDatum = null,
                IsCanceled = false,
                CancellationReason = priorCreditedBrutto > 0
                    ? $"Gegenbuchung (Restbetrag nach bereits erfolgten Teilgutschriften über {priorCreditedBrutto:N2} €) zu {origInvoice.RechnungsNummer}.\nGrund: {reason}"
                    : $"Gegenbuchung zu {origInvoice.RechnungsNummer}.\nGrund: {reason}",
                StornoReferenceId = origInvoice.Id,
                EmpfaengerAnschrift = stornoRecipient,
                LeistungsempfaengerName = origInvoice.LeistungsempfaengerName,
                RabattWert = origInvoice.RabattWert,
                IsRabattProzent = origInvoice.IsRabattProzent,
                IsB2b = origInvoice.IsB2b,
                ProfilId = origInvoice.ProfilId,
                UmsatzsteuerBefreiung = origInvoice.UmsatzsteuerBefreiung,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            };

            List<InvoiceItemEntity> stornoItems;
            // After earlier partial credits, reversing every item would credit more than is left.
            // So a single line with Menge -1 and the remaining netto as its price is used instead.
            // Its Ziffer is taken from the first original item, or is empty when there are no
            // items.
            if (priorCreditedBrutto > 0)
            {
                // Eine einzige Korrekturposition ueber den verbleibenden Betrag (Nettowert).
                stornoItems = new List<InvoiceItemEntity>
                {
                    new InvoiceItemEntity
                    {
                        InvoiceId = stornoInvoice.Id,
                        Ziffer = origItems.FirstOrDefault()?.Ziffer ?? string.Empty,
                        LeistungText = $"STORNO: Verbleibender Betrag zu {origInvoice.RechnungsNummer} (nach Teilgutschrift über {priorCreditedBrutto:N2} €)",
                        Menge = -1m,
                        Einzelpreis = Math.Abs(remainingNetto),
                        Faktor = 1m
                    }
                };
            }
            else
            {
                // Without earlier credits, every original item is mirrored with its quantity
                // negated. The "STORNO:" prefix is added only when it is not already there
                // (case-insensitive), so text is never prefixed twice. A null text becomes just
                // "STORNO: ".
                stornoItems = origItems.Select(i => new InvoiceItemEntity
                {
                    InvoiceId = stornoInvoice.Id,
                    Ziffer = i.Ziffer,
                    LeistungText = (i.LeistungText ?? string.Empty).StartsWith("STORNO:", StringComparison.OrdinalIgnoreCase)
                        ? i.LeistungText
                        : $"STORNO: {i.LeistungText}",
                    Menge = -i.Menge,
                    Einzelpreis = i.Einzelpreis,
                    Faktor = i.Faktor
                }).ToList();
            }

            // This must run before the save. It copies the tax snapshot, sets the refund amount
            // and date, and may append a repayment note to CancellationReason.
            ApplyRefundFields(stornoInvoice, origInvoice, priorCashRefunded);

            // The returned invoice and items are the same objects that were passed to
            // SaveInvoiceAsync.
            await db.SaveInvoiceAsync(stornoInvoice, stornoItems);
            return (stornoInvoice, stornoItems);
        }

        /// <summary>Die Rechnung angezahlt aber noch nicht beglichen (nicht storniert)? -> Rueckerstattung noetig.</summary>
        public static bool IsPartiallyPaid(InvoiceEntity i)
            => !i.ZahlungsDatum.HasValue && i.BetragBezahlt > 0 && i.BetragBezahlt < i.SummeBrutto;

        /// <summary>
        /// Erzeugt das passende StornoWindow (Rueckerstattung anteilig vor, volle Storno-Variante sonst).
        /// </summary>
        public static StornoWindow CreateWindow(InvoiceEntity i)
        {
            // The partial-payment window gets the amount already paid and the open rest.
            // IsPartiallyPaid is true only when there is no payment date and 0 < BetragBezahlt <
            // SummeBrutto. Example: brutto 120.00 with 50.00 paid gives StornoWindow(number,
            // 50.00, 70.00).
            if (IsPartiallyPaid(i))
                return new StornoWindow(i.RechnungsNummer, i.BetragBezahlt, i.SummeBrutto - i.BetragBezahlt);
            return new StornoWindow(i.RechnungsNummer);
        }

        /// <summary>
        /// Setzt die Rueckerstattungs-Vorzeichenfelder (negative BetragBezahlt/Skonto) auf
        /// eine Gutschriftsrechnung – vollstaendig oder anteilig nach dem bereits gezahlten
        /// Betrag. Wird von CreateStornoInvoiceAsync und ViewInvoicesViewModel genutzt.
        /// </summary>
        /// <param name="priorCashRefunded">
        /// In einer vorherigen Teilgutschrift der Original-Rechnung bereits an den Patienten
        /// zurueckerstatteter Betrag (wird vom anteilig gutgeschriebenen Rueckerstattungsteil
        /// abgezogen, damit nicht noch einmal erstattet wird).
        /// </param>
        public static void ApplyRefundFields(InvoiceEntity storno, InvoiceEntity original, decimal priorCashRefunded = 0m)
        {
            // Die Gutschrift entstand spaeter als die Originalrechnung; ihr muss der
            // damalige MwSt.-Satz des Originalbelegs zugeordnet bleiben (ForDate-Aufloesung).
            // Der Mapper persistiert das Snapshot-Feld NICHT – es haengt sonst immer am
            // heutigen (Abrechnungs-)Satz, und die GoBD-Verifikation wuerde eine gerade
            // ausgestellte Gutschrift nach einem zwischenzeitlichen Satzwechsel als defekt
            // melden (GobdSnapshotHelper.Verify). Einziges sauberes Muster: CopySnapshot +
            // Speichern im selben Lauf (Vorbild ViewInvoicesViewModel.CreateCorrectionAsync).
            Helpers.InvoiceSnapshotHelper.CopySnapshot(storno, original);

            // The credit paths in this class raise BetragBezahlt together with
            // AddCreditSettlement. Subtracting the credited amount therefore leaves the part of
            // BetragBezahlt that came from actual payments.
            decimal creditedAmount = original.GetCreditedAmount();
            decimal effectivePaid = Math.Max(0m, original.BetragBezahlt - creditedAmount);

            if (original.ZahlungsDatum.HasValue)
            {
                // A payment date with BetragBezahlt 0 and no credit settlements is read as fully
                // paid. Example: brutto 80.00 with 20.00 refunded by an earlier credit gives
                // effectivePaid 60.00 and BetragBezahlt -60.00 on the credit.
                if (original.BetragBezahlt == 0 && creditedAmount == 0)
                    effectivePaid = original.SummeBrutto; // Muster: BetragBezahlt = 0 UND ZahlungsDatum gesetzt = voll bezahlt

                // Bereits an den Patienten zurueckerstattet?
                effectivePaid = Math.Max(0m, effectivePaid - priorCashRefunded);

                storno.BetragBezahlt = -effectivePaid;
                // The credit gets today's payment date only when some money is to be returned. A
                // zero refund leaves the date null.
                storno.ZahlungsDatum = effectivePaid > 0 ? DateTime.Today : (DateTime?)null;
            }
            else if (IsPartiallyPaid(original) && effectivePaid > 0)
            {
                // Partially paid originals without a payment date take this branch. Example:
                // brutto 100.00, 40.00 paid, no earlier refund gives BetragBezahlt -40.00 and a
                // note that 40.00 must be repaid.
                effectivePaid = Math.Max(0m, effectivePaid - priorCashRefunded);
                storno.BetragBezahlt = -effectivePaid;
                storno.ZahlungsDatum = effectivePaid > 0 ? DateTime.Today : (DateTime?)null;
                if (effectivePaid > 0)
                    storno.CancellationReason += $"\nBereits geleistete Zahlung: {effectivePaid:N2} € – Rückzahlung an den Patienten erforderlich.";
            }
            else
            {
                // Nothing effectively paid, so the credit records no payment at all.
                storno.BetragBezahlt = 0m;
                storno.ZahlungsDatum = null;
            }
        }


        // ---------------------------------------------------------
        // PARTIELLE GUTSCHRIFT FUER EINZELNE KURS-TERMINE (§14 UStG)
        // Bei Absage einzelner Termine eines bereits (vollstaendig oder teilweise) in Rechnung
        // gestellten Kurses kann der abgesagte Anteil ganz oder anteilig gutgeschrieben werden.
        // ---------------------------------------------------------
        public static async Task<CoursePartialCreditResult> CreateCoursePartialCreditNoteAsync(
            IDatabaseService db, InvoiceEntity orig, decimal desiredCreditBrutto, string courseTitle, string cancelledSessionSummary, string reason)
        {
            // The result is returned unfilled whenever nothing is created. Its fields are set only
            // at the end, after the credit has been saved.
            var res = new CoursePartialCreditResult();
            // Credits are not issued against canceled or held-back invoices, nor against credit
            // invoices themselves.
            if (db == null || orig == null || orig.IsCanceled || orig.IsZurueckgehalten || orig.Zahlart == "Storno")
                return res;

            // Bereits gutgeschriebenen Anteil aus VORHERIGEN Rechnungen abziehen (keine Doppelgutschrift)
            var patientInvoices = !string.IsNullOrWhiteSpace(orig.PatientId)
                ? await db.GetInvoicesForPatientAsync(orig.PatientId)
                : new List<InvoiceEntity>();
            var priorStornos = patientInvoices
                .Where(i => i.StornoReferenceId == orig.Id && i.Zahlart == "Storno")
                .ToList();
            decimal alreadyCredited = priorStornos.Sum(c => Math.Abs(c.SummeBrutto));
            // What can still be credited is the original brutto minus the absolute brutto of every
            // earlier credit, floored at zero.
            decimal remaining = Math.Max(0m, orig.SummeBrutto - alreadyCredited);

            // Gutschriftsbetrag auf verbleibenden Betrag begrenzen
            decimal creditBrutto = Math.Min(remaining, Math.Max(0m, Math.Round(desiredCreditBrutto, 2, MidpointRounding.AwayFromZero)));
            // The requested amount is rounded to cents (midpoint away from zero), negative values
            // become zero, and the result is capped at what remains. Example: 45.555 requested
            // with 40.00 remaining gives 40.00. A result of zero creates nothing.
            if (creditBrutto <= 0)
                return res;

            // Anteiliger Netto-/MwSt.-Anteil (bezogen auf den Brutto-Wert der Originalrechnung)
            decimal creditRatio = orig.SummeBrutto > 0 ? creditBrutto / orig.SummeBrutto : 0m;
            // The VAT is the original's VAT share scaled by the credit ratio, and netto is what is
            // left, so netto plus VAT always equals the credit brutto. Example: original 119.00
            // brutto with 19.00 VAT and a credit of 59.50 gives ratio 0.5, VAT 9.50 and netto
            // 50.00.
            decimal creditMwSt = Math.Round(orig.SummeMwSt * creditRatio, 2, MidpointRounding.AwayFromZero);
            decimal creditNetto = creditBrutto - creditMwSt;

            // Bereits an diesen Teilgutschriften "gutgeschrieben" (offene Forderung reduziert) + schon bezahlter Betrag
            decimal creditedAmount = orig.GetCreditedAmount();
            // Cash actually paid on the original, using the same full-payment pattern as
            // ApplyRefundFields (payment date set, zero paid, no credit settlements).
            decimal effectivePaid = orig.ZahlungsDatum.HasValue && orig.BetragBezahlt == 0 && creditedAmount == 0
                ? orig.SummeBrutto
                : Math.Max(0m, orig.BetragBezahlt - creditedAmount);
            decimal alreadyRefunded = priorStornos
                .Where(c => c.ZahlungsDatum.HasValue && c.BetragBezahlt < 0)
                .Sum(c => Math.Abs(c.BetragBezahlt));
            // Payment still available for refunds after the cash that earlier credits already
            // returned.
            decimal availableRefund = Math.Max(0m, effectivePaid - alreadyRefunded);
            // What the patient would still owe on the original after all credits, including this
            // one.
            decimal unpaidAmount = Math.Max(0m, orig.SummeBrutto - (alreadyCredited + creditBrutto));

            // Erstattungsbetrag = Min(Gutschriftsbetrag, verfuegbare Zahlung - offene Forderung)
            decimal refundToCustomer = Math.Max(0m, Math.Min(creditBrutto, availableRefund - unpaidAmount));
            // Only payment that exceeds the remaining debt is refunded, and the rest of the credit
            // reduces the open claim. Example: brutto 100.00, 70.00 paid, credit 40.00 gives
            // unpaid 60.00 and refund min(40.00, 70.00 - 60.00) = 10.00, so 30.00 is forgiven from
            // the open amount.
            decimal forgivenFromOpen = Math.Max(0m, creditBrutto - refundToCustomer);

            // New number in the original's prefix series, as in the full cancellation.
            string number = await db.GetNextInvoiceNumberAsync(ExtractPrefix(orig.RechnungsNummer));

            // The items are needed only to save the original again if it is changed below.
            var origItems = await db.GetInvoiceItemsAsync(orig.Id);

            // The reason states either the refund amount or the reduction of the open amount,
            // depending on whether money goes back to the patient.
            string reasonText = refundToCustomer > 0
                ? $"Gutschrift (Teilerstattung) zu Beleg {orig.RechnungsNummer} ({courseTitle}: {cancelledSessionSummary}). Rückerstattungsbetrag: {refundToCustomer:N2} €."
                : $"Gutschrift (anteilig) zu Beleg {orig.RechnungsNummer} ({courseTitle}: {cancelledSessionSummary}). Der offene Rechnungsbetrag wurde um {creditBrutto:N2} € reduziert.";
            if (!string.IsNullOrWhiteSpace(reason))
                reasonText += $"\nGrund: {reason}";

            // A refund is recorded directly on the credit as a negative BetragBezahlt with today's
            // payment date. Without a refund the credit stays unpaid.
            var credit = new InvoiceEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = orig.PatientId,
                LocationId = orig.LocationId ?? string.Empty,
                RechnungsNummer = number,
                RechnungsDatum = DateTime.Today,
                BehandlungsDatum = orig.BehandlungsDatum,
                Zahlart = "Storno",
                SummeNetto = -creditNetto,
                SummeMwSt = -creditMwSt,
                SummeBrutto = -creditBrutto,
                BetragBezahlt = refundToCustomer > 0 ? -refundToCustomer : 0m,
                ZahlungsDatum = refundToCustomer > 0 ? DateTime.Today : (DateTime?)null,
                IsCanceled = false,
                StornoReferenceId = orig.Id,
                CancellationReason = reasonText,
                EmpfaengerAnschrift = orig.EmpfaengerAnschrift,
                LeistungsempfaengerName = orig.LeistungsempfaengerName,
                IsB2b = orig.IsB2b,
                ProfilId = orig.ProfilId,
                UmsatzsteuerBefreiung = orig.UmsatzsteuerBefreiung,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            };
            // Steuer-Snapshot VOR SaveInvoiceAsync (Speichern speichert den Snapshot-Wert,
            // der Mapper persistiert das Feld aber nicht – s. ApplyRefundFields).
            Helpers.InvoiceSnapshotHelper.CopySnapshot(credit, orig);

            // One "GS" line carries the credit's netto with Menge -1, so the line total matches
            // SummeNetto.
            var creditItems = new List<InvoiceItemEntity>
            {
                new InvoiceItemEntity
                {
                    InvoiceId = credit.Id,
                    Ziffer = "GS",
                    LeistungText = $"GUTSCHRIFT: Anteilige Korrektur zu {orig.RechnungsNummer} ({courseTitle} – {cancelledSessionSummary})",
                    Menge = -1m,
                    Einzelpreis = Math.Abs(creditNetto),
                    Faktor = 1m
                }
            };

            // The credit is saved before the original is changed.
            await db.SaveInvoiceAsync(credit, creditItems);

            // Originalrechnung anteilig ausbuchen: der nicht erstattete Gutschriftsanteil reduziert die offene Forderung.
            if (forgivenFromOpen > 0)
            {
                // The forgiven part is recorded as a credit settlement and added to BetragBezahlt,
                // capped at brutto. In the example, 70.00 + 30.00 = 100.00 settles the original,
                // so it gets a payment date if it had none and its dunning is ended.
                orig.AddCreditSettlement(forgivenFromOpen);
                orig.BetragBezahlt = Math.Min(orig.SummeBrutto, orig.BetragBezahlt + forgivenFromOpen);
                if (orig.BetragBezahlt >= orig.SummeBrutto)
                {
                    orig.ZahlungsDatum ??= DateTime.Today;
                    orig.IsMahngebuehrErlassen = true; // Mahnkette beenden
                }
                orig.ModifiedAt = DateTime.Now;
                await db.SaveInvoiceAsync(orig, origItems);
            }

            res.Created = true;
            res.CreditInvoice = credit;
            res.CreditItems = creditItems;
            res.CreditedBrutto = creditBrutto;
            res.ForgivenFromOpenAmount = forgivenFromOpen;
            res.RefundToCustomerAmount = refundToCustomer;
            // What is still open on the original after this credit. It is 0.00 in the example
            // above.
            res.RemainingOpenAfter = Math.Max(0m, orig.SummeBrutto - orig.BetragBezahlt);
            return res;
        }

        /// <summary>
        /// Legt in der To-Do-Liste eine pro Patient verknuepfte Erinnerung an (Rueckerstattung
        /// erforderlich) und zeigt den Hinweis an. Verwendung: Rueckerstattung eines
        /// abgesagten Kurstermins.
        /// </summary>
        public static async Task CreateRefundTodosAndShowNoticeAsync(
            IDatabaseService db,
            string courseTitle,
            string contextSummary,
            IReadOnlyList<CourseRefundTodoItem> refundItems)
        {
            // Nothing happens for a missing database or list, and no dialog is shown.
            if (db == null || refundItems == null)
                return;

            // Null entries and entries with zero or negative refunds are dropped. If none are
            // left, no to-do and no dialog is created.
            var valid = refundItems.Where(x => x != null && x.RefundAmount > 0m).ToList();
            if (valid.Count == 0)
                return;

            foreach (var t in valid)
            {
                // A blank name is replaced by "Kursteilnehmer" in the to-do. The dialog list below
                // uses the name as given.
                var pname = string.IsNullOrWhiteSpace(t.ParticipantName) ? "Kursteilnehmer" : t.ParticipantName.Trim();
                var invNr = string.IsNullOrWhiteSpace(t.InvoiceNumber) ? "" : $", Beleg {t.InvoiceNumber}";
                // One to-do per refund, due three days from today, linked to the patient or to an
                // empty id.
                var todo = new TodoEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    TaskName = $"Kurs-Erstattung: {t.RefundAmount:N2} € an {pname} zurücküberweisen ({courseTitle} – {contextSummary}{invNr})",
                    IsCompleted = false,
                    DueDate = DateTime.Today.AddDays(3),
                    PatientId = t.PatientId ?? string.Empty,
                    PatientName = pname,
                    ModifiedAt = DateTime.Now
                };
                // To-dos are saved one by one, so a failure partway through leaves the earlier
                // ones saved.
                await db.SaveTodoAsync(todo);
            }

            try
            {
                // The to-do and dashboard views are reloaded only when they are registered. Any
                // exception here is ignored, so the notice below is still shown.
                var todosVm = App.Services?.GetService<TodosViewModel>();
                if (todosVm != null) await todosVm.LoadDataAsync();
            }
            catch { }

            try
            {
                var dashVm = App.Services?.GetService<DashboardViewModel>();
                if (dashVm != null) await dashVm.LoadDataAsync();
            }
            catch { }

            // One bullet per refund, with the invoice number added only when there is one.
            string details = string.Join("\n", valid.Select(v =>
                $"• {v.ParticipantName}: {v.RefundAmount:N2} €" +
                (!string.IsNullOrWhiteSpace(v.InvoiceNumber) ? $" (Rechnung {v.InvoiceNumber})" : "")));
            decimal sum = valid.Sum(v => v.RefundAmount);
            // The dialog shows the total refund and switches between singular and plural wording
            // by the number of to-dos created.
            AppDialog.Show(
                $"Bei der Kurs-Korrektur ({courseTitle} – {contextSummary}) wurden bereits bezahlte Beträge gutgeschrieben/storniert.\n\n" +
                $"Folgende Beträge müssen an die Teilnehmer zurücküberwiesen werden (Gesamt: {sum:N2} €):\n\n{details}\n\n" +
                $"✅ Zur Erinnerung {(valid.Count == 1 ? "wurde automatisch ein To-Do" : $"wurden automatisch {valid.Count} To-Dos")} unter „Aufgaben“ angelegt.",
                "Rückerstattung erforderlich (To-Do angelegt)",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>Ermittelt den Rechnungsnummern-Praefix (alles vor dem ersten '-'), ohne 'ENTWURF'-Artefakte.</summary>
        public static string ExtractPrefix(string rechnungsNummer)
        {
            // The prefix is the part before the first dash, trimmed. Example: "AB-0042" gives
            // "AB". "ENTWURF-7", a blank prefix, or a number without a dash all give "RE".
            if (!string.IsNullOrWhiteSpace(rechnungsNummer) && rechnungsNummer.Contains('-'))
            {
                string pref = rechnungsNummer.Split('-')[0].Trim();
                if (!string.IsNullOrWhiteSpace(pref) && !pref.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                    return pref;
            }
            return "RE";
        }


        /// <summary>Hebt eine versehentliche Storno-Markierung (und damit auch die Abrechnung) fuer alle Termine auf, die
        /// an den Daten der ursprunglich stornierten Rechnung stattgefunden haben – ohne zeitauswahl-Grenze.</summary>
        private static async Task UnlockMatchingAppointmentsAsync(IDatabaseService db, InvoiceEntity orig, IReadOnlyList<InvoiceItemEntity> origItems = null)
        {
            // Without a patient id there are no appointments to match, so nothing is done.
            if (db == null || orig == null || string.IsNullOrWhiteSpace(orig.PatientId)) return;
            try
            {
                // The invoice's own treatment date is always a candidate, even when no item text
                // contains a date.
                var candidateDates = new HashSet<DateTime> { orig.BehandlungsDatum.Date };
                if (origItems != null)
                {
                    foreach (var it in origItems)
                    {
                        // Only items with Ziffer "TERMIN" or a single space are searched. The
                        // first date written as dd.MM.yyyy in their text is added as a candidate.
                        if (it.Ziffer == "TERMIN" || it.Ziffer == " ")
                        {
                            if (!string.IsNullOrWhiteSpace(it.LeistungText))
                            {
                                var m = System.Text.RegularExpressions.Regex.Match(it.LeistungText, @"\b(\d{2}\.\d{2}\.\d{4})\b");
                                if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                                    candidateDates.Add(d.Date);
                            }
                        }
                    }
                }
                // All of the patient's appointments are loaded, with no time-range limit.
                var appts = await db.GetAppointmentsForPatientAsync(orig.PatientId);
                if (appts == null || appts.Count == 0) return;
                // Only billed appointments whose start date matches a candidate are reset and
                // saved one by one. An exception stops the loop silently, and the appointments
                // saved before it stay unlocked.
                foreach (var a in appts.Where(a => a.IsAbgerechnet && candidateDates.Contains(a.StartTime.Date)))
                {
                    a.IsAbgerechnet = false;
                    a.ModifiedAt = DateTime.Now;
                    await db.SaveAppointmentAsync(a);
                }
            }
            catch { }
        }

        /// <summary>Erstellt eine Korrektur-Gutschrift NUR ueber den offenen Restbetrag und erlässt die Restforderung. Bezahlt markiert (bereits geleistete Zahlung verrechnet).</summary>
        public static async Task<InvoiceEntity> CreateCreditNoteAsync(IDatabaseService db, InvoiceEntity orig, string reason)
        {
            // The credit covers only the unpaid rest. Example: brutto 119.00 with VAT 19.00 and
            // 59.50 paid gives open 59.50 and ratio 0.5. A zero brutto gives ratio 0.
            decimal paid = orig.BetragBezahlt;
            decimal open = orig.SummeBrutto - paid;
            decimal ratio = orig.SummeBrutto != 0 ? open / orig.SummeBrutto : 0m;

            // New number in the original's prefix series.
            string number = await db.GetNextInvoiceNumberAsync(ExtractPrefix(orig.RechnungsNummer));
            var items = await db.GetInvoiceItemsAsync(orig.Id);

            // The open rest is waived rather than refunded, so the credit carries no payment
            // amount and no payment date.
            var credit = new InvoiceEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = orig.PatientId,
                LocationId = orig.LocationId ?? string.Empty,
                RechnungsNummer = number,
                RechnungsDatum = DateTime.Today,
                BehandlungsDatum = orig.BehandlungsDatum,
                Zahlart = "Storno",
                SummeBrutto = -open,
                SummeMwSt = -Math.Round(orig.SummeMwSt * ratio, 2, MidpointRounding.AwayFromZero),
                BetragBezahlt = 0m,
                ZahlungsDatum = null,
                IsCanceled = false,
                StornoReferenceId = orig.Id,
                CancellationReason = $"Gutschrift zu Beleg {orig.RechnungsNummer}. Offener Restbetrag {open:N2} € wurde erlassen; die Rechnung gilt in Höhe der bereits erhaltenen Zahlung(en) von {paid:N2} € als erbracht." +
                    (string.IsNullOrWhiteSpace(reason) ? "" : $"\nGrund: {reason}"),
                EmpfaengerAnschrift = orig.EmpfaengerAnschrift,
                LeistungsempfaengerName = orig.LeistungsempfaengerName,
                IsB2b = orig.IsB2b,
                ProfilId = orig.ProfilId,
                UmsatzsteuerBefreiung = orig.UmsatzsteuerBefreiung
            };
            // Die Gutschrift entstand spaeter als die Originalrechnung; ihr muss der
            // damalige MwSt.-Satz des Originalbelegs zugeordnet bleiben.
            // WICHTIG: SummeNetto setzen VOR SaveInvoiceAsync - der Mapper uebernimmt den
            // gesetzten Wert unveraendert.
            Helpers.InvoiceSnapshotHelper.CopySnapshot(credit, orig);
            // Netto is worked out after the snapshot copy, as brutto minus VAT. Continuing the
            // example, -59.50 - (-9.50) = -50.00.
            credit.SummeNetto = credit.SummeBrutto - credit.SummeMwSt;

            // The single "GS" line carries the credit's netto as a positive price with Menge -1.
            var credItems = new List<InvoiceItemEntity>
            {
                new InvoiceItemEntity
                {
                    InvoiceId = credit.Id,
                    Ziffer = "GS",
                    LeistungText = $"GUTSCHRIFT: Erlass des offenen Restbetrags zu {orig.RechnungsNummer}",
                    Menge = -1m,
                    Einzelpreis = Math.Abs(credit.SummeNetto),
                    Faktor = 1m
                }
            };

            // The credit is saved before the original is settled.
            await db.SaveInvoiceAsync(credit, credItems);

            // The waived rest is recorded as a credit settlement, and the original is set to fully
            // paid as of today with its dunning ended.
            orig.AddCreditSettlement(open);
            orig.BetragBezahlt = orig.SummeBrutto; // Restforderung gilt durch die Gutschrift als ausgeglichen
            orig.ZahlungsDatum = DateTime.Today;
            orig.IsMahngebuehrErlassen = true; // Mahnkette beenden
            // VOLLSTAENDIGER Erlass durch Gutschrift (bereits bezahlt): Originalbeleg
            // bleibt storniert (kein automatisches Ersatzbeleg), Mahnkette ist beendet.
            orig.IsCanceled = true;
            // The reason is appended only when one is given.
            orig.CancellationReason = string.IsNullOrWhiteSpace(reason)
                ? "Restbetrag durch Gutschrift erlassen"
                : "Restbetrag durch Gutschrift erlassen: " + reason;
            orig.ModifiedAt = DateTime.Now;
            // The original is saved with its unchanged items.
            await db.SaveInvoiceAsync(orig, items);

            // Unlocking comes after the save, and its failures are ignored, so they cannot undo
            // the settlement.
            await UnlockMatchingAppointmentsAsync(db, orig, items);

            return credit;
        }
    }
}
