/*
 * Maps one submitted anamnesis form from JSON into nested objects and adds read-only display
 * properties that serialization skips. WebAnamneseDto holds the patient's contact, vital and
 * insurance fields, a StatusQuoDto tree of section objects, life events and free custom fields.
 * Its computed properties turn the raw strings into labeled German texts.
 * FilteredGroupedCustomFields groups the custom fields that fall outside a fixed set of section
 * titles and attaches each group's note from StatusQuo.CustomNotes. Strings and nested objects
 * start non-null, so a missing JSON key gives an empty value, but an explicit JSON null can still
 * leave a member null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models
{
    public class WebAnamneseDto
    {
        /// <summary>
        /// JSON names are matched exactly as written here, so this PascalCase key differs from the
        /// camelCase ones that follow. With default serializer options the match is case-sensitive.
        /// </summary>
        [JsonPropertyName("FirestoreId")]
        public string FirestoreId { get; set; } = string.Empty;

        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("patientId")]
        public string PatientId { get; set; } = string.Empty;

        [JsonPropertyName("tokenId")]
        public string TokenId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("dob")]
        public string Dob { get; set; } = string.Empty;

        /// <summary>
        /// Read from the JSON key "address". FullAddressDisplay uses it only when Street, Zip and
        /// City are all blank.
        /// </summary>
        [JsonPropertyName("address")]
        public string LegacyAddress { get; set; } = string.Empty;

        [JsonPropertyName("street")]
        public string Street { get; set; } = string.Empty;

        [JsonPropertyName("houseNumber")]
        public string HouseNumber { get; set; } = string.Empty;

        [JsonPropertyName("zip")]
        public string Zip { get; set; } = string.Empty;

        [JsonPropertyName("city")]
        public string City { get; set; } = string.Empty;

        [JsonPropertyName("phone")]
        public string Phone { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("maritalStatus")]
        public string MaritalStatus { get; set; } = string.Empty;

        /// <summary>
        /// When true, InsuranceText adds the "HP Zusatz" label. If the key is absent it stays
        /// false.
        /// </summary>
        [JsonPropertyName("insurance")]
        public bool Insurance { get; set; }

        [JsonPropertyName("insuranceType")]
        public string InsuranceType { get; set; } = string.Empty;

        [JsonPropertyName("versicherungsart")]
        public string Versicherungsart { get; set; } = string.Empty;

        [JsonPropertyName("remarks")]
        public string Remarks { get; set; } = string.Empty;

        [JsonPropertyName("height")]
        public string Height { get; set; } = string.Empty;

        [JsonPropertyName("weight")]
        public string Weight { get; set; } = string.Empty;

        [JsonPropertyName("pulse")]
        public string Pulse { get; set; } = string.Empty;

        [JsonPropertyName("bp")]
        public string Bp { get; set; } = string.Empty;

        /// <summary>
        /// If this is null when FilteredGroupedCustomFields is enumerated, that getter replaces it
        /// with a new instance.
        /// </summary>
        [JsonPropertyName("statusQuo")]
        public StatusQuoDto StatusQuo { get; set; } = new StatusQuoDto();

        [JsonPropertyName("events")]
        public List<AnamneseEventDto> Events { get; set; } = new List<AnamneseEventDto>();

        /// <summary>
        /// Stays at DateTime's default when the JSON has no submittedAt, and DisplayDate formats
        /// that value too.
        /// </summary>
        [JsonPropertyName("submittedAt")]
        public DateTime SubmittedAt { get; set; }

        /// <summary>
        /// A JSON null here replaces the empty list, so both grouping properties check it for null.
        /// </summary>
        [JsonPropertyName("customFields")]
        public List<CustomFieldDto> CustomFields { get; set; } = new List<CustomFieldDto>();

        /// <summary>
        /// Returns an empty string for null or whitespace. Otherwise it decodes HTML entities first
        /// and trims afterwards, so whitespace produced by decoding (a trailing &amp;nbsp;, say) is
        /// trimmed as well, e.g. "Schlaf &amp;amp; Ruhe " becomes "Schlaf &amp; Ruhe".
        /// </summary>
        public static string NormalizeTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return System.Net.WebUtility.HtmlDecode(text).Trim();
        }

        /// <summary>
        /// Groups every custom field, with no filtering, by normalized category and ignores case,
        /// so "Schlaf &amp;amp; Ruhe" and "schlaf &amp; ruhe" land in one group. Blank categories
        /// go under "Zusätzliche Angaben". A null list gives an empty sequence, and the deferred
        /// query is rebuilt on each get.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<IGrouping<string, CustomFieldDto>> GroupedCustomFields
        {
            get
            {
                return CustomFields?
                    .GroupBy(x => string.IsNullOrWhiteSpace(x.Category) ? "Zusätzliche Angaben" : NormalizeTitle(x.Category), System.StringComparer.OrdinalIgnoreCase) 
                    ?? Enumerable.Empty<IGrouping<string, CustomFieldDto>>();
            }
        }

        /// <summary>
        /// Like GroupedCustomFields, but it first drops fields whose category matches a standard
        /// section title, and it returns CustomCategoryGroup objects that carry each group's note.
        /// The query is deferred, so filtering, grouping and note lookup all run again on every
        /// enumeration.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<CustomCategoryGroup> FilteredGroupedCustomFields
        {
            get
            {
                if (CustomFields == null) return Enumerable.Empty<CustomCategoryGroup>();

                // Each title is compared after removing space characters and lowercasing both
                // sides. For example, "körper,schmerz&stoffwechsel" matches "Körper, Schmerz &
                // Stoffwechsel", but tabs are not stripped and a different wording such as "und"
                // for "&" does not match.
                string[] standardCategories = {
                    "Aktuelle Beschwerden", "Vitalwerte & Versicherung", "Psychische Verfassung & Ängste",
                    "Kindheit & Entwicklung", "Körper & Schmerz", "Körper, Schmerz & Stoffwechsel",
                    "Gynäkologische Anamnese", "Familienanamnese", "Haustiere & Umfeld", "Ernährung & Verdauung",
                    "Gesundheit & Schlaf", "Aktuelle Medikation", "Lebensstil & Belastung"
                };

                // A blank category is always kept and ends up in "Zusätzliche Angaben". The filter
                // lowercases invariantly, while the grouping after it uses OrdinalIgnoreCase.
                return CustomFields
                    .Where(x => string.IsNullOrWhiteSpace(x.Category) || 
                                !standardCategories.Any(s => s.Replace(" ", "").ToLowerInvariant() == NormalizeTitle(x.Category).Replace(" ", "").ToLowerInvariant()))
                    .GroupBy(x => string.IsNullOrWhiteSpace(x.Category) ? "Zusätzliche Angaben" : NormalizeTitle(x.Category), System.StringComparer.OrdinalIgnoreCase)
                    .Select(g => 
                    {
                        // This runs lazily once per group. Enumerating the result can therefore
                        // replace a null StatusQuo or CustomNotes on this object with empty
                        // instances, and with no groups nothing is touched.
                        StatusQuo ??= new StatusQuoDto();
                        StatusQuo.CustomNotes ??= new Dictionary<string, string>();
                        string note = null;
                        // The exact lookup uses the dictionary's own comparer, which is ordinal
                        // and case-sensitive for a freshly deserialized Dictionary. If that fails
                        // and no key decodes to the group key ignoring case, FirstOrDefault yields
                        // a default pair whose Value is null.
                        if (!StatusQuo.CustomNotes.TryGetValue(g.Key, out note))
                        {
                            // Fallback, falls das Backend den Key noch in HTML-Entities zurückgibt
                            note = StatusQuo.CustomNotes.FirstOrDefault(kv => string.Equals(NormalizeTitle(kv.Key), g.Key, System.StringComparison.OrdinalIgnoreCase)).Value;
                        }
                        // A missing note becomes an empty string, so Note is never null. The
                        // grouping itself supplies the items.
                        return new CustomCategoryGroup(g.Key, note ?? string.Empty, g);
                    });
            }
        }

        /// <summary>
        /// In this custom format the dots are literal, but the colon is replaced by the current
        /// culture's time separator.
        /// </summary>
        [JsonIgnore]
        public string DisplayDate => SubmittedAt.ToString("dd.MM.yyyy HH:mm");

        [JsonIgnore]
        public string InsuranceText
        {
            get
            {
                // A blank type or "keine angabe" in any casing counts as no type. ToLower uses the
                // current culture.
                string type = !string.IsNullOrWhiteSpace(InsuranceType) && InsuranceType.ToLower() != "keine angabe" ? InsuranceType : "";
                // Insurance true with type "Privat" gives "Privat + HP Zusatz", and with no type
                // gives "HP Zusatz". Insurance false gives the type alone, or the bare label
                // "Versicherung: " when there is none.
                return Insurance ? (string.IsNullOrWhiteSpace(type) ? "HP Zusatz" : type + " + HP Zusatz") : 
                    (string.IsNullOrWhiteSpace(type) ? "Versicherung: " : type);
            }
        }

        /// <summary>
        /// This and the following display properties add the value and unit to their German label
        /// when the value isn't blank, and otherwise return the label alone, ending in a space.
        /// Values are inserted as stored, without parsing.
        /// </summary>
        [JsonIgnore]
        public string BodyHeightDisplay => !string.IsNullOrWhiteSpace(Height) ? $"Größe: {Height} cm" : "Größe: ";

        [JsonIgnore]
        public string BodyWeightDisplay => !string.IsNullOrWhiteSpace(Weight) ? $"Gewicht: {Weight} kg" : "Gewicht: ";

        [JsonIgnore]
        public string PulseDisplay => !string.IsNullOrWhiteSpace(Pulse) ? $"Puls: {Pulse}" : "Puls: ";

        [JsonIgnore]
        public string BpDisplay => !string.IsNullOrWhiteSpace(Bp) ? $"Blutdruck: {Bp}" : "Blutdruck: ";

        [JsonIgnore]
        public string MaritalStatusDisplay => !string.IsNullOrWhiteSpace(MaritalStatus) ? $"Stand: {MaritalStatus}" : "Stand: ";

        /// <summary>
        /// Prefers the structured address fields and falls back to LegacyAddress.
        /// </summary>
        [JsonIgnore]
        public string FullAddressDisplay
        {
            get
            {
                // HouseNumber alone does not count here. With only a house number set, the legacy
                // address is used instead.
                if (!string.IsNullOrWhiteSpace(Street) || !string.IsNullOrWhiteSpace(City) || !string.IsNullOrWhiteSpace(Zip))
                {
                    // Trimming means a missing house number or zip leaves no stray space.
                    string streetPart = $"{Street} {HouseNumber}".Trim();
                    string cityPart = $"{Zip} {City}".Trim();
                    // Both parts present gives "<street> <number>  |  <zip> <city>", joined by two
                    // spaces, a pipe and two spaces. If only one part is present, it is returned
                    // alone with no separator.
                    if (!string.IsNullOrWhiteSpace(streetPart) && !string.IsNullOrWhiteSpace(cityPart))
                        return $"{streetPart}  |  {cityPart}";
                    return $"{streetPart}{cityPart}";
                }
                if (!string.IsNullOrWhiteSpace(LegacyAddress))
                    return LegacyAddress;
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Each form section starts as an empty object, so a submission without that section still
    /// gives non-null section objects unless the JSON sends null explicitly.
    /// </summary>
    public class StatusQuoDto
    {
        [JsonPropertyName("mainComplaint")]
        public string MainComplaint { get; set; } = string.Empty;

        [JsonPropertyName("secComplaint")]
        public string SecComplaint { get; set; } = string.Empty;

        [JsonPropertyName("beschwerdenNote")]
        public string BeschwerdenNote { get; set; } = string.Empty;

        [JsonPropertyName("psyche")]
        public PsycheDto Psyche { get; set; } = new PsycheDto();

        [JsonPropertyName("childhood")]
        public ChildhoodDto Childhood { get; set; } = new ChildhoodDto();

        [JsonPropertyName("body")]
        public BodyDto Body { get; set; } = new BodyDto();

        [JsonPropertyName("bodyDetails")]
        public BodyDetailsDto BodyDetails { get; set; } = new BodyDetailsDto();

        [JsonPropertyName("gyn")]
        public GynDto Gyn { get; set; } = new GynDto();

        [JsonPropertyName("lifestyle")]
        public LifestyleDto Lifestyle { get; set; } = new LifestyleDto();

        [JsonPropertyName("pets")]
        public PetsDto Pets { get; set; } = new PetsDto();

        [JsonPropertyName("nutrition")]
        public NutritionDto Nutrition { get; set; } = new NutritionDto();

        [JsonPropertyName("health")]
        public HealthDto Health { get; set; } = new HealthDto();

        [JsonPropertyName("family")]
        public FamilyDto Family { get; set; } = new FamilyDto();

        [JsonPropertyName("current")]
        public CurrentDto Current { get; set; } = new CurrentDto();

        [JsonPropertyName("medical")]
        public MedicalDto Medical { get; set; } = new MedicalDto();

        /// <summary>
        /// Keyed by category title. FilteredGroupedCustomFields looks notes up here by group key,
        /// first exactly and then by HTML-decoded key ignoring case.
        /// </summary>
        [JsonPropertyName("customNotes")]
        public Dictionary<string, string> CustomNotes { get; set; } = new Dictionary<string, string>();
    }

    public class MedicalDto
    {
        [JsonPropertyName("surgeries")]
        public string Surgeries { get; set; } = string.Empty;

        [JsonPropertyName("accidents")]
        public string Accidents { get; set; } = string.Empty;

        [JsonPropertyName("vaccinations")]
        public string Vaccinations { get; set; } = string.Empty;

        [JsonPropertyName("dental")]
        public string Dental { get; set; } = string.Empty;

        [JsonPropertyName("scars")]
        public string Scars { get; set; } = string.Empty;

        [JsonPropertyName("opNote")]
        public string OpNote { get; set; } = string.Empty;

        [JsonPropertyName("dentalNote")]
        public string DentalNote { get; set; } = string.Empty;
    }

    public class PetsDto
    {
        [JsonPropertyName("hasCurrent")]
        public string HasCurrent { get; set; } = string.Empty;

        [JsonPropertyName("currentDetails")]
        public string CurrentDetails { get; set; } = string.Empty;

        [JsonPropertyName("dewormed")]
        public string Dewormed { get; set; } = string.Empty;

        [JsonPropertyName("pastPets")]
        public string PastPets { get; set; } = string.Empty;

        [JsonPropertyName("note")]
        public string Note { get; set; } = string.Empty;
    }

    public class PsycheDto
    {
        [JsonPropertyName("worries")]
        public string Worries { get; set; } = string.Empty;

        [JsonPropertyName("panic")]
        public string Panic { get; set; } = string.Empty;

        [JsonPropertyName("anxiety")]
        public string Anxiety { get; set; } = string.Empty;

        [JsonPropertyName("nervous")]
        public string Nervous { get; set; } = string.Empty;

        [JsonPropertyName("parents")]
        public string Parents { get; set; } = string.Empty;

        [JsonPropertyName("boundaries")]
        public string Boundaries { get; set; } = string.Empty;

        [JsonPropertyName("selfEsteem")]
        public string SelfEsteem { get; set; } = string.Empty;

        [JsonPropertyName("note")]
        public string Note { get; set; } = string.Empty;
    }

    public class ChildhoodDto
    {
        [JsonPropertyName("breastfed")]
        public string Breastfed { get; set; } = string.Empty;

        [JsonPropertyName("csection")]
        public string Csection { get; set; } = string.Empty;

        [JsonPropertyName("mobbing")]
        public string Mobbing { get; set; } = string.Empty;

        /// <summary>
        /// The only list among these sections. It maps a JSON array of strings and stays empty when
        /// absent.
        /// </summary>
        [JsonPropertyName("diseases")]
        public List<string> Diseases { get; set; } = new List<string>();

        [JsonPropertyName("trauma")]
        public string Trauma { get; set; } = string.Empty;

        [JsonPropertyName("note")]
        public string Note { get; set; } = string.Empty;
    }
    /// <summary>A life event from the web form; start and end are an age or a year.</summary>
    public class AnamneseEventDto
    {
        [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
        [JsonPropertyName("timeType")] public string TimeType { get; set; } = string.Empty;
        [JsonPropertyName("timeValue")] public string TimeValue { get; set; } = string.Empty;
        [JsonPropertyName("endTimeValue")] public string EndTimeValue { get; set; } = string.Empty;
        [JsonPropertyName("notes")] public string Notes { get; set; } = string.Empty;
        [JsonPropertyName("parentCategory")] public string ParentCategory { get; set; } = string.Empty;
    }
}
