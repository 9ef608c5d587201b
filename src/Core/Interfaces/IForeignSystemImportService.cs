/*
 * Contract for a two-step import: AnalyzeImportAsync builds preview items from a source path, and
 * ExecuteImportAsync imports a list of those items into an ImportReport, both reporting
 * ImportProgress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Interfaces;

public interface IForeignSystemImportService
{
    Task<List<ImportPreviewItem>> AnalyzeImportAsync(string sourcePath, IProgress<ImportProgress> progress);
    Task<ImportReport> ExecuteImportAsync(List<ImportPreviewItem> itemsToImport, IProgress<ImportProgress> progress);
}
