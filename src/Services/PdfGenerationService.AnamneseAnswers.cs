/*
 * Builds the category and question list that the anamnesis PDF renders, pairing each question with
 * its cleaned answer text. With no anamnesis it produces a blank form of the active questions.
 * Otherwise it walks the configured categories and uses FindMatchingCustomFieldsForPdf to tie
 * saved custom fields to each question. Meanwhile it records which category and question keys were
 * handled, so that a later pass can append the remaining answered grouped fields as deleted
 * questions or deleted categories. CleanPdfAnswer turns placeholder answers into null, so they
 * count as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Win32;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService : IPdfGenerationService
{
    /// <summary>
    /// Returns null for null, whitespace, "-" or "Keine Angabe" (case-insensitive), and the trimmed
    /// text otherwise; for example "  Ja " gives "Ja", and " keine angabe " gives null.
    /// </summary>
    private static string? CleanPdfAnswer(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return null;
        var t = val.Trim();
        if (t == "-" || string.Equals(t, "Keine Angabe", StringComparison.OrdinalIgnoreCase)) return null;
        return val.Trim();
    }

    /// <summary>
    /// Each result entry is a display title, a custom flag, and the question and answer pairs in
    /// render order; configured categories come first and orphaned groups follow.
    /// </summary>
    private List<(string Title, bool IsCustom, List<(FormQuestionModel Q, string? Answer)> Questions)> BuildPdfRenderCategories(List<FormCategoryModel> categories, WebAnamneseDto anamnese)
    {
        var result = new List<(string, bool, List<(FormQuestionModel, string?)>)>();
        
        // A null anamnesis means a blank form: only active categories and active questions are
        // listed, vitals are excluded, and categories with no active question are dropped.
        if (anamnese == null)
        {
            // Blank form mode
            foreach (var cat in categories.Where(c => c.IsActive && c.Id != "vitals"))
            {
                var qsRaw = cat.Questions.Where(q => q.IsActive).Select(q => (q, (string?)null)).ToList();
                if (qsRaw.Count > 0)
                {
                    result.Add((WebAnamneseDto.NormalizeTitle(cat.Title), cat.IsCustom, qsRaw));
                }
            }
            return result;
        }

        var defaultCategories = GetDefaultCategories();
        // For each default question id, qInfo collects every distinct title it carries across the
        // default categories; these titles serve as alternate names when saved answers are matched
        // and when keys are marked as handled.
        var qInfo = defaultCategories.SelectMany(c => c.Questions).GroupBy(q => q.Id).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(q => q.Title).Distinct().ToList());
        var catInfo = defaultCategories.ToDictionary(c => c.Id, c => c.Title);

        // Reference equality makes membership depend on the exact field object, so a separate
        // field with identical contents still counts as unmatched.
        var matchedCustomFields = new HashSet<CustomFieldDto>(ReferenceEqualityComparer.Instance);
        // Keys have the form "category|||question", and each question is stored under several
        // category spellings (normalized title, id, default title), so the leftover pass
        // recognises a grouped field under any of them.
        var handledNormalizedQIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pdfCategories = new List<(FormCategoryModel Cat, string Title, string? DefTitle, List<(FormQuestionModel Q, string? Answer)> Questions)>();

        // Unlike blank mode, inactive categories are not skipped here; their questions still
        // appear when they hold data.
        foreach (var cat in categories.Where(c => c.Id != "vitals"))
        {
            var title = WebAnamneseDto.NormalizeTitle(cat.Title);
            catInfo.TryGetValue(cat.Id, out var defTitle);
            var qs = new List<(FormQuestionModel Q, string? Answer)>();
            foreach (var q in cat.Questions)
            {
                var qTitle = WebAnamneseDto.NormalizeTitle(q.Title);
                qInfo.TryGetValue(q.Id, out var extraTitles);
                
                var cfs = FindMatchingCustomFieldsForPdf(anamnese, cat.Id, title, defTitle, q.Id, qTitle, extraTitles);
                foreach (var cf in cfs) matchedCustomFields.Add(cf);
                
                handledNormalizedQIds.Add($"{title}|||{qTitle}");
                handledNormalizedQIds.Add($"{cat.Id}|||{qTitle}");
                if (!string.IsNullOrEmpty(defTitle)) handledNormalizedQIds.Add($"{WebAnamneseDto.NormalizeTitle(defTitle)}|||{qTitle}");
                if (extraTitles != null) {
                    foreach (var t in extraTitles) {
                        var ec = WebAnamneseDto.NormalizeTitle(t);
                        handledNormalizedQIds.Add($"{title}|||{ec}");
                        handledNormalizedQIds.Add($"{cat.Id}|||{ec}");
                        if (!string.IsNullOrEmpty(defTitle)) handledNormalizedQIds.Add($"{WebAnamneseDto.NormalizeTitle(defTitle)}|||{ec}");
                    }
                }
                // These fixed alternate titles match the ones added in
                // FindMatchingCustomFieldsForPdf for the same two ids, so a change to one list
                // needs the same change to the other.
                if (q.Id == "childhood_birth") { handledNormalizedQIds.Add($"{title}|||Wurden Sie gestillt?"); handledNormalizedQIds.Add($"{title}|||Gestillt & Kaiserschnitt?"); }
                else if (q.Id == "childhood_diseases") { handledNormalizedQIds.Add($"{title}|||Erkrankungen in der Kindheit"); handledNormalizedQIds.Add($"{title}|||Häufige Erkrankungen in der Kindheit"); }
                
                // The question is treated as custom when either the question itself or its
                // category is custom.
                var ansText = GetAnswerText(anamnese, cat.Id, q.Id, qTitle, title, q.IsCustom || cat.IsCustom, defTitle, extraTitles, cfs);
                // Medication, supplement and sport questions can appear without answer text when
                // the structured status data holds entries; matching by title only applies to
                // non-custom questions in non-custom categories.
                bool hasMeds = (q.Id == "meds_list" || (!q.IsCustom && !cat.IsCustom && qTitle.Contains("Medikament", StringComparison.OrdinalIgnoreCase))) && anamnese.StatusQuo?.Current?.Meds != null && anamnese.StatusQuo.Current.Meds.Any();
                bool hasSupps = (q.Id == "supps_list" || (!q.IsCustom && !cat.IsCustom && (qTitle.Contains("Nahrungsergänzung", StringComparison.OrdinalIgnoreCase) || qTitle.Contains("Supplement", StringComparison.OrdinalIgnoreCase)))) && anamnese.StatusQuo?.Current?.Supps != null && anamnese.StatusQuo.Current.Supps.Any();
                bool isSport = q.Id == "sport_types" || (!q.IsCustom && !cat.IsCustom && qTitle.Contains("Sport", StringComparison.OrdinalIgnoreCase));
                bool hasSport = isSport && anamnese.StatusQuo?.Lifestyle?.Sports != null && ((anamnese.StatusQuo.Lifestyle.Sports.Types != null && anamnese.StatusQuo.Lifestyle.Sports.Types.Any(x => !string.IsNullOrWhiteSpace(x))) || !string.IsNullOrWhiteSpace(anamnese.StatusQuo.Lifestyle.Sports.Other));

                // A question is rendered when it is visible, or when it is hidden but still
                // carries an answer or structured data.
                if ((cat.IsActive && q.IsActive) || !string.IsNullOrWhiteSpace(ansText) || hasMeds || hasSupps || hasSport)
                {
                    // Hidden questions are copied rather than edited, so the shared model keeps
                    // its state; for example, an inactive "Rauchen" answered "Ja" renders as
                    // "Rauchen (Ausgeblendet)".
                    var qToRender = (cat.IsActive && q.IsActive) ? q : new FormQuestionModel
                    {
                        Id = q.Id,
                        Title = qTitle + " (Ausgeblendet)",
                        QuestionType = q.QuestionType,
                        IsCustom = q.IsCustom,
                        IsCore = q.IsCore,
                        IsActive = true,
                        OptionsList = q.OptionsList
                    };
                    qs.Add((qToRender, ansText));
                }
            }
            // Categories are added even when empty, so that orphaned fields can still be placed
            // into them; empty ones are dropped at output.
            pdfCategories.Add((cat, title, defTitle, qs));
        }

        // orphans keeps first-seen order for output, while orphanQas looks up lists
        // case-insensitively by category title.
        var orphans = new List<string>();
        var orphanQas = new Dictionary<string, List<(FormQuestionModel, string?)>>(StringComparer.OrdinalIgnoreCase);
        
        if (anamnese.GroupedCustomFields != null)
        {
            foreach (var grp in anamnese.GroupedCustomFields)
            {
                string grpCatTitle = WebAnamneseDto.NormalizeTitle(grp.Key);
                // The vitals group is skipped by comparing titles with spaces removed, so
                // "Vitalwerte & Versicherung" also matches.
                if (string.Equals(grpCatTitle.Replace(" ", ""), "Vitalwerte&Versicherung", StringComparison.OrdinalIgnoreCase)) continue;
                
                foreach (var field in grp)
                {
                    var qTitleRaw = WebAnamneseDto.NormalizeTitle(field.Question);
                    // A field is left over only if no question claimed its object and its category
                    // and question key was never marked as handled.
                    if (!matchedCustomFields.Contains(field) && !handledNormalizedQIds.Contains($"{grpCatTitle}|||{qTitleRaw}"))
                    {
                        var ansText = CleanPdfAnswer(field.Answer); 
                        if (!string.IsNullOrWhiteSpace(ansText))
                        {
                            var qObj = new FormQuestionModel { Id = field.QuestionId ?? "", Title = qTitleRaw + " (Gelöscht)", QuestionType = "Freitext", IsCustom = true, IsActive = true };
                            // FindIndex takes the first category in list order that matches by
                            // CategoryId, by normalized title, by id against the group title, or
                            // by normalized default title.
                            int catIdx = pdfCategories.FindIndex(c => 
                                (!string.IsNullOrWhiteSpace(field.CategoryId) && string.Equals(c.Cat.Id, field.CategoryId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                                string.Equals(c.Title, grpCatTitle, StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(c.Cat.Id, grpCatTitle, StringComparison.OrdinalIgnoreCase) ||
                                (!string.IsNullOrEmpty(c.DefTitle) && string.Equals(WebAnamneseDto.NormalizeTitle(c.DefTitle), grpCatTitle, StringComparison.OrdinalIgnoreCase))
                            );
                            
                            if (catIdx >= 0) {
                                pdfCategories[catIdx].Questions.Add((qObj, ansText));
                            } else {
                                // The first field for an unknown group title creates that group's
                                // list and fixes its position in the output.
                                if (!orphanQas.TryGetValue(grpCatTitle, out var arr)) {
                                    arr = new List<(FormQuestionModel, string?)>();
                                    orphanQas[grpCatTitle] = arr;
                                    orphans.Add(grpCatTitle);
                                }
                                arr.Add((qObj, ansText));
                            }
                        }
                    }
                }
            }
        }
        
        // Configured categories keep their original order, and only those with at least one
        // question are emitted.
        foreach (var c in pdfCategories) {
            if (c.Questions.Count > 0) {
                result.Add((c.Title, c.Cat.IsCustom, c.Questions));
            }
        }
        
        foreach (var o in orphans) {
            var arr = orphanQas[o];
            if (arr.Count > 0) {
                // Orphan groups are always flagged custom and get a suffix marking them as a
                // deleted category.
                result.Add((o + " (Gelöschte Kategorie)", true, arr));
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Tries three matching tiers in order and returns the hits of the first tier that finds any:
    /// exact QuestionId, then CategoryId plus a known question title, then any known category title
    /// plus any known question title.
    /// </summary>
    private List<CustomFieldDto> FindMatchingCustomFieldsForPdf(WebAnamneseDto dto, string catId, string catTitle, string? defaultCatTitle, string qId, string qTitle, IReadOnlyList<string>? extraQuestionTitles = null)
    {
        var result = new List<CustomFieldDto>();
        // Without custom fields there is nothing to match, so the caller receives an empty list.
        if (dto.CustomFields == null || dto.CustomFields.Count == 0) return result;

        var normCatTitle = WebAnamneseDto.NormalizeTitle(catTitle);
        var normDefaultCatTitle = WebAnamneseDto.NormalizeTitle(defaultCatTitle);
        var normSavedCatTitle = WebAnamneseDto.NormalizeTitle(GetCategoryNameById(catId));
        var normQTitle = WebAnamneseDto.NormalizeTitle(qTitle);
        
        var allQuestionTitlesForThisQuestion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(normQTitle)) allQuestionTitlesForThisQuestion.Add(normQTitle);
        if (extraQuestionTitles != null) {
            foreach (var t in extraQuestionTitles) {
                var ec = WebAnamneseDto.NormalizeTitle(t);
                if (!string.IsNullOrEmpty(ec)) allQuestionTitlesForThisQuestion.Add(ec);
            }
        }
        
        if (qId == "childhood_birth") {
            allQuestionTitlesForThisQuestion.Add("Wurden Sie gestillt?"); allQuestionTitlesForThisQuestion.Add("Gestillt & Kaiserschnitt?");
        } else if (qId == "childhood_diseases") {
            allQuestionTitlesForThisQuestion.Add("Erkrankungen in der Kindheit"); allQuestionTitlesForThisQuestion.Add("Häufige Erkrankungen in der Kindheit");
        }

        if (!string.IsNullOrWhiteSpace(qId)) {
            foreach (var cf in dto.CustomFields) {
                if (!string.IsNullOrWhiteSpace(cf.QuestionId) && string.Equals(cf.QuestionId.Trim(), qId.Trim(), StringComparison.OrdinalIgnoreCase)) result.Add(cf);
            }
            // An id match wins outright, so title-based matching is never applied to that
            // question.
            if (result.Count > 0) return result;
        }

        if (!string.IsNullOrWhiteSpace(catId)) {
            foreach (var cf in dto.CustomFields) {
                if (!string.IsNullOrWhiteSpace(cf.CategoryId) && string.Equals(cf.CategoryId.Trim(), catId.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    // Within the category, a field also matches under an alternate title, for
                    // example "Wurden Sie gestillt?" for childhood_birth.
                    if (allQuestionTitlesForThisQuestion.Contains(WebAnamneseDto.NormalizeTitle(cf.Question))) {
                        result.Add(cf);
                    }
                }
            }
            if (result.Count > 0) return result; 
        }

        // The category spellings accepted are the id, the current title, the default title and the
        // saved name looked up by id.
        var allCategoryTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(catId)) allCategoryTitles.Add(WebAnamneseDto.NormalizeTitle(catId));
        if (!string.IsNullOrEmpty(normCatTitle)) allCategoryTitles.Add(normCatTitle);
        if (!string.IsNullOrEmpty(normDefaultCatTitle)) allCategoryTitles.Add(normDefaultCatTitle);
        if (!string.IsNullOrEmpty(normSavedCatTitle)) allCategoryTitles.Add(normSavedCatTitle);

        foreach (var field in dto.CustomFields) {
            var normFieldCat = WebAnamneseDto.NormalizeTitle(field.Category);
            var normFieldQ = WebAnamneseDto.NormalizeTitle(field.Question);
            if (allCategoryTitles.Contains(normFieldCat) && allQuestionTitlesForThisQuestion.Contains(normFieldQ)) result.Add(field);
        }
        // May be empty, in which case the question gets no custom field from this method.
        return result;
    }
}
