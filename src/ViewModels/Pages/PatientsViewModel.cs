/*
 * Maps a web anamnesis submission onto the practice's built-in questionnaire and starts an online
 * anamnesis request for the selected patient. GetAnswerText resolves one question. It first reads
 * a structured StatusQuo field chosen by question id, and only if that is blank does it fall back
 * to custom fields returned by FindMatchingCustomFields. That search tries question id, then
 * category id plus title, then category title. GetDefaultCategories builds the fixed categories
 * whose question ids are the keys GetAnswerText switches on, so the two must stay in step.
 * RequestAnamneseAsync runs a chain of guards, including a licence key read by GetPraxisSettings
 * and sandbox mode, before it builds the request link and opens a modal window.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Returns the answer text for one question, or null. The structured answer wins whenever it is
    /// not blank, and custom fields are only consulted after that. Medication and supplement lists
    /// become one bullet line per entry. For example, qId "hauptbeschwerde" with an empty
    /// MainComplaint and a custom field whose QuestionId is "hauptbeschwerde" and whose answer is
    /// "Kopfschmerz" yields "Kopfschmerz". Unknown ids hit the default arm and depend entirely on
    /// custom fields.
    /// </summary>
    private static string? GetAnswerText(
        WebAnamneseDto dto,
        string catId,
        string catTitle,
        string qId,
        string qTitle,
        string? defaultCatTitle = null,
        IReadOnlyList<string>? extraQuestionTitles = null,
        IReadOnlyList<CustomFieldDto>? preMatchedFields = null)
    {
        // Combined questions pick a part by keywords in the question title, compared
        // case-insensitively. A title naming exactly one part's keywords gets that part. A title
        // naming several parts, or none, gets all parts joined. Changing a title can therefore
        // change which part is shown.
        string? fullAnswer = qId switch
        {
            "hauptbeschwerde" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.MainComplaint),
            "nebenbeschwerden" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.SecComplaint),
            "psyche_worries" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Psyche?.Worries),
            "psyche_panic" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Psyche?.Panic),
            "psyche_anxiety" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Psyche?.Anxiety),
            "psyche_nervous" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Psyche?.Nervous),
            "psyche_parents" => JoinNonEmpty(" | ", dto.StatusQuo?.Psyche?.Parents, dto.StatusQuo?.Psyche?.Boundaries),
            "psyche_selfesteem" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Psyche?.SelfEsteem),
            "childhood_birth" => qTitle.IndexOf("Kaiser", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Gestillt", StringComparison.OrdinalIgnoreCase) < 0
                ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Childhood?.Csection)
                : (qTitle.IndexOf("Gestillt", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Kaiser", StringComparison.OrdinalIgnoreCase) < 0
                    ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Childhood?.Breastfed)
                    : JoinNonEmpty(", ", dto.StatusQuo?.Childhood?.Breastfed, dto.StatusQuo?.Childhood?.Csection)),
            "childhood_mobbing" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Childhood?.Mobbing),
            "childhood_diseases" => dto.StatusQuo?.Childhood?.Diseases is { } d ? JoinNonEmpty(", ", d.ToArray()) : null,
            "childhood_trauma" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Childhood?.Trauma),
            "body_joints" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Body?.Joints),
            "body_veins_bladder" => (qTitle.IndexOf("Blase", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Niere", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Venen", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Beine", StringComparison.OrdinalIgnoreCase) < 0
                ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Body?.Bladder)
                : ((qTitle.IndexOf("Venen", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Beine", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Blase", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Niere", StringComparison.OrdinalIgnoreCase) < 0
                    ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Body?.Veins)
                    : JoinNonEmpty(" | ", dto.StatusQuo?.Body?.Veins, dto.StatusQuo?.Body?.Bladder)),
            "gen_weight" => (qTitle.IndexOf("Abnahm", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Verlust", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Zunahme", StringComparison.OrdinalIgnoreCase) < 0
                ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.BodyDetails?.WeightLoss)
                : (qTitle.IndexOf("Zunahme", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Abnahm", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Verlust", StringComparison.OrdinalIgnoreCase) < 0
                    ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.BodyDetails?.WeightGain)
                    : JoinNonEmpty(" | ", dto.StatusQuo?.BodyDetails?.WeightLoss, dto.StatusQuo?.BodyDetails?.WeightGain)),
            "gen_sweat_temp" => qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) < 0
                ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.BodyDetails?.NightSweat)
                : (qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) < 0
                    ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.BodyDetails?.Temp)
                    : (qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) < 0
                        ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.BodyDetails?.Thirst)
                        : JoinNonEmpty(" | ", dto.StatusQuo?.BodyDetails?.NightSweat, dto.StatusQuo?.BodyDetails?.Temp, dto.StatusQuo?.BodyDetails?.Thirst))),
            "gyn_cycle" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Gyn?.Cycle),
            "gyn_pregnancies" => JoinNonEmpty(" / ", dto.StatusQuo?.Gyn?.Pregnancies, dto.StatusQuo?.Gyn?.Births, dto.StatusQuo?.Gyn?.Menopause),
            "family_diseases" => dto.StatusQuo?.Family?.Diseases is { } fd ? JoinNonEmpty(", ", fd.ToArray()) : null,
            "family_details" => JoinNonEmpty(" | ", dto.StatusQuo?.Family?.Mother, dto.StatusQuo?.Family?.Father, dto.StatusQuo?.Family?.Siblings),
            "pets_current" => JoinNonEmpty(", ", dto.StatusQuo?.Pets?.HasCurrent, dto.StatusQuo?.Pets?.CurrentDetails),
            "pets_past" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Pets?.PastPets),
            "diet_type" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Nutrition?.Type),
            "diet_info_allergies" => JoinNonEmpty(" | ", dto.StatusQuo?.Nutrition?.Details, dto.StatusQuo?.Nutrition?.Allergies),
            "diet_water_alcohol" => (qTitle.IndexOf("Trink", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Wasser", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Alkohol", StringComparison.OrdinalIgnoreCase) < 0
                ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Nutrition?.Water)
                : (qTitle.IndexOf("Alkohol", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Trink", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Wasser", StringComparison.OrdinalIgnoreCase) < 0
                    ? NullIfEmptyOrPlaceholder(dto.StatusQuo?.Nutrition?.Alcohol?.Type)
                    : JoinNonEmpty(" | ", dto.StatusQuo?.Nutrition?.Water, dto.StatusQuo?.Nutrition?.Alcohol?.Type)),
            "diet_freq" => JoinNonEmpty(", ", dto.StatusQuo?.Nutrition?.FreqFruit, dto.StatusQuo?.Nutrition?.FreqVeg, dto.StatusQuo?.Nutrition?.FreqMeat),
            "gut_symptoms" => JoinNonEmpty(", ", dto.StatusQuo?.Nutrition?.StoolFreq, dto.StatusQuo?.Nutrition?.StoolType),
            "general_autoimmune" => JoinNonEmpty(" | ", dto.StatusQuo?.Health?.Autoimmune, dto.StatusQuo?.Health?.Screening),
            "sleep_status" => JoinNonEmpty(" | ", dto.StatusQuo?.Health?.SleepQuality is { } sq ? JoinNonEmpty(", ", sq.ToArray()) : null, dto.StatusQuo?.Health?.SleepDetails),
            "general_job" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Lifestyle?.Job),
            "lifestyle_stress" => NullIfEmptyOrPlaceholder(dto.StatusQuo?.Lifestyle?.StressLevel),
            "sport_types" => new System.Func<string?>(() =>
            {
                // This arm is an immediately invoked Func because building the sports answer needs
                // several statements. The parts are the cleaned sport types followed by the
                // free-text "Other" entry.
                var parts = new System.Collections.Generic.List<string>();
                if (dto.StatusQuo?.Lifestyle?.Sports?.Types is { } types)
                {
                    // Each type is cleaned, and a cleaned null becomes "" and is then filtered
                    // out, so placeholder or blank entries leave no empty slots between the
                    // commas.
                    parts.AddRange(types.Select(t => NullIfEmptyOrPlaceholder(t) ?? "").Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                
                // The "Other" entry is cleaned the same way, so a placeholder value is not
                // appended.
                var other = NullIfEmptyOrPlaceholder(dto.StatusQuo?.Lifestyle?.Sports?.Other);
                if (!string.IsNullOrWhiteSpace(other))
                {
                    parts.Add(other!);
                }

                // With types ["Joggen"] and Other "Yoga", this gives "Joggen, Yoga". With no parts
                // at all it is an empty string.
                var result = string.Join(", ", parts);
                var details = JoinNonEmpty(" | ", dto.StatusQuo?.Lifestyle?.Sports?.Freq, dto.StatusQuo?.Lifestyle?.Sports?.Duration);
                
                // Frequency and duration are appended in parentheses on a new line only when
                // JoinNonEmpty returned something non-blank.
                if (!string.IsNullOrWhiteSpace(details))
                {
                    // If there were no sport parts, the result starts with the newline, for
                    // example "\n(2x)". The Trim on the return removes it, giving "(2x)".
                    result += $"\n({details})";
                }

                // An empty result means neither sports nor details were given, so null is returned
                // and the custom-field fallback can still run.
                return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
            })(),
            "meds_list" => dto.StatusQuo?.Current?.Meds is { } meds && meds.Any()
                ? string.Join("\n", meds.Select(m => $"• {m.Name} ({m.Dose}) | Von {m.From} bis {m.To}"))
                : null,
            "supps_list" => dto.StatusQuo?.Current?.Supps is { } supps && supps.Any()
                ? string.Join("\n", supps.Select(s => $"• {s.Name} ({s.Dose})"))
                : null,
            _ => null
        };

        // A whitespace-only structured answer counts as missing, so custom fields get their
        // chance.
        if (!string.IsNullOrWhiteSpace(fullAnswer))
        {
            return fullAnswer;
        }

        // A caller can pass preMatchedFields to skip the search. Because of the ?? operator, a
        // non-null but empty list suppresses the search entirely and leads to null.
        foreach (var cf in preMatchedFields ?? FindMatchingCustomFields(dto, catId, catTitle, defaultCatTitle, qId, qTitle, extraQuestionTitles))
        {
            // Matches are tried in list order. The first one whose cleaned answer is not blank
            // wins, and placeholder answers are skipped in favour of later matches.
            var clean = NullIfEmptyOrPlaceholder(cf.Answer);
            if (!string.IsNullOrWhiteSpace(clean))
            {
                return clean;
            }
        }

        // Reached only when there is no structured answer and no matched custom field has a usable
        // answer.
        return null;
    }

    /// <summary>
    /// Returns the custom fields that belong to one question, never null. The three stages are
    /// exclusive: the first stage that finds anything returns at once, so later stages never add to
    /// its results. An absent or empty CustomFields list gives an empty result.
    /// </summary>
    private static List<CustomFieldDto> FindMatchingCustomFields(
        WebAnamneseDto dto,
        string catId,
        string catTitle,
        string? defaultCatTitle,
        string qId,
        string qTitle,
        IReadOnlyList<string>? extraQuestionTitles = null)
    {
        var matched = new List<CustomFieldDto>();
        if (dto.CustomFields == null || dto.CustomFields.Count == 0)
        {
            return matched;
        }

        // Category and question titles are normalized with the same NormalizeTitle that is applied
        // to each custom field's Question and Category, so both sides compare in the same form.
        var expectedCatTitle = WebAnamneseDto.NormalizeTitle(catTitle);
        var defaultTitle = WebAnamneseDto.NormalizeTitle(defaultCatTitle);
        var normalizedQTitle = WebAnamneseDto.NormalizeTitle(qTitle);

        // The set ignores case, so extra titles that differ only in case collapse into one entry.
        var candidateTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty normalized title is never added, so a custom field whose question normalizes to
        // empty cannot match through it.
        if (!string.IsNullOrEmpty(normalizedQTitle))
        {
            candidateTitles.Add(normalizedQTitle);
        }

        if (extraQuestionTitles != null)
        {
            foreach (var extra in extraQuestionTitles)
            {
                // Extra titles go through the same normalization as the main title before being
                // added.
                var normalized = WebAnamneseDto.NormalizeTitle(extra);
                if (!string.IsNullOrEmpty(normalized))
                {
                    candidateTitles.Add(normalized);
                }
            }
        }

        // For these two ids, fixed alternative titles are also accepted, so custom fields stored
        // under either wording still match in stages 2 and 3.
        if (qId == "childhood_birth")
        {
            candidateTitles.Add("Wurden Sie gestillt?");
            candidateTitles.Add("Gestillt & Kaiserschnitt?");
        }
        else if (qId == "childhood_diseases")
        {
            candidateTitles.Add("Erkrankungen in der Kindheit");
            candidateTitles.Add("Häufige Erkrankungen in der Kindheit");
        }

        // 1. Check by explicit QuestionId first (most reliable, immune to title changes)
        if (!string.IsNullOrWhiteSpace(qId))
        {
            foreach (var cf in dto.CustomFields)
            {
                // Both ids are trimmed and compared ignoring case, so " Hauptbeschwerde " matches
                // "hauptbeschwerde".
                if (!string.IsNullOrWhiteSpace(cf.QuestionId) 
                    && string.Equals(cf.QuestionId.Trim(), qId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    matched.Add(cf);
                }
            }
            // Returning here skips the title-based stages even if other fields would match by
            // title.
            if (matched.Count > 0)
            {
                return matched;
            }
        }

        // 2. Check by explicit CategoryId + Question title
        if (!string.IsNullOrWhiteSpace(catId))
        {
            foreach (var cf in dto.CustomFields)
            {
                // Both the category id and one of the candidate titles must match. Matching the
                // category alone is not enough.
                if (!string.IsNullOrWhiteSpace(cf.CategoryId)
                    && string.Equals(cf.CategoryId.Trim(), catId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && candidateTitles.Contains(WebAnamneseDto.NormalizeTitle(cf.Question)))
                {
                    matched.Add(cf);
                }
            }
            // As in stage 1, any hit here ends the search before the category-title stage.
            if (matched.Count > 0)
            {
                return matched;
            }
        }

        // 3. Check by normalized category title (fallback)
        foreach (var cf in dto.CustomFields)
        {
            // A custom field with a blank category is treated as category "Zusätzliche Angaben".
            // It can therefore match only when that literal equals the category id or one of the
            // normalized titles.
            var cfCat = string.IsNullOrWhiteSpace(cf.Category) ? "Zusätzliche Angaben" : WebAnamneseDto.NormalizeTitle(cf.Category);
            // The category matches if it equals the category id, the expected category title or
            // the default title, ignoring case. Empty comparison values are skipped, so a blank
            // catTitle cannot match anything here.
            bool catMatches =
                (!string.IsNullOrEmpty(catId) && string.Equals(cfCat, catId.Trim(), StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(expectedCatTitle) && string.Equals(cfCat, expectedCatTitle, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(defaultTitle) && string.Equals(cfCat, defaultTitle, StringComparison.OrdinalIgnoreCase));
            // A matching category still needs a matching question title before the field is added.
            if (catMatches && candidateTitles.Contains(WebAnamneseDto.NormalizeTitle(cf.Question)))
            {
                matched.Add(cf);
            }
        }

        // The stage 3 result is returned even when it is empty, and GetAnswerText then yields
        // null.
        return matched;
    }

    /// <summary>
    /// Builds a fresh list of eleven built-in categories on every call, so callers can change the
    /// result without affecting other calls. The question ids here are the keys of GetAnswerText's
    /// switch, and renaming one drops its structured answer. The titles matter too, because some
    /// switch arms choose parts by keywords in the title and custom-field matching compares titles.
    /// </summary>
    private static List<FormCategoryModel> GetDefaultCategories()
    {
        var defs = new List<FormCategoryModel>();

        var c1 = new FormCategoryModel { Id = "beschwerden", Title = "Aktuelle Beschwerden", IsCustom = false };
        // The Freitext type is used for most questions, including those whose answers are
        // assembled from several structured fields.
        c1.Questions.Add(new FormQuestionModel { Id = "hauptbeschwerde", Title = "Hauptbeschwerde (Warum sind Sie heute hier?)", QuestionType = "Freitext", IsCustom = false });
        c1.Questions.Add(new FormQuestionModel { Id = "nebenbeschwerden", Title = "Nebenbeschwerden / Weitere Symptome", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c1);

        var c2 = new FormCategoryModel { Id = "psyche", Title = "Psychische Verfassung & Ängste", IsCustom = false };
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_worries", Title = "Haben Sie Sorgen?", QuestionType = "Freitext", IsCustom = false });
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_panic", Title = "Haben Sie Panikattacken?", QuestionType = "Freitext", IsCustom = false });
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_anxiety", Title = "Haben Sie Ängste?", QuestionType = "Freitext", IsCustom = false });
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_nervous", Title = "Sind Sie nervös?", QuestionType = "Freitext", IsCustom = false });
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_parents", Title = "Beziehung zu Eltern & Grenzen", QuestionType = "Freitext", IsCustom = false });
        c2.Questions.Add(new FormQuestionModel { Id = "psyche_selfesteem", Title = "Selbstwertgefühl", QuestionType = "Skala (1-10)", IsCustom = false });
        defs.Add(c2);

        var c3 = new FormCategoryModel { Id = "childhood", Title = "Kindheit & Entwicklung", IsCustom = false };
        // This title contains both "Kaiser" and "Gestillt", so GetAnswerText joins the breastfed
        // and C-section answers. It also equals one of the alternative titles added for
        // childhood_birth.
        var qb = new FormQuestionModel { Id = "childhood_birth", Title = "Gestillt & Kaiserschnitt?", QuestionType = "Dropdown", IsCustom = false };
        qb.OptionsList = new ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Ja" }, new FormOptionItem { Value = "Nein" }, new FormOptionItem { Value = "Weiß nicht" } };
        c3.Questions.Add(qb);

        var qc = new FormQuestionModel { Id = "childhood_mobbing", Title = "Mobbing Erfahrung?", QuestionType = "Dropdown", IsCustom = false };
        qc.OptionsList = new ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Nein" }, new FormOptionItem { Value = "Ja, in der Schule" }, new FormOptionItem { Value = "Ja, in der Familie" }, new FormOptionItem { Value = "Ja, Beides" } };
        c3.Questions.Add(qc);

        // This title is identical to one of the alternative titles that FindMatchingCustomFields
        // adds for childhood_diseases.
        var qd = new FormQuestionModel { Id = "childhood_diseases", Title = "Häufige Erkrankungen in der Kindheit", QuestionType = "Multiple Choice", IsCustom = false };
        qd.OptionsList = new ObservableCollection<FormOptionItem>
        {
            new FormOptionItem { Value = "Mandelentzündungen" },
            new FormOptionItem { Value = "Blinddarmentzündung" },
            new FormOptionItem { Value = "Neurodermitis" },
            new FormOptionItem { Value = "Milchschorf" },
            new FormOptionItem { Value = "Polypen" },
            new FormOptionItem { Value = "Mittelohrentzündung" }
        };
        c3.Questions.Add(qd);
        c3.Questions.Add(new FormQuestionModel { Id = "childhood_trauma", Title = "Einschneidende Erlebnisse", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c3);

        var c4 = new FormCategoryModel { Id = "body", Title = "Körper & Schmerz", IsCustom = false };
        c4.Questions.Add(new FormQuestionModel { Id = "body_joints", Title = "Gelenkschmerzen?", QuestionType = "Freitext", IsCustom = false });
        // This title contains "Venen", "Blase" and "Niere", so the veins and bladder answers are
        // joined rather than one of them being picked.
        c4.Questions.Add(new FormQuestionModel { Id = "body_veins_bladder", Title = "Venenprobleme & Blase/Nieren", QuestionType = "Freitext", IsCustom = false });
        // "Gewichtsverlust" contains "Verlust" and the title also contains "Zunahme", so both
        // weight answers are joined.
        c4.Questions.Add(new FormQuestionModel { Id = "gen_weight", Title = "Allg: Gewichtsverlust / Zunahme", QuestionType = "Freitext", IsCustom = false });
        
        // "Nachtschweiß" contains "Schweiß", and "Temp" and "Durst" also occur in the title, so
        // all three answers are joined.
        var qGen2 = new FormQuestionModel { Id = "gen_sweat_temp", Title = "Allg: Nachtschweiß, Temperatur & Durst", QuestionType = "Multiple Choice", IsCustom = false };
        qGen2.OptionsList = new ObservableCollection<FormOptionItem>
        {
            new FormOptionItem { Value = "Nachtschweiß" },
            new FormOptionItem { Value = "Erhöhte Temperatur" },
            new FormOptionItem { Value = "Auffallend viel Durst" }
        };
        c4.Questions.Add(qGen2);
        
        defs.Add(c4);

        var c5 = new FormCategoryModel { Id = "gyn", Title = "Gynäkologische Anamnese", IsCustom = false };
        c5.Questions.Add(new FormQuestionModel { Id = "gyn_cycle", Title = "Zyklus & Verhütung", QuestionType = "Freitext", IsCustom = false });
        c5.Questions.Add(new FormQuestionModel { Id = "gyn_pregnancies", Title = "Schwangerschaften, Geburten & Wechseljahre", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c5);

        var c6 = new FormCategoryModel { Id = "family", Title = "Familienanamnese", IsCustom = false };
        
        var qf1 = new FormQuestionModel { Id = "family_diseases", Title = "Häufige Erkrankungen in der Familie", QuestionType = "Multiple Choice", IsCustom = false };
        qf1.OptionsList = new ObservableCollection<FormOptionItem>
        {
            new FormOptionItem { Value = "Diabetes" }, new FormOptionItem { Value = "Bluthochdruck" },
            new FormOptionItem { Value = "Herzinfarkt/Schlaganfall" }, new FormOptionItem { Value = "Krebs" },
            new FormOptionItem { Value = "Rheuma/Gicht" }, new FormOptionItem { Value = "Psychische Erkrankungen" },
            new FormOptionItem { Value = "Allergien/Asthma" }, new FormOptionItem { Value = "Schilddrüse" }
        };
        c6.Questions.Add(qf1);
        
        c6.Questions.Add(new FormQuestionModel { Id = "family_details", Title = "Details (Mutter, Vater, Geschwister)", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c6);

        var c66 = new FormCategoryModel { Id = "pets", Title = "Haustiere & Umfeld", IsCustom = false };
        c66.Questions.Add(new FormQuestionModel { Id = "pets_current", Title = "Aktuelle Haustiere & Entwurmung", QuestionType = "Freitext", IsCustom = false });
        c66.Questions.Add(new FormQuestionModel { Id = "pets_past", Title = "Haustiere in der Vergangenheit", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c66);

        var c7 = new FormCategoryModel { Id = "nutrition", Title = "Ernährung & Verdauung", IsCustom = false };
        c7.Questions.Add(new FormQuestionModel { Id = "diet_type", Title = "Ernährungsform & Hunger", QuestionType = "Freitext", IsCustom = false });
        c7.Questions.Add(new FormQuestionModel { Id = "diet_info_allergies", Title = "Details zur Ernährung & Allergien", QuestionType = "Freitext", IsCustom = false });
        // The title names both "Trink" and "Alkohol", so water and alcohol answers are joined.
        c7.Questions.Add(new FormQuestionModel { Id = "diet_water_alcohol", Title = "Trinkverhalten & Alkoholkonsum", QuestionType = "Freitext", IsCustom = false });
        c7.Questions.Add(new FormQuestionModel { Id = "diet_freq", Title = "Lebensmittel-Häufigkeiten", QuestionType = "Freitext", IsCustom = false });
        c7.Questions.Add(new FormQuestionModel { Id = "gut_symptoms", Title = "Verdauungsbeschwerden & Stuhlgang", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c7);

        var c8 = new FormCategoryModel { Id = "health", Title = "Gesundheit & Schlaf", IsCustom = false };
        c8.Questions.Add(new FormQuestionModel { Id = "general_autoimmune", Title = "Autoimmunerkrankungen & Spiegelung", QuestionType = "Freitext", IsCustom = false });
        c8.Questions.Add(new FormQuestionModel { Id = "sleep_status", Title = "Schlaf & Erholung", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c8);

        var c9 = new FormCategoryModel { Id = "meds", Title = "Aktuelle Medikation", IsCustom = false };
        // The answer for this id is built from the medication entries as one bullet line each,
        // with dose and from/to range.
        c9.Questions.Add(new FormQuestionModel { Id = "meds_list", Title = "Tabelle: Medikamente (vom Arzt)", QuestionType = "Freitext", IsCustom = false });
        c9.Questions.Add(new FormQuestionModel { Id = "supps_list", Title = "Tabelle: Nahrungsergänzungsmittel", QuestionType = "Freitext", IsCustom = false });
        defs.Add(c9);

        var c10 = new FormCategoryModel { Id = "lifestyle", Title = "Lebensstil & Belastung", IsCustom = false };
        c10.Questions.Add(new FormQuestionModel { Id = "general_job", Title = "Beruf / Tätigkeit", QuestionType = "Freitext", IsCustom = false });
        c10.Questions.Add(new FormQuestionModel { Id = "sport_types", Title = "Sport & Bewegung", QuestionType = "Freitext", IsCustom = false });
        c10.Questions.Add(new FormQuestionModel { Id = "lifestyle_stress", Title = "Aktuelles Stress-Level", QuestionType = "Skala (1-10)", IsCustom = false });
        defs.Add(c10);

        return defs;
    }

    /// <summary>
    /// Reads the settings JSON from the roaming application-data folder and returns its Praxis
    /// section. A missing file, a read or parse failure, a null root or a null Praxis section all
    /// give a new default PracticeSettingsModel, so callers never get null. The file is read again
    /// on every call, so saved settings take effect on the next request.
    /// </summary>
    private static PracticeSettingsModel GetPraxisSettings()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
        if (File.Exists(path))
        {
            try
            {
                var txt = File.ReadAllText(path);
                // Default serializer options are used, so JSON property names must match the
                // model's property names exactly, including case.
                var root = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(txt);
                return root?.Praxis ?? new PracticeSettingsModel();
            }
            catch { }
        }
        return new PracticeSettingsModel();
    }

    /// <summary>
    /// The toolkit attribute generates a RequestAnamneseCommand property bound to this method.
    /// </summary>
    [RelayCommand]
    private async Task RequestAnamneseAsync()
    {
        // If saving is not allowed, the method returns silently without showing a message here.
        if (!CanSaveData())
        {
            return;
        }

        // A patient is needed because the link carries its id and name.
        if (SelectedPatient == null) return;

        PracticeSettingsModel praxis = GetPraxisSettings();
        // The link id is derived from the licence key, so without a key no request can be made and
        // the user is told to set one up.
        if (string.IsNullOrWhiteSpace(praxis.LicenseKey))
        {
            AppDialog.Show("Bitte richte zuerst deine Lizenz in den Einstellungen ein.", "Hinweis");
            return;
        }

        // In sandbox mode the request is refused, because answers would arrive in the real
        // practice inbox.
        if (_databaseService.IsSandboxMode)
        {
            AppDialog.Show("Im Sandbox-Modus können keine Online-Anamnesen verschickt werden, da die Antworten im echten Praxis-Eingang landen würden.", "Sandbox");
            return;
        }

        // Lokale Fragebogen-Konfiguration sicher speichern, bevor Link generiert wird!
        if (App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.Pages.AnamneseInboxViewModel)) is PraxismanagerV2.ViewModels.Pages.AnamneseInboxViewModel vm)
        {
            // The inbox view model is resolved from App.Services. If it is not registered or the
            // services are null, this step is skipped. Otherwise the handler runs only when there
            // are unsaved changes.
            if (vm.HasUnsavedConfigChanges)
            {
                // This call is awaited, so the link is built only after the pending questionnaire
                // changes have been handled.
                await vm.EnsureUnsavedConfigHandledAsync();
            }
        }

        // Trim removes the stray space when one name part is empty. For example, an empty Vorname
        // and Nachname "Meier" give "Meier".
        var pName = $"{SelectedPatient.Vorname} {SelectedPatient.Nachname}".Trim();
        // The patient name is URI-escaped because it may contain spaces or umlauts. The link id
        // from GetAnamneseLinkIdCached is inserted as it is, as the first query part.
        var url = $"https://forms.healthpractice.example/anamnese/anamnese.php?{PraxismanagerV2.Core.Models.AppLicenseManager.GetAnamneseLinkIdCached(praxis.LicenseKey)}&pid={SelectedPatient.Id}&pname={Uri.EscapeDataString(pName)}";

        // The window receives the patient and the finished link.
        AnamneseRequestWindow win = new(SelectedPatient, url);
        // ShowDialog blocks until the window is closed, and the command finishes after that.
        win.ShowDialog();
    }


}
