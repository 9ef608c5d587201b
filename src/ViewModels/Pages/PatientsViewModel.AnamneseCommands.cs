/*
 * Handles the web anamnesis forms on the patients page: viewing them, importing self-medication
 * from them, deleting them, exporting a filled PDF, and editing per-category notes through a
 * dialog built in code. It also holds state for the Begleiter tab: lock flags, expand/collapse
 * toggles, a plan-builder hand-off, message search filtering, a sub-view switch and visibility
 * flags derived from collection counts. The commands share SelectedPatient and SelectedAnamnese,
 * and the write paths are guarded by CanSaveData. Note edits write into the anamnese object,
 * serialize the whole object back into its stored patient note, and then rebuild the dynamic view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// A null parameter does nothing. ShowDialog blocks until the detail window is closed, so
        /// nothing runs after it while the window is open.
        /// </summary>
        [RelayCommand]
        private void ProcessAnamnese(WebAnamneseDto? anamnese)
        {
            if (anamnese == null) return;

            var window = new AnamneseDetailWindow(anamnese, false);
            window.ShowDialog();
        }

        /// <summary>Übernimmt die erkannten Eigenmedikations-Arzneimittel aus der
        /// Anamnese über den Import-Dialog in den Medikamentenplan des Patienten.</summary>
        [RelayCommand]
        private async Task ImportAnamneseMedicationsAsync(WebAnamneseDto? anamnese)
        {
            // The CanSaveData guard runs first, so in a read-only state neither the import dialog
            // nor a database call happens.
            if (!CanSaveData()) return;
            // When the command gets no parameter it falls back to the currently selected anamnese.
            // It still needs a selected patient as the target of the import.
            var src = anamnese ?? SelectedAnamnese;
            if (src is null || SelectedPatient is null) return;

            // The helper returns how many items were imported. Zero skips both the list reload and
            // the snackbar.
            var imported = await AnamneseMedicationHelper.ShowImportDialogAsync(SelectedPatient, src, _databaseService);
            if (imported > 0)
            {
                // Liste sofort aktualisieren, damit der übernommene/angepasste
                // Eintrag ohne Tab-Wechsel sichtbar ist.
                await LoadMedicationsAsync(SelectedPatient.Id);
                // The wording follows the count: 1 gives "1 Präparat wurde …", 3 gives "3
                // Präparate wurden …".
                _snackbarService.Show("Eigenmedikation übernommen", $"{imported} {(imported == 1 ? "Präparat wurde" : "Präparate wurden")} als Eigenmedikation in den Medikamentenplan übernommen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.SaveEdit24), TimeSpan.FromSeconds(4));
            }
        }

        [RelayCommand]
        private async Task DeleteAnamneseAsync(WebAnamneseDto? anamnese)
        {
            // Deletion is a write, so it uses the same CanSaveData guard. A null anamnese or a
            // "No" answer leaves everything unchanged.
            if (!CanSaveData()) return;
            if (anamnese != null)
            {
                var result = AppDialog.Show("Diesen Anamnesebogen verwerfen/löschen?", "Löschen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // The stored note is looked up by the anamnese's FirestoreId. If no note is
                    // found, nothing is deleted in the database, but the item is still removed
                    // from the list below.
                    var note = await _databaseService.GetNoteByIdAsync(anamnese.FirestoreId);
                    if (note != null)
                    {
                        await _databaseService.DeletePatientNoteAsync(note);
                    }
                    PatientAnamnesen.Remove(anamnese);
                    // Selects the first remaining anamnese after removal, or null when the list is
                    // now empty.
                    SelectedAnamnese = PatientAnamnesen.FirstOrDefault();
                }
            }
        }

        [RelayCommand]
        private async Task PrintFilledAnamneseAsync(WebAnamneseDto? anamnese)
        {
            if (anamnese == null || SelectedPatient == null) return;

            // The suggested file name combines the patient's last name with today's date in
            // yyyyMMdd format. The filter restricts the dialog to .pdf files.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Anamnesebogen exportieren",
                Filter = "PDF Datei (*.pdf)|*.pdf",
                FileName = $"Anamnesebogen_{SelectedPatient.Nachname}_{DateTime.Today:yyyyMMdd}.pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The PDF service is resolved from the application's service container at call
                    // time rather than held as a field.
                    var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
                    await pdfService.GenerateFilledAnamnesePdfAsync(anamnese, dlg.FileName);

                    // UseShellExecute = true lets the shell open the PDF with its associated
                    // viewer. A PDF path is not an executable, so it could not be started
                    // directly.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dlg.FileName,
                        UseShellExecute = true
                    });

                    _snackbarService.Show("Erfolgreich", "PDF wurde erstellt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
                }
                catch (System.IO.IOException)
                {
                    // Das passiert, wenn die PDF noch geöffnet ist
                    AppDialog.Show("Die PDF konnte nicht überschrieben werden, da sie aktuell geöffnet ist.\n\nBitte schließe die Datei und versuche es erneut.", "Datei gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    // The IOException case is caught first, which gives a locked output file its
                    // own message. This handler covers every other failure, whether from
                    // generating the file or from opening it.
                    AppDialog.Show($"Fehler beim PDF Export:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        [RelayCommand]
        private async Task EditCategoryNote(string categoryName)
        {
            // A blank category name or no selected anamnese does nothing. StatusQuo is then
            // created when missing, because both save branches below write into it.
            if (SelectedAnamnese == null || string.IsNullOrWhiteSpace(categoryName)) return;
            SelectedAnamnese.StatusQuo ??= new StatusQuoDto();

            // The category is matched case-insensitively against the dynamic view to get a display
            // title. When nothing matches, the raw category name is used as the title.
            var categoryData = DynamicAnamneseView.FirstOrDefault(d => string.Equals(d.Category, categoryName, StringComparison.OrdinalIgnoreCase));
            var dialogTitle = categoryData?.Title ?? categoryName;
            var promptMessage = $"Notiz bearbeiten: {dialogTitle}";

            // A missing note is treated as empty text, so the dialog and the comparison below
            // never deal with null.
            var currentText = GetCategoryNote(SelectedAnamnese, categoryName, dialogTitle) ?? string.Empty;
            var updatedText = PromptForNote(promptMessage, currentText);

            // PromptForNote returns currentText on cancel, so identical text counts as a cancel.
            // Saved text is trimmed, so a note whose only change is removed surrounding whitespace
            // is still saved.
            if (updatedText == currentText) return; // Abbruch

            // SAVE LOGIC: Call Typed Method (or fallback)
            if (SetTypedCategoryNote(SelectedAnamnese, categoryName, updatedText))
            {
                // The typed field now holds the note. Any custom note stored under the exact
                // category name is dropped, so the value is not kept in two places.
                SelectedAnamnese.StatusQuo.CustomNotes?.Remove(categoryName);
            }
            else
            {
                SelectedAnamnese.StatusQuo.CustomNotes ??= new Dictionary<string, string>();
                // Custom notes are keyed by the normalized title. Every existing key that
                // normalizes to the same value is removed first, then one entry is written. ToList
                // is needed because removing keys while enumerating the dictionary's Keys would
                // throw.
                var cleanKey = WebAnamneseDto.NormalizeTitle(categoryName);
                // Remove existing key variations (normalized duplicates) before re-setting
                foreach (var dupKey in SelectedAnamnese.StatusQuo.CustomNotes.Keys.Where(k => WebAnamneseDto.NormalizeTitle(k) == cleanKey).ToList())
                {
                    SelectedAnamnese.StatusQuo.CustomNotes.Remove(dupKey);
                }
                SelectedAnamnese.StatusQuo.CustomNotes[cleanKey] = updatedText;
            }

            // Persist to DB
            if (_databaseService != null && !string.IsNullOrWhiteSpace(SelectedAnamnese.FirestoreId))
            {
                // The database is only updated when the anamnese has a FirestoreId and a stored
                // note exists for it. Otherwise the edit stays in memory only.
                var note = await _databaseService.GetNoteByIdAsync(SelectedAnamnese.FirestoreId);
                if (note != null)
                {
                    // The whole anamnese is serialized into Inhalt, replacing the note's previous
                    // content, not just the edited category.
                    note.Inhalt = JsonSerializer.Serialize(SelectedAnamnese);
                    await _databaseService.SavePatientNoteAsync(note);
                }
            }

            // Refresh UI
            BuildDynamicViewAsync(SelectedAnamnese);
        }

        /// <summary>
        /// Builds a modal note editor in code. It returns the trimmed text when Save is pressed,
        /// and the unchanged currentText on cancel or any other way of closing.
        /// </summary>
        private string PromptForNote(string title, string currentText)
        {
            var font = new FontFamily("Segoe UI Light");
            var window = new FluentWindow
            {
                Title = title,
                Width = 500, Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ExtendsContentIntoTitleBar = true,
                WindowBackdropType = WindowBackdropType.Mica,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")),
                FontFamily = font
            };

            var grid = new Grid { Margin = new Thickness(20) };
            // Row 0 takes all remaining height for the text box. Row 1 sizes to the button panel
            // beneath it.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var inputBorder = new Border
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // AcceptsReturn allows multi-line notes. Because the text box handles Enter itself,
            // pressing Enter inside it adds a line break instead of activating the default Save
            // button.
            var textBox = new TextBox
            {
                Text = currentText,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12),
                FontSize = 15,
                FontFamily = font,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent
            };

            inputBorder.Child = textBox;
            Grid.SetRow(inputBorder, 0);
            grid.Children.Add(inputBorder);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(btnPanel, 1);

            var templatePrimaryStyle = CreateModernButtonStyle("#4CAF50", "#FFFFFF", "Transparent");
            var templateSecondaryStyle = CreateModernButtonStyle("#FFFFFF", "#333333", "#CBD5E1");

            // IsCancel maps the Escape key to this button.
            var btnCancel = new Button { Content = "Abbrechen", Width = 110, Height = 36, Style = templateSecondaryStyle, IsCancel = true };
            btnCancel.Click += (s, e) => { window.DialogResult = false; window.Close(); };

            var btnSave = new Button { Content = "Speichern", Width = 110, Height = 36, Margin = new Thickness(0, 0, 10, 0), Style = templatePrimaryStyle, IsDefault = true };
            btnSave.Click += (s, e) => { window.DialogResult = true; window.Close(); };

            btnPanel.Children.Add(btnCancel);
            // Buttons are added Cancel first, so Cancel sits to the left of Save in the
            // right-aligned panel.
            btnPanel.Children.Add(btnSave);
            grid.Children.Add(btnPanel);

            App.WrapWithFluentTitleBar(window, grid);

            // Focus is set on Loaded because the text box cannot take focus before the window is
            // shown. The caret is placed at the end so typing appends to the existing note.
            window.Loaded += (s, e) => { textBox.Focus(); textBox.CaretIndex = textBox.Text.Length; };

            // ShowDialog returns true only when Save set DialogResult to true. Cancel and closing
            // the window both lead to the currentText return.
            if (window.ShowDialog() == true)
                return textBox.Text.Trim();

            return currentText;
        }

        /// <summary>
        /// Produces a Button style whose template replaces the default look with a Border with
        /// rounded corners. The Border's background, border brush and thickness are template-bound
        /// to the button's own properties, so the setters above control its appearance. The colour
        /// arguments are parsed by ColorConverter, which accepts both hex codes and the name
        /// "Transparent".
        /// </summary>
        private Style CreateModernButtonStyle(string bgColorHex, string fgColorHex, string borderColorHex)
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColorHex))));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgColorHex))));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColorHex))));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI Light")));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
            style.Setters.Add(new Setter(Control.CursorProperty, System.Windows.Input.Cursors.Hand));

            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;

            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            template.Triggers.Add(hoverTrigger);

            // The pressed trigger is added after the hover trigger. Since later triggers win when
            // both apply, a pressed button shows opacity 0.7 rather than 0.85.
            var pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7));
            template.Triggers.Add(pressTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        // =====================================================================
        // --- NEUER TAB LOGIK: BEGLEITER ---
        // =====================================================================

        public bool IsBegleiterUnlocked => Core.AppSession.IsUltra || _tourTemporarilyUnlockedBegleiter;
        /// <summary>
        /// The tab is unlocked either by the session's IsUltra flag or by the temporary tour
        /// unlock. The locked flag is the inverse, for bindings that need it.
        /// </summary>
        public bool IsBegleiterLocked => !IsBegleiterUnlocked;

        // Negation für XAML
        public bool HasNoActiveBegleiter => !HasActiveBegleiter;
        public bool HasBegleiterBadge => BegleiterBadgeCount > 0;
        /// <summary>
        /// The arrow and verb follow the expanded state, and the count is read live. For example,
        /// an expanded list with 3 items reads "▴ Präparate-Liste einklappen (3)".
        /// </summary>
        public string BegleiterMedicationsToggleText => IsBegleiterMedicationsExpanded ? $"▴ Präparate-Liste einklappen ({BegleiterPlanItems.Count})" : $"▾ Präparate-Liste ausklappen ({BegleiterPlanItems.Count})";
        public string BegleiterAdherenceToggleText => IsBegleiterAdherenceExpanded ? $"▴ Präparate einklappen ({BegleiterMedicationAdherenceList.Count})" : $"▾ Präparate ausklappen ({BegleiterMedicationAdherenceList.Count})";

        [RelayCommand]
        private void ToggleBegleiterMedicationsExpanded()
        {
            IsBegleiterMedicationsExpanded = !IsBegleiterMedicationsExpanded;
        }

        [RelayCommand]
        private void ToggleBegleiterAdherenceExpanded()
        {
            IsBegleiterAdherenceExpanded = !IsBegleiterAdherenceExpanded;
        }

        public string BegleiterCategoriesToggleText => IsBegleiterCategoriesExpanded ? $"▴ Skalen einklappen ({BegleiterDiaryCategories.Count})" : $"▾ Skalen anpassen ({BegleiterDiaryCategories.Count})";

        [RelayCommand]
        private void ToggleBegleiterCategoriesExpanded()
        {
            IsBegleiterCategoriesExpanded = !IsBegleiterCategoriesExpanded;
        }

        /// <summary>
        /// Öffnet den Plan-Builder (Plan bearbeiten) aus dem Begleiter-Tab.
        /// </summary>
        [RelayCommand]
        private async Task EditBegleiterPlanInBuilderAsync()
        {
            // The newest note among the three plan categories is chosen by ModifiedAt, then
            // CreatedAt. It may be null when the patient has no such note.
            if (!CanSaveData() || SelectedPatient == null) return;
            var patient = SelectedPatient!;
            var patientId = patient.Id;
            var note = (await _databaseService.GetNotesForPatientAsync(patientId))
                .Where(n => n.Kategorie == "Behandlungsplan" || n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie")
                .OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();

            // Capture Begleiter-Session state before opening builder
            var capturedBegleiterNote = _currentBegleiterNote;
            // These values are captured before the non-modal builder opens, so the callback uses
            // the session that existed at that moment even if fields change later. A positive
            // ExpiresInDays on the session is kept. Null, zero or a negative value falls back to
            // the selected expiry option.
            var capturedPin = _currentBegleiterSession?.Pin;
            var capturedExpiryDays = _currentBegleiterSession?.ExpiresInDays is > 0
                ? _currentBegleiterSession.ExpiresInDays
                : ParseExpiryDaysOption(SelectedBegleiterExpiryOption);

            OpenPlanBuilderNonModal(patient, note, async builderWin =>
            {
                // Nothing is pushed unless the builder reports that it saved.
                if (!builderWin.WasSaved) return;
                // Plan gespeichert → neu holen + Payload mit Begleiter-Session re-pushen
                var tmp = (await _databaseService.GetNotesForPatientAsync(patientId))
                    .Where(n => n.Kategorie == "Behandlungsplan" || n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie")
                    .OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
                if (tmp != null && !string.IsNullOrWhiteSpace(tmp.Inhalt))
                {
                    try
                    {
                        var updatedPlan = JsonSerializer.Deserialize<PlanData>(tmp.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A plan that fails to deserialize or has no items is not pushed to the
                        // companion service.
                        if (updatedPlan != null && updatedPlan.Items.Count > 0)
                        {
                            var settings = GetPraxisSettings();
                            var payload = CompanionRemoteService.BuildPayload(patient, updatedPlan, settings);
                            // The captured note and PIN are passed so the existing session is
                            // reused. Only the pushed flag and the refreshed session are used from
                            // the result.
                            var (pushed, refreshedSession, _) = await CompanionRemoteService.CreateOrUpdateAsync(
                                _databaseService, patient, payload,
                                capturedBegleiterNote, capturedPin,
                                false, capturedExpiryDays);
                            if (pushed && refreshedSession != null)
                            {
                                // The UI is updated only if the same patient is still selected, so
                                // one patient's session is never shown for another.
                                if (SelectedPatient?.Id == patientId)
                                    ApplyBegleiterSessionToUi(refreshedSession);
                            }
                        }
                    }
                    catch { /* Plan bleibt wie abgespeichert */ }
                }
            });
        }

        // --- BEGLEITER: NACHRICHTEN-SUCHE + REPLY ---

        public string? BegleiterMessageSearchText
        {
            get => _begleiterMessageSearchText;
            // SetProperty returns true only when the value actually changed, so the filter is
            // rebuilt only on real edits to the search text.
            set { if (SetProperty(ref _begleiterMessageSearchText, value)) RefreshFilteredBegleiterMessages(); }
        }

        public string? BegleiterReplyText
        {
            get => _begleiterReplyText;
            set { SetProperty(ref _begleiterReplyText, value); }
        }

        // --- Doku-View Toggle (Kommunikation/Behandlungen) ---

        public bool IsDokuCommunicationSubView
        {
            get => _isDokuCommunicationSubView;
            set
            {
                // IsDokuTreatmentsSubView is derived from this flag, so a change to it is
                // announced here as well.
                if (SetProperty(ref _isDokuCommunicationSubView, value))
                    OnPropertyChanged(nameof(IsDokuTreatmentsSubView));
            }
        }

        public bool IsDokuTreatmentsSubView => !IsDokuCommunicationSubView;

        [RelayCommand]
        private void ShowDokuTreatmentsSubView() => IsDokuCommunicationSubView = false;

        [RelayCommand]
        private void ShowDokuCommunicationSubView() => IsDokuCommunicationSubView = true;

        // --- BEGLEITER: NACHRICHTEN-HELPERS (B3) ---

        // Convenience-Properties für XAML
        public bool HasBegleiterMessages => FilteredBegleiterMessages.Count > 0;
        public bool HasNoBegleiterMessages => FilteredBegleiterMessages.Count == 0;
        public string BegleiterMessagesTabHeader => $"💬 Kommunikation ({BegleiterMessages.Count})";

        /// <summary>
        /// Rebuilds the filtered list from all messages. An empty or whitespace-only query shows
        /// everything. Otherwise a message matches if its text, sender name or display timestamp
        /// contains the query, ignoring case; null fields never match. For example, " termin " is
        /// trimmed to "termin" and matches the text "Terminänderung".
        /// </summary>
        private void RefreshFilteredBegleiterMessages()
        {
            FilteredBegleiterMessages.Clear();
            var query = (BegleiterMessageSearchText ?? string.Empty).Trim();
            foreach (var msg in BegleiterMessages)
            {
                if (string.IsNullOrEmpty(query)
                    || (msg.Text != null && msg.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
                    || (msg.SenderName != null && msg.SenderName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    || (msg.DisplayTimestamp != null && msg.DisplayTimestamp.Contains(query, StringComparison.OrdinalIgnoreCase)))
                {
                    FilteredBegleiterMessages.Add(msg);
                }
            }
            // Signal XAML that dependent properties have changed
            OnPropertyChanged(nameof(HasBegleiterMessages));
            OnPropertyChanged(nameof(HasNoBegleiterMessages));
            OnPropertyChanged(nameof(BegleiterMessagesTabHeader));
        }

        // --- BEGLEITER: DOKU-HELPERS (B4 + BL.3) ---

        // Plan-Historie: mind. 2 Einträge → "Plan-Historie" aufklappbar
        public bool HasBegleiterPlanHistory => BegleiterPlanHistory.Count > 1;

        /// <summary>
        /// Aktuell zugewiesener Plan vorhanden?
        /// </summary>
        public bool HasBegleiterPlanItems => BegleiterPlanItems.Count > 0;
        public bool HasNoBegleiterPlanItems => BegleiterPlanItems.Count == 0;
        public bool HasBegleiterPendingUploads => BegleiterPendingUploads.Count > 0;
        public bool HasNoBegleiterPendingUploads => BegleiterPendingUploads.Count == 0;

        public bool HasBegleiterDiaryEntries => BegleiterDiaryEntries.Count > 0;
        public bool HasNoBegleiterDiaryEntries => BegleiterDiaryEntries.Count == 0;

        public bool HasBegleiterNutritionEntries => BegleiterNutritionEntries.Count > 0;
        public bool HasNoBegleiterNutritionEntries => BegleiterNutritionEntries.Count == 0;

        public bool HasBegleiterMedicationAdherence => BegleiterMedicationAdherenceList.Count > 0;
        /// <summary>
        /// The adherence table appears only when the section is expanded and there is at least one
        /// adherence entry.
        /// </summary>
        public bool IsBegleiterAdherenceTableVisible => IsBegleiterAdherenceExpanded && HasBegleiterMedicationAdherence;
    }
}
