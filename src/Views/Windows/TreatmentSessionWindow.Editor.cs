/*
 * Fills the cheat-sheet and companion panels of the treatment-session window from patient data
 * already held in the window's fields, and handles the quick edits made there.
 * BuildSpickzettelData reads _patient, the first anamnesis, _allTodos, _medications, _allNotes and
 * _allDokuItems, rebuilds the shared view-model lists and shows or hides each section. Notes are
 * chosen by category and latest ModifiedAt, and their JSON content is deserialized with
 * case-insensitive property names. BuildBegleiterData picks the newest companion note and passes
 * it to RenderBegleiterUi, which the sync button also calls after a successful remote sync. The
 * to-do and quick-add handlers save through _databaseService, refresh the count text, increment
 * _dataVersion and then await the optional change callback, while the complaint editor swaps a
 * read panel for an edit panel.
 */
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow
    {
        /// <summary>
        /// Rebuilds all six sections on every call, and each list field is cleared or replaced
        /// first, so a repeated call does not duplicate rows. It expects _patient, _anamnesen,
        /// _allTodos, _medications, _allNotes and _allDokuItems to be loaded before it runs.
        /// </summary>
        private void BuildSpickzettelData()
        {
            // Only the first anamnesis is consulted, both for allergies and as the complaint
            // fallback. If there is none, every firstAnamnese?. chain yields null and those parts
            // are skipped.
            var firstAnamnese = _anamnesen.FirstOrDefault();

            // 1. CAVE & UNVERTRÄGLICHKEITEN
            var caveLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(_patient.WichtigeInfo))
            {
                caveLines.Add(_patient.WichtigeInfo.Trim());
            }
            if (!string.IsNullOrWhiteSpace(firstAnamnese?.StatusQuo?.Nutrition?.Allergies))
            {
                caveLines.Add("Allergien/Unverträglichkeiten: " + firstAnamnese.StatusQuo.Nutrition.Allergies.Trim());
            }

            // The border is shown only when at least one line exists. Otherwise it collapses and
            // its old text stays in place, hidden.
            if (caveLines.Count > 0)
            {
                SpickzettelCaveText.Text = string.Join("\n", caveLines);
                SpickzettelCaveBorder.Visibility = Visibility.Visible;
            }
            else
            {
                SpickzettelCaveBorder.Visibility = Visibility.Collapsed;
            }

            // 2. AKTUELLES ANLIEGEN & BESCHWERDEN
            var mainComplaint = string.IsNullOrWhiteSpace(_patient.Hauptbeschwerde) 
                ? (firstAnamnese?.StatusQuo?.MainComplaint?.Trim() ?? string.Empty) 
                : _patient.Hauptbeschwerde.Trim();

            // Master data wins over the anamnesis. A non-blank patient value is used trimmed, then
            // the anamnesis value, then empty, and the main complaint above follows the same rule.
            // Example: patient Nebenbeschwerde "  " with anamnesis SecComplaint "Kopfschmerz "
            // gives "Kopfschmerz".
            var secComplaint = string.IsNullOrWhiteSpace(_patient.Nebenbeschwerde) 
                ? (firstAnamnese?.StatusQuo?.SecComplaint?.Trim() ?? string.Empty) 
                : _patient.Nebenbeschwerde.Trim();

            bool hasMain = !string.IsNullOrWhiteSpace(mainComplaint);
            // With no main complaint, a placeholder is shown and dimmed by opacity 0.65 and a
            // secondary brush. SetResourceReference keeps the brush as a dynamic resource, so it
            // follows theme changes.
            SpickzettelMainComplaintText.Text = hasMain ? mainComplaint : "Keine Hauptbeschwerde in den Stammdaten eingetragen.";
            SpickzettelMainComplaintText.Opacity = hasMain ? 1.0 : 0.65;
            SpickzettelMainComplaintText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, 
                hasMain ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");

            // The secondary complaint has no placeholder and disappears completely when it is
            // empty.
            if (!string.IsNullOrWhiteSpace(secComplaint))
            {
                SpickzettelSecComplaintText.Text = "Nebensymptome: " + secComplaint;
                SpickzettelSecComplaintText.Visibility = Visibility.Visible;
            }
            else
            {
                SpickzettelSecComplaintText.Visibility = Visibility.Collapsed;
            }

            // 3. TO-DOS
            _openTodos.Clear();
            // This patient's to-dos the user may see: team to-dos (no owner) and the user's own
            // private ones, as in the patient briefing.
            var currentUserId = AppSession.CurrentUser?.Id ?? string.Empty;
            // Completed to-dos are kept as well, ordered by ascending due date, so they appear
            // with a ticked checkbox. With no logged-in user, currentUserId is empty and only
            // unowned to-dos pass the filter.
            var sortedTodos = _allTodos
                .Where(x => x.PatientId == _patient.Id && (string.IsNullOrEmpty(x.OwnerUserId) || x.OwnerUserId == currentUserId))
                .OrderBy(x => x.DueDate)
                .ToList();

            foreach (var todo in sortedTodos)
            {
                // Each row keeps its entity, so the checkbox handler can write IsCompleted back to
                // that same object before saving.
                _openTodos.Add(new TreatmentTodoItemVm
                {
                    Entity = todo,
                    TaskName = todo.TaskName,
                    IsCompleted = todo.IsCompleted,
                    DueDateText = todo.DueDate.ToString("dd.MM.yyyy")
                });
            }
            // Runs after the list is filled, because it reads the final contents.
            UpdateSpickzettelTodosState();

            // 4. AKTUELLE MEDIKATION
            _activeMedItems.Clear();
            // Inactive medications are skipped. The subtitle joins the non-blank parts with " · ":
            // a self-medication with Dosierung "1-0-1" and no Bemerkung gives "Eigenmedikation ·
            // 1-0-1", and one with no parts gives an empty subtitle.
            foreach (var m in _medications.Where(x => x.IsActive))
            {
                var subtitleParts = new List<string>();
                if (m.IsEigenmedikation) subtitleParts.Add("Eigenmedikation");
                if (!string.IsNullOrWhiteSpace(m.Dosierung)) subtitleParts.Add(m.Dosierung.Trim());
                if (!string.IsNullOrWhiteSpace(m.Bemerkung)) subtitleParts.Add(m.Bemerkung.Trim());

                _activeMedItems.Add(new TreatmentMedItemVm
                {
                    MedicationEntity = m,
                    Title = m.Praeparat.Trim(),
                    Subtitle = string.Join(" · ", subtitleParts)
                });
            }

            // Medikation aus aktuellem Therapieplan ergänzen
            var latestPlanNote = _allNotes
                .Where(x => x.Kategorie == "Therapieplan")
                .OrderByDescending(x => x.ModifiedAt)
                .FirstOrDefault();

            // Only the "Therapieplan" note with the latest ModifiedAt is read. A null or blank
            // Inhalt skips the plan entirely.
            if (latestPlanNote != null && !string.IsNullOrWhiteSpace(latestPlanNote.Inhalt))
            {
                try
                {
                    // Any exception while deserializing or walking the items is caught and
                    // dropped. The medication list then keeps every row added up to that point.
                    var planData = JsonSerializer.Deserialize<PlanData>(
                        latestPlanNote.Inhalt,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (planData?.Items != null)
                    {
                        // Only items whose ItemType equals "Medication" exactly, with case, are
                        // taken.
                        var medItemsFromPlan = planData.Items.Where(x => x.ItemType == "Medication");
                        // An item is added only if no row already has the same trimmed title,
                        // ignoring case. This also covers rows added earlier from the plan, so
                        // plan "ibuprofen" after active "Ibuprofen" is skipped. Plan rows carry no
                        // MedicationEntity and fall back to a fixed subtitle when Description is
                        // blank.
                        foreach (var item in medItemsFromPlan)
                        {
                            // Vermeide Duplikate
                            if (!_activeMedItems.Any(m => m.Title.Equals(item.Title.Trim(), System.StringComparison.OrdinalIgnoreCase)))
                            {
                                _activeMedItems.Add(new TreatmentMedItemVm
                                {
                                    Title = item.Title.Trim(),
                                    Subtitle = !string.IsNullOrWhiteSpace(item.Description) ? item.Description.Trim() : "Aus aktuellem Therapieplan"
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            SpickzettelMedsItemsControl.ItemsSource = _activeMedItems;
            // The "no medication" hint uses the combined count from both sources.
            SpickzettelNoMedsText.Visibility = _activeMedItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;


            // 5. LETZTE LABORWERTE & FLAGS
            _abnormalLabItems.Clear();
            // Same selection rule as the plan: the "Laborwerte" note with the latest ModifiedAt,
            // read as PatientLabSheetData.
            var latestLabNote = _allNotes
                .Where(x => x.Kategorie == "Laborwerte")
                .OrderByDescending(x => x.ModifiedAt)
                .FirstOrDefault();

            if (latestLabNote != null && !string.IsNullOrWhiteSpace(latestLabNote.Inhalt))
            {
                try
                {
                    var labData = JsonSerializer.Deserialize<PatientLabSheetData>(
                        latestLabNote.Inhalt,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // At least one column is required. Rows whose Values dictionary is null are
                    // skipped below.
                    if (labData?.Columns != null && labData.Rows != null && labData.Columns.Count > 0)
                    {
                        // Columns are sorted newest date first, so the search below finds each
                        // row's most recent non-blank value. Example: an older column holds "5.1"
                        // and a newer one is blank, so "5.1" is used and labelled with the older
                        // column's date.
                        var orderedColumns = labData.Columns
                            .OrderByDescending(x => x.Date)
                            .ToList();

                        foreach (var row in labData.Rows)
                        {
                            if (row.Values == null) continue;

                            var latestCol = orderedColumns.FirstOrDefault(col => 
                                row.Values.TryGetValue(col.Id, out var v) && !string.IsNullOrWhiteSpace(v));

                            // A row with no non-blank value in any column produces nothing.
                            if (latestCol == null) continue;

                            // The indexer cannot miss here, because the column was chosen by
                            // TryGetValue on the same key.
                            var valStr = row.Values[latestCol.Id];
                            // The value is judged against the norm and optimal bounds. Only
                            // OutOfRange or Suboptimal results create a row, and every other
                            // status is dropped.
                            var evalRes = LabRangeEvaluator.Evaluate(valStr, row.NormMin, row.NormMax, row.OptMin, row.OptMax, row.Unit);

                            if (evalRes.Status == LabValueStatus.OutOfRange || evalRes.Status == LabValueStatus.Suboptimal)
                            {
                                bool isOutOfRange = evalRes.Status == LabValueStatus.OutOfRange;
                                string indPrefix = !string.IsNullOrWhiteSpace(evalRes.Indicator) ? evalRes.Indicator + " " : "";
                                string unitSuffix = string.IsNullOrWhiteSpace(row.Unit) ? "" : " " + row.Unit.Trim();

                                // Trimming spaces and '·' removes the separator left at the start
                                // when Category is empty, turning " · Stand <date>" into "Stand
                                // <date>".
                                string subInfoStr = $"{row.Category} · Stand {latestCol.Date:dd.MM.yyyy}".Trim(' ', '·');
                                // The indicator and the unit each bring their own space, and only
                                // when present. Example: value " 12.4", unit "mg/l" and no
                                // indicator gives "12.4 mg/l".
                                string valWithTrend = indPrefix + valStr.Trim() + unitSuffix;
                                string copyTxt = !string.IsNullOrWhiteSpace(subInfoStr) ? $"{row.Name}: {valWithTrend} ({subInfoStr})" : $"{row.Name}: {valWithTrend}";

                                // SortPriority 0 marks out-of-range and 1 marks suboptimal, and
                                // each status gets its own set of brushes from CreateFrozenBrush.
                                // CopyText is the row's line in the copy-all text.
                                _abnormalLabItems.Add(new BriefingLabItem
                                {
                                    SortPriority = isOutOfRange ? 0 : 1,
                                    ParameterName = row.Name,
                                    SubInfoText = subInfoStr,
                                    ValueWithTrend = valWithTrend,
                                    CopyText = copyTxt,
                                    RowBackground = CreateFrozenBrush(isOutOfRange ? "#0DB85C5C" : "#0DD97706"),
                                    RowBorderBrush = CreateFrozenBrush(isOutOfRange ? "#28B85C5C" : "#35D97706"),
                                    BadgeBackground = CreateFrozenBrush(isOutOfRange ? "#B85C5C" : "#D97706"),
                                    BadgeForeground = System.Windows.Media.Brushes.White
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // Reassigning the field to a new sorted list puts out-of-range values first, ordered
            // by parameter name within each group, before the list is bound.
            _abnormalLabItems = _abnormalLabItems.OrderBy(x => x.SortPriority).ThenBy(x => x.ParameterName).ToList();
            SpickzettelLabsItemsControl.ItemsSource = _abnormalLabItems;
            SpickzettelNoLabsText.Visibility = _abnormalLabItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Copy-all appears only for two or more rows. Its Tag holds the text to copy, a header
            // line and then one CopyText per line, and is set to null otherwise.
            if (_abnormalLabItems.Count > 1)
            {
                BtnSpickzettelCopyAllLabs.Tag = "Auffällige Laborwerte:\n" + string.Join("\n", _abnormalLabItems.Select(l => l.CopyText));
                BtnSpickzettelCopyAllLabs.Visibility = Visibility.Visible;
            }
            else
            {
                BtnSpickzettelCopyAllLabs.Tag = null;
                BtnSpickzettelCopyAllLabs.Visibility = Visibility.Collapsed;
            }

            // 6. LETZTE SITZUNGS-DOKUMENTATION
            if (_allDokuItems.Count > 0)
            {
                // Only the first entry of _allDokuItems is shown. Its CleanText is kept in
                // _lastDokuFullText for the copy button, and the empty branch clears it so earlier
                // text is not copied.
                var lastDoku = _allDokuItems[0];
                _lastDokuFullText = lastDoku.CleanText;
                
                SpickzettelLastDokuHeader.Text = $"📖 LETZTE DOKUMENTATION VOM {lastDoku.DateText} ({lastDoku.RelativeTimeText.ToUpperInvariant()})";
                RtfHelper.SetFormattedQuoteText(SpickzettelLastDokuText, lastDoku.CleanText);
                BtnSpickzettelCopyLastDoku.Visibility = Visibility.Visible;
            }
            else
            {
                _lastDokuFullText = string.Empty;
                SpickzettelLastDokuHeader.Text = "📖 LETZTE DOKUMENTATION";
                RtfHelper.SetFormattedQuoteText(SpickzettelLastDokuText, "Für diesen Patienten wurde noch keine Dokumentation angelegt.");
                BtnSpickzettelCopyLastDoku.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The count covers only uncompleted to-dos, but the hint appears only for an empty list. A
        /// list holding only completed items therefore shows "0 offen" without the hint. It is
        /// called after the build, after a checkbox toggle and after a quick add.
        /// </summary>
        private void UpdateSpickzettelTodosState()
        {
            var openCount = _openTodos.Count(x => !x.IsCompleted);
            SpickzettelTodoCountText.Text = $"{openCount} offen";
            SpickzettelNoTodosText.Visibility = _openTodos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }


        // =====================================================================
        // BEGLEITER DATA BUILDER
        // =====================================================================
        private void BuildBegleiterData()
        {
            // Reset first so a missing or unparsable note renders as "no companion" instead of
            // keeping the previous session. The newest note wins by ModifiedAt, with ties broken
            // by CreatedAt.
            _begleiterSession = null;
            var begleiterNote = _allNotes
                .Where(x => x.Kategorie == "BegleiterLink")
                .OrderByDescending(x => x.ModifiedAt)
                .ThenByDescending(x => x.CreatedAt)
                .FirstOrDefault();

            if (begleiterNote != null && !string.IsNullOrWhiteSpace(begleiterNote.Inhalt))
            {
                try
                {
                    _begleiterSession = JsonSerializer.Deserialize<CompanionSessionInfo>(
                        begleiterNote.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch { }
            }
            RenderBegleiterUi();
        }

        /// <summary>
        /// Shared by BuildBegleiterData and the sync handler. With no session it sets placeholder
        /// texts, hides both cards and returns before the service is called.
        /// </summary>
        private void RenderBegleiterUi()
        {
            if (_begleiterSession == null)
            {
                BegleiterTitleText.Text = "📱 Digitaler Therapie-Begleiter";
                BegleiterKpiText.Text = "Für diesen Patienten ist aktuell kein Therapie-Begleiter aktiv.";
                BegleiterTrendsCard.Visibility = Visibility.Collapsed;
                BegleiterDiaryCard.Visibility = Visibility.Collapsed;
                return;
            }

            var report = CompanionRemoteService.BuildSummaryReport(_patient, _begleiterSession);

            BegleiterTitleText.Text = "📱 " + report.PlanTitle;
            // The water part is added only for a positive average and uses two decimals, so 1.5
            // shows as "1.50" with the current culture's separator.
            string waterPart = report.AverageWaterLiters > 0 ? $" · 💧 Ø {report.AverageWaterLiters:0.00} L/Tag" : "";
            BegleiterKpiText.Text = $"Einnahme-Treue (14T): {report.Adherence14DaysText} · Aktive Tage: {report.ActiveCheckDaysCount}{waterPart}";

            // Only symptom rows with a LatestScore above zero become trends. A score of 7 shows as
            // "7 / 10".
            var trends = report.SymptomRows.Where(r => r.LatestScore > 0).Select(r => new TreatmentBegleiterTrendVm
            {
                CategoryName = r.CategoryName,
                LatestScoreText = $"{r.LatestScore} / 10",
                TrailText = $"{r.ProgressText} ({r.AverageText} · {r.TrendBadgeText})"
            }).ToList();
            
            BegleiterTrendsItemsControl.ItemsSource = trends;
            BegleiterTrendsCard.Visibility = trends.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Same rule as the lab copy button: two or more trends, one bulleted CopySnippet per
            // line, and a null Tag otherwise.
            if (trends.Count > 1)
            {
                BtnBegleiterCopyAllTrends.Tag = "Symptom- & Wohlbefinden-Verlauf:\n" + string.Join("\n", trends.Select(t => "• " + t.CopySnippet));
                BtnBegleiterCopyAllTrends.Visibility = Visibility.Visible;
            }
            else
            {
                BtnBegleiterCopyAllTrends.Tag = null;
                BtnBegleiterCopyAllTrends.Visibility = Visibility.Collapsed;
            }

            // Check-ins without a note are skipped, and the diary card is hidden when none remain.
            // A null RecentCheckins counts as empty.
            var diary = new List<TreatmentBegleiterDiaryVm>();
            if (report.RecentCheckins != null)
            {
                foreach (var entry in report.RecentCheckins)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Note))
                    {
                        diary.Add(new TreatmentBegleiterDiaryVm
                        {
                            HeaderText = $"📅 Eintrag vom {entry.DisplayDate}",
                            BodyText = entry.Note.Trim()
                        });
                    }
                }
            }

            BegleiterDiaryItemsControl.ItemsSource = diary;
            BegleiterDiaryCard.Visibility = diary.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The button is disabled during the sync and re-enabled in finally, whatever the outcome.
        /// The UI re-renders and _dataVersion increments atomically only when the service reports a
        /// sync and returns a session. The third tuple element is ignored, and exceptions are
        /// dropped.
        /// </summary>
        private async void BtnSyncBegleiterNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnSyncBegleiterNow.IsEnabled = false;
                var (hasSynced, updatedSession, _) = await CompanionRemoteService.SyncPatientCompanionAsync(_databaseService, _patient.Id);
                if (hasSynced && updatedSession != null)
                {
                    _begleiterSession = updatedSession;
                    RenderBegleiterUi();
                    System.Threading.Interlocked.Increment(ref _dataVersion);
                }
            }
            catch { }
            finally { BtnSyncBegleiterNow.IsEnabled = true; }
        }


        // =====================================================================
        // QUICK TODO
        // =====================================================================
        private async void SpickzettelTodoCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Works only when the checkbox Tag carries the row. It copies item.IsCompleted onto
            // the entity, so that value must already reflect the checkbox when Click fires. The
            // order is save, refresh the count, bump the version, then await the callback.
            if (sender is System.Windows.Controls.CheckBox cb && cb.Tag is TreatmentTodoItemVm item)
            {
                item.Entity.IsCompleted = item.IsCompleted;
                await _databaseService.SaveTodoAsync(item.Entity);
                UpdateSpickzettelTodosState();
                System.Threading.Interlocked.Increment(ref _dataVersion);
                if (_onDataChangedCallback != null)
                {
                    await _onDataChangedCallback();
                }
            }
        }

        private async void BtnAddQuickTodo_Click(object sender, RoutedEventArgs e)
        {
            await AddQuickTodoInternalAsync();
        }

        private async void TxtQuickTodo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Marking Enter as handled stops it from going further before the same add routine
                // the button uses runs.
                e.Handled = true;
                await AddQuickTodoInternalAsync();
            }
        }

        /// <summary>
        /// Blank or whitespace input is ignored. The new to-do gets a GUID in "N" format (32 hex
        /// digits, no dashes) and is due seven days from today. It is saved before the box is
        /// cleared, so if saving throws, the remaining steps do not run and the typed text stays.
        /// </summary>
        private async Task AddQuickTodoInternalAsync()
        {
            var text = TxtQuickTodo.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return;

            var todo = new TodoEntity
            {
                Id = System.Guid.NewGuid().ToString("N"),
                TaskName = text,
                IsCompleted = false,
                DueDate = System.DateTime.Today.AddDays(7),
                PatientId = _patient.Id,
                PatientName = _patient.DisplayName
            };

            await _databaseService.SaveTodoAsync(todo);

            TxtQuickTodo.Text = string.Empty;
            
            // The new row is appended at the end rather than by due date. Order by date returns
            // only when BuildSpickzettelData runs again.
            _openTodos.Add(new TreatmentTodoItemVm
            {
                Entity = todo,
                TaskName = todo.TaskName,
                IsCompleted = false,
                DueDateText = todo.DueDate.ToString("dd.MM.yyyy")
            });

            UpdateSpickzettelTodosState();
            System.Threading.Interlocked.Increment(ref _dataVersion);
            
            if (_onDataChangedCallback != null)
            {
                await _onDataChangedCallback();
            }
        }


        // =====================================================================
        // COMPLAIN EDIT PANEL
        // =====================================================================
        private void BtnEditMainComplaint_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles the editor, using the edit panel's visibility as the current
            // state.
            bool isEditing = SpickzettelComplaintEditPanel.Visibility == Visibility.Visible;
            if (isEditing)
            {
                CancelMainComplaintEdit();
            }
            else
            {
                OpenMainComplaintEdit();
            }
        }

        private void SpickzettelComplaintReadPanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double click opens the editor, and marking it handled stops the event from
            // going further.
            if (e.ClickCount >= 2)
            {
                e.Handled = true;
                OpenMainComplaintEdit();
            }
        }

        private void OpenMainComplaintEdit()
        {
            // The editor is prefilled with the same fallback used for display, so it starts with
            // the text that was shown. The caret is placed at the end after focusing.
            var firstAnamnese = _anamnesen.FirstOrDefault();
            TxtEditHauptbeschwerde.Text = string.IsNullOrWhiteSpace(_patient.Hauptbeschwerde) 
                ? (firstAnamnese?.StatusQuo?.MainComplaint?.Trim() ?? string.Empty) 
                : _patient.Hauptbeschwerde.Trim();
            TxtEditNebenbeschwerde.Text = string.IsNullOrWhiteSpace(_patient.Nebenbeschwerde) 
                ? (firstAnamnese?.StatusQuo?.SecComplaint?.Trim() ?? string.Empty) 
                : _patient.Nebenbeschwerde.Trim();

            SpickzettelComplaintReadPanel.Visibility = Visibility.Collapsed;
            SpickzettelComplaintEditPanel.Visibility = Visibility.Visible;
            TxtEditHauptbeschwerde.Focus();
            TxtEditHauptbeschwerde.CaretIndex = TxtEditHauptbeschwerde.Text.Length;
        }

        /// <summary>
        /// Cancelling only swaps the panels. The text boxes keep any typed text until the next open
        /// overwrites them.
        /// </summary>
        private void CancelMainComplaintEdit()
        {
            SpickzettelComplaintEditPanel.Visibility = Visibility.Collapsed;
            SpickzettelComplaintReadPanel.Visibility = Visibility.Visible;
        }

        private void BtnCancelMainComplaint_Click(object sender, RoutedEventArgs e)
        {
            CancelMainComplaintEdit();
        }

        private async void BtnSaveMainComplaint_Click(object sender, RoutedEventArgs e)
        {
            await SaveMainComplaintInternalAsync();
        }

        /// <summary>
        /// Enter saves and Escape cancels, and both are marked handled. Every other key passes
        /// through to the text box.
        /// </summary>
        private async void TxtEditComplaint_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                await SaveMainComplaintInternalAsync();
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CancelMainComplaintEdit();
            }
        }
    }
}
