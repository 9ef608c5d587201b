/*
 * Edits the DATEV settings stored in the per-user settings file: the Kontenrahmen (SKR03 or
 * SKR04), Beraternummer, Mandantennummer and the bank, revenue and dunning-fee accounts. Loading
 * fills blank accounts with the defaults of the stored chart. Switching charts moves only fields
 * that still hold the other chart's default, and a button resets all six account fields. Saving
 * strips non-digits, rejects 1000 and 1600 as the bank account and merges the values into the
 * existing JSON. It then copies the same values into the SettingsViewModel from the service
 * container when one exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Views.Windows
{
    public partial class DatevConfigWindow
    {
        // Standard-Bankkonto (unbares Gegenkonto) im SKR03 bzw. SKR04.
        // Die Konten 1000 und 1600 werden als Bank-Gegenkonto nicht akzeptiert.
        private const string DefaultBankKontoSkr03 = "1200";
        private const string DefaultBankKontoSkr04 = "1800";

        /// <summary>
        /// True until the constructor has loaded the values, so setting SelectedValue during
        /// loading does not trigger the chart-switch remapping.
        /// </summary>
        private bool _isInitializing = true;

        public DatevConfigWindow()
        {
            InitializeComponent();

            LoadCurrentSettings();

            // Cleared only after loading, so later user changes to the combo box trigger the
            // remapping.
            _isInitializing = false;
        }

        /// <summary>
        /// Per-User-AppData-Pfad der Einstellungsdatei.
        /// </summary>
        private static string GetSettingsPath()
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appDataFolder, "PraxismanagerV2", AppSession.SettingsFileName);
        }

        /// <summary>
        /// A missing or unreadable file leaves a fresh PracticeSettingsModel, so every account
        /// shows its SKR03 default.
        /// </summary>
        private void LoadCurrentSettings()
        {
            // Werte direkt aus settings.json laden.
            PracticeSettingsModel praxis = new PracticeSettingsModel();
            try
            {
                var path = GetSettingsPath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (settings?.Praxis != null)
                        praxis = settings.Praxis;
                }
            }
            catch { }

            // Nur SKR03 und SKR04 werden unterstuetzt; jeder andere
            // gespeicherte Wert wird hier als SKR03 angezeigt.
            var kontenrahmen = string.Equals(praxis.DatevKontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase)
                ? "SKR04"
                : "SKR03";
            // For example, a stored "skr04" shows as SKR04, while null or any other value shows as
            // SKR03.
            CmbKontenrahmen.SelectedValue = kontenrahmen;
            // These two fields have no default; null is shown as empty.
            TxtBeraternummer.Text = praxis.DatevBeraternummer ?? string.Empty;
            TxtMandantennummer.Text = praxis.DatevMandantennummer ?? string.Empty;

            // Leere oder als Gegenkonto unzulaessige Werte (1000/1600) werden
            // in der UI durch das Standard-Bankkonto ersetzt.
            var isSkr04 = kontenrahmen == "SKR04";
            var defaultBank = isSkr04 ? DefaultBankKontoSkr04 : DefaultBankKontoSkr03;
            // For example, a stored " 1600 " is trimmed to "1600" and under SKR04 is shown as
            // 1800.
            var gespeicherterBank = (praxis.DatevKontoBank ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(gespeicherterBank)
                || gespeicherterBank == "1000"
                || gespeicherterBank == "1600")
            {
                gespeicherterBank = defaultBank;
            }
            TxtBankKonto.Text = gespeicherterBank;
            // Stored values are trimmed, and blanks fall back to the chart's default; for example,
            // an empty Erlos14 under SKR03 shows 8100.
            TxtErlos14.Text = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoSteuerfrei14)
                ? praxis.DatevErlosKontoSteuerfrei14.Trim()
                : (isSkr04 ? "4100" : "8100");
            TxtErlos19Klein.Text = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoKleinunternehmer19)
                ? praxis.DatevErlosKontoKleinunternehmer19.Trim()
                : (isSkr04 ? "4185" : "8195");
            TxtErlos19Ust.Text = !string.IsNullOrWhiteSpace(praxis.DatevErlosKonto19Ust)
                ? praxis.DatevErlosKonto19Ust.Trim()
                : (isSkr04 ? "4400" : "8400");
            TxtErlos7Ust.Text = !string.IsNullOrWhiteSpace(praxis.DatevErlosKonto7Ust)
                ? praxis.DatevErlosKonto7Ust.Trim()
                : (isSkr04 ? "4300" : "8300");
            TxtKontoMahngebuehren.Text = !string.IsNullOrWhiteSpace(praxis.DatevKontoMahngebuehren)
                ? praxis.DatevKontoMahngebuehren.Trim()
                : (isSkr04 ? "4830" : "2700");
        }

        /// <summary>
        /// Anything other than SKR04, including null, counts as SKR03, which matches the loading
        /// rule.
        /// </summary>
        private string SelectedKontenrahmen
        {
            get
            {
                return (CmbKontenrahmen.SelectedValue as string)?.Equals("SKR04", StringComparison.OrdinalIgnoreCase) == true
                    ? "SKR04"
                    : "SKR03";
            }
        }

        /// <summary>
        /// Only exact default values are swapped. Switching to SKR04 turns a bank account of 1200
        /// into 1800, while 1234 stays.
        /// </summary>
        private void CmbKontenrahmen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Kontenrahmenwechsel: Konten, die noch exakt den Vorgabewert des
            // anderen Rahmens tragen (nichts vom Nutzer eingetragen), werden
            // sanft mit umgezogen. Individuell angepasste Konten bleiben
            // unangetastet.
            if (SelectedKontenrahmen == "SKR04")
            {
                if (TxtBankKonto.Text.Trim() == "1200") TxtBankKonto.Text = "1800";
                if (TxtErlos14.Text.Trim() == "8100") TxtErlos14.Text = "4100";
                if (TxtErlos19Klein.Text.Trim() == "8195") TxtErlos19Klein.Text = "4185";
                if (TxtErlos19Ust.Text.Trim() == "8400") TxtErlos19Ust.Text = "4400";
                if (TxtErlos7Ust.Text.Trim() == "8300") TxtErlos7Ust.Text = "4300";
                if (TxtKontoMahngebuehren.Text.Trim() == "2700") TxtKontoMahngebuehren.Text = "4830";
            }
            else
            {
                if (TxtBankKonto.Text.Trim() == "1800") TxtBankKonto.Text = "1200";
                // In this direction, Erlos14 converts 4000 as well as 4100 to 8100.
                if (TxtErlos14.Text.Trim() is "4100" or "4000") TxtErlos14.Text = "8100";
                if (TxtErlos19Klein.Text.Trim() == "4185") TxtErlos19Klein.Text = "8195";
                if (TxtErlos19Ust.Text.Trim() == "4400") TxtErlos19Ust.Text = "8400";
                if (TxtErlos7Ust.Text.Trim() == "4300") TxtErlos7Ust.Text = "8300";
                if (TxtKontoMahngebuehren.Text.Trim() == "4830") TxtKontoMahngebuehren.Text = "2700";
            }
        }

        /// <summary>
        /// Overwrites all six account fields with the selected chart's defaults, whatever the user
        /// typed; Beraternummer and Mandantennummer stay unchanged.
        /// </summary>
        private void ApplyStandardDefaults_Click(object sender, RoutedEventArgs e)
        {
            var isSkr04 = SelectedKontenrahmen == "SKR04";
            TxtBankKonto.Text = isSkr04 ? DefaultBankKontoSkr04 : DefaultBankKontoSkr03;
            TxtErlos14.Text = isSkr04 ? "4100" : "8100";
            TxtErlos19Klein.Text = isSkr04 ? "4185" : "8195";
            TxtErlos19Ust.Text = isSkr04 ? "4400" : "8400";
            TxtErlos7Ust.Text = isSkr04 ? "4300" : "8300";
            TxtKontoMahngebuehren.Text = isSkr04 ? "4830" : "2700";
        }

        /// <summary>
        /// Nur Ziffern behalten; bei leerem/ungueltigem Wert den uebergebenen Standardwert
        /// verwenden.
        /// </summary>
        private static string CleanDigitsOnly(string? raw, string fallback)
        {
            // For example, " 84-00 " becomes "8400", and "abc" becomes empty and returns the
            // fallback. char.IsDigit also keeps non-ASCII Unicode digits.
            var cleaned = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
        }

        /// <summary>
        /// The bank account is cleaned and checked first, and a rejection returns before anything
        /// is written.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var isSkr04 = SelectedKontenrahmen == "SKR04";
            var bankKontoDefault = isSkr04 ? DefaultBankKontoSkr04 : DefaultBankKontoSkr03;
            var bankKonto = CleanDigitsOnly(TxtBankKonto.Text, bankKontoDefault);
            // Because cleaning comes first, input such as "1.600" is also rejected.
            if (bankKonto == "1000" || bankKonto == "1600")
            {
                AppDialog.Show(
                    "Bitte verwende ausschließlich ein unbares Bank-Gegenkonto (z. B. 1200 im SKR03 oder 1800 im SKR04).",
                    "Unbares Bank-Gegenkonto erforderlich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                TxtBankKonto.Focus();
                return;
            }

            // Unlike the accounts, these have no fallback, so input without digits is saved as
            // empty.
            var beraternummer = new string((TxtBeraternummer.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            var mandantennummer = new string((TxtMandantennummer.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            var erlos14 = CleanDigitsOnly(TxtErlos14.Text, isSkr04 ? "4100" : "8100");
            var erlos19Klein = CleanDigitsOnly(TxtErlos19Klein.Text, isSkr04 ? "4185" : "8195");
            var erlos19Ust = CleanDigitsOnly(TxtErlos19Ust.Text, isSkr04 ? "4400" : "8400");
            var erlos7Ust = CleanDigitsOnly(TxtErlos7Ust.Text, isSkr04 ? "4300" : "8300");
            var mahngebuehren = CleanDigitsOnly(TxtKontoMahngebuehren.Text, isSkr04 ? "4830" : "2700");

            try
            {
                var path = GetSettingsPath();
                // The existing file is loaded and only the DATEV fields are overwritten, so other
                // settings survive; a null result becomes a new model.
                var settings = new AppSettingsModel();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppSettingsModel();
                }
                // The Praxis section may be missing from the file.
                settings.Praxis ??= new PracticeSettingsModel();
                ApplyToModel(settings.Praxis, SelectedKontenrahmen, beraternummer, mandantennummer, bankKonto, erlos14, erlos19Klein, erlos19Ust, erlos7Ust, mahngebuehren);
                var configDir = Path.GetDirectoryName(path);
                // Creates the folder on the first save, when no settings file exists yet.
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                    Directory.CreateDirectory(configDir);
                // Relaxed escaping writes characters such as umlauts into the file unescaped.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(path, JsonSerializer.Serialize(settings, options));

                // Aktivierte Instanz im SettingsViewModel mitziehen, falls sie verfuegbar ist
                if (App.Services?.GetService(typeof(SettingsViewModel)) is SettingsViewModel vm && vm.Praxis != null)
                {
                    // Keeps the in-memory DATEV values equal to what was just written to the file.
                    ApplyToModel(vm.Praxis, SelectedKontenrahmen, beraternummer, mandantennummer, bankKonto, erlos14, erlos19Klein, erlos19Ust, erlos7Ust, mahngebuehren);
                }

                // DialogResult true tells the ShowDialog caller that the values were saved; after
                // an exception the window stays open.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler beim Speichern der DATEV-Einstellungen:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// All nine DATEV properties are assigned in one place, so the file and the view model
        /// receive identical values.
        /// </summary>
        private static void ApplyToModel(
            PracticeSettingsModel target,
            string kontenrahmen,
            string berater,
            string mandant,
            string bank,
            string erlos14,
            string erlos19K,
            string erlos19U,
            string erlos7U,
            string mahn)
        {
            target.DatevKontenrahmen = kontenrahmen;
            target.DatevBeraternummer = berater;
            target.DatevMandantennummer = mandant;
            target.DatevKontoBank = bank;
            target.DatevErlosKontoSteuerfrei14 = erlos14;
            target.DatevErlosKontoKleinunternehmer19 = erlos19K;
            target.DatevErlosKonto19Ust = erlos19U;
            target.DatevErlosKonto7Ust = erlos7U;
            target.DatevKontoMahngebuehren = mahn;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing was saved; the settings file is left untouched.
            DialogResult = false;
            Close();
        }
    }
}
