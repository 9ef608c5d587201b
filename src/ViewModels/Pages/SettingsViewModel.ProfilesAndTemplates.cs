/*
 * Manages the price-profile, side-profile, logo and document-template parts of the settings view
 * model. RebuildSelectedProfileLeistungen reads fee codes from the fee database, or from
 * LeistungenList if that read throws. It filters and de-duplicates them and wraps each in a
 * ProfileLeistungItem whose price-change callback writes into the chosen profile and saves at
 * once. The add and delete commands change the observable lists, handle event subscriptions and
 * then persist through PersistCatalogsToSettings, SaveSettingsCommand or SaveSettingsAsync. The
 * logo commands test an image by decoding it with QuestPDF before copying it into
 * CurrentAppDataPath. The two template commands fill practice data, or parenthesised placeholders,
 * into fixed sample texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Helpers;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Rebuilds SelectedProfileLeistungen from scratch for the given profile. The clear comes
        /// first, so a null profile leaves the list empty. The price-change callbacks capture this
        /// exact profile object, so a later edit writes to it even if the selection has changed
        /// since.
        /// </summary>
        private void RebuildSelectedProfileLeistungen(PriceProfileModel? value)
        {
            SelectedProfileLeistungen.Clear();
            if (value == null) return;

            // Collects (Ziffer, Name, default price, custom flag) tuples from either source, so
            // the item-building loop below works the same for both.
            var allowedKeys = new List<(string Ziffer, string Name, decimal DefaultPrice, bool IsCustom)>();

            // Primary source: fee catalog database.
            try
            {
                // A new context is made for each rebuild and disposed when the try block ends.
                // EnsureCreated creates the database and its tables if they do not exist yet, so a
                // first start reads an empty code list.
                using var db = new PraxismanagerV2.Core.Models.GebuehDbContext();
                db.Database.EnsureCreated();
                // The rows are only read and copied into tuples, so change tracking is switched
                // off.
                var codes = db.GebuehCodes.AsNoTracking().ToList();

                // Keep a stable order: custom first, then GOP Ziffer (numeric aware), then Name.
                var ordered = codes
                    .OrderByDescending(x => x.IsCustom)
                    .ThenBy(x => ParseZifferSortKey(x.Ziffer))
                    .ThenBy(x => x.Ziffer)
                    .ThenBy(x => x.Leistung);

                // The set is case-insensitive, so "A1" and "a1" count as the same Ziffer. For
                // duplicates, only the first entry in the sort order above is kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Custom entries come first because OrderByDescending puts true before false.
                // Equal ParseZifferSortKey values are then ordered by the raw Ziffer string and
                // finally by Leistung.
                foreach (var c in ordered)
                {
                    // Allow user to hide standard GOP entries from the UI.
                    if (value.HideGebueh && !c.IsCustom)
                        continue;

                    // Null fields become empty strings, and trimming makes " 1.2" and "1.2"
                    // collide in the de-duplication check.
                    var ziffer = (c.Ziffer ?? string.Empty).Trim();
                    var name = (c.Leistung ?? string.Empty).Trim();

                    // De-duplicate by Ziffer (except custom entries).
                    if (!c.IsCustom && !string.IsNullOrEmpty(ziffer))
                    {
                        // HashSet.Add returns false for a Ziffer already taken, so the later
                        // duplicate is skipped. Custom entries and standard entries with an empty
                        // Ziffer never reach this check, so all of them are kept.
                        if (!seen.Add(ziffer))
                            continue;
                    }

                    // Betrag is cast to decimal so both sources fill the same tuple type.
                    allowedKeys.Add((ziffer, name, (decimal)c.Betrag, c.IsCustom));
                }
            }
            catch
            {
                // fallback: old LeistungenList if DB is not available somehow
                if (!value.HideGebueh)
                {
                    // Fallback used when any step of the database read throws. It keeps the first
                    // entry of each exact Ziffer group in list order, sorts by the parsed key and
                    // then the raw Ziffer, and marks every entry as non-custom. With HideGebueh
                    // set, nothing is added and the list stays empty.
                    foreach (var l in LeistungenList
                        .GroupBy(x => x.Ziffer)
                        .Select(g => g.First())
                        .OrderBy(x => ParseZifferSortKey(x.Ziffer))
                        .ThenBy(x => x.Ziffer))
                    {
                        allowedKeys.Add((l.Ziffer, l.Name, l.Preis, false));
                    }
                }
            }

            foreach (var k in allowedKeys)
            {
                // The profile's stored price is looked up by both Ziffer and Name, so two custom
                // entries sharing a Ziffer but with different names can hold separate prices.
                var custom = value.GetCustomPrice(k.Ziffer, k.Name);

                // CustomPrice is set in the initializer, before OnCustomPriceChanged is assigned,
                // so loading the stored value runs with no callback attached.
                var item = new ProfileLeistungItem
                {
                    Ziffer = k.Ziffer,
                    Name = k.Name,
                    StandardPreis = k.DefaultPrice,
                    IsCustom = k.IsCustom,
                    CustomPrice = custom
                };

                // Each later price edit writes into the profile under the item's Ziffer and Name.
                item.OnCustomPriceChanged = (itm, newPrice) =>
                {
                    value.SetCustomPrice(itm.Ziffer, itm.Name, newPrice);
                    // The save runs right after the edit, but only when the command reports that
                    // it can run; otherwise the change stays in memory in the profile.
                    if (SaveSettingsCommand.CanExecute(null))
                        SaveSettingsCommand.Execute(null);
                };

                SelectedProfileLeistungen.Add(item);
            }
        }

        /// <summary>
        /// Creates a private-insurance profile with a default name. Handlers are attached before it
        /// joins the list, so edits are observed from the start.
        /// </summary>
        [RelayCommand]
        private void AddPriceProfile()
        {
            var newProfile = new PriceProfileModel { Name = "Neues Tarifprofil", Versicherungsart = "Privat" };
            AttachPriceProfileHandlers(newProfile);
            PriceProfilesList.Add(newProfile);
            // Selecting the new profile happens before persisting, so the saved state already
            // includes it.
            SelectedPriceProfile = newProfile;
            PersistCatalogsToSettings();
        }

        /// <summary>
        /// A null argument does nothing.
        /// </summary>
        [RelayCommand]
        private void DeletePriceProfile(PriceProfileModel p)
        {
            if (p != null)
            {
                // Unsubscribes before removal so the dropped profile no longer triggers catalog
                // handling when its properties change.
                p.PropertyChanged -= OnCatalogItemPropertyChanged;
                PriceProfilesList.Remove(p);
                // Clears the selection only when the deleted profile was the selected one; any
                // other selection is kept.
                if (SelectedPriceProfile == p) SelectedPriceProfile = null;
                // Saves through the command, and only when the command reports that it can run.
                if (SaveSettingsCommand.CanExecute(null)) SaveSettingsCommand.Execute(null);
            }
        }

        [RelayCommand]
        private void AddZusatzProfil()
        {
            // Without premium, shows a four-second notice and returns before anything is created
            // or saved.
            if (!IsPremium)
            {
                _snackbarService.Show("Premium Upgrade", "Dieses Feature steht nur in der Premium-Version zur Verfügung.", Wpf.Ui.Controls.ControlAppearance.Caution, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24), TimeSpan.FromSeconds(4));
                return;
            }

            // New side profile with a default name and invoice prefix. Handlers are attached
            // before it is added to the list.
            var newProfil = new StammdatenProfil { ProfilName = "Neuer Geschäftszweig", InvoicePrefix = "NEU" };
            AttachZusatzProfilHandlers(newProfil);
            ZusatzProfileList.Add(newProfil);
            SelectedZusatzProfil = newProfil;
            // Called after the list change so the location billing profiles see the new entry
            // before persisting.
            RefreshLocationBillingProfiles();
            PersistCatalogsToSettings();
        }

        /// <summary>
        /// Deletes a side profile in a fixed order: unsubscribe, remove, clear the selection if
        /// needed, refresh the location billing profiles, then await the save. A null argument does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private async Task DeleteZusatzProfilAsync(StammdatenProfil? profil)
        {
            if (profil != null)
            {
                profil.PropertyChanged -= OnCatalogItemPropertyChanged;
                ZusatzProfileList.Remove(profil);
                if (SelectedZusatzProfil == profil) SelectedZusatzProfil = null;
                RefreshLocationBillingProfiles();
                // Awaits SaveSettingsAsync directly, so the command completes only after saving
                // ends.
                await SaveSettingsAsync();
            }
        }

        [RelayCommand]
        private void SelectLogo()
        {
            // The dialog filter offers PNG and JPEG files, but the real check is the QuestPDF
            // decode below.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Logo auswählen",
                Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The lowercased extension of the chosen file is kept for the copied file's
                    // name.
                    string ext = System.IO.Path.GetExtension(dialog.FileName).ToLower();

                    // Nutze QuestPDF Importer um nicht-unterstützte Formate (PDF, TIFF, HEIC, GIF etc) sofort zu erkennen
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    var imageBytes = System.IO.File.ReadAllBytes(dialog.FileName);
                    try 
                    {
                        // The decoded image is discarded; only whether decoding throws matters. On
                        // failure the user gets a six-second notice and nothing is copied or
                        // saved.
                        _ = QuestPDF.Infrastructure.Image.FromBinaryData(imageBytes);
                    }
                    catch
                    {
                        _snackbarService.Show("Inkompatibles Format", "Dieses Bild wird nicht unterstützt. Bitte als reguläres PNG oder JPG abspeichern.", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }
                    // A per-second timestamp gives a new file name for each selection, so the new
                    // path differs from earlier logos. Copying with overwrite covers a second pick
                    // within the same second.
                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string newPath = System.IO.Path.Combine(CurrentAppDataPath, $"praxis_logo_{timestamp}{ext}");
                    System.IO.File.Copy(dialog.FileName, newPath, true);

                    // Cleanup alter Logos
                    try
                    {
                        // Deletes every file in the target folder whose name starts with
                        // praxis_logo, except the new one, so logos with other extensions go too.
                        // Failures are ignored, both per file and for the whole sweep, so the new
                        // logo is still applied.
                        var dir = System.IO.Path.GetDirectoryName(newPath);
                        foreach (var f in System.IO.Directory.GetFiles(dir, "praxis_logo*.*"))
                        {
                            if (!string.Equals(f, newPath, StringComparison.OrdinalIgnoreCase))
                            {
                                try { System.IO.File.Delete(f); } catch { }
                            }
                        }
                    }
                    catch { }

                    // After changing the nested path, change notification is raised for the whole
                    // Praxis object so bindings re-read it, then the settings are saved.
                    Praxis.LogoPath = newPath;
                    OnPropertyChanged(nameof(Praxis));
                    SaveSettingsCommand.Execute(null);

                    _snackbarService.Show("Logo aktualisiert", "Dein Praxis-Logo wurde erfolgreich übernommen.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    // Read or copy errors from anywhere above end up here and are shown with their
                    // message.
                    _snackbarService.Show("Fehler", "Logo konnte nicht geladen werden: " + ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                }
            }
        }

        /// <summary>
        /// Does nothing without a selected side profile. Otherwise it follows the same validate,
        /// copy and save steps as SelectLogo.
        /// </summary>
        [RelayCommand]
        private void SelectProfilLogo()
        {
            if (SelectedZusatzProfil == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Profil-Logo auswählen",
                Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string ext = System.IO.Path.GetExtension(dialog.FileName).ToLower();
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    var imageBytes = System.IO.File.ReadAllBytes(dialog.FileName);
                    try
                    {
                        _ = QuestPDF.Infrastructure.Image.FromBinaryData(imageBytes);
                    }
                    catch
                    {
                        _snackbarService.Show("Inkompatibles Format", "Dieses Bild wird nicht unterstützt. Bitte als reguläres PNG oder JPG abspeichern.", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }
                    // The file name is built from the profile Id and the extension, so a new pick
                    // with the same extension overwrites the earlier logo. No sweep of older files
                    // takes place.
                    string newPath = System.IO.Path.Combine(CurrentAppDataPath, $"profil_logo_{SelectedZusatzProfil.Id}{ext}");
                    System.IO.File.Copy(dialog.FileName, newPath, true);
                    
                    SelectedZusatzProfil.LogoPath = newPath;
                    if (SaveSettingsCommand.CanExecute(null)) SaveSettingsCommand.Execute(null);
                    _snackbarService.Show("Logo aktualisiert", "Das Logo für dieses Profil wurde erfolgreich übernommen.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler", "Logo konnte nicht geladen werden: " + ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                }
            }
        }

        /// <summary>
        /// Clears only the stored path to an empty string; the copied image file stays on disk.
        /// </summary>
        [RelayCommand]
        private void DeleteProfilLogo()
        {
            if (SelectedZusatzProfil != null)
            {
                SelectedZusatzProfil.LogoPath = string.Empty;
                if (SaveSettingsCommand.CanExecute(null)) SaveSettingsCommand.Execute(null);
                _snackbarService.Show("Logo gelöscht", "Das abweichende Logo wurde entfernt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// Stores the path of the chosen JSON file as it is, without copying it, so the setting
        /// points at the file's original location.
        /// </summary>
        [RelayCommand]
        private void SelectFirebaseKey()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Firebase JSON Key auswählen",
                Filter = "JSON Dateien (*.json)|*.json"
            };
            if (dialog.ShowDialog() == true)
            {
                Praxis.FirebaseCredentialsPath = dialog.FileName;
                OnPropertyChanged(nameof(Praxis));
                SaveSettingsCommand.Execute(null);
                _snackbarService.Show("Gespeichert", "Firebase Schlüssel erfolgreich hinterlegt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Key24), TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// Creates a sample treatment contract. Each blank or whitespace-only practice field is
        /// replaced by a parenthesised placeholder.
        /// </summary>
        [RelayCommand]
        private void AddBehandlungsvertragTemplate()
        {
            string pName = string.IsNullOrWhiteSpace(Praxis.PraxisName) ? "(Name der Praxis)" : Praxis.PraxisName;
            string inhaber = string.IsNullOrWhiteSpace(Praxis.Inhaber) ? "(Name des Heilpraktikers)" : Praxis.Inhaber;
            string str = string.IsNullOrWhiteSpace(Praxis.Strasse) ? "(Straße und Hausnummer)" : Praxis.Strasse;
            string plzOrt = string.IsNullOrWhiteSpace(Praxis.PlzOrt) ? "(PLZ und Ort)" : Praxis.PlzOrt;
            
            // Derives the place for the signature line. With a space, it takes the trimmed text
            // after the first space, for example "12345 Musterstadt" gives "Musterstadt". Without
            // a space, it takes the whole value, and a blank value keeps "(Ort)".
            string ort = "(Ort)";
            if (!string.IsNullOrWhiteSpace(Praxis.PlzOrt) && Praxis.PlzOrt.Contains(' '))
            {
                ort = Praxis.PlzOrt.Substring(Praxis.PlzOrt.IndexOf(' ') + 1).Trim();
            }
            else if (!string.IsNullOrWhiteSpace(Praxis.PlzOrt))
            {
                ort = Praxis.PlzOrt;
            }

            // The content is a verbatim interpolated string, so only the brace expressions are
            // filled in here. Bracketed markers such as [VORNAME] and [HEUTE] stay as literal text
            // in the stored content.
            var tl = new DocumentTemplateItem
            {
                Title = "MUSTER Behandlungsvertrag",
                RequiresSignature = true,
                Content = $@"[WICHTIGER HINWEIS: Bei diesem Dokument handelt es sich um ein unverbindliches MUSTER. Es ersetzt keine rechtliche Beratung und muss vor der Verwendung an die individuellen Bedürfnisse und Gegebenheiten der Praxis angepasst werden. Eine Haftung für die Richtigkeit, Vollständigkeit und rechtliche Aktualität wird nicht übernommen. Bitte lösche diesen Hinweis vor der Verwendung an Patienten!]

Zwischen

{pName}
{inhaber}
{str}
{plzOrt}
(im Folgenden „Behandler/in“)

und

[VORNAME] [NACHNAME]
[STRASSE]
[PLZ_ORT]
(im Folgenden „Patient/in“)

wird folgender Behandlungsvertrag (Dienstvertrag gemäß § 611 ff. BGB) geschlossen:

§ 1 Vertragsgegenstand und Aufklärung
Der/die Behandler/in erbringt seine/ihre Dienste gegenüber der Patientin / dem Patienten in der Form, dass er/sie seine/ihre Kenntnisse und Fähigkeiten der Ausübung der Heilkunde zur Beratung, Diagnose und Therapie beim Patienten anwendet. Ein Heilversprechen wird nicht gegeben, ebenso wenig eine Garantie für den Erfolg der Therapie. Eine Linderung oder Heilung kann nicht zugesichert werden.
Der / die Patient/in wurde darüber aufgeklärt, dass der/die Behandler/in Methoden anwendet, die der Alternativmedizin angehören und schulmedizinisch teilweise nicht anerkannt sind. Der / die Patient/in bestätigt, vor Behandlungsbeginn umfassend über die geplante Therapie, deren Risiken, mögliche Nebenwirkungen sowie über Behandlungsalternativen aufgeklärt worden zu sein (§ 630e BGB).

§ 2 Honorar
Der/die Behandler/in hat für die erbrachten Dienste einen Anspruch auf ein Honorar. Die Berechnung des Honorars erfolgt, sofern nicht vorher anders vereinbart, in Anlehnung an das Gebührenverzeichnis für Heilpraktiker (GebüH) in der jeweils gültigen Fassung. Darüber hinaus können die berechneten Sätze die Höchstsätze des GebüH überschreiten oder es können Positionen abgerechnet werden, die im GebüH nicht enthalten sind (Analogziffern oder feste Stundensätze).
Das Honorar ist unabhängig von einer möglichen Erstattung durch Krankenversicherungen oder Beihilfestellen in voller Höhe vom Patienten zu begleichen. Das Honorar ist nach Rechnungsstellung innerhalb von 14 Tagen ohne Abzug fällig.

§ 3 Kostenerstattung durch Dritte
Es wird ausdrücklich darauf hingewiesen, dass gesetzliche Krankenkassen die Behandlungskosten in der Regel nicht übernehmen. Private Krankenversicherungen, Zusatzversicherungen und Beihilfestellen erstatten die Behandlungskosten ganz, teilweise oder gar nicht. Die Klärung der Kostenübernahme liegt in der alleinigen Verantwortung der Patientin / des Patienten. Eine ausbleibende, gekürzte oder unvollständige Erstattung berührt den Honoraranspruch in keiner Weise. Der volle Rechnungsbetrag bleibt geschuldet.

§ 4 Mitwirkungspflicht der Patientin / des Patienten
Die Patientin / der Patient verpflichtet sich, dem/der Behandler/in alle für die Behandlung relevanten Informationen, insbesondere über bestehende Erkrankungen, eingenommene Medikamente, Allergien und vorangegangene medizinische Behandlungen, wahrheitsgemäß und vollständig mitzuteilen.

§ 5 Terminabsagen und Ausfallhonorar
Vereinbarte Termine sind verbindlich. Es handelt sich um eine Bestellpraxis, bei der die Termine exklusiv für den jeweiligen Patienten reserviert werden. Kann ein Termin nicht wahrgenommen werden, ist dieser spätestens 24 Stunden vorher abzusagen. Bei einer kurzfristigeren Absage oder bei unentschuldigtem Nichterscheinen gerät der/die Patient/in in Annahmeverzug. Der/die Behandler/in ist in diesem Fall berechtigt, ein Ausfallhonorar in Höhe von 50,00 € in Rechnung zu stellen (§ 615 BGB), sofern der Termin nicht anderweitig vergeben werden konnte. Dem Patienten bleibt der Nachweis vorbehalten, dass kein oder ein geringerer Schaden entstanden ist.

§ 6 Einwilligung in die digitale Kommunikation (E-Mail / Messenger-Dienste)
Der / die Patient/in willigt ausdrücklich ein, dass der/die Behandler/in für organisatorische Zwecke (z. B. Terminvereinbarungen, kurze Rückfragen, Rechnungsübermittlung) über unverschlüsselte E-Mail und/oder den Messenger-Dienst WhatsApp mit ihm/ihr kommuniziert.
Dem / der Patienten/in ist bekannt, dass diese Kommunikationswege nicht den strengen Sicherheitsanforderungen der Datenschutzgrundverordnung (DSGVO) für Gesundheitsdaten (Art. 9 DSGVO) entsprechen. Insbesondere bei der Nutzung von WhatsApp können Daten und Metadaten auf Servern außerhalb der EU verarbeitet werden. Ein lückenloser Schutz vor dem Zugriff Dritter ist nicht gewährleistet.
Diese Einwilligung ist freiwillig und kann jederzeit mit Wirkung für die Zukunft widerrufen werden.

§ 7 Schweigepflicht und Datenschutz
Der/die Behandler/in unterliegt der gesetzlichen Schweigepflicht. Behandlungsdaten, Befunde und persönliche Informationen werden streng vertraulich behandelt und nur mit ausdrücklicher, schriftlicher Zustimmung der Patientin / des Patienten an Dritte (z. B. Hausarzt) weitergegeben. Die Speicherung und Verarbeitung der Patientendaten erfolgt gemäß den geltenden Datenschutzbestimmungen (DSGVO). Der/die Patient/in bestätigt, die gesonderte Datenschutzerklärung der Praxis erhalten und zur Kenntnis genommen zu haben.

§ 8 Schlussbestimmungen
Sollten einzelne Bestimmungen dieses Vertrages unwirksam sein oder werden, bleibt die Wirksamkeit der übrigen Bestimmungen hiervon unberührt. An die Stelle der unwirksamen Bestimmung tritt eine Regelung, die dem Sinn und Zweck der ursprünglichen Bestimmung am nächsten kommt. Mündliche Nebenabreden wurden nicht getroffen.

Ort, Datum: {ort}, den [HEUTE]

________________________
Unterschrift Patient(in)"
            };
            // Same order as the other add commands: attach handlers, add to the list, select, then
            // persist.
            AttachDocumentTemplateHandlers(tl);
            DocumentTemplatesList.Add(tl);
            SelectedDocumentTemplate = tl;
            PersistCatalogsToSettings();
        }

        /// <summary>
        /// Builds the data-protection sample the same way as the contract, adding
        /// placeholder-backed phone and e-mail fields for the responsible-party block.
        /// </summary>
        [RelayCommand]
        private void AddDatenschutzTemplate()
        {
            string pName = string.IsNullOrWhiteSpace(Praxis.PraxisName) ? "(Name der Praxis)" : Praxis.PraxisName;
            string inhaber = string.IsNullOrWhiteSpace(Praxis.Inhaber) ? "(Name des Heilpraktikers)" : Praxis.Inhaber;
            string str = string.IsNullOrWhiteSpace(Praxis.Strasse) ? "(Straße und Hausnummer)" : Praxis.Strasse;
            string plzOrt = string.IsNullOrWhiteSpace(Praxis.PlzOrt) ? "(PLZ und Ort)" : Praxis.PlzOrt;
            string telefon = string.IsNullOrWhiteSpace(Praxis.Telefon) ? "(Telefonnummer)" : Praxis.Telefon;
            string email = string.IsNullOrWhiteSpace(Praxis.Email) ? "(E-Mail Adresse)" : Praxis.Email;

            // Same place derivation as in the contract template: text after the first space, the
            // whole value, or "(Ort)".
            string ort = "(Ort)";
            if (!string.IsNullOrWhiteSpace(Praxis.PlzOrt) && Praxis.PlzOrt.Contains(' '))
            {
                ort = Praxis.PlzOrt.Substring(Praxis.PlzOrt.IndexOf(' ') + 1).Trim();
            }
            else if (!string.IsNullOrWhiteSpace(Praxis.PlzOrt))
            {
                ort = Praxis.PlzOrt;
            }

            // As in the contract, only the brace expressions are filled; [VORNAME], [NACHNAME] and
            // [HEUTE] remain literal markers.
            var tl = new DocumentTemplateItem
            {
                Title = "MUSTER Infoblatt für Datenschutz",
                RequiresSignature = true,
                Content = $@"[WICHTIGER HINWEIS: Bei diesem Dokument handelt es sich um ein unverbindliches MUSTER. Es ersetzt keine rechtliche Beratung und muss vor der Verwendung an die individuellen Bedürfnisse und Gegebenheiten der Praxis angepasst werden. Eine Haftung für die Richtigkeit, Vollständigkeit und rechtliche Aktualität wird nicht übernommen. Bitte lösche diesen Hinweis vor der Verwendung an Patienten!]

Informationen zum Datenschutz (gemäß Art. 13 und Art. 14 DSGVO)

Verantwortliche Stelle für die Datenverarbeitung:
{pName}
{inhaber}
{str}
{plzOrt}
Telefon: {telefon}
E-Mail: {email}

Sehr geehrte Patientin, sehr geehrter Patient,
der Schutz Ihrer personenbezogenen Daten ist ein wichtiges Anliegen. Nach der EU-Datenschutz-Grundverordnung (DSGVO) sind wir verpflichtet, Sie darüber zu informieren, zu welchem Zweck Daten erhoben, gespeichert oder weitergeleitet werden und welche Rechte Ihnen zustehen.

1. Zweck der Datenverarbeitung
Die Datenverarbeitung erfolgt aufgrund gesetzlicher Vorgaben, um den Behandlungsvertrag zwischen Ihnen und der Praxis und die damit verbundenen Pflichten zu erfüllen. Hierzu verarbeiten wir Ihre personenbezogenen Daten, insbesondere Ihre Gesundheitsdaten. Dazu zählen Anamnesen, Diagnosen, Therapievorschläge und Befunde. Die Erhebung dieser Daten ist Voraussetzung für eine sorgfältige und individuelle Behandlung.

2. Empfänger Ihrer Daten
Die Praxis unterliegt der gesetzlichen Schweigepflicht. Ihre personenbezogenen Daten werden an Dritte nur übermittelt, wenn dies gesetzlich erlaubt ist oder Sie ausdrücklich eingewilligt haben. Empfänger Ihrer personenbezogenen Daten können insbesondere andere Ärzte/Therapeuten, Abrechnungsstellen (z. B. für die Honorarabrechnung), Steuerberater, Labore oder private Krankenversicherungen sein.

3. Speicherung Ihrer Daten
Ihre personenbezogenen Daten werden nur solange aufbewahrt, wie dies für die Durchführung der Behandlung erforderlich ist. Aufgrund rechtlicher Vorgaben (z. B. Patientenrechtegesetz, steuerrechtliche Aufbewahrungsfristen) sind wir dazu verpflichtet, diese Daten mindestens 10 Jahre nach Abschluss der Behandlung aufzubewahren.

4. Ihre Rechte
Sie haben das Recht, über die Sie betreffenden personenbezogenen Daten Auskunft zu erhalten. Auch können Sie die Berichtigung unrichtiger Daten verlangen. Darüber hinaus steht Ihnen unter bestimmten Voraussetzungen das Recht auf Löschung von Daten, das Recht auf Einschränkung der Datenverarbeitung sowie das Recht auf Datenübertragbarkeit zu. Die Verarbeitung Ihrer Daten erfolgt auf Basis von gesetzlichen Regelungen. Nur in Ausnahmefällen wird Ihr Einverständnis benötigt. In diesen Fällen haben Sie das Recht, die Einwilligung für die zukünftige Verarbeitung jederzeit zu widerrufen. Sie haben ferner das Recht, sich bei der zuständigen Aufsichtsbehörde für den Datenschutz zu beschweren, wenn Sie der Ansicht sind, dass die Verarbeitung Ihrer personenbezogenen Daten nicht rechtmäßig erfolgt.

Rechtliche Grundlagen
Die Rechtsgrundlage für die Verarbeitung Ihrer Daten ist Artikel 9 Absatz 2 lit. h) DSGVO in Verbindung mit § 22 Absatz 1 Nr. 1 lit. b) Bundesdatenschutzgesetz.

Empfangsbestätigung und Kenntnisnahme
Hiermit bestätige ich ([VORNAME] [NACHNAME]), dass ich das Informationsblatt zum Datenschutz erhalten, gelesen und verstanden habe.

Ort, Datum: {ort}, den [HEUTE]

________________________
Unterschrift Patient(in) (Kenntnisnahme)"
            };
            // Attaches handlers, adds and selects the template, then persists the catalogs so the
            // new sample is saved immediately.
            AttachDocumentTemplateHandlers(tl);
            DocumentTemplatesList.Add(tl);
            SelectedDocumentTemplate = tl;
            PersistCatalogsToSettings();
        }
    }
}
