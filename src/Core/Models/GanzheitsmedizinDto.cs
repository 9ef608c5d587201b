/*
 * Defines the nested data objects for a patient's health questionnaire as exchanged in JSON, with
 * each property bound to a camelCase key through JsonPropertyName. Single answers are kept as free
 * text and multi-choice answers as string lists. All strings default to empty, and all lists and
 * nested objects default to new instances, so with System.Text.Json a key missing from the input
 * leaves an empty value rather than null.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// Answers about the body; Note is the free-text remark for this section, as in most other
    /// sections.
    /// </summary>
    public class BodyDto
    {
        [JsonPropertyName("joints")] public string Joints { get; set; } = string.Empty;
        [JsonPropertyName("veins")] public string Veins { get; set; } = string.Empty;
        [JsonPropertyName("bladder")] public string Bladder { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Answers on weight change, night sweat, temperature and thirst, all stored as text rather
    /// than numbers.
    /// </summary>
    public class BodyDetailsDto
    {
        [JsonPropertyName("weightLoss")] public string WeightLoss { get; set; } = string.Empty;
        [JsonPropertyName("weightGain")] public string WeightGain { get; set; } = string.Empty;
        [JsonPropertyName("nightSweat")] public string NightSweat { get; set; } = string.Empty;
        [JsonPropertyName("temp")] public string Temp { get; set; } = string.Empty;
        [JsonPropertyName("thirst")] public string Thirst { get; set; } = string.Empty;
    }

    /// <summary>
    /// Gynecological history; counts such as pregnancies and births are text too, so no numeric
    /// parsing happens here.
    /// </summary>
    public class GynDto
    {
        [JsonPropertyName("cycle")] public string Cycle { get; set; } = string.Empty;
        [JsonPropertyName("contraception")] public string Contraception { get; set; } = string.Empty;
        [JsonPropertyName("pregnancies")] public string Pregnancies { get; set; } = string.Empty;
        [JsonPropertyName("births")] public string Births { get; set; } = string.Empty;
        [JsonPropertyName("menopause")] public string Menopause { get; set; } = string.Empty;
        [JsonPropertyName("kinderwunsch")] public string Kinderwunsch { get; set; } = string.Empty;
        [JsonPropertyName("pms")] public string Pms { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Lifestyle section combining job, sports, stress, smoking and coffee answers.
    /// </summary>
    public class LifestyleDto
    {
        [JsonPropertyName("job")] public string Job { get; set; } = string.Empty;
        /// <summary>
        /// Nested object under the "sports" key; it is initialized, so Sports.Types can be read
        /// without a null check.
        /// </summary>
        [JsonPropertyName("sports")] public SportsDto Sports { get; set; } = new();
        [JsonPropertyName("stressLevel")] public string StressLevel { get; set; } = string.Empty;
        [JsonPropertyName("smoking")] public string Smoking { get; set; } = string.Empty;
        [JsonPropertyName("coffee")] public string Coffee { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Nutrition section; each freq property holds one frequency answer per food group as text.
    /// </summary>
    public class NutritionDto
    {
        [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
        [JsonPropertyName("details")] public string Details { get; set; } = string.Empty;
        [JsonPropertyName("water")] public string Water { get; set; } = string.Empty;
        /// <summary>
        /// Nested under the "alcohol" key, with its own type, amount and frequency.
        /// </summary>
        [JsonPropertyName("alcohol")] public AlcoholDto Alcohol { get; set; } = new();
        [JsonPropertyName("drinks")] public string Drinks { get; set; } = string.Empty;
        [JsonPropertyName("allergies")] public string Allergies { get; set; } = string.Empty;
        /// <summary>
        /// List of selected gut symptoms; it is empty when none were chosen or the key is absent.
        /// </summary>
        [JsonPropertyName("gutSymptoms")] public List<string> GutSymptoms { get; set; } = new();
        [JsonPropertyName("stoolFreq")] public string StoolFreq { get; set; } = string.Empty;
        [JsonPropertyName("stoolType")] public string StoolType { get; set; } = string.Empty;
        [JsonPropertyName("freqFruit")] public string FreqFruit { get; set; } = string.Empty;
        [JsonPropertyName("freqVeg")] public string FreqVeg { get; set; } = string.Empty;
        [JsonPropertyName("freqFish")] public string FreqFish { get; set; } = string.Empty;
        [JsonPropertyName("freqMeat")] public string FreqMeat { get; set; } = string.Empty;
        [JsonPropertyName("freqDairy")] public string FreqDairy { get; set; } = string.Empty;
        [JsonPropertyName("freqGrain")] public string FreqGrain { get; set; } = string.Empty;
        [JsonPropertyName("hungerType")] public string HungerType { get; set; } = string.Empty;
        [JsonPropertyName("hungerText")] public string HungerText { get; set; } = string.Empty;
        [JsonPropertyName("eatingFreq")] public string EatingFreq { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Health section covering autoimmune, screening and sleep answers.
    /// </summary>
    public class HealthDto
    {
        [JsonPropertyName("autoimmune")] public string Autoimmune { get; set; } = string.Empty;
        [JsonPropertyName("screening")] public string Screening { get; set; } = string.Empty;
        /// <summary>
        /// Multiple sleep-quality selections; SleepDetails holds the accompanying free text.
        /// </summary>
        [JsonPropertyName("sleepQuality")] public List<string> SleepQuality { get; set; } = new();
        [JsonPropertyName("sleepDetails")] public string SleepDetails { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    public class FamilyDto
    {
        /// <summary>
        /// Selected family diseases as a list, with free text for each relative below.
        /// </summary>
        [JsonPropertyName("diseases")] public List<string> Diseases { get; set; } = new();
        [JsonPropertyName("mother")] public string Mother { get; set; } = string.Empty;
        [JsonPropertyName("father")] public string Father { get; set; } = string.Empty;
        [JsonPropertyName("siblings")] public string Siblings { get; set; } = string.Empty;
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }

    public class CurrentDto
    {
        /// <summary>
        /// Medications and supplements share MedicationDto, so each entry has a name, a dose and a
        /// from/to range.
        /// </summary>
        [JsonPropertyName("meds")] public List<MedicationDto> Meds { get; set; } = new();
        [JsonPropertyName("supps")] public List<MedicationDto> Supps { get; set; } = new();
        [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
    }
    /// <summary>
    /// Sports types are a multi-choice list; Other is a separate free-text field next to it.
    /// </summary>
    public class SportsDto
    {
        [JsonPropertyName("types")] public List<string> Types { get; set; } = new();
        [JsonPropertyName("other")] public string Other { get; set; } = string.Empty;
        [JsonPropertyName("freq")] public string Freq { get; set; } = string.Empty;
        [JsonPropertyName("duration")] public string Duration { get; set; } = string.Empty;
    }

    public class AlcoholDto
    {
        [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
        [JsonPropertyName("amount")] public string Amount { get; set; } = string.Empty;
        [JsonPropertyName("freq")] public string Freq { get; set; } = string.Empty;
    }

    public class MedicationDto
    {
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("dose")] public string Dose { get; set; } = string.Empty;
        /// <summary>
        /// From and To are kept as strings, so no date format is checked here.
        /// </summary>
        [JsonPropertyName("from")] public string From { get; set; } = string.Empty;
        [JsonPropertyName("to")] public string To { get; set; } = string.Empty;
    }
}
