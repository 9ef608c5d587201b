/*
 * Builds answer text for a PDF of a web anamnesis form, supplies the built-in form layout those
 * answers belong to, and writes the business report PDF to disk. GetAnswerText resolves one
 * question in three stages. It first picks a field of the submitted DTO by question id, then falls
 * back to matching custom-field answers, and for non-custom questions finally searches the
 * question title for keywords. GetDefaultCategories returns a fresh list of built-in categories
 * and questions. Their ids are the keys of GetAnswerText's switch, and their titles are what its
 * title tests and keyword fallback see. GetCategoryNameById maps those same category ids to their
 * display titles.
 */
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Returns the first non-blank answer found, in a fixed order. It tries the id switch
        /// first, then each custom field from preMatchedFields or FindMatchingCustomFieldsForPdf.
        /// For built-in questions only, it then runs the lowercase title keyword chain, and returns
        /// null if every stage comes up empty. qTitle must not be null when the switch reaches a
        /// title test or the keyword chain is reached, because IndexOf and ToLower are called on it
        /// directly.
        /// </summary>
        private string GetAnswerText(WebAnamneseDto dto, string catId, string qId, string qTitle, string catTitle = "", bool isCustom = false, string? defaultCatTitle = null, IReadOnlyList<string>? extraQuestionTitles = null, IReadOnlyList<CustomFieldDto>? preMatchedFields = null)
        {
            // Holds the switch result. It stays null for any id without a case, such as meds_list,
            // supps_list or sport_types, so those questions can only be answered by custom fields
            // or title keywords.
            string A = null;

            switch (qId)
            {
                case "hauptbeschwerde": A = CleanPdfAnswer(dto.StatusQuo?.MainComplaint); break;
                case "nebenbeschwerden": A = CleanPdfAnswer(dto.StatusQuo?.SecComplaint); break;

                case "psyche_worries": A = CleanPdfAnswer(dto.StatusQuo?.Psyche?.Worries); break;
                case "psyche_panic": A = CleanPdfAnswer(dto.StatusQuo?.Psyche?.Panic); break;
                case "psyche_anxiety": A = CleanPdfAnswer(dto.StatusQuo?.Psyche?.Anxiety); break;
                case "psyche_nervous": A = CleanPdfAnswer(dto.StatusQuo?.Psyche?.Nervous); break;
                // Joins the parents and boundaries answers with " | ", which matches the default
                // title "Beziehung zu Eltern & Grenzen" covering both topics in one question.
                case "psyche_parents": A = JoinValues(" | ", dto.StatusQuo?.Psyche?.Parents, dto.StatusQuo?.Psyche?.Boundaries); break;
                case "psyche_selfesteem": A = CleanPdfAnswer(dto.StatusQuo?.Psyche?.SelfEsteem); break;

                case "childhood_birth":
                    // Picks a single value only when the title names exactly one of the two
                    // topics. The default title "Wurden Sie gestillt?" contains "Gestillt" but not
                    // "Kaiser", so it yields Breastfed alone. A title naming both, or neither,
                    // yields Breastfed and Csection joined with ", ".
                    if (qTitle.IndexOf("Kaiser", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Gestillt", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Childhood?.Csection);
                    else if (qTitle.IndexOf("Gestillt", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Kaiser", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Childhood?.Breastfed);
                    else
                        A = JoinValues(", ", dto.StatusQuo?.Childhood?.Breastfed, dto.StatusQuo?.Childhood?.Csection);
                    break;
                case "childhood_mobbing": A = CleanPdfAnswer(dto.StatusQuo?.Childhood?.Mobbing); break;
                // The disease selections are a collection, so the null check guards the ToArray
                // call. A present list is passed element by element to JoinValues with ", ", while
                // a missing list gives null and lets the later stages run.
                case "childhood_diseases": A = dto.StatusQuo?.Childhood?.Diseases != null ? JoinValues(", ", dto.StatusQuo.Childhood.Diseases.ToArray()) : null; break;
                case "childhood_trauma": A = CleanPdfAnswer(dto.StatusQuo?.Childhood?.Trauma); break;

                case "body_joints": A = CleanPdfAnswer(dto.StatusQuo?.Body?.Joints); break;
                // A branch is taken only when the title matches its keywords and none of the other
                // branch's. A title matching keywords from several branches, or none, gets the
                // joined value.
                case "body_veins_bladder":
                    // With the default title "Venenprobleme & Blase/Nieren", both the Venen and
                    // the Blase/Niere keywords are present, so neither single branch applies and
                    // the result is Veins and Bladder joined with " | ".
                    if ((qTitle.IndexOf("Blase", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Niere", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Venen", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Beine", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Body?.Bladder);
                    else if ((qTitle.IndexOf("Venen", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Beine", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Blase", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Niere", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Body?.Veins);
                    else
                        A = JoinValues(" | ", dto.StatusQuo?.Body?.Veins, dto.StatusQuo?.Body?.Bladder);
                    break;
                // Same rule as above: a title naming both "Abnahm"/"Verlust" and "Zunahme", or
                // neither, gets the joined value.
                case "gen_weight":
                    // The default title "Allg: Gewichtsverlust / Zunahme" contains both "Verlust"
                    // and "Zunahme", so it reaches the else branch and joins WeightLoss and
                    // WeightGain.
                    if ((qTitle.IndexOf("Abnahm", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Verlust", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Zunahme", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.WeightLoss);
                    else if (qTitle.IndexOf("Zunahme", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Abnahm", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Verlust", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.WeightGain);
                    else
                        A = JoinValues(" | ", dto.StatusQuo?.BodyDetails?.WeightLoss, dto.StatusQuo?.BodyDetails?.WeightGain);
                    break;
                // A title naming exactly one of sweat, temperature or thirst gets that answer.
                // Any other title gets all three joined.
                case "gen_sweat_temp":
                    // The default title "Allg: Nachtschweiß, Temperatur & Durst" names all three
                    // keywords, so it falls to the else branch and joins NightSweat, Temp and
                    // Thirst in that order.
                    if (qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.NightSweat);
                    else if (qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.Temp);
                    else if (qTitle.IndexOf("Durst", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Schweiß", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.Thirst);
                    else
                        A = JoinValues(" | ", dto.StatusQuo?.BodyDetails?.NightSweat, dto.StatusQuo?.BodyDetails?.Temp, dto.StatusQuo?.BodyDetails?.Thirst);
                    break;

                case "gyn_cycle": A = CleanPdfAnswer(dto.StatusQuo?.Gyn?.Cycle); break;
                // Joins pregnancies, births and menopause with " / ", following the three topics
                // in the default title "Schwangerschaften, Geburten & Wechseljahre".
                case "gyn_pregnancies": A = JoinValues(" / ", dto.StatusQuo?.Gyn?.Pregnancies, dto.StatusQuo?.Gyn?.Births, dto.StatusQuo?.Gyn?.Menopause); break;

                // Same null guard as the childhood disease list. A family that has no disease list
                // gives null here instead of an empty join.
                case "family_diseases": A = dto.StatusQuo?.Family?.Diseases != null ? JoinValues(", ", dto.StatusQuo.Family.Diseases.ToArray()) : null; break;
                case "family_details": A = JoinValues(" | ", dto.StatusQuo?.Family?.Mother, dto.StatusQuo?.Family?.Father, dto.StatusQuo?.Family?.Siblings); break;

                // Joins HasCurrent and CurrentDetails. Dewormed is not read in this case and is
                // reached only through the "entwurmt" title keyword further down.
                case "pets_current": A = JoinValues(", ", dto.StatusQuo?.Pets?.HasCurrent, dto.StatusQuo?.Pets?.CurrentDetails); break;
                case "pets_past": A = CleanPdfAnswer(dto.StatusQuo?.Pets?.PastPets); break;

                case "diet_type": A = CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Type); break;
                case "diet_info_allergies": A = JoinValues(" | ", dto.StatusQuo?.Nutrition?.Details, dto.StatusQuo?.Nutrition?.Allergies); break;
                // A title naming both water keywords and "Alkohol", or neither, gets the joined
                // value. Only the alcohol type is read here, while the
                // title fallback further down also joins amount and frequency.
                case "diet_water_alcohol":
                    // The default title "Trinkverhalten & Alkoholkonsum" contains both "Trink" and
                    // "Alkohol", so it gets Water and the alcohol type joined.
                    if ((qTitle.IndexOf("Trink", StringComparison.OrdinalIgnoreCase) >= 0 || qTitle.IndexOf("Wasser", StringComparison.OrdinalIgnoreCase) >= 0) && qTitle.IndexOf("Alkohol", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Water);
                    else if (qTitle.IndexOf("Alkohol", StringComparison.OrdinalIgnoreCase) >= 0 && qTitle.IndexOf("Trink", StringComparison.OrdinalIgnoreCase) < 0 && qTitle.IndexOf("Wasser", StringComparison.OrdinalIgnoreCase) < 0)
                        A = CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Alcohol?.Type);
                    else
                        A = JoinValues(" | ", dto.StatusQuo?.Nutrition?.Water, dto.StatusQuo?.Nutrition?.Alcohol?.Type);
                    break;
                // Joins the three frequency answers with ", " in fruit, vegetable, meat order.
                case "diet_freq": A = JoinValues(", ", dto.StatusQuo?.Nutrition?.FreqFruit, dto.StatusQuo?.Nutrition?.FreqVeg, dto.StatusQuo?.Nutrition?.FreqMeat); break;
                case "gut_symptoms": A = JoinValues(", ", dto.StatusQuo?.Nutrition?.StoolFreq, dto.StatusQuo?.Nutrition?.StoolType); break;

                case "general_autoimmune": A = JoinValues(" | ", dto.StatusQuo?.Health?.Autoimmune, dto.StatusQuo?.Health?.Screening); break;

                // Builds the answer in two levels. The sleep quality selections are first joined
                // with ", ", and that text is then joined with SleepDetails using " | ". A missing
                // SleepQuality list passes null as the first piece.
                case "sleep_status": A = JoinValues(" | ", dto.StatusQuo?.Health?.SleepQuality != null ? JoinValues(", ", dto.StatusQuo.Health.SleepQuality.ToArray()) : null, dto.StatusQuo?.Health?.SleepDetails); break;
                case "general_job": A = CleanPdfAnswer(dto.StatusQuo?.Lifestyle?.Job); break;
                case "lifestyle_stress": A = CleanPdfAnswer(dto.StatusQuo?.Lifestyle?.StressLevel); break;
            }

            // A whitespace-only answer counts as missing. A blank built-in field therefore does
            // not stop a custom-field answer from being used.
            if (!string.IsNullOrWhiteSpace(A)) return A;

            // The ?? applies only to a null preMatchedFields. An empty but non-null list skips the
            // FindMatchingCustomFieldsForPdf search entirely, so no custom field can supply the
            // answer. Fields are tried in list order, and the first one whose cleaned answer is
            // non-blank wins.
            foreach (var field in preMatchedFields ?? FindMatchingCustomFieldsForPdf(dto, catId, catTitle, defaultCatTitle, qId, qTitle, extraQuestionTitles))
            {
                var customMatch = CleanPdfAnswer(field.Answer);
                if (!string.IsNullOrWhiteSpace(customMatch)) return customMatch;
            }

            // Custom questions stop here with null. A custom title that happens to contain a
            // built-in keyword, for example "stress", is therefore not filled from the built-in
            // DTO fields.
            if (isCustom) return null;

            // ToLower uses the current culture, and every keyword below is written in lowercase,
            // including umlauts such as "ängst" and "nervös". New keywords must also be lowercase
            // or they never match.
            var qTitleLower = qTitle.ToLower();
            // The checks run top to bottom and the first keyword found decides the answer. Moving
            // a line changes which field a title that contains several keywords receives.
            if (qTitleLower.Contains("gestillt")) return CleanPdfAnswer(dto.StatusQuo?.Childhood?.Breastfed);
            if (qTitleLower.Contains("kaiserschnitt")) return CleanPdfAnswer(dto.StatusQuo?.Childhood?.Csection);
            if (qTitleLower.Contains("mobbing")) return CleanPdfAnswer(dto.StatusQuo?.Childhood?.Mobbing);
            // Any one of the four childhood disease keywords returns the whole disease list joined
            // with ", ", or null when the list is missing.
            if (qTitleLower.Contains("mandel") || qTitleLower.Contains("polypen") || qTitleLower.Contains("kinderkrankheiten") || qTitleLower.Contains("erkrankungen in der kindheit")) return dto.StatusQuo?.Childhood?.Diseases != null ? JoinValues(", ", dto.StatusQuo.Childhood.Diseases.ToArray()) : null;
            if (qTitleLower.Contains("sorgen")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Worries);
            if (qTitleLower.Contains("panik")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Panic);
            if (qTitleLower.Contains("ängst") || qTitleLower.Contains("angst")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Anxiety);
            if (qTitleLower.Contains("nervös") || qTitleLower.Contains("unruhe")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Nervous);
            if (qTitleLower.Contains("eltern")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Parents);
            if (qTitleLower.Contains("grenzen")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.Boundaries);
            if (qTitleLower.Contains("selbstwert")) return CleanPdfAnswer(dto.StatusQuo?.Psyche?.SelfEsteem);
            if (qTitleLower.Contains("gelenk") || qTitleLower.Contains("schmerz")) return CleanPdfAnswer(dto.StatusQuo?.Body?.Joints);
            if (qTitleLower.Contains("venen") || qTitleLower.Contains("bein")) return CleanPdfAnswer(dto.StatusQuo?.Body?.Veins);
            if (qTitleLower.Contains("blase") || qTitleLower.Contains("niere")) return CleanPdfAnswer(dto.StatusQuo?.Body?.Bladder);
            // Requires both words. A title with "gewicht" alone matches neither of these two lines
            // and continues down the chain.
            if (qTitleLower.Contains("gewicht") && qTitleLower.Contains("abnahm")) return CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.WeightLoss);
            if (qTitleLower.Contains("gewicht") && qTitleLower.Contains("zunahm")) return CleanPdfAnswer(dto.StatusQuo?.BodyDetails?.WeightGain);
            // Any of these three keywords returns all five body detail values joined with " | ":
            // weight loss, weight gain, temperature, night sweat and thirst.
            if (qTitleLower.Contains("fieber") || qTitleLower.Contains("temperatur") || qTitleLower.Contains("stoffwechsel")) return JoinValues(" | ", dto.StatusQuo?.BodyDetails?.WeightLoss, dto.StatusQuo?.BodyDetails?.WeightGain, dto.StatusQuo?.BodyDetails?.Temp, dto.StatusQuo?.BodyDetails?.NightSweat, dto.StatusQuo?.BodyDetails?.Thirst);
            if (qTitleLower.Contains("zyklus") || qTitleLower.Contains("periode")) return CleanPdfAnswer(dto.StatusQuo?.Gyn?.Cycle);
            if (qTitleLower.Contains("verhütung") || qTitleLower.Contains("pille")) return CleanPdfAnswer(dto.StatusQuo?.Gyn?.Contraception);
            if (qTitleLower.Contains("pms") || qTitleLower.Contains("regelschmerz")) return CleanPdfAnswer(dto.StatusQuo?.Gyn?.Pms);
            if (qTitleLower.Contains("kinderwunsch")) return CleanPdfAnswer(dto.StatusQuo?.Gyn?.Kinderwunsch);
            // Returns pregnancies and births joined with " / ". Menopause is left out here and has
            // its own "wechseljahre" check on the next line.
            if (qTitleLower.Contains("schwangerschaft") || qTitleLower.Contains("geburt")) return JoinValues(" / ", dto.StatusQuo?.Gyn?.Pregnancies, dto.StatusQuo?.Gyn?.Births);
            if (qTitleLower.Contains("wechseljahre")) return CleanPdfAnswer(dto.StatusQuo?.Gyn?.Menopause);
            // Has to stay above the next check, which also matches "familie". The title "Häufige
            // Erkrankungen in der Familie" lowercases to text containing both "familie" and
            // "erkrankung", so it gets the disease list and not the mother, father and sibling
            // details.
            if (qTitleLower.Contains("familie") && qTitleLower.Contains("erkrankung")) return dto.StatusQuo?.Family?.Diseases != null ? JoinValues(", ", dto.StatusQuo.Family.Diseases.ToArray()) : null;
            if (qTitleLower.Contains("mutter") || qTitleLower.Contains("mütterlich") || qTitleLower.Contains("vater") || qTitleLower.Contains("geschwister") || qTitleLower.Contains("familie")) return JoinValues(" | ", dto.StatusQuo?.Family?.Mother, dto.StatusQuo?.Family?.Father, dto.StatusQuo?.Family?.Siblings);
            // The two pet checks each pair "haustier" with a time word. A title containing
            // "haustier" with neither "aktuell" nor "vergangenheit" matches neither check, unless
            // "entwurmt" catches it.
            if (qTitleLower.Contains("haustier") && qTitleLower.Contains("aktuell")) return CleanPdfAnswer(dto.StatusQuo?.Pets?.HasCurrent);
            if (qTitleLower.Contains("entwurmt")) return CleanPdfAnswer(dto.StatusQuo?.Pets?.Dewormed);
            if (qTitleLower.Contains("haustier") && qTitleLower.Contains("vergangenheit")) return CleanPdfAnswer(dto.StatusQuo?.Pets?.PastPets);
            if (qTitleLower.Contains("ernährungsform") || qTitleLower.Contains("diät")) return CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Type);
            if (qTitleLower.Contains("allergie") || qTitleLower.Contains("unverträglichkeit")) return CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Allergies);
            if (qTitleLower.Contains("wasser") || qTitleLower.Contains("trinken")) return CleanPdfAnswer(dto.StatusQuo?.Nutrition?.Water);
            // Unlike the diet_water_alcohol case, which reads only the alcohol type, this keyword
            // match joins type, amount and frequency.
            if (qTitleLower.Contains("alkohol")) return JoinValues(" | ", dto.StatusQuo?.Nutrition?.Alcohol?.Type, dto.StatusQuo?.Nutrition?.Alcohol?.Amount, dto.StatusQuo?.Nutrition?.Alcohol?.Freq);
            if (qTitleLower.Contains("stuhl") || qTitleLower.Contains("verdauung")) return JoinValues(" | ", dto.StatusQuo?.Nutrition?.StoolFreq, dto.StatusQuo?.Nutrition?.StoolType);
            // Uses the same two-level join as the sleep_status case.
            if (qTitleLower.Contains("schlaf") || qTitleLower.Contains("erholung")) return JoinValues(" | ", dto.StatusQuo?.Health?.SleepQuality != null ? JoinValues(", ", dto.StatusQuo.Health.SleepQuality.ToArray()) : null, dto.StatusQuo?.Health?.SleepDetails);
            if (qTitleLower.Contains("beruf") || qTitleLower.Contains("arbeit")) return CleanPdfAnswer(dto.StatusQuo?.Lifestyle?.Job);
            if (qTitleLower.Contains("stress")) return CleanPdfAnswer(dto.StatusQuo?.Lifestyle?.StressLevel);
            if (qTitleLower.Contains("operation") || qTitleLower.Contains("op")) return CleanPdfAnswer(dto.StatusQuo?.Medical?.Surgeries);
            if (qTitleLower.Contains("unfall") || qTitleLower.Contains("verletzung")) return CleanPdfAnswer(dto.StatusQuo?.Medical?.Accidents);
            if (qTitleLower.Contains("impfung") || qTitleLower.Contains("tropen")) return CleanPdfAnswer(dto.StatusQuo?.Medical?.Vaccinations);
            if (qTitleLower.Contains("zahn") || qTitleLower.Contains("amalgam")) return CleanPdfAnswer(dto.StatusQuo?.Medical?.Dental);
            if (qTitleLower.Contains("narben") || qTitleLower.Contains("störfeld")) return CleanPdfAnswer(dto.StatusQuo?.Medical?.Scars);

            // Reached only for a built-in question whose id stage, custom fields and every keyword
            // test all produced nothing.
            return null;
        }

        /// <summary>
        /// Maps a built-in category id to the same title that GetDefaultCategories assigns to that
        /// category. The two lists have to be kept in step when categories are renamed or added.
        /// </summary>
        private string GetCategoryNameById(string catId)
        {
            switch (catId)
            {
                case "beschwerden": return "Aktuelle Beschwerden";
                case "psyche": return "Psychische Verfassung & Ängste";
                case "childhood": return "Kindheit & Entwicklung";
                case "body": return "Körper & Schmerz";
                case "gyn": return "Gynäkologische Anamnese";
                case "family": return "Familienanamnese";
                case "pets": return "Haustiere & Umfeld";
                case "nutrition": return "Ernährung & Verdauung";
                case "health": return "Gesundheit & Schlaf";
                case "meds": return "Aktuelle Medikation";
                case "lifestyle": return "Lebensstil & Belastung";
                // Unknown ids come back unchanged, for example "custom_x" yields "custom_x". A
                // null catId matches no case constant and so also returns null.
                default: return catId;
            }
        }

        /// <summary>
        /// Builds the built-in form of eleven categories, each with its questions, and every
        /// category and question has IsCustom set to false. Question ids must match the case labels
        /// in GetAnswerText, or the id stage finds nothing for them.
        /// </summary>
        private List<FormCategoryModel> GetDefaultCategories()
        {
            // A new list and new model objects are created on every call. A caller can therefore
            // change the result without affecting other callers.
            var defs = new List<FormCategoryModel>();

            var c1 = new FormCategoryModel { Id = "beschwerden", Title = "Aktuelle Beschwerden", IsCustom = false };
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
            // This title is what GetAnswerText's childhood_birth case tests. Because it names only
            // "gestillt", the PDF shows just the Breastfed answer for this question.
            c3.Questions.Add(new FormQuestionModel
            {
                Id = "childhood_birth",
                Title = "Wurden Sie gestillt?",
                QuestionType = "Dropdown",
                IsCustom = false,
                OptionsList = new System.Collections.ObjectModel.ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Ja" }, new FormOptionItem { Value = "Nein" }, new FormOptionItem { Value = "Weiß nicht" } }
            });
            c3.Questions.Add(new FormQuestionModel
            {
                Id = "childhood_mobbing",
                Title = "Mobbing Erfahrung?",
                QuestionType = "Dropdown",
                IsCustom = false,
                OptionsList = new System.Collections.ObjectModel.ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Nein" }, new FormOptionItem { Value = "Ja, in der Schule" }, new FormOptionItem { Value = "Ja, in der Familie" }, new FormOptionItem { Value = "Ja, Beides" } }
            });
            c3.Questions.Add(new FormQuestionModel
            {
                Id = "childhood_diseases",
                Title = "Erkrankungen in der Kindheit",
                QuestionType = "Multiple Choice",
                IsCustom = false,
                OptionsList = new System.Collections.ObjectModel.ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Mandelentzündungen" }, new FormOptionItem { Value = "Blinddarmentzündung" }, new FormOptionItem { Value = "Neurodermitis" }, new FormOptionItem { Value = "Milchschorf" }, new FormOptionItem { Value = "Polypen" }, new FormOptionItem { Value = "Mittelohrentzündung" } }
            });
            c3.Questions.Add(new FormQuestionModel { Id = "childhood_trauma", Title = "Einschneidende Erlebnisse", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c3);

            var c4 = new FormCategoryModel { Id = "body", Title = "Körper & Schmerz", IsCustom = false };
            c4.Questions.Add(new FormQuestionModel { Id = "body_joints", Title = "Gelenkschmerzen?", QuestionType = "Freitext", IsCustom = false });
            // This title contains both the vein and the bladder keywords, so GetAnswerText shows
            // both answers joined. Rewording it to name only one topic would make the PDF show
            // only that one answer.
            c4.Questions.Add(new FormQuestionModel { Id = "body_veins_bladder", Title = "Venenprobleme & Blase/Nieren", QuestionType = "Freitext", IsCustom = false });
            c4.Questions.Add(new FormQuestionModel { Id = "gen_weight", Title = "Allg: Gewichtsverlust / Zunahme", QuestionType = "Freitext", IsCustom = false });
            // The three option values mirror the three fields that the gen_sweat_temp case joins
            // when the title names all of them.
            c4.Questions.Add(new FormQuestionModel
            {
                Id = "gen_sweat_temp",
                Title = "Allg: Nachtschweiß, Temperatur & Durst",
                QuestionType = "Multiple Choice",
                IsCustom = false,
                OptionsList = new System.Collections.ObjectModel.ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Nachtschweiß" }, new FormOptionItem { Value = "Erhöhte Temperatur" }, new FormOptionItem { Value = "Auffallend viel Durst" } }
            });
            defs.Add(c4);

            var c5 = new FormCategoryModel { Id = "gyn", Title = "Gynäkologische Anamnese", IsCustom = false };
            c5.Questions.Add(new FormQuestionModel { Id = "gyn_cycle", Title = "Zyklus & Verhütung", QuestionType = "Freitext", IsCustom = false });
            c5.Questions.Add(new FormQuestionModel { Id = "gyn_pregnancies", Title = "Schwangerschaften, Geburten & Wechseljahre", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c5);

            var c6 = new FormCategoryModel { Id = "family", Title = "Familienanamnese", IsCustom = false };
            // These option values are what the Family.Diseases list holds, and GetAnswerText
            // prints them joined with ", ".
            c6.Questions.Add(new FormQuestionModel
            {
                Id = "family_diseases",
                Title = "Häufige Erkrankungen in der Familie",
                QuestionType = "Multiple Choice",
                IsCustom = false,
                OptionsList = new System.Collections.ObjectModel.ObservableCollection<FormOptionItem> { new FormOptionItem { Value = "Diabetes" }, new FormOptionItem { Value = "Bluthochdruck" }, new FormOptionItem { Value = "Herzinfarkt/Schlaganfall" }, new FormOptionItem { Value = "Krebs" }, new FormOptionItem { Value = "Rheuma/Gicht" }, new FormOptionItem { Value = "Psychische Erkrankungen" }, new FormOptionItem { Value = "Allergien/Asthma" }, new FormOptionItem { Value = "Schilddrüse" } }
            });
            c6.Questions.Add(new FormQuestionModel { Id = "family_details", Title = "Details (Mutter, Vater, Geschwister)", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c6);

            var c7 = new FormCategoryModel { Id = "pets", Title = "Haustiere & Umfeld", IsCustom = false };
            c7.Questions.Add(new FormQuestionModel { Id = "pets_current", Title = "Aktuelle Haustiere & Entwurmung", QuestionType = "Freitext", IsCustom = false });
            c7.Questions.Add(new FormQuestionModel { Id = "pets_past", Title = "Haustiere in der Vergangenheit", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c7);

            var c8 = new FormCategoryModel { Id = "nutrition", Title = "Ernährung & Verdauung", IsCustom = false };
            c8.Questions.Add(new FormQuestionModel { Id = "diet_type", Title = "Ernährungsform & Hunger", QuestionType = "Freitext", IsCustom = false });
            c8.Questions.Add(new FormQuestionModel { Id = "diet_info_allergies", Title = "Details zur Ernährung & Allergien", QuestionType = "Freitext", IsCustom = false });
            c8.Questions.Add(new FormQuestionModel { Id = "diet_water_alcohol", Title = "Trinkverhalten & Alkoholkonsum", QuestionType = "Freitext", IsCustom = false });
            c8.Questions.Add(new FormQuestionModel { Id = "diet_freq", Title = "Lebensmittel-Häufigkeiten", QuestionType = "Freitext", IsCustom = false });
            c8.Questions.Add(new FormQuestionModel { Id = "gut_symptoms", Title = "Verdauungsbeschwerden & Stuhlgang", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c8);

            var c9 = new FormCategoryModel { Id = "health", Title = "Gesundheit & Schlaf", IsCustom = false };
            c9.Questions.Add(new FormQuestionModel { Id = "general_autoimmune", Title = "Autoimmunerkrankungen & Spiegelung", QuestionType = "Freitext", IsCustom = false });
            c9.Questions.Add(new FormQuestionModel { Id = "sleep_status", Title = "Schlaf & Erholung", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c9);

            var c10 = new FormCategoryModel { Id = "meds", Title = "Aktuelle Medikation", IsCustom = false };
            // Neither medication question has a case in GetAnswerText's switch. Their PDF text can
            // only come from matching custom fields or from the title keyword chain.
            c10.Questions.Add(new FormQuestionModel { Id = "meds_list", Title = "Tabelle: Medikamente (vom Arzt)", QuestionType = "Freitext", IsCustom = false });
            c10.Questions.Add(new FormQuestionModel { Id = "supps_list", Title = "Tabelle: Nahrungsergänzungsmittel", QuestionType = "Freitext", IsCustom = false });
            defs.Add(c10);

            var c11 = new FormCategoryModel { Id = "lifestyle", Title = "Lebensstil & Belastung", IsCustom = false };
            c11.Questions.Add(new FormQuestionModel { Id = "general_job", Title = "Beruf / Tätigkeit", QuestionType = "Freitext", IsCustom = false });
            // sport_types has no case in GetAnswerText either, so like the medication questions it
            // depends on custom fields and title keywords.
            c11.Questions.Add(new FormQuestionModel { Id = "sport_types", Title = "Sport & Bewegung", QuestionType = "Freitext", IsCustom = false });
            c11.Questions.Add(new FormQuestionModel { Id = "lifestyle_stress", Title = "Aktuelles Stress-Level", QuestionType = "Skala (1-10)", IsCustom = false });
            defs.Add(c11);

            return defs;
        }

        /// <summary>
        /// Renders the business report to targetPath. Layout runs on a thread-pool thread, and any
        /// exception from rendering surfaces when the returned task is awaited.
        /// </summary>
        public async Task GenerateBwaPdfAsync(BusinessAnalyticsReport report, string targetPath)
        {
            // The whole PDF is built in memory before anything is written. If building throws, the
            // file at targetPath is never opened.
            var bytes = await Task.Run(() => BuildBusinessAnalyticsReportPdf(report));
            // File.WriteAllBytesAsync creates the file or overwrites an existing one at
            // targetPath, and the method completes only after the write has finished.
            await File.WriteAllBytesAsync(targetPath, bytes);
        }
    }
}
