/*
 * Builds blank and filled anamnesis PDFs: each method reads the practice settings, awaits the
 * anamnesis configuration for its license key, and passes title, description and colour to the
 * shared generator, which writes to targetPath.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using QRCoder;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        public async Task GenerateBlankoAnamnesePdfAsync(List<FormCategoryModel> categories, bool includeTimeline, string targetPath)
        {
            var settings = GetPraxisSettings();
            var config = await GetAnamneseConfigAsync(settings.LicenseKey);
            // Passing null as the anamnese yields the blank form, and the caller's categories
            // replace config.cats.
            await RunUnifiedPdfGeneratorAsync(targetPath, categories, includeTimeline, null, config.title, config.desc, config.colorHex);
        }

        public async Task GenerateFilledAnamnesePdfAsync(WebAnamneseDto anamnese, string targetPath)
        {
            var settings = GetPraxisSettings();
            var config = await GetAnamneseConfigAsync(settings.LicenseKey);

            // A null or empty Events list leaves the timeline to the configuration's setting.
            bool showTimeline = config.showTimeline || (anamnese.Events != null && anamnese.Events.Any());

            await RunUnifiedPdfGeneratorAsync(targetPath, config.cats, showTimeline,
                anamnese, config.title, config.desc, config.colorHex);
        }
    }
}
