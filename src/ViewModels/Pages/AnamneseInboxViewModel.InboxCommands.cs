/*
 * Keeps the anamnesis form configuration and the inbox of submitted forms in step with a remote
 * endpoint at _apiBaseUrl. Saving normalizes every form profile, builds one JSON payload from
 * FormConfig and its profiles, and posts it with the license key and token. Preview and blank-PDF
 * export both save before they run. Inbox loads post a get_inbox request and turn the Data array
 * into WebAnamneseDto items; the silent check only appends unseen FirestoreIds, while a manual
 * refresh replaces the list. Delete drops an item locally only after the server confirms, and
 * navigation matches an inbox item to a stored patient.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        /// <summary>
        /// Step order matters here: the open profile is written back first, every profile is
        /// normalized next, and only then is the payload built. Running these out of order would
        /// send stale edits or blank ids to the server.
        /// </summary>
        [RelayCommand]
        public async Task SaveConfigAsync()
        {
            // Settings are read up front because the license key is needed later for the multipart
            // body.
            var settings = GetPraxisSettings();

            // Sync current profile view back into its profile
            var activeP = _activeProfileBacking ?? SelectedFormProfile;
            // This runs before the loop so that edits still held in the editor reach the profile
            // objects that are normalized and serialized below; otherwise they would be lost from
            // the save.
            PersistFormConfigToProfile(activeP);

            // Default profile reference
            var defaultProfile = FormConfig.FormProfiles.FirstOrDefault(p => string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                                 ?? FormConfig.FormProfiles.FirstOrDefault();

            // Ensure core categories are present
            var coreDefaults = GetDefaultCategories();
            // Every profile is changed in place, not just the selected one, so all of them go out
            // complete and with ids.
            foreach (var p in FormConfig.FormProfiles)
            {
                if (string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                {
                    p.IsEnabled = true; // default profile always active
                }

                // All profiles are checked against the same default category list, fetched once
                // above.
                EnsureCoreCategoriesPresent(p.Categories, coreDefaults);

                // Normalize ids and titles of categories and questions
                foreach (var cat in p.Categories)
                {
                    if (string.IsNullOrWhiteSpace(cat.Id))
                    {
                        // Only blank ids are replaced, so ids already saved stay the same across
                        // saves. The "N" format gives 32 hex digits without hyphens.
                        cat.Id = Guid.NewGuid().ToString("N");
                    }

                    cat.Title = WebAnamneseDto.NormalizeTitle(cat.Title);
                    foreach (var q in cat.Questions)
                    {
                        if (string.IsNullOrWhiteSpace(q.Id))
                        {
                            q.Id = Guid.NewGuid().ToString("N");
                        }

                        q.Title = WebAnamneseDto.NormalizeTitle(q.Title);
                    }
                }
            }

            // This reloads the selected profile into FormConfig so the editor shows the normalized
            // data. When nothing is selected, it uses the "Allgemein" profile, or the first
            // profile if there is none by that key.
            ApplyProfileToFormConfig(SelectedFormProfile ?? defaultProfile!);

            // Top-level texts, settings and categories come from the default profile and fall back
            // to FormConfig, while formProfiles lists every profile. Design and privacyDisclaimer
            // exist only at global level. updatedAt uses the round-trip "O" (ISO 8601) format, and
            // "Allgemein" is sent as enabled whatever its flag says.
            var configPayload = new
            {
                version = FormConfig.Version,
                updatedAt = DateTime.UtcNow.ToString("O"),
                design = new
                {
                    color = FormConfig.Design.Color,
                    logoUrl = FormConfig.Design.LogoUrl
                },
                texts = new
                {
                    introTitle = (defaultProfile?.IntroTitle ?? FormConfig.Texts.IntroTitle ?? "").Trim(),
                    introDescription = (defaultProfile?.IntroDescription ?? FormConfig.Texts.IntroDescription ?? "").Trim(),
                    privacyDisclaimer = (FormConfig.Texts.PrivacyDisclaimer ?? "").Trim()
                },
                settings = new
                {
                    showTimeline = defaultProfile?.ShowTimeline ?? FormConfig.Settings.ShowTimeline
                },
                categories = SerializeCategoriesPayload(defaultProfile?.Categories ?? FormConfig.Categories),
                formProfiles = FormConfig.FormProfiles.Select(p => new
                {
                    profileKey = p.ProfileKey,
                    name = p.DisplayName,
                    enabled = string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase) || p.IsEnabled,
                    introTitle = (p.IntroTitle ?? "").Trim(),
                    introDescription = (p.IntroDescription ?? "").Trim(),
                    showTimeline = p.ShowTimeline,
                    categories = SerializeCategoriesPayload(p.Categories)
                }).ToList()
            };

            try
            {
                // The request is sent as multipart form fields: action, lic, token and the
                // serialized config. A missing license key is sent as an empty string.
                using var content = new MultipartFormDataContent
                {
                    { new StringContent("save_config"), "action" },
                    { new StringContent(settings.LicenseKey ?? ""), "lic" },
                    { new StringContent(await AppLicenseManager.GetAnamneseTokenAsync()), "token" },
                    { new StringContent(JsonSerializer.Serialize(configPayload)), "config" }
                };

                var response = await _httpClient.PostAsync(_apiBaseUrl, content);
                var resJson = await response.Content.ReadAsStringAsync();
                // The HTTP status sets the default result. A boolean "Success" field in the body
                // overrides it.
                bool successFlag = response.IsSuccessStatusCode;

                // If the body is not JSON, or "Success" is not a boolean (GetBoolean throws), the
                // exception is swallowed and the result from the status code stands.
                try
                {
                    using var resDoc = JsonDocument.Parse(resJson);
                    if (resDoc.RootElement.TryGetProperty("Success", out var success))
                    {
                        successFlag = success.GetBoolean();
                    }
                }
                catch { }

                if (successFlag)
                {
                    // The snapshot becomes the new baseline for comparing the configuration, and
                    // it is taken only after the server accepts the save.
                    _lastSavedConfigSnapshot = GetConfigComparisonSnapshot();
                    // This clears the cached config held by the patients view so it reloads the
                    // newly saved form next time.
                    PatientsViewModel.InvalidateAnamneseConfigCache();

                    // Refresh the selected inbox item's dynamic view with the newly saved configuration
                    if (SelectedInboxItem != null)
                    {
                        // The rebuild is fire-and-forget, so errors in it are not observed here
                        // and the success snackbar does not wait for it.
                        _ = RebuildSelectedInboxDynamicViewAsync(SelectedInboxItem);
                    }
                    _snackbar.Show("Gespeichert", "Formular-Einstellungen erfolgreich online gespeichert.", ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.CheckmarkCircle24 }, TimeSpan.FromSeconds(3));
                }
                else
                {
                    _snackbar.Show("Fehler", "Speichern auf dem Server fehlgeschlagen.", ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex)
            {
                // This handles exceptions from the token, the serialization or the network. A
                // rejection without an exception is handled by the else branch above.
                _snackbar.Show("Fehler", "Speichern fehlgeschlagen: " + ex.Message, ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// The save here runs every time, so the preview shows the current editor state.
        /// SaveConfigAsync reports its own errors and never throws, so the preview still opens
        /// after a failed save.
        /// </summary>
        [RelayCommand]
        private async Task OpenFormPreviewAsync()
        {
            await SaveConfigAsync();

            var settings = GetPraxisSettings();
            // The license check comes after the save, so a missing key still costs one save
            // attempt before the error shows.
            if (string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                _snackbar.Show("Fehler", "Keine gültige Lizenz gefunden.", ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(3));
                return;
            }

            // The millisecond Unix timestamp goes in as the t parameter, so every preview URL
            // differs from the last.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The link id is placed right after the "?", so the value returned here must already
            // be query text.
            var cleanLic = await AppLicenseManager.GetAnamneseLinkIdAsync(settings.LicenseKey ?? "");
            // The profile parameter is added only for a specific profile and is escaped; for
            // example, a key "Kinder Praxis" becomes "Kinder%20Praxis".
            var profileParam = IsSpecificProfileSelected && SelectedFormProfile != null
                ? $"&profile={Uri.EscapeDataString(SelectedFormProfile.ProfileKey)}"
                : string.Empty;
            var previewUrl = $"https://forms.example/anamnese/anamnese.php?{cleanLic}&pid=preview-123&pname=Laura%20Mustermann{profileParam}&t={timestamp}";

            try
            {
                // With UseShellExecute, the operating system opens the URL in the default browser.
                // Any failure to launch it is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = previewUrl, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Unlike the preview, this saves only when there are unsaved changes. The PDF is built
        /// from whatever FormConfig.Categories currently holds.
        /// </summary>
        [RelayCommand]
        private async Task ExportBlankoPdfAsync()
        {
            if (HasUnsavedConfigChanges)
            {
                await SaveConfigAsync();
            }

            // The profile key goes into the file name only for a specific profile. For a profile
            // "Kinder" the name is Anamnesebogen_Blanko_Kinder_ followed by today's date in
            // yyyyMMdd and ".pdf".
            var suffix = IsSpecificProfileSelected && SelectedFormProfile != null
                ? $"_{SelectedFormProfile.ProfileKey}"
                : string.Empty;

            var dlg = new SaveFileDialog
            {
                Title = "Blanko-Anamnesebogen speichern",
                Filter = "PDF Datei (*.pdf)|*.pdf",
                FileName = $"Anamnesebogen_Blanko{suffix}_{DateTime.Today:yyyyMMdd}.pdf"
            };

            // ShowDialog returns a bool?, so a cancel (false or null) leaves the method without
            // doing anything.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    await _pdf.GenerateBlankoAnamnesePdfAsync(FormConfig.Categories.ToList(), FormConfig.Settings.ShowTimeline, dlg.FileName);

                    // Directly open PDF in default viewer
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dlg.FileName,
                        UseShellExecute = true
                    });

                    _snackbar.Show("Erfolg", "Der Blanko-Anamnesebogen wurde erfolgreich erstellt.", ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.Checkmark24 }, TimeSpan.FromSeconds(3));
                }
                catch (System.IO.IOException)
                {
                    AppDialog.Show("Die PDF konnte nicht überschrieben werden, da sie aktuell in einem anderen Programm geöffnet ist.\n\nBitte schließe die PDF-Datei und versuche es erneut.", "Datei ist geöffnet", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    AppDialog.Show($"Fehler beim Erstellen des PDFs:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// This is the background inbox check. It shows no errors, and it does nothing in sandbox
        /// mode or without a license key.
        /// </summary>
        private async Task CheckForNewAnamnesenSilentAsync()
        {
            if (_db.IsSandboxMode) return;
            var settings = GetPraxisSettings();
            if (string.IsNullOrWhiteSpace(settings.LicenseKey)) return;

            try
            {
                var values = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "get_inbox"),
                    new KeyValuePair<string, string>("lic", settings.LicenseKey),
                    new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync())
                });

                var response = await _httpClient.PostAsync(_apiBaseUrl, values);
                var jsonResponse = await response.Content.ReadAsStringAsync();
                // Parse throws on a non-JSON body, and GetProperty("Data") throws when Data is
                // missing. The outer catch swallows both.
                using var doc = JsonDocument.Parse(jsonResponse);

                if (doc.RootElement.TryGetProperty("Success", out var successEl) && successEl.GetBoolean())
                {
                    var dataElement = doc.RootElement.GetProperty("Data");
                    var dataJson = dataElement.GetRawText();
                    // Property names are matched case-insensitively, and a JSON null gives an
                    // empty list.
                    var serverF = JsonSerializer.Deserialize<List<WebAnamneseDto>>(dataJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
                    // The raw Data element is passed along with the list so that fields not
                    // covered by the DTO can still be read from it.
                    HydratePreassignedPatientIds(dataElement, serverF);

                    // UI Updates and notifications
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // An item counts as new when no inbox entry has its FirestoreId. Local
                        // items that the server no longer returns are kept here, unlike in
                        // RefreshInboxAsync.
                        var newItems = serverF.Where(f => !InboxItems.Any(i => i.FirestoreId == f.FirestoreId)).ToList();
                        if (newItems.Any())
                        {
                            foreach (var item in newItems)
                            {
                                InboxItems.Add(item);
                            }
                            // After appending, the list is rebuilt as a new collection sorted by
                            // SubmittedAt in ascending order. Replacing the property notifies
                            // bindings once, not once per add.
                            InboxItems = new ObservableCollection<WebAnamneseDto>(InboxItems.OrderBy(i => i.SubmittedAt));

                            // The tier is trimmed and upper-cased, so " ultra " also takes the
                            // per-item notification path.
                            var tier = (GetPraxisSettings().LicenseTier ?? "").Trim().ToUpperInvariant();
                            if (tier == "ULTRA")
                            {
                                var mainVM = App.Services.GetService(typeof(MainViewModel)) as MainViewModel;
                                foreach (var item in newItems)
                                {
                                    mainVM?.AddAnamneseNotification(item.FirestoreId, item.Name);
                                }
                            }
                            else
                            {
                                string msg = newItems.Count == 1 ? $"Es gibt 1 neuen Anamnesebogen!" : $"Es gibt {newItems.Count} neue Anamnesebögen!";
                                _snackbar.Show("Neue Patienten-Daten", msg, ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.Person48 }, TimeSpan.FromSeconds(8));
                            }
                        }

                        // This runs on every successful check, even when nothing is new, so
                        // pending entries are checked against the server list each time.
                        CheckAndRemovePending(serverF);
                    });
                }
            }
            catch { } // Fail silently in background
        }

        /// <summary>
        /// The manual refresh needs the page to be unlocked and a license key. Unlike the silent
        /// check, it does not test for sandbox mode.
        /// </summary>
        [RelayCommand]
        public async Task RefreshInboxAsync()
        {
            var settings = GetPraxisSettings();
            if (!IsUnlocked || string.IsNullOrWhiteSpace(settings.LicenseKey)) return;

            // IsLoading is reset in finally, so the loading state ends even after an error or an
            // unsuccessful response.
            IsLoading = true;

            try
            {
                var values = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "get_inbox"),
                    new KeyValuePair<string, string>("lic", settings.LicenseKey),
                    new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync())
                });

                var response = await _httpClient.PostAsync(_apiBaseUrl, values);
                var jsonResponse = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonResponse);

                if (doc.RootElement.TryGetProperty("Success", out var successEl) && successEl.GetBoolean())
                {
                    var dataElement = doc.RootElement.GetProperty("Data");
                    var dataJson = dataElement.GetRawText();
                    var serverF = JsonSerializer.Deserialize<List<WebAnamneseDto>>(dataJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
                    HydratePreassignedPatientIds(dataElement, serverF);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The count is taken before the list is replaced, since it compares
                        // against the old contents.
                        int countNewThisRefresh = serverF.Count(f => !InboxItems.Any(i => i.FirestoreId == f.FirestoreId));
                        // The server list replaces the local one completely. For example, local
                        // {A, B} and server {B, C} give a count of 1 and a list of B, C.
                        InboxItems = new ObservableCollection<WebAnamneseDto>(serverF.OrderBy(i => i.SubmittedAt));

                        if (countNewThisRefresh > 0)
                        {
                            string msg = countNewThisRefresh == 1 ? $"1 neuer Anamnesebogen geladen!" : $"{countNewThisRefresh} neue Anamnesebögen geladen!";
                            _snackbar.Show("Aktualisiert", msg, ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.Person48 }, TimeSpan.FromSeconds(5));
                        }
                        else
                        {
                            _snackbar.Show("Aktuell", "Keine neuen Anamnesebögen auf dem Server.", ControlAppearance.Info, new SymbolIcon { Symbol = SymbolRegular.Info24 }, TimeSpan.FromSeconds(3));
                        }

                        CheckAndRemovePending(serverF);
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are shown through the dispatcher because the snackbar is a UI element. A
                // response with Success false shows nothing at all.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _snackbar.Show("Sync Fehler", ex.Message, ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Deletion needs a non-null item and an explicit Yes. Any other answer returns before
        /// anything is sent.
        /// </summary>
        [RelayCommand]
        private async Task DeleteInboxItemAsync(WebAnamneseDto item)
        {
            if (item == null) return;
            var result = AppDialog.Show($"Möchtest du den Anamnesebogen von {item.Name} wirklich unwiderruflich löschen?\n\nDie Daten werden dauerhaft vom Server entfernt.", "Anamnesebogen löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            var settings = GetPraxisSettings();
            try
            {
                var values = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "delete_entry"),
                    new KeyValuePair<string, string>("lic", settings.LicenseKey),
                    new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync()),
                    new KeyValuePair<string, string>("id", item.FirestoreId)
                });

                // The item is removed locally only when the server reports success. A boolean
                // "Success" field in the body overrides the HTTP status.
                var response = await _httpClient.PostAsync(_apiBaseUrl, values);
                var resJson = await response.Content.ReadAsStringAsync();
                bool successFlag = response.IsSuccessStatusCode;
                try
                {
                    using var resDoc = JsonDocument.Parse(resJson);
                    if (resDoc.RootElement.TryGetProperty("Success", out var success))
                    {
                        successFlag = success.GetBoolean();
                    }
                }
                catch { }
                if (!successFlag)
                {
                    _snackbar.Show("Fehler", "Löschen auf dem Server fehlgeschlagen.", ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
                    return;
                }
                // The local list and the selection are cleared only after the server confirms, so
                // a failed delete leaves the item visible.
                InboxItems.Remove(item);
                if (SelectedInboxItem == item)
                {
                    // The selection is cleared when the deleted item was the one shown, so the
                    // detail view does not keep a removed entry.
                    SelectedInboxItem = null;
                }
                _snackbar.Show("Gelöscht", "Der Anamnesebogen wurde erfolgreich entfernt.", ControlAppearance.Info, new SymbolIcon { Symbol = SymbolRegular.Delete24 }, TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                _snackbar.Show("Fehler", $"Fehler beim Löschen: {ex.Message}", ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
            }
        }

        [RelayCommand]
        private async Task NavigateToPatientFromInboxAsync(WebAnamneseDto item)
        {
            if (item == null) return;
            // A missing birth date becomes DateTime.MinValue. The name match below then succeeds
            // only for patients whose stored birthday has that date; a null birthday never equals
            // it.
            var (vorname, nachname, geb) = ParseIncomingIdentity(item);
            var dob = geb ?? DateTime.MinValue;

            var patients = await _db.GetAllPatientsAsync();
            PatientEntity? existing = null;

            // A valid preassigned patient id is tried first. It is trimmed and compared
            // case-insensitively against the stored ids.
            if (IsValidPreassignedPid(item.PatientId))
            {
                existing = patients.FirstOrDefault(p =>
                    string.Equals(p.Id, item.PatientId.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // The match by first name, last name and birth date runs only when the id lookup found
            // nobody. The names are compared case-insensitively.
            existing ??= patients.FirstOrDefault(p =>
                p.Vorname.Equals(vorname, StringComparison.OrdinalIgnoreCase) &&
                p.Nachname.Equals(nachname, StringComparison.OrdinalIgnoreCase) &&
                p.Geburtstag?.Date == dob.Date);

            if (existing != null)
            {
                // The patient is opened in the patients view model before navigating, so the page
                // shows that record when it loads.
                await App.Services.GetRequiredService<PatientsViewModel>().OpenPatientDirectlyByIdAsync(existing.Id);
                _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
            }
            else
            {
                // No patient record is created here. The user is told to open the form, which is
                // where a new patient is set up.
                _snackbar.Show("Nicht gefunden", "Dieser Patient existiert noch nicht in der Akte. Bitte öffne den Bogen, um ihn anzulegen.", ControlAppearance.Caution, new SymbolIcon { Symbol = SymbolRegular.Warning24 }, TimeSpan.FromSeconds(4));
            }
        }
    }
}
