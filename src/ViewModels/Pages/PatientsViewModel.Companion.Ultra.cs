/*
 * Manages the selected patient's smartphone companion ("Begleiter") session: commands add and
 * remove plan items and diary check-in categories, extend or revoke access, open the share,
 * summary and help windows, and process files the patient uploaded. Most edit commands follow one
 * path. They validate input, call EnsureActiveBegleiterSessionExistsAsync so that
 * _currentBegleiterSession holds a server session, change that in-memory session, and then call
 * PushCurrentBegleiterChangesToServerAsync. That push rebuilds the payload from the session, sends
 * it through CompanionRemoteService.CreateOrUpdateAsync and applies the returned session to the
 * UI. SelectedPatient and _currentBegleiterSession are the shared state that every command reads
 * first. The upload commands download the file, hand it to the scan or archive logic, delete it on
 * the server and reload the companion data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Speichert die derzeit im Editor angezeigte Begleiter-Planversion direkt live auf den Server.
    /// </summary>
    private async Task PushCurrentBegleiterChangesToServerAsync(string successMessage)
    {
        // Callers have already changed the in-memory session, so on this early return the change
        // stays local and nothing is sent.
        if (SelectedPatient == null || _currentBegleiterSession == null) return;

        var praxis = GetPraxisSettings();
        // The next-appointment text is read from the database on each push, so the payload carries
        // the appointment as it is stored now rather than the value last held in the session.
        _currentBegleiterSession.NextAppointmentText = await CompanionRemoteService.ResolveNextAppointmentTextAsync(_databaseService, SelectedPatient.Id);
        // The payload is built from the full session object, not from the single change that led
        // to this push.
        var payload = CompanionRemoteService.BuildPayloadFromSession(SelectedPatient, _currentBegleiterSession, praxis);

        // The session's current PIN is passed along. Expiry uses the session's ExpiresInDays when
        // it is positive and otherwise parses the dropdown option; for example, ExpiresInDays 0
        // falls back to SelectedBegleiterExpiryOption.
        var (ok, session, errorMessage) = await CompanionRemoteService.CreateOrUpdateAsync(
            _databaseService,
            SelectedPatient,
            payload,
            _currentBegleiterNote,
            _currentBegleiterSession.Pin,
            customExpiresInDays: _currentBegleiterSession.ExpiresInDays > 0 ? _currentBegleiterSession.ExpiresInDays : ParseExpiryDaysOption(SelectedBegleiterExpiryOption));

        // On failure the UI is not refreshed, so the in-memory session keeps the edit even though
        // the server did not accept it.
        if (!ok || session == null)
        {
            AppDialog.Show($"Änderung konnte nicht an den Begleiter-Server übertragen werden:\n\n{errorMessage}", "Synchronisationsfehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The returned session is applied to the UI, and the snackbar is shown only when a
        // snackbar service is present.
        ApplyBegleiterSessionToUi(session);
        _snackbarService?.Show("Smartphone-Begleiter aktualisiert", successMessage, ControlAppearance.Success, new SymbolIcon(SymbolRegular.Phone20), TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Fügt manuell ein temporäres oder ergänzendes Medikament hinzu, ohne die fertigen Stammdaten im Reiter „Medikamente“ zu überschreiben.
    /// </summary>
    /// <summary>
    /// True when the patient has a companion session; without one, a session with an empty
    /// placeholder plan is started first so that items can be added to it.
    /// </summary>
    private async Task<bool> EnsureActiveBegleiterSessionExistsAsync()
    {
        // Without a selected patient no session can be created, and callers stop on false.
        if (SelectedPatient == null) return false;
        // A session object whose SessionId is blank counts as missing, so a new server session is
        // created in that case.
        if (_currentBegleiterSession != null && !string.IsNullOrWhiteSpace(_currentBegleiterSession.SessionId)) return true;

        var praxis = GetPraxisSettings();
        // The placeholder plan has only a title and no items; the remaining BuildPayload arguments
        // are passed as null.
        var payload = CompanionRemoteService.BuildPayload(SelectedPatient, new PlanData { Title = "Kein aktiver Therapieplan" }, praxis, null, null, null, null);
        // customPin is null here, so the PIN comes from the service, and the expiry comes only
        // from the dropdown option.
        var (ok, session, errorMessage) = await CompanionRemoteService.CreateOrUpdateAsync(
            _databaseService,
            SelectedPatient,
            payload,
            _currentBegleiterNote,
            customPin: null,
            customExpiresInDays: ParseExpiryDaysOption(SelectedBegleiterExpiryOption));

        // Only a successful call updates the UI state. Callers check _currentBegleiterSession for
        // null again after this returns true.
        if (ok && session != null)
        {
            ApplyBegleiterSessionToUi(session);
            return true;
        }

        AppDialog.Show($"Der Begleiter-Zugang konnte nicht gestartet werden:\n\n{errorMessage}", "Begleiter-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        return false;
    }

    [RelayCommand]
    private async Task AddQuickMedicationToBegleiterAsync()
    {
        // The command does nothing unless AppSession.IsUltra is set.
        if (SelectedPatient == null || !AppSession.IsUltra) return;

        // The title is trimmed and null-coalesced. A blank title shows a hint and returns before
        // any server session is started.
        var title = (NewBegleiterMedTitle ?? "").Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            AppDialog.Show("Bitte gib den Namen des Präparats oder der Maßnahme ein.", "Präparat ergänzen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The session is created only after the title has passed validation, so an empty input
        // never opens a companion session.
        if (!await EnsureActiveBegleiterSessionExistsAsync() || _currentBegleiterSession == null) return;

        var dose = (NewBegleiterMedDose ?? "").Trim();
        var hint = (NewBegleiterMedHint ?? "").Trim();
        // This fallback slot "Morgens" is used only by the single-item branch below; split doses
        // take their slots from the parsed schema.
        var timeSlot = string.IsNullOrWhiteSpace(NewBegleiterMedTimeSlot) ? "Morgens" : NewBegleiterMedTimeSlot;

        // Items may be null on a session, so it is initialized before any Add.
        _currentBegleiterSession.Items ??= new List<CompanionPlanItemDto>();

        // The dose string is split into morning, midday, evening and night amounts plus unit and
        // schema; the method's return value is ignored and only the outputs are used.
        RezeptItem.TryParseDosierungDetails(dose, out string morgens, out string mittags, out string abends, out string nachts, out string einheit, out string schema);
        
        // A slot counts when its amount is neither blank nor "0". For example, morgens "1",
        // mittags "0", abends "1" and nachts "" give isMulti true and two items (_mo and _ab).
        bool isMulti = (!string.IsNullOrWhiteSpace(morgens) && morgens != "0") ||
                       (!string.IsNullOrWhiteSpace(mittags) && mittags != "0") ||
                       (!string.IsNullOrWhiteSpace(abends) && abends != "0") ||
                       (!string.IsNullOrWhiteSpace(nachts) && nachts != "0");

        // The ID is "q_" plus the first six hex characters of a new GUID. Split items append _mo,
        // _mi, _ab or _na to the same base.
        var baseId = "q_" + Guid.NewGuid().ToString("N")[..6];

        if (isMulti)
        {
            // The unit gets a leading space only when present, so amount "1" with unit "Tbl" gives
            // DoseText "1 Tbl", and with no unit gives "1".
            var u = string.IsNullOrWhiteSpace(einheit) ? "" : " " + einheit;
            // Schema and hint are joined as "schema · hint" when both are set; otherwise the text
            // is whichever one is non-blank, or the empty hint.
            var combinedHint = !string.IsNullOrWhiteSpace(schema) && !string.IsNullOrWhiteSpace(hint) ? $"{schema} · {hint}" : (!string.IsNullOrWhiteSpace(schema) ? schema : hint);

            if (!string.IsNullOrWhiteSpace(morgens) && morgens != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_mo", TimeSlot = "Morgens", Title = title, DoseText = morgens + u, HintText = combinedHint });
            if (!string.IsNullOrWhiteSpace(mittags) && mittags != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_mi", TimeSlot = "Mittags", Title = title, DoseText = mittags + u, HintText = combinedHint });
            if (!string.IsNullOrWhiteSpace(abends) && abends != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_ab", TimeSlot = "Abends", Title = title, DoseText = abends + u, HintText = combinedHint });
            if (!string.IsNullOrWhiteSpace(nachts) && nachts != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_na", TimeSlot = "Nachts", Title = title, DoseText = nachts + u, HintText = combinedHint });
        }
        else
        {
            _currentBegleiterSession.Items.Add(new CompanionPlanItemDto
            {
                Id = baseId,
                TimeSlot = timeSlot,
                Title = title,
                DoseText = dose,
                HintText = hint
            });
        }

        // The input fields are cleared before the push, so they are empty even if the server sync
        // fails. The time slot selection is kept.
        NewBegleiterMedTitle = string.Empty;
        NewBegleiterMedDose = string.Empty;
        NewBegleiterMedHint = string.Empty;

        await PushCurrentBegleiterChangesToServerAsync($"„{title}“ wurde zum Therapieplan hinzugefügt und live ans Smartphone übertragen.");
    }

    [RelayCommand]
    private async Task RemoveMedicationFromBegleiterAsync(CompanionPlanItemDto? item)
    {
        // Removal needs a selected patient, an item and a loaded session.
        if (SelectedPatient == null || item == null || _currentBegleiterSession == null) return;
        // Items of an archived plan version cannot be removed.
        if (IsViewingArchivedBegleiterPlan) return;

        // List.Remove uses the item's equality, so only a matching entry is removed. The push
        // below runs whether or not anything was removed.
        _currentBegleiterSession.Items.Remove(item);
        await PushCurrentBegleiterChangesToServerAsync($"„{item.Title}“ wurde aus dem aktiven Begleiter entfernt.");
    }

    [RelayCommand]
    private async Task SyncMedicationsFromReiterAsync()
    {
        if (SelectedPatient == null || !AppSession.IsUltra) return;

        // Only active medications with a non-blank preparation name are taken. An empty result
        // shows a message before any session is started.
        var activeMeds = PatientMedications.Where(m => m.IsActive && !string.IsNullOrWhiteSpace(m.Praeparat)).ToList();
        if (activeMeds.Count == 0)
        {
            AppDialog.Show("Im Reiter „Medikamente“ sind aktuell keine aktiven Präparate hinterlegt.", "Keine aktiven Medikamente", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (!await EnsureActiveBegleiterSessionExistsAsync() || _currentBegleiterSession == null) return;

        _currentBegleiterSession.Items ??= new List<CompanionPlanItemDto>();
        int added = 0;

        foreach (var med in activeMeds)
        {
            // Praeparat is non-null here because of the filter above.
            var title = med.Praeparat!.Trim();
            
            // Duplicates are matched by title only, ignoring case, against all items, including
            // quick-added and split ones. "Ibuprofen" is skipped if "ibuprofen" exists, even when
            // the doses differ.
            if (!_currentBegleiterSession.Items.Any(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase)))
            {
                // The schema fields SchemaMo through SchemaNa are read below, so they are parsed
                // first.
                med.EnsureSchemaParsed();
                // The "m_" prefix sets these IDs apart from the "q_" IDs of quick-added items.
                var baseId = "m_" + Guid.NewGuid().ToString("N")[..6];
                var u = string.IsNullOrWhiteSpace(med.Einheit) ? "" : " " + med.Einheit;
                // The hint is the intake time when set, otherwise the note (Vermerk), otherwise
                // empty.
                var onceStr = !string.IsNullOrWhiteSpace(med.Einnahmezeitpunkt) ? med.Einnahmezeitpunkt : (med.Vermerk ?? "");
                
                bool isMulti = (!string.IsNullOrWhiteSpace(med.SchemaMo) && med.SchemaMo != "0") ||
                               (!string.IsNullOrWhiteSpace(med.SchemaMi) && med.SchemaMi != "0") ||
                               (!string.IsNullOrWhiteSpace(med.SchemaAb) && med.SchemaAb != "0") ||
                               (!string.IsNullOrWhiteSpace(med.SchemaNa) && med.SchemaNa != "0");

                // The splitting rule is the same as for quick items: one item per slot whose
                // amount is neither blank nor "0", each carrying the medication's link.
                if (isMulti)
                {
                    if (!string.IsNullOrWhiteSpace(med.SchemaMo) && med.SchemaMo != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_mo", TimeSlot = "Morgens", Title = title, DoseText = med.SchemaMo + u, HintText = onceStr, Link = med.Link ?? "" });
                    if (!string.IsNullOrWhiteSpace(med.SchemaMi) && med.SchemaMi != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_mi", TimeSlot = "Mittags", Title = title, DoseText = med.SchemaMi + u, HintText = onceStr, Link = med.Link ?? "" });
                    if (!string.IsNullOrWhiteSpace(med.SchemaAb) && med.SchemaAb != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_ab", TimeSlot = "Abends", Title = title, DoseText = med.SchemaAb + u, HintText = onceStr, Link = med.Link ?? "" });
                    if (!string.IsNullOrWhiteSpace(med.SchemaNa) && med.SchemaNa != "0") _currentBegleiterSession.Items.Add(new CompanionPlanItemDto { Id = baseId + "_na", TimeSlot = "Nachts", Title = title, DoseText = med.SchemaNa + u, HintText = onceStr, Link = med.Link ?? "" });
                }
                else
                {
                    // Without a slot schema, a single item is placed in "Morgens" and carries the
                    // whole Dosierung text.
                    _currentBegleiterSession.Items.Add(new CompanionPlanItemDto
                    {
                        Id = baseId,
                        TimeSlot = "Morgens",
                        Title = title,
                        DoseText = med.Dosierung ?? "",
                        HintText = onceStr,
                        Link = med.Link ?? ""
                    });
                }
                // added counts medications, not items, so a medication split into three slots adds
                // one.
                added++;
            }
        }

        // When nothing new was added, a message is shown and no push happens.
        if (added == 0)
        {
            AppDialog.Show("Alle aktiven Präparate aus dem Reiter „Medikamente“ sind bereits im Begleiter enthalten.", "Bereits aktuell", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        await PushCurrentBegleiterChangesToServerAsync($"{added} Präparat(e) aus dem Reiter Medikamente ergänzt und ans Smartphone übertragen.");
    }

    [RelayCommand]
    private async Task AddBegleiterCategoryAsync()
    {
        if (SelectedPatient == null || !AppSession.IsUltra) return;
        
        // A blank category is ignored silently, without a dialog.
        var cat = (NewBegleiterCategoryText ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cat)) return;
        
        if (!await EnsureActiveBegleiterSessionExistsAsync() || _currentBegleiterSession == null) return;
        
        // A null category list is first filled with the service defaults, so the first custom
        // category is added on top of those defaults.
        _currentBegleiterSession.DiaryCategories ??= CompanionRemoteService.GetDefaultDiaryCategories();
        // An existing name, compared without case, only clears the input. Nothing is pushed.
        if (_currentBegleiterSession.DiaryCategories.Any(c => string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)))
        {
            NewBegleiterCategoryText = string.Empty;
            return;
        }
        
        _currentBegleiterSession.DiaryCategories.Add(cat);
        NewBegleiterCategoryText = string.Empty;
        // The preset picker is reset together with the text field.
        SelectedBegleiterCategoryPreset = null;
        
        await PushCurrentBegleiterChangesToServerAsync($"Kategorie „{cat}“ wurde zum Patienten-Check-in hinzugefügt.");
    }

    [RelayCommand]
    private async Task RemoveBegleiterCategoryAsync(string? category)
    {
        if (SelectedPatient == null || string.IsNullOrWhiteSpace(category) || _currentBegleiterSession == null) return;
        // Categories of an archived plan version cannot be removed.
        if (IsViewingArchivedBegleiterPlan) return;
        
        // The list may be null here as well, so the defaults are loaded before counting.
        _currentBegleiterSession.DiaryCategories ??= CompanionRemoteService.GetDefaultDiaryCategories();
        // The last remaining category is never removed; with a count of 1 the command only shows a
        // hint.
        if (_currentBegleiterSession.DiaryCategories.Count <= 1)
        {
            AppDialog.Show("Mindestens eine Kategorie sollte für den Tages-Check-in erhalten bleiben.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        
        // List<string>.Remove compares exactly, including case, unlike the case-insensitive
        // duplicate check used when adding.
        _currentBegleiterSession.DiaryCategories.Remove(category);
        await PushCurrentBegleiterChangesToServerAsync($"Kategorie „{category}“ wurde entfernt.");
    }

    [RelayCommand]
    private async Task ExtendBegleiterAccessAsync()
    {
        // Extending access needs a server session ID; without one, a dialog explains that no
        // access is active.
        if (SelectedPatient == null || _currentBegleiterSession == null || string.IsNullOrWhiteSpace(_currentBegleiterSession.SessionId))
        {
            AppDialog.Show("Für diesen Patienten ist noch kein Begleiter-Zugang aktiv.", "Kein aktiver Zugang", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The chosen option is parsed once and used by both the revoked and the active branch.
        int days = ParseExpiryDaysOption(SelectedBegleiterExpiryOption);

        // A revoked session is reactivated by a full push rather than by an expiry call. Setting
        // ExpiresInDays makes the push pass these days to CreateOrUpdateAsync.
        if (_currentBegleiterSession.IsRevoked)
        {
            _currentBegleiterSession.ExpiresInDays = days;
            await PushCurrentBegleiterChangesToServerAsync($"Zugang wurde wieder aktiviert und für {SelectedBegleiterExpiryOption} freigeschaltet.");
            return;
        }

        // For an active session only the expiry is changed on the server, and the new expiry date
        // is returned.
        var (ok, newExpires, errorMessage) = await CompanionRemoteService.SetExpiryOnServerAsync(
            _databaseService, 
            SelectedPatient.Id, 
            _currentBegleiterSession.SessionId!, 
            days);

        if (!ok)
        {
            AppDialog.Show($"Gültigkeitsdauer konnte nicht geändert werden:\n\n{errorMessage}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // Local fields change only after the server confirms. The plan is re-rendered from the
        // updated session, because no new session object comes back.
        _currentBegleiterSession.ExpiresInDays = days;
        _currentBegleiterSession.ExpiresAt = newExpires;
        _currentBegleiterSession.IsRevoked = false;
        RenderSelectedBegleiterPlan(_currentBegleiterSession);

        _snackbarService?.Show("Gültigkeit aktualisiert", $"Der Begleiter-Zugang ist nun ab heute für {SelectedBegleiterExpiryOption} gültig.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CalendarCheckmark16), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private async Task RevokeBegleiterAccessAsync()
    {
        if (SelectedPatient == null || _currentBegleiterSession == null || string.IsNullOrWhiteSpace(_currentBegleiterSession.SessionId)) return;

        var confirm = AppDialog.Show(
            "Möchtest du den Smartphone-Zugang (Link & PIN) für diesen Patienten jetzt sofort beenden?\n\n" +
            "• Der Patient kann den Begleiter auf dem Handy danach nicht mehr öffnen.\n" +
            "• Alle bisherigen Verlaufs-, Einnahme- und Tagebuchdaten bleiben in deiner Patientenakte vollständig erhalten.",
            "Smartphone-Zugang beenden",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes cancels the command without a server call.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        var (ok, errorMessage) = await CompanionRemoteService.RevokeSessionOnServerAsync(
            _databaseService,
            SelectedPatient.Id,
            _currentBegleiterSession.SessionId!);

        if (!ok)
        {
            AppDialog.Show($"Der Zugang konnte nicht beendet werden:\n\n{errorMessage}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The server returns no expiry here, so the local state marks the session revoked and sets
        // ExpiresAt to the current local time.
        _currentBegleiterSession.IsRevoked = true;
        _currentBegleiterSession.ExpiresAt = DateTime.Now;
        RenderSelectedBegleiterPlan(_currentBegleiterSession);

        _snackbarService?.Show("Zugang beendet", "Der Smartphone-Zugang des Patienten wurde auf dem Server gesperrt.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.LockClosed20), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void OpenBegleiterSummary()
    {
        if (SelectedPatient == null || _currentBegleiterSession == null)
        {
            AppDialog.Show("Für diesen Patienten sind noch keine Begleiter-Daten vorhanden.", "Keine Daten", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // When no history plan is selected, the current session is also passed as the plan to
        // show.
        var targetWin = new CompanionSummaryWindow(_databaseService, SelectedPatient, _currentBegleiterSession, SelectedBegleiterHistoryPlan ?? _currentBegleiterSession, GetPraxisSettings())
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        targetWin.ShowDialog();
        // ShowDialog blocks until the window closes. The patient data is then reloaded without
        // awaiting the task.
        _ = LoadPatientDataAsync(SelectedPatient.Id);
    }

    [RelayCommand]
    private void OpenBegleiterHelp()
    {
        var help = new CompanionHelpWindow
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        help.ShowDialog();
    }

    [RelayCommand]
    private async Task OpenBegleiterShareDialogAsync()
    {
        if (SelectedPatient == null) return;
        // Users without AppSession.IsUltra get an information dialog instead of the share flow.
        if (!AppSession.IsUltra)
        {
            AppDialog.Show("Der interaktive Smartphone-Begleiter ist exklusiv in SolreTo Ultra verfügbar.", "SolreTo Ultra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var praxis = GetPraxisSettings();
        
        // An existing, non-revoked session that is not the tour demo ID is synced and shared with
        // its current PIN. A revoked session falls through to the branch below, which starts a new
        // session with a service-chosen PIN.
        if (_currentBegleiterSession != null && !string.IsNullOrWhiteSpace(_currentBegleiterSession.SessionId) && !_currentBegleiterSession.IsRevoked && _currentBegleiterSession.SessionId != "TOUR_DEMO_SESSION")
        {
            try
            {
                _currentBegleiterSession.NextAppointmentText = await CompanionRemoteService.ResolveNextAppointmentTextAsync(_databaseService, SelectedPatient.Id);
                var basePayload = CompanionRemoteService.BuildPayloadFromSession(SelectedPatient, _currentBegleiterSession, praxis);
                // The sync's error message is discarded, and the catch below swallows exceptions,
                // so the share window opens even when the sync fails.
                var (syncOk, syncSession, _) = await CompanionRemoteService.CreateOrUpdateAsync(
                    _databaseService,
                    SelectedPatient,
                    basePayload,
                    _currentBegleiterNote,
                    _currentBegleiterSession.Pin,
                    false,
                    _currentBegleiterSession.ExpiresInDays > 0 ? _currentBegleiterSession.ExpiresInDays : ParseExpiryDaysOption(SelectedBegleiterExpiryOption));
                
                if (syncOk && syncSession != null)
                {
                    ApplyBegleiterSessionToUi(syncSession);
                }
            }
            catch { }

            var shareWinExisting = new CompanionShareWindow(SelectedPatient, _currentBegleiterSession, praxis)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            shareWinExisting.ShowDialog();
            return;
        }

        // Legacy-Fallback, sofern keine dedizierte interaktive Begleiter-Session vorhanden ist
        PlanData? activePlan = null;
        // The first homework note in the categories Behandlungsplan, Therapieplan or
        // Ordnungstherapie is used, so the order of PatientHomework decides which plan wins.
        var homework = PatientHomework.FirstOrDefault(n => n.Kategorie == "Behandlungsplan" || n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie");
        if (homework != null && !string.IsNullOrWhiteSpace(homework.Inhalt))
        {
            try
            {
                // The JSON is read with case-insensitive property names. A parse exception or a
                // plan with zero items leaves activePlan null, which leads to the placeholder
                // below.
                var parsed = JsonSerializer.Deserialize<PlanData>(homework.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (parsed != null && parsed.Items.Count > 0)
                {
                    activePlan = parsed;
                }
            }
            catch { }
        }
        
        if (activePlan == null)
        {
            activePlan = new PlanData { Title = "Kein aktiver Therapieplan" };
        }

        var basePayloadLegacy = CompanionRemoteService.BuildPayload(SelectedPatient, activePlan, praxis, null, null, null, null);

        // A fresh session is requested with customPin null and the expiry from the dropdown.
        var (ok, session, errorMessage) = await CompanionRemoteService.CreateOrUpdateAsync(
            _databaseService,
            SelectedPatient,
            basePayloadLegacy,
            _currentBegleiterNote,
            customPin: null,
            customExpiresInDays: ParseExpiryDaysOption(SelectedBegleiterExpiryOption));

        if (ok && session != null)
        {
            ApplyBegleiterSessionToUi(session);
            // The share window gets the session returned by the server, not the previous
            // _currentBegleiterSession.
            var shareWin = new CompanionShareWindow(SelectedPatient, session, praxis)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            shareWin.ShowDialog();
        }
        else
        {
            AppDialog.Show($"Der Begleiter-Zugang konnte nicht gestartet werden:\n\n{errorMessage}", "Begleiter-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task PreviewBegleiterUploadAsync(CompanionUploadMeta? upload)
    {
        // Uploads without an ID are ignored.
        if (upload == null || string.IsNullOrWhiteSpace(upload.UploadId)) return;

        // The download result is trusted only if a path came back and that file exists on disk;
        // the third tuple element is not used.
        var (ok, localPath, _, errorMessage) = await CompanionRemoteService.EnsureUploadDownloadedAsync(upload);

        if (!ok || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            AppDialog.Show($"Die Datei konnte nicht für die Vorschau geladen werden:\n\n{errorMessage}", "Vorschau-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        try
        {
            // UseShellExecute opens the file with the application Windows associates with its
            // type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(localPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show($"Die Vorschau konnte nicht geöffnet werden:\n\n{ex.Message}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ImportBegleiterUploadOcrAsync(CompanionUploadMeta? upload)
    {
        if (SelectedPatient == null || upload == null || string.IsNullOrWhiteSpace(upload.UploadId)) return;

        var (ok, localPath, _, errorMessage) = await CompanionRemoteService.EnsureUploadDownloadedAsync(upload);

        if (!ok || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            AppDialog.Show($"Die Datei konnte nicht vom Server geladen werden:\n\n{errorMessage}", "Download-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The downloaded file goes through the lab scan and preview. The server copy is then
        // deleted and the companion data reloaded, in that order, whatever the scan produced.
        await ScanAndPreviewLabFilesAsync(new[] { localPath });
        await CompanionRemoteService.DeleteUploadOnServerAsync(upload.UploadId!);
        await LoadBegleiterDataAsync(SelectedPatient.Id);
    }

    [RelayCommand]
    private async Task ArchiveBegleiterUploadToDocsAsync(CompanionUploadMeta? upload)
    {
        if (SelectedPatient == null || upload == null || string.IsNullOrWhiteSpace(upload.UploadId)) return;

        var (ok, localPath, _, errorMessage) = await CompanionRemoteService.EnsureUploadDownloadedAsync(upload);

        if (!ok || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            AppDialog.Show($"Die Datei konnte nicht vom Server geladen werden:\n\n{errorMessage}", "Download-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The file is archived with today's date. The server copy is deleted only when at least
        // one file was saved, while the companion data is reloaded in every case.
        int saved = await ArchiveScannedFilesToPatientDocumentsAsync(new[] { localPath }, DateTime.Today);
        if (saved > 0) await CompanionRemoteService.DeleteUploadOnServerAsync(upload.UploadId!);
        await LoadBegleiterDataAsync(SelectedPatient.Id);

        // The confirmation appears only after a successful archive.
        if (saved > 0)
        {
            _snackbarService?.Show("In Dokumente abgelegt", $"„{upload.FileName}“ wurde verschlüsselt in der Patientenakte gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentAdd16), TimeSpan.FromSeconds(3));
        }
    }
}
