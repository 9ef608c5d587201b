/*
 * Builds the anamnesis overview for a patient as a list of coloured category cards from a
 * WebAnamneseDto. The form layout comes from the inbox view model's FormConfig, then from a static
 * cache that EnsureCategoriesLoadedAsync refreshes every two minutes, and finally from
 * GetDefaultCategories. The hardcoded defaults are also read on every call so that renamed
 * questions and categories can still be matched to answers stored under their default titles. Each
 * rendered question records the custom fields and title keys it used, so a later pass can list
 * leftover answers as deleted without showing them twice. Category notes are read from typed
 * containers first and then from the legacy CustomNotes map, and a small file stores whether the
 * status quo card is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Services;
using PraxismanagerV2.Core.Models;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel
    {
        /// <summary>
        /// The preference lives in the per-user roaming AppData folder under PraxismanagerV2, as a
        /// file holding "1" or "0".
        /// </summary>
        private static string ShowStatusQuoPrefPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "ui_anamnese_statusquo.txt");

        private static bool LoadShowStatusQuoPref()
        {
            // Only a trimmed "1" counts as true. A missing file, any other content or any read
            // exception gives false, so the card starts hidden.
            try { return File.Exists(ShowStatusQuoPrefPath) && File.ReadAllText(ShowStatusQuoPrefPath).Trim() == "1"; }
            catch { return false; }
        }

        private static void SaveShowStatusQuoPref(bool value)
        {
            try
            {
                // WriteAllText does not create folders, so the directory is created first. Any
                // failure is swallowed, and the choice is then simply not remembered.
                Directory.CreateDirectory(Path.GetDirectoryName(ShowStatusQuoPrefPath)!);
                File.WriteAllText(ShowStatusQuoPrefPath, value ? "1" : "0");
            }
            catch { }
        }

        /// <summary>Verwirft den Kategorien-Cache, damit der nächste Abruf die Konfiguration frisch vom Server holt.</summary>
        public static void InvalidateAnamneseConfigCache()
        {
            // Setting the timestamp to MinValue also makes the two-minute age check fail, so both
            // conditions in BuildDynamicCategoriesForDtoAsync force a reload.
            _cachedCategories = null;
            _cachedCategoriesAt = DateTime.MinValue;
            // Anamnese-Übersicht sofort neu bauen statt beim nächsten Auswählen einer Anamnese.
            try
            {
                // The view model is resolved from the service provider and its rebuild is started
                // without awaiting it. Only synchronous resolution errors are caught here;
                // exceptions inside the started task are not observed.
                var pvm = App.Services?.GetService(typeof(PatientsViewModel)) as PatientsViewModel;
                if (pvm != null && pvm.SelectedAnamnese != null)
                    _ = pvm.BuildDynamicViewAsync(pvm.SelectedAnamnese);
            }
            catch { }
        }

        /// <summary>
        /// True when the medication helper extracts at least one candidate from the selected
        /// anamnesis.
        /// </summary>
        public bool HasSelectedAnamneseMedications =>
            SelectedAnamnese != null && Helpers.AnamneseMedicationHelper.ExtractCandidates(SelectedAnamnese).Count > 0;

        private async Task BuildDynamicViewAsync(WebAnamneseDto dto)
        {
            if (dto == null)
            {
                // A null DTO empties the bound collection. The change goes through the application
                // dispatcher so it runs on the UI thread.
                Application.Current.Dispatcher.Invoke(() => DynamicAnamneseView.Clear());
                return;
            }

            // The patient page always includes answered hidden questions and leftover deleted
            // fields and keeps unanswered active questions; the status quo card follows the user's
            // toggle.
            var viewList = await BuildDynamicCategoriesForDtoAsync(dto, ShowStatusQuoCard, includeHiddenAnswered: true, onlyAnswered: false);

            // The await above may resume off the UI thread, so clearing and refilling happen
            // together in one dispatcher call and the UI never sees a half-filled list.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DynamicAnamneseView.Clear();
                foreach (var item in viewList)
                {
                    DynamicAnamneseView.Add(item);
                }
            });
        }

        /// <summary>
        /// With showStatusQuoCard, a complaint card is put first. With includeHiddenAnswered,
        /// answered inactive questions, inactive categories and leftover custom fields are added,
        /// and the timeline is forced on. With onlyAnswered, unanswered active questions are
        /// dropped. A null DTO yields an empty list.
        /// </summary>
        public static async Task<List<DynamicCategoryItem>> BuildDynamicCategoriesForDtoAsync(WebAnamneseDto dto, bool showStatusQuoCard = false, bool includeHiddenAnswered = false, bool onlyAnswered = false)
        {
            var viewList = new List<DynamicCategoryItem>();
            if (dto == null) return viewList;

            // Inbox-FormConfig hat Priorität. Erst wenn die Inbox keine Kategorien liefert,
            // fällt der Client auf den Cache zurück — dann gilt Cache → Hardcode-Defaults.
            List<FormCategoryModel> categories = null;
            // The colour starts from the cache and may be replaced by the inbox design colour. The
            // timeline defaults to on, and only inbox settings can switch it off.
            string color = _cachedColor;
            bool showTimeline = true;

            try
            {
                // If the inbox cannot be resolved or its config throws, the exception is swallowed
                // and categories stay null, which selects the cache fallback below.
                if (App.Services?.GetService(typeof(AnamneseInboxViewModel)) is AnamneseInboxViewModel inbox)
                {
                    if (inbox.FormConfig?.Categories != null && inbox.FormConfig.Categories.Any())
                    {
                        // The vitals category is removed here and filtered again in the main loop,
                        // because the cache and default branches do not remove it.
                        categories = inbox.FormConfig.Categories.Where(c => c.Id != "vitals").ToList();
                        if (!string.IsNullOrWhiteSpace(inbox.FormConfig.Design?.Color))
                            color = inbox.FormConfig.Design!.Color;
                        if (inbox.FormConfig.Settings != null)
                            showTimeline = inbox.FormConfig.Settings.ShowTimeline;
                    }
                }
            }
            catch { }

            if (categories == null || !categories.Any())
            {
                // The cache is refreshed when it is missing or older than two minutes. Loaded 150
                // seconds ago gives 2.5 and a reload; 90 seconds gives 1.5 and the cache is
                // reused.
                if (_cachedCategories == null || (DateTime.Now - _cachedCategoriesAt).TotalMinutes > 2)
                    await EnsureCategoriesLoadedAsync();

                // If loading still leaves the cache empty, the hardcoded defaults are used. In
                // this branch the colour is always the cached one.
                categories = _cachedCategories ?? GetDefaultCategories();
                color = _cachedColor;
            }

            // WICHTIG: Die Hardcode-Fallbacks (GetDefaultCategories()) werden SEPARAT geprüft — unabhängig davon, ob
            // die Serverkonfiguration gerade geholt oder aus dem Cache gelesen wurde.
            var defaultCategories = GetDefaultCategories();

            // Maps each default question id to every distinct title it has across default
            // categories. GroupBy keeps a question id that occurs in several categories from
            // breaking ToDictionary.
            var questionToDefaultTitles = defaultCategories
                .SelectMany(c => c.Questions)
                .GroupBy(q => q.Id)
                .ToDictionary(g => g.Key, g => g.Select(q => q.Title).Distinct().ToList());

            // Kategorie-ID→Originaltitel aller Standardkategorien.
            var defaultCatTitleById = defaultCategories.ToDictionary(c => c.Id, c => c.Title);

            // Reference equality tracks the exact DTO field objects consumed by configured
            // questions, so two fields with equal contents stay distinct.
            var matchedCustomAnswers = new HashSet<CustomFieldDto>(ReferenceEqualityComparer.Instance);
            // Keys have the form "category|||question" and compare case-insensitively. The
            // leftover pass uses them to skip answers already shown under some alias.
            var renderedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var cat in categories.Where(c => c.Id != "vitals"))
            {
                string catTitle = WebAnamneseDto.NormalizeTitle(cat.Title);
                // defaultCatTitleExact stays null for categories whose id is not among the
                // defaults, such as custom ones.
                defaultCatTitleById.TryGetValue(cat.Id, out var defaultCatTitleExact);

                // Custom categories use their normalized title as OriginalId and built-in ones
                // their id; the leftover pass matches group keys against both.
                var catItem = new DynamicCategoryItem
                {
                    Title = catTitle,
                    ColorHex = GetCategoryColor(cat.Id, color),
                    OriginalId = cat.IsCustom ? catTitle : cat.Id,
                    CategoryId = cat.Id,
                    Note = GetCategoryNote(dto, cat.Id, catTitle, defaultCatTitleExact) ?? ""
                };

                foreach (var q in cat.Questions)
                {
                    string qTitle = WebAnamneseDto.NormalizeTitle(q.Title);

                    questionToDefaultTitles.TryGetValue(q.Id, out var defaultTitles);

                    // Matches are collected before the answer text is derived and passed into
                    // GetAnswerText. Adding them to the set keeps the leftover pass from repeating
                    // them.
                    var matched = FindMatchingCustomFields(dto, cat.Id, catTitle, defaultCatTitleExact, q.Id, qTitle, defaultTitles);
                    foreach (var m in matched) matchedCustomAnswers.Add(m);

                    string ans = GetAnswerText(dto, cat.Id, catTitle, q.Id, qTitle, defaultCatTitleExact, defaultTitles, matched);

                    // A blank answer, "-" or "Keine Angabe" (any case) all count as unanswered.
                    bool hasAnswer = !string.IsNullOrWhiteSpace(ans) && ans.Trim() != "-"
                                     && !string.Equals(ans.Trim(), "Keine Angabe", StringComparison.OrdinalIgnoreCase);

                    // Registers every alias the answer may be grouped under. For category id X
                    // titled A with default title B, and question Q with default title Q0, this
                    // adds A|||Q, X|||Q, B|||Q, A|||Q0, X|||Q0 and B|||Q0.
                    renderedKeys.Add(catTitle + "|||" + qTitle);
                    renderedKeys.Add(cat.Id + "|||" + qTitle);
                    if (!string.IsNullOrEmpty(defaultCatTitleExact)) renderedKeys.Add(WebAnamneseDto.NormalizeTitle(defaultCatTitleExact) + "|||" + qTitle);
                    if (defaultTitles != null)
                    {
                        foreach (var dt in defaultTitles)
                        {
                            string ndt = WebAnamneseDto.NormalizeTitle(dt);
                            renderedKeys.Add(catTitle + "|||" + ndt);
                            renderedKeys.Add(cat.Id + "|||" + ndt);
                            if (!string.IsNullOrEmpty(defaultCatTitleExact)) renderedKeys.Add(WebAnamneseDto.NormalizeTitle(defaultCatTitleExact) + "|||" + ndt);
                        }
                    }
                    // These two questions also absorb answers stored under further titles. Those
                    // aliases are registered only with the current category title.
                    if (q.Id == "childhood_birth")
                    {
                        renderedKeys.Add(catTitle + "|||" + "Wurden Sie gestillt?");
                        renderedKeys.Add(catTitle + "|||" + "Gestillt & Kaiserschnitt?");
                    }
                    if (q.Id == "childhood_diseases")
                    {
                        renderedKeys.Add(catTitle + "|||" + "Erkrankungen in der Kindheit");
                        renderedKeys.Add(catTitle + "|||" + "Häufige Erkrankungen in der Kindheit");
                    }

                    // An active question in an active category is shown, as "Keine Angabe" when
                    // unanswered unless onlyAnswered drops it. Otherwise it appears only when
                    // hidden answers are requested and it has an answer, marked as hidden.
                    if (q.IsActive && cat.IsActive)
                    {
                        if (!onlyAnswered || hasAnswer)
                            catItem.Questions.Add(new DynamicQuestionItem { Question = qTitle, Answer = hasAnswer ? ans : "Keine Angabe" });
                    }
                    else if (includeHiddenAnswered && hasAnswer)
                    {
                        catItem.Questions.Add(new DynamicQuestionItem { Question = qTitle + " (Ausgeblendet)", Answer = ans });
                    }
                }

                // A card is kept only when it has at least one question or a note. So an active
                // category whose questions were all filtered out and that has no note disappears.
                if (cat.IsActive || includeHiddenAnswered)
                {
                    if (catItem.Questions.Any() || !string.IsNullOrWhiteSpace(catItem.Note))
                        viewList.Add(catItem);
                }
            }

            // The leftover pass runs only with includeHiddenAnswered. It shows answered custom
            // fields that no configured question consumed or covered by a key.
            if (includeHiddenAnswered && dto.GroupedCustomFields != null)
            {
                foreach (var group in dto.GroupedCustomFields)
                {
                    string catTitle = WebAnamneseDto.NormalizeTitle(group.Key);

                    // Spaces are removed before comparing, so "Vitalwerte & Versicherung" in any
                    // case is skipped as a group.
                    if (string.Equals(catTitle.Replace(" ", ""), "Vitalwerte&Versicherung", StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (var field in group)
                    {
                        string qTitle = WebAnamneseDto.NormalizeTitle(field.Question);

                        // A field is skipped when it was consumed by object identity, or when its
                        // category title and question title pair was already rendered.
                        if (matchedCustomAnswers.Contains(field)) continue;
                        if (renderedKeys.Contains(catTitle + "|||" + qTitle)) continue;

                        if (string.IsNullOrWhiteSpace(field.Answer) ||
                            field.Answer.Trim() == "-" ||
                            string.Equals(field.Answer.Trim(), "Keine Angabe", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Looks for an existing card by the field's category id, the card title,
                        // the OriginalId, or the default title of the card's category.
                        var catItem = viewList.FirstOrDefault(c =>
                            (!string.IsNullOrWhiteSpace(field.CategoryId) && string.Equals(c.CategoryId, field.CategoryId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                            string.Equals(WebAnamneseDto.NormalizeTitle(c.Title), catTitle, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(WebAnamneseDto.NormalizeTitle(c.OriginalId), catTitle, StringComparison.OrdinalIgnoreCase) ||
                            (defaultCatTitleById.TryGetValue(c.CategoryId, out var cTitle) && string.Equals(WebAnamneseDto.NormalizeTitle(cTitle), catTitle, StringComparison.OrdinalIgnoreCase))
                        );

                        if (catItem == null)
                        {
                            // If no card exists, a configured category (one that was inactive or
                            // dropped as empty) is rebuilt as a card with its own colour and note.
                            var cat = categories.FirstOrDefault(c =>
                                c.Id != "vitals" &&
                                (
                                    (!string.IsNullOrWhiteSpace(field.CategoryId) && string.Equals(c.Id, field.CategoryId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                                    string.Equals(WebAnamneseDto.NormalizeTitle(c.Title), catTitle, StringComparison.OrdinalIgnoreCase) ||
                                    (defaultCatTitleById.TryGetValue(c.Id, out var cTitle2) && string.Equals(WebAnamneseDto.NormalizeTitle(cTitle2), catTitle, StringComparison.OrdinalIgnoreCase))
                                )
                            );
                            if (cat != null)
                            {
                                string normalizedTitle = WebAnamneseDto.NormalizeTitle(cat.Title);
                                defaultCatTitleById.TryGetValue(cat.Id, out var defaultCatTitleExact);
                                catItem = new DynamicCategoryItem
                                {
                                    Title = normalizedTitle,
                                    ColorHex = GetCategoryColor(cat.Id, color),
                                    OriginalId = cat.IsCustom ? normalizedTitle : cat.Id,
                                    CategoryId = cat.Id,
                                    Note = GetCategoryNote(dto, cat.Id, normalizedTitle, defaultCatTitleExact) ?? ""
                                };
                            }
                            else
                            {
                                // With no configured category at all, a grey card marked as a
                                // deleted category is created; its CategoryId stays unset.
                                catItem = new DynamicCategoryItem
                                {
                                    Title = catTitle + " (Gelöschte Kategorie)",
                                    ColorHex = "#94A3B8",
                                    OriginalId = catTitle
                                };
                            }
                            viewList.Add(catItem);
                        }

                        // Every leftover answer gets the deleted suffix, even when its category
                        // still exists, because no active configured question covered it.
                        catItem.Questions.Add(new DynamicQuestionItem
                        {
                            Question = qTitle + " (Gelöscht)",
                            Answer = field.Answer!
                        });
                    }
                }
            }

            // The card is built only when a complaint is non-blank and is kept only if one is also
            // not "-". It is inserted at index 0 so it always comes first.
            if (showStatusQuoCard && dto.StatusQuo != null)
            {
                if (!string.IsNullOrWhiteSpace(dto.StatusQuo.MainComplaint) || !string.IsNullOrWhiteSpace(dto.StatusQuo.SecComplaint))
                {
                    var gCat = new DynamicCategoryItem
                    {
                        Title = "Aktueller Zustand (Status Quo)",
                        ColorHex = "#B91C1C",
                        OriginalId = "statusquo"
                    };
                    if (!string.IsNullOrWhiteSpace(dto.StatusQuo.MainComplaint) && dto.StatusQuo.MainComplaint.Trim() != "-")
                        gCat.Questions.Add(new DynamicQuestionItem { Question = "Hauptbeschwerde", Answer = dto.StatusQuo.MainComplaint });
                    if (!string.IsNullOrWhiteSpace(dto.StatusQuo.SecComplaint) && dto.StatusQuo.SecComplaint.Trim() != "-")
                        gCat.Questions.Add(new DynamicQuestionItem { Question = "Nebenbeschwerde", Answer = dto.StatusQuo.SecComplaint });
                    if (gCat.Questions.Any()) viewList.Insert(0, gCat);
                }
            }

            // The timeline is appended last. For TimeType "age", TimeValue "12", ParentCategory
            // "childhood" and Notes "fracture", the answer reads "[age 12] (childhood)  -
            // fracture", and an event with none of these shows "-".
            if ((showTimeline || includeHiddenAnswered) && dto.Events != null && dto.Events.Any())
            {
                var tlCat = new DynamicCategoryItem
                {
                    Title = "⏳ Zeitstrahl (Ereignisse)",
                    ColorHex = "#475569",
                    OriginalId = "zeitstrahl"
                };
                foreach (var ev in dto.Events)
                {
                    string dateStr = "";
                    if (!string.IsNullOrWhiteSpace(ev.TimeValue)) dateStr += $"[{ev.TimeType} {ev.TimeValue}] ";
                    if (!string.IsNullOrWhiteSpace(ev.ParentCategory)) dateStr += $"({ev.ParentCategory}) ";
                    if (!string.IsNullOrWhiteSpace(ev.Notes)) dateStr += $" - {ev.Notes}";

                    tlCat.Questions.Add(new DynamicQuestionItem
                    {
                        Question = ev.Description,
                        Answer = string.IsNullOrWhiteSpace(dateStr) ? "-" : dateStr.Trim()
                    });
                }
                viewList.Add(tlCat);
            }

            return viewList;
        }



        /// <summary>
        /// The eleven built-in category ids have fixed colours, with "beschwerden" and "meds"
        /// sharing one. Any other id, including custom ones, gets the form colour passed in.
        /// </summary>
        private static string GetCategoryColor(string catId, string defaultHex)
        {
            return catId switch
            {
                "beschwerden" => "#3B82F6",
                "psyche" => "#8B5CF6",
                "childhood" => "#F97316",
                "body" => "#EF4444",
                "gyn" => "#EC4899",
                "family" => "#06B6D4",
                "pets" => "#10B981",
                "nutrition" => "#22C55E",
                "health" => "#A855F7",
                "meds" => "#3B82F6",
                "lifestyle" => "#64748B",
                _ => defaultHex
            };
        }

        // ---------------- Notizfelder pro Kategorie ----------------
        // Zuerst wird die typisierte Kategorie-Notiz gelesen, danach die ältere `StatusQuo.CustomNotes`-Map.

        private static string? GetCategoryNote(WebAnamneseDto dto, string catId, string catTitle, string? defaultCatTitle = null)
        {
            // 1) Typisierte Kategorie-Notiz
            var typed = GetTypedCategoryNote(dto, catId);
            // A non-blank typed note always wins over legacy data.
            if (!string.IsNullOrWhiteSpace(typed)) return typed;

            // 2) Legacy-CustomNotes-Map (Bestandsdaten)
            var legacy = dto.StatusQuo?.CustomNotes;
            // Without legacy notes the typed value is returned as is, which may be null or
            // whitespace; callers use "?? \"\"" and IsNullOrWhiteSpace.
            if (legacy == null || legacy.Count == 0) return typed;

            // Direct lookups try the category title first and then the id, using the map's own key
            // comparer, and accept only non-blank values.
            if (!string.IsNullOrEmpty(catTitle) && legacy.TryGetValue(catTitle, out string? val) && !string.IsNullOrWhiteSpace(val)) return val;
            if (!string.IsNullOrEmpty(catId) && legacy.TryGetValue(catId, out string? idVal) && !string.IsNullOrWhiteSpace(idVal)) return idVal;

            string normCat = WebAnamneseDto.NormalizeTitle(catTitle);
            string normDef = WebAnamneseDto.NormalizeTitle(defaultCatTitle);
            // Falls back to a scan that normalizes each key and compares it case-insensitively
            // with the title, the id and the default title. The first non-blank match in
            // enumeration order is returned.
            foreach (var kvp in legacy)
            {
                if (string.IsNullOrWhiteSpace(kvp.Value)) continue;
                string normKey = WebAnamneseDto.NormalizeTitle(kvp.Key);
                if ((!string.IsNullOrEmpty(normCat) && string.Equals(normKey, normCat, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(catId) && string.Equals(normKey, catId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(normDef) && string.Equals(normKey, normDef, StringComparison.OrdinalIgnoreCase)))
                {
                    return kvp.Value;
                }
            }
            // When nothing matched, the typed value is returned again, so the result stays the
            // same as with an empty map.
            return typed;
        }

        /// <summary>Liefert die typisierte Kategorie-Notiz aus dem passenden Kategorie-Container.</summary>
        private static string? GetTypedCategoryNote(WebAnamneseDto dto, string catId)
        {
            // Only the eleven built-in ids have typed notes. "meds" reads from the Current
            // container, and "beschwerden" reads directly from StatusQuo.
            switch (catId)
            {
                case "beschwerden": return dto.StatusQuo?.BeschwerdenNote;
                case "psyche": return dto.StatusQuo?.Psyche?.Note;
                case "childhood": return dto.StatusQuo?.Childhood?.Note;
                case "body": return dto.StatusQuo?.Body?.Note;
                case "gyn": return dto.StatusQuo?.Gyn?.Note;
                case "family": return dto.StatusQuo?.Family?.Note;
                case "pets": return dto.StatusQuo?.Pets?.Note;
                case "nutrition": return dto.StatusQuo?.Nutrition?.Note;
                case "health": return dto.StatusQuo?.Health?.Note;
                case "meds": return dto.StatusQuo?.Current?.Note;
                case "lifestyle": return dto.StatusQuo?.Lifestyle?.Note;
                default: return null;
            }
        }

        /// <summary>Schreibt die typisierte Kategorie-Notiz in den passenden Kategorie-Container zurück.</summary>
        private static bool SetTypedCategoryNote(WebAnamneseDto dto, string catId, string? note)
        {
            // Returns false when StatusQuo or the target container is null, or the id is unknown,
            // so a caller can see the note was not stored. Missing containers are never created
            // here.
            var sq = dto.StatusQuo;
            if (sq == null) return false;
            switch (catId)
            {
                case "beschwerden": sq.BeschwerdenNote = note; return true;
                case "psyche": if (sq.Psyche == null) return false; sq.Psyche.Note = note; return true;
                case "childhood": if (sq.Childhood == null) return false; sq.Childhood.Note = note; return true;
                case "body": if (sq.Body == null) return false; sq.Body.Note = note; return true;
                case "gyn": if (sq.Gyn == null) return false; sq.Gyn.Note = note; return true;
                case "family": if (sq.Family == null) return false; sq.Family.Note = note; return true;
                case "pets": if (sq.Pets == null) return false; sq.Pets.Note = note; return true;
                case "nutrition": if (sq.Nutrition == null) return false; sq.Nutrition.Note = note; return true;
                case "health": if (sq.Health == null) return false; sq.Health.Note = note; return true;
                case "meds": if (sq.Current == null) return false; sq.Current.Note = note; return true;
                case "lifestyle": if (sq.Lifestyle == null) return false; sq.Lifestyle.Note = note; return true;
                default: return false;
            }
        }
    }
}
