/*
 * Backs the income (commission) page: it loads booked entries with their per-profile labels,
 * partner list and totals, and drives a single form that either creates a new entry or edits the
 * one picked from the list. Receipt files are copied into the receipt folder, uploaded through
 * BelegCloudHelper, and replaced files are removed locally and in the cloud after the database
 * save. Reversal entries are protected: they cannot be edited, have receipts attached, or be
 * reversed again, and deleting an entry books a reversal instead of removing it. Every command
 * that changes data ends by calling LoadDataAsync so the list and totals are rebuilt from the
 * database.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class CommissionsViewModel : ObservableObject
    {
        private readonly IDatabaseService _db;
        private readonly ISnackbarService _snackbar;

        /// <summary>
        /// The ObservableProperty fields generate the bound public properties (Commissions,
        /// KnownPartners, and so on) with change notification; code should go through those
        /// properties so the UI updates.
        /// </summary>
        [ObservableProperty] private ObservableCollection<CommissionEntity> _commissions = new();
        [ObservableProperty] private ObservableCollection<string> _knownPartners = new();
        
        [ObservableProperty] private bool _isEditing;
        /// <summary>
        /// Entry currently loaded into the form; non-null means the next save updates it instead of
        /// creating a new one, and it is always set together with IsEditing.
        /// </summary>
        private CommissionEntity? _editing;

        public string FormTitle => IsEditing ? "Einnahme bearbeiten" : "Neue Einnahme verbuchen";
        public string SaveButtonText => IsEditing ? "Änderungen speichern" : "Einnahme speichern";

        [ObservableProperty] private DateTime _newCommissionDate = DateTime.Today;
        [ObservableProperty] private string _newPartner = string.Empty;
        [ObservableProperty] private string _newReceiptNumber = string.Empty;
        [ObservableProperty] private string _newDescription = string.Empty;
        [ObservableProperty] private string _newAmountNetto = string.Empty;
        [ObservableProperty] private string _newMwStProzent = "0";
        [ObservableProperty] private string _newAttachmentName = string.Empty;
        /// <summary>
        /// Full path of a file picked via SelectAttachment; it is copied into the receipt folder
        /// only when the form is saved, and cleared on save or cancel.
        /// </summary>
        private string _tempAttachmentPath = string.Empty;

        /// <summary>
        /// Compares display texts, so it stays correct only while KategorieOptions and
        /// GetSelectedKategorieKey use the same GetKategorieAnzeige strings.
        /// </summary>
        public bool IsAltsystemSelected => NewKategorie == CommissionEntity.GetKategorieAnzeige("Altsystem");
        
        public List<string> KategorieOptions { get; } = new()
        {
            CommissionEntity.GetKategorieAnzeige("Provision"),
            CommissionEntity.GetKategorieAnzeige("Altsystem"),
            CommissionEntity.GetKategorieAnzeige("Sonstige")
        };

        /// <summary>
        /// The form starts on the Provision category; saving and cancelling do not reset it.
        /// </summary>
        [ObservableProperty] private string _newKategorie = CommissionEntity.GetKategorieAnzeige("Provision");

        /// <summary>
        /// FormTitle and SaveButtonText are computed from IsEditing, so they are raised by hand
        /// whenever it changes.
        /// </summary>
        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(FormTitle));
            OnPropertyChanged(nameof(SaveButtonText));
        }

        partial void OnNewKategorieChanged(string value)
        {
            OnPropertyChanged(nameof(IsAltsystemSelected));
        }

        /// <summary>
        /// Maps the selected display text back to the stored key; any text that matches neither
        /// Altsystem nor Sonstige falls through to Provision.
        /// </summary>
        private string GetSelectedKategorieKey()
        {
            if (NewKategorie == CommissionEntity.GetKategorieAnzeige("Altsystem")) return "Altsystem";
            if (NewKategorie == CommissionEntity.GetKategorieAnzeige("Sonstige")) return "Sonstige";
            return "Provision";
        }

        /// <summary>
        /// Running sums over all loaded entries, recomputed on every LoadDataAsync.
        /// </summary>
        [ObservableProperty] private decimal _totalNetto;
        [ObservableProperty] private decimal _totalMwSt;
        [ObservableProperty] private decimal _totalBrutto;

        [ObservableProperty] private ObservableCollection<StammdatenProfil> _availableProfiles = new();
        [ObservableProperty] private StammdatenProfil? _selectedCommissionProfile;
        /// <summary>
        /// True only for premium tiers that have extra profiles; EditCommission consults it before
        /// restoring an entry's profile.
        /// </summary>
        [ObservableProperty] private bool _showProfileSelector;

        public CommissionsViewModel(IDatabaseService db, ISnackbarService snackbar)
        {
            _db = db;
            _snackbar = snackbar;
        }

        /// <summary>
        /// The RelayCommand generator exposes this as LoadDataCommand; the page and every saving
        /// command call it to refresh everything.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // Settings are read from the user's roaming AppData folder under PraxismanagerV2,
            // using the file name held in AppSession.
            string sPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            var pModel = new PracticeSettingsModel();
            if (File.Exists(sPath))
            {
                // A missing, unreadable or malformed settings file leaves pModel as a fresh
                // PracticeSettingsModel, so only the main profile is offered.
                try { pModel = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(sPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Praxis ?? new(); } catch { }
            }

            // Only the three listed tier strings count as premium; the comparison is exact and
            // case-sensitive.
            bool isPremium = pModel.LicenseTier == "PREM" || pModel.LicenseTier == "PREMIUM" || pModel.LicenseTier == "ULTRA";
            AvailableProfiles.Clear();
            // The main profile always comes first with Id MAIN, the same id saves fall back to
            // when no profile is selected.
            AvailableProfiles.Add(new StammdatenProfil { Id = "MAIN", ProfilName = string.IsNullOrWhiteSpace(pModel.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({pModel.PraxisName})" });

            if (isPremium && pModel.ZusatzProfile != null && pModel.ZusatzProfile.Any())
            {
                foreach (var p in pModel.ZusatzProfile) AvailableProfiles.Add(p);
                ShowProfileSelector = true;
            }
            else { ShowProfileSelector = false; }

            // A selection is only made when none exists, so the choice a user made survives later
            // reloads.
            if (SelectedCommissionProfile == null) SelectedCommissionProfile = AvailableProfiles.FirstOrDefault();

            var comms = await _db.GetAllCommissionsAsync();
            Commissions.Clear();
            decimal tn = 0, tm = 0, tb = 0;
            var uniquePartners = new HashSet<string>();

            // Newest booking date first; entries on the same date are ordered by creation time,
            // newest first.
            foreach (var c in comms.OrderByDescending(x => x.Datum).ThenByDescending(x => x.CreatedAt))
            {
                // ProfilName is recomputed on every load: MAIN or any id not found among
                // AvailableProfiles shows as Hauptprofil.
                c.ProfilName = "Hauptprofil";
                if (c.ProfilId != "MAIN")
                {
                    var profil = AvailableProfiles.FirstOrDefault(p => p.Id == c.ProfilId);
                    if (profil != null) c.ProfilName = profil.ProfilName;
                }
                Commissions.Add(c);
                // The HashSet uses ordinal equality, so partners differing only in case both
                // appear; blank partners are skipped.
                if (!string.IsNullOrWhiteSpace(c.Partner)) uniquePartners.Add(c.Partner);
                tn += c.BetragNetto;
                tm += c.MwStBetrag;
                tb += c.BetragBrutto;
            }
            
            KnownPartners.Clear();
            // Suggestions are sorted with the default culture-aware string comparison.
            foreach (var p in uniquePartners.OrderBy(x => x)) KnownPartners.Add(p);

            // Totals cover every loaded entry, reversal entries included, exactly as their stored
            // amounts add up.
            TotalNetto = tn;
            TotalMwSt = tm;
            TotalBrutto = tb;

            // Started without awaiting so the page is not held up; it receives the names of all
            // entries that have a receipt file.
            _ = BelegCloudHelper.SyncMissingAsync(comms.Where(c => !string.IsNullOrWhiteSpace(c.AttachmentFile)).Select(c => c.AttachmentFile).ToList());
        }

        [RelayCommand]
        private void SelectAttachment()
        {
            // Only remembers the chosen file; nothing is copied until SaveCommissionAsync runs.
            var dialog = new OpenFileDialog { Title = "Beleg auswählen", Filter = "PDFs & Bilder|*.pdf;*.jpg;*.png|Alle Dateien|*.*" };
            if (dialog.ShowDialog() == true)
            {
                _tempAttachmentPath = dialog.FileName;
                NewAttachmentName = Path.GetFileName(_tempAttachmentPath);
            }
        }

        [RelayCommand]
        private async Task OpenAttachmentAsync(CommissionEntity? com)
        {
            // Nothing happens for a null row or a row without a receipt.
            if (com == null || !com.HasAttachment) return;
            string belegeOrdner = BelegCloudHelper.BelegeFolder;
            string filePath = Path.Combine(belegeOrdner, com.AttachmentFile);
            // When the file is not in the local receipt folder, the cloud helper is asked for a
            // local copy; if it returns null the original path is kept and fails the next check.
            if (!File.Exists(filePath))
            {
                var fromCloud = await BelegCloudHelper.EnsureLocalAsync(com.AttachmentFile);
                filePath = fromCloud ?? filePath;
            }
            // UseShellExecute opens the file in the program Windows associates with its extension.
            if (File.Exists(filePath)) Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            else _snackbar.Show("Beleg nicht gefunden", "Die Beleg-Datei ist weder auf diesem PC noch in der Cloud vorhanden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.CloudOff24), TimeSpan.FromSeconds(4));
        }

        [RelayCommand]
        private async Task SaveCommissionAsync()
        {
            // Without a valid licence the app is read-only and nothing is saved.
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbar.Show("Lese-Modus", "Bitte prüfe deine Lizenz.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(3)); return;
            }

            string kategorieKey = GetSelectedKategorieKey();
            // For Altsystem and Sonstige a blank partner is filled with a default, so only
            // Provision entries require the user to type one.
            if (kategorieKey != "Provision" && string.IsNullOrWhiteSpace(NewPartner))
            {
                NewPartner = kategorieKey == "Altsystem" ? "Übertrag Altsystem" : CommissionEntity.GetKategorieAnzeige(kategorieKey);
            }

            if (string.IsNullOrWhiteSpace(NewPartner) || string.IsNullOrWhiteSpace(NewAmountNetto))
            {
                _snackbar.Show("Fehler", "Bitte Partner und Netto-Betrag eingeben.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3)); return;
            }

            // The euro sign is stripped and the rest parsed with the current culture, so under a
            // German culture "1.234,50 €" gives 1234.50.
            if (!decimal.TryParse(NewAmountNetto.Replace("€", "").Trim(), out decimal netto))
            {
                _snackbar.Show("Fehler", "Ungültiger Netto-Betrag.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3)); return;
            }

            // An unparsable VAT rate is treated as zero rather than rejected.
            if (!decimal.TryParse(NewMwStProzent.Replace("%", "").Trim(), out decimal mwstProz)) mwstProz = 0m;

            // VAT is rounded to cents with midpoints away from zero: netto 10.05 at 19 % gives
            // 1.9095, stored as 1.91, so brutto becomes 11.96.
            decimal mwSt = Math.Round(netto * (mwstProz / 100m), 2, MidpointRounding.AwayFromZero);

            var com = new CommissionEntity
            {
                Datum = NewCommissionDate,
                Partner = NewPartner,
                Beschreibung = NewDescription,
                BelegNummer = NewReceiptNumber,
                BetragNetto = netto,
                MwStProzent = mwstProz,
                MwStBetrag = mwSt,
                ProfilId = SelectedCommissionProfile?.Id ?? "MAIN",
                Kategorie = kategorieKey
            };
            // Brutto is derived from the rounded VAT, so netto plus VAT always equals brutto to
            // the cent.
            com.BetragBrutto = com.BetragNetto + com.MwStBetrag;

            // Captured before _editing is cleared so the message text and the cloud-delete
            // decision can still use them.
            bool wasEdit = _editing != null;
            string previousId = _editing?.Id ?? string.Empty;
            string oldFileToDelete = string.Empty;
            string newFileToUpload = string.Empty;

            // Keeping Id and CreatedAt makes the save update the existing record; the old
            // attachment is carried over unless a new file replaces it below.
            if (_editing != null)
            {
                com.Id = _editing.Id;
                com.CreatedAt = _editing.CreatedAt;
                com.AttachmentFile = _editing.AttachmentFile;
                com.AttachmentPath = _editing.AttachmentPath;
            }

            // Beleg in den Belege-Ordner übernehmen
            if (!string.IsNullOrEmpty(_tempAttachmentPath) && File.Exists(_tempAttachmentPath))
            {
                try
                {
                    string belegeOrdner = BelegCloudHelper.BelegeFolder;
                    if (!Directory.Exists(belegeOrdner)) Directory.CreateDirectory(belegeOrdner);
                    string extClient = Path.GetExtension(_tempAttachmentPath);
                    // The name combines today's date with eight hex characters of a new GUID and
                    // keeps the original extension.
                    string newFileName = $"Provision_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{extClient}";
                    string destPath = Path.Combine(belegeOrdner, newFileName);
                    // Copied with overwrite, and only the bare file name is stored on the entity;
                    // the folder comes from BelegCloudHelper.BelegeFolder.
                    File.Copy(_tempAttachmentPath, destPath, true);
                    // A previous receipt is only marked for deletion when a new file actually
                    // replaced it.
                    if (!string.IsNullOrWhiteSpace(com.AttachmentFile)) oldFileToDelete = com.AttachmentFile;
                    com.AttachmentFile = newFileName;
                    newFileToUpload = newFileName;
                }
                catch (Exception ex)
                {
                    // Returning here skips the database save and leaves the form filled so the
                    // user can retry.
                    _snackbar.Show("Beleg blockiert", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(5));
                    return;
                }
            }

            // The database save comes before any upload or deletion of files, so a failed copy
            // never leaves the record pointing at a missing file.
            await _db.SaveCommissionAsync(com);

            // Hat die Einnahme beim Speichern eine neue Id erhalten, bleibt der bisherige Beleg erhalten.
            string cloudDeleteId = wasEdit && !string.Equals(com.Id, previousId, StringComparison.Ordinal) ? string.Empty : oldFileToDelete;
            // An empty name on either side makes AfterAttachmentSavedAsync skip that part, so a
            // save without a new receipt does no file work.
            await AfterAttachmentSavedAsync(newFileToUpload, cloudDeleteId);

            // Resets the form like CancelEdit; category and selected profile keep their values.
            _editing = null;
            IsEditing = false;
            NewPartner = string.Empty;
            NewReceiptNumber = string.Empty;
            NewDescription = string.Empty;
            NewAmountNetto = string.Empty;
            NewMwStProzent = "0";
            NewCommissionDate = DateTime.Today;
            _tempAttachmentPath = string.Empty;
            NewAttachmentName = string.Empty;

            _snackbar.Show("Gespeichert", wasEdit ? "Korrekturbuchung / Änderungen gespeichert." : "Einnahme verbucht.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
            // The reload replaces the list, so the edited object is not reused afterwards.
            await LoadDataAsync();
        }

        /// <summary>
        /// Nach dem Speichern eines Belegs: neue Datei in die Cloud hochladen und eine ersetzte Datei
        /// lokal und aus der Cloud entfernen.
        /// </summary>
        private async Task AfterAttachmentSavedAsync(string newFile, string oldFile)
        {
            // A failed upload only shows a warning; the database record has already been saved
            // with the new file name.
            if (!string.IsNullOrEmpty(newFile))
            {
                var (uploaded, message) = await BelegCloudHelper.UploadAsync(newFile);
                if (!uploaded) _snackbar.Show("Beleg nicht in der Cloud", message, ControlAppearance.Caution, new SymbolIcon(SymbolRegular.CloudOff24), TimeSpan.FromSeconds(6));
            }
            // The inequality check prevents deleting the file that was just uploaded under the
            // same name.
            if (!string.IsNullOrEmpty(oldFile) && oldFile != newFile)
            {
                // Local deletion errors are swallowed so the cloud copy is still removed.
                try
                {
                    string oldPath = Path.Combine(BelegCloudHelper.BelegeFolder, oldFile);
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }
                catch { }
                await BelegCloudHelper.DeleteAsync(oldFile);
            }
        }

        [RelayCommand]
        private void EditCommission(CommissionEntity? com)
        {
            if (com == null) return;

            // Reversal entries are rejected with a dialog before anything is loaded into the form.
            if (DatabaseService.IsCommissionStornoEntry(com))
            {
                AppDialog.Show(
                    "Storno-Gegenbuchungen können aus Gründen der Unveränderbarkeit (GoBD) nicht bearbeitet werden.",
                    "Storno-Buchung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _editing = com;
            IsEditing = true;

            // The stored key is turned back into the display text so the category picker shows the
            // matching option.
            NewKategorie = CommissionEntity.GetKategorieAnzeige(com.KategorieKey);
            NewCommissionDate = com.Datum;
            NewPartner = com.Partner;
            NewReceiptNumber = com.BelegNummer;
            NewDescription = com.Beschreibung;
            // F2 and "0.##" format with the current culture, the same culture decimal.TryParse
            // uses when the form is saved again.
            NewAmountNetto = com.BetragNetto.ToString("F2");
            NewMwStProzent = com.MwStProzent.ToString("0.##");
            
            // Any file picked earlier is dropped; the label shows the entry's existing receipt,
            // which a save keeps unless a new file is chosen.
            _tempAttachmentPath = string.Empty;
            NewAttachmentName = com.AttachmentFile ?? string.Empty;

            // The profile is only restored when the selector is visible, falling back to the first
            // profile if the stored id is unknown.
            if (ShowProfileSelector)
                SelectedCommissionProfile = AvailableProfiles.FirstOrDefault(p => p.Id == com.ProfilId) ?? AvailableProfiles.FirstOrDefault();
        }

        [RelayCommand]
        private void CancelEdit()
        {
            // Leaves the list and database untouched; only the form and the pending attachment are
            // cleared.
            _editing = null;
            IsEditing = false;
            NewPartner = string.Empty;
            NewReceiptNumber = string.Empty;
            NewDescription = string.Empty;
            NewAmountNetto = string.Empty;
            NewMwStProzent = "0";
            NewCommissionDate = DateTime.Today;
            _tempAttachmentPath = string.Empty;
            NewAttachmentName = string.Empty;
        }

        [RelayCommand]
        private async Task AddAttachmentToExistingAsync(CommissionEntity? com)
        {
            if (com == null) return;

            // Reversal entries and an invalid licence both block attaching before the file dialog
            // opens.
            if (DatabaseService.IsCommissionStornoEntry(com))
            {
                _snackbar.Show("Gesperrt (GoBD)", "Storno-Gegenbuchungen sind unveränderbar.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4)); return;
            }
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbar.Show("Lese-Modus", "Bitte prüfe deine Lizenz.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(3)); return;
            }

            // Unlike the form's picker, this one also accepts .jpeg and XML files.
            var dialog = new OpenFileDialog { Title = "Beleg auswählen", Filter = "PDFs & Bilder|*.pdf;*.jpg;*.jpeg;*.png|XML Dateien|*.xml|Alle Dateien|*.*" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string belegeOrdner = BelegCloudHelper.BelegeFolder;
                    if (!Directory.Exists(belegeOrdner)) Directory.CreateDirectory(belegeOrdner);
                    // This file name uses the entry's booking date rather than today's date.
                    string newFileName = $"Provision_{com.Datum:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{Path.GetExtension(dialog.FileName)}";
                    string destPath = Path.Combine(belegeOrdner, newFileName);
                    File.Copy(dialog.FileName, destPath, true);
                    // The entity passed in is changed and saved directly; the old name is kept so
                    // it can be removed after the save.
                    string oldFile = com.AttachmentFile ?? string.Empty;
                    com.AttachmentFile = newFileName;
                    await _db.SaveCommissionAsync(com);
                    await AfterAttachmentSavedAsync(newFileName, oldFile);
                    _snackbar.Show("Gespeichert", "Beleg wurde angehängt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
                    await LoadDataAsync();
                }
                catch (Exception ex) { _snackbar.Show("Fehler beim Beleg", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(5)); }
            }
        }

        [RelayCommand]
        private async Task RemoveAttachmentAsync(CommissionEntity? com)
        {
            if (com == null || !com.HasAttachment) return;

            // Removal is refused for any entry dated on or after January 1 ten years before the
            // current year: if the current year is Y, only entries before January 1 of Y−10 can
            // lose their receipt.
            if (com.Datum >= new DateTime(DateTime.Today.Year - 10, 1, 1))
            {
                AppDialog.Show(
                    "Belege zu bereits festgeschriebenen Einnahmen unterliegen der 10-jährigen GoBD-Aufbewahrungspflicht (§ 147 AO) und dürfen nicht ersatzlos entfernt werden.\n\nTipp: Über das Büroklammer-Symbol kannst du jederzeit einen aktualisierten Beleg hinterlegen.",
                    "GoBD-Belegschutz", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only an explicit Yes continues; closing the dialog counts as No.
            if (AppDialog.Show("Den Beleg von dieser Einnahme wirklich entfernen?\n\nDie Datei wird gelöscht, die Einnahme bleibt erhalten.", "Beleg entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Both the file name and the path are cleared before saving, and the old file is then
            // deleted locally and from the cloud.
            string oldFile = com.AttachmentFile ?? string.Empty;
            com.AttachmentFile = string.Empty;
            com.AttachmentPath = string.Empty;
            await _db.SaveCommissionAsync(com);
            await AfterAttachmentSavedAsync(string.Empty, oldFile);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task DeleteCommissionAsync(CommissionEntity? com)
        {
            // Deleting never removes a row; it asks the database service to book a reversal entry.
            if (com == null) return;
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbar.Show("Lese-Modus", "Bitte prüfe deine Lizenz.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(3)); return;
            }

            if (DatabaseService.IsCommissionStornoEntry(com))
            {
                // Keine Rekursion: Storno der Gegenbuchung wäre unzulässig.
                AppDialog.Show(
                    "Dies ist bereits eine Storno-Gegenbuchung und kann nicht erneut storniert werden.",
                    "Storno-Buchung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompt shows partner and gross amount with two decimals in the current culture.
            if (AppDialog.Show($"Möchtest du die Einnahme '{com.Partner}' ({com.BetragBrutto:N2} €) GoBD-konform per Gegenbuchung stornieren?\n\nDer ursprüngliche Buchungssatz sowie ein ggf. hinterlegter Beleg bleiben für die Betriebsprüfung erhalten.", "Einnahme stornieren (GoBD)", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // A false result is reported as an existing reversal for this entry, shown as
                // information rather than as an error.
                if (await _db.ReverseCommissionEntryAsync(com, "Manuell storniert"))
                    _snackbar.Show("Storniert", $"Gegenbuchung für '{com.Partner}' wurde erstellt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArrowUndo24), TimeSpan.FromSeconds(3));
                else
                    _snackbar.Show("Bereits storniert", "Zu dieser Einnahme existiert bereits eine Storno-Gegenbuchung.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(4));
                // The list is reloaded whether or not a new reversal was created.
                await LoadDataAsync();
            }
        }
    }
}
