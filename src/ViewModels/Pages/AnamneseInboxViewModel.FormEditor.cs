/*
 * Builds the online anamnesis form and decides whether the online inbox may be used.
 * GetDefaultCategories supplies the built-in categories and questions. The editor commands change
 * FormConfig.Categories and FormConfig.Design in place. Practice settings are read from, and
 * merged back into, a JSON settings file in the user's application-data folder. UpdateAccessState
 * turns those settings into IsUnlocked and the lock or limit texts. LoadDataAsync and
 * StartBackgroundSync each re-read the settings and call UpdateAccessState first, because every
 * later step (timer, inbox checks, server config) depends on the IsUnlocked value it sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        /// <summary>
        /// Builds a new list of eleven built-in categories on every call. Every category and
        /// question here is marked IsCore = true and IsCustom = false, so RemoveCustomCategory and
        /// RemoveCustomQuestion refuse to delete them. Their Ids are fixed literal strings, while
        /// the custom entries made by the add commands get no Id from this code.
        /// </summary>
        private List<FormCategoryModel> GetDefaultCategories()
        {
            var categories = new List<FormCategoryModel>();

            // 1. Beschwerden (Core)
            var cat1 = new FormCategoryModel { Id = "beschwerden", Title = "Aktuelle Beschwerden", IsCustom = false, IsCore = true };
            // The QuestionType values used in this method are the literals "Freitext", "Dropdown",
            // "Multiple Choice" and "Skala (1-10)". Questions added by the editor commands start
            // as "Freitext".
            cat1.Questions.Add(new FormQuestionModel { Id = "hauptbeschwerde", Title = "Hauptbeschwerde (Warum sind Sie heute hier?)", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat1.Questions.Add(new FormQuestionModel { Id = "nebenbeschwerden", Title = "Nebenbeschwerden / Weitere Symptome", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat1);

            // 2. Psyche
            var cat2 = new FormCategoryModel { Id = "psyche", Title = "Psychische Verfassung & Ängste", IsCustom = false, IsCore = true };
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_worries", Title = "Haben Sie Sorgen?", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_panic", Title = "Haben Sie Panikattacken?", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_anxiety", Title = "Haben Sie Ängste?", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_nervous", Title = "Sind Sie nervös?", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_parents", Title = "Beziehung zu Eltern & Grenzen", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            // Scale questions set no OptionsList; only the Dropdown and Multiple Choice questions
            // below fill one.
            cat2.Questions.Add(new FormQuestionModel { Id = "psyche_selfesteem", Title = "Selbstwertgefühl", QuestionType = "Skala (1-10)", IsCustom = false, IsCore = true });
            categories.Add(cat2);

            // 3. Kindheit (Vollständig mit Dropdowns)
            var cat3 = new FormCategoryModel { Id = "childhood", Title = "Kindheit & Entwicklung", IsCustom = false, IsCore = true };
            // Choice questions carry their answers in OptionsList, and only Value is set on each
            // option.
            cat3.Questions.Add(new FormQuestionModel { 
                Id = "childhood_birth", 
                Title = "Gestillt & Kaiserschnitt?", 
                QuestionType = "Dropdown", 
                IsCustom = false, 
                IsCore = true, 
                OptionsList = new ObservableCollection<FormOptionItem> { 
                    new FormOptionItem { Value = "Ja" }, 
                    new FormOptionItem { Value = "Nein" }, 
                    new FormOptionItem { Value = "Weiß nicht" } 
                } 
            });
            cat3.Questions.Add(new FormQuestionModel { 
                Id = "childhood_mobbing", 
                Title = "Mobbing Erfahrung?", 
                QuestionType = "Dropdown", 
                IsCustom = false, 
                IsCore = true, 
                OptionsList = new ObservableCollection<FormOptionItem> { 
                    new FormOptionItem { Value = "Nein" }, 
                    new FormOptionItem { Value = "Ja, in der Schule" }, 
                    new FormOptionItem { Value = "Ja, in der Familie" }, 
                    new FormOptionItem { Value = "Ja, Beides" } 
                } 
            });
            // Unlike the Dropdown questions above, this Multiple Choice question lists answers
            // that are not mutually exclusive.
            cat3.Questions.Add(new FormQuestionModel { 
                Id = "childhood_diseases", 
                Title = "Häufige Erkrankungen in der Kindheit", 
                QuestionType = "Multiple Choice", 
                IsCustom = false, 
                IsCore = true, 
                OptionsList = new ObservableCollection<FormOptionItem> { 
                    new FormOptionItem { Value = "Mandelentzündungen" }, 
                    new FormOptionItem { Value = "Blinddarmentzündung" }, 
                    new FormOptionItem { Value = "Neurodermitis" }, 
                    new FormOptionItem { Value = "Milchschorf" }, 
                    new FormOptionItem { Value = "Polypen" }, 
                    new FormOptionItem { Value = "Mittelohrentzündung" } 
                } 
            });
            cat3.Questions.Add(new FormQuestionModel { Id = "childhood_trauma", Title = "Einschneidende Erlebnisse", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat3);

            // 4. Körper & Funktionen
            var cat4 = new FormCategoryModel { Id = "body", Title = "Körper & Schmerz", IsCustom = false, IsCore = true };
            cat4.Questions.Add(new FormQuestionModel { Id = "body_joints", Title = "Gelenkschmerzen?", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat4.Questions.Add(new FormQuestionModel { Id = "body_veins_bladder", Title = "Venenprobleme & Blase/Nieren", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat4.Questions.Add(new FormQuestionModel { Id = "gen_weight", Title = "Allg: Gewichtsverlust / Zunahme", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat4.Questions.Add(new FormQuestionModel { 
                Id = "gen_sweat_temp", 
                Title = "Allg: Nachtschweiß, Temperatur & Durst", 
                QuestionType = "Multiple Choice", 
                IsCustom = false, 
                IsCore = true, 
                OptionsList = new ObservableCollection<FormOptionItem> { 
                    new FormOptionItem { Value = "Nachtschweiß" }, 
                    new FormOptionItem { Value = "Erhöhte Temperatur" }, 
                    new FormOptionItem { Value = "Auffallend viel Durst" } 
                } 
            });
            categories.Add(cat4);

            // 5. Gynäkologie
            var cat5 = new FormCategoryModel { Id = "gyn", Title = "Gynäkologische Anamnese", IsCustom = false, IsCore = true };
            cat5.Questions.Add(new FormQuestionModel { Id = "gyn_cycle", Title = "Zyklus & Verhütung", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat5.Questions.Add(new FormQuestionModel { Id = "gyn_pregnancies", Title = "Schwangerschaften, Geburten & Wechseljahre", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat5);

            // 6. Familie
            var cat6 = new FormCategoryModel { Id = "family", Title = "Familienanamnese", IsCustom = false, IsCore = true };
            cat6.Questions.Add(new FormQuestionModel { 
                Id = "family_diseases", 
                Title = "Häufige Erkrankungen in der Familie", 
                QuestionType = "Multiple Choice", 
                IsCustom = false, 
                IsCore = true, 
                OptionsList = new ObservableCollection<FormOptionItem> { 
                    new FormOptionItem { Value = "Diabetes" }, 
                    new FormOptionItem { Value = "Bluthochdruck" }, 
                    new FormOptionItem { Value = "Herzinfarkt/Schlaganfall" }, 
                    new FormOptionItem { Value = "Krebs" }, 
                    new FormOptionItem { Value = "Rheuma/Gicht" }, 
                    new FormOptionItem { Value = "Psychische Erkrankungen" }, 
                    new FormOptionItem { Value = "Allergien/Asthma" }, 
                    new FormOptionItem { Value = "Schilddrüse" } 
                } 
            });
            cat6.Questions.Add(new FormQuestionModel { Id = "family_details", Title = "Details (Mutter, Vater, Geschwister)", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat6);

            // 7. Haustiere
            var cat7 = new FormCategoryModel { Id = "pets", Title = "Haustiere & Umfeld", IsCustom = false, IsCore = true };
            cat7.Questions.Add(new FormQuestionModel { Id = "pets_current", Title = "Aktuelle Haustiere & Entwurmung", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat7.Questions.Add(new FormQuestionModel { Id = "pets_past", Title = "Haustiere in der Vergangenheit", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat7);

            // 8. Ernährung & Verdauung
            var cat8 = new FormCategoryModel { Id = "nutrition", Title = "Ernährung & Verdauung", IsCustom = false, IsCore = true };
            cat8.Questions.Add(new FormQuestionModel { Id = "diet_type", Title = "Ernährungsform & Hunger", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat8.Questions.Add(new FormQuestionModel { Id = "diet_info_allergies", Title = "Details zur Ernährung & Allergien", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat8.Questions.Add(new FormQuestionModel { Id = "diet_water_alcohol", Title = "Trinkverhalten & Alkoholkonsum", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat8.Questions.Add(new FormQuestionModel { Id = "diet_freq", Title = "Lebensmittel-Häufigkeiten", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat8.Questions.Add(new FormQuestionModel { Id = "gut_symptoms", Title = "Verdauungsbeschwerden & Stuhlgang", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat8);

            // 9. Gesundheit & Schlaf
            var cat9 = new FormCategoryModel { Id = "health", Title = "Gesundheit & Schlaf", IsCustom = false, IsCore = true };
            cat9.Questions.Add(new FormQuestionModel { Id = "general_autoimmune", Title = "Autoimmunerkrankungen & Spiegelung", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat9.Questions.Add(new FormQuestionModel { Id = "sleep_status", Title = "Schlaf & Erholung", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat9);

            // 10. Medikation & Supplemente
            var cat10 = new FormCategoryModel { Id = "meds", Title = "Aktuelle Medikation", IsCustom = false, IsCore = true };
            cat10.Questions.Add(new FormQuestionModel { Id = "meds_list", Title = "Tabelle: Medikamente (vom Arzt)", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat10.Questions.Add(new FormQuestionModel { Id = "supps_list", Title = "Tabelle: Nahrungsergänzungsmittel", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            categories.Add(cat10);

            // 11. Lebensstil & sonstige Angaben
            var cat11 = new FormCategoryModel { Id = "lifestyle", Title = "Lebensstil & Belastung", IsCustom = false, IsCore = true };
            cat11.Questions.Add(new FormQuestionModel { Id = "general_job", Title = "Beruf / Tätigkeit", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat11.Questions.Add(new FormQuestionModel { Id = "sport_types", Title = "Sport & Bewegung", QuestionType = "Freitext", IsCustom = false, IsCore = true });
            cat11.Questions.Add(new FormQuestionModel { Id = "lifestyle_stress", Title = "Aktuelles Stress-Level", QuestionType = "Skala (1-10)", IsCustom = false, IsCore = true });
            categories.Add(cat11);

            return categories;
        }

        /// <summary>
        /// Reads the Praxis section from the application-data settings file. A missing file,
        /// malformed JSON, a null result or a null Praxis section all fall back to a new default
        /// PracticeSettingsModel, so callers never get null from this method.
        /// </summary>
        private PracticeSettingsModel GetPraxisSettings()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(path))
            {
                try
                {
                    var content = File.ReadAllText(path);
                    // Deserialize uses the default System.Text.Json options, so property names
                    // must match case-sensitively. A JsonException on bad content is absorbed by
                    // the empty catch and ends in the default return below.
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(content);
                    return settings?.Praxis ?? new PracticeSettingsModel();
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }

        /// <summary>
        /// Read-modify-write on the whole settings file: it loads the full AppSettingsModel,
        /// replaces only Praxis and writes everything back indented, so the other sections survive.
        /// Any exception is swallowed, so the caller gets no signal that saving failed.
        /// </summary>
        private void SavePraxisSettings(PracticeSettingsModel praxis)
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string path = Path.Combine(folderPath, AppSession.SettingsFileName);
            try
            {
                // A missing file is treated as the JSON "{}", which gives an empty
                // AppSettingsModel to attach the new Praxis section to.
                AppSettingsModel fullSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(File.Exists(path) ? File.ReadAllText(path) : "{}") ?? new AppSettingsModel();
                fullSettings.Praxis = praxis;
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(fullSettings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Sets IsUnlocked, IsLimitWarningVisible and the lock or limit texts from the license
        /// data. The sandbox check comes first and returns early, so it overrides even a premium
        /// tier.
        /// </summary>
        private void UpdateAccessState(PracticeSettingsModel praxis)
        {
            // The tier match is exact and case-sensitive: only "PREM", "PREMIUM" and "ULTRA" count
            // as premium.
            bool isPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
            // Trial allowance is 3 minus used, clamped at zero. For example, 1 used gives 2
            // remaining, and 5 used gives 0 instead of -2, which selects the expired branch below.
            int remaining = Math.Max(0, 3 - praxis.PremiumAnamnesenUsed);

            // Sandbox-Guard: Der Online-Anamnese-Endpoint liefert echte Patientendaten der verknüpften
            // Live-Praxis. Anzeige/Import ist daher in der Sandbox bewusst gesperrt.
            if (_db.IsSandboxMode)
            {
                IsUnlocked = false;
                IsLimitWarningVisible = false;
                LockScreenTitle = "Im Sandbox-Modus nicht verfügbar";
                LockScreenMessage = "Der Online-Anamnese-Eingang ist mit deiner echten Praxis verbunden. Damit keine echten Patientendaten in der Testumgebung landen, ist er in der Sandbox gesperrt.";
                return;
            }

            // Premium unlocks without a counter, so the trial warning is hidden.
            if (isPremium)
            {
                IsUnlocked = true;
                IsLimitWarningVisible = false;
            }
            else if (remaining > 0)
            {
                // Trial branch: access is granted, but the banner shows how many of the 3 free
                // anamneses are left.
                IsUnlocked = true;
                IsLimitWarningVisible = true;
                LimitText = $"🎁 Testphase: Du hast noch {remaining} von 3 Premium-Anamnesen frei.";
            }
            else
            {
                // Trial used up: the view is locked. Of the lock texts, only the title is changed
                // here.
                IsUnlocked = false;
                IsLimitWarningVisible = false;
                LockScreenTitle = "Testphase abgelaufen";
            }
        }

        /// <summary>
        /// Re-evaluates access before touching the polling timer. When access is granted, it starts
        /// the timer once. When access is denied, for example because the trial has ended or
        /// sandbox mode is on, it stops the timer so polling halts.
        /// </summary>
        public void StartBackgroundSync()
        {
            var praxis = GetPraxisSettings();
            UpdateAccessState(praxis);

            if (IsUnlocked)
            {
                // The IsEnabled guard makes repeated calls, such as each LoadDataAsync, start the
                // timer and run the immediate check only on the first activation.
                if (!_backgroundTimer.IsEnabled)
                {
                    _backgroundTimer.Start();
                    // Runs one check right away instead of waiting a full timer interval. The task
                    // is discarded, so its exceptions are not observed here.
                    _ = CheckForNewAnamnesenSilentAsync();
                }
            }
            else
            {
                _backgroundTimer.Stop();
            }
        }

        /// <summary>
        /// Opens the upgrade checkout page in the default browser. The query carries the price id,
        /// this machine's id, and the stored e-mail and license key. Any failure, including a
        /// failure to start the browser, is silently ignored.
        /// </summary>
        [RelayCommand]
        private void OpenPremiumUpgrade()
        {
            try
            {
                string premiumPriceId = "YOUR_PADDLE_PRICE_ID";
                string machineId = HardwareIdHelper.GetMachineId();
                var praxis = GetPraxisSettings();
                string licenseKey = praxis?.LicenseKey ?? string.Empty;
                string email = praxis?.Email ?? string.Empty;

                string url = $"https://shop.example/thankyou/paddle.html?price_id={Uri.EscapeDataString(premiumPriceId)}&machine_id={Uri.EscapeDataString(machineId)}&email={Uri.EscapeDataString(email)}&license_key={Uri.EscapeDataString(licenseKey)}";
                // UseShellExecute = true hands the URL to the shell, which opens it with the
                // default browser instead of trying to run it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Lets the user pick a logo and shrinks it to fit within 800×800 pixels. It re-encodes the
        /// image as PNG or JPEG, rejects results over 512000 bytes and stores the image inline as a
        /// data URI in FormConfig.Design.LogoUrl.
        /// </summary>
        [RelayCommand]
        private void SelectFormLogo()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Logo für Online-Formular auswählen",
                Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Normalizes the extension for the MIME subtype. ".JPG" becomes "jpg" and then
                    // "jpeg", giving "image/jpeg" later.
                    string ext = Path.GetExtension(dialog.FileName).ToLower().Replace(".", "");
                    if (ext == "jpg") ext = "jpeg";

                    byte[] bytes;
                    using (var stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read))
                    {
                        var originalBitmap = new BitmapImage();
                        originalBitmap.BeginInit();
                        // OnLoad makes EndInit read all pixels immediately, so the FileStream can
                        // be disposed when the using block ends without invalidating the bitmap.
                        originalBitmap.CacheOption = BitmapCacheOption.OnLoad;
                        originalBitmap.StreamSource = stream;
                        originalBitmap.EndInit();

                        // The smaller of the two ratios keeps the aspect ratio. A 1600×400 image
                        // gives min(0.5, 2.0) = 0.5 and becomes 800×200. A 600×300 image gives
                        // about 1.33, which is not below 1, so small images are never upscaled.
                        double scaleFactor = Math.Min(800.0 / originalBitmap.PixelWidth, 800.0 / originalBitmap.PixelHeight);
                        var backgroundSource = originalBitmap as BitmapSource;
                        if (scaleFactor < 1.0)
                        {
                            backgroundSource = new TransformedBitmap(originalBitmap, new ScaleTransform(scaleFactor, scaleFactor));
                        }

                        BitmapEncoder encoder;
                        // Only "png" stays PNG. Every other extension, in practice jpg or jpeg, is
                        // re-encoded as JPEG at quality 80.
                        if (ext == "png")
                        {
                            encoder = new PngBitmapEncoder(); // PNG ist verlustfrei
                        }
                        else
                        {
                            encoder = new JpegBitmapEncoder { QualityLevel = 80 }; // JPG im 80% Qualitätsmodus
                        }

                        encoder.Frames.Add(BitmapFrame.Create(backgroundSource));

                        using (var ms = new MemoryStream())
                        {
                            encoder.Save(ms);
                            bytes = ms.ToArray();
                        }
                    }

                    // The size limit is checked on the re-encoded bytes, after scaling and
                    // compression, and 512000 bytes is 500 × 1024.
                    if (bytes.Length > 512000) // Absoluter Fallback: > 500 KB
                    {
                        _snackbar.Show("Datei zu groß", "Das Bild ist trotz automatik noch über 500 KB groß. Bitte wähle ein einfacheres Logo.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                        return;
                    }

                    string base64 = Convert.ToBase64String(bytes);
                    // The result is a self-contained data URI, for example
                    // "data:image/png;base64,iVBOR…", so no separate file has to be uploaded.
                    FormConfig.Design.LogoUrl = $"data:image/{ext};base64,{base64}";
                    _snackbar.Show("Logo geladen", "Das Logo wurde automatisch optimiert und übernommen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    // Decoding and encoding errors end up here. The exception message is shown to
                    // the user, and LogoUrl keeps its previous value.
                    _snackbar.Show("Fehler", "Logo konnte nicht verarbeitet werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                }
            }
        }

        [RelayCommand]
        private void DeleteFormLogo()
        {
            // Clears the logo at once and without a confirmation step.
            FormConfig.Design.LogoUrl = "";
            _snackbar.Show("Gelöscht", "Das Logo wurde erfolgreich entfernt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Adds a custom category with one starter question, so a new category is never empty. It
        /// is expanded so the user sees it at once.
        /// </summary>
        [RelayCommand]
        private void AddCustomCategory()
        {
            // Only categories with IsCustom set count toward the limit, and built-in categories
            // never do. With 10 custom categories already present, the next add is refused.
            int customCount = FormConfig.Categories.Count(c => c.IsCustom);
            if (customCount >= 10)
            {
                _snackbar.Show("Limit erreicht", "Du kannst maximal 10 eigene Kategorien anlegen.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
                return;
            }

            var newCat = new FormCategoryModel
            {
                Title = "Neue eigene Kategorie",
                IsCustom = true,
                IsExpanded = true,
                IsCore = false
            };
            var firstQ = new FormQuestionModel
            {
                Title = "Erste Frage",
                QuestionType = "Freitext",
                IsCore = false
            };
            newCat.Questions.Add(firstQ);
            FormConfig.Categories.Add(newCat);
        }

        /// <summary>
        /// Deletion is gated on IsCore, not IsCustom, so any category not marked core can be
        /// removed. A null argument does nothing and shows no message.
        /// </summary>
        [RelayCommand]
        private void RemoveCustomCategory(FormCategoryModel cat)
        {
            if (cat != null && !cat.IsCore)
            {
                FormConfig.Categories.Remove(cat);
            }
            else if (cat != null && cat.IsCore)
            {
                _snackbar.Show("Systemkategorie", "Diese Kategorie ist ein fester Bestandteil der Akte und kann nur per Schalter ausgeblendet, aber nicht gelöscht werden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Questions can be added to any category, built-in ones included. A null category is
        /// ignored.
        /// </summary>
        [RelayCommand]
        private void AddCustomQuestion(FormCategoryModel cat)
        {
            if (cat != null)
            {
                cat.Questions.Add(new FormQuestionModel
                {
                    Title = "Neue Frage",
                    QuestionType = "Freitext",
                    IsCore = false
                });
                // Expands the category so the new question is visible right away.
                cat.IsExpanded = true;
            }
        }

        /// <summary>
        /// The command only receives the question, so it scans the categories for its owner. It
        /// removes the question from the first category that contains it and stops there. Core
        /// questions are kept and the user is told why.
        /// </summary>
        [RelayCommand]
        private void RemoveCustomQuestion(FormQuestionModel q)
        {
            if (q != null && !q.IsCore)
            {
                foreach (var cat in FormConfig.Categories)
                {
                    if (cat.Questions.Contains(q))
                    {
                        cat.Questions.Remove(q);
                        break;
                    }
                }
            }
            else if (q != null && q.IsCore)
            {
                _snackbar.Show("Systemfrage", "Diese Frage ist ein fester Bestandteil der Akte und kann nur per Schalter ausgeblendet, aber nicht gelöscht werden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Appends an empty option for the user to fill in. The null-conditional makes a null
        /// question a no-op.
        /// </summary>
        [RelayCommand]
        private void AddOptionToQuestion(FormQuestionModel q)
        {
            q?.OptionsList.Add(new FormOptionItem());
        }

        /// <summary>
        /// The parameter arrives as object and is pattern-matched. Any other type, or null, does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private void RemoveOptionFromQuestion(object parameter)
        {
            if (parameter is FormOptionItem item)
            {
                // Scans every question's options and removes only the first match. The return
                // leaves both loops at once.
                foreach (var cat in FormConfig.Categories)
                {
                    foreach (var q in cat.Questions)
                    {
                        if (q.OptionsList.Contains(item))
                        {
                            q.OptionsList.Remove(item);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the page. It re-evaluates access, starts loading open treatments regardless of
        /// access, and only when unlocked loads requests, contracts and companions and starts
        /// background sync.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            var praxis = GetPraxisSettings();
            UpdateAccessState(praxis);

            // Started without awaiting, so open treatments load alongside the rest of the method
            // and even when the inbox is locked.
            _ = LoadOpenTreatmentsAsync();

            if (IsUnlocked)
            {
                LoadPendingRequests();
                LoadContractsAsync();
                LoadCompanionsAsync();
                StartBackgroundSync();

                // Server config is fetched only when there are no unsaved local edits, so a reload
                // does not overwrite changes made in the form editor.
                if (!HasUnsavedConfigChanges)
                {
                    await LoadConfigFromServerAsync(praxis.LicenseKey);
                }

                // An empty inbox triggers an awaited check, so the first load shows results
                // without waiting for the timer. If StartBackgroundSync just activated the timer,
                // its own immediate check may run at the same time.
                if (!InboxItems.Any())
                {
                    await CheckForNewAnamnesenSilentAsync();
                }
            }
        }
    }
}
