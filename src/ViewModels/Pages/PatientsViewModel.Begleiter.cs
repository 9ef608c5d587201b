/*
 * Builds the patient page's Begleiter panel from a CompanionSessionInfo, which comes either from
 * JSON stored in a patient note or from CompanionRemoteService.SyncPatientCompanionAsync.
 * ApplyBegleiterSessionToUi puts the root plan and its archived plans into the history list, fills
 * pending uploads and starts a thumbnail prefetch. It then hands the root plan to
 * RenderSelectedBegleiterPlan. That method derives every text and collection: title, validity and
 * PIN line, today's count, a 14-day strip, compliance, a per-medication slot matrix, diary,
 * symptom trends, nutrition and messages. The computed properties bound to these collections are
 * raised only through NotifyBegleiterCollectionsChanged, once at the end of each bulk update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>Setzt die Begleiter-Ansicht auf „leer/inaktiv" zurück und benachrichtigt die UI.</summary>
        public void ClearBegleiterView()
        {
            // Drops the stored note and session and puts every text back to its placeholder, so
            // the panel reads as inactive.
            this._currentBegleiterNote = null;
            this._currentBegleiterSession = null;
            this.HasActiveBegleiter = false;
            this.IsViewingArchivedBegleiterPlan = false;
            this.BegleiterPlanTitle = "Kein aktiver Therapie-Begleiter";
            this.BegleiterValidityStatusText = "Noch kein Begleiter-Zugang aktiv";
            this.BegleiterComplianceText = "–";
            this.BegleiterTodayStatusText = "0 / 0 abgehakt";
            this.BegleiterLastSyncText = "Noch nicht synchronisiert";
            this.BegleiterBadgeCount = 0;

            this.BegleiterPlanHistory.Clear();
            this.BegleiterPlanItems.Clear();
            this.BegleiterDiaryCategories.Clear();
            this.BegleiterDailyProgressDays.Clear();
            this.BegleiterMedicationAdherenceList.Clear();
            this.BegleiterSymptomTrends.Clear();
            this.BegleiterDiaryEntries.Clear();
            this.BegleiterNutritionEntries.Clear();
            this.BegleiterPendingUploads.Clear();
            this.BegleiterMessages.Clear();
            this.FilteredBegleiterMessages.Clear();
            NotifyBegleiterCollectionsChanged();
        }

        /// <summary>
        /// Raises change notifications for properties computed from the Begleiter collections, so
        /// bindings read them again. Call it once after all collection changes of a bulk update, as
        /// the clear and render paths both do.
        /// </summary>
        private void NotifyBegleiterCollectionsChanged()
        {
            OnPropertyChanged(nameof(HasBegleiterPlanHistory));
            OnPropertyChanged(nameof(HasBegleiterPlanItems));
            OnPropertyChanged(nameof(HasNoBegleiterPlanItems));
            OnPropertyChanged(nameof(HasBegleiterPendingUploads));
            OnPropertyChanged(nameof(HasNoBegleiterPendingUploads));
            OnPropertyChanged(nameof(HasBegleiterDiaryEntries));
            OnPropertyChanged(nameof(HasNoBegleiterDiaryEntries));
            OnPropertyChanged(nameof(HasBegleiterNutritionEntries));
            OnPropertyChanged(nameof(HasNoBegleiterNutritionEntries));
            OnPropertyChanged(nameof(HasBegleiterMessages));
            OnPropertyChanged(nameof(HasNoBegleiterMessages));
            OnPropertyChanged(nameof(BegleiterMessagesTabHeader));
            OnPropertyChanged(nameof(HasBegleiterMedicationAdherence));
            OnPropertyChanged(nameof(IsBegleiterAdherenceTableVisible));
            OnPropertyChanged(nameof(BegleiterMedicationsToggleText));
            OnPropertyChanged(nameof(BegleiterAdherenceToggleText));
            OnPropertyChanged(nameof(BegleiterCategoriesToggleText));
            OnPropertyChanged(nameof(IsBegleiterUnlocked));
            OnPropertyChanged(nameof(IsBegleiterLocked));
        }

        /// <summary>
        /// Keeps the note even when its content is blank; in that case the visible panel is left as
        /// it was.
        /// </summary>
        public void LoadBegleiterFromNote(PatientNoteEntity note)
        {
            _currentBegleiterNote = note;
            if (string.IsNullOrWhiteSpace(note.Inhalt))
                return;

            // Any deserialization or rendering exception is swallowed. The panel then keeps
            // whatever it showed before, or whatever ApplyBegleiterSessionToUi had already
            // written.
            try
            {
                // Case-insensitive names let JSON keys bind regardless of their casing.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var info = JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, options);
                if (info != null)
                {
                    ApplyBegleiterSessionToUi(info);
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless AppSession.IsUltra is set and the id is non-blank.
        /// </summary>
        public async Task LoadBegleiterDataAsync(string patientId)
        {
            if (!AppSession.IsUltra || string.IsNullOrWhiteSpace(patientId))
                return;

            // The sync can take a while, and the user may pick another patient meanwhile; the
            // check below discards the result in that case.
            var (hasActiveBegleiter, info, note) = await CompanionRemoteService.SyncPatientCompanionAsync(_databaseService, patientId);

            // Prüfen, ob weiterhin derselbe Patient ausgewählt ist, um Race Conditions zu vermeiden
            if (SelectedPatient == null || SelectedPatient.Id != patientId)
                return;

            // The UI collections and properties are updated inside Dispatcher.Invoke, so the work
            // runs on the UI thread even if the await resumed elsewhere.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A null note from the sync keeps the previously stored note instead of clearing
                // it.
                if (note != null)
                {
                    _currentBegleiterNote = note;
                }

                // 🔑 IMMER ANZEIGEN: Falls Begleiter, aktiver Plan oder archivierte Pläne in Cloud/Lokal vorhanden sind!
                if (info != null)
                {
                    // ArchivedPlans?.Count > 0 is false when the list is null. With a blank
                    // SessionId and no archived plans the panel is left unchanged, not cleared.
                    bool hasLocalOrCloudData = !string.IsNullOrWhiteSpace(info.SessionId) || (info.ArchivedPlans?.Count > 0);
                    if (hasLocalOrCloudData)
                    ApplyBegleiterSessionToUi(info);
                }
            });
        }

        /// <summary>
        /// The root info becomes the current session and the first history entry.
        /// HasActiveBegleiter depends only on a non-blank SessionId.
        /// </summary>
        private void ApplyBegleiterSessionToUi(CompanionSessionInfo rootInfo)
        {
            this._currentBegleiterSession = rootInfo;
            this.HasActiveBegleiter = !string.IsNullOrWhiteSpace(rootInfo.SessionId);

            // Historie laden & ARCHIVIERUNG DER REIHENFOLGE NACH ERZWINGEN (NEUESTER AKTIV ZUERST)
            _isSwitchingBegleiterHistory = true;
            // The finally block resets _isSwitchingBegleiterHistory even if an Add or the
            // selection throws, so the flag cannot stay set.
            try
            {
                BegleiterPlanHistory.Clear();
                // Order is root first, then archived plans in their stored order.
                BegleiterPlanHistory.Add(rootInfo);

                if (rootInfo.ArchivedPlans != null)
                {
                    foreach (var archived in rootInfo.ArchivedPlans)
                    {
                        // Marks the archived objects themselves, which makes
                        // RenderSelectedBegleiterPlan show them with archive dates and without a
                        // PIN.
                        archived.IsArchived = true;
                        BegleiterPlanHistory.Add(archived);
                    }
                }

                this.SelectedBegleiterHistoryPlan = rootInfo;
            }
            finally
            {
                _isSwitchingBegleiterHistory = false;
            }

            // Uploads auslesen
            BegleiterPendingUploads.Clear();
            // Messages are cleared here and filled again at the end of
            // RenderSelectedBegleiterPlan.
            BegleiterMessages.Clear();
            FilteredBegleiterMessages.Clear();
            if (rootInfo.PendingUploads != null)
            {
                foreach (var upload in rootInfo.PendingUploads) BegleiterPendingUploads.Add(upload);
            }
            // The badge shows the number of pending uploads, including uploads that are not
            // images.
            this.BegleiterBadgeCount = this.BegleiterPendingUploads.Count;

            // Bild-Vorschau parallel vorab downloaden
            _ = PrefetchBegleiterUploadThumbnailsAsync();

            // The prefetch runs unawaited, so rendering does not wait for any download.
            RenderSelectedBegleiterPlan(rootInfo);
        }

        /// <summary>
        /// Takes a snapshot of the image uploads still lacking a thumbnail and downloads them one
        /// after another. A failed download is swallowed, so the remaining uploads are still tried.
        /// </summary>
        private async Task PrefetchBegleiterUploadThumbnailsAsync()
        {
            var images = BegleiterPendingUploads.Where(u => u != null && u.IsImageFile && u.ThumbnailImage == null).ToList();
            foreach (var img in images)
            {
                try { await CompanionRemoteService.EnsureUploadDownloadedAsync(img); } catch { }
            }
        }

        /// <summary>
        /// Renders one plan, either the root or an archived one, into all panel texts and
        /// collections.
        /// </summary>
        private void RenderSelectedBegleiterPlan(CompanionSessionInfo planInfo)
        {
            this.IsViewingArchivedBegleiterPlan = planInfo.IsArchived;

            // 🔑 Falls kein Therapieplan vorhanden ist, aber aktiver Begleiter-Zugang besteht (z.B. Medikationen deaktiviert)
            if (planInfo.Items == null || planInfo.Items.Count == 0)
            {
                // Without items, a blank or generic title is replaced. With a SessionId the text
                // becomes "Begleiter aktiv (ohne Therapieplan)", otherwise the inactive text. Any
                // custom title is kept.
                if (string.IsNullOrWhiteSpace(planInfo.PlanTitle) || planInfo.PlanTitle == "Therapieplan" || planInfo.PlanTitle == "Kein aktiver Therapieplan")
                {
                    this.BegleiterPlanTitle = !string.IsNullOrWhiteSpace(planInfo.SessionId) ? "Begleiter aktiv (ohne Therapieplan)" : "Kein aktiver Therapie-Begleiter";
                }
                else
                {
                    this.BegleiterPlanTitle = planInfo.PlanTitle;
                }
            }
            else
            {
                // With items, only a blank title falls back to "Therapieplan".
                this.BegleiterPlanTitle = string.IsNullOrWhiteSpace(planInfo.PlanTitle) ? "Therapieplan" : planInfo.PlanTitle;
            }

            // 1. Status-Zeile nebeneinander: Validität & PIN
            if (planInfo.IsArchived)
            {
                // The archived range runs from CreatedAt to ArchivedAt, or to UpdatedAt when
                // ArchivedAt is null.
                BegleiterValidityStatusText = $"🕓 Archivierter Therapieplan ({planInfo.CreatedAt:dd.MM.yyyy} – {(planInfo.ArchivedAt ?? planInfo.UpdatedAt):dd.MM.yyyy})";
            }
            else if (planInfo.IsRevoked)
            {
                BegleiterValidityStatusText = "⛔ Smartphone-Zugang wurde von der Praxis beendet / gesperrt";
            }
            else if (!string.IsNullOrWhiteSpace(planInfo.SessionId))
            {
                // Expiry is ExpiresAt if set. Otherwise it is UpdatedAt plus ExpiresInDays, or
                // plus 90 days when ExpiresInDays is not positive.
                DateTime expiresAt = planInfo.ExpiresAt ?? planInfo.UpdatedAt.AddDays(planInfo.ExpiresInDays > 0 ? planInfo.ExpiresInDays : 90);
                // Rounding up means 2.3 days left shows as 3, and anything at or below zero shows
                // "Abgelaufen".
                int remainingDays = (int)Math.Ceiling((expiresAt - DateTime.Now).TotalDays);
                // More than 1000 remaining days counts as unlimited, which covers the 3650 days
                // that ParseExpiryDaysOption gives for "Unbegrenzt".
                string validStr = remainingDays > 1000 ? "Unbegrenzt gültig" :
                                  remainingDays > 0 ? $"Gültig bis {expiresAt:dd.MM.yyyy} (noch {remainingDays} Tage)" : "Abgelaufen";
                BegleiterValidityStatusText = $"🔑 PIN: {planInfo.Pin}   ·   ⏳ {validStr}";
            }
            else
            {
                BegleiterValidityStatusText = "Noch kein Begleiter-Zugang aktiv";
            }

            // 2. Therapieplan-Tagesblöcke populieren
            BegleiterPlanItems.Clear();
            if (planInfo.Items != null)
            {
                foreach (var item in planInfo.Items) BegleiterPlanItems.Add(item);
            }

            // 3. Tagebuch-Kategorien
            BegleiterDiaryCategories.Clear();
            // Falls back to the default categories when the plan has none, so the trends below
            // always have categories to report.
            var displayCats = planInfo.DiaryCategories != null && planInfo.DiaryCategories.Count > 0 ? planInfo.DiaryCategories : CompanionRemoteService.GetDefaultDiaryCategories();
            foreach (var cat in displayCats) BegleiterDiaryCategories.Add(cat);

            // 5. Compliance & Heute-Status berechnen
            int totalDaily = Math.Max(0, planInfo.Items?.Count > 0 ? planInfo.Items.Count : planInfo.TotalDailyItems);
            string todayKey = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var checks = planInfo.State?.DailyChecks ?? new();
            // Checks are keyed by invariant yyyy-MM-dd dates. Each list holds the item ids ticked
            // that day.
            int todayChecked = checks.TryGetValue(todayKey, out var list) && list != null ? list.Count : 0;
            // Example: 3 ticks with 4 items gives "3 / 4 abgehakt". With no target, 2 ticks give
            // "2 abgehakt" and zero ticks give "Kein Einnahmeplan".
            BegleiterTodayStatusText = totalDaily > 0 ? $"{todayChecked} / {totalDaily} abgehakt" : (todayChecked > 0 ? $"{todayChecked} abgehakt" : "Kein Einnahmeplan");

            // 6. 14-Tage-Liste/Fortschrittsbalken (Ref. zu letztem Planende bei Archivierung)
            BegleiterDailyProgressDays.Clear();
            // Archived plans count back from their archive date, or from UpdatedAt; the active
            // plan counts back from today.
            DateTime refEndDate = planInfo.IsArchived ? (planInfo.ArchivedAt ?? planInfo.UpdatedAt).Date : DateTime.Today;
            // ToDictionary throws on a duplicate item Id, so item Ids must be unique here.
            var itemsById = (planInfo.Items ?? new()).ToDictionary(x => x.Id, x => x);

            // Builds 14 entries, oldest first: i = 13 is refEndDate minus 13 days, and i = 0 is
            // refEndDate itself.
            for (int i = 13; i >= 0; i--)
            {
                DateTime d = refEndDate.AddDays(-i);
                string key = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                List<string> ids = checks.TryGetValue(key, out var loggedIds) && loggedIds != null ? loggedIds : new();

                int checked_count = ids.Count;
                // Example with 4 items: 3 ticks give 75 % (amber), 4 give 100 % (green), 5 are
                // capped at 100, and 0 ticks are grey. With no target the percentage stays 0, so
                // any ticks show amber.
                double pct = totalDaily > 0 ? Math.Min(100, Math.Round(checked_count / (double)totalDaily * 100)) : 0;
                string badgeCol = checked_count == 0 ? "#9CA3AF" : (pct >= 80 ? "#16A34A" : "#D97706");

                // A ticked id with no matching item appears in the tooltip as the raw id.
                var details = ids.Select(id => itemsById.TryGetValue(id, out var p) ? $"{p.Title} ({p.TimeSlot})" : id).ToList();
                string tt = details.Count > 0
                    ? $"{d:dddd, dd.MM.yyyy}: {checked_count}/{totalDaily} eingenommen\n• {string.Join("\n• ", details)}"
                    : $"{d:dddd, dd.MM.yyyy}: Keine Einnahme abgehakt";

                BegleiterDailyProgressDays.Add(new CompanionDayProgressItem
                {
                    DayLabel = d.ToString("dd.MM."),
                    DateLabel = d.ToString("ddd", new CultureInfo("de-DE")),
                    StatusText = totalDaily > 0 ? $"{checked_count}/{totalDaily}" : $"{checked_count}",
                    Percentage = pct,
                    BadgeColorHex = badgeCol,
                    ToolTipText = tt
                });
            }

            // Uses check days whose keys parse with DateTime.TryParse and fall within refEndDate
            // minus 14 days through refEndDate inclusive. Days without a key are not counted.
            if (totalDaily > 0 && checks.Count > 0)
            {
                var pastWeekEntries = checks.Where(kv =>
                    DateTime.TryParse(kv.Key, out var dt) && dt.Date >= refEndDate.AddDays(-14) && dt.Date <= refEndDate
                ).ToList();

                if (pastWeekEntries.Count > 0)
                {
                    // Each day's ratio is capped at 1 before averaging. Example with 4 items: days
                    // with 4 and 2 ticks give (1 + 0.5) / 2 = 75 %.
                    double avg = pastWeekEntries.Average(kv => Math.Min(1.0, (kv.Value?.Count ?? 0) / (double)totalDaily)) * 100;
                    BegleiterComplianceText = $"{Math.Round(avg):0} %";
                }
                else BegleiterComplianceText = "–";
            }
            else BegleiterComplianceText = "–";

            // 7. Medikamenten-Adhärenz-Matrix nach Tageszeiten
            BegleiterMedicationAdherenceList.Clear();
            // The window is the number of days present in checks across the whole history, not
            // only the last 14, with a minimum of 1.
            int daysWindow = Math.Max(1, checks.Count);
            if (planInfo.Items != null && planInfo.Items.Count > 0)
            {
                // Items are grouped by trimmed title, case-insensitively. The row name is taken
                // from the first item's title.
                var medGroups = planInfo.Items.GroupBy(x => (x.Title ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);
                foreach (var grp in medGroups)
                {
                    string medName = string.IsNullOrWhiteSpace(grp.Key) ? "Präparat" : grp.First().Title.Trim();
                    // Items are split into fixed daytime slots and the "Allgemein" slot, so one
                    // medication can produce two rows.
                    var fixedSlots = grp.Where(x => NormalizeBegleiterSlot(x.TimeSlot) != "Allgemein").ToList();
                    var generalSlots = grp.Where(x => NormalizeBegleiterSlot(x.TimeSlot) == "Allgemein").ToList();

                    if (fixedSlots.Count > 0)
                    {
                        // All four cells are always built; slots without items come back with
                        // IsScheduled false and a "nicht geplant" tooltip.
                        var mCell = BuildBegleiterSlotCell("Morgens", "🌅 Morgens", medName, fixedSlots, checks, daysWindow, forceUnscheduled: false);
                        var noonCell = BuildBegleiterSlotCell("Mittags", "☀️ Mittags", medName, fixedSlots, checks, daysWindow, forceUnscheduled: false);
                        var eCell = BuildBegleiterSlotCell("Abends", "🌙 Abends", medName, fixedSlots, checks, daysWindow, forceUnscheduled: false);
                        var nCell = BuildBegleiterSlotCell("Nachts", "🌌 Nachts", medName, fixedSlots, checks, daysWindow, forceUnscheduled: false);

                        // The row tooltip lists only the scheduled slots under the medication
                        // name.
                        var summaryParts = new List<string> { medName };
                        if (mCell.IsScheduled) summaryParts.Add("• " + mCell.ToolTipText);
                        if (noonCell.IsScheduled) summaryParts.Add("• " + noonCell.ToolTipText);
                        if (eCell.IsScheduled) summaryParts.Add("• " + eCell.ToolTipText);
                        if (nCell.IsScheduled) summaryParts.Add("• " + nCell.ToolTipText);

                        BegleiterMedicationAdherenceList.Add(new CompanionMedAdherenceItem
                        {
                            Title = medName,
                            FullSummaryToolTip = string.Join("\n", summaryParts),
                            HasDaytimeSlots = true,
                            MorningSlot = mCell,
                            NoonSlot = noonCell,
                            EveningSlot = eCell,
                            NightSlot = nCell
                        });
                    }

                    if (generalSlots.Count > 0)
                    {
                        // forceUnscheduled makes the cell use every general item instead of
                        // filtering by slot key.
                        var gCell = BuildBegleiterSlotCell("Allgemein", "🌿 Allgemein", medName, generalSlots, checks, daysWindow, forceUnscheduled: true);
                        BegleiterMedicationAdherenceList.Add(new CompanionMedAdherenceItem
                        {
                            Title = medName,
                            FullSummaryToolTip = $"{medName}\n• {gCell.ToolTipText}",
                            HasDaytimeSlots = false,
                            GeneralSlot = gCell
                        });
                    }
                }
            }

            // Shows "Heute, HH:mm Uhr" for a sync today, the full date and time for older syncs,
            // and "Bereit" when no sync time exists.
            BegleiterLastSyncText = planInfo.LastSyncedAt != null
                ? (planInfo.LastSyncedAt.Value.Date == DateTime.Today
                    ? $"Heute, {planInfo.LastSyncedAt.Value:HH:mm} Uhr"
                    : planInfo.LastSyncedAt.Value.ToString("dd.MM.yyyy HH:mm"))
                : "Bereit";

            // 8. Tagebuch (Symptome)
            BegleiterDiaryEntries.Clear();
            // The diary list shows the newest check-in first.
            var logs = planInfo.State?.Checkins != null ? planInfo.State.Checkins.OrderByDescending(c => c.Date).ToList() : new List<CompanionDiaryEntry>();
            foreach (var log in logs) BegleiterDiaryEntries.Add(log);

            // 9. Symptom-Verlauf (Vorher-Nachher-Vergleich)
            BegleiterSymptomTrends.Clear();
            // Trends need chronological order, so the same logs are sorted oldest first.
            var chronologicalLogs = logs.OrderBy(c => c.Date).ToList();

            foreach (var cat in BegleiterDiaryCategories)
            {
                var scoresForCat = new List<int>();
                foreach (var log in chronologicalLogs)
                {
                    // An explicit score for the category wins. Otherwise category names containing
                    // Energie, Schlaf, or Bauch/Verdauung fall back to the log's Energy, Sleep or
                    // Gut value. A log matching none of these adds nothing for that category.
                    if (log.Scores != null && log.Scores.TryGetValue(cat, out int sc))
                    {
                        scoresForCat.Add(sc);
                    }
                    else if (cat.Contains("Energie", StringComparison.OrdinalIgnoreCase))
                    {
                        scoresForCat.Add(log.Energy);
                    }
                    else if (cat.Contains("Schlaf", StringComparison.OrdinalIgnoreCase))
                    {
                        scoresForCat.Add(log.Sleep);
                    }
                    else if (cat.Contains("Bauch", StringComparison.OrdinalIgnoreCase) || cat.Contains("Verdauung", StringComparison.OrdinalIgnoreCase))
                    {
                        scoresForCat.Add(log.Gut);
                    }
                }

                if (scoresForCat.Count > 0)
                {
                    // Example: scores 4, 5, 7 give "7 / 10 (+2)", 70 %, and a trail of "4 → 5 →
                    // 7". Only the last six scores are shown in the trail.
                    int latest = scoresForCat.Last();
                    int? prev = scoresForCat.Count > 1 ? scoresForCat[scoresForCat.Count - 2] : null;
                    string trailStr = string.Join(" → ", scoresForCat.TakeLast(6));

                    BegleiterSymptomTrends.Add(new CompanionSymptomTrendItem
                    {
                        CategoryName = cat,
                        LatestScoreText = FormatScoreWithDiff(latest, prev),
                        LatestPercentage = Math.Clamp(latest * 10.0, 0, 100),
                        HistoryTrailText = $"Verlauf: {trailStr}"
                    });
                }
                else
                {
                    BegleiterSymptomTrends.Add(new CompanionSymptomTrendItem
                    {
                        CategoryName = cat,
                        LatestScoreText = "– / 10",
                        LatestPercentage = 0,
                        HistoryTrailText = "Noch keine Einträge"
                    });
                }
            }

            // 10. Ernährung
            BegleiterNutritionEntries.Clear();
            // Nutrition entries are shown newest first.
            var nutLogs = planInfo.State?.NutritionLogs != null ? planInfo.State.NutritionLogs.OrderByDescending(n => n.Date).ToList() : new List<CompanionNutritionEntry>();
            foreach (var log in nutLogs) BegleiterNutritionEntries.Add(log);

            // 11. Nachrichten — neue Nachrichten erscheinen automatisch im Tab
            BegleiterMessages.Clear();
            // Messages are shown oldest first, in chat order, before the filtered list is rebuilt.
            var msgs = planInfo.State?.Messages != null ? planInfo.State.Messages.OrderBy(m => m.CreatedAtUtc).ToList() : new List<CompanionMessageEntry>();
            foreach (var msg in msgs) BegleiterMessages.Add(msg);

            // Neue Nachrichten sofort im Tab sichtbar machen (kein Reload nötig)
            RefreshFilteredBegleiterMessages();

            // Raised last so the Has* flags reflect every collection filled above.
            NotifyBegleiterCollectionsChanged();
        }

        /// <summary>
        /// The first keyword match wins, so "Morgens und Abends" maps to "Morgens" and
        /// "Nachmittags" to "Mittags". A blank or unmatched slot becomes "Allgemein".
        /// </summary>
        private static string NormalizeBegleiterSlot(string? rawSlot)
        {
            if (string.IsNullOrWhiteSpace(rawSlot)) return "Allgemein";
            string s = rawSlot.Trim();
            if (s.Contains("Morgen", StringComparison.OrdinalIgnoreCase)) return "Morgens";
            if (s.Contains("Mittag", StringComparison.OrdinalIgnoreCase)) return "Mittags";
            if (s.Contains("Abend", StringComparison.OrdinalIgnoreCase)) return "Abends";
            if (s.Contains("Nacht", StringComparison.OrdinalIgnoreCase)) return "Nachts";
            return "Allgemein";
        }

        /// <summary>
        /// Reads the day count from an entry of BegleiterExpiryOptions ("30 Tage" gives 30).
        /// "Unbegrenzt" gives ten years, which the status text shows as unlimited.
        /// </summary>
        internal static int ParseExpiryDaysOption(string? option)
        {
            // Takes the first run of digits. When there are none, when the run is "0", or when it
            // is too large for an int, the result is 3650 for "Unbegrenzt" and 90 otherwise.
            var digits = new string((option ?? string.Empty).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            if (int.TryParse(digits, out int days) && days > 0) return days;
            return (option ?? string.Empty).Contains("Unbegrenzt", StringComparison.OrdinalIgnoreCase) ? 3650 : 90;
        }

        /// <summary>
        /// One cell of the adherence matrix: the share of the slot's items that were checked over
        /// the days with logged checks. Without forceUnscheduled only the items of that slot count.
        /// </summary>
        private static CompanionSlotAdherenceCell BuildBegleiterSlotCell(string slotKey, string slotLabel, string medName,
            List<CompanionPlanItemDto> items, Dictionary<string, List<string>> checks, int daysWindow, bool forceUnscheduled)
        {
            // Without forceUnscheduled, only the items whose normalized slot equals slotKey are
            // counted.
            var slotItems = forceUnscheduled ? items : items.Where(x => NormalizeBegleiterSlot(x.TimeSlot) == slotKey).ToList();
            var cell = new CompanionSlotAdherenceCell { SlotName = slotLabel };
            if (slotItems.Count == 0)
            {
                cell.ToolTipText = $"{slotLabel}: nicht geplant";
                return cell;
            }

            var ids = new HashSet<string>(slotItems.Select(x => x.Id));
            // Every occurrence of a slot item id on any logged day counts, so an id listed twice
            // in one day counts twice before the 100 % cap.
            int taken = checks.Values.Sum(l => l?.Count(ids.Contains) ?? 0);
            // Example: 2 slot items with checks on 5 days expect 10 ticks. 7 ticks give 70 %,
            // shown amber.
            int expected = slotItems.Count * Math.Max(1, daysWindow);
            double pct = Math.Min(100, Math.Round(taken / (double)expected * 100));
            string color = taken == 0 ? "#9CA3AF" : (pct >= 80 ? "#16A34A" : "#D97706");

            cell.IsScheduled = true;
            cell.Percentage = pct;
            cell.DisplayText = $"{pct:0} %";
            cell.TextOpacity = 1.0;
            cell.FillColorHex = color;
            cell.BorderColorHex = color;
            cell.ToolTipText = $"{slotLabel}: {taken}/{expected} eingenommen ({pct:0} %)";
            return cell;
        }

        /// <summary>"7 / 10 (+2)": the latest score and its change against the previous one.</summary>
        private static string FormatScoreWithDiff(int latest, int? prev)
        {
            string text = $"{latest} / 10";
            // The +0;-0 format always shows a sign, e.g. 5 then 7 gives "(+2)". No suffix appears
            // when there is no previous score or it is unchanged.
            if (prev is int p && p != latest) text += $" ({latest - p:+0;-0})";
            return text;
        }
    }
}
