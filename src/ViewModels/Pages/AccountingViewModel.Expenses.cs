/*
 * Handles the expense side of the accounting page: one-off cashbook expenses, recurring expense
 * subscriptions and their receipt attachments. User input sits in bound properties such as
 * NewExpenseAmount or EditRecurringAmount. The save commands validate and parse that input, build
 * or change an entity, copy any chosen receipt into BelegCloudHelper.BelegeFolder under a fresh
 * name, persist the entity through _databaseService and then pass the file to UploadBelegAsync.
 * Editing takes two steps: EditExpense or EditRecurringExpense fills the form and keeps the target
 * entity in a private field, and the matching save or cancel command then uses that field and
 * clears it. Each command that changes stored data ends with LoadDataAsync, so the shown lists are
 * rebuilt from storage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AccountingViewModel : ObservableObject
    {
        // --- AUSGABEN ERFASSEN ---------------------------------------------------
        [RelayCommand]
        private async Task SaveExpenseAsync()
        {
            // Saves the expense form in one of three ways: as a new recurring subscription, as a
            // new cashbook entry, or as an update of the entry loaded by EditExpense. Each failed
            // check shows a snackbar and returns before anything is stored. The licence check
            // comes first, so in read-only mode no later step runs, not even a file copy.
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbarService.Show("Lese-Modus", "Deine Lizenz ist abgelaufen. Ausgaben können nicht gespeichert werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.LockClosed24), TimeSpan.FromSeconds(4));
                return;
            }

            if (string.IsNullOrWhiteSpace(NewExpenseDescription) || string.IsNullOrWhiteSpace(NewExpenseAmount))
            {
                _snackbarService.Show("Fehler", "Bitte Beschreibung und Betrag eingeben.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            // The euro sign is stripped so input such as '150,50 €' still parses. TryParse uses
            // the current culture, so the decimal separator typed must match that culture.
            if (!decimal.TryParse(NewExpenseAmount.Replace("€", "").Trim(), out decimal betrag))
            {
                _snackbarService.Show("Fehler", "Ungültiger Betrag (z.B. 150,50 eingeben).", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            // With the profile selector hidden, every expense is booked to MAIN. With it shown,
            // the aggregated 'ALL' choice cannot hold a booking, so a concrete profile is
            // required.
            string targetProfileId = "MAIN";
            if (ShowProfileSelector)
            {
                if (SelectedExpenseProfile == null || SelectedExpenseProfile.Id == "ALL")
                {
                    _snackbarService.Show("Fehler", "Bitte wähle oben im Dropdown einen konkreten Geschäftszweig (z.B. Hauptprofil) aus, um diese Ausgabe zu verbuchen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                    return;
                }
                targetProfileId = SelectedExpenseProfile.Id;
            }

            string finalDescription = NewExpenseDescription.Trim();

            // Nur anteilig betriebliche Ausgaben werden auf den betrieblichen Anteil reduziert
            decimal businessShareFactor = GetSelectedBusinessShareFactor();
            // The reduction applies only to new expenses, because an edited entry already stores
            // the reduced amount and EditExpense resets the share to 100 %. Example: factor 0.5
            // and input 150.50 give betrag 75.25 and sharePercent 50; factor 0.3 and input 33.35
            // give 10.005, which rounds away from zero to 10.01.
            if (businessShareFactor < 1.0m && !IsEditingExpense)
            {
                decimal grossAmount = betrag;
                betrag = Math.Round(grossAmount * businessShareFactor, 2, MidpointRounding.AwayFromZero);
                int sharePercent = (int)Math.Round(businessShareFactor * 100m);
                // The note is appended only if the text does not already mention 'betrieblich', so
                // a description that already carries the note gets no second one.
                if (!finalDescription.Contains("betrieblich", StringComparison.OrdinalIgnoreCase))
                {
                    finalDescription = $"{finalDescription} ({sharePercent}% betrieblich von {grossAmount:N2} €)";
                }
            }

            // Only the two reverse-charge codes carry a rate and a computed tax amount; every
            // other treatment stores 0 for both. The amount is taken from betrag after the
            // business-share reduction, rounded to two decimals away from zero.
            string taxTreatmentCode = MapTaxTreatmentLabelToCode(SelectedTaxTreatment);
            bool isReverseCharge = taxTreatmentCode == "ReverseChargeEU" || taxTreatmentCode == "ReverseChargeOther";
            decimal rcRate = isReverseCharge ? ParseReverseChargeRate(SelectedReverseChargeRate) : 0m;
            decimal rcAmount = isReverseCharge ? Math.Round(betrag * rcRate, 2, MidpointRounding.AwayFromZero) : 0m;

            // A subscription is created only for new input; while editing, the form always updates
            // the loaded cashbook entry, even if the recurring flag is set. The subscription has
            // no receipt number, and its schedule starts at NewExpenseDate.
            if (IsRecurringExpense && !IsEditingExpense)
            {
                var abo = new RecurringExpenseEntity
                {
                    Beschreibung = finalDescription,
                    NextDueDate = NewExpenseDate,
                    BetragAusgang = betrag,
                    Kategorie = SelectedExpenseCategory,
                    Zahlart = "EÜR",
                    TaxTreatment = taxTreatmentCode,
                    ReverseChargeTaxRate = rcRate,
                    ReverseChargeTaxAmount = rcAmount,
                    ProfilId = targetProfileId,
                    Interval = SelectedRecurringInterval,
                    IsActive = true,
                    AttachmentFile = string.Empty
                };

                // The receipt is copied before the database save, so a locked or unreadable file
                // aborts the save with nothing persisted. Only the bare file name is stored,
                // relative to BelegeFolder; it is built from today's date and eight hex digits of
                // a new GUID, so repeated uploads get different names.
                if (!string.IsNullOrEmpty(_tempAttachmentFullPath) && File.Exists(_tempAttachmentFullPath))
                {
                    try
                    {
                        string belegeFolder = BelegCloudHelper.BelegeFolder;
                        string extension = Path.GetExtension(_tempAttachmentFullPath);
                        string newFileName = $"Beleg_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{extension}";
                        string targetPath = Path.Combine(belegeFolder, newFileName);
                        File.Copy(_tempAttachmentFullPath, targetPath, true);
                        abo.AttachmentFile = newFileName;
                    }
                    catch (Exception ex)
                    {
                        _snackbarService.Show("Beleg blockiert", "Der Anhang konnte nicht gespeichert werden (Evtl. geöffnet?): " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                        return;
                    }
                }

                try
                {
                    // The upload runs only after the record is saved. A failed upload is reported
                    // by UploadBelegAsync as a warning and does not undo the save.
                    await _databaseService.SaveRecurringExpenseAsync(abo);
                    if (!string.IsNullOrEmpty(abo.AttachmentFile))
                    {
                        await UploadBelegAsync(abo.AttachmentFile);
                    }
                    _snackbarService.Show("Abo Gespeichert", "Wiederkehrende Ausgabe erfolgreich angelegt. Fälligkeiten werden ab dem Startdatum gebucht.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CalendarCheckmark24), TimeSpan.FromSeconds(4));
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler", "Fehler beim Speichern: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                    return;
                }
            }
            else
            {
                CashbookEntryEntity entry;
                // Edit path: the loaded entity is changed in place. An empty receipt field keeps
                // the old BelegNummer instead of blanking it, and no duplicate-number check runs
                // on this path.
                if (IsEditingExpense && _editingExpenseEntity != null)
                {
                    entry = _editingExpenseEntity;
                    entry.Datum = NewExpenseDate;
                    entry.BelegNummer = string.IsNullOrWhiteSpace(NewExpenseReceipt) ? entry.BelegNummer : NewExpenseReceipt;
                    entry.Beschreibung = finalDescription;
                    entry.Kategorie = SelectedExpenseCategory;
                    entry.Zahlart = "EÜR";
                    entry.BetragAusgang = betrag;
                    entry.TaxTreatment = taxTreatmentCode;
                    entry.ReverseChargeTaxRate = rcRate;
                    entry.ReverseChargeTaxAmount = rcAmount;
                    entry.ProfilId = targetProfileId;
                }
                else
                {
                    // A typed receipt number is used as it is. Otherwise one is generated as
                    // 'EB-', the current date as yyMMdd, a dash, and four uppercase hex characters
                    // from a new GUID.
                    string sichereBelegNummer = !string.IsNullOrWhiteSpace(NewExpenseReceipt)
                        ? NewExpenseReceipt
                        : $"EB-{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper()}";

                    // All cashbook entries are loaded to test the number. The comparison ignores
                    // case, so 'eb-1' and 'EB-1' count as the same number and the save is refused.
                    var existingEntries = await _databaseService.GetAllCashbookEntriesAsync();
                    if (existingEntries.Any(e => e.BelegNummer.Equals(sichereBelegNummer, StringComparison.OrdinalIgnoreCase)))
                    {
                        _snackbarService.Show("Nummer vergeben", "Die Belegnummer '" + sichereBelegNummer + "' wurde bereits genutzt! Bitte wähle eine andere.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                        return;
                    }

                    entry = new CashbookEntryEntity
                    {
                        Datum = NewExpenseDate,
                        BelegNummer = sichereBelegNummer,
                        Beschreibung = finalDescription,
                        Kategorie = SelectedExpenseCategory,
                        Zahlart = "EÜR",
                        BetragAusgang = betrag,
                        BetragEingang = 0m,
                        TaxTreatment = taxTreatmentCode,
                        ReverseChargeTaxRate = rcRate,
                        ReverseChargeTaxAmount = rcAmount,
                        ProfilId = targetProfileId
                    };
                }

                // The Id is taken before saving so the cleanup below can confirm that the save
                // updated this same record before it deletes that record's old receipt.
                string previousEntryId = entry.Id ?? string.Empty;
                string replacedAttachmentFile = string.Empty;

                if (!string.IsNullOrEmpty(_tempAttachmentFullPath) && File.Exists(_tempAttachmentFullPath))
                {
                    try
                    {
                        string belegeFolder = BelegCloudHelper.BelegeFolder;
                        string extension = Path.GetExtension(_tempAttachmentFullPath);
                        string newFileName = $"Beleg_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{extension}";
                        string targetPath = Path.Combine(belegeFolder, newFileName);
                        File.Copy(_tempAttachmentFullPath, targetPath, true);

                        // The old file name is kept only when an edit replaces an existing
                        // receipt; a new entry has nothing to replace.
                        if (IsEditingExpense && !string.IsNullOrEmpty(entry.AttachmentFile))
                        {
                            replacedAttachmentFile = entry.AttachmentFile;
                        }
                        entry.AttachmentFile = newFileName;
                    }
                    catch (Exception ex)
                    {
                        _snackbarService.Show("Beleg blockiert", "Der Anhang konnte nicht gespeichert werden (Evtl. geöffnet?): " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                        return;
                    }
                }

                // The entry is stored with its new attachment name before the old receipt is
                // removed, so the saved record is not left naming a file that has already been
                // deleted.
                await _databaseService.SaveCashbookEntryAsync(entry);

                // Alten Beleg nur entfernen, wenn derselbe Eintrag aktualisiert wurde
                if (!string.IsNullOrEmpty(replacedAttachmentFile)
                    && string.Equals(entry.Id, previousEntryId, StringComparison.Ordinal)
                    && replacedAttachmentFile != entry.AttachmentFile)
                {
                    // A failed local delete is swallowed, so the cloud copy is still removed and
                    // the save is still reported as done.
                    try
                    {
                        File.Delete(Path.Combine(BelegCloudHelper.BelegeFolder, replacedAttachmentFile));
                    }
                    catch
                    {
                    }
                    await BelegCloudHelper.DeleteAsync(replacedAttachmentFile);
                }

                // The upload happens only if a file was picked for this save;
                // _tempAttachmentFullPath is non-empty only then, because EditExpense and
                // CancelEditExpense clear it.
                if (!string.IsNullOrEmpty(_tempAttachmentFullPath) && !string.IsNullOrEmpty(entry.AttachmentFile))
                {
                    await UploadBelegAsync(entry.AttachmentFile);
                }

                if (IsEditingExpense)
                {
                    _snackbarService.Show("Aktualisiert", "Die Änderungen wurden gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(3));
                }
                else
                {
                    _snackbarService.Show("Gespeichert", "Einmalige Ausgabe verbucht.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Receipt24), TimeSpan.FromSeconds(3));
                }
            }

            // CancelEditExpense also resets the form after a successful save: it leaves edit mode,
            // clears the fields and generates the next receipt number.
            CancelEditExpense();
            await LoadDataAsync();
        }

        /// <summary>
        /// Loads a listed expense into the shared expense form and puts the save command into
        /// update mode. A null model is ignored and Storno counter-bookings are refused.
        /// </summary>
        [RelayCommand]
        private void EditExpense(ExpenseDisplayModel model)
        {
            if (model == null)
            {
                return;
            }

            if (DatabaseService.IsCashbookStornoEntry(model.Entry))
            {
                AppDialog.Show("Storno-Gegenbuchungen können aus Gründen der Unveränderbarkeit (GoBD) nicht bearbeitet werden.", "Storno-Buchung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            _editingExpenseEntity = model.Entry;
            IsEditingExpense = true;
            // The title, button text and icon are raised here because their values depend on
            // IsEditingExpense.
            OnPropertyChanged(nameof(ExpenseFormTitle));
            OnPropertyChanged(nameof(ExpenseFormButtonText));
            OnPropertyChanged(nameof(ExpenseFormIcon));

            NewExpenseDate = model.Entry.Datum;
            NewExpenseReceipt = model.Entry.BelegNummer;
            NewExpenseDescription = model.Entry.Beschreibung;
            SelectedExpenseCategory = NormalizeExpenseCategoryForPicker(model.Entry.Kategorie);
            // N2 formats with the current culture and group separators, which decimal.TryParse in
            // SaveExpenseAsync accepts, so the amount survives the round trip; under a German
            // culture 1234.5 shows as 1.234,50.
            NewExpenseAmount = model.Entry.BetragAusgang.ToString("N2");
            SelectedTaxTreatment = MapTaxTreatmentCodeToLabel(model.Entry.TaxTreatment);
            SelectedReverseChargeRate = FormatReverseChargeRateLabel(model.Entry.ReverseChargeTaxRate);
            // The share goes back to 100 % because BetragAusgang already holds the business part;
            // SaveExpenseAsync also skips the reduction while editing.
            SelectedBusinessShare = "100 % (Voll betrieblich)";
            // With the temp path cleared, a save without picking a new file keeps the current
            // attachment; the name field only shows the stored file name.
            _tempAttachmentFullPath = string.Empty;
            NewExpenseAttachmentName = model.Entry.AttachmentFile ?? string.Empty;

            if (ShowProfileSelector)
            {
                // If the stored ProfilId is not in the list, the first available profile is
                // selected instead.
                SelectedExpenseProfile = AvailableProfiles.FirstOrDefault(p => p.Id == model.Entry.ProfilId)
                    ?? AvailableProfiles.FirstOrDefault();
            }
        }

        /// <summary>
        /// Leaves edit mode and restores the form defaults. SaveExpenseAsync also calls it after
        /// each successful save.
        /// </summary>
        [RelayCommand]
        private void CancelEditExpense()
        {
            IsEditingExpense = false;
            _editingExpenseEntity = null;
            OnPropertyChanged(nameof(ExpenseFormTitle));
            OnPropertyChanged(nameof(ExpenseFormButtonText));
            OnPropertyChanged(nameof(ExpenseFormIcon));

            NewExpenseDescription = string.Empty;
            NewExpenseAmount = string.Empty;
            SelectedTaxTreatment = TaxTreatmentLabelStandard;
            SelectedReverseChargeRate = RcRateLabel19;
            SelectedBusinessShare = "100 % (Voll betrieblich)";
            GenerateNextReceiptNumber();
            NewExpenseDate = DateTime.Today;
            _tempAttachmentFullPath = string.Empty;
            NewExpenseAttachmentName = string.Empty;
        }

        /// <summary>
        /// Deletes the receipt file of a booked expense, locally and in the cloud, while the
        /// booking itself stays.
        /// </summary>
        [RelayCommand]
        private async Task RemoveAttachmentAsync(ExpenseDisplayModel model)
        {
            if (model == null || !model.HasAttachment)
            {
                return;
            }

            // GoBD: Belege der letzten 10 Jahre dürfen nicht ersatzlos entfernt werden
            if (model.Entry.Datum >= new DateTime(DateTime.Today.Year - 10, 1, 1))
            {
                // The cutoff is January 1 of the year ten years back: when today falls in year Y,
                // any expense dated in year Y-10 or later is protected, and only older entries
                // reach the confirmation dialog.
                AppDialog.Show("Belege zu bereits festgeschriebenen Ausgaben unterliegen der 10-jährigen GoBD-Aufbewahrungspflicht (§ 147 AO) und dürfen nicht ersatzlos entfernt werden.\n\nTipp: Um einen irrtümlich angehängten Beleg durch die richtige Datei zu ersetzen, klicke bei der Ausgabe auf 'Bearbeiten' und wähle den neuen Beleg aus.", "GoBD-Belegschutz", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            if (AppDialog.Show("Möchtest du den angehängten Beleg von dieser Ausgabe löschen?\n\nDie Datei wird dabei unwiderruflich gelöscht, die gebuchte Ausgabe bleibt jedoch erhalten.", "Anhang löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                // If the local delete throws, the method stops before it touches the cloud copy or
                // the database, so the record still names the file.
                try
                {
                    string filePath = Path.Combine(BelegCloudHelper.BelegeFolder, model.Entry.AttachmentFile);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler", "Die Datei konnte nicht gelöscht werden (Evtl. noch geöffnet?): " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                    return;
                }

                // The cloud copy is removed first, then the name is cleared and saved, then the
                // lists reload.
                await BelegCloudHelper.DeleteAsync(model.Entry.AttachmentFile);
                model.Entry.AttachmentFile = "";
                await _databaseService.SaveCashbookEntryAsync(model.Entry);
                await LoadDataAsync();

                // If the same entry is open in the form, its attachment label is cleared as well
                // so the form does not show a file that is gone.
                if (IsEditingExpense && _editingExpenseEntity?.Id == model.Entry.Id)
                {
                    NewExpenseAttachmentName = string.Empty;
                }
            }
        }

        // --- WIEDERKEHRENDE AUSGABEN --------------------------------------------
        [RelayCommand]
        private async Task ToggleRecurringExpenseAsync(RecurringExpenseDisplayModel model)
        {
            // Pauses or resumes a subscription by flipping IsActive and saving at once; there is
            // no confirmation step.
            if (model == null)
            {
                return;
            }

            model.Entity.IsActive = !model.Entity.IsActive;
            await _databaseService.SaveRecurringExpenseAsync(model.Entity);
            await LoadDataAsync();
        }

        /// <summary>
        /// After confirmation, removes the subscription's receipt locally and in the cloud and then
        /// deletes the subscription record. A failed local delete is ignored, so the record is
        /// still deleted.
        /// </summary>
        [RelayCommand]
        private async Task DeleteRecurringExpenseAsync(RecurringExpenseDisplayModel model)
        {
            if (model == null)
            {
                return;
            }

            if (AppDialog.Show("Möchtest du das Abo '" + model.Beschreibung + "' endgültig löschen?\n\nBereits verbuchte Ausgaben bleiben davon unberührt.", "Abo Löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrWhiteSpace(model.Entity.AttachmentFile))
                {
                    try
                    {
                        string filePath = Path.Combine(BelegCloudHelper.BelegeFolder, model.Entity.AttachmentFile);
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch
                    {
                    }
                    await BelegCloudHelper.DeleteAsync(model.Entity.AttachmentFile);
                }

                await _databaseService.DeleteRecurringExpenseAsync(model.Entity);
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Copies a subscription into the separate EditRecurring* fields and opens the edit panel.
        /// The entity itself changes only when SaveEditRecurringAsync runs.
        /// </summary>
        [RelayCommand]
        private void EditRecurringExpense(RecurringExpenseDisplayModel model)
        {
            if (model == null)
            {
                return;
            }

            _currentEditRecurringEntity = model.Entity;
            EditRecurringCategory = NormalizeExpenseCategoryForPicker(_currentEditRecurringEntity.Kategorie);
            EditRecurringDescription = _currentEditRecurringEntity.Beschreibung;
            EditRecurringInterval = _currentEditRecurringEntity.Interval;
            EditRecurringNextDate = _currentEditRecurringEntity.NextDueDate;
            EditRecurringAmount = _currentEditRecurringEntity.BetragAusgang.ToString("N2");
            EditRecurringTaxTreatment = MapTaxTreatmentCodeToLabel(_currentEditRecurringEntity.TaxTreatment);
            EditRecurringReverseChargeRate = FormatReverseChargeRateLabel(_currentEditRecurringEntity.ReverseChargeTaxRate);
            _editRecurringAttachmentFullPath = string.Empty;
            EditRecurringAttachmentName = _currentEditRecurringEntity.AttachmentFile ?? string.Empty;
            IsEditingRecurring = true;
            SelectedTabIndex = 4;
        }

        /// <summary>
        /// Closes the edit panel without saving. The EditRecurring* fields keep their values until
        /// the next EditRecurringExpense overwrites them.
        /// </summary>
        [RelayCommand]
        private void CancelEditRecurring()
        {
            IsEditingRecurring = false;
            _currentEditRecurringEntity = null;
        }

        /// <summary>
        /// Writes the edit fields back into the subscription loaded by EditRecurringExpense. Unlike
        /// SaveExpenseAsync, it applies no business-share reduction and does not change the
        /// profile, and it stamps ModifiedAt.
        /// </summary>
        [RelayCommand]
        private async Task SaveEditRecurringAsync()
        {
            if (_currentEditRecurringEntity == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(EditRecurringDescription) || string.IsNullOrWhiteSpace(EditRecurringAmount))
            {
                _snackbarService.Show("Fehler", "Bitte Beschreibung und Betrag eingeben.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            if (!decimal.TryParse(EditRecurringAmount.Replace("€", "").Trim(), out decimal amount))
            {
                _snackbarService.Show("Fehler", "Ungültiger Betrag (z.B. 150,50 eingeben).", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            string taxTreatmentCode = MapTaxTreatmentLabelToCode(EditRecurringTaxTreatment);
            bool isReverseCharge = taxTreatmentCode == "ReverseChargeEU" || taxTreatmentCode == "ReverseChargeOther";
            // The tax amount is recomputed from the new amount and rate. For a treatment that is
            // not reverse charge, both rate and amount are reset to 0.
            decimal rcRate = isReverseCharge ? ParseReverseChargeRate(EditRecurringReverseChargeRate) : 0m;

            _currentEditRecurringEntity.Kategorie = EditRecurringCategory;
            _currentEditRecurringEntity.Beschreibung = EditRecurringDescription;
            _currentEditRecurringEntity.Interval = EditRecurringInterval;
            _currentEditRecurringEntity.NextDueDate = EditRecurringNextDate;
            _currentEditRecurringEntity.BetragAusgang = amount;
            _currentEditRecurringEntity.TaxTreatment = taxTreatmentCode;
            _currentEditRecurringEntity.ReverseChargeTaxRate = rcRate;
            _currentEditRecurringEntity.ReverseChargeTaxAmount = isReverseCharge ? Math.Round(amount * rcRate, 2, MidpointRounding.AwayFromZero) : 0m;
            _currentEditRecurringEntity.ModifiedAt = DateTime.Now;

            // The new receipt is copied in under a fresh name first. Only after that copy succeeds
            // is the previous file deleted, locally and in the cloud, so a failed copy leaves the
            // old receipt in place.
            if (!string.IsNullOrEmpty(_editRecurringAttachmentFullPath) && File.Exists(_editRecurringAttachmentFullPath))
            {
                try
                {
                    string belegeFolder = BelegCloudHelper.BelegeFolder;
                    if (!Directory.Exists(belegeFolder))
                    {
                        Directory.CreateDirectory(belegeFolder);
                    }

                    string extension = Path.GetExtension(_editRecurringAttachmentFullPath);
                    string newFileName = $"Beleg_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{extension}";
                    string targetPath = Path.Combine(belegeFolder, newFileName);
                    File.Copy(_editRecurringAttachmentFullPath, targetPath, true);

                    if (!string.IsNullOrEmpty(_currentEditRecurringEntity.AttachmentFile))
                    {
                        try
                        {
                            File.Delete(Path.Combine(belegeFolder, _currentEditRecurringEntity.AttachmentFile));
                        }
                        catch
                        {
                        }
                        await BelegCloudHelper.DeleteAsync(_currentEditRecurringEntity.AttachmentFile);
                    }

                    _currentEditRecurringEntity.AttachmentFile = newFileName;
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Beleg blockiert", "Der Anhang konnte nicht gespeichert werden (Evtl. geöffnet?): " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                    return;
                }
            }

            await _databaseService.SaveRecurringExpenseAsync(_currentEditRecurringEntity);

            // The upload runs only if a file was picked during this edit.
            if (!string.IsNullOrEmpty(_editRecurringAttachmentFullPath) && !string.IsNullOrEmpty(_currentEditRecurringEntity.AttachmentFile))
            {
                await UploadBelegAsync(_currentEditRecurringEntity.AttachmentFile);
            }

            IsEditingRecurring = false;
            _currentEditRecurringEntity = null;
            _snackbarService.Show("Gespeichert", "Das Abo wurde erfolgreich aktualisiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
            await LoadDataAsync();
        }

        /// <summary>
        /// Only records the chosen path and shows its file name; the copy into BelegeFolder happens
        /// in SaveEditRecurringAsync.
        /// </summary>
        [RelayCommand]
        private void SelectEditRecurringAttachment()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Beleg für Abo auswählen",
                Filter = "Bilder & PDFs|*.pdf;*.jpg;*.jpeg;*.png|XML Dateien|*.xml|Alle Dateien|*.*"
            };

            if (dialog.ShowDialog().GetValueOrDefault())
            {
                _editRecurringAttachmentFullPath = dialog.FileName;
                EditRecurringAttachmentName = Path.GetFileName(_editRecurringAttachmentFullPath);
            }
        }

        /// <summary>
        /// Removes the subscription's receipt at once, then saves the loaded entity. Other pending
        /// edits in the panel are not applied by this save, because the entity only takes them in
        /// SaveEditRecurringAsync.
        /// </summary>
        [RelayCommand]
        private async Task RemoveEditRecurringAttachmentAsync()
        {
            if (_currentEditRecurringEntity == null || string.IsNullOrWhiteSpace(_currentEditRecurringEntity.AttachmentFile))
            {
                return;
            }

            if (AppDialog.Show("Möchtest du den Beleg für dieses Abo löschen?\n\nDie Datei wird gelöscht. Bereits generierte Ausgaben behalten jedoch ihre Kopie des Belegs.", "Abo-Anhang löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    string filePath = Path.Combine(BelegCloudHelper.BelegeFolder, _currentEditRecurringEntity.AttachmentFile);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }

                await BelegCloudHelper.DeleteAsync(_currentEditRecurringEntity.AttachmentFile);
                _currentEditRecurringEntity.AttachmentFile = string.Empty;
                await _databaseService.SaveRecurringExpenseAsync(_currentEditRecurringEntity);
                EditRecurringAttachmentName = string.Empty;
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Opens a subscription's receipt with its default program. If the file is not in
        /// BelegeFolder, EnsureLocalAsync is asked for a local copy; a null result keeps the
        /// original path, which then fails the second existence check and shows a warning.
        /// </summary>
        [RelayCommand]
        private async Task OpenRecurringAttachmentAsync(RecurringExpenseDisplayModel model)
        {
            if (model == null || !model.HasAttachment)
            {
                return;
            }

            string belegeFolder = BelegCloudHelper.BelegeFolder;
            string filePath = Path.Combine(belegeFolder, model.Entity.AttachmentFile);
            if (!File.Exists(filePath))
            {
                string? localPath = await BelegCloudHelper.EnsureLocalAsync(model.Entity.AttachmentFile);
                filePath = localPath ?? filePath;
            }

            if (File.Exists(filePath))
            {
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            else
            {
                _snackbarService.Show("Beleg nicht gefunden", "Die Beleg-Datei ist weder auf diesem PC noch in der Cloud vorhanden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Uploads a file from BelegeFolder by name. A failure only shows a warning with the
        /// helper's message, so the caller continues and the saved record keeps the attachment
        /// name.
        /// </summary>
        private async Task UploadBelegAsync(string fileName)
        {
            var (success, message) = await BelegCloudHelper.UploadAsync(fileName);
            if (!success)
            {
                _snackbarService.Show("Beleg nicht in der Cloud", message, ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(6));
            }
        }

        /// <summary>
        /// Attaches a picked file to an expense that is already booked. The new name uses the
        /// expense's own date rather than today's, and any error in copying, saving or uploading is
        /// shown as a snackbar.
        /// </summary>
        [RelayCommand]
        private async Task AddAttachmentToExistingExpenseAsync(ExpenseDisplayModel model)
        {
            if (model == null)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Beleg auswählen",
                Filter = "Bilder & PDFs|*.pdf;*.jpg;*.jpeg;*.png|XML Dateien|*.xml|Alle Dateien|*.*"
            };

            if (dialog.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    string belegeFolder = BelegCloudHelper.BelegeFolder;
                    if (!Directory.Exists(belegeFolder))
                    {
                        Directory.CreateDirectory(belegeFolder);
                    }

                    string extension = Path.GetExtension(dialog.FileName);
                    string newFileName = $"Beleg_{model.Entry.Datum:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{extension}";
                    string targetPath = Path.Combine(belegeFolder, newFileName);
                    File.Copy(dialog.FileName, targetPath, true);

                    // The entry is saved before the upload, so the record points to the local copy
                    // even if the cloud upload fails.
                    model.Entry.AttachmentFile = newFileName;
                    await _databaseService.SaveCashbookEntryAsync(model.Entry);
                    await UploadBelegAsync(newFileName);
                    await LoadDataAsync();
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler beim Upload", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                }
            }
        }
    }
}
