/*
 * Loads, normalizes, compares and reconciles the anamnesis form-builder configuration held in
 * FormConfig. LoadConfigFromServerAsync posts a get_config request and copies design, texts, the
 * timeline setting and per-profile categories from the JSON reply into the existing profiles. Each
 * category array is turned into models by ParseCategoriesFromJson and then topped up with the
 * default core categories and questions by EnsureCoreCategoriesPresent. After a successful load, a
 * JSON snapshot from GetConfigComparisonSnapshot is stored in _lastSavedConfigSnapshot.
 * HasUnsavedConfigChanges compares a fresh snapshot against it, and
 * EnsureUnsavedConfigHandledAsync uses that to ask the user whether to save or discard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AnamneseInboxViewModel : ObservableObject
{
    /// <summary>
    /// Turns a JSON array of categories into models, marking each category and question as core or
    /// custom by matching its id against defaults. Explicit isCore/isCustom flags in the JSON win
    /// over that match. GetBoolean throws if a flag holds something other than true or false, and
    /// the exception reaches the caller.
    /// </summary>
    private static List<FormCategoryModel> ParseCategoriesFromJson(JsonElement catArray, List<FormCategoryModel> defaults)
    {
        var result = new List<FormCategoryModel>();
        foreach (JsonElement cat in catArray.EnumerateArray())
        {
            // A missing id gets a fresh GUID in "N" format, so it can never match a default and
            // the category counts as custom. An id present but null becomes "".
            string cId = cat.TryGetProperty("id", out JsonElement cIdProp) ? (cIdProp.GetString() ?? "") : Guid.NewGuid().ToString("N");
            // Vitals is skipped case-insensitively here, while the default lookup below compares
            // ids exactly, including case.
            if (string.Equals(cId, "vitals", StringComparison.OrdinalIgnoreCase)) continue;

            var defaultCat = defaults.FirstOrDefault(d => d.Id == cId);
            bool isCoreCategory = defaultCat is not null;

            var catModel = new FormCategoryModel
            {
                Id = cId,
                Title = cat.TryGetProperty("title", out JsonElement cTitleProp) ? WebAnamneseDto.NormalizeTitle(cTitleProp.GetString()) : "",
                IsActive = cat.TryGetProperty("isActive", out JsonElement cActiveProp) ? cActiveProp.GetBoolean() : true,
                IsCustom = cat.TryGetProperty("isCustom", out JsonElement cCustomProp) ? cCustomProp.GetBoolean() : !isCoreCategory,
                IsCore = cat.TryGetProperty("isCore", out JsonElement cCoreProp) ? cCoreProp.GetBoolean() : isCoreCategory
            };

            if (cat.TryGetProperty("questions", out JsonElement qArray) && qArray.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement q in qArray.EnumerateArray())
                {
                    string qId = q.TryGetProperty("id", out JsonElement qIdProp) ? (qIdProp.GetString() ?? "") : Guid.NewGuid().ToString("N");
                    // A question is core only if its category is a default category and the id
                    // appears among that default's questions. A core-named question inside a
                    // custom category therefore counts as custom.
                    bool isCoreQuestion = defaultCat is not null && defaultCat.Questions.Any(dq => dq.Id == qId);

                    var qModel = new FormQuestionModel
                    {
                        Id = qId,
                        Title = q.TryGetProperty("title", out JsonElement qTitleProp) ? WebAnamneseDto.NormalizeTitle(qTitleProp.GetString()) : "",
                        QuestionType = q.TryGetProperty("type", out JsonElement qTypeProp) ? (qTypeProp.GetString() ?? "Freitext") : "Freitext",
                        IsActive = q.TryGetProperty("isActive", out JsonElement qActiveProp) ? qActiveProp.GetBoolean() : true,
                        IsCustom = q.TryGetProperty("isCustom", out JsonElement qCustomProp) ? qCustomProp.GetBoolean() : !isCoreQuestion,
                        IsCore = q.TryGetProperty("isCore", out JsonElement qCoreProp) ? qCoreProp.GetBoolean() : isCoreQuestion
                    };

                    qModel.OptionsList.Clear();
                    var typedOptionsList = new List<string>();
                    // Options may arrive as a JSON array or as one string. Any other kind, or a
                    // missing property, leaves the list empty.
                    if (q.TryGetProperty("options", out JsonElement qOpts))
                    {
                        if (qOpts.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement o in qOpts.EnumerateArray())
                            {
                                // GetString throws for array entries that are neither strings nor
                                // null, which aborts the whole parse.
                                string? val = o.GetString();
                                if (!string.IsNullOrWhiteSpace(val)) typedOptionsList.Add(val.Trim());
                            }
                        }
                        else if (qOpts.ValueKind == JsonValueKind.String)
                        {
                            string optString = qOpts.GetString() ?? "";
                            // "|||" takes priority over commas, so options may contain commas when
                            // that separator is used. Example: "rot|||grün, blau" gives "rot" and
                            // "grün, blau", while "rot, blau" gives "rot" and "blau" after
                            // trimming.
                            var parsedOptions = optString.Contains("|||") ? optString.Split(new[] { "|||" }, StringSplitOptions.None) : optString.Split(',');
                            foreach (string p in parsedOptions)
                            {
                                if (!string.IsNullOrWhiteSpace(p)) typedOptionsList.Add(p.Trim());
                            }
                        }
                    }

                    // The generic placeholders "Option 1" and "Option 2" are dropped, and
                    // duplicates are removed with exact, case-sensitive matching. Example:
                    // ["Option 1", "Ja", "Ja"] becomes ["Ja"].
                    var semanticOptions = typedOptionsList.Where(x => !string.IsNullOrWhiteSpace(x) && x != "Option 1" && x != "Option 2").Distinct().ToList();
                    // When nothing real is left, a core question falls back to its default
                    // options. A Dropdown or Multiple Choice question without defaults gets the
                    // two placeholders back, so a choice question never ends up with zero options.
                    // Other types, such as Freitext, may stay empty.
                    if (semanticOptions.Count == 0)
                    {
                        if (isCoreQuestion && defaultCat is not null)
                        {
                            var defaultQuestion = defaultCat.Questions.FirstOrDefault(x => x.Id == qId);
                            if (defaultQuestion is not null && defaultQuestion.OptionsList.Any())
                            {
                                semanticOptions = defaultQuestion.OptionsList.Select(x => x.Value).ToList();
                            }
                        }
                        if (semanticOptions.Count == 0 && (qModel.QuestionType == "Dropdown" || qModel.QuestionType == "Multiple Choice"))
                        {
                            semanticOptions.Add("Option 1");
                            semanticOptions.Add("Option 2");
                        }
                    }

                    foreach (string semanticOpt in semanticOptions)
                    {
                        qModel.OptionsList.Add(new FormOptionItem { Value = semanticOpt });
                    }

                    catModel.Questions.Add(qModel);
                }
            }
            result.Add(catModel);
        }
        return result;
    }

    /// <summary>
    /// Mutates targetCats in place so every default category and every default question exists.
    /// Entries that are already present are matched by id only and keep their titles, options and
    /// flags.
    /// </summary>
    private static void EnsureCoreCategoriesPresent(IList<FormCategoryModel> targetCats, List<FormCategoryModel> defaults)
    {
        // Only the first category with the exact id "vitals" is removed.
        var vitalsCat = targetCats.FirstOrDefault(c => c.Id == "vitals");
        if (vitalsCat is not null)
        {
            targetCats.Remove(vitalsCat);
        }

        foreach (var dCat in defaults)
        {
            var existingCat = targetCats.FirstOrDefault(c => c.Id == dCat.Id);
            if (existingCat is null)
            {
                var cloned = CloneCategories(new[] { dCat }).First();
                // A missing "beschwerden" category is put first. Other missing defaults are
                // appended in the order they appear in defaults.
                if (dCat.Id == "beschwerden")
                {
                    targetCats.Insert(0, cloned);
                }
                else
                {
                    targetCats.Add(cloned);
                }
            }
            else
            {
                foreach (var dQ in dCat.Questions)
                {
                    if (!existingCat.Questions.Any(q => q.Id == dQ.Id))
                    {
                        // The single default question is wrapped in a throwaway category so the
                        // category-level CloneCategories helper can be reused, and its only
                        // question is taken back out. Missing questions are appended after the
                        // existing ones.
                        var clonedQ = CloneCategories(new[] { new FormCategoryModel { Questions = { dQ } } }).First().Questions.First();
                        existingCat.Questions.Add(clonedQ);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds anonymous objects whose property names match the keys ParseCategoriesFromJson reads.
    /// Options are trimmed and blank ones left out, the same way parsing drops them.
    /// </summary>
    private static object SerializeCategoriesPayload(IEnumerable<FormCategoryModel> categories)
    {
        return categories.Select(c => new
        {
            id = c.Id,
            title = c.Title,
            isActive = c.IsActive,
            isCore = c.IsCore,
            isCustom = c.IsCustom,
            questions = c.Questions.Select(q => new
            {
                id = q.Id,
                title = q.Title,
                type = q.QuestionType,
                isActive = q.IsActive,
                isCore = q.IsCore,
                isCustom = q.IsCustom,
                options = q.OptionsList.Select(o => o.Value?.Trim()).Where(v => !string.IsNullOrWhiteSpace(v)).ToList()
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// Serializes only the values that make a configuration differ for comparison: colour, logo,
    /// privacy text and every profile with its categories. The top-level FormConfig intro texts and
    /// Settings.ShowTimeline are not part of it. Profile, category and question order is kept, so
    /// reordering alone counts as a change.
    /// </summary>
    private string GetConfigComparisonSnapshot()
    {
        return JsonSerializer.Serialize(new
        {
            color = (FormConfig.Design?.Color ?? "").Trim(),
            logoUrl = FormConfig.Design?.LogoUrl ?? "",
            privacyDisclaimer = (FormConfig.Texts?.PrivacyDisclaimer ?? "").Trim(),
            profiles = FormConfig.FormProfiles.Select(p => new
            {
                key = p.ProfileKey,
                enabled = p.IsEnabled,
                introTitle = (p.IntroTitle ?? "").Trim(),
                introDescription = (p.IntroDescription ?? "").Trim(),
                showTimeline = p.ShowTimeline,
                categories = SerializeCategoriesPayload(p.Categories)
            }).ToList()
        });
    }

    /// <summary>
    /// Reports false while no snapshot has been recorded, so nothing counts as unsaved before the
    /// first successful server load.
    /// </summary>
    public bool HasUnsavedConfigChanges
    {
        get
        {
            return !string.IsNullOrEmpty(_lastSavedConfigSnapshot)
                && GetConfigComparisonSnapshot() != _lastSavedConfigSnapshot;
        }
    }

    /// <summary>
    /// When the view model is unlocked and has unsaved builder changes, asks the user whether to
    /// save them online or discard them.
    /// </summary>
    public async Task EnsureUnsavedConfigHandledAsync()
    {
        // The _isPromptingUnsavedConfig guard makes a second call return immediately while the
        // dialog or the following save or reload is still in progress.
        if (!IsUnlocked || !HasUnsavedConfigChanges || _isPromptingUnsavedConfig)
        {
            return;
        }

        _isPromptingUnsavedConfig = true;
        try
        {
            var result = AppDialog.Show(
                "Du hast ungespeicherte Änderungen im Formular-Baukasten.\n\nMöchtest du diese jetzt online speichern, damit Patienten den aktuellen Bogen erhalten?\n\n[Ja] = Online speichern\n[Nein] = Änderungen verwerfen",
                "Ungespeicherte Baukasten-Änderungen",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                await SaveConfigAsync();
            }
            else
            {
                // Discarding works by reloading the server configuration over the local edits. The
                // license key is passed on even if it is blank.
                var praxis = GetPraxisSettings();
                await LoadConfigFromServerAsync(praxis.LicenseKey);
            }
        }
        finally
        {
            // The guard is reset in finally, so a throwing save or reload does not block later
            // prompts.
            _isPromptingUnsavedConfig = false;
        }
    }

    /// <summary>
    /// Makes sure the profiles exist and, on first use, pulls the server configuration. Nothing is
    /// fetched while locked or when no license key is set.
    /// </summary>
    public async Task EnsureFormProfilesLoadedAsync()
    {
        EnsureFormProfilesInitialized();
        // The server config has not been loaded yet while the user is already unlocked.
        if (string.IsNullOrEmpty(_lastSavedConfigSnapshot) && IsUnlocked)
        {
            var praxis = GetPraxisSettings();
            if (!string.IsNullOrWhiteSpace(praxis.LicenseKey))
            {
                await LoadConfigFromServerAsync(praxis.LicenseKey);
            }
        }
    }

    /// <summary>
    /// Fetches the configuration and merges it into the existing FormConfig profiles. Newer nested
    /// keys are preferred, and older flat keys are still accepted.
    /// </summary>
    private async Task LoadConfigFromServerAsync(string licenseKey)
    {
        EnsureFormProfilesInitialized();
        var defaults = GetDefaultCategories();
        // The "Allgemein" profile is found case-insensitively and may be null. Top-level intro
        // texts, the timeline setting and categories are mirrored into it.
        var generalProfile = FormConfig.FormProfiles.FirstOrDefault(p => string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase));

        bool loaded = false;
        try
        {
            var content = new FormUrlEncodedContent(new[] {
                new KeyValuePair<string, string>("action", "get_config"),
                new KeyValuePair<string, string>("lic", licenseKey),
                new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync())
            });
            var response = await _httpClient.PostAsync(_apiBaseUrl, content);
            var resJson = await response.Content.ReadAsStringAsync();

            // If the request or parsing throws, the empty catch skips the rest of this block, but
            // the code after it still runs; the saved snapshot is only replaced after a complete
            // load.
            using var doc = JsonDocument.Parse(resJson);
            // The reply must have Success set to true. GetProperty throws if Data is missing,
            // which ends up in the catch below.
            if (doc.RootElement.TryGetProperty("Success", out var success) && success.GetBoolean())
            {
                var dataElement = doc.RootElement.GetProperty("Data");

                // 1. General Design Settings
                if (dataElement.TryGetProperty("design", out var design))
                {
                    // A colour that is present but JSON null falls back to the default colour. A
                    // missing key leaves the current colour unchanged.
                    if (design.TryGetProperty("color", out var dColor))
                        FormConfig.Design.Color = dColor.GetString() ?? "#3A5A40";
                    if (design.TryGetProperty("logoUrl", out var dLogo))
                        FormConfig.Design.LogoUrl = dLogo.GetString() ?? "";
                }
                else
                {
                    // Older replies without a design object carry colour and logo as flat keys.
                    // Note that the logo key there is "logo", not "logoUrl".
                    if (dataElement.TryGetProperty("color", out var oldColor))
                        FormConfig.Design.Color = oldColor.GetString() ?? "#3A5A40";
                    if (dataElement.TryGetProperty("logo", out var oldLogo))
                        FormConfig.Design.LogoUrl = oldLogo.GetString() ?? "";
                }

                // 2. General Texts
                if (dataElement.TryGetProperty("texts", out var texts))
                {
                    if (texts.TryGetProperty("introTitle", out var tTitle))
                    {
                        var title = tTitle.GetString() ?? "Gesundheitsfragebogen";
                        FormConfig.Texts.IntroTitle = title;
                        if (generalProfile is not null)
                        {
                            generalProfile.IntroTitle = title;
                        }
                    }
                    if (texts.TryGetProperty("introDescription", out var tDesc))
                    {
                        var descriptionText = tDesc.GetString() ?? "Bitte nehmen Sie sich Zeit für die folgenden Fragen.";
                        FormConfig.Texts.IntroDescription = descriptionText;
                        if (generalProfile is not null)
                        {
                            generalProfile.IntroDescription = descriptionText;
                        }
                    }
                    if (texts.TryGetProperty("privacyDisclaimer", out var tPriv))
                        FormConfig.Texts.PrivacyDisclaimer = tPriv.GetString() ?? "Ihre Gesundheitsdaten sind besonders schützenswert. Dieses Formular nutzt Server in Deutschland zur temporären, verschlüsselten Speicherung. Nach dem gesicherten Abruf durch die Praxis werden Ihre Daten sofort und unwiderruflich vom Server gelöscht.";
                }

                // 3. Settings
                bool showTimeline = FormConfig.Settings.ShowTimeline;
                // The value starts from the current setting, so a reply without any timeline key
                // keeps it. A nested settings object takes precedence over the flat showTimeline
                // key.
                if (dataElement.TryGetProperty("settings", out var settingsProp))
                {
                    if (settingsProp.TryGetProperty("showTimeline", out var tSet))
                        showTimeline = tSet.GetBoolean();
                }
                else
                {
                    if (dataElement.TryGetProperty("showTimeline", out var oldTimeline))
                        showTimeline = oldTimeline.GetBoolean();
                }
                FormConfig.Settings.ShowTimeline = showTimeline;
                if (generalProfile is not null)
                {
                    generalProfile.ShowTimeline = showTimeline;
                }

                // Top-level categories replace the general profile's categories after parsing and
                // core completion. A formProfiles entry for the same profile, handled later,
                // overrides them again.
                if (dataElement.TryGetProperty("categories", out var catsOuter) && catsOuter.ValueKind == JsonValueKind.Array)
                {
                    if (generalProfile is not null)
                    {
                        var catParsed = ParseCategoriesFromJson(catsOuter, defaults);
                        EnsureCoreCategoriesPresent(catParsed, defaults);
                        generalProfile.Categories = new ObservableCollection<FormCategoryModel>(catParsed);
                    }
                }

                // 4. Form Profiles (The actual multi-profile block!)
                JsonElement profilesArray = default;
                // "formProfiles" is preferred. If it is missing or not an array, "speciesForms" is
                // tried, and that second TryGetProperty overwrites profilesArray.
                bool hasProfiles = (dataElement.TryGetProperty("formProfiles", out profilesArray) && profilesArray.ValueKind == JsonValueKind.Array)
                                  ? true
                                  : (dataElement.TryGetProperty("speciesForms", out profilesArray) && profilesArray.ValueKind == JsonValueKind.Array);

                if (hasProfiles)
                {
                    foreach (var pElem in profilesArray.EnumerateArray())
                    {
                        // A profileKey is preferred over the older speciesKey. A missing key
                        // becomes "", and after normalization it normally matches no profile.
                        var rawPKey = pElem.TryGetProperty("profileKey", out var pKeyProp) ? pKeyProp.GetString()
                                    : pElem.TryGetProperty("speciesKey", out var sKeyProp) ? sKeyProp.GetString() : "";
                        var pKey = rawPKey ?? "";
                        var normKey = NormalizeProfileKey(pKey);
                        var matchingModel = FormConfig.FormProfiles.FirstOrDefault(p =>
                            string.Equals(p.ProfileKey, normKey, StringComparison.OrdinalIgnoreCase));

                        // Only profiles that already exist locally are updated. Entries with
                        // unknown keys are ignored, and no new profiles are created.
                        if (matchingModel is not null)
                        {
                            if (pElem.TryGetProperty("isEnabled", out var pEnableProp))
                                matchingModel.IsEnabled = string.Equals(matchingModel.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase) || pEnableProp.GetBoolean();
                            // Blank or null intro texts keep the current profile text instead of
                            // clearing it.
                            if (pElem.TryGetProperty("introTitle", out var pTitleProp) && !string.IsNullOrWhiteSpace(pTitleProp.GetString()))
                                matchingModel.IntroTitle = pTitleProp.GetString()!;
                            if (pElem.TryGetProperty("introDescription", out var pDescProp) && !string.IsNullOrWhiteSpace(pDescProp.GetString()))
                                matchingModel.IntroDescription = pDescProp.GetString()!;
                            if (pElem.TryGetProperty("showTimeline", out var pTimelineProp))
                                matchingModel.ShowTimeline = pTimelineProp.GetBoolean();

                            if (pElem.TryGetProperty("categories", out var pCatsProp) && pCatsProp.ValueKind == JsonValueKind.Array)
                            {
                                var loadedFormConfigCats = ParseCategoriesFromJson(pCatsProp, defaults);
                                EnsureCoreCategoriesPresent(loadedFormConfigCats, defaults);
                                matchingModel.Categories = new ObservableCollection<FormCategoryModel>(loadedFormConfigCats);
                            }
                        }
                    }
                }

                // Reached only if the reply was successful and everything above parsed without
                // throwing.
                loaded = true;
            }
        }
        catch { }

        // Runs whether or not loading succeeded, so every profile, including ones the reply did
        // not mention, is enabled as needed and has the core categories.
        foreach (var existingProfile in FormConfig.FormProfiles)
        {
            if (string.Equals(existingProfile.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
            {
                existingProfile.IsEnabled = true;
            }
            EnsureCoreCategoriesPresent(existingProfile.Categories, defaults);
        }

        // A profile is only chosen when none is selected yet, preferring the general one.
        // _isSyncingFormProfile is true just for this assignment.
        if (SelectedFormProfile is null)
        {
            _isSyncingFormProfile = true;
            SelectedFormProfile = generalProfile ?? FormConfig.FormProfiles.FirstOrDefault();
            _isSyncingFormProfile = false;
        }

        ApplyProfileToFormConfig(SelectedFormProfile ?? generalProfile!);
        // The snapshot is only refreshed after a successful load. After a failed load, the earlier
        // baseline stays in place, or changes are never reported if no load has succeeded yet.
        if (loaded) _lastSavedConfigSnapshot = GetConfigComparisonSnapshot();
        PatientsViewModel.InvalidateAnamneseConfigCache();
        // The selected inbox item's dynamic view is rebuilt against the reloaded configuration
        // without being awaited.
        if (SelectedInboxItem is not null) RebuildSelectedInboxDynamicViewAsync(SelectedInboxItem);
    }
}
