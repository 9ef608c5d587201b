/*
 * Contract for migrating an old database by path, returning patient, user and invoice counts plus
 * extracted service items and invoice templates.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Interfaces;

public interface IDataMigrationService
{
    Task<(int Patients, int Users, int Invoices, List<LeistungItem> Leistungen, List<InvoiceTemplate> Templates)> MigrateFromOldDatabaseAsync(string oldDbPath);
}
