/*
 * Builds and prefills invoices for the invoices page. It merges a patient's held drafts into
 * combined invoices, adds appointment date rows to the open invoice, and starts new invoices from
 * a patient, an appointment or a calendar entry. CreateSammelrechnungAsync has a window split the
 * drafts into batches. For each batch it starts a new invoice, copies date, diagnosis, position
 * and discount rows from each draft, saves the result as held and then deletes the drafts. The
 * prepare methods reload data when the patient cache lacks the patient, create a new invoice,
 * select the patient, then set the treatment date and an extra text line with a tax-dependent date
 * prefix. Every row built here gets AttachItemListeners before it is added to CurrentInvoiceItems.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class InvoicesViewModel : ObservableObject
{
    /// <summary>
    /// Only the PatientId and ProfilId of the given draft matter, because every held draft sharing
    /// both values is merged. Nothing happens if CanSaveData is false or the draft is null.
    /// </summary>
    [RelayCommand]
    private async Task CreateSammelrechnungAsync(InvoiceEntity? draft)
    {
        if (!CanSaveData()) return;
        if (draft is null) return;

        // Drafts are sorted by treatment day, then by creation time, so the combined invoice lists
        // visits chronologically and two drafts from the same day keep their creation order.
        var draftsToConvert = HeldInvoices
            .Where(i => i.PatientId == draft.PatientId && i.ProfilId == draft.ProfilId)
            .OrderBy(i => i.BehandlungsDatum.Date)
            .ThenBy(i => i.CreatedAt)
            .ToList();

        if (!draftsToConvert.Any())
            return;

        var patient = _allPatients.FirstOrDefault(p => p.Id == draft.PatientId);
        // Falls back to the first available profile when the draft's profile is not listed. If no
        // profile exists at all, the tax mode comes from the practice settings.
        var targetProfile = AvailableProfiles.FirstOrDefault(p => p.Id == draft.ProfilId)
            ?? AvailableProfiles.FirstOrDefault();
        var profileTaxMode = targetProfile?.UmsatzsteuerBefreiung ?? GetPraxisSettings().UmsatzsteuerBefreiung;

        // The window receives the sorted drafts and the profile's tax mode and returns batches,
        // each with its own drafts and tax mode. A null or empty result ends the command before
        // anything is created.
        var batches = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.ResolveDraftBatches(
            Application.Current?.MainWindow,
            draftsToConvert,
            profileTaxMode);

        if (batches == null || !batches.Any())
            return;

        foreach (var batch in batches)
        {
            var batchDrafts = batch.Invoices;
            if (!batchDrafts.Any())
                continue;

            // Each batch becomes its own new invoice, so patient, search text and address are set
            // again after every CreateNewInvoiceAsync.
            await CreateNewInvoiceAsync();
            SelectedPatient = patient;
            SearchPatientText = patient?.DisplayName ?? "";
            UpdateAnzeigeAnschrift();

            // _isLoadingDraft is raised while profile and tax mode are set, and the finally block
            // restores the earlier value even if a setter throws.
            var wasLoadingDraft = _isLoadingDraft;
            _isLoadingDraft = true;
            try
            {
                SelectedProfile = targetProfile;
                // "MAIN" is stored as the profile id when no profile is selected.
                SelectedInvoice!.ProfilId = SelectedProfile?.Id ?? "MAIN";
                // The batch's tax mode, not the profile's, decides the invoice's exemption and
                // whether ApplyVat is set.
                SelectedInvoice.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(batch.UmsatzsteuerBefreiung);
                ApplyVat = IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung);
                OnPropertyChanged(nameof(SelectedTaxMode));
            }
            finally
            {
                _isLoadingDraft = wasLoadingDraft;
            }

            OnPropertyChanged(nameof(SelectedInvoice));

            // The date header prefix is computed once per batch from the invoice's tax mode, with
            // 0m as the second argument.
            var datePrefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(SelectedInvoice.UmsatzsteuerBefreiung, 0m);
            // Clearing removes any rows the fresh invoice started with, so only rows copied from
            // the drafts remain.
            CurrentInvoiceItems.Clear();

            foreach (var d in batchDrafts)
            {
                var items = await _databaseService.GetInvoiceItemsAsync(d.Id);

                // When the draft's diagnosis is blank or just reads "Sammelrechnung", it is
                // recovered from the draft's two-space diagnosis row. A leading "Diagnose(n):"
                // label is stripped so the label is not doubled when the row is rebuilt below.
                var diag = (d.Diagnose ?? "").Trim();
                if (string.IsNullOrWhiteSpace(diag) || diag.Equals("Sammelrechnung", StringComparison.OrdinalIgnoreCase))
                {
                    var diagItem = items.FirstOrDefault(x => x.Ziffer == "  " && !string.IsNullOrWhiteSpace(x.LeistungText));
                    if (diagItem != null)
                        diag = diagItem.LeistungText.StartsWith("Diagnose(n):", StringComparison.OrdinalIgnoreCase)
                            ? diagItem.LeistungText.Substring("Diagnose(n):".Length).Trim()
                            : diagItem.LeistungText.Trim();
                }

                // Each draft opens with a TERMIN row: the prefix followed by the draft's treatment
                // date as dd.MM.yyyy.
                var terminItem = new InvoiceItemEntity
                {
                    Ziffer = "TERMIN",
                    LeistungText = $"{datePrefix} {d.BehandlungsDatum:dd.MM.yyyy}"
                };
                AttachItemListeners(terminItem);
                CurrentInvoiceItems.Add(terminItem);

                // A diagnosis row is added only when a real diagnosis remains after the recovery
                // above.
                if (!string.IsNullOrWhiteSpace(diag) && !diag.Equals("Sammelrechnung", StringComparison.OrdinalIgnoreCase))
                {
                    var diagItem = new InvoiceItemEntity
                    {
                        Ziffer = "  ",
                        LeistungText = $"Diagnose(n): {diag}"
                    };
                    AttachItemListeners(diagItem);
                    CurrentInvoiceItems.Add(diagItem);
                }

                // Only billable rows are copied. TERMIN rows, the one- and two-space marker rows,
                // RABATT rows and ADD_BUTTON rows are skipped, because date and diagnosis rows
                // were rebuilt above and discounts are handled next.
                var positionen = items.Where(x => x.Ziffer != "TERMIN" && x.Ziffer != " " && x.Ziffer != "  " && x.Ziffer != "RABATT" && x.Ziffer != "ADD_BUTTON").ToList();
                foreach (var pos in positionen)
                {
                    // Only number, text, quantity, factor and unit price are carried over into a
                    // new entity; no other field of the draft row is copied.
                    var newPos = new InvoiceItemEntity
                    {
                        Ziffer = pos.Ziffer,
                        LeistungText = pos.LeistungText,
                        Menge = pos.Menge,
                        Faktor = pos.Faktor,
                        Einzelpreis = pos.Einzelpreis
                    };
                    AttachItemListeners(newPos);
                    CurrentInvoiceItems.Add(newPos);
                }

                // A positive draft discount becomes one negative RABATT row. For example, rows of
                // 20.00×2 with factor 0 (treated as 1) = 40.00 and 15.50×1×1.5 = 23.25 give a sum
                // of 63.25. A 10 percent discount is then 6.325, rounded away from zero to 6.33,
                // so the row's Einzelpreis is -6.33. A fixed discount is only rounded to cents.
                if (d.RabattWert > 0)
                {
                    var sum = positionen.Sum(x => Math.Round(x.Einzelpreis * x.Menge * (x.Faktor == 0 ? 1 : x.Faktor), 2, MidpointRounding.AwayFromZero));
                    var val = d.IsRabattProzent
                        ? Math.Round(sum * (d.RabattWert / 100m), 2, MidpointRounding.AwayFromZero)
                        : Math.Round(d.RabattWert, 2, MidpointRounding.AwayFromZero);

                    var rabattItem = new InvoiceItemEntity
                    {
                        Ziffer = "RABATT",
                        LeistungText = $"Rabatt (aus Entwurf vom {d.BehandlungsDatum:dd.MM.yyyy})",
                        Menge = 1,
                        Faktor = 1,
                        Einzelpreis = -val
                    };
                    AttachItemListeners(rabattItem);
                    CurrentInvoiceItems.Add(rabattItem);
                }
                else
                {
                    // When the draft has no positive discount value, its stored RABATT rows are
                    // copied unchanged instead.
                    var originalRabattItems = items.Where(x => x.Ziffer == "RABATT");
                    foreach (var ri in originalRabattItems)
                    {
                        var newRi = new InvoiceItemEntity
                        {
                            Ziffer = ri.Ziffer,
                            LeistungText = ri.LeistungText,
                            Menge = ri.Menge,
                            Faktor = ri.Faktor,
                            Einzelpreis = ri.Einzelpreis
                        };
                        AttachItemListeners(newRi);
                        CurrentInvoiceItems.Add(newRi);
                    }
                }
            }

            // Totals are recalculated once, after all rows of the batch are in.
            CalculateTotal();

            // The combined invoice is itself saved as held, so it stays among the held invoices
            // instead of being finalized.
            SelectedInvoice.IsZurueckgehalten = true;
            await SaveInvoiceInternalAsync();

            // The drafts are deleted only after the combined invoice has been saved.
            foreach (var d in batchDrafts)
                await _databaseService.DeleteInvoiceAsync(d);
        }

        // Reloads once after all batches, so the lists show the new invoices and no longer show
        // the deleted drafts.
        await LoadDataAsync();
    }

    [RelayCommand]
    private void CloseSammelrechnung()
    {
        IsSammelrechnungOverlayVisible = false;
    }

    [RelayCommand]
    private async Task ApplySammelrechnungAsync()
    {
        // Adds one TERMIN row per selected unbilled appointment, after the rows already on the
        // invoice. Nothing is added and the overlay stays open when no appointment is selected.
        var selected = UnbilledAppointments.Where(a => a.IsSelected).ToList();
        if (!selected.Any()) return;

        // Datums-Prefix abhängig von der Steuerpflicht der Rechnung
        var prefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(
            SelectedInvoice?.UmsatzsteuerBefreiung,
            ApplyVat ? 1m : 0m
        );

        var groupedAppointments = selected.OrderBy(a => a.Appointment.StartTime).ToList();

        foreach (var app in groupedAppointments)
        {
            var newTerminItem = new InvoiceItemEntity
            {
                Ziffer = "TERMIN",
                LeistungText = $"{prefix} {app.Appointment.StartTime:dd.MM.yyyy}"
            };
            AttachItemListeners(newTerminItem);
            CurrentInvoiceItems.Add(newTerminItem);

            // Each appointment is recorded in _appliedAppointments next to its new row.
            _appliedAppointments.Add(app.Appointment);
        }

        IsSammelrechnungOverlayVisible = false;
        CalculateTotal();
        // Nothing here awaits real work; the completed task only satisfies the async command
        // signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts a new invoice for the given patient. If titelText is given without a date, ZusatzText
    /// shows today's date while BehandlungsDatum keeps the value the new invoice was created with.
    /// </summary>
    public async Task PrepareForPatientAsync(PatientEntity patient, DateTime? behandlungsDatum = null, string titelText = "")
    {
        if (patient == null) return;

        // The patient is stored in _pendingPreparedPatient before any await runs.
        _pendingPreparedPatient = patient;

        // Sicherstellen, dass Patient-Cache geladen ist
        if (!_allPatients.Any(p => p.Id == patient.Id))
        {
            await LoadDataAsync();
        }

        await CreateNewInvoiceInternalAsync();

        // Prefers the cached instance with the same Id and falls back to the object that was
        // passed in.
        var realPatient = _allPatients.FirstOrDefault(p => p.Id == patient.Id) ?? patient;
        SelectPreparedPatient(realPatient);

        if (SelectedInvoice != null)
        {
            if (behandlungsDatum.HasValue)
                SelectedInvoice.BehandlungsDatum = behandlungsDatum.Value.Date;

            if (!string.IsNullOrWhiteSpace(titelText))
            {
                var prefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(
                    SelectedInvoice.UmsatzsteuerBefreiung,
                    ApplyVat ? 1m : 0m
                );
                ZusatzText = $"{prefix} {behandlungsDatum ?? DateTime.Today:dd.MM.yyyy}: {titelText}";
            }
        }

        IsPatientPopupOpen = false;
    }

    // NEU v10.4.3: Routing-Überladung direkt von einem Termin in den Editor
    public async Task PrepareFromAppointmentAsync(AppointmentEntity appointment)
    {
        // Reloads when the appointment's patient is missing from the cache, or, when the
        // appointment has no patient id, only when the cache is empty.
        if (appointment == null) return;

        // Cache laden
        if (!string.IsNullOrWhiteSpace(appointment.PatientId) && !_allPatients.Any(p => p.Id == appointment.PatientId))
        {
            await LoadDataAsync();
        }
        else if (!_allPatients.Any())
        {
            await LoadDataAsync();
        }

        await CreateNewInvoiceInternalAsync();

        // If neither the cache nor the database knows the patient, no patient is selected, but the
        // invoice is still prepared and the appointment recorded.
        var realPatient = _allPatients.FirstOrDefault(p => p.Id == appointment.PatientId);
        if (realPatient == null && !string.IsNullOrWhiteSpace(appointment.PatientId))
        {
            // Fallback: direkt aus DB holen falls nicht in der Liste
            realPatient = await _databaseService.GetPatientAsync(appointment.PatientId);
        }

        if (realPatient != null)
        {
            SelectPreparedPatient(realPatient);
        }

        if (SelectedInvoice != null)
        {
            // Location billing may switch the profile before the treatment date and extra text are
            // set.
            await ApplyAppointmentLocationBillingAsync(appointment);
            SelectedInvoice.BehandlungsDatum = appointment.StartTime.Date;
            if (!string.IsNullOrWhiteSpace(appointment.Titel))
            {
                var prefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(SelectedInvoice.UmsatzsteuerBefreiung, ApplyVat ? 1m : 0m);
                ZusatzText = $"{prefix} {appointment.StartTime:dd.MM.yyyy}: {appointment.Titel}";
            }
        }

        _appliedAppointments.Add(appointment);
        IsPatientPopupOpen = false;
    }

    /// <summary>
    /// Looks up the appointment's location case-insensitively and records it on the invoice. The
    /// location's linked profile is used, or "MAIN" when none is linked, with an exact "MAIN" match
    /// as fallback. UpdateProfileAsync runs only when the profile actually changes. Snapshot
    /// address fields are overwritten only by non-blank location values, so a blank street keeps
    /// the existing snapshot.
    /// </summary>
    private async Task ApplyAppointmentLocationBillingAsync(AppointmentEntity appointment)
    {
        if (SelectedInvoice == null || appointment == null || string.IsNullOrWhiteSpace(appointment.LocationId))
            return;

        var settings = GetPraxisSettings();
        var loc = settings.Locations?.FirstOrDefault(l =>
            string.Equals(l.Id, appointment.LocationId, StringComparison.OrdinalIgnoreCase));
        if (loc == null)
            return;

        SelectedInvoice.LocationId = loc.Id;

        var targetProfId = string.IsNullOrWhiteSpace(loc.LinkedProfileId) ? "MAIN" : loc.LinkedProfileId;
        var targetProf = AvailableProfiles.FirstOrDefault(p =>
            string.Equals(p.Id, targetProfId, StringComparison.OrdinalIgnoreCase));
        targetProf ??= AvailableProfiles.FirstOrDefault(p => p.Id == "MAIN");

        if (targetProf != null)
        {
            if (SelectedProfile?.Id != targetProf.Id)
            {
                SelectedProfile = targetProf;
                await UpdateProfileAsync(targetProf);
            }
        }

        if (loc.UseLocationAddressOnInvoice)
        {
            if (!string.IsNullOrWhiteSpace(loc.Strasse))
                SelectedInvoice.Snapshot_Strasse = loc.Strasse;
            if (!string.IsNullOrWhiteSpace(loc.PlzOrt))
                SelectedInvoice.Snapshot_PlzOrt = loc.PlzOrt;
            if (!string.IsNullOrWhiteSpace(loc.Telefon))
                SelectedInvoice.Snapshot_Telefon = loc.Telefon;
        }
    }

    // NEU v10.5.6: Überladung für Kalender-Doppelklick-Routing
    public async Task PrepareFromAppointmentAsync(string patientIdOrName, DateTime behandlungsDatum, string titelText)
    {
        // Reloads when the cache is empty, or when the given text matches no cached patient by
        // exact Id or by case-insensitive name fragment.
        if (!_allPatients.Any() || (!string.IsNullOrWhiteSpace(patientIdOrName) && !_allPatients.Any(p => p.Id == patientIdOrName || p.DisplayName.Contains(patientIdOrName, StringComparison.OrdinalIgnoreCase))))
        {
            await LoadDataAsync();
        }

        await CreateNewInvoiceInternalAsync();

        if (!string.IsNullOrWhiteSpace(patientIdOrName))
        {
            // The first cached patient whose Id equals the text or whose name contains it wins, so
            // a name fragment resolves in cache order.
            var foundPatient = _allPatients.FirstOrDefault(p => p.Id == patientIdOrName || p.DisplayName.Contains(patientIdOrName, StringComparison.OrdinalIgnoreCase));
            if (foundPatient != null)
            {
                SelectPreparedPatient(foundPatient);

                // Passenden Termin aus DB suchen um die Pool-Leistung rechts zu selektieren
                var apps = await _databaseService.GetAppointmentsForPatientAsync(foundPatient.Id);
                // A match needs the same calendar day and an exactly equal title; only the first
                // such appointment is recorded and gets its location billing.
                var match = apps.FirstOrDefault(a => a.StartTime.Date == behandlungsDatum.Date && a.Titel == titelText);
                if (match != null)
                {
                    _appliedAppointments.Add(match);
                    await ApplyAppointmentLocationBillingAsync(match);
                }
            }
            else
            {
                // Falls kein exakter Patient, Such-Text vorbelegen
                SearchPatientText = patientIdOrName;
            }
        }

        if (SelectedInvoice != null)
        {
            // The date is set whether or not a patient was found.
            SelectedInvoice.BehandlungsDatum = behandlungsDatum.Date;
            if (!string.IsNullOrWhiteSpace(titelText))
            {
                var taxModePrefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(SelectedInvoice.UmsatzsteuerBefreiung, ApplyVat ? 1m : 0m);
                ZusatzText = $"{taxModePrefix} {behandlungsDatum:dd.MM.yyyy}: {titelText}";
            }
        }

        IsPatientPopupOpen = false;
    }

    // NEU v10.5.6: Position von außen direkt in die geteilte Tabelle einfügen
    public void AddExternalPosition(string ziffer, string leistungText, decimal einzelpreis, decimal menge, decimal faktor)
    {
        var newItem = new InvoiceItemEntity
        {
            Ziffer = ziffer ?? string.Empty,
            LeistungText = leistungText ?? string.Empty,
            Einzelpreis = einzelpreis,
            Menge = menge <= 0 ? 1 : menge,
            Faktor = faktor <= 0 ? 1 : faktor
        };

        AttachItemListeners(newItem);
        CurrentInvoiceItems.Add(newItem);
        CalculateTotal();
    }
}
