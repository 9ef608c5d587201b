/*
 * Keeps the contract overview and the web-form inbox view up to date, and builds the starting set
 * of anamnesis form profiles. Contract requests are stored as patient notes of category
 * "VertragLink" holding JSON. LoadContractsAsync turns these notes into overview items, filters
 * and sorts them, and publishes them on the dispatcher together with a tab header showing the
 * counts. The refresh, reminder, copy, delete and open-patient commands all act on those items,
 * and most of them reload the list afterwards. For an incoming form, the identity helpers compare
 * the submitted name and birth date with a pre-assigned patient record, which decides whether a
 * warning banner card is shown. The profile helpers clone the default categories into per-context
 * templates and copy the editor state back into a profile.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Windows;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AnamneseInboxViewModel : ObservableObject
{
    /// <summary>
    /// Builds the contract list from scratch on each call. Any exception is swallowed, so a failed
    /// load leaves the previously bound list and header unchanged.
    /// </summary>
    public async Task LoadContractsAsync()
    {
        try
        {
            // Patienten-Register zum Namensabgleich (nur nötig, wenn es Verträge gibt).
            var patientNotes = await _db.GetNotesByCategoryAsync("VertragLink");
            // Patients are loaded only when at least one contract note exists. Grouping by Id
            // tolerates duplicate Ids, and the first patient's DisplayName wins.
            Dictionary<string, string> patientNames = patientNotes.Count == 0
                ? new Dictionary<string, string>()
                : (await _db.GetAllPatientsAsync())
                    .GroupBy(p => p.Id)
                    .ToDictionary(g => g.Key, g => g.First().DisplayName);
            // Each note's Inhalt is deserialized on its own. Malformed JSON or a null result
            // yields null and is filtered out, so one broken note does not hide the others.
            var all = patientNotes
                .Select(n =>
                {
                    try
                    {
                        var info = JsonSerializer.Deserialize<ContractRequestInfo>(n.Inhalt);
                        if (info == null) return null;
                        // The note reference is what DeleteContractAsync later needs to remove the
                        // entry from the database.
                        info.Note = n;   // Verweis auf die DB-Notiz (zum Löschen)
                        return new ContractOverviewItem
                        {
                            Info = info,
                            PatientId = n.PatientId,
                            PatientName = patientNames.TryGetValue(n.PatientId, out var pn) ? pn : "(Akte nicht gefunden)"
                        };
                    }
                    catch { return null; }
                })
                .Where(i => i != null)
                .Select(i => i!)
                .ToList();

            // Both counts are taken over all parsed items before the ShowSignedContracts filter,
            // so the tab header does not change when signed contracts are shown or hidden.
            int open = all.Count(i => i.Info.IsOpen);
            int expired = all.Count(i => i.Info.IsExpired);
            // The sort puts unsigned items first, because false orders before true. Unsigned items
            // are then sorted by SentAt ascending, so the oldest is on top. Signed items all share
            // the key 0 and are ordered by SignedAt descending, with a missing SignedAt treated as
            // MinValue and placed last.
            var shown = all
                // Standard: nur nicht unterschriebene Verträge; per Checkbox auch die unterschriebenen.
                .Where(i => ShowSignedContracts || !i.Info.IsSigned)
                // Offen/abgelaufen zuerst (älteste zuerst) — unterschriebene danach, neueste oben.
                .OrderBy(i => i.Info.IsSigned)
                .ThenBy(i => i.Info.IsSigned ? 0 : i.Info.SentAt.Ticks)
                .ThenByDescending(i => i.Info.SignedAt ?? DateTime.MinValue)
                .ToList();
            // UI-Refresh auf dem Dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A new collection instance replaces the old one, and ContractsEmpty is derived
                // from the filtered list, not from all parsed items.
                ContractItems = new ObservableCollection<ContractOverviewItem>(shown);
                ContractsEmpty = shown.Count == 0;

                // Reiter-Kopfleiste: "Verträge" bzw. "Verträge (2 offen, 1 abgelaufen)".
                string header = "Verträge";
                if (open > 0 || expired > 0)
                {
                    // Null parts are dropped before joining. For example, open=2 and expired=0
                    // gives "Verträge (2 offen)", while open=2 and expired=1 gives "Verträge (2
                    // offen, 1 abgelaufen)".
                    var parts = new[] { open > 0 ? $"{open} offen" : null, expired > 0 ? $"{expired} abgelaufen" : null }
                        .Where(x => x != null);
                    header = header + " (" + string.Join(", ", parts) + ")";
                }
                ContractTabHeader = header;
            });
        }
        catch { }
    }

    // Manuelle Aktualisierung: prüft zuerst ausstehende Verträge beim Server und lädt dann die Liste neu.
    [RelayCommand]
    private async Task RefreshContractsAsync()
    {
        // The remote service is resolved optionally. If it is not available, only the local list
        // is reloaded.
        var remote = App.Services?.GetService<PraxismanagerV2.Services.ContractRemoteService>();
        if (remote != null) await remote.CheckPendingAsync();
        await LoadContractsAsync();
    }

    // Öffnet eine Erinnerungs-Mail mit allen offenen Vertrags-Links des Patienten.
    [RelayCommand]
    private async Task ResendContractReminderAsync(ContractOverviewItem item)
    {
        // Reminders only make sense for open contracts that belong to a known patient record.
        if (item == null || !item.IsOpen || string.IsNullOrWhiteSpace(item.PatientId)) return;
        // Loads all patients and searches them by Id. The same lookup is used in
        // OpenContractPatientAsync.
        var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
        if (patient == null)
        {
            _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(4));
            return;
        }
        var p = GetPraxisSettings();
        // Alle offenen Verträge mit Link dieses Patienten; falls keine gefunden werden, gezielt diesen.
        var reminders = ContractItems.Where(c => c.PatientId == item.PatientId && c.Info.IsOpen && c.Info.HasLink)
                                     .Select(c => c.Info).ToList();
        // If no listed item qualifies, for example because the clicked contract has no link, the
        // clicked contract alone is sent so the reminder is never empty.
        if (reminders.Count == 0) reminders.Add(item.Info);
        PatientsViewModel.OpenContractReminderEmail(patient, reminders, p);
    }

    /// <summary>
    /// Copies the signing link only for open contracts. If the clipboard call throws, the method
    /// returns quietly and shows no success message.
    /// </summary>
    [RelayCommand]
    private void CopyContractLink(ContractOverviewItem item)
    {
        if (item == null || !item.IsOpen) return;
        try { Clipboard.SetText(item.Info.Link); } catch { return; }
        _snackbar.Show("Link kopiert", "Der Unterschrifts-Link liegt in der Zwischenablage.",
            ControlAppearance.Success, new SymbolIcon(SymbolRegular.Link24, 14), TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Asks for confirmation, withdraws the link on the server for unsigned contracts, deletes the
    /// local note, and then reloads. Because the remote call comes first, an exception there leaves
    /// the local note in place.
    /// </summary>
    [RelayCommand]
    private async Task DeleteContractAsync(ContractOverviewItem item)
    {
        // A missing item or a missing note reference means there is nothing in the database to
        // delete.
        if (item?.Info.Note == null) return;
        var confirm = AppDialog.Show(
            item.Info.IsSigned
                ? "Eintrag aus der Liste löschen? (Das unterschriebene PDF bleibt in den Dokumenten der Patientenakte.)"
                : "Link zurückziehen und Eintrag löschen? Die Patientin / der Patient kann dann nicht mehr unterschreiben.",
            "Löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        // Signed contracts are removed only from the local list. Their signed PDF is kept, as the
        // dialog text states.
        if (!item.Info.IsSigned)
            await ContractRemoteService.DeleteRemoteAsync(item.Info.RequestId); // Link auf dem Server zurückziehen
        await _db.DeletePatientNoteAsync(item.Info.Note);
        await LoadContractsAsync();
    }

    // Springt von einem Vertrag zur zugehörigen Patientenakte.
    [RelayCommand]
    private async Task OpenContractPatientAsync(ContractOverviewItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.PatientId)) return;
        var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
        if (patient == null)
        {
            _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(4));
            return;
        }
        // The patient is opened in the patients view model before navigating, so the patients page
        // shows that record when it appears.
        var patients = App.Services.GetRequiredService<PatientsViewModel>();
        await patients.OpenPatientDirectlyByIdAsync(patient.Id);
        _navigationService.Navigate(typeof(PatientsPage));
    }

    // Robuste Identitäts-/Geburtsdatum-Extraktion aus dem eingegangenen DTO (für Mismatch-Check).
    private static (string Vorname, string Nachname, DateTime? Dob) ParseIncomingIdentity(WebAnamneseDto dto)
    {
        // Accepts "Nachname, Vorname" or "Vorname Nachname". For example, "Beispiel, Anna Lena"
        // gives Nachname "Beispiel" and Vorname "Anna Lena". "Anna Lena Beispiel" splits at the
        // first space, giving Vorname "Anna" and Nachname "Lena Beispiel". A single word "Anna"
        // gives Vorname "Anna" with the placeholder Nachname "Unbekannt", and an empty name gives
        // an empty Vorname and "Unbekannt".
        string incomingVorname = string.Empty;
        string incomingNachname = "Unbekannt";
        string rawName = dto.Name?.Trim() ?? string.Empty;
        if (rawName.Contains(','))
        {
            var parts = rawName.Split(new[] { ',' }, 2);
            incomingNachname = parts[0].Trim();
            incomingVorname = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }
        else if (!string.IsNullOrEmpty(rawName))
        {
            var parts = rawName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            incomingVorname = parts[0].Trim();
            incomingNachname = parts.Length > 1 ? parts[1].Trim() : "Unbekannt";
        }

        DateTime? incomingDob = null;
        if (!string.IsNullOrWhiteSpace(dto.Dob))
        {
            var formats = new[] { "yyyy-MM-dd", "dd.MM.yyyy" };
            // Only the two exact formats are parsed, with the invariant culture. Any other text
            // leaves the birth date null, which switches off the birth-date comparison.
            if (DateTime.TryParseExact(dto.Dob.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDob))
                incomingDob = parsedDob.Date;
        }
        return (incomingVorname, incomingNachname, incomingDob);
    }

    // Vergleicht eine lokale Patientenakte mit den eingegangenen Formulardaten (Name + Geburtstag).
    private static bool HasMasterDataMismatch(PatientEntity patient, string incomingVorname, string incomingNachname, DateTime? incomingDob, out bool isIncomingMinor)
    {
        // Computes the age from the incoming birth date and sets the minor flag independently of
        // the result. Each field is compared only when both sides have a value, so missing data
        // never counts as a mismatch.
        isIncomingMinor = false;
        bool mismatch = false;

        if (incomingDob.HasValue)
        {
            var today = DateTime.Today;
            var age = today.Year - incomingDob.Value.Year;
            // Subtracts one year if the birthday has not yet occurred this year. For example, if
            // the person was born in June and today is in March, a year difference of 15 becomes
            // an age of 14.
            if (incomingDob.Value.Date > today.AddYears(-age)) age--;
            // Requiring age >= 0 keeps a birth date in the future from being treated as a minor.
            isIncomingMinor = age >= 0 && age < 18;
        }

        // Names are trimmed and compared case-insensitively.
        if (!string.IsNullOrWhiteSpace(patient.Vorname) && !string.IsNullOrWhiteSpace(incomingVorname) &&
            !string.Equals(patient.Vorname.Trim(), incomingVorname.Trim(), StringComparison.OrdinalIgnoreCase)) mismatch = true;
        // The "Unbekannt" placeholder from ParseIncomingIdentity is skipped, so a single-word form
        // name can only cause a first-name mismatch.
        if (!string.IsNullOrWhiteSpace(patient.Nachname) && !string.IsNullOrWhiteSpace(incomingNachname) &&
            !string.Equals(incomingNachname, "Unbekannt", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(patient.Nachname.Trim(), incomingNachname.Trim(), StringComparison.OrdinalIgnoreCase)) mismatch = true;

        // Only the date part is compared, so a time component on either side does not matter.
        if (patient.Geburtstag.HasValue && incomingDob.HasValue &&
            patient.Geburtstag.Value.Date != incomingDob.Value.Date) mismatch = true;

        return mismatch;
    }

    // --- Vorab zugewiesene Patientenakte (pid) ---
    // Platzhalter-IDs aus Vorschau-/Testtokens liefern scheinbar eine pid, obwohl keine echte
    // vorab zugewiesene Akte existiert. Dieser Filter hält solche Werte aus dem Mismatch-Check heraus.
    private static bool IsValidPreassignedPid(string? pid)
    {
        // Blank values and the literal placeholder values listed below are treated as "no
        // pre-assigned record". Comparison is case-insensitive after trimming.
        if (string.IsNullOrWhiteSpace(pid)) return false;
        string p = pid.Trim();
        return !string.Equals(p, "preview-123", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(p, "null", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(p, "undefined", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs the raw JSON array elements with the deserialized items by position, so both must be
    /// in the same order. A PatientId is filled in only when the item does not already have a valid
    /// one.
    /// </summary>
    private static void HydratePreassignedPatientIds(JsonElement dataArray, List<PraxismanagerV2.Core.Models.WebAnamneseDto> items)
    {
        if (dataArray.ValueKind != JsonValueKind.Array || items == null || items.Count == 0) return;

        int idx = 0;
        foreach (var item in dataArray.EnumerateArray())
        {
            // Stops at the shorter of the two sequences.
            if (idx >= items.Count) break;
            var dto = items[idx++];
            // The index is advanced before any skip, so skipped elements do not shift the pairing
            // of later elements.
            if (dto == null || IsValidPreassignedPid(dto.PatientId) || item.ValueKind != JsonValueKind.Object) continue;

            foreach (var prop in item.EnumerateObject())
            {
                // Only string values are considered. A numeric pid is ignored.
                if (prop.Value.ValueKind != JsonValueKind.String) continue;

                bool isPidKey =
                    string.Equals(prop.Name, "pid", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prop.Name, "patientId", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prop.Name, "preassignedPatientId", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prop.Name, "patient_id", StringComparison.OrdinalIgnoreCase);

                if (!isPidKey) continue;

                // The first property that matches one of the four key aliases and holds a valid
                // value wins. Placeholder values fall through to the next matching property.
                string? candidate = prop.Value.GetString()?.Trim();
                if (!IsValidPreassignedPid(candidate)) continue;

                dto.PatientId = candidate!;
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds the detail view for the selected inbox form. A null form clears the view and the
    /// mismatch state. Otherwise an optional warning card is prepared, followed by the dynamic
    /// category cards.
    /// </summary>
    private async Task RebuildSelectedInboxDynamicViewAsync(PraxismanagerV2.Core.Models.WebAnamneseDto dto)
    {
        if (dto == null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                HasSelectedInboxMasterDataMismatch = false;
                SelectedInboxMasterDataMismatchText = string.Empty;
                SelectedInboxDynamicView.Clear();
            });
            return;
        }

        DynamicCategoryItem? mismatchBannerCard = null;
        string mismatchWarningText = string.Empty;
        // The mismatch check runs only for a usable pre-assigned pid that exists in the database.
        // Any exception during the check is swallowed, so the form is still shown, just without a
        // banner.
        if (IsValidPreassignedPid(dto.PatientId))
        {
            try
            {
                var patients = await _db.GetAllPatientsAsync();
                var preassignedPatient = patients.FirstOrDefault(p => p.Id == dto.PatientId);
                if (preassignedPatient != null)
                {
                    var (incomingVorname, incomingNachname, incomingDob) = ParseIncomingIdentity(dto);
                    if (HasMasterDataMismatch(preassignedPatient, incomingVorname, incomingNachname, incomingDob, out var isMinorKinderbogen))
                    {
                        // Both dates use the same display format, with the text "ohne
                        // Geburtsdatum" when a date is missing.
                        string oldDobFmt = preassignedPatient.Geburtstag?.ToString("dd.MM.yyyy") ?? "ohne Geburtsdatum";
                        string newDobFmt = incomingDob?.ToString("dd.MM.yyyy") ?? "ohne Geburtsdatum";
                        string minorBadge = isMinorKinderbogen ? " (Minderjährig / Kinderbogen erkannt)" : string.Empty;
                        mismatchWarningText = $"Der Link war der Akte „{preassignedPatient.DisplayName}“ (*{oldDobFmt}) zugeordnet, im Formular wurde jedoch „{incomingVorname} {incomingNachname}“ (*{newDobFmt}){minorBadge} eingetragen. Beim Übernehmen kannst du wählen, ob eine neue eigene Akte (z. B. für das Kind) angelegt werden soll, ohne die bestehenden Stammdaten zu überschreiben.";

                        mismatchBannerCard = new DynamicCategoryItem
                        {
                            Title = isMinorKinderbogen ? "⚠️ Abweichende Stammdaten erkannt (Kinderbogen / vorab zugewiesene Akte)" : "⚠️ Abweichende Stammdaten bei vorab zugewiesener Akte",
                            ColorHex = "#D97706",
                            Note = mismatchWarningText,
                            Questions = new ObservableCollection<DynamicQuestionItem>
                            {
                                new DynamicQuestionItem { Question = "Vorab zugewiesene Akte (Link-Empfänger)", Answer = $"{(preassignedPatient.Vorname + " " + preassignedPatient.Nachname).Trim()} ({oldDobFmt})" },
                                new DynamicQuestionItem { Question = "Angaben im eingegangenen Formular", Answer = $"{(incomingVorname + " " + incomingNachname).Trim()} ({newDobFmt}){minorBadge}" }
                            }
                        };
                    }
                }
            }
            catch { }
        }

        // The category cards are built off the dispatcher. Only the final collection update runs
        // on the UI thread.
        var parsedItems = await PatientsViewModel.BuildDynamicCategoriesForDtoAsync(dto, false, true, true);
        // The flag, the text and the collection are all set in one dispatcher call. The banner is
        // added first so it sits above the form categories.
        App.Current.Dispatcher.Invoke(() =>
        {
            HasSelectedInboxMasterDataMismatch = mismatchBannerCard != null;
            SelectedInboxMasterDataMismatchText = mismatchWarningText;

            SelectedInboxDynamicView.Clear();
            if (mismatchBannerCard != null)
            {
                SelectedInboxDynamicView.Add(mismatchBannerCard);
            }

            foreach (var item in parsedItems)
            {
                SelectedInboxDynamicView.Add(item);
            }
        });
    }

    /// <summary>
    /// Derived purely from IsUnlocked.
    /// </summary>
    public bool IsLocked
    {
        get => !IsUnlocked;
    }

    // --- Mehrere Formular-Profile (Behandlungskontexte) ---
    public ObservableCollection<AnamneseFormProfileModel> FormProfiles => FormConfig.FormProfiles;

    /// <summary>
    /// "Allgemein" is the default profile key. Any other selected profile counts as specific,
    /// compared case-insensitively.
    /// </summary>
    public bool IsSpecificProfileSelected => SelectedFormProfile != null && !string.Equals(SelectedFormProfile.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps free-text profile names to the fixed keys using substring checks. The first match wins,
    /// so "Kinder-Schmerz" maps to "Kinder", and "Jugendliche" also maps to "Kinder". "Erwachsene"
    /// maps to "Allgemein", and blank input gives "Allgemein". Unrecognised text is returned
    /// trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeProfileKey(string? raw)
    {
        string key = (raw ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(key)) return "Allgemein";
        if (key.Contains("Kind", StringComparison.OrdinalIgnoreCase) || key.Contains("Jugend", StringComparison.OrdinalIgnoreCase)) return "Kinder";
        if (key.Contains("Schmerz", StringComparison.OrdinalIgnoreCase) || key.Contains("Bewegung", StringComparison.OrdinalIgnoreCase)) return "Schmerz";
        if (key.Contains("Psych", StringComparison.OrdinalIgnoreCase) || key.Contains("Stress", StringComparison.OrdinalIgnoreCase)) return "Psyche";
        // "Erwachsene" als Vorlagentext akzeptiert, auf den Standard normalisiert:
        if (string.Equals(key, "Allgemein", StringComparison.OrdinalIgnoreCase) || key.Contains("Erwachs", StringComparison.OrdinalIgnoreCase)) return "Allgemein";
        return key;
    }

    /// <summary>
    /// Creates new category, question and option objects, so changes to a template do not affect
    /// the source categories. Only the properties assigned here are carried over, and options keep
    /// only their Value.
    /// </summary>
    private static System.Collections.Generic.List<FormCategoryModel> CloneCategories(System.Collections.Generic.IEnumerable<FormCategoryModel> source)
    {
        var list = new System.Collections.Generic.List<FormCategoryModel>();
        foreach (var cat in source)
        {
            var newCat = new FormCategoryModel
            {
                Id = cat.Id,
                Title = cat.Title,
                IsActive = cat.IsActive,
                IsCore = cat.IsCore,
                IsCustom = cat.IsCustom,
                IsExpanded = cat.IsExpanded
            };
            foreach (var q in cat.Questions)
            {
                var newQ = new FormQuestionModel
                {
                    Id = q.Id,
                    Title = q.Title,
                    QuestionType = q.QuestionType,
                    IsActive = q.IsActive,
                    IsCore = q.IsCore,
                    IsCustom = q.IsCustom
                };
                // A null OptionsList on the source question simply produces a question with no
                // options.
                if (q.OptionsList != null)
                {
                    foreach (var opt in q.OptionsList)
                    {
                        newQ.OptionsList.Add(new FormOptionItem { Value = opt.Value });
                    }
                }
                newCat.Questions.Add(newQ);
            }
            list.Add(newCat);
        }
        return list;
    }

    // ==================================================================
    // Vorlagen-Generator für die Formular-Profile. Ausgangspunkt ist der Standard-Anamnesebogen:
    //   • "Allgemein" = unverändert der Standard-Anamnesebogen
    //   • "Kinder" = Kinderanamnese: gyn + pets aus, childhood → Schwangerschaft / Geburt / Entwicklung,
    //     Beruf → Kita/Schule
    //   • "Schmerz" = Schmerz-&-Bewegungs-Anamnese: gyn + psyche aus, Schmerzskala/Verlauf + Körper
    //   • "Psyche" = Psychische Anamnese: gyn + pets aus, Belastungen/Auslöser + Schlaf
    // ==================================================================
    private AnamneseFormProfileModel BuildHumanProfileTemplate(string profileKey)
    {
        // Unknown keys are normalised before the lookup, so "Jugend…" or "Erwachsene…" still find
        // their definition.
        string normalized = NormalizeProfileKey(profileKey);
        var definition = HumanProfileDefinitions.FirstOrDefault(d => string.Equals(d.Key, normalized, StringComparison.OrdinalIgnoreCase));
        // If no definition matches, the result has an empty Key, and the first definition is used
        // instead.
        if (string.IsNullOrEmpty(definition.Key)) definition = HumanProfileDefinitions[0]; // Fallback = erstes Profil

        // Basis bei JEDEM Profil: der Standard-Anamnesebogen.
        var cats = CloneCategories(GetDefaultCategories());

        // The categories are a fresh clone, so the edits below change only this profile.
        // Categories and questions are found by Id, and any that are missing are skipped without
        // error.
        if (definition.Key == "Kinder")
        {
            // Kinderanamnese: Schwangerschaft/Geburt → Entwicklungsmeilensteine → Kita/Schule/Freizeit
            var gynCat = cats.FirstOrDefault(c => c.Id == "gyn");
            if (gynCat != null) gynCat.IsActive = false;
            var petsCat = cats.FirstOrDefault(c => c.Id == "pets");
            if (petsCat != null) petsCat.IsActive = false;

            var devCat = cats.FirstOrDefault(c => c.Id == "childhood");
            if (devCat != null)
            {
                devCat.Title = "Schwangerschaft, Geburt & Entwicklung";
                devCat.IsExpanded = true;
                var birthG = FindQuestionById(devCat, "childhood_birth");
                if (birthG != null) birthG.Title = "Schwangerschaft, Geburtshergang & Stillzeit";
                var mobbG = FindQuestionById(devCat, "childhood_mobbing");
                if (mobbG != null) mobbG.Title = "Kita / Schule / soziales Umfeld";
                // Questions added by the templates are marked custom and non-core, like user-added
                // questions.
                devCat.Questions.Add(new FormQuestionModel
                {
                    Id = "kinder_entwicklung",
                    Title = "Entwicklungsmeilensteine (Motorik, Sprache, Wachstum)",
                    QuestionType = "Freitext", IsActive = true, IsCore = false, IsCustom = true
                });
            }
            var lifestyleCat = cats.FirstOrDefault(c => c.Id == "lifestyle");
            var jobQ = FindQuestionById(lifestyleCat, "general_job");
            // Only the title is changed. The question keeps its Id, so answers stay stored under
            // "general_job".
            if (jobQ != null) jobQ.Title = "Kita / Schule & Freizeitaktivitäten";
        }
        else if (definition.Key == "Schmerz")
        {
            // Schmerz- & Bewegungs-Anamnese: Symptomatik (Intensität/Verlauf) + Körper & Physis
            var gynCat = cats.FirstOrDefault(c => c.Id == "gyn");
            if (gynCat != null) gynCat.IsActive = false;
            var psycheCat = cats.FirstOrDefault(c => c.Id == "psyche");
            if (psycheCat != null) psycheCat.IsActive = false;

            var symptomCat = cats.FirstOrDefault(c => c.Id == "beschwerden");
            if (symptomCat != null)
            {
                symptomCat.IsExpanded = true;
                // The scale question relies on the "Skala (1-10)" type string matching the value
                // the form editor and renderer recognise.
                symptomCat.Questions.Add(new FormQuestionModel
                {
                    Id = "schmerz_skala",
                    Title = "Aktuelle Schmerzintensität (1 = leicht, 10 = sehr stark)",
                    QuestionType = "Skala (1-10)", IsActive = true, IsCore = false, IsCustom = true
                });
                symptomCat.Questions.Add(new FormQuestionModel
                {
                    Id = "schmerz_verlauf",
                    Title = "Auslöser, Ausstrahlung & tageszeitlicher Verlauf",
                    QuestionType = "Freitext", IsActive = true, IsCore = false, IsCustom = true
                });
            }
            var bodyCat = cats.FirstOrDefault(c => c.Id == "body");
            if (bodyCat != null) bodyCat.IsExpanded = true;
        }
        else if (definition.Key == "Psyche")
        {
            // Psychische Anamnese: Psyche/Stress + Belastung/Schlaf
            var gynCat = cats.FirstOrDefault(c => c.Id == "gyn");
            if (gynCat != null) gynCat.IsActive = false;
            var petsCat = cats.FirstOrDefault(c => c.Id == "pets");
            if (petsCat != null) petsCat.IsActive = false;

            var psycheCat = cats.FirstOrDefault(c => c.Id == "psyche");
            if (psycheCat != null)
            {
                psycheCat.IsExpanded = true;
                psycheCat.Questions.Add(new FormQuestionModel
                {
                    Id = "psyche_stress_triggers",
                    Title = "Aktuelle Hauptbelastungen & Auslöser",
                    QuestionType = "Freitext", IsActive = true, IsCore = false, IsCustom = true
                });
                psycheCat.Questions.Add(new FormQuestionModel
                {
                    Id = "psyche_sleep_quality",
                    Title = "Erholsamkeit des Schlafes (1 = erschöpft, 10 = erholt)",
                    QuestionType = "Skala (1-10)", IsActive = true, IsCore = false, IsCustom = true
                });
            }
        }

        // Only the "Allgemein" profile starts enabled. The other templates are created disabled,
        // with the timeline shown.
        return new AnamneseFormProfileModel
        {
            ProfileKey = definition.Key,
            DisplayName = definition.Label,
            IsEnabled = string.Equals(definition.Key, "Allgemein", StringComparison.OrdinalIgnoreCase),
            IntroTitle = definition.FormTitle,
            IntroDescription = definition.Subtitle,
            ShowTimeline = true,
            Categories = new ObservableCollection<FormCategoryModel>(cats)
        };
    }

    // Legt die Standard-Profile an, wenn noch keine vorhanden sind.
    private void EnsureFormProfilesInitialized()
    {
        // Runs only when the list is empty. Existing profiles are never replaced, and missing
        // defaults are not added later.
        if (FormConfig.FormProfiles.Count > 0) return;
        foreach (var def in HumanProfileDefinitions)
        {
            // One template is added per definition, in definition order, and each gets its own
            // cloned categories.
            FormConfig.FormProfiles.Add(BuildHumanProfileTemplate(def.Key));
        }
        // FormProfiles passes straight through to FormConfig, so bindings need an explicit
        // notification after the adds.
        OnPropertyChanged(nameof(FormProfiles));
    }

    /// <summary>
    /// Copies the editor's current intro texts, timeline setting and categories into the given
    /// profile. A null profile is ignored.
    /// </summary>
    private void PersistFormConfigToProfile(AnamneseFormProfileModel? profile)
    {
        if (profile == null) return;
        profile.IntroTitle = FormConfig.Texts.IntroTitle;
        profile.IntroDescription = FormConfig.Texts.IntroDescription;
        profile.ShowTimeline = FormConfig.Settings.ShowTimeline;
        // The new ObservableCollection holds the same category objects as FormConfig.Categories.
        // Later edits to those objects therefore also show up in the profile.
        profile.Categories = new System.Collections.ObjectModel.ObservableCollection<FormCategoryModel>(FormConfig.Categories);
    }
}
