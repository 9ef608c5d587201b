/*
 * Loads the anamnesis form configuration for a license key from a web endpoint and merges it with
 * the built-in defaults from GetDefaultCategories, returning the categories, intro title,
 * description, color and timeline flag. Each value starts as a default and is replaced only when
 * the response holds a matching, well-typed field. Server categories and questions are matched to
 * the defaults by Id, which decides their core and custom flags and their fallback titles and
 * options. Defaults missing from the server list are added back afterwards.
 */
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;


using System.Net.Http;
using System.Text.Json;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Errors raised by the request or the JSON parsing are swallowed by the empty catch, so
        /// the caller gets defaults rather than an exception from that part.
        /// </summary>
        public async Task<(List<FormCategoryModel> cats, string title, string desc, string colorHex, bool showTimeline)> GetAnamneseConfigAsync(string licenseKey)
        {
            var defaultCats = GetDefaultCategories();
            string defaultTitle = "Gesundheitsfragebogen";
            string defaultDesc = "Bitte nehmen Sie sich Zeit für die folgenden Fragen.";
            string defaultColor = "#3A5A40";
            bool defaultShowTimeline = true;

            // An empty or whitespace key skips the network call entirely.
            if (string.IsNullOrWhiteSpace(licenseKey)) return (defaultCats, defaultTitle, defaultDesc, defaultColor, defaultShowTimeline);
            try
            {
                // A new client is created per call and disposed when the method leaves this scope.
                using var http = new HttpClient();
                // The body is form-encoded with an action, the license key and a token that
                // AppLicenseManager supplies asynchronously.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("action", "get_config"),
                    new KeyValuePair<string,string>("lic", licenseKey),
                    new KeyValuePair<string,string>("token", await PraxismanagerV2.Core.Models.AppLicenseManager.GetAnamneseTokenAsync())
                });
                const string apiUrl = "https://desktop.vendor.example/api_anamnese.php";
                // The status code is not checked, so whatever body comes back is parsed; a body
                // that is not valid JSON throws into the catch.
                var response = await http.PostAsync(apiUrl, content);
                string json = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // Success must exist and be true; GetBoolean throws on a non-boolean value, which
                // also ends in the catch.
                if (doc.RootElement.TryGetProperty("Success", out var succ) && succ.GetBoolean())
                {
                    // GetProperty throws when Data is absent, so a successful response without
                    // Data yields the defaults.
                    var data = doc.RootElement.GetProperty("Data");
                    if (data.TryGetProperty("texts", out var texts))
                    {
                        // A JSON null keeps the current default through the ?? fallback.
                        if (texts.TryGetProperty("introTitle", out var t)) defaultTitle = t.GetString() ?? defaultTitle;
                        if (texts.TryGetProperty("introDescription", out var d)) defaultDesc = d.GetString() ?? defaultDesc;
                    }
                    // The top-level color is read only when there is no design object at all; a
                    // design object without color leaves the default color.
                    if (data.TryGetProperty("design", out var design))
                    {
                        if (design.TryGetProperty("color", out var c)) defaultColor = c.GetString() ?? defaultColor;
                    }
                    else if (data.TryGetProperty("color", out var c)) defaultColor = c.GetString() ?? defaultColor;

                    // settings.showTimeline wins only if it is a JSON boolean; otherwise a
                    // top-level showTimeline is tried, again only when it is boolean.
                    if (data.TryGetProperty("settings", out var st) && st.TryGetProperty("showTimeline", out var tl)
                        && (tl.ValueKind == System.Text.Json.JsonValueKind.True || tl.ValueKind == System.Text.Json.JsonValueKind.False))
                    {
                        defaultShowTimeline = tl.GetBoolean();
                    }
                    else if (data.TryGetProperty("showTimeline", out var sl))
                    {
                        if (sl.ValueKind == System.Text.Json.JsonValueKind.True || sl.ValueKind == System.Text.Json.JsonValueKind.False) defaultShowTimeline = sl.GetBoolean();
                    }
                    // Only a categories array triggers merging; without it the method falls
                    // through to the final return.
                    if (data.TryGetProperty("categories", out var catsArr) && catsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        var mergedCats = new List<FormCategoryModel>();
                        foreach (var jc in catsArr.EnumerateArray())
                        {
                            // A missing id becomes a random 32-character GUID that can never match
                            // a default; an explicit null id becomes an empty string.
                            string cId = jc.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : Guid.NewGuid().ToString("N");
                            var dCat = defaultCats.FirstOrDefault(d => d.Id == cId);
                            bool isCore = dCat != null;

                            // An empty or missing title falls back to the matching default
                            // category's title, or to an empty string.
                            string cTitle = jc.TryGetProperty("title", out var tEl) ? WebAnamneseDto.NormalizeTitle(tEl.GetString()) : "";
                            // Explicit isActive, isCustom and isCore values override the values
                            // derived from the default match; a non-boolean value throws and
                            // discards the whole merge.
                            var cat = new FormCategoryModel
                            {
                                Id = cId,
                                Title = !string.IsNullOrEmpty(cTitle) ? cTitle : (dCat?.Title ?? ""),
                                IsActive = jc.TryGetProperty("isActive", out var iaEl) ? iaEl.GetBoolean() : true,
                                IsCustom = jc.TryGetProperty("isCustom", out var icEl) ? icEl.GetBoolean() : !isCore,
                                IsCore = jc.TryGetProperty("isCore", out var icoreEl) ? icoreEl.GetBoolean() : isCore
                            };

                            if (jc.TryGetProperty("questions", out var qsArr) && qsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var jq in qsArr.EnumerateArray())
                                {
                                    string qId = jq.TryGetProperty("id", out var qIdEl) ? (qIdEl.GetString() ?? "") : Guid.NewGuid().ToString("N");
                                    // A question counts as core only if its id exists inside the
                                    // matched default category, not in other categories.
                                    var dQ = dCat?.Questions.FirstOrDefault(dq => dq.Id == qId);
                                    bool qCore = dQ != null;

                                    string qTitle = jq.TryGetProperty("title", out var qtEl) ? WebAnamneseDto.NormalizeTitle(qtEl.GetString()) : "";
                                    // A missing or null type becomes "Freitext".
                                    var q = new FormQuestionModel
                                    {
                                        Id = qId,
                                        Title = !string.IsNullOrEmpty(qTitle) ? qTitle : (dQ?.Title ?? ""),
                                        QuestionType = jq.TryGetProperty("type", out var qtyp) ? (qtyp.GetString() ?? "Freitext") : "Freitext",
                                        IsActive = jq.TryGetProperty("isActive", out var qaEl) ? qaEl.GetBoolean() : true,
                                        IsCustom = jq.TryGetProperty("isCustom", out var qcEl) ? qcEl.GetBoolean() : !qCore,
                                        IsCore = jq.TryGetProperty("isCore", out var qcoreEl) ? qcoreEl.GetBoolean() : qCore
                                    };

                                    // Clears any options the model may already hold, so only the
                                    // options gathered below are kept.
                                    q.OptionsList.Clear();
                                    var cleanOptions = new List<string>();

                                    // Options may arrive as an array of strings or as one
                                    // delimited string; any other kind leaves the list empty.
                                    if (jq.TryGetProperty("options", out var optsArr))
                                    {
                                        if (optsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                                        {
                                            foreach (var oVal in optsArr.EnumerateArray())
                                            {
                                                var v = oVal.GetString();
                                                if (!string.IsNullOrWhiteSpace(v)) cleanOptions.Add(v.Trim());
                                            }
                                        }
                                        else if (optsArr.ValueKind == System.Text.Json.JsonValueKind.String)
                                        {
                                            string raw = optsArr.GetString() ?? "";
                                            // "|||" is tried first so options that contain commas
                                            // survive; for example "Ja|||Nein, nie" gives ["Ja",
                                            // "Nein, nie"], while "Ja,Nein" gives ["Ja", "Nein"].
                                            var parts = raw.Contains("|||") ? raw.Split(new[] { "|||" }, StringSplitOptions.None) : raw.Split(',');
                                            foreach (var p in parts) { if (!string.IsNullOrWhiteSpace(p)) cleanOptions.Add(p.Trim()); }
                                        }
                                    }

                                    // The placeholder texts are removed and exact duplicates
                                    // collapsed, so "Ja, Ja, Option 1" becomes just "Ja".
                                    cleanOptions = cleanOptions.Where(x => !string.IsNullOrWhiteSpace(x) && x != "Option 1" && x != "Option 2").Distinct().ToList();
                                    if (cleanOptions.Count == 0)
                                    {
                                        // A core question with no usable options gets its default
                                        // options back.
                                        if (qCore && dQ != null && dQ.OptionsList.Any()) cleanOptions = dQ.OptionsList.Select(x => x.Value).ToList();
                                        if (cleanOptions.Count == 0)
                                        {
                                            // A Dropdown or Multiple Choice question that is still
                                            // empty gets the two placeholders, so these types are
                                            // never left without choices; other types may end with
                                            // none.
                                            if (q.QuestionType == "Dropdown" || q.QuestionType == "Multiple Choice") { cleanOptions.Add("Option 1"); cleanOptions.Add("Option 2"); }
                                        }
                                    }

                                    foreach (var cv in cleanOptions) q.OptionsList.Add(new FormOptionItem { Value = cv });
                                    cat.Questions.Add(q);
                                }
                            }
                            mergedCats.Add(cat);
                        }
                        // Any "vitals" category sent by the server is dropped; if the defaults
                        // contain one, the loop below adds the default version instead.
                        mergedCats.RemoveAll(c => c.Id == "vitals");
                        foreach (var dCat in defaultCats)
                        {
                            if (!mergedCats.Any(c => c.Id == dCat.Id))
                            {
                                // Missing default categories are appended, except "beschwerden",
                                // which is put at the front.
                                if (dCat.Id == "beschwerden") mergedCats.Insert(0, dCat); else mergedCats.Add(dCat);
                            }
                        }
                        return (mergedCats, defaultTitle, defaultDesc, defaultColor, defaultShowTimeline);
                    }
                }
            }
            catch { }
            // Reached after an exception, an unsuccessful response or a missing categories array;
            // any title, description, color or timeline value already read is still returned.
            return (defaultCats, defaultTitle, defaultDesc, defaultColor, defaultShowTimeline);
        }
    }
}
