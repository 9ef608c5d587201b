/*
 * Supplies a fixed, in-memory set of lab templates, each a preset with a key, a display title, a
 * free-text description and a list of parameter rows. Each row carries a category, a name, a unit
 * and two ranges (norm and optimum) as strings. The list is built once when the class is first
 * used, and every read returns those same objects, so nothing here loads or validates data at
 * runtime.
 */
namespace PraxismanagerV2.Core.Models;

using System.Collections.Generic;

/// <summary>
/// Static holder with no methods. The catalog cannot be swapped at runtime, so adding or changing a
/// template means editing the initializer below.
/// </summary>
public static class LabTemplateCatalog
{
    /// <summary>
    /// A get-only auto-property initialized once, so every caller shares the same preset and row
    /// instances. If those types allow changes after construction, an edit made by one caller is
    /// seen by all later readers of the catalog.
    /// </summary>
    public static IReadOnlyList<LabTemplatePreset> Presets { get; } = new List<LabTemplatePreset>
    {
        new LabTemplatePreset
        {
            // Keys are written without umlauts while Title and Category keep them. All six keys
            // are distinct as written, but nothing here enforces that. Range values are strings
            // with a comma as the decimal separator, such as "4,5", so any numeric comparison
            // needs comma-aware parsing rather than an invariant-culture parse. The
            // Pankreas-Elastase row leaves both upper bounds empty, so readers of these rows
            // cannot assume every bound is filled.
            Key = "Mikronaehrstoffe",
            Title = "Mikronährstoffe & Vitamine",
            Description = "Vitamin D, B12 (Holo-TC), Ferritin, Zink, Selen, Magnesium, Folsäure, Q10, Omega-3",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Vitamin D (25-OH)", Unit = "ng/ml", NormMin = "20", NormMax = "70", OptMin = "45", OptMax = "65" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Vitamin B12 (Holo-TC)", Unit = "pmol/l", NormMin = "35", NormMax = "150", OptMin = "75", OptMax = "140" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Ferritin", Unit = "ng/ml", NormMin = "15", NormMax = "150", OptMin = "70", OptMax = "130" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Zink (Vollblut)", Unit = "mg/l", NormMin = "4,5", NormMax = "7,5", OptMin = "6,0", OptMax = "7,2" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Selen (Vollblut)", Unit = "µg/l", NormMin = "85", NormMax = "142", OptMin = "120", OptMax = "150" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Magnesium (Vollblut)", Unit = "mg/l", NormMin = "30", NormMax = "40", OptMin = "35", OptMax = "39" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Folsäure (Erythrozyten)", Unit = "ng/ml", NormMin = "280", NormMax = "790", OptMin = "450", OptMax = "750" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Coenzym Q10", Unit = "mg/l", NormMin = "0,67", NormMax = "1,90", OptMin = "1,20", OptMax = "1,80" },
                new LabParameterRow { Category = "Mikronährstoffe", Name = "Omega-3-Index", Unit = "%", NormMin = "4,0", NormMax = "12,0", OptMin = "8,0", OptMax = "11,0" }
            }
        },
        new LabTemplatePreset
        {
            Key = "Schilddruese",
            Title = "Schilddrüse komplett",
            Description = "TSH, fT3, fT4, TPO-AK, TAK, TRAK, Selen",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Schilddrüse", Name = "TSH basal", Unit = "mU/l", NormMin = "0,40", NormMax = "4,00", OptMin = "0,80", OptMax = "2,00" },
                new LabParameterRow { Category = "Schilddrüse", Name = "fT3 (freies T3)", Unit = "pg/ml", NormMin = "2,0", NormMax = "4,4", OptMin = "3,1", OptMax = "4,2" },
                new LabParameterRow { Category = "Schilddrüse", Name = "fT4 (freies T4)", Unit = "ng/dl", NormMin = "0,9", NormMax = "1,7", OptMin = "1,2", OptMax = "1,6" },
                new LabParameterRow { Category = "Schilddrüse", Name = "TPO-AK", Unit = "IU/ml", NormMin = "0", NormMax = "34", OptMin = "0", OptMax = "15" },
                new LabParameterRow { Category = "Schilddrüse", Name = "TAK (Thyreoglobulin-AK)", Unit = "IU/ml", NormMin = "0", NormMax = "115", OptMin = "0", OptMax = "30" },
                new LabParameterRow { Category = "Schilddrüse", Name = "TRAK", Unit = "IU/l", NormMin = "0", NormMax = "1,75", OptMin = "0", OptMax = "1,0" }
            }
        },
        new LabTemplatePreset
        {
            Key = "Blutbild",
            Title = "Großes Blutbild & Entzündung",
            Description = "Leukozyten, Erythrozyten, Hb, Hk, MCV, MCH, Thrombozyten, hs-CRP, Homocystein",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Leukozyten", Unit = "/nl", NormMin = "4,0", NormMax = "10,0", OptMin = "4,8", OptMax = "7,5" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Erythrozyten", Unit = "/pl", NormMin = "4,1", NormMax = "5,5", OptMin = "4,4", OptMax = "5,2" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Hämoglobin (Hb)", Unit = "g/dl", NormMin = "12,0", NormMax = "16,5", OptMin = "13,2", OptMax = "15,5" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Hämatokrit (Hk)", Unit = "%", NormMin = "36", NormMax = "48", OptMin = "39", OptMax = "45" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "MCV", Unit = "fl", NormMin = "80", NormMax = "96", OptMin = "85", OptMax = "92" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "MCH", Unit = "pg", NormMin = "28", NormMax = "33", OptMin = "29", OptMax = "32" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Thrombozyten", Unit = "/nl", NormMin = "150", NormMax = "400", OptMin = "180", OptMax = "320" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "hs-CRP", Unit = "mg/l", NormMin = "0", NormMax = "5,0", OptMin = "0", OptMax = "1,0" },
                new LabParameterRow { Category = "Blutbild & Entzündung", Name = "Homocystein", Unit = "µmol/l", NormMin = "5,0", NormMax = "12,0", OptMin = "5,5", OptMax = "8,0" }
            }
        },
        new LabTemplatePreset
        {
            Key = "Hormone",
            Title = "Hormone (Speichel / Stressprofil)",
            Description = "Östradiol, Progesteron, Ratio, Testosteron, DHEA, Cortisol-Tagesprofil",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Hormone", Name = "Östradiol (E2)", Unit = "pg/ml", NormMin = "1,5", NormMax = "8,5", OptMin = "3,0", OptMax = "6,5" },
                new LabParameterRow { Category = "Hormone", Name = "Progesteron", Unit = "pg/ml", NormMin = "50", NormMax = "450", OptMin = "150", OptMax = "350" },
                new LabParameterRow { Category = "Hormone", Name = "Progesteron / E2-Ratio", Unit = "1", NormMin = "30", NormMax = "200", OptMin = "80", OptMax = "140" },
                new LabParameterRow { Category = "Hormone", Name = "Testosteron (frei)", Unit = "pg/ml", NormMin = "10", NormMax = "55", OptMin = "22", OptMax = "45" },
                new LabParameterRow { Category = "Hormone", Name = "DHEA", Unit = "pg/ml", NormMin = "100", NormMax = "450", OptMin = "180", OptMax = "350" },
                new LabParameterRow { Category = "Hormone", Name = "Cortisol morgens", Unit = "ng/ml", NormMin = "3,0", NormMax = "9,5", OptMin = "5,0", OptMax = "8,0" },
                new LabParameterRow { Category = "Hormone", Name = "Cortisol mittags", Unit = "ng/ml", NormMin = "1,2", NormMax = "4,5", OptMin = "2,0", OptMax = "3,5" },
                new LabParameterRow { Category = "Hormone", Name = "Cortisol abends", Unit = "ng/ml", NormMin = "0,5", NormMax = "2,0", OptMin = "0,6", OptMax = "1,2" }
            }
        },
        new LabTemplatePreset
        {
            Key = "Darm",
            Title = "Darm & Mikrobiom (Stuhl)",
            Description = "Stuhl-pH, sIgA, Alpha-1-Antitrypsin, Zonulin, Calprotectin, Pankreas-Elastase",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Stuhl pH-Wert", Unit = "pH", NormMin = "5,8", NormMax = "6,8", OptMin = "6,0", OptMax = "6,5" },
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Sekretorisches IgA (sIgA)", Unit = "µg/ml", NormMin = "510", NormMax = "2040", OptMin = "800", OptMax = "1600" },
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Alpha-1-Antitrypsin", Unit = "mg/dl", NormMin = "0", NormMax = "27,5", OptMin = "0", OptMax = "18,0" },
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Zonulin (Stuhl)", Unit = "ng/ml", NormMin = "0", NormMax = "61", OptMin = "0", OptMax = "40" },
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Calprotectin", Unit = "mg/kg", NormMin = "0", NormMax = "50", OptMin = "0", OptMax = "25" },
                new LabParameterRow { Category = "Darm & Stuhl", Name = "Pankreas-Elastase", Unit = "µg/g", NormMin = "200", NormMax = "", OptMin = "350", OptMax = "" }
            }
        },
        new LabTemplatePreset
        {
            Key = "Stoffwechsel",
            Title = "Stoffwechsel, Leber & Niere",
            Description = "Glukose, HbA1c, HOMA, Lipide, Leberwerte (GOT, GPT, GGT), Kreatinin, GFR, Harnsäure",
            Parameters = new List<LabParameterRow>
            {
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "Nüchternglukose", Unit = "mg/dl", NormMin = "70", NormMax = "100", OptMin = "75", OptMax = "90" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "HbA1c", Unit = "%", NormMin = "4,0", NormMax = "5,7", OptMin = "4,6", OptMax = "5,3" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "HOMA-Index", Unit = "Index", NormMin = "0", NormMax = "2,5", OptMin = "0,5", OptMax = "1,5" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "Triglyzeride", Unit = "mg/dl", NormMin = "35", NormMax = "150", OptMin = "50", OptMax = "100" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "GPT (ALT)", Unit = "U/l", NormMin = "0", NormMax = "35", OptMin = "10", OptMax = "25" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "GOT (AST)", Unit = "U/l", NormMin = "0", NormMax = "35", OptMin = "10", OptMax = "25" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "Gamma-GT", Unit = "U/l", NormMin = "0", NormMax = "40", OptMin = "8", OptMax = "22" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "Kreatinin", Unit = "mg/dl", NormMin = "0,5", NormMax = "1,1", OptMin = "0,6", OptMax = "0,95" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "eGFR", Unit = "ml/min", NormMin = "60", NormMax = "140", OptMin = "90", OptMax = "130" },
                new LabParameterRow { Category = "Stoffwechsel & Organe", Name = "Harnsäure", Unit = "mg/dl", NormMin = "2,5", NormMax = "6,8", OptMin = "3,5", OptMax = "5,5" }
            }
        }
    };
}
