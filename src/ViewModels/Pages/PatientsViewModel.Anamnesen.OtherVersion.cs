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
    // Another version of the form-configuration fetch (an API service, server-target and
    // permission helpers the program does not have). It stays out of the build; the config is
    // fetched by EnsureCategoriesLoadedAsync (PatientsViewModel.PdfExport.cs).
    public partial class PatientsViewModel
    {
        /// <summary>
        /// Always overwrites the cache, even after a failed request, so a failure stores the
        /// defaults and the default color and is retried only once the two-minute window has
        /// passed.
        /// </summary>
        private static async Task FetchConfigFromServerAsync()
        {
            var categories = new List<FormCategoryModel>();
            string color = "#7C3AED";
            var svcs = App.Services;
            if (svcs != null)
            {
                var apiService = svcs.GetService(typeof(ApiService)) as ApiService;
                if (apiService != null)
                {
                    try
                    {
                        var (tenantStr, idStr) = KyProtocolHelper.SplitKyServerTarget();
                        // The request is sent only if the permission check passes and both parts
                        // of the server target parse as integers.
                        if (LicenseService.ValidatePermissions(GetRequiredPermissionsFromCurrentContext())
                            && int.TryParse(tenantStr, out int t) && int.TryParse(idStr, out int a))
                        {
                            string path = $"/api/anamnese/config-export?patientId={a}&past=false&inbox=0";
                            string encPath = path;
                            if (!encPath.StartsWith("/")) encPath = "/" + encPath;
                            string[] parts = encPath.Split(new[] { '?' }, 2);
                            string pathForSignature = parts[0].TrimEnd('/');
                            string query = parts.Length > 1 ? parts[1] : "";
                            string ts = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
                            // The signed text is "timestamp|path|query", with the path stripped of
                            // trailing slashes and the query without "?". Example:
                            // "1700000000|/api/anamnese/config-export|patientId=42&past=false&inbox=0".
                            // req_time and signature are appended afterwards, so they are not part
                            // of the signed query.
                            string context = $"{ts}|{pathForSignature}|{query}";
                            string signature = LicenseService.GenerateHmac(context);
                            string sep = path.Contains("?") ? "&" : "?";
                            string queryPath = $"{path}{sep}req_time={ts}&signature={signature}";
                            string basePath = KyProtocolHelper.BuildResolvedBaseUrl();
                            string url = $"{basePath}{queryPath}";
                            using var request = new HttpRequestMessage(HttpMethod.Get, url);


                            using var res = await App.PatientHttpClient.SendAsync(request);
                            if (res.IsSuccessStatusCode)
                            {
                                var doc = await res.Content.ReadFromJsonAsync<JsonElement>();
                                if (doc.TryGetProperty("design", out var designNode) && designNode.TryGetProperty("color", out var colorNode) && colorNode.ValueKind == JsonValueKind.String)
                                {
                                    color = colorNode.GetString() ?? "#7C3AED";
                                }
                                if (doc.TryGetProperty("categories", out var catsNode) && catsNode.ValueKind == JsonValueKind.Array && catsNode.GetArrayLength() > 0)
                                {
                                    // The element kind of the first entry decides the format for
                                    // the whole array. String entries are "id|title" or a bare id
                                    // used as both, and their questions come from the default
                                    // category with that id. "psyche|Seele" gives id "psyche" and
                                    // title "Seele".
                                    if (catsNode[0].ValueKind == JsonValueKind.String)
                                    {
                                        foreach (var catStr in catsNode.EnumerateArray())
                                        {
                                            if (catStr.ValueKind != JsonValueKind.String) continue;
                                            string rawCat = catStr.GetString() ?? "";
                                            if (string.IsNullOrWhiteSpace(rawCat)) continue;
                                            string catId = rawCat.Contains("|") ? rawCat.Split('|')[0] : rawCat;
                                            string catName = rawCat.Contains("|") ? rawCat.Split('|')[1] : rawCat;
                                            var qDef = GetDefaultCategories().FirstOrDefault(d => d.Id == catId);
                                            categories.Add(new FormCategoryModel
                                            {
                                                Id = catId,
                                                Title = catName,
                                                Questions = (qDef != null && qDef.Questions.Any()) ? qDef.Questions : new()
                                            });
                                        }
                                    }
                                    else if (catsNode[0].ValueKind == JsonValueKind.Object)
                                    {
                                        categories = JsonSerializer.Deserialize<List<FormCategoryModel>>(catsNode.GetRawText()) ?? new List<FormCategoryModel>();
                                        var defCats = GetDefaultCategories();
                                        foreach (var cat in categories)
                                        {
                                            if (!cat.IsCustom)
                                            {
                                                var defCat = defCats.FirstOrDefault(d => d.Id == cat.Id);
                                                if (defCat != null)
                                                {
                                                    if (cat.Questions == null || cat.Questions.Count == 0)
                                                    {
                                                        var expectedIds = defCat.Questions.Select(q => q.Id).ToList();
                                                        var receivedIds = cat.Questions?.Select(q => q.Id).ToList() ?? new List<string>();
                                                        bool isUnmodified = expectedIds.Count == receivedIds.Count && expectedIds.SequenceEqual(receivedIds);
                                                        if (isUnmodified)
                                                        {
                                                            cat.Questions = defCat.Questions;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // An empty or failed result falls back to the built-in defaults.
            if (!categories.Any()) categories = GetDefaultCategories();

            _cachedCategories = categories;
            _cachedColor = color;
            _cachedCategoriesAt = DateTime.Now;
        }
    }
}
